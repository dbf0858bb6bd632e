using System;

namespace Agent.Constants
{
    /// <summary>
    /// These are sequential IDs, not bit flags, so they do not combine: 1 | 2 gives 3, which is
    /// FILE_FOLDER_DELETED.
    /// </summary>
    public static class ActionConstant
    {
        public const Int64 FILE_FOLDER_CREATED = 1L;
        public const Int64 FILE_FOLDER_MODIFIED = 2L;
        public const Int64 FILE_FOLDER_DELETED = 3L;
        public const Int64 FILE_FOLDER_MOVED = 4L;
        public const Int64 FILE_FOLDER_RENAMED = 5L;
        public const Int64 FILE_FOLDER_OVERWRITTEN = 6L;
        public const Int64 FILE_FOLDER_PERMISSION_CHANGE = 7L;
        public const Int64 FILE_FOLDER_OWNER_CHANGE = 8L;
        public const Int64 FILE_FOLDER_SACL_CHANGE = 9L;
        public const Int64 FILE_FOLDER_READ = 10L;
        public const Int64 FILE_FOLDER_READ_FAILED = 11L;
        public const Int64 FILE_FOLDER_WRITE_FAILED = 12L;
        public const Int64 FILE_FOLDER_DELETE_FAILED = 13L;
        public const Int64 FILE_FOLDER_RESTORED = 14L; // Once a deleted object has been restored
        public const Int64 FILETYPE_EXTENSION_CHANGE = 15L; // Once the extension of the file has been changed

    }
}
