/*
 * Prepares the agent process at startup in three steps. SetEnvironment picks a native driver
 * folder from the detected OS version and appends it and the shared lib folder to the process
 * Path. PrimaryInitialization loads stored settings and starts the schedules that talk to the
 * server. InitializeDriver sets up the file system monitor and starts the native event listener.
 * Dir_Driver and DriverStatus expose the results of the first and last steps.
 */
using System;
using Agent.Common;
using Agent.Constants;
using Agent.Log;
using Agent.Reports;
using Agent.Schedule;
using Agent.Services;
using Agent.Reports.Exclude;
using Agent.Reports.AuditReport;
using System.IO;

namespace Agent.StartUp
{
	public static class Initializer
	{
		/// <summary>
		/// Holds the folder chosen by SetEnvironment, or null when no OS branch matched.
		/// </summary>
		public static String Dir_Driver = null;
		private const string	Dir_x86 = @"\x86";
		private const string	Dir_x64		= @"\x64";
		private const string	Dir_WXP		= @"\..\lib\WXP";
		private const string	Dir_VISTA	= @"\..\lib\VISTA";
		private const string	Dir_WIN_7	= @"\..\lib\WIN7";
		private const string	Dir_WIN_8	= @"\..\lib\WIN8";
		private const string	Dir_WIN_8_1 = @"\..\lib\WIN8.1";
		private const string	Dir_WIN_10  = @"\..\lib\WIN10";
		private const string	Dir_UNIX    = @"\..\lib\UNIX";
		
		private const string	Env_Path	= "Path";
		/// <summary>
		/// Becomes true only once FsMonitorService setup succeeds. InitializeDriver reads and
		/// writes it under driverInitializeLock.
		/// </summary>
		public static bool		DriverStatus = false;
		private static object driverInitializeLock = new object();
		
		public static void SetEnvironment()
		{
			// Folders are built from the current working directory, so the lib paths resolve
			// relative to wherever the process was started.
			String      assemblyPath	= System.IO.Directory.GetCurrentDirectory();
			String      env_Path       = null;
			String      libPath        = null;
			String      driverPath	   = null;

			Logger.Default.Info("Setting Environment...");

			// Pointer size only decides the log line and has no effect on which folder is chosen.
			if(IntPtr.Size == 4)
			{
				Logger.Default.Info("Processor Type :: 32 Bit");
			}
			else if(IntPtr.Size == 8)
			{
				Logger.Default.Info("Processor Type :: 64 Bit");
			}
			else
			{
				Logger.Default.Error("ERROR :: Processor Architecture Unknown");
			}

			Int32	majorVer	= Environment.OSVersion.Version.Major;
			Int32	minorVer	= Environment.OSVersion.Version.Minor;

			Logger.Default.Info("OS VerSion :: " + Environment.OSVersion.Version.Major			   + "." +
													Environment.OSVersion.Version.MajorRevision + "." +
													Environment.OSVersion.Version.Minor			+ "." +
													Environment.OSVersion.Version.MinorRevision + ", " +
													Environment.OSVersion.Version.Build			+ ", " +
													Environment.OSVersion.Version.Revision);

			// The checks run in order: Unix first, then Windows major and minor numbers, so 6.1
			// selects WIN7. A version with no branch, such as 6.4, leaves driverPath null.
			if(Environment.OSVersion.Platform == PlatformID.Unix)
			{
				Logger.Default.Info("Identified OS :: UNIX, driver and Windows stand-ins");
				driverPath = assemblyPath + Dir_UNIX;
			}
			else if(majorVer == 5)
			{
				Logger.Default.Info("Identified OS :: WXP");
				driverPath = assemblyPath + Dir_WXP;
				// Only the major-version-5 branch and the 6.1 branch change the recycle bin folder
				// name used by AuditAction.
				AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2003);
			}
			else if(majorVer == 6 && minorVer == 0)
			{
				Logger.Default.Info("Identified OS :: VISTA");
				driverPath = assemblyPath + Dir_VISTA;
			}
			else if(majorVer == 6 && minorVer == 1)
			{
				Logger.Default.Info("Identified OS :: WIN 7");
				driverPath = assemblyPath + Dir_WIN_7;
				AuditAction.setRecycleBinFolderName(RecycleBin.FolderName2008R2);
			}
			else if(majorVer == 6 && minorVer == 2)
			{
				Logger.Default.Info("Identified OS :: WIN 8");
				driverPath = assemblyPath + Dir_WIN_8;
			}
			else if(majorVer == 6 && minorVer == 3)
			{
				Logger.Default.Info("Identified OS :: WIN 8.1");
				driverPath = assemblyPath + Dir_WIN_8_1;
			}
			else if(majorVer == 10)
			{
				Logger.Default.Info("Identified OS :: WIN 10");
				driverPath = assemblyPath + Dir_WIN_10;
			}
			
			Logger.Default.InfoFormat(".Net Version : {0}", Environment.Version.ToString());
			
			Dir_Driver = driverPath;
			
