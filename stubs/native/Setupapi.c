/* Stand-in for Setupapi.dll's InstallHinfSectionW (Windows only): "DefaultInstall ... fsmonitor.inf" installs
 * the FAPMonitor driver service, stopped, and records the file version of the FAPMonitor.sys beside the INF as the
 * service's registry value Version, as the driver's INF does on Windows; "DefaultUninstall ..." removes both.
 * A service is the file FAP_STANDIN_DIR/services/<name> holding its status, as the ServiceController stand-in reads
 * it. The registry is Mono's: HKEY_LOCAL_MACHINE lies in MONO_REGISTRY_PATH (default /etc/mono/registry) under
 * LocalMachine, a key is a folder of lower-case name and its values are in values.xml. */
#include "standin.h"
#include <sys/stat.h>
#include <unistd.h>

static const char *driver_key[] = { "LocalMachine", "system", "currentcontrolset", "services", "fapmonitor" };

/* the folder of HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\FAPMonitor, its parents made when asked */
static void registry_key(char *out, size_t size, int make)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    snprintf(out, size, "%s", (store && *store) ? store : "/etc/mono/registry");
    if (make) mkdir(out, 0755);
    for (size_t i = 0; i < sizeof driver_key / sizeof *driver_key; i++) {
        snprintf(out + strlen(out), size - strlen(out), "/%s", driver_key[i]);
        if (make) mkdir(out, 0755);
    }
}

/* the FileVersion string of a PE file's version resource (UTF-16: key, padding, value), or "" */
static void file_version(const char *path, char *out, size_t size)
{
    static const char key[] = "FileVersion";
    size_t keylen = sizeof key, n = 0, o = 0;
    unsigned char *data = NULL;
    FILE *f = fopen(path, "rb");
    out[0] = 0;
    if (!f) return;
    fseek(f, 0, SEEK_END);
    n = (size_t)ftell(f);
    fseek(f, 0, SEEK_SET);
    data = malloc(n + 2);
    n = fread(data, 1, n, f);
    fclose(f);
    for (size_t i = 0; i + keylen * 2 <= n; i++) {
        size_t k = 0;
        while (k < keylen && data[i + 2 * k] == (unsigned char)key[k] && data[i + 2 * k + 1] == 0) k++;
        if (k < keylen) continue;
        size_t p = i + keylen * 2;
        while (p + 1 < n && data[p] == 0 && data[p + 1] == 0) p += 2;
        while (p + 1 < n && (data[p] || data[p + 1]) && o + 1 < size) { out[o++] = (char)data[p]; p += 2; }
        out[o] = 0;
        break;
    }
    free(data);
}

void InstallHinfSectionW(void *hwnd, void *moduleHandle, const wchar16 *cmdLineBuffer, int nCmdShow)
{
    char dir[4096], path[4200], key[4096], values[4200], version[64];
    char *cmd = to_utf8(cmdLineBuffer);
    (void)hwnd; (void)moduleHandle; (void)nCmdShow;
    standin_path(dir, sizeof dir, "services");
    mkdir(standin_dir(), 0755);
    mkdir(dir, 0755);
    snprintf(path, sizeof path, "%s/FAPMonitor", dir);
    if (strncmp(cmd, "DefaultInstall", 14) == 0) {
        FILE *f = fopen(path, "w");
        if (f) { fputs("Stopped", f); fclose(f); }
        /* the INF's folder, from "DefaultInstall <mode> <folder>\fsmonitor.inf" */
        char *inf = strchr(cmd + 15, ' ');
        char *sep = inf ? strrchr(inf, '\\') : NULL;
        for (char *c = inf; c && *c; c++) if (*c == '\\') *c = '/';
        if (sep) {
            *sep = 0;
            snprintf(path, sizeof path, "%s/FAPMonitor.sys", inf + 1);
            file_version(path, version, sizeof version);
            registry_key(key, sizeof key, 1);
            snprintf(values, sizeof values, "%s/values.xml", key);
            if ((f = fopen(values, "w"))) {
                fprintf(f, "<values>\n<value name=\"Version\"\ntype=\"string\">%s</value>\n</values>", version);
                fclose(f);
            }
        }
    } else if (strncmp(cmd, "DefaultUninstall", 16) == 0) {
        remove(path);
        registry_key(key, sizeof key, 0);
        snprintf(values, sizeof values, "%s/values.xml", key);
        remove(values);
        rmdir(key);
    }
    free(cmd);
}
