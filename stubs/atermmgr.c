/*
 * Stand-in for the COBOL runtime's terminal manager, atermmgr.dll (not on these machines).
 * NativeDlgtHandler records each function that CLRCtlModule's StartUp registers, under its name;
 * FindNativeDlgt is how the runtime's side (stubs/wrun32) looks one up to call it.
 */
#include <stdlib.h>
#include <string.h>

#define MAX_FUNCTIONS 64

static struct {
    char *name;
    void *function;
} registered[MAX_FUNCTIONS];
static int registered_count;

/* A name registered again points at the newer function. */
void NativeDlgtHandler(const char *name, void *function)
{
    int i;

    for (i = 0; i < registered_count && strcmp(registered[i].name, name) != 0; i++)
        ;
    if (i == MAX_FUNCTIONS)
        return;
    if (i == registered_count)
        registered[registered_count++].name = strdup(name);
    registered[i].function = function;
}

/* The function registered under that name, or NULL. */
void *FindNativeDlgt(const char *name)
{
    int i;

    for (i = 0; i < registered_count; i++)
        if (strcmp(registered[i].name, name) == 0)
            return registered[i].function;
    return NULL;
}