			libPath		= assemblyPath	  + @"\..\lib";

			// The current Path is kept and the lib and driver folders are appended after it, so
			// existing entries are searched first, and a null driverPath adds an empty entry. The
			// change applies only to this process.
			env_Path	= Environment.GetEnvironmentVariable(Env_Path) + 
							 ";" + libPath + 
							 ";" + driverPath;

			// Set the Environment variable Path to the directory where the Drivers are located
			Environment.SetEnvironmentVariable (Env_Path, env_Path);
			Logger.Default.Info("Current System PATH :: " + Environment.GetEnvironmentVariable(Env_Path));
			 
		}

		/// <summary>
		/// Returns false only when agent name and domain are missing or an exception is thrown.
		/// Other missing settings are logged, and startup continues.
		/// </summary>
		public static bool PrimaryInitialization()
		{
			bool	status = false;
			
			Logger.Default.InfoFormat("-------------------------------------------------- * PrimaryInitialization Started * ---");
			
			try
			{
				// The schedule manager is started before any task is created on it below.
				ScheduleManager.Instance.Start();

				FapDataStore.Initialize();
				
				// Without agent name and domain, nothing else is set up, including the report
				// schedules.
				if (FapDataStore.IsAgentInfoInitialized() == false)
				{
					Logger.Default.Error("EXCEPTION :: AgentName/DomainName not initialized!!");
					return status;
				}
				

				if (FapDataStore.IsServerInfoInitialized() == false)
				{
					Logger.Default.Error("EXCEPTION :: FapServer Name/Protocol/Port not initialized!!");
				}

				if (FapDataStore.IsAgentServerInfoInitialized() == false)
				{
					Logger.Default.Error("EXCEPTION :: AgentId/DomainId/UID not initialized!!");
					
					// Registers the agent info query task with 1 as its numeric argument, compared
					// with 15 and 10 for the regular schedules.
					if(FapDataStore.IsAgentInfoInitialized() == true)
					{
						//--------------------------------------------------------------
						// Just enabling the Schedule for FapServerAgentQueryTask 
						//--------------------------------------------------------------
						ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_AGENT_INFO_QUERY, "FapServerAgentInfoQueryTask", 1, new FsAgentInfoQueryTaskCb());
					}
				}
				
				if (ReportProfileManager.Audit.IsInitialized == false)
				{
					Logger.Default.ErrorFormat("EXCEPTION :: AuditProfileManager not initialized!!");
				}
				
				if (ReportProfileManager.Alert.IsInitialized == false)
				{
					Logger.Default.ErrorFormat("EXCEPTION :: AlertProfileManager not initialized!!");
				}
				
				if (ExcludeConfManager.Instance.Initialize() == false)
				{
					Logger.Default.ErrorFormat("EXCEPTION :: Exclude configurations not initialized!!");
				}

				if (ServerReportManager.Instance.Initialize() == false)
				{
					Logger.Default.ErrorFormat("EXCEPTION :: Server Report configurations not initialized!!");
				}

				// The fetch callback is invoked directly once, with arguments 10001 and 0, instead
				// of waiting for its first scheduled run.
				ReportProfileFetchTaskCb profileFetch = new ReportProfileFetchTaskCb();
				profileFetch.TaskToExecute(10001, "Get Report Profile On StartUP", 0);
				
				StartInitialScheduleTasks();
				status = true;
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("EXCEPTION :: Primary Initilization :: {0}", e);
			}
			
			Logger.Default.InfoFormat("------------------------ * PrimaryInitialization Ended * ------------------------");
			
			return status;
		}

		/// <summary>
		/// The lock and the DriverStatus check let setup run until it succeeds once. A failed
		/// attempt leaves the flag false, so a later call retries, and calls after a success do
		/// nothing.
		/// </summary>
		public static void InitializeDriver()
		{
			lock(driverInitializeLock)
			{
				if(!DriverStatus)
				{
					DriverStatus = FsMonitorService.SetupFsMonitorService();
					if(!DriverStatus)
					{
						Logger.Default.ErrorFormat("SetupFsMonitorService Failed.");
					}
					else
					{
						// The native event listener and the volume listing start only after the
						// service setup reports success.
						Native.FsMonitor.StartNativeEventListener();
						Native.FsMonitor.ListVolumeInfo();
					}
				}
			}
		}
		
		/// <summary>
		/// Creates the two recurring server tasks: the report profile fetch with argument 15 and
		/// the scheduled reports task with argument 10.
		/// </summary>
		public static void StartInitialScheduleTasks()
		{
			Logger.Default.Info("Starting All Schedules to communicate with FAP Server");
			
			ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.REPORT_PROFILE_QUERY, "ReportProfileFetchTask", 15, new ReportProfileFetchTaskCb());
			
			ScheduleManager.Instance.CreateAndEnableScheduleTask(SchedulerTaskId.FAP_SERVER_RUN_REPORTS, "RunScheduledReportsTask", 10, new RunScheduledReportsCb());
		}
	}
}
