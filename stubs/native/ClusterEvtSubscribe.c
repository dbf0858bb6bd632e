/* Stand-in for ClusterEvtSubscribe.dll, the Windows failover-cluster event listener. Its thread hands each
 * line "<code> <message>" appended to FAP_STANDIN_DIR/cluster.events to clusterEventNotifyAgent
 * (1 = CLUSTER_PRESENT, 2 = CLUSTER_NOT_PRESENT), logging through ClusterLog. */
#include "standin.h"
#include <pthread.h>
#include <unistd.h>

typedef int (*ClusterEventNotifyAgent)(int methodId, const wchar16 *msgStr);
typedef void (*ClusterLog)(int level, const wchar16 *logMsg);
typedef struct { ClusterEventNotifyAgent clusterEventNotifyAgent; ClusterLog clusterLog; } Agent_DotNet_Callbacks;

enum { LOGMSG_DEBUG, LOGMSG_INFO, LOGMSG_WARN, LOGMSG_ERROR, LOGMSG_FATAL };

static Agent_DotNet_Callbacks callbacks;
static pthread_t listener;
static volatile int running;

static void log_msg(int level, const char *msg)
{
    wchar16 *msg16 = to_utf16(msg);
    callbacks.clusterLog(level, msg16);
    free(msg16);
}

static void *listen_cluster_events(void *arg)
{
    char path[4096], line[4096];
    (void)arg;
    standin_path(path, sizeof path, "cluster.events");
    FILE *f = fopen(path, "a+");
    if (!f) { log_msg(LOGMSG_ERROR, "cluster listener can't open its events file"); return NULL; }
    fseek(f, 0, SEEK_END);
    long offset = ftell(f);
    log_msg(LOGMSG_INFO, "cluster event listener started");
    while (running) {
        fseek(f, offset, SEEK_SET);
        while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
            offset = ftell(f);
            chomp(line);
            char *msg = strchr(line, ' ');
            msg = msg ? msg + 1 : "";
            int code = atoi(line);
            if (!code) continue;
            log_msg(LOGMSG_INFO, line);
            wchar16 *msg16 = to_utf16(msg);
            callbacks.clusterEventNotifyAgent(code, msg16);
            free(msg16);
        }
        clearerr(f);
        usleep(200000);
    }
    fclose(f);
    log_msg(LOGMSG_INFO, "cluster event listener stopped");
    return NULL;
}

long LOC_StartClusterEventListener(Agent_DotNet_Callbacks callbackHandle)
{
    if (running) return 0;
    callbacks = callbackHandle;
    running = 1;
    pthread_create(&listener, NULL, listen_cluster_events, NULL);
    return 0;
}

long LOC_StopClusterEventListener(Agent_DotNet_Callbacks callbackHandle)
{
    (void)callbackHandle;
    if (!running) return 0;
    running = 0;
    pthread_join(listener, NULL);
    return 0;
}
