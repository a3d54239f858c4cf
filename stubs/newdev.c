/* Stand-in for the Windows device installer (newdev.dll's UpdateDriverForPlugAndPlayDevicesA),
 * so that the program can update devices on Linux. The devices present on the system are the
 * lines of the text file named by SETUPAPI_DEVICES: a hardware ID, then optionally a tab and
 * the INF last installed on that device. No variable or no file: no device is present. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_NO_MORE_ITEMS 259u
#define ERROR_INVALID_FLAGS 1004u
#define ERROR_NO_SUCH_DEVINST 0xE000020Bu
#define INSTALLFLAG_FORCE 0x1u
#define INSTALLFLAG_ALL 0x7u /* FORCE, READONLY and NONINTERACTIVE */

/* Returns FALSE with code as the last error, which the runtime reads from errno. */
static int fail(unsigned code)
{
    void (*set_last_error)(void) = (void (*)(void))dlsym(RTLD_DEFAULT, "mono_marshal_set_last_error");

    errno = (int)code;
    if (set_last_error)
        set_last_error();
    return 0;
}

/* The whole of a file as a string, or NULL when it can't be read. */
static char *read_all(const char *path)
{
    FILE *file = fopen(path, "rb");
    char *text;
    long size;

    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    text = calloc(1, size + 1);
    if (text && fread(text, 1, size, file) != (size_t)size) {
        free(text);
        text = NULL;
    }
    fclose(file);
    return text;
}

/* The file name of a Windows or Linux path. */
static const char *base_name(const char *path)
{
    const char *name = path;

    for (; *path; path++)
        if (*path == '\\' || *path == '/')
            name = path + 1;
    return name;
}

int UpdateDriverForPlugAndPlayDevicesA(void *hwndParent, const char *HardwareId,
                                       const char *FullInfPath, unsigned InstallFlags,
                                       int *bRebootRequired)
{
    const char *devices_path = getenv("SETUPAPI_DEVICES");
    const char *inf_name = base_name(FullInfPath);
    char *inf_path, *inf, *devices = NULL, *line, *next;
    FILE *out;
    unsigned code = ERROR_NO_SUCH_DEVINST;

    (void)hwndParent;
    if (InstallFlags & ~INSTALLFLAG_ALL)
        return fail(ERROR_INVALID_FLAGS);

    inf_path = strdup(FullInfPath);
    for (char *c = inf_path; *c; c++)
        if (*c == '\\')
            *c = '/';
    inf = read_all(inf_path);
    free(inf_path);
    if (!inf)
        return fail(ERROR_FILE_NOT_FOUND);

    if (devices_path)
        devices = read_all(devices_path);
    for (line = devices; line && *line; line = next) {
        size_t id_length = strcspn(line, "\t\r\n");
        size_t length = strcspn(line, "\r\n");

        next = line + length + strspn(line + length, "\r\n");
        if (id_length != strlen(HardwareId) || strncasecmp(line, HardwareId, id_length) != 0)
            continue;
        if (!strcasestr(inf, HardwareId) ||
            (!(InstallFlags & INSTALLFLAG_FORCE) && line[id_length] == '\t' &&
             length - id_length - 1 == strlen(inf_name) &&
             strncasecmp(line + id_length + 1, inf_name, strlen(inf_name)) == 0))
            code = ERROR_NO_MORE_ITEMS;
        else if (!(out = fopen(devices_path, "wb")))
            code = errno;
        else {
            /* Rewrite the list with this device's line recording the INF. */
            fwrite(devices, 1, line - devices, out);
            fprintf(out, "%.*s\t%s\n%s", (int)id_length, line, inf_name, next);
            fclose(out);
            code = 0;
        }
        break;
    }
    free(inf);
    free(devices);
    if (code)
        return fail(code);
    if (bRebootRequired)
        *bRebootRequired = 0;
    return 1;
}
