using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

using Agent.Common;
using Agent.Log;

namespace Agent.Reports.ServerReport.OndemandReport
{
    
    
    class SharesReport : OdReportGenerator
    {
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;
        private const int NERR_Success = 0;

        public SharesReport(Hashtable _reportConf)
            : base(_reportConf)
        { }
  

        public override bool GenerateReport()
        {

            int entriesread = 0;
            int totalentries = 0;
            int resume_handle = 0;
            int nStructSize = Marshal.SizeOf(typeof(SHARE_INFO_2));
            IntPtr bufPtr = IntPtr.Zero;

            StringBuilder server = null;
            if (this.serverName != null)
            {
                server = new StringBuilder(this.serverName);
            }
            else
            {
                server = new StringBuilder("localhost");
            }

            int ret = NetShareEnum(server, 2, ref bufPtr, MAX_PREFERRED_LENGTH, ref entriesread, ref totalentries,
                ref resume_handle);

            //// If the call succeeds,
            if (ret == NERR_Success)
            {
                try
                {
                    IntPtr currentPtr = bufPtr;

                    // Loop through the entries.
                    for (int i = 0; i < entriesread; i++)
                    {
                        SHARE_INFO_2 shi2 = (SHARE_INFO_2)Marshal.PtrToStructure(currentPtr, typeof(SHARE_INFO_2));
                        if (shi2.LocalPath == null || shi2.LocalPath.Equals("") || shi2.LocalPath.Equals("null"))
                        {
                            shi2.LocalPath = "-";
                        }
                        Hashtable htemp = JsonAPI.ObjectToHashtable(shi2);
                        try
                        {
                            Type type = typeof(ShareType);
                            string enumName = Enum.GetName(type, shi2.ShareType);
                            DescriptionAttribute da = Attribute.GetCustomAttribute(type.GetField(enumName), typeof(DescriptionAttribute)) as DescriptionAttribute;
                            string shareType = da.Description;
                            if (shi2.ShareName.EndsWith("$"))
                            {
                                htemp["ShareType"] = "Hidden " + shareType;
                            }
                            else
                            {
                                htemp["ShareType"] = shareType;
                            }
                            
                        }
                        catch (Exception ex)
                        {
                            Logger.ServerReports.ErrorFormat("error in share type conversion" + ex.ToString());
                            htemp["ShareType"] = shi2.ShareType.ToString();
                        }
                        if (this.serverName != null)
                        {
                            htemp.Add("SharePath", "\\\\" + this.serverName + "\\" + shi2.ShareName);

                        }
                        else
                        {
                            htemp.Add("SharePath", "\\\\" + FapDataStore.Get("AgentName") + "\\" + shi2.ShareName);
                        }
                        htemp.Add("ReportID", this.reportId);
                        this.AddReportData(htemp, serverid);
                        /// move the pointer to the next node
                        currentPtr = new IntPtr(currentPtr.ToInt64() + nStructSize);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    Logger.ServerReports.ErrorFormat(e.ToString());
                }
                finally
                {
                    //// Free the allocated memory.
                    NetApiBufferFree(bufPtr);
                }
            }
            else
            {
                Logger.ServerReports.ErrorFormat("ERROR: " + ret.ToString());
            }
            return true;
        }

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private extern static int NetShareEnum(
             System.Text.StringBuilder ServerName,
             int level,
             ref IntPtr bufPtr,
             uint prefmaxlen,
             ref int entriesread,
             ref int totalentries,
             ref int resume_handle
             );

        #region PInvoke Signatures

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_2
        {

            [MarshalAs(UnmanagedType.LPWStr)]
            public string ShareName;
            public uint ShareType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_remark;
            public uint shi2_permissions;
            public uint shi2_max_uses;
            public uint shi2_current_uses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string LocalPath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string shi2_passwd;

            public SHARE_INFO_2(string sharename, uint sharetype, string remark, uint permissions,
            uint maxUses, uint currentUses, string path, string pass) :this()
            {
                this.ShareName = sharename;
                this.ShareType = sharetype;
                this.shi2_remark = remark;
                this.shi2_permissions = permissions;
                this.shi2_max_uses = maxUses;
                this.shi2_current_uses = currentUses;
                this.LocalPath = path;
                this.shi2_passwd = pass;
            }

            public override string ToString()
            {
                return this.ShareName;
            }
        }
        
        enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }

        enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_SPECIAL = 0x80000000,
        }

        #endregion PInvoke Signatures

        public enum ShareType : Int64
        {
            [Description("Disk Share")]
            DiskShare = 0x00000000,
            [Description("Print Share")]
            PrintShare = 0x00000001,
            [Description("Communication Device")]
            CommunicationDevice = 0x00000002,
            [Description("IPC Share")]
            IPCshare = 0x00000003,
            [Description("Admin Disk Share")]
            HiddenDiskShare = 0x80000000,
            [Description("Admin Print Share")]
            HiddenPrintShare = 0x80000001,
            [Description("Admin Device Share")]
            AdminDeviceShare = 0x80000002,
            [Description("Admin IPC Share")]
            HiddenIPCshare = 0x80000003,
            [Description("Cluster Disk Share")]
            HiddenClusterDiskShare = 0xC0000000,
        }
    }

}
