/* Stand-in for FSMonitorClient.dll, the user-mode client of the FAPMonitor file-system driver (Windows only).
 * In FAP_STANDIN_DIR it reads:
 *   drives.map      one drive a line, "C:\ = \Device\HarddiskVolume1": the volumes the driver knows
 *   events.jsonl    driver events, one JSON object a line, appended while the client runs
 * and keeps attached.volumes, the device paths of the volumes the agent attached to. As the real client's
 * connection to the driver breaks when the FAPMonitor service stops, startClient returns when the service
 * stand-in (services/FAPMonitor) is no longer Running, or on shutdownClientThreads. */
#include "standin.h"
#include <ctype.h>
#include <strings.h>
#include <unistd.h>

typedef int (*EventCallBack)(const wchar16 *eventJson);
typedef EventCallBack (*GetEventCallBack)(uint32_t threadId);
typedef int (*DOSDevicePathCallBack)(const wchar16 *driveLetter, const wchar16 *devicePath);

static volatile int shutdown_requested;

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    size_t n = strlen(s);
    while (n && isspace((unsigned char)s[n - 1])) s[--n] = 0;
    return s;
}

static void report(DOSDevicePathCallBack callback, const char *drive, const char *device)
{
    wchar16 *drive16 = to_utf16(drive), *device16 = to_utf16(device);
    callback(drive16, device16);
    free(drive16);
    free(device16);
}

/* reports the mapped drives, all of them or the one of a device path */
static void report_drives(DOSDevicePathCallBack callback, const char *onlyDevice)
{
    char path[4096], line[4096];
    standin_path(path, sizeof path, "drives.map");
    FILE *f = fopen(path, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = 0;
        char *drive = trim(line), *device = trim(eq + 1);
        if (!onlyDevice || strcasecmp(device, onlyDevice) == 0) report(callback, drive, device);
    }
    fclose(f);
}

void ListDevices(DOSDevicePathCallBack callback, const wchar16 *volumeName)
{
    (void)volumeName; /* Mono names its own volumes; the drive map stands for Windows' */
    report_drives(callback, NULL);
}

/* rewrites attached.volumes with the volume added or taken out */
static void update_attached(const char *volume, int attach)
{
    char path[4096], tmp[4200], line[4096];
    standin_path(path, sizeof path, "attached.volumes");
    snprintf(tmp, sizeof tmp, "%s.tmp", path);
    FILE *in = fopen(path, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    while (in && fgets(line, sizeof line, in)) {
        chomp(line);
        if (*line && strcasecmp(line, volume) != 0) fprintf(out, "%s\n", line);
    }
    if (attach) fprintf(out, "%s\n", volume);
    if (in) fclose(in);
    fclose(out);
    rename(tmp, path);
}

uint32_t attachVolume(const wchar16 *volumeName, DOSDevicePathCallBack callback)
{
    char *volume = to_utf8(volumeName);
    update_attached(volume, 1);
    report_drives(callback, volume);
    free(volume);
    return 0;
}

uint32_t detachVolume(const wchar16 *volumeName)
{
    char *volume = to_utf8(volumeName);
    update_attached(volume, 0);
    free(volume);
    return 0;
}

static int driver_running(void)
{
    char path[4096], status[32] = "";
    standin_path(path, sizeof path, "services/FAPMonitor");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    if (!fgets(status, sizeof status, f)) status[0] = 0;
    fclose(f);
    return strncmp(status, "Running", 7) == 0;
}

/* blocks, handing each event appended to events.jsonl to the agent, while the driver runs */
int startClient(GetEventCallBack getEventCallback)
{
    char path[4096];
    standin_path(path, sizeof path, "events.jsonl");
    FILE *f = fopen(path, "a+");
    if (!f) return -1;
    fseek(f, 0, SEEK_END);
    long offset = ftell(f);
    getEventCallback(1); /* the agent makes this client thread's listener */
    size_t size = 1 << 16;
    char *line = malloc(size);
    shutdown_requested = 0;
    while (!shutdown_requested && driver_running()) {
        fseek(f, offset, SEEK_SET);
        while (fgets(line, (int)size, f) && strchr(line, '\n')) {
            offset = ftell(f);
            chomp(line);
            if (!*line) continue;
            /* the agent's callback for this client thread, asked for each event as it may not keep it alive */
            EventCallBack callback = getEventCallback(1);
            wchar16 *event16 = to_utf16(line);
            callback(event16);
            free(event16);
        }
        clearerr(f);
        usleep(200000);
    }
    free(line);
    fclose(f);
    return 0;
}

void shutdownClientThreads(void)
{
    shutdown_requested = 1;
}
