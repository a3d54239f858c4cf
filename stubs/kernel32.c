/* Stand-in for kernel32.dll's LoadLibrary and GetProcAddress, so that the program can load the
 * device installer's stand-in (libnewdev.so) on Linux. Loaded into Mono with LD_PRELOAD. */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* "x.dll" is opened as "libx.so", found through LD_LIBRARY_PATH; NULL when there is none. */
void *LoadLibrary(const char *name)
{
    char path[4096];
    size_t length = strlen(name);

    if (length > 4 && strcasecmp(name + length - 4, ".dll") == 0)
        length -= 4;
    snprintf(path, sizeof path, "lib%.*s.so", (int)length, name);
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}
