/*
 * Prepares the agent process at start-up. SetEnvironment picks a native library folder from the
 * Windows version, appends it and the shared lib folder to this process's PATH, and keeps the
 * chosen folder in Dir_Driver. PrimaryInitialization starts the scheduler, loads local storage and
 * the report and exclude managers, then schedules the repeating server tasks through
 * StartInitialScheduleTasks. InitializeDriver sets up the file-system monitor service and starts
 * native event listening, doing this setup once per successful run. PrimaryInitialization fails
 * only when agent info is missing or an exception escapes; every other missing piece is logged and
 * start-up continues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Agent.Conf;
using Agent.Constants;
using Agent.Log;
using Agent.Schedule;
using Agent.Common;
using Agent.Native;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Services;

namespace Agent.StartUp
{
    public static class Initializer
    {
        // These are hard coded Directory Names
        private const string Dir_x86 = @"\x86";
        /// <summary>
        /// Each folder constant is appended to the start directory, so the ..\lib paths resolve
        /// against that directory's parent; for example, start directory D\bin with Dir_WIN_7 gives
        /// D\bin\..\lib\WIN7.
        /// </summary>
        private const string Dir_x64 = @"\x64";
        private const string Dir_WXP = @"\..\lib\WXP";
        private const string Dir_VISTA = @"\..\lib\VISTA";
        private const string Dir_WIN_7 = @"\..\lib\WIN7";
        private const string Dir_WIN_8 = @"\..\lib\WIN8";
        private const string Dir_WIN_8_1 = @"\..\lib\WIN8.1";
        private const string Dir_WIN_10 = @"\..\lib\WIN10";
        private const string Env_Path = "Path";

        /// <summary>
        /// Holds the OS-specific library folder chosen by SetEnvironment. It stays null until that
        /// method runs, and also when the Windows version matches none of its cases.
        /// </summary>
        public static string Dir_Driver = null;

        public static void SetEnvironment()
        {
            // Every path below is built from the process's current directory at the moment of the
            // call, not from the executable's location, so a different working directory changes
            // all of them.
            string initDir = Directory.GetCurrentDirectory();
            String oldPATH = null;
            String newPATH = null;
            String osDependentPATH = null;

            Logger.Default.Info("Setting Environment...");

            // IntPtr.Size gives the bitness of the running process, 4 bytes for 32-bit and 8 for
            // 64-bit; it is only logged and does not affect the folders chosen below.
            if(IntPtr.Size == 4)
            {
                Logger.Default.Info("Processor Type :: 32 Bit");
            }
            else if (IntPtr.Size == 8)
            {
                Logger.Default.Info("Processor Type :: 64 Bit");
            }
            else
            {
                Logger.Default.Error("ERROR :: Processor Architecture Unknown");
            }

            int versionMajor = Environment.OSVersion.Version.Major;
            int versionMinor = Environment.OSVersion.Version.Minor;

            Logger.Default.Info("OS VerSion :: " + Environment.OSVersion.Version.Major + "." 
                                                 + Environment.OSVersion.Version.MajorRevision + "." 
                                                 + Environment.OSVersion.Version.Minor + "."
                                                 + Environment.OSVersion.Version.MinorRevision + ", " 
                                                 + Environment.OSVersion.Version.Build + ", "
                                                 + Environment.OSVersion.Version.Revision);

            
            // Major and minor versions pick the folder: 5 gives WXP, 6.0 VISTA, 6.1 WIN7, 6.2
            // WIN8, 6.3 WIN8.1 and 10 WIN10. Any other version leaves osDependentPATH null. The
            // recycle-bin folder name is set only in the 5 and 6.1 branches.
            if (versionMajor == 5) // WXP
            {
                Logger.Default.Info("Identified OS :: WXP");
                osDependentPATH = initDir + Dir_WXP;
                
                // Set Recycle Bin Name
                AuditReport.AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2003);//No i18n
            }
            else if (versionMajor == 6 && versionMinor == 0) // VISTA        
            {
                Logger.Default.Info("Identified OS :: VISTA");
                osDependentPATH = initDir + Dir_VISTA;
            }
            else if (versionMajor == 6 && versionMinor == 1) // WIN 7
            {
                Logger.Default.Info("Identified OS :: WIN 7");
                osDependentPATH = initDir + Dir_WIN_7;

                // Set Recycle Bin Name
                AuditReport.AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2008R2);//No i18n
            }
            else if (versionMajor == 6 && versionMinor == 2) // WIN 8
            {
                Logger.Default.Info("Identified OS :: WIN 8");
                osDependentPATH = initDir + Dir_WIN_8;
            }
            else if (versionMajor == 6 && versionMinor == 3) // WIN 8.1
            {
                Logger.Default.Info("Identified OS :: WIN 8.1");
                osDependentPATH = initDir + Dir_WIN_8_1;
            }
            else if (versionMajor == 10) // WIN 10
            {
                Logger.Default.Info("Identified OS :: WIN 10");
                osDependentPATH = initDir + Dir_WIN_10;
            }

            // Print the net version
            Logger.Default.InfoFormat(".Net Version : {0}", System.Environment.Version.ToString());

            // Setting Dir_Driver
            Dir_Driver = osDependentPATH;
            
            // The shared lib folder sits beside the start directory; start directory D\bin gives
            // D\bin\..\lib.
            string commonDependentPATH = initDir + "\\..\\lib";

            //////  Adding $InitialDir, OS Specific Directory and Common Directory to PATH Environment
            oldPATH = Environment.GetEnvironmentVariable(Env_Path);
            // The old value is kept and the new folders go after it, so folders already on PATH
            // are searched first when names clash. With no OS match, the null folder concatenates
            // as empty and leaves a trailing ';'.
            newPATH = oldPATH + ";" + commonDependentPATH + ";" + osDependentPATH;
            
            // With no target argument, this changes only the current process's PATH, which later
            // native library loads in this process search; the user and machine PATH stay
            // unchanged.
            Environment.SetEnvironmentVariable(Env_Path, newPATH);
            Logger.Default.Info("Current System PATH :: " + Environment.GetEnvironmentVariable(Env_Path));
        }

        /// <summary>
        /// Returns false only when agent info is missing after local storage loads, or when any
        /// step throws. Missing server info, agent-server info, report profile managers, exclude
        /// configuration or server-report configuration are only logged, and the method still
        /// returns true.
        /// </summary>
        public static bool PrimaryInitialization()
        {
            bool success = false;
            Logger.Default.InfoFormat("-------------------------------------------------- * PrimaryInitialization Started * ---");
            try 
            {
                // start schedule manager
                ScheduleManager.Instance.Start();

                // initialize local storage
                FapDataStore.Initialize();

                // This is the one check that ends start-up early: the periodic server tasks are
                // then never scheduled, while the schedule manager started above stays running.
                if (!FapDataStore.IsAgentInfoInitialized())
                {
                    Logger.Default.Error("EXCEPTION :: AgentName/DomainName not initialized!!");
                    return success;
                }

                if (!FapDataStore.IsServerInfoInitialized())
                {
                    Logger.Default.Error("EXCEPTION :: FapServer Name/Protocol/Port not initialized!!");
                }
                
                if (!FapDataStore.IsAgentServerInfoInitialized())
                {
                    Logger.Default.Error("EXCEPTION :: AgentId/DomainId/UID not initialized!!");

                    // start fetching AgentServerInfo from FAP SERVER
                    // ONLY IF AgentInfo is INITIALIZED ALREADY
                    if (FapDataStore.IsAgentInfoInitialized())
                    {
                        // When agent-server info is missing, a query task is created with a
                        // one-second interval and the FsAgentInfoQueryTaskCb callback.
                        ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_AGENT_INFO_QUERY,
                                                                             "FapServerAgentInfoQueryTask"/*taskName*/,
                                                                             1/*intervalInSec*/,
                                                                             new FsAgentInfoQueryTaskCb()/*iCallBack*/);
                    }
                }

                // Create the audit report profile manager
                if (!ReportProfileManager.Audit.IsInitialized)
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: AuditProfileManager not initialized!!");
                }

                // Create the alert report profile manager
                if (!ReportProfileManager.Alert.IsInitialized)
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: AlertProfileManager not initialized!!");
                }

                // Create the Exclude ConfManager
                if (!ExcludeConfManager.Instance.Initialize())
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: Exclude configurations not initialized!!");
                }

                // Create the Server Specific Report Manager.
                if (!ServerReportManager.Instance.Initialize())
                {
                    Logger.Default.ErrorFormat("EXCEPTION :: Server Report configurations not initialized!!");
                }

                //Calling the Report Profile Once the All Initialisation is done
                ReportProfileFetchTaskCb profileFetch = new ReportProfileFetchTaskCb();
                // Runs the profile-fetch callback once, directly on this thread. A fetch is
                // therefore attempted during start-up itself, independent of the 15-second
                // repeating task scheduled next.
                profileFetch.TaskToExecute(10001, "Get Report Profile On StartUP", 0);

                // start remaining schedule tasks on FAP Server Comm thread
                StartInitialScheduleTasks();
                success = true;
            }
            catch(Exception err)
            {
                // Any exception from the steps above lands here, skips the remaining steps and
                // leaves success false.
                Logger.Default.ErrorFormat("EXCEPTION :: Primary Initilization :: {0}", err);
            }

            Logger.Default.InfoFormat("------------------------ * PrimaryInitialization Ended * ------------------------");

            return success;
        }

        /// <summary>
        /// Serializes InitializeDriver calls, so the service setup never runs on two threads at
        /// once.
        /// </summary>
        private static object driverInitializeLock = new object();
        /// <summary>
        /// InitializeDriver sets this under driverInitializeLock; while it is true, that method
        /// does nothing.
        /// </summary>
        public static bool DriverStatus = false;
        /// <summary>
        /// After a successful setup, later calls return at once; after a failure, the next call
        /// tries again. The native event listener and the volume listing start only once setup has
        /// succeeded.
        /// </summary>
        public static void InitializeDriver()
        {
            lock (driverInitializeLock)
            {
                if (!DriverStatus)
                {
                    DriverStatus = FsMonitorService.SetupFsMonitorService();

                    if (!DriverStatus)
                    {
                        Logger.Default.ErrorFormat("SetupFsMonitorService Failed.");
                    }
                    else
                    {
                        FsMonitor.StartNativeEventListener();

                        // get Volume Handle List here
                        FsMonitor.ListVolumeInfo();
                    }
                }
            }
        }

        /// <summary>
        /// Schedules two repeating server tasks: report-profile fetch every 15 seconds and
        /// scheduled-report runs every 10 seconds. PrimaryInitialization calls this at the end of
        /// its successful path.
        /// </summary>
        public static void StartInitialScheduleTasks()
        {
            Logger.Default.Info("Starting All Schedules to communicate with FAP Server");

            // request report profile
            ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.REPORT_PROFILE_QUERY,
                                                             "ReportProfileFetchTask"/*taskName*/,
                                                             15/*intervalInSec*/,
                                                             new ReportProfileFetchTaskCb()/*iCallBack*/);

            // request run scheduled reports
            ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_RUN_REPORTS,
                                                         "RunScheduledReportsTask"/*taskName*/,
                                                         10/*intervalInSec*/,
                                                         new RunScheduledReportsCb()/*iCallBack*/);
        }
    }
}
