/*
 * Holds the agent's fixed folder and file locations, registry paths and value names, and channel
 * types, all as compile-time constants; since const values are copied into calling assemblies at
 * build time, changing one needs a rebuild of every project that uses it.
 */
using System;

namespace Agent.Constants
{
    public static class FapPath
    {
        /// <summary>
        /// Each path starts with ..\ and so resolves against the current working directory, not
        /// necessarily the executable's folder.
        /// </summary>
        public const string COMMON_CONF = @"..\conf";
        public const string CLUSTER_CONF_DIR = @"..\conf\clusterConf";
        public const string ALL_CONFIGURED_SHARES_LOC = @"..\conf\all_configured_shares.conf";
        public const string CLUSTER_CONFIGURED_SHARES_LOC = @"..\conf\cluster_configured_shares.conf";
        public const string REPORTS_LIST_LOC = @"..\conf\reports_list.conf";
        public const string SCHEDULER_CONF_LOC = @"..\SchedulerTasks";
        /// <summary>
        /// This and the other dump or status locations end in a backslash, so a file name can be
        /// concatenated directly; the locations without one need a separator added.
        /// </summary>
        public const string SCHEDULER_DATA_LOC = @"..\SchedulerData\";
        public const string SCHEDULER_CONF_FILE = @"..\conf\SchedulerTasks.xml";
        public const string EXCLUDE_CONF_LOC = @"..\ExcludeConf";
        public const string EXCLUDE_CONF_FILE = @"..\ExcludeConf\ExcludeConf.txt";
        public const string AUDIT_PROFILE_LOC = @"..\AuditProfiles";
        public const string ALERT_PROFILE_LOC = @"..\AlertProfiles";
        public const string RAW_EVENT_DUMP_LOC = @"..\RawEventDump\";
        public const string EVENT_DUMP_LOC = @"..\EventDump\";
        public const string SERVER_REPORT_CONF_LOC = @"..\ServerReportProfiles";
        public const string SERVER_REPORT_DUMP_LOC = @"..\ServerReportDump";
        public const string SERVER_REPORT_STATUS_LOC = @"..\ServerReportStatus\";
    }

    public static class RecycleBin {
        /// <summary>
        /// The surrounding backslashes make a substring test match only a whole path segment.
        /// </summary>
        public const string FolderName2003 = @"\RECYCLER\";
        public const string FolderName2008R2 = @"\$RECYCLE.BIN\";
    }

    public static class RegText
    {
        /// <summary>
        /// Uses the full hive-name form that Microsoft.Win32.Registry.GetValue expects.
        /// </summary>
        public const string PATH_FAP = @"HKEY_LOCAL_MACHINE\SOFTWARE\WelreRel\FAP";
        public const string PATH_FSMONITOR = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\FAPMonitor";
        public const string KEY_FAP_AGENT_ID = @"AgentId";
        public const string KEY_FAP_AGENT_NAME = @"AgentName";
        public const string KEY_DOMAIN_ID = @"DomainId";
        public const string KEY_DOMAIN_NAME = @"DomainName";
        public const string KEY_FAP_SERVER_NAME = @"ServerName";
        public const string KEY_FAP_SERVER_PROT_IN = @"Protocol";
        public const string KEY_FAP_SERVER_PORT = @"Port";
        public const string KEY_FSMONITOR_VERSION = @"Version";
        public const string KEY_FAP_SERVER_FQDN = @"ServerFQDN";
        public const string KEY_FAP_SERVER_IP = @"ServerIP";
        public const string KEY_FAP_UID = @"UID";
    }

    /// <summary>
    /// Implicit values are RPC=0, HTTP=1 and HTTPS=2, so RPC is the default.
    /// </summary>
    public enum MessengerChannelType { RPC, HTTP, HTTPS };
}
