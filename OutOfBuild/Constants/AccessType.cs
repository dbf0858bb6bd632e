using System;

namespace Agent.Constants
{
    /// <summary>
    /// Each value is a single bit, so several can be OR-ed into one mask, e.g. Read | Write = 0x12;
    /// new entries need an unused bit.
    /// </summary>
    public static class AccessType
    {
        public const Int64 Create = 0x0000000000000001L;
        public const Int64 Write = 0x0000000000000002L;
        public const Int64 Delete = 0x0000000000000004L;
        public const Int64 MoveOrRename = 0x0000000000000008L;
        public const Int64 Read = 0x0000000000000010L;
        public const Int64 Overwrite = 0x0000000000000020L;
        public const Int64 PermissionChange = 0x0000000000000040L;
        public const Int64 OwnerChange = 0x0000000000000080L;
        public const Int64 SaclChange = 0x0000000000000100L;
        public const Int64 ReadDeny = 0x0000000000000200L;
        public const Int64 WriteDeny = 0x0000000000000400L;
        public const Int64 DeleteDeny = 0x0000000000000800L;
    }
}
