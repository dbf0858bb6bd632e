/*
 * Lists the files open on the configured server through NetFileEnum at level 3, and adds one row
 * per open file with its id, permissions, lock count, path and user. The records come back in one
 * buffer allocated by the API, which is walked by record size and then freed.
 */
using Agent.Common;
using Agent.Log;
using System;
using System.Collections;
using System.Runtime.InteropServices;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class OpenFilesReport : OdReportGenerator
    {
        public OpenFilesReport(Hashtable _reportConf)
            : base(_reportConf)
        {

        }

        /// <summary>
        /// Field order must match the native level-3 record. FileFolderName and UserName are the
        /// managed names for its path and user pointers, and they become row keys.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct FILE_INFO_3
        {
            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(FILE_INFO_3));

            public int fi3_id;
            public int fi3_permission;
            public int fi3_num_locks;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String FileFolderName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public String UserName;
        }

        [DllImport("netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int NetFileEnum(
            string servername,
            string basepath,
            string username,
            int level,
            ref IntPtr bufptr,
            int prefmaxlen,
            out int entriesread,
            out int totalentries,
            IntPtr resume_handle);
        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        public override bool GenerateReport()
        {

            int entriesRead = 0;
            int totalRead = 0;
            IntPtr payLoad = IntPtr.Zero;
            // A preferred length of -1 and no resume handle mean everything is returned in one
            // call.
            int pStatus = NetFileEnum(serverName, null, null, 3, ref payLoad, -1, out entriesRead, out totalRead, IntPtr.Zero);


            // A nonzero status adds no rows, but the method still returns true.
            if (pStatus == 0)
            {

                for (int i = 0; i < entriesRead; i++)
                {
                    // Entry i begins at payLoad + i * SIZE_OF.
                    IntPtr tempPointer = new IntPtr(payLoad.ToInt64() + i * FILE_INFO_3.SIZE_OF);
                    FILE_INFO_3 fileInfo = (FILE_INFO_3)Marshal.PtrToStructure(
                       tempPointer, typeof(FILE_INFO_3));

                    Hashtable dtRow = JsonAPI.ObjectToHashtable(fileInfo);
                    dtRow.Add("ReportID", reportId);
                    Logger.Driver.InfoFormat(JsonAPI.HashtableToJsonString(dtRow));
                    AddReportData(dtRow, serverid);
                }
                NetApiBufferFree(payLoad);

            }

            return true;
        }
    }
}
