using System;
using System.Collections.Generic;
using System.Security.AccessControl;

namespace Agent.Reports.ServerReport.OndemandReport
{
    // a file system rights mask, with the generic rights mapped to the file rights they stand for
    class AccessRights
    {
        // the permissions a report may ask for (the server's PERMISSION ALIAS_NAME)
        public enum AccessRightsEnum
        {
            AnyControl,
            FullControl,
            Modify,
            ReadAndExecute,
            ListFolderContents,
            Read,
            Write
        }

        private const long GENERIC_READ = 0x80000000;
        private const long GENERIC_WRITE = 0x40000000;
        private const long GENERIC_EXECUTE = 0x20000000;
        private const long GENERIC_ALL = 0x10000000;
        private const long FILE_GENERIC_READ = 0x120089;
        private const long FILE_GENERIC_WRITE = 0x120116;
        private const long FILE_GENERIC_EXECUTE = 0x1200A0;

        // the basic permissions as Windows names them, widest first
        private static readonly KeyValuePair<AccessRightsEnum, string>[] permissionNames =
        {
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.FullControl, "Full control"),
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.Modify, "Modify"),
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.ReadAndExecute, "Read & execute"),
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.ListFolderContents, "List folder contents"),
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.Read, "Read"),
            new KeyValuePair<AccessRightsEnum, string>(AccessRightsEnum.Write, "Write")
        };

        private readonly long rights;

        public AccessRights(FileSystemRights fileSystemRights)
            : this((long)(uint)fileSystemRights)
        {
        }

        public AccessRights(long mask)
        {
            mask &= 0xFFFFFFFF;
            if ((mask & GENERIC_ALL) != 0) mask |= (long)FileSystemRights.FullControl;
            if ((mask & GENERIC_READ) != 0) mask |= FILE_GENERIC_READ;
            if ((mask & GENERIC_WRITE) != 0) mask |= FILE_GENERIC_WRITE;
            if ((mask & GENERIC_EXECUTE) != 0) mask |= FILE_GENERIC_EXECUTE;
            rights = mask & ~(GENERIC_READ | GENERIC_WRITE | GENERIC_EXECUTE | GENERIC_ALL);
        }

        private static long RequiredRights(AccessRightsEnum permission)
        {
            switch (permission)
            {
                case AccessRightsEnum.FullControl: return (long)FileSystemRights.FullControl;
                case AccessRightsEnum.Modify: return (long)FileSystemRights.Modify;
                case AccessRightsEnum.ReadAndExecute:
                case AccessRightsEnum.ListFolderContents: return (long)FileSystemRights.ReadAndExecute;
                case AccessRightsEnum.Read: return (long)FileSystemRights.Read;
                case AccessRightsEnum.Write: return (long)FileSystemRights.Write;
                default: return 0;
            }
        }

        public bool Matches(AccessRightsEnum permission)
        {
            if (permission == AccessRightsEnum.AnyControl)
            {
                return rights != 0;
            }
            long required = RequiredRights(permission);
            return (rights & required) == required;
        }

        public string ToString(bool isDirectory)
        {
            List<string> granted = new List<string>();
            foreach (KeyValuePair<AccessRightsEnum, string> permission in permissionNames)
            {
                if ((isDirectory || permission.Key != AccessRightsEnum.ListFolderContents) && Matches(permission.Key))
                {
                    granted.Add(permission.Value);
                }
            }
            if (granted.Count == 0 && rights != 0)
            {
                granted.Add("Special permissions");
            }
            return String.Join(", ", granted);
        }
    }
}
