/*
 * Stand-in for Windows' kernel32.dll (not on these machines): the two calls with which JaltaBex and
 * CLRCtlModule find the runtime module's folder. A module is a file mapped into the process, as
 * /proc/self/maps lists them (under Mono every loaded assembly, the started .exe included). Handles
 * are small numbers, as the 32-bit signatures need; paths are answered in Windows form ('\').
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAX_MODULES 64
#define MAX_PATH_LENGTH 4096

/* Handle n stands for modules[n - 1]. */
static char modules[MAX_MODULES][MAX_PATH_LENGTH];
static unsigned int module_count;

/* The handle of the loaded module of that file name (case ignored; ".dll" when the name has no
 * extension, as Windows does), else 0. */
unsigned int GetModuleHandle(const char *name)
{
    char wanted[MAX_PATH_LENGTH], line[MAX_PATH_LENGTH + 256];
    unsigned int handle = 0, i;
    FILE *maps;

    if (name == NULL)
        return 0;
    snprintf(wanted, sizeof wanted, strchr(name, '.') ? "%s" : "%s.dll", name);
    maps = fopen("/proc/self/maps", "r");
    if (maps == NULL)
        return 0;
    while (handle == 0 && fgets(line, sizeof line, maps)) {
        char *path = strchr(line, '/'), *file;
        if (path == NULL)
            continue;
        path[strcspn(path, "\n")] = '\0';
        file = strrchr(path, '/') + 1;
        if (strcasecmp(file, wanted) != 0)
            continue;
        for (i = 0; i < module_count && strcmp(modules[i], path) != 0; i++)
            ;
        if (i == MAX_MODULES)
            break;
        if (i == module_count)
            strcpy(modules[module_count++], path);
        handle = i + 1;
    }
    fclose(maps);
    return handle;
}

/* Writes the full path of the module, or for handle 0 of the process's executable, and returns
 * its length; 0 for an unknown handle. A path longer than the buffer is cut to fit. */
unsigned int GetModuleFileName(unsigned int handle, char *buffer, unsigned int size)
{
    char path[MAX_PATH_LENGTH];
    unsigned int length, i;

    if (size == 0)
        return 0;
    if (handle == 0) {
        ssize_t n = readlink("/proc/self/exe", path, sizeof path - 1);
        if (n < 0)
            return 0;
        path[n] = '\0';
    } else if (handle <= module_count) {
        strcpy(path, modules[handle - 1]);
    } else {
        return 0;
    }
    length = strlen(path);
    if (length >= size)
        length = size - 1;
    for (i = 0; i < length; i++)
        buffer[i] = path[i] == '/' ? '\\' : path[i];
    buffer[length] = '\0';
    return length;
}
