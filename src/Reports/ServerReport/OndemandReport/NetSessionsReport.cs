/*
 * Lists the sessions currently open on the configured server by calling NetSessionEnum at level
 * 502, and adds one row per session. The API allocates a single buffer of SESSION_INFO_502
 * records. GenerateReport walks that buffer by record size, turns each record into a row, replaces
 * the connected and idle durations with local timestamps, and frees the buffer in a finally block.
 * It overrides GenerateReport entirely, so no folder enumeration takes place.
 */
using Agent.Common;
using Agent.Log;
using System;
using System.Collections;
using System.Runtime.InteropServices;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class NetSessionsReport : OdReportGenerator
    {

        public NetSessionsReport(Hashtable _reportConf)
            : base(_reportConf)
        {

        }

        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            ERROR_ACCESS_DENIED = 5,
            NERR_InvalidComputer = 2351,
            NERR_NotPrimary = 2226,
            NERR_SpeGroupOp = 2234,
            NERR_LastAdmin = 2452,
            NERR_BadPassword = 2203,
            NERR_PasswordTooShort = 2245,
            NERR_UserNotFound = 2221,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219
        }




        /// <summary>
        /// -1 lets NetSessionEnum allocate as much as it needs, so every session arrives in one
        /// call and the resume handle is not reused.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        private const int NERR_Success = 0;
        private enum NetError : uint
        {
            NERR_Success = 0,

            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }
        /// <summary>
        /// Field order and types must match the native level-502 record, because PtrToStructure
        /// maps fields by position. The managed field names become the row keys.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SESSION_INFO_502
        {

            /// <summary>
            /// Record size, used as the stride when walking the returned array. It differs between
            /// 32-bit and 64-bit processes because the string fields are pointers.
            /// </summary>
            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(SESSION_INFO_502));
            // the name of the computer 
            //that has established the session.
            public string ClientHostList;

            //the name of the user (account)
            //who established the session.
            public string UserName;

            //the number of files opened
            // during the session
            public uint OpenFilesCount;

            //the number of seconds since the session was established.
            public uint ConnectedTime;

            //Specifies the number of seconds the computer has 
            //been idle for this session.
            public uint IdleTime;

            //Specifies the attributes of the session.
            public SESSION_INFO_502_USER_FLAGS sesi502_user_flags;


            public string sesi502_cltype_name;
            public string sesi502_transport;
        }


        public enum SESSION_INFO_502_USER_FLAGS : uint
        {
            SESS_GUEST = 1,
            SESS_NOENCRYPTION = 2,
        }
        [DllImportAttribute("netapi32.dll", EntryPoint = "NetSessionEnum", SetLastError = true)]
        public static extern NET_API_STATUS NetSessionEnum(
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPWStr)] string serverName,
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPWStr)] string uncClientName,
            [InAttribute()] [MarshalAsAttribute(UnmanagedType.LPWStr)] string userName,
            uint level,
            out IntPtr bufPtr,
            int prefMaxLen,
            out uint entriesRead,
            out uint totalEntries,
            ref IntPtr resume_handle
         );


        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        public override bool GenerateReport()
        {
            IntPtr resHandle = new IntPtr(0);
            uint entriesRead, totalEntries;
            IntPtr payLoad = IntPtr.Zero;
            // Null client and user names ask for all sessions on serverName.
            NET_API_STATUS stat = NetSessionEnum(serverName, null, null, 502, out payLoad, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref resHandle);

            if (stat == NET_API_STATUS.NERR_Success)
            {
                try
                {
                    // No sessions still counts as success: an info line is logged and the method
                    // returns true.
                    if (entriesRead == 0)
                    {
                        Logger.Event.InfoFormat("no active sessions");
                    }
                    for (int i = 0; i < entriesRead; i++)
                    {
                        // Entry i starts at payLoad + i * SIZE_OF; for example, the third entry (i
                        // = 2) starts at payLoad + 2 * SIZE_OF. ToInt64 keeps the arithmetic valid
                        // for 64-bit addresses.
                        IntPtr structTransform = new IntPtr(payLoad.ToInt64() + (SESSION_INFO_502.SIZE_OF * i));
                        SESSION_INFO_502 NetworkSessions = (SESSION_INFO_502)Marshal.PtrToStructure(
                            structTransform, typeof(SESSION_INFO_502));
                        Hashtable dtRow = JsonAPI.ObjectToHashtable(NetworkSessions);
                        // Overwrites the raw second counts, which ObjectToHashtable stored under
                        // the field names, with readable timestamps.
                        dtRow["ConnectedTime"] = GetTimeFormat((int)NetworkSessions.ConnectedTime);
                        dtRow["IdleTime"] = GetTimeFormat((int)NetworkSessions.IdleTime);
                        dtRow.Add("ReportID", reportId);
                        Logger.Driver.InfoFormat(JsonAPI.HashtableToJsonString(dtRow));
                        AddReportData(dtRow, serverid);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    Logger.ServerReports.ErrorFormat(e.ToString());
                    return false;
                }
                finally
                {
                    // Runs whether the loop finished or threw, so the API buffer is released on
                    // both paths. A non-success status skips this branch.
                    NetApiBufferFree(payLoad);
                }
            }
            else
            {
                Logger.ServerReports.ErrorFormat("ERROR: " + stat.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a duration in seconds into the local date and time it began by subtracting it from
        /// now. Example: IdleTime 90 read at 10:00:00 gives 09:58:30, formatted as the short date,
        /// two spaces, then the short time.
        /// </summary>
        private string GetTimeFormat(int seconds)
        {
            String timeCom = "";
            DateTime time = DateTime.Now.Subtract(new TimeSpan(0, 0, seconds));
            timeCom = time.ToShortDateString() + "  " + time.ToShortTimeString();
            return timeCom;
        }
    }
}
