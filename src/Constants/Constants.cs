/*
 * Shared constants for the agent: the kinds of message sent to the server, access bit flags, the
 * string keys that event fields are stored under, numeric action codes, token elevation types and
 * two console command strings. None of it has logic. Other code stores, compares and sends these
 * values, so changing a value changes the data itself, not just a name.
 */
using System;
using System.IO;
using System.Security.AccessControl;


namespace Agent.Constants
{
    /// <summary>
    /// Values are implicit, 0 to 4 in declaration order, so inserting or reordering members
    /// renumbers the ones after it. The scheduled report profile fetch sends REQ_REPORT_PROFILES.
    /// </summary>
    public enum AgentToServerMsgType
    {
        REQ_AGENT_SERVER_INFO,
        REQ_REPORT_PROFILES,
        REQ_EXCLUDE_CONF,
        SEND_AUDIT_DATA,
        UPDATE_HTTPCOMMUNICATION
    }

    /// <summary>
    /// Each flag is a distinct bit, so flags can be combined with OR and tested with AND. For
    /// example, Create | Write is 0x3 and Read | ReadDeny is 0x210. The permission, owner and SACL
    /// changes use 0x40 to 0x100, and the Deny values use 0x200 to 0x800.
    /// </summary>
    public static class AccessType
    {
        public const long Create = 0x0000000000000001;
        public const long Write = 0x0000000000000002;
        public const long Delete = 0x0000000000000004;
        public const long MoveOrRename = 0x0000000000000008;
        public const long Read = 0x0000000000000010;
        public const long Overwrite = 0x0000000000000020;

        public const long PermissionChange = 0x0000000000000040;
        public const long OwnerChange = 0x0000000000000080;
        public const long SaclChange = 0x0000000000000100;

        public const long ReadDeny = 0x0000000000000200;
        public const long WriteDeny = 0x0000000000000400;
        public const long DeleteDeny = 0x0000000000000800;
    }

    /// <summary>
    /// Keys naming the fields of an event. Code uses the string value, not the constant's name, so
    /// the value is what must match.
    /// </summary>
    public static class EventVariable
    {
        public const string ProcessID = "ProcessID";
        public const string ThreadID = "ThreadID";
        public const string AccessMask = "AccessMask";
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
        /// The name and the value differ here. CurrentFileName stores under "NewFileName", and
        /// ProcessName below stores under "ImageFileName", so anything reading events must look
        /// fields up by these values.
        /// </summary>
        public const string CurrentFileName = "NewFileName";
        public const string OldFileName = "OldFileName";
        public const string ProcessName = "ImageFileName";

        // Additional variables after FAP v3.0
        public const string ElevationType = "ElevationType";
        public const string ActionID = "ActionID";
        public const string ActionString = "ActionString";
        /// <summary>
        /// CurrentSharePath also differs from its value and maps to the key "NewSharePath".
        /// </summary>
        public const string CurrentSharePath = "NewSharePath";
        public const string OldSharePath = "OldSharePath";

        // variables received from server after FAP v3.0
        public const string FolderID = "FolderID";

        // Computed variables after FAP v3.0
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

    /// <summary>
    /// Plain sequential codes from 1 to 15, not bit flags. Unlike AccessType, they cannot be OR'd
    /// together; each value names a single action.
    /// </summary>
    public static class ActionConstant
    {
        public const long FILE_FOLDER_CREATED = 1;
        public const long FILE_FOLDER_MODIFIED = 2;
        public const long FILE_FOLDER_DELETED = 3;
        public const long FILE_FOLDER_MOVED = 4;
        public const long FILE_FOLDER_RENAMED = 5;
        public const long FILE_FOLDER_OVERWRITTEN = 6;
        public const long FILE_FOLDER_PERMISSION_CHANGE = 7;
        public const long FILE_FOLDER_OWNER_CHANGE = 8;
        public const long FILE_FOLDER_SACL_CHANGE = 9;

        public const long FILE_FOLDER_READ = 10;
        public const long FILE_FOLDER_READ_FAILED = 11;
        public const long FILE_FOLDER_WRITE_FAILED = 12;
        public const long FILE_FOLDER_DELETE_FAILED = 13;

        public const long FILE_FOLDER_RESTORED = 14;

        public const long FILETYPE_EXTENSION_CHANGE = 15;
    }

    /// <summary>
    /// The values 1 to 3 match the Windows TOKEN_ELEVATION_TYPE enumeration, so a raw value read
    /// from a token converts directly.
    /// </summary>
    public enum ElevationTypeEnum
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull = 2,
        TokenElevationTypeLimited = 3
    }

    /// <summary>
    /// Two fixed command strings for starting and stopping the agent. Both share the same prefix,
    /// so only the part after the separator tells them apart.
    /// </summary>
    public static class FapAgentConsoleMsg
    {
        public const string START_AGENT = "FAP::START";
        public const string STOP_AGENT = "FAP::STOP";
    }
}
