/*
 * Stand-in for shell32.dll's SHGetFolderPath, the one call that src/API.cs makes to it, for
 * CSIDL_APPDATA: writes the user's application-data folder, as Mono's
 * Environment.GetFolderPath(SpecialFolder.ApplicationData) gives it, and returns 0.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define MAX_PATH 260

intptr_t SHGetFolderPath(void *owner, int folder, void *token, unsigned int flags, char *path)
{
  const char *config = getenv("XDG_CONFIG_HOME");
  const char *home = getenv("HOME");
  if (config != NULL && config[0] != '\0')
  {
    snprintf(path, MAX_PATH, "%s", config);
  }
  else
  {
    snprintf(path, MAX_PATH, "%s/.config", home == NULL ? "" : home);
  }
  return 0;
}
