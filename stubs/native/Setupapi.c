/* Stand-in for Setupapi.dll's InstallHinfSectionW (Windows only): "DefaultInstall ... fsmonitor.inf" installs
 * the FAPMonitor driver service, stopped; "DefaultUninstall ..." removes it. A service is the file
 * FAP_STANDIN_DIR/services/<name> holding its status, as the ServiceController stand-in reads it. */
#include "standin.h"
#include <sys/stat.h>

void InstallHinfSectionW(void *hwnd, void *moduleHandle, const wchar16 *cmdLineBuffer, int nCmdShow)
{
    char dir[4096], path[4200];
    char *cmd = to_utf8(cmdLineBuffer);
    (void)hwnd; (void)moduleHandle; (void)nCmdShow;
    standin_path(dir, sizeof dir, "services");
    mkdir(standin_dir(), 0755);
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/FAPMonitor", dir);
    if (strncmp(cmd, "DefaultInstall", 14) == 0) {
        FILE *f = fopen(path, "w");
        if (f) { fputs("Stopped", f); fclose(f); }
    } else if (strncmp(cmd, "DefaultUninstall", 16) == 0) {
        remove(path);
    }
    free(cmd);
}
