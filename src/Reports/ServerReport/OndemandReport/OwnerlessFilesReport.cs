/*
 * Reports files and folders whose owner SID no longer maps to an account name. For each enumerated
 * item it reads the security descriptor and tries to translate the owner to an NTAccount. Only an
 * IdentityNotMappedException produces a row, which carries the owner's SID string.
 */
using Agent.Common;
using Agent.Log;
using System;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class OwnerlessFilesReport : OdReportGenerator
    {
        public OwnerlessFilesReport(Hashtable _reportConf)
            : base(_reportConf)
        {

        }
        public override bool GenerateReport()
        {
            return base.GenerateReport();
        }

        public override void CheckCondition(FileSystemInfo file)
        {
            FileSystemSecurity fileSysSec = null;
            if ((file.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                fileSysSec = ((DirectoryInfo)file).GetAccessControl();
            }
            else
            {
                fileSysSec = ((FileInfo)file).GetAccessControl();
            }
            Hashtable dtRow = new Hashtable();
            try
            {
                // The translated name is discarded; the call only detects an owner that cannot be
                // mapped.
                string account = fileSysSec.GetOwner(typeof(NTAccount)).Value;
            }
            catch (IdentityNotMappedException)
            {
                Logger.ServerReports.InfoFormat("matched");
                dtRow.Add("OwnerSID", fileSysSec.GetOwner(typeof(SecurityIdentifier)).Value);
                dtRow.Add("FileFolderName", file.FullName);
                dtRow.Add("ReportID", reportId);
                AddReportData(dtRow, serverid);

            }
            catch (Exception e)
            {
                // Any other error is logged without adding a row.
                Logger.ServerReports.InfoFormat(e.Message);
            }
        }
    }
}
