/*
 * Compresses and decompresses whole streams with zlib's deflate and inflate, called through
 * P/Invoke in a native DLL. Both methods set up a z_stream with default allocators and copy the
 * input in 16 KB chunks into unmanaged memory. They call the native routine with a 32 KB unmanaged
 * output buffer until each chunk is consumed, then call it with Z_FINISH until Z_STREAM_END and
 * end the stream. Native buffers are released in finally blocks however the method exits.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Autodesk.Buzzsaw.BzLocation {
	public class Zip {
		/// <summary>
		/// Mirrors the native z_stream layout field by field. Sequential layout keeps this order,
		/// and changing a field's order or type would misalign every call into the DLL.
		/// </summary>
		[StructLayout( LayoutKind.Sequential, CharSet = CharSet.Ansi ) ]
		private struct z_stream {
			public IntPtr next_in;
			public uint avail_in;
			public uint total_in;

			public IntPtr next_out;
			public uint avail_out;
			public uint total_out;

			public IntPtr msg;
			public IntPtr state;

			public IntPtr zAlloc;
			public IntPtr zFree;
			public IntPtr opaque;
			public int data_type;

			public uint adler;
			public uint reserved;
		}

		private const int Z_DEFAULT_COMPRESSION = -1;
		private const string ZLIB_VERSION = "1.1.3";
		private const int Z_OK = 0;
		private const int Z_STREAM_END = 1;
		private const int Z_NO_FLUSH = 0;
		private const int Z_SYNC_FLUSH = 2;
		private const int Z_FULL_FLUSH = 3;
		private const int Z_FINISH = 4;

		[DllImport("PPZlib123.dll")]
		private static extern int inflateInit_ ( ref z_stream stream, string version, int stream_size );

		[DllImport("PPZlib123.dll")]
		private static extern int deflateInit_ ( ref z_stream stream, int level, string version, int stream_size );

		[DllImport("PPZlib123.dll")]
		private static extern int deflate ( ref z_stream stream, int flush );

		[DllImport("PPZlib123.dll")]
		private static extern int deflateEnd ( ref z_stream stream );

		[DllImport("PPZlib123.dll")]
		private static extern int inflate ( ref z_stream stream, int flush );

		[DllImport("PPZlib123.dll")]
		private static extern int inflateEnd ( ref z_stream stream );

		public static void Decompress( Stream compressedStream, Stream decompressedStream ) {
			int				err;
			z_stream		stream = new z_stream();
			
			// Zero allocator and opaque fields make zlib use its own default memory routines.
			stream.zAlloc = IntPtr.Zero;
			stream.zFree = IntPtr.Zero;
			stream.opaque = IntPtr.Zero;

			IntPtr			outPtr = IntPtr.Zero;
			IntPtr			inPtr = IntPtr.Zero;

			try {
				// inflateInit_ takes the expected version and the struct size, letting the library
				// reject a mismatched z_stream layout.
				err = Zip.inflateInit_( ref stream, Zip.ZLIB_VERSION, Marshal.SizeOf(stream) );
				if ( err != Zip.Z_OK )
					throw new Exception( "Error initing inflate stream: "+err );

				byte[] outBuf = new byte[32 * 1024];
				byte[] inBuf = new byte[16 * 1024];

				outPtr = Marshal.AllocHGlobal( outBuf.Length );
				inPtr = Marshal.AllocHGlobal( inBuf.Length );

				// Position and Length must be supported, so the compressed stream has to be
				// seekable; reading starts at its current position.
				while ( compressedStream.Position < compressedStream.Length ) {
					int		inAmt = compressedStream.Read( inBuf, 0, inBuf.Length );
					Marshal.Copy( inBuf, 0, inPtr, inAmt );

					stream.avail_in = (uint)inAmt;
					stream.next_in = inPtr;

					while ( stream.avail_in > 0 ) {
						stream.next_out = outPtr;
						stream.avail_out = (uint)outBuf.Length;

						// The stream's end leaves any bytes after it unread; an error stops here.
						err = Zip.inflate ( ref stream, Zip.Z_NO_FLUSH );

						// Bytes produced equal the buffer size less what remains. With 20000 of
						// 32768 left unused, 12768 bytes are copied out and written.
						int outAmt = (int)((uint)outBuf.Length - stream.avail_out);
						Marshal.Copy( outPtr, outBuf, 0, outAmt ); 

						decompressedStream.Write( outBuf, 0, outAmt );

						if ( err == Zip.Z_STREAM_END )
							break;
						else if ( err != Zip.Z_OK )
							throw new Exception( "Error while inflating stream: "+err );
					}
				}

				while ( true ) {
					stream.next_out = outPtr;
					stream.avail_out = (uint)outBuf.Length;

					// Z_FINISH asks zlib to emit any output it still holds. Each pass writes what
					// it produced, and the loop ends only at Z_STREAM_END.
					err = Zip.inflate ( ref stream, Zip.Z_FINISH );

					int outAmt = (int)((uint)outBuf.Length - stream.avail_out);
					Marshal.Copy( outPtr, outBuf, 0, outAmt ); 
					decompressedStream.Write( outBuf, 0, outAmt );

					if ( err == Zip.Z_STREAM_END )
						break;
					else if ( err != Zip.Z_OK )
						throw new Exception( "Error while flushing inflate stream: "+err );
				}

				err = Zip.inflateEnd ( ref stream );
				if ( err != Zip.Z_OK )
					throw new Exception( "Error while ending inflate stream: "+err );
			}
			catch ( Exception ex ) {
				throw ex;
			}
			finally {
				// Unmanaged buffers are always freed, and on an exception the zlib stream is
				// ended too.
				if ( stream.state != IntPtr.Zero )
					Zip.inflateEnd ( ref stream );
				if ( outPtr != IntPtr.Zero )
					Marshal.FreeHGlobal( outPtr );
				if ( inPtr != IntPtr.Zero )
					Marshal.FreeHGlobal( inPtr );
			}
		}

		public static void Compress( Stream uncompressedStream, Stream compressedStream ) {
			int				err;
			z_stream		stream = new z_stream();
			
			stream.zAlloc = IntPtr.Zero;
			stream.zFree = IntPtr.Zero;
			stream.opaque = IntPtr.Zero;

			IntPtr			outPtr = IntPtr.Zero;
			IntPtr			inPtr = IntPtr.Zero;

			try {
				// Z_DEFAULT_COMPRESSION leaves the compression level to the library's default.
				err = Zip.deflateInit_( ref stream, Zip.Z_DEFAULT_COMPRESSION, Zip.ZLIB_VERSION, Marshal.SizeOf(stream) );
				if ( err != Zip.Z_OK )
					throw new Exception( "Error initing deflate stream: "+err );

				byte[] inBuf = new byte[16 * 1024];
				byte[] outBuf = new byte[32 * 1024];

				inPtr = Marshal.AllocHGlobal( inBuf.Length );
				outPtr = Marshal.AllocHGlobal( outBuf.Length );

				// As in Decompress, the source must support Position and Length.
				while ( uncompressedStream.Position < uncompressedStream.Length ) {
					int		inAmt = uncompressedStream.Read( inBuf, 0, inBuf.Length );
					Marshal.Copy( inBuf, 0, inPtr, inAmt );

					stream.next_in = inPtr;
					stream.avail_in = (uint)inAmt;

					while ( stream.avail_in > 0 ) {
						stream.next_out = outPtr;
						stream.avail_out = (uint)outBuf.Length;

						// Deflate may buffer input internally, so a pass can produce no output;
						// the loop repeats until it has taken every byte of the chunk.
						Zip.deflate( ref stream, Zip.Z_NO_FLUSH );

						int outAmt = (int)((uint)outBuf.Length - stream.avail_out);
						Marshal.Copy( outPtr, outBuf, 0, outAmt );

						compressedStream.Write( outBuf, 0, outAmt );
					}
				}

				while ( true ) {
					stream.next_out = outPtr;
					stream.avail_out = (uint)outBuf.Length;

					// Finishing writes the remaining compressed data and the stream trailer; any
					// status other than Z_OK or Z_STREAM_END throws.
					err = Zip.deflate( ref stream, Zip.Z_FINISH );
						
					int outAmt = (int)((uint)outBuf.Length - stream.avail_out);
					Marshal.Copy( outPtr, outBuf, 0, outAmt );
					compressedStream.Write( outBuf, 0, outAmt );

					if ( err == Zip.Z_STREAM_END ) 
						break;
					else if ( err != Zip.Z_OK )
						throw new Exception( "Error while flushing stream: "+err );
				}

				err = Zip.deflateEnd ( ref stream );
				if ( err != Zip.Z_OK )
					throw new Exception( "Error while ending stream: "+err );
			}
			catch ( Exception ex ) {
				throw ex;
			}
			finally {
				// deflateEnd clears state, so after a normal end this check skips a second call,
				// while an exception midway still ends the stream.
				if ( stream.state != IntPtr.Zero )
					Zip.deflateEnd ( ref stream );
				if ( inPtr != IntPtr.Zero )
					Marshal.FreeHGlobal( inPtr );
				if ( outPtr != IntPtr.Zero )
					Marshal.FreeHGlobal( outPtr );
			}
		}
    }
}
