/*
 * Reports disk space for each drive on the machine. Each drive that reports itself ready becomes
 * one Hashtable row holding its name, type, capture time, file system, label, and free, total and
 * used bytes. Each row is passed to the inherited AddReportData with the agent ID read from
 * FapDataStore. An exception anywhere stops the loop for the remaining drives and makes
 * GenerateReport return false.
 */
using System;
using System.Collections;
using Agent.Common;
using Agent.Reports.ServerReport;

namespace Agent.Reports.ServerReport
{
    class DiskUsageReport:ReportGenerator
    {
        public DiskUsageReport(Hashtable reportConf)
            : base(reportConf)
        {
        }

        public override bool GenerateReport()
        {
            sw.Start();
            bool result = true;
           Console.WriteLine("DiskUsageReport");
            try
            {
                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                foreach (System.IO.DriveInfo drive in drives)
                {
                    Hashtable reportData = new Hashtable();
                    reportData.Add("DriveLetter", drive.Name);
                    reportData.Add("DriveType", drive.DriveType.ToString());
                    // Seconds since the Unix epoch, truncated to a whole number; each drive gets
                    // its own reading.
                    reportData.Add("Time", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
                    // Drives that are not ready never reach AddReportData, so they produce no row
                    // at all.
                    if (drive.IsReady)
                    {
                        reportData.Add("FileSystem", drive.DriveFormat);
                        reportData.Add("DriveName", drive.VolumeLabel);
                        long freeDiskSpace = drive.TotalFreeSpace;
                        reportData.Add("FreeSpace", freeDiskSpace);
                        long totalDiskSpace=drive.TotalSize;
                        reportData.Add("TotalSpace", totalDiskSpace);
                        // Used is total minus free, e.g. 500,000,000,000 total and 120,000,000,000
                        // free gives 380,000,000,000.
                        reportData.Add("UsedSpace", (totalDiskSpace - freeDiskSpace));
                        if (ReportProfileManager.ReportList.ContainsKey("Disk Usage"))
                        {
                            reportData.Add("ReportID", ReportProfileManager.ReportList["Disk Usage"]);
                        }
                        AddReportData(reportData, Convert.ToInt64(FapDataStore.Get("AgentId").ToString()));
                        
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                Console.WriteLine(ex);
            }
            return result;
        }
    }
}
