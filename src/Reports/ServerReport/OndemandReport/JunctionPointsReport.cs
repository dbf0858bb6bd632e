/*
 * Finds folders whose path resolves to a different final path and records each one with the path
 * it points to. The constructor limits the inherited directory enumerator to folders, and the
 * DirectoryInfo overload of CheckCondition handles each one. It opens the folder with CreateFile,
 * asks Windows for its final path with GetFinalPathNameByHandle, and strips the \\?\ prefix. A
 * folder whose resolved path equals its own full name adds no row. An error for one folder is
 * logged and does not stop the enumeration.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Agent.Common;
using Agent.Log;
using System.Collections;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class JunctionPointsReport : OdReportGenerator
    {

        public JunctionPointsReport(Hashtable _reportConf)
            : base(_reportConf)
        {
            // Sets the enumerator's monitor type to FoldersOnly before any enumeration starts,
            // because only folders matter for this report.
            this.directoryEnumerator.monitorType = DirectoryEnumerator.MonitorType.FoldersOnly;

        }
        public override bool GenerateReport()
        {
            return base.GenerateReport();
        }
        public override void CheckCondition(DirectoryInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
            Hashtable dtRow = new Hashtable();
            try
            {


                // Example: a junction C:\Data\Link pointing at D:\Store resolves to D:\Store. That
                // differs from the full name, so a row with TargetPath D:\Store is added; an
                // ordinary folder resolves to itself and is skipped.
                string dircheck = GetTarget(directory.FullName);
                if (!dircheck.Equals(directory.FullName))
                {
                    dtRow.Add("ReportID", reportId);
                    dtRow.Add("FileFolderName", directory.FullName);
                    dtRow.Add("TargetPath", dircheck);
                    Logger.Driver.InfoFormat(JsonAPI.HashtableToJsonString(dtRow));
                    AddReportData(dtRow, serverid);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a folder that cannot be opened or resolved, is logged, and
                // only that folder is skipped.
                Logger.ServerReports.InfoFormat(e.Message);
            }
        }
        private const int ERROR_NOT_A_REPARSE_POINT = 4390;
        private const int ERROR_REPARSE_ATTRIBUTE_CONFLICT = 4391;
        private const int ERROR_INVALID_REPARSE_DATA = 4392;
        private const int ERROR_REPARSE_TAG_INVALID = 4393;
        private const int ERROR_REPARSE_TAG_MISMATCH = 4394;
        private const int FSCTL_SET_REPARSE_POINT = 0x000900A4;
        private const int FSCTL_GET_REPARSE_POINT = 0x000900A8;
        private const int FSCTL_DELETE_REPARSE_POINT = 0x000900AC;
        private const uint IO_REPARSE_TAG_MOUNT_POINT = (0xA0000003);
        /// <summary>
        /// Windows puts this prefix on final paths. GetTarget removes it so the result can be
        /// compared with DirectoryInfo.FullName.
        /// </summary>
        private const string NonInterpretedPathPrefix = @"\\?\";

        [StructLayout(LayoutKind.Sequential)]
        private struct REPARSE_DATA_BUFFER
        {
            public uint ReparseTag;
            public ushort ReparseDataLength;
            public ushort Reserved;
            public ushort SubstituteNameOffset;
            public ushort SubstituteNameLength;
            public ushort PrintNameOffset;
            public ushort PrintNameLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3FF0)]
            public byte[] PathBuffer;
        } 

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
          IntPtr hDevice,
          uint dwIoControlCode,
          IntPtr InBuffer,
          int nInBufferSize,
          IntPtr OutBuffer,
          int nOutBufferSize,
          out int pBytesReturned,
          IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(
          string lpFileName,
          File_Access dwDesiredAccess,
          File_Share dwShareMode,
          IntPtr lpSecurityAttributes,
          CreationDisposition dwCreationDisposition,
          File_Attributes dwFlagsAndAttributes,
          IntPtr hTemplateFile);


        /// <summary>
        /// Returns the path length in characters. If the buffer is too small it returns the
        /// required size instead, and 0 means failure. Flags 0 asks for a normalized path with a
        /// drive letter, which is why results carry the \\?\ prefix.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetFinalPathNameByHandle(
        IntPtr handle,
        [In, Out] StringBuilder path,
        int bufLen,
        int flags);

        private enum CreationDisposition : uint
        {
            New = 1,
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4,
            TruncateExisting = 5
        }

        [Flags]
        private enum File_Access : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
            GenericExecute = 0x20000000,
            GenericAll = 0x10000000
        }

        [Flags]
        private enum File_Attributes : uint
        {
            Overlapped = 0x40000000, 
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }

        [Flags]
        private enum File_Share : uint
        {
            None = 0x00000000,
            Read = 0x00000001,
            Write = 0x00000002,
            Delete = 0x00000004
        }

        /// <summary>
        /// Opens the path and resolves it; the using block disposes the handle on every exit. A
        /// null target is turned into an IOException that names the path.
        /// </summary>
        public static string GetTarget(string junctionPoint)
        {

            using (SafeFileHandle handle = OpenReparsePoint(junctionPoint, File_Access.GenericRead))
            {
                string target = GetTarget(handle);

                if (target == null)
                {
                    throw new System.IO.IOException("Path is not a junction point. " + junctionPoint);
                }

                return target;
            }
        }

        private static SafeFileHandle OpenReparsePoint(string reparsePoint, File_Access accessMode)
        {

            // Opens with desired access 0 and BackupSemantics, which CreateFile needs in order to
            // return a handle for a directory. The SafeFileHandle owns the raw handle and closes
            // it on dispose.
            SafeFileHandle reparsePointHandle = new SafeFileHandle(CreateFile(reparsePoint, 0, File_Share.Write, IntPtr.Zero, CreationDisposition.OpenExisting, File_Attributes.BackupSemantics, IntPtr.Zero), true);

            // A nonzero last error is only logged and the handle is still returned, so an unusable
            // handle shows up later as the Win32Exception in GetTarget.
            int err = Marshal.GetLastWin32Error();
            if (err != 0)
            {
                Logger.ServerReports.ErrorFormat("Unable to open reparse point. " + reparsePoint + "  " + err);
            }

            return reparsePointHandle;
        }

        /// <summary>
        /// Returns false for anything that is not an existing directory, without opening it.
        /// Otherwise it returns true once the path resolves; a resolution failure comes out as an
        /// exception, not false.
        /// </summary>
        public static bool Exists(string path)
        {
            if (!Directory.Exists(path)) return false;

            using (SafeFileHandle handle = OpenReparsePoint(path, File_Access.GenericRead))
            {
                string target = GetTarget(handle);
                return target != null;
            }
        }

        /// <summary>
        /// Tries a 512-character buffer first and retries once with the size the first call
        /// reported. Example: a longer path makes the first call return a required size above 512,
        /// the buffer is rebuilt with that capacity, and the second call fills it.
        /// </summary>
        private static string GetTarget(SafeFileHandle handle)
        {

            var sb = new StringBuilder(512);
            int result = GetFinalPathNameByHandle(handle.DangerousGetHandle(), sb, sb.Capacity, 0);
            if (result > sb.Capacity) // too small: the answer is the size it needs
            {
                sb = new StringBuilder(result);
                result = GetFinalPathNameByHandle(handle.DangerousGetHandle(), sb, sb.Capacity, 0);
            }
            // Zero from either call means the API failed. The Win32 error is thrown, so
            // CheckCondition logs it and skips the folder.
            if (result == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            string path = sb.ToString();
            // Example: \\?\D:\Store becomes D:\Store.
            if (path.StartsWith(NonInterpretedPathPrefix))
                path = path.Substring(NonInterpretedPathPrefix.Length);

            return path;
        }
    }
}
