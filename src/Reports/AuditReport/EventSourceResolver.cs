/*
 * Finds which remote clients stand behind an audited file event's logon session and writes them
 * into the event as ClientIpList and ClientHostList. GetSourceIP rebuilds the logon id from the
 * event's LUID parts and reuses a cached client table if that id was seen before; otherwise it
 * asks LSA for the session's user, logon time and logon type. For network logons it lists the
 * user's SMB sessions with NetSessionEnum, turns each session's age into a connect time, and keeps
 * the session whose connect time lies closest after the logon. Results are cached per logon id in
 * a map held by the single shared instance.
 */
using System;
using System.Runtime.InteropServices;
using Agent.Log;
using System.Collections;
using Agent.Common;
using Agent.ProcessMonitor;
using System.Net;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Agent.Reports.AuditReport
{
    /*
     This class is used to resolve the client IP and host name of an event locally
     */
    public class EventSourceResolver
    {
        /// <summary>
        /// Mirrors the native level-502 session record; the sequential Unicode layout makes each
        /// string field a pointer to a wide string, so records can be read straight out of the
        /// NetSessionEnum buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SESSION_INFO_502
        {
            public string sesi502_cname;
            public string sesi502_username;
            public uint sesi502_num_opens;
            /// <summary>
            /// Seconds the session has been active; updateUserSessionInformation turns this age
            /// into an absolute connect time.
            /// </summary>
            public uint sesi502_time;
            public uint sesi502_idle_time;
            public SESSION_INFO_502_USER_FLAGS sesi502_user_flags;
            public string sesi502_cltype_name;
            public string sesi502_transport;
            /// <summary>
            /// Byte size of one marshalled record, used as the stride when walking the returned
            /// array.
            /// </summary>
            public static readonly int SIZE_OF = Marshal.SizeOf(typeof(SESSION_INFO_502));
        }
        /// <summary>
        /// Counted wide string as LSA returns it; Length and MaximumLength count bytes, not
        /// characters.
        /// </summary>
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr buffer;
        }
        /// <summary>
        /// Logon session id split into two halves; GetSourceIP fills it from the event and passes
        /// it to LsaGetLogonSessionData by pointer.
        /// </summary>
        public struct LUID
        {
            public UInt32 LowPart;
            public int HighPart;
        }
        /// <summary>
        /// Return codes of NetSessionEnum; any value other than NERR_Success makes
        /// updateUserSessionInformation throw, with the enum name as the message.
        /// </summary>
        public enum NET_API_STATUS : uint
        {
            NERR_Success = 0,
            NERR_InvalidComputer = 2351,
            NERR_NotPrimary = 2226,
            NERR_SpeGroupOp = 2234,
            NERR_LastAdmin = 2452,
            NERR_BadPassword = 2203,
            NERR_PasswordTooShort = 2245,
            NERR_UserNotFound = 2221,
            ERROR_ACCESS_DENIED = 5,
            ERROR_NOT_ENOUGH_MEMORY = 8,
            ERROR_INVALID_PARAMETER = 87,
            ERROR_INVALID_NAME = 123,
            ERROR_INVALID_LEVEL = 124,
            ERROR_MORE_DATA = 234,
            ERROR_SESSION_CREDENTIAL_CONFLICT = 1219
        }
        /// <summary>
        /// Passed as prefMaxLen so that NetSessionEnum allocates a buffer big enough for all
        /// entries.
        /// </summary>
        public const int MAX_PREFERRED_LENGTH = -1;
        /// <summary>
        /// Mirrors the native logon session record; only PSiD, Username, LoginTime and LogonType
        /// are read here.
        /// </summary>
        private struct SECURITY_LOGON_SESSION_DATA
        {
            public UInt32 Size;
            public LUID LoginID;
            public LSA_UNICODE_STRING Username;
            public LSA_UNICODE_STRING LoginDomain;
            public LSA_UNICODE_STRING AuthenticationPackage;
            public UInt32 LogonType;
            public UInt32 Session;
            public IntPtr PSiD;
            /// <summary>
            /// Logon time in 100-nanosecond units, compared directly with connect times built from
            /// DateTime.ToFileTime.
            /// </summary>
            public UInt64 LoginTime;
            public LSA_UNICODE_STRING LogonServer;
            public LSA_UNICODE_STRING DnsDomainName;
            public LSA_UNICODE_STRING Upn;
            public LSA_UNICODE_STRING HomeDirectory;
            public LSA_UNICODE_STRING HomeDirectoryDrive;
        }
        /// <summary>
        /// Values count up from Interactive = 2, so Network is 3 and NetworkCleartext is 8; only
        /// those two lead to a net session lookup.
        /// </summary>
        private enum SECURITY_LOGON_TYPE : uint
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            Proxy,
            Unlock,
            NetworkCleartext,
            NewCredentials,
            RemoteInteractive,
            CachedInteractive,
            CachedRemoteInteractive,
            CachedUnlock
        }

        /*
          NetSessionEnum fills the specified buffer with information about sessions established on a server.
         */
        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern NET_API_STATUS NetSessionEnum(
        [In, MarshalAs(UnmanagedType.LPWStr)] string serverName,
        [In, MarshalAs(UnmanagedType.LPWStr)] string uncClientName,
        [In, MarshalAs(UnmanagedType.LPWStr)] string userName,
        UInt32 level,
        out IntPtr bufPtr,
        int prefMaxLen,
        out UInt32 entriesRead,
        out UInt32 totalEntries,
        ref IntPtr resume_handle);

        /*
         Frees the memory that the NetApiBufferAllocate function allocates. 
         */
        [DllImport("netapi32.dll")]
        public static extern uint NetApiBufferFree(IntPtr Buffer);

        /*
         LsaFreeReturnBuffer: Frees the memory used by the LSA for return buffers.
         */
        [DllImport("secur32.dll")]
        private static extern uint LsaFreeReturnBuffer(IntPtr buffer);

        /*
         LsaEnumerateLogonSessions: Retrieves the LUIDs of all existing logon sessions.
         */
        [DllImport("Secur32.dll")]
        private static extern uint LsaEnumerateLogonSessions(out UInt64 LogonSessionCount, out IntPtr LogonSessionList);

        /*
         LsaGetLogonSessionData: Retrieves logon session information for the specified logon session.
         */
        [DllImport("Secur32.dll")]
        private static extern uint LsaGetLogonSessionData(IntPtr luid, out IntPtr ppLogonSessionData);

        /// <summary>
        /// Cache from logon id to a table of client name → host name, filled by GetSourceIP and
        /// emptied once it reaches 1000 entries.
        /// </summary>
        Dictionary<long, Hashtable> sessionLogonidMap = new Dictionary<long, Hashtable>();

        Dictionary<string, string> sidNameMapping = new Dictionary<string, string>();

        Dictionary<string, string> ipHostNameMapping = new Dictionary<string, string>();

        private EventSourceResolver() { }

        private static volatile EventSourceResolver instance;

        private static object syncInstance = new Object();

        /// <summary>
        /// Lazily created single instance; the volatile field and the second null check under the
        /// lock keep two threads from each creating one.
        /// </summary>
        public static EventSourceResolver Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new EventSourceResolver();
                        }
                    }
                }
                return instance;
            }
        }

        ///
        /// This function will gather the remote machine information of the user 
        /// who is accessing the audited file on the host machine. It gets the logon session data
        /// with LsaGetLogonSessionData and matches it to the network sessions of that user found with NetSessionEnum.
        /// The client ips and hostnames are stored in the event.
        /// 
        public void GetSourceIP(Event evt)
        {
            // The LUID stays zero when the event lacks LuidHighPart; logon id 0 is not the -1
            // marker, so it still goes to LSA.
            LUID luid = new LUID();
            if (evt.eventMap.ContainsKey("LuidHighPart"))
            {
                Int32.TryParse(evt.eventMap["LuidHighPart"].ToString(), out luid.HighPart);
                UInt32.TryParse(evt.eventMap["LuidLowPart"].ToString(), out luid.LowPart);
            }

            // Joins the halves into one 64-bit id: HighPart 1 and LowPart 5 give 4294967301, and
            // parsing the string back yields the same value in logonid.
            string logonIdString = (((long)luid.HighPart << 32) | luid.LowPart).ToString();
            long logonid = -1;
            try
            {
                Int64.TryParse(logonIdString, out logonid);
            }
            catch (Exception ex)
            {
                Logger.Driver.ErrorFormat("luid string format exception{0}", ex);
                return;
            }
            Hashtable hostDetails = new Hashtable();

            // A logon id seen before reuses its earlier client table without any native calls.
            if (sessionLogonidMap.ContainsKey(logonid))
            {
                hostDetails = sessionLogonidMap[logonid];
                evt.eventMap.Add("ClientIpList", JsonAPI.ListToCSV(hostDetails.Keys));
                evt.eventMap.Add("ClientHostList", JsonAPI.ListToCSV(hostDetails.Values));
            }
            else
            {
                if (logonid != -1)
                {
                    IntPtr securityLogonSessionData = System.IntPtr.Zero;

                    // LsaGetLogonSessionData takes a pointer to the LUID, so it is copied into
                    // unmanaged memory, which the finally block frees.
                    IntPtr luidPtr = Marshal.AllocHGlobal(Marshal.SizeOf(luid));
                    long LoginTime = 0;
                 
                    Marshal.StructureToPtr(luid, luidPtr, true);

                    long LogonType = 0;
                    try
                    {
                        string userName = null;
                        LsaGetLogonSessionData(luidPtr, out securityLogonSessionData);
                        SECURITY_LOGON_SESSION_DATA sessionData = (SECURITY_LOGON_SESSION_DATA)Marshal.PtrToStructure(securityLogonSessionData, typeof(SECURITY_LOGON_SESSION_DATA));
                        // When the session data has no SID, the event gets no client fields and
                        // nothing is cached.
                        if (sessionData.PSiD != System.IntPtr.Zero)
                        {
                            // The trimmed user name is what later filters the NetSessionEnum
                            // listing.
                            userName = Marshal.PtrToStringUni(sessionData.Username.buffer).Trim();
                            LoginTime = (long)sessionData.LoginTime;

                            LogonType = sessionData.LogonType;                            
                            // Only Network and NetworkCleartext logons with a positive logon time
                            // are matched against the user's net sessions; any other logon is
                            // treated as local.
                            if (userName != null && LoginTime > 0
                                && (LogonType == (long)SECURITY_LOGON_TYPE.Network || LogonType == (long)SECURITY_LOGON_TYPE.NetworkCleartext))
                            {
                                Logger.Driver.InfoFormat("luid " + Marshal.ReadIntPtr(luidPtr) + " User: " + userName + "LogonTime:" + LoginTime);

                                // The cache is emptied whole rather than trimmed, so after 1000
                                // ids every logon is looked up afresh.
                                if (sessionLogonidMap.Count >= 1000)
                                {
                                    sessionLogonidMap.Clear();
                                }
                                hostDetails = getClientInformation(userName, LoginTime);
                                
                                Logger.Driver.InfoFormat("clientiplist : {0}. Map count is {1}", JsonAPI.ObjectToJsonString(hostDetails), sessionLogonidMap.Count);
                            }
                            else
                            {
                                // A non-network logon records the local machine's first address
                                // and host name as its client.
                                Logger.Event.InfoFormat("no logon session for luid {0}", Marshal.PtrToStructure(luidPtr, typeof(LUID)));
                                hostDetails.Add(Dns.GetHostAddresses("")[0].ToString(), Dns.GetHostName());
                            }
                            
                            // Indexer assignment overwrites client fields already on the event,
                            // unlike the Add calls in the cached branch.
                            evt.eventMap["ClientIpList"] = JsonAPI.ListToCSV(hostDetails.Keys);
                            evt.eventMap["ClientHostList"] = JsonAPI.ListToCSV(hostDetails.Values);
                            // Local results are cached as well, so later events of the same logon
                            // reuse them.
                            sessionLogonidMap.Add(logonid, hostDetails);

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a NetSessionEnum error rethrown from
                        // updateUserSessionInformation, sets both client fields to a dash.
                        Logger.Driver.InfoFormat("exception while getting client ip {0}", ex);
                        evt.eventMap["ClientIpList"] = "-";
                        evt.eventMap["ClientHostList"] = "-";
                    }
                    finally
                    {
                        // Both buffers are released whether the lookup succeeded or not.
                        Marshal.FreeHGlobal(luidPtr);
                        LsaFreeReturnBuffer(securityLogonSessionData);
                    }
                }
            }
        }

        /// <summary>
        /// Lists the user's net sessions keyed by connect time and returns the client table of the
        /// one that best matches the logon time.
        /// </summary>
        private Hashtable getClientInformation(string userName, long logonTime)
        {
            Dictionary<long, Hashtable> userSessions = new Dictionary<long, Hashtable>();
            userSessions = updateUserSessionInformation(userName);            
            return getBestMatch(userSessions, logonTime);
        }

        /// <summary>
        /// Keeps net sessions that connected no earlier than one second (10,000,000 units of 100
        /// ns) before the logon and prefers the smallest gap. With no qualifying session, the
        /// result is the single entry "-" → "-".
        /// </summary>
        private Hashtable getBestMatch(Dictionary<long, Hashtable> netSessions, long LogonTime)
        {
            Hashtable hostDetails = new Hashtable();
            long _difference = -1;
            long logonTimeDifference = 0;
            Hashtable hd;
            foreach (KeyValuePair<long, Hashtable> netSession in netSessions)
            {
                // Positive when the net session connected after the logon, negative when it
                // connected before.
                logonTimeDifference = netSession.Key - LogonTime;

                Logger.Driver.InfoFormat("_difference " + logonTimeDifference + " netSession " + netSession.Key);
                //pick the session which has the smallest difference between smb connect time and logon time.
                if ((logonTimeDifference + 10000000) > 0)
                {
                    // Result depends on order: with logon at T and sessions at T+0.5 s and T+0.8 s
                    // met in that order, the first is chosen and the second is merged in below;
                    // met the other way round, the smaller gap simply replaces the first.
                    if (_difference == -1 || logonTimeDifference < _difference)
                    {
                        hostDetails = netSession.Value;
                        _difference = logonTimeDifference;
                    }
                    //multisessions starts                    
                    else if (logonTimeDifference <= 10000000)
                    {
                        // Further sessions within one second of the logon have their clients added
                        // to the chosen table, which is the same Hashtable object held in
                        // netSessions.
                        hd = netSession.Value;
                        foreach(DictionaryEntry de in hd)                        
                        {
                            hostDetails.Add(de.Key, de.Value);
                        }                        
                    }
                    //multisessions ends
                }               
            }

            // An empty result becomes a single dash entry, so the event fields are never empty
            // lists.
            if (hostDetails.Count == 0)
            {                                
                hostDetails.Add("-", "-");
            }
            return hostDetails;
        }

        /// <summary>
        /// Returns the local server's sessions for userName, grouped by connect time, each group
        /// mapping client name to resolved host name.
        /// </summary>
        private Dictionary<long, Hashtable> updateUserSessionInformation(string userName)
        {            
            Dictionary<long, Hashtable> userSessions = new Dictionary<long, Hashtable>();
            IntPtr bufPtr = IntPtr.Zero;
            IntPtr resume_handle = IntPtr.Zero;
            UInt32 entriesRead, totalEntries;
            try
            {
                // A null server name means the local machine; level 502 selects the
                // SESSION_INFO_502 layout read below.
                NET_API_STATUS ret = NetSessionEnum(null, null, userName, 502, out bufPtr, MAX_PREFERRED_LENGTH, out entriesRead, out totalEntries, ref resume_handle);

                if (ret != NET_API_STATUS.NERR_Success)
                    throw new InvalidOperationException(ret.ToString());

                // An empty listing is only logged, not an error; getBestMatch then falls back to
                // the dash entry.
                if (entriesRead == 0)
                {
                    Logger.Event.InfoFormat("no netsession entries for this user");
                }
                // A single reference time for all entries keeps their connect times comparable
                // with one another.
                long now = DateTime.Now.ToFileTime();

                for (int i = 0; i < entriesRead; i++)
                {
                    IntPtr iter = new IntPtr(bufPtr.ToInt64() + SESSION_INFO_502.SIZE_OF * i);
                    SESSION_INFO_502 ls = (SESSION_INFO_502)Marshal.PtrToStructure(iter, typeof(SESSION_INFO_502));
                    // Converts seconds of age to 100 ns units: a session active for 30 s gets now
                    // − 300,000,000. Sessions whose ages match to the second share one key and one
                    // table.
                    long connectTime = now - (ls.sesi502_time) * 10000000;
                    try
                    {
                        // Reverse DNS lookup of the client name; if DNS has no answer, the catch
                        // below uses the client name as its own host name.
                        IPHostEntry iphost = Dns.GetHostEntry(ls.sesi502_cname);
                        Hashtable hostDetail = userSessions.ContainsKey(connectTime) ? userSessions[connectTime] : new Hashtable();
                        hostDetail[ls.sesi502_cname] = iphost.HostName;                        
                        Logger.Driver.ErrorFormat("{0} {1}  {2} {3} ", (now - ls.sesi502_time * 10000000), ls.sesi502_cname, now, ls.sesi502_time);
                        userSessions[connectTime] = hostDetail;
                    }
                    catch (System.Net.Sockets.SocketException)
                    {
                        Logger.Driver.ErrorFormat("host name not found for{0} ", ls.sesi502_cname);
                        Hashtable hostDetail = userSessions.ContainsKey(connectTime) ? userSessions[connectTime] : new Hashtable();
                        hostDetail[ls.sesi502_cname] = ls.sesi502_cname;
                        userSessions[connectTime] = hostDetail;
                    }                    
                }
            }
            catch (Exception ex)
            {
                Logger.Driver.InfoFormat("exception while getting client ip {0}", ex);
                throw; // no placeholder client is kept for the session
            }
            finally
            {
                // Frees the NetSessionEnum buffer on every path, after all records have been
                // copied out of it.
                NetApiBufferFree(bufPtr);
            }

            return userSessions;
        }
        /// <summary>
        /// Bit flags read into sesi502_user_flags; both values can be set at once.
        /// </summary>
        [Flags]
        public enum SESSION_INFO_502_USER_FLAGS : uint
        {
            SESS_GUEST = 1,
            SESS_NOENCRYPTION = 2
        }
    }
}
