namespace Agent.Native
{
    // the notification codes the native cluster listener passes to clusterEventNotifyAgent
    public enum ClusterEvents
    {
        CLUSTER_PRESENT = 1,
        CLUSTER_NOT_PRESENT = 2
    }

    // the levels the native cluster listener logs with through ClusterLog
    public enum LogLevel
    {
        LOGMSG_DEBUG = 0,
        LOGMSG_INFO = 1,
        LOGMSG_WARN = 2,
        LOGMSG_ERROR = 3,
        LOGMSG_FATAL = 4
    }
}
