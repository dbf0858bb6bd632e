/* Stand-in for ClusterEvtSubscribe.dll, the Windows failover-cluster event listener. Its thread hands each
 * line "<code> <message>" appended to FAP_STANDIN_DIR/cluster.events to clusterEventNotifyAgent
 * (1 = CLUSTER_PRESENT, 2 = CLUSTER_NOT_PRESENT), logging through ClusterLog. Each notification is handed on
 * from a short-lived thread of its own, so that the polling thread never joins the Mono runtime, which would
 * otherwise wait for it when the agent exits. */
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

typedef struct { int code; char line[4096]; } NOTIFICATION;

static void *deliver(void *arg)
{
    NOTIFICATION *n = arg;
    char *msg = strchr(n->line, ' ');
    log_msg(LOGMSG_INFO, n->line);
    wchar16 *msg16 = to_utf16(msg ? msg + 1 : "");
    callbacks.clusterEventNotifyAgent(n->code, msg16);
    free(msg16);
    return NULL;
}

static void *listen_cluster_events(void *arg)
{
    char path[4096], line[4096];
    (void)arg;
    standin_path(path, sizeof path, "cluster.events");
    FILE *f = fopen(path, "a+");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long offset = ftell(f);
    while (running) {
        fseek(f, offset, SEEK_SET);
        while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
            NOTIFICATION n;
            pthread_t deliverer;
            offset = ftell(f);
            chomp(line);
            n.code = atoi(line);
            if (!n.code) continue;
            strcpy(n.line, line);
            pthread_create(&deliverer, NULL, deliver, &n);
            pthread_join(deliverer, NULL);
        }
        clearerr(f);
        usleep(200000);
    }
    fclose(f);
    return NULL;
}

long LOC_StartClusterEventListener(Agent_DotNet_Callbacks callbackHandle)
{
    if (running) return 0;
    callbacks = callbackHandle;
    running = 1;
    pthread_create(&listener, NULL, listen_cluster_events, NULL);
    log_msg(LOGMSG_INFO, "cluster event listener started");
    return 0;
}

long LOC_StopClusterEventListener(Agent_DotNet_Callbacks callbackHandle)
{
    (void)callbackHandle;
    if (!running) return 0;
    running = 0;
    pthread_join(listener, NULL);
    log_msg(LOGMSG_INFO, "cluster event listener stopped");
    return 0;
}
