namespace Agent.Constants
{
    /// <summary>
    /// Explicit numbers fix each request's integer value regardless of declaration order.
    /// </summary>
    public enum AgentToServerMsgType
    {
        REQ_AGENT_SERVER_INFO = 0,
        REQ_REPORT_PROFILES = 1,
        REQ_EXCLUDE_CONF = 2,
        SEND_AUDIT_DATA = 3,
        UPDATE_HTTPCOMMUNICATION = 4
    }
}
