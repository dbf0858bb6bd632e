/* Stand-in for the two kernel32.dll calls of the junction points report (Windows only): CreateFile opens a path
 * and GetFinalPathNameByHandle gives its final path on this file system, so a symbolic link, the counterpart of a
 * junction here, shows its target. Handles are this stand-in's own (the agent never reads or writes through them). */
#include "standin.h"
#include <errno.h>
#include <limits.h>
#include <sys/stat.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define HANDLE_BASE 0x7E000000
#define MAX_HANDLES 1024

static char *opened[MAX_HANDLES];
static unsigned next_handle;

void *CreateFile(const wchar16 *fileName, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                 uint32_t flags, void *templateFile)
{
    struct stat st;
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)templateFile;
    char *path = to_utf8(fileName);
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    if (stat(path, &st) != 0) {
        errno = 2; /* ERROR_FILE_NOT_FOUND */
        free(path);
        return INVALID_HANDLE_VALUE;
    }
    unsigned slot = next_handle++ % MAX_HANDLES;
    free(opened[slot]);
    opened[slot] = path;
    errno = 0;
    return (void *)(intptr_t)(HANDLE_BASE + slot);
}

int GetFinalPathNameByHandle(void *handle, wchar16 *path, int bufLen, int flags)
{
    char resolved[PATH_MAX];
    intptr_t slot = (intptr_t)handle - HANDLE_BASE;
    (void)flags;
    if (slot < 0 || slot >= MAX_HANDLES || !opened[slot] || !realpath(opened[slot], resolved)) {
        errno = 6; /* ERROR_INVALID_HANDLE */
        return 0;
    }
    wchar16 *final16 = to_utf16(resolved);
    int n = 0;
    while (final16[n]) n++;
    if (n + 1 > bufLen) { free(final16); return n + 1; }
    memcpy(path, final16, (n + 1) * sizeof(wchar16));
    free(final16);
    errno = 0;
    return n;
}
