/*
 * Holds the JSON property names for audit, alert, exclusion, folder and cluster configuration
 * data; lookups match these strings exactly, including case.
 */
namespace Agent.Constants
{
    public static class JsonKey
    {
        /// <summary>
        /// Same value as FapText.ServerID.
        /// </summary>
        public const string ServerID = "SERVER_ID";
        public const string AUDIT_PROFILES = "auditProfiles";
        public const string ALERT_PROFILES = "alertProfiles";

        public const string EXCLUDE_CONF_ID = "EXCLUDE_CONF_ID";
        public const string IS_SERVER_BASED = "IS_SERVER_BASED";
        public const string SERVER_FOLDER_LIST = "ServerFolderList";
        /// <summary>
        /// The constant is named FOLDER_ID, but its key is SHARE_ID.
        /// </summary>
        public const string FOLDER_ID = "SHARE_ID";
        public const string LOCATION = "LOCATION";
        public const string LOCAL_PATH = "LOCAL_PATH";
        public const string IS_SHARE = "IS_SHARE";
        public const string SHARE_NAME = "SHARE_NAME";
        public const string SERVER_NAME = "SERVER_NAME";
        public const string OBJECT_TYPE = "OBJECT_TYPE";

        public const string IS_ALL_FILETYPES = "ALL_FILETYPES";
        public const string FILE_TYPES = "FILE_TYPES";
        public const string IS_ALL_USERS = "ALL_USERS";
        public const string IS_ALL_SHARES = "ALL_SHARES";
        public const string IS_ALL_ACTIONS = "ALL_ACTIONS";
        public const string ALL_CONFIGURED_SHARES = "ALL_CONFIGURED_SHARES";

        public const string USERS = "USERS";
        public const string PROCESS_NAME = "PROCESS_NAME";
        public const string REPORT_PROFILE_ACTION = "REPORT_PROFILE_ACTION";

        public const string CLUSTER_CONF = "clusterConf";
        /// <summary>
        /// Key text IS_CLUSTER_PROFILE differs from the constant name; camelCase keys such as
        /// capServerID sit beside upper-case ones, so casing must match exactly.
        /// </summary>
        public const string IS_CLUSTER_CAP_PROFILE = "IS_CLUSTER_PROFILE";
        public const string capServerID = "capServerID";
        public const string CLUSTER_CAP_INFO = "clusterCAPInfo";

    }
}
