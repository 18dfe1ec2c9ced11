/*
 * Stand-in for PPZlib123.dll, the zlib build that src/Zip.cs calls.
 * Zip.cs declares z_stream in the Windows layout (4-byte total_in, total_out, adler and
 * reserved), which is not the layout of this system's zlib. Each stream here keeps a real
 * z_stream in its state field and hands each call on to the system's zlib, loaded through
 * dlopen since these exports carry the same names as zlib's own (given through asm labels, as
 * zlib.h declares those names with its own types).
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <zlib.h>

typedef struct
{
  unsigned char *next_in;
  unsigned int avail_in;
  unsigned int total_in;
  unsigned char *next_out;
  unsigned int avail_out;
  unsigned int total_out;
  char *msg;
  z_stream *state;
  void *zalloc;
  void *zfree;
  void *opaque;
  int data_type;
  unsigned int adler;
  unsigned int reserved;
} pp_stream;

static void *_zlib_function(const char *name)
{
  static void *zlib;
  if (zlib == NULL)
  {
    zlib = dlopen("libz.so.1", RTLD_NOW | RTLD_LOCAL);
  }
  return zlib == NULL ? NULL : dlsym(zlib, name);
}

static void _to_real(pp_stream *stream)
{
  stream->state->next_in = stream->next_in;
  stream->state->avail_in = stream->avail_in;
  stream->state->next_out = stream->next_out;
  stream->state->avail_out = stream->avail_out;
}

static int _from_real(pp_stream *stream, int result)
{
  z_stream *real = stream->state;
  stream->next_in = real->next_in;
  stream->avail_in = real->avail_in;
  stream->total_in = (unsigned int)real->total_in;
  stream->next_out = real->next_out;
  stream->avail_out = real->avail_out;
  stream->total_out = (unsigned int)real->total_out;
  stream->msg = real->msg;
  stream->data_type = real->data_type;
  stream->adler = (unsigned int)real->adler;
  return result;
}

typedef int (*init_function)(z_stream *, const char *, int);
typedef int (*deflate_init_function)(z_stream *, int, const char *, int);
typedef int (*step_function)(z_stream *, int);
typedef int (*end_function)(z_stream *);

static int _init(pp_stream *stream, int level, const char *version, int deflating)
{
  void *function = _zlib_function(deflating ? "deflateInit_" : "inflateInit_");
  int result;
  if (function == NULL)
  {
    return Z_VERSION_ERROR;
  }
  stream->state = calloc(1, sizeof(z_stream));
  if (stream->state == NULL)
  {
    return Z_MEM_ERROR;
  }
  _to_real(stream);
  result = deflating
    ? ((deflate_init_function)function)(stream->state, level, version, (int)sizeof(z_stream))
    : ((init_function)function)(stream->state, version, (int)sizeof(z_stream));
  if (result != Z_OK)
  {
    free(stream->state);
    stream->state = NULL;
    return result;
  }
  return _from_real(stream, result);
}

static int _step(pp_stream *stream, int flush, const char *name)
{
  if (stream->state == NULL)
  {
    return Z_STREAM_ERROR;
  }
  _to_real(stream);
  return _from_real(stream, ((step_function)_zlib_function(name))(stream->state, flush));
}

static int _end(pp_stream *stream, const char *name)
{
  int result;
  if (stream->state == NULL)
  {
    return Z_STREAM_ERROR;
  }
  result = ((end_function)_zlib_function(name))(stream->state);
  free(stream->state);
  stream->state = NULL;
  return result;
}

int pp_inflateInit_(pp_stream *stream, const char *version, int stream_size) __asm__("inflateInit_");
int pp_deflateInit_(pp_stream *stream, int level, const char *version, int stream_size) __asm__("deflateInit_");
int pp_deflate(pp_stream *stream, int flush) __asm__("deflate");
int pp_inflate(pp_stream *stream, int flush) __asm__("inflate");
int pp_deflateEnd(pp_stream *stream) __asm__("deflateEnd");
int pp_inflateEnd(pp_stream *stream) __asm__("inflateEnd");

int pp_inflateInit_(pp_stream *stream, const char *version, int stream_size)
{
  return _init(stream, 0, version, 0);
}

int pp_deflateInit_(pp_stream *stream, int level, const char *version, int stream_size)
{
  return _init(stream, level, version, 1);
}

int pp_deflate(pp_stream *stream, int flush)
{
  return _step(stream, flush, "deflate");
}

int pp_inflate(pp_stream *stream, int flush)
{
  return _step(stream, flush, "inflate");
}

int pp_deflateEnd(pp_stream *stream)
{
  return _end(stream, "deflateEnd");
}

int pp_inflateEnd(pp_stream *stream)
{
  return _end(stream, "inflateEnd");
}
