using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Agent.Log;
using Agent.Reports.ServerReport.OndemandReport;

namespace Agent.Reports.ServerReport
{
    // NTFS and share permissions of a configured folder, for the folder permissions report
    class FolderPermissionsReport
    {
        [Flags]
        public enum AccessMask : uint
        {
            GenericAll = 0x10000000,
            GenericExecute = 0x20000000,
            GenericWrite = 0x40000000,
            GenericRead = 0x80000000
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_502
        {
            public string shi502_netname;
            public uint shi502_type;
            public string shi502_remark;
            public uint shi502_permissions;
            public uint shi502_max_uses;
            public uint shi502_current_uses;
            public string shi502_path;
            public string shi502_passwd;
            public uint shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareGetInfo(string servername, string netname, int level, out IntPtr bufptr);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("advapi32.dll")]
        private static extern int GetSecurityDescriptorLength(IntPtr pSecurityDescriptor);

        private static volatile FolderPermissionsReport outInstance;
        private static object syncRoot = new Object();

        private FolderPermissionsReport() { }

        public static FolderPermissionsReport Out
        {
            get
            {
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new FolderPermissionsReport();
                        }
                    }
                }
                return outInstance;
            }
        }

        // Windows' wording of whom an inherited folder rule applies to
        public static string GetAppliesTo(int propagationFlags, int inheritanceFlags)
        {
            bool containers = (inheritanceFlags & (int)InheritanceFlags.ContainerInherit) != 0;
            bool objects = (inheritanceFlags & (int)InheritanceFlags.ObjectInherit) != 0;
            bool inheritOnly = (propagationFlags & (int)PropagationFlags.InheritOnly) != 0;
            if (!containers && !objects)
            {
                return "This folder only";
            }
            if (inheritOnly)
            {
                return containers ? (objects ? "Subfolders and files only" : "Subfolders only") : "Files only";
            }
            return containers ? (objects ? "This folder, subfolders and files" : "This folder and subfolders") : "This folder and files";
        }

        private static Hashtable GetPermission(IdentityReference sid, AccessRights rights, string accessType, bool isInherited, string appliesTo)
        {
            Hashtable permission = new Hashtable();
            permission.Add("Sid", sid.Value);
            try
            {
                permission.Add("UserName", sid.Translate(typeof(NTAccount)).Value);
            }
            catch (IdentityNotMappedException)
            {
                permission.Add("UserName", sid.Value);
            }
            permission.Add("access", rights.ToString(true));
            permission.Add("accessType", accessType);
            permission.Add("isInherited", isInherited ? "True" : "False");
            permission.Add("appliesTo", appliesTo);
            return permission;
        }

        public Hashtable GetNtfsPermission(long folderID, string folder)
        {
            Hashtable ntfsPermissions = new Hashtable();
            DirectorySecurity security = new DirectoryInfo(folder).GetAccessControl();
            try
            {
                ntfsPermissions.Add("OwnerName", security.GetOwner(typeof(NTAccount)).Value);
            }
            catch (IdentityNotMappedException)
            {
                ntfsPermissions.Add("OwnerName", security.GetOwner(typeof(SecurityIdentifier)).Value);
            }
            ntfsPermissions.Add("Inheritance", !security.AreAccessRulesProtected);
            List<Hashtable> rules = new List<Hashtable>();
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                rules.Add(GetPermission(rule.IdentityReference, new AccessRights(rule.FileSystemRights), rule.AccessControlType.ToString(),
                    rule.IsInherited, GetAppliesTo((int)rule.PropagationFlags, (int)rule.InheritanceFlags)));
            }
            ntfsPermissions.Add("Permissions", rules);
            Logger.ServerReports.InfoFormat("NTFS permissions of folder {0} '{1}' : {2} rules", folderID, folder, rules.Count);
            return ntfsPermissions;
        }

        public List<Hashtable> GetSharePermissions(long folderID, string folder)
        {
            List<Hashtable> sharePermissions = new List<Hashtable>();
            MonitorObject share = FolderManager.getFolderByID(folderID);
            if (share == null || share.ShareName == null)
            {
                Logger.ServerReports.InfoFormat("folder {0} '{1}' is not a share", folderID, folder);
                return sharePermissions;
            }
            IntPtr buffer = IntPtr.Zero;
            try
            {
                int ret = NetShareGetInfo(null, share.ShareName, 502, out buffer);
                if (ret != 0)
                {
                    Logger.ServerReports.ErrorFormat("NetShareGetInfo of share '{0}' failed : {1}", share.ShareName, ret);
                    return sharePermissions;
                }
                SHARE_INFO_502 shareInfo = (SHARE_INFO_502)Marshal.PtrToStructure(buffer, typeof(SHARE_INFO_502));
                if (shareInfo.shi502_security_descriptor == IntPtr.Zero)
                {
                    return sharePermissions;
                }
                byte[] descriptor = new byte[GetSecurityDescriptorLength(shareInfo.shi502_security_descriptor)];
                Marshal.Copy(shareInfo.shi502_security_descriptor, descriptor, 0, descriptor.Length);
                RawAcl dacl = new RawSecurityDescriptor(descriptor, 0).DiscretionaryAcl;
                foreach (GenericAce genericAce in dacl)
                {
                    CommonAce ace = genericAce as CommonAce;
                    if (ace != null)
                    {
                        sharePermissions.Add(GetPermission(ace.SecurityIdentifier, new AccessRights(ace.AccessMask),
                            ace.AceQualifier == AceQualifier.AccessAllowed ? "Allow" : "Deny", false, "This share"));
                    }
                }
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    NetApiBufferFree(buffer);
                }
            }
            return sharePermissions;
        }
    }
}
