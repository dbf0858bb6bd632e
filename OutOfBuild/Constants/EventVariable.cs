namespace Agent.Constants
{
    /// <summary>
    /// Key strings for event fields. Most equal their member name, but some differ, so lookups
    /// depend on the string, not the member name.
    /// </summary>
    public static class EventVariable
    {
        public const string ProcessID = "ProcessID";
        public const string ThreadID = "ThreadID";
        public const string AccessMask = "AccessMask";
        /// <summary>
        /// Inside this class the simple name AccessType means this string, not the
        /// Agent.Constants.AccessType flags class, so that class needs its full name here.
        /// </summary>
        public const string AccessType = "AccessType";
        public const string IrpFlags = "IrpFlags";
        public const string Flags = "Flags";
        public const string FileAttributes = "FileAttributes";
        public const string Status = "Status";
        public const string CallbackMajorID = "CallbackMajorID";
        public const string CallbackMinorID = "CallbackMinorID";
        public const string TokenSource = "TokenSource";
        public const string IsSuccessEvent = "IsSuccessEvent";
        public const string IsFileNameAvailable = "IsFileNameAvailable";
        public const string IsValid = "IsValid";
        public const string IsRename = "IsRename";
        public const string IsDelete = "IsDelete";
        public const string IsDirectory = "IsDirectory";
        public const string CreationTime = "CreationTime";
        public const string LastAccessTime = "LastAccessTime";
        public const string LastWriteTime = "LastWriteTime";
        public const string OriginatingTime = "OriginatingTime";
        public const string CompletionTime = "CompletionTime";
        public const string UserSID = "UserSID";
        /// <summary>
        /// The member is CurrentFileName but the key is "NewFileName".
        /// </summary>
        public const string CurrentFileName = "NewFileName";
        public const string OldFileName = "OldFileName";
        /// <summary>
        /// The member is ProcessName but the key is "ImageFileName".
        /// </summary>
        public const string ProcessName = "ImageFileName";
        public const string ElevationType = "ElevationType";
        public const string ActionID = "ActionID";
        public const string ActionString = "ActionString";
        /// <summary>
        /// The member is CurrentSharePath but the key is "NewSharePath".
        /// </summary>
        public const string CurrentSharePath = "NewSharePath";
        public const string OldSharePath = "OldSharePath";
        public const string FolderID = "FolderID";

        //Alert specific
        public const string ProfileID = "ProfileID";
        public const string ProfileType = "ProfileType";
        public const string ReportID = "ReportID";
        public const string IsEmailNotificationEnabled = "IsEmailNotificationEnabled";
        public const string Severity = "Severity";
        public const string Abnormality = "Abnormality";
        public const string SuspiciousEvents = "SuspiciousEvents";
        public const string TUID = "TUID";
        public const string AlertDisplay = "AlertDisplay";
        public const string ThresholdCount = "ThresholdCount";
        public const string IsClusterEvent = "IsClusterEvent";
        public const string FileFolderName = "FileFolderName";
        public const string OwnerName = "OwnerName";
        public const string OwnerSID = "OwnerSID";
        public const string LocalPath = "LocalPath";
        public const string SharePath = "SharePath";
        public const string FileSize = "FileSize";
        public const string FileTypeExtension = "FileTypeExtension";
        public const string IsHidden = "IsHidden";
        public const string LUID = "LUID";
        public const string ClientIpList = "ClientIpList";
        public const string ClientHostList = "ClientHostList";
        public const string UserName = "UserName";
        public const string TargetPath = "TargetPath";
    }
}
