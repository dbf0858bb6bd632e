using System;
using System.IO;
using System.Collections;
using System.Security.AccessControl;
using System.Security.Principal;

using Agent;
using Agent.Common;
using Agent.Log;

namespace Agent.Reports.ServerReport.OndemandReport
{
    class PrivilegedUsersReport : OdReportGenerator
    {
        SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        public PrivilegedUsersReport(Hashtable _reportConf)
            : base(_reportConf)
        { }

        public override bool GenerateReport()
        {
            return base.GenerateReport();
        }

        public override void CheckCondition(FileSystemInfo file)
        {
            FileSystemSecurity fss = null;
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                fss = ((DirectoryInfo)file).GetAccessControl();
            }
            else
            {
                fss = ((FileInfo)file).GetAccessControl();
            }

            AuthorizationRuleCollection rules = fss.GetAccessRules(true, true, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule fsar in rules)
            {
                Hashtable dtRow = new Hashtable();
                AccessRights ar = new AccessRights(fsar.FileSystemRights);
                if (ar.Matches(accessRights) && fsar.AccessControlType.Equals(AccessControlType.Allow))
                {
                    Hashtable permissions = new Hashtable();


                    if (((int)fsar.FileSystemRights & unchecked((int)0xf0000000)) >= (int)0x10000000)
                    {
                        permissions.Add("access", ((FolderPermissionsReport.AccessMask)fsar.FileSystemRights).ToString("G"));
                    }
                    else if ((fsar.FileSystemRights & (FileSystemRights)0x1000000) == (FileSystemRights)0x1000000)
                    {
                        int diff = (int)fsar.FileSystemRights - (int)0x1000000;
                        permissions.Add("access", ((FileSystemRights)diff).ToString("G"));
                        Logger.ServerReports.InfoFormat(diff + ((FileSystemRights)diff).ToString("G"));
                    }
                    else
                    {
                        permissions.Add("access", fsar.FileSystemRights.ToString("G"));
                    }
                    permissions.Add("accessType", fsar.AccessControlType.ToString());
                    permissions.Add("isInherited", (fsar.IsInherited ? "True" : "False"));

                    if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        permissions.Add("appliesTo", FolderPermissionsReport.GetAppliesTo((int)fsar.PropagationFlags, (int)fsar.InheritanceFlags));
                    }


                    dtRow.Add("ReportID", this.reportId);
                    dtRow.Add("SecurityPermissions", permissions);
                    dtRow.Add("Sid", fsar.IdentityReference.Value);
                    try
                    {
                        dtRow.Add("UserName", fsar.IdentityReference.Translate(typeof(NTAccount)).Value);
                    }
                    catch (IdentityNotMappedException)
                    {
                        dtRow.Add("UserName", fsar.IdentityReference.Translate(typeof(SecurityIdentifier)).Value);
                    }
                    dtRow.Add("FileFolderName", file.FullName);
                    this.AddReportData(dtRow, this.serverid);
                }
            }
        }
    }

}
