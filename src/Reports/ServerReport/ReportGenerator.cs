/*
 * Runs one scheduled or on-demand report built from a configuration Hashtable, buffers the rows it
 * produces per server id, and sends them as JSON packets through ReportDataProcessor. Run calls
 * PreRun, the overridable GenerateReport and then PostRun: PreRun resets counters and sends an
 * opening packet, and PostRun flushes the remaining rows, records outcome and counts in
 * ReportConf, and writes that record as JSON to a per-schedule status file. DirectoryEnumerator
 * walks a folder tree to a configured depth, calling the report's CheckCondition overloads for
 * files and folders and merging each child folder's numeric results into its parent's. Clone
 * builds a fresh report of the same runtime type from the stored configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Threading;
using System.Collections.Generic;
using Agent.Log;
namespace Agent.Reports.ServerReport
{
    /// <summary>
    /// Subclasses supply the checks and GenerateReport; this class owns buffering, packet metadata
    /// and status persistence.
    /// </summary>
    class ReportGenerator
    {
        protected long ReportGenerationID;
        protected ReportStatus Status;
        /// <summary>
        /// Packets sent in the current run; it becomes the packet_count of the next packet and
        /// restarts at zero in PreRun.
        /// </summary>
        public long PacketCount;
        protected long StartTime;
        protected long EndTime;
        protected long SchedulerID;
        /// <summary>
        /// Set only when a scheduler could be built; on-demand reports keep the default DateTime.
        /// </summary>
        protected DateTime NextRunTime;

        protected ReportDataProcessor DataProcessor;
        protected DirectoryEnumerator directoryEnumerator;
        protected ReportsScheduler Scheduler;
        protected bool isEnabled;
        /// <summary>
        /// Seconds since 1970 at the last flush, taken from local time; AddReportData flushes once
        /// ten of them have passed.
        /// </summary>
        protected double timer;
        protected long dumpCount;
        public bool TrialRun;
        private object syncRW = new object();
        /// <summary>
        /// Rows waiting to be sent, per server id; ProcessCollectedData puts an empty list in place
        /// after each packet.
        /// </summary>
        Dictionary<long, List<Hashtable>> reportDataTable = new Dictionary<long, List<Hashtable>>();
        /// <summary>
        /// Total rows added per server in the run; flushes do not clear it, so it feeds both
        /// data_count and the CsCount total.
        /// </summary>
        Dictionary<long, long> DataCountTable = new Dictionary<long, long>();
        /// <summary>
        /// Status record written to the SCH_ file after each run; taken from the report_status
        /// entry of the configuration when present.
        /// </summary>
        protected Hashtable ReportConf = new Hashtable();
        protected Stopwatch sw = new Stopwatch();
        /// <summary>
        /// The configuration this object was built from, reused by Clone.
        /// </summary>
        protected Hashtable objectPrototype = new Hashtable();

        protected ReportGenerator()
        {

        }

        //for OnDemand Report to find the itenm.
        public long GetSchedulerID()
        {
            return this.SchedulerID;
        }


        public bool IsEnabled
        {
            set { this.isEnabled = value; }
            get { return this.isEnabled; }
        }
        public long DumpCount
        {
            get { return this.dumpCount; }
            set { this.dumpCount = value; }
        }

        public long GetNextRunTime()
        {
            Logger.Scheduler.InfoFormat("next run time schID {0} is {1}", SchedulerID, NextRunTime);
            Console.WriteLine(NextRunTime);
            // ToFileTime treats NextRunTime as local time and gives 100-nanosecond ticks since
            // 1601 in UTC.
            return NextRunTime.ToFileTime();
        }
        public ReportStatus GetStatus()
        {
            return Status;
        }

        public long GetReportGenerationID()
        {
            return ReportGenerationID;
        }


        protected ReportGenerator(Hashtable _reportConf)
        {
            try
            {
                // These are unboxing casts: a value boxed as another type, such as an int, throws,
                // and the outer catch then leaves the later fields unset.
                SchedulerID = (long)_reportConf["schedule_id"];
                DataProcessor = new ReportDataProcessor(this);
                directoryEnumerator = new DirectoryEnumerator(this);

                isEnabled = (bool)_reportConf["is_enabled"];

                if (!_reportConf.ContainsKey("report_status"))
                {
                    // Without a saved status the object counts as a trial run, which keeps PostRun
                    // from advancing the schedule the first time.
                    TrialRun = true;
                    }
                else
                {
                    //Ondemand  Reports dont have report_status key in this
                    ReportConf = (Hashtable)_reportConf["report_status"];
                    ReportGenerationID = (long)ReportConf["ReportGenerationID"];
                    dumpCount = (long)ReportConf["DumpCount"];
                }

                // The schedule_frequency text names a ReportsScheduler type in this namespace, for
                // frequency "X" the type Agent.Reports.ServerReport.X, built with schedule_info as
                // its only argument.
                string SchedulerClassName = "Agent.Reports.ServerReport." + (string)_reportConf["schedule_frequency"];

                try
                {
                    //initialize Scheduler

                    Scheduler = (ReportsScheduler)Activator.CreateInstance(System.Type.GetType(SchedulerClassName), new object[] { _reportConf["schedule_info"].ToString() });

                    //create next run time.
                    NextRunTime = Scheduler.GetNextRunTime();
                    }
                catch(Exception)
                {
                    //scheduler has not been created because no schedule is defined.
                    Logger.ServerReports.InfoFormat("Ondemand Report Object");
                    }

                objectPrototype = _reportConf;
            }
            catch (Exception e)
            {
                Console.WriteLine("reportgenerator constructor Exception : " + e);
                }
            Console.WriteLine("SchedulerID : " + ReportGenerationID);
        }

        public ReportGenerator Clone()
        {
            // Activator needs a public constructor of the runtime type that takes one Hashtable,
            // so each subclass must declare one; the base constructor is protected.
            return (ReportGenerator)Activator.CreateInstance(this.GetType(), new object[] { this.objectPrototype });
            }

        public virtual void CheckCondition(DirectoryInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
            }

        public virtual void CheckCondition(FileInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
            }

        /// <summary>
        /// Adds each numeric child value to the same key in outputMap: child {size: 10} with output
        /// {size: 5} gives {size: 15}. Values whose text is not an Int64 are skipped, and existing
        /// output values must be boxed longs for the cast.
        /// </summary>
        public virtual void AccumulateChildDirectoryProperties(Hashtable childResult, Hashtable outputMap)
        {
            foreach (System.Collections.DictionaryEntry currEntry in childResult)
            {
                long value = 0;
                if (Int64.TryParse(currEntry.Value.ToString(), out value))
                {
                    if (outputMap.ContainsKey(currEntry.Key))
                    {
                        outputMap[currEntry.Key] = (long)outputMap[currEntry.Key] + value;
                        }
                    else
                    {
                        outputMap[currEntry.Key] = value;
                        }
                    }
                }
            }

        public virtual void PreRun(long serverid)
        {

            // SetReportGenerationID must run before ProcessCollectedData so the opening packet
            // carries the new id; DeleteOldFiles first clears this schedule's earlier dump files.
            Status = ReportStatus.RUNNING;

            reportDataTable = new Dictionary<long, List<Hashtable>>();
            dumpCount = 0;
            PacketCount = 0;
            DeleteOldFiles();
            SetReportGenerationID();
            ReportConf["ReportGenerationID"] = ReportGenerationID;
            ReportConf["cs_status"] = Status;

            ReportConf["start_time"] = DateTime.Now.ToFileTime();
            EndTime = 0;
            DataCountTable = new Dictionary<long, long>();
            // Seeding the list and count for this server lets the ProcessCollectedData call below
            // send an empty packet, number 0 with status RUNNING, instead of failing on a missing
            // key.
            reportDataTable[serverid] = new List<Hashtable>();
            DataCountTable[serverid] = 0;

            timer = (DateTime.Now.Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds;
            ProcessCollectedData(serverid);
            }

        public virtual void SetReportGenerationID()
        {
            StartTime = DateTime.Now.ToFileTime();
            // The id is the start time as a file time, so each run gets a new, larger id unless
            // two runs start in the same tick.
            ReportGenerationID = StartTime;
            }
        public void PostRun()
        {

            //get the number of events
            long DataCount = 0;
            foreach (System.Collections.Generic.KeyValuePair<long, long> DataCounter in DataCountTable)
            {
                DataCount = DataCount + DataCounter.Value;
                }

            Logger.ServerReports.InfoFormat(DataCount + " " + Status + " " + dumpCount + " " + StartTime + " " + ReportGenerationID + " " + NextRunTime);
            EndTime = DateTime.Now.ToFileTimeUtc();

            ReportConf["CsCount"] = DataCount;
            ReportConf["CsEndTime"] = EndTime;
            ReportConf["cs_status"] = Status;
            ReportConf["DumpCount"] = dumpCount;
            // Only a successful run updates the lss_ fields, so they keep the figures of the last
            // success even when later runs fail.
            if (Status == ReportStatus.SUCCESS)
            {
                ReportConf["lss_start_time"] = StartTime;
                ReportConf["end_time"] = EndTime;
                ReportConf["lss_generation_id"] = ReportGenerationID;
                ReportConf["lss_count"] = DataCount;

                //reset NextRunTime
                if (!TrialRun && Scheduler != null)
                {
                    NextRunTime = Scheduler.SetNextRunTime();
                    }
                Console.WriteLine(NextRunTime.ToShortDateString());
                }
            // Cleared whatever the outcome, so from the second run on, a success advances the
            // schedule.
            TrialRun = false;

            // The keys are copied first because ProcessCollectedData assigns new lists into
            // reportDataTable while the loop runs.
            List<long> reportDataTableOnDisk = new List<long>(reportDataTable.Keys);
            foreach (long currKey in reportDataTableOnDisk) {
                Logger.ServerReports.InfoFormat("" + currKey);
                ProcessCollectedData(currKey);
                }
            // Takes the count from the processor after the last flush, replacing the value stored
            // a few lines above.
            dumpCount = DataProcessor.filesTobeSentCounter;
            ReportConf["DumpCount"] = dumpCount;

            // Relative to the working directory; one file per schedule id, replaced on each run.
            String configFilePath = "..\\ServerReportStatus\\\\SCH_" + SchedulerID + ".txt";
            Agent.Common.FileAPI.OverwriteFile(configFilePath, Agent.Common.JsonAPI.HashtableToJsonString(ReportConf));
            }

        public void Run()
        {
            // PreRun seeds only this server id; rows for other ids get their own entries in
            // AddReportData.
            PreRun(Agent.Common.FapDataStore.getServerId());


            bool success = GenerateReport();
            if (success == false)
            {
                this.Status = ReportStatus.ERROR;
                }
            else
            {
                Status = ReportStatus.SUCCESS;
                }
            PostRun();
            }
        public virtual bool GenerateReport()
        {
            // The base version does no work and reports success; subclasses override it.
            Console.WriteLine("ReportGenerator");

            return true;
            }

        /// <summary>
        /// Static, so AddReportData calls on every report instance share one lock.
        /// </summary>
        static object syncEventDataStoreRW = new object();

        public void AddReportData(Hashtable reportData, long serverID)
        {
            try
            {
                lock (syncEventDataStoreRW)
                {
                    List<Hashtable> dataList;

                    if (!reportDataTable.ContainsKey(serverID))
                    {
                        dataList = new List<Hashtable>();
                        reportDataTable[serverID] = dataList;
                        // The first row for a server id starts both its list and its count at one.
                        DataCountTable[serverID] = 1;
                        }
                    else
                    {
                        DataCountTable[serverID] = DataCountTable[serverID] + 1;
                        dataList = reportDataTable[serverID];
                        }
                    dataList.Add(reportData);

                    double currentTime = (DateTime.Now.Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds;
                    // Flushes when 100 rows are buffered or 10 seconds have passed since the last
                    // flush: the 100th row added within 3 seconds sends a packet, and so does a
                    // single row arriving 12 seconds after the previous flush. The test runs only
                    // when a row arrives.
                    if (dataList.Count >= 100 || (currentTime - timer) >= 10)
                    {
                        timer = currentTime;
                        ProcessCollectedData(serverID);
                        }
                    }
                }
            catch (Exception e)
            {
                // Errors, including those from sending, go to the console and are not passed to
                // the caller.
                Console.WriteLine("Exception in AddReportData : {0}", e);
                }
            }

        public void ProcessCollectedData(long serverID)
        {
            // Throws KeyNotFoundException for a server id never seeded by PreRun or AddReportData.
            List<Hashtable> dataReports = reportDataTable[serverID];
            Hashtable processedData = new Hashtable();
            Hashtable metaData = new Hashtable();
            metaData.Add("schedule_id", this.SchedulerID);
            metaData.Add("ReportGenerationID", this.ReportGenerationID);
            metaData.Add("start_time", this.StartTime);
            metaData.Add("end_time", this.EndTime);
            // The cumulative count for the run, not the number of rows in this packet.
            metaData.Add("data_count", DataCountTable[serverID]);
            metaData.Add("status", this.Status);


            processedData.Add("Report_Data", dataReports);
            // Read before the increment below, so packets are numbered from 0.
            metaData.Add("packet_count", this.PacketCount);
            metaData.Add("SERVER_ID", serverID);
            processedData.Add("Meta_Data", metaData);
            string jsonData = Agent.Common.JsonAPI.HashtableToJsonString(processedData);
            // The list is replaced before sending, so the rows serialized above are not sent again
            // in the next packet.
            reportDataTable[serverID] = new List<Hashtable>();
            this.PacketCount++;
            DataProcessor.SendProcessedData(jsonData);
        }

        private bool DeleteOldFiles()
        {
            DirectoryInfo dinfo = new DirectoryInfo("..\\ServerReportDump");
            // The underscore after the id keeps schedule 1 from matching the files of schedule 12.
            FileSystemInfo[] files = dinfo.GetFileSystemInfos("SCH_" + SchedulerID + "_*");
            Logger.ServerReports.InfoFormat("deleting files count : " + files.Length);
            foreach (FileSystemInfo file in files)
            {
                Agent.Common.FileAPI.DeleteFile(file.FullName);
                }
            return true;
            }

        public enum ReportStatus
        {
            NOT_RUNNING,
            RUNNING,
            ERROR,
            SUCCESS
            }
        }

    class DirectoryEnumerator
		{
        public ReportGenerator reportObject;
        private volatile bool stopFlag;
        /// <summary>
        /// Deepest level below the root to descend into; -1, the default, means no limit.
        /// </summary>
        protected long sublevel = -1;
        public MonitorType monitorType = MonitorType.Both;

        public DirectoryEnumerator(ReportGenerator _reportObject)
			{
            reportObject = _reportObject;
			}

        /// <summary>
        /// Reads two optional inputs: SUBLEVEL, a JSON text whose ALIAS_NAME names a Sublevel
        /// member, and MONITORTYPE, the name of a MonitorType member. A named level uses the
        /// member's value, so "TwoSublevel" gives depth 2, while "CustomSublevel" takes the depth
        /// from SUBLEVEL_VALUE. An unknown name makes Enum.Parse throw out of the constructor.
        /// </summary>
        public DirectoryEnumerator(Hashtable reportInputs, ReportGenerator _reportObject)
            {
            Hashtable sublevelEntryFromUI;
            Sublevel slevel;
            foreach (System.Collections.DictionaryEntry reportInputEntry in reportInputs)
                {
                if (reportInputEntry.Key.Equals("SUBLEVEL"))
                    {
                    sublevelEntryFromUI = Agent.Common.JsonAPI.JsonToHashtable(reportInputEntry.Value.ToString());
                    slevel = (Sublevel)Enum.Parse(typeof(Sublevel), sublevelEntryFromUI["ALIAS_NAME"].ToString());
                    if (slevel == Sublevel.CustomSublevel)
                        {
                        sublevel = long.Parse(sublevelEntryFromUI["SUBLEVEL_VALUE"].ToString());
                        }
                    else
                        {
                        sublevel = (int)slevel;
                        }
                    }
                else if (reportInputEntry.Key.Equals("MONITORTYPE"))
                    {
                    monitorType = (MonitorType)Enum.Parse(typeof(MonitorType), reportInputEntry.Value.ToString());
                    }
                }
            reportObject = _reportObject;
			}


        public void LoopThroughFiles(DirectoryInfo rootDirectory, Hashtable inputMap)
		{
            LoopThroughFiles(rootDirectory, inputMap, 0);
			}

        public void LoopThroughFiles(String folderPath, Hashtable inputMap)
            {
            try
                {
                // A bare drive such as "C:" equals its own root and gets a backslash, because
                // DirectoryInfo("C:") would name the current directory on that drive rather than
                // its root.
                if (System.IO.Path.GetPathRoot(folderPath).Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                    folderPath = folderPath + "\\";
                DirectoryInfo rootDirectory = new DirectoryInfo(folderPath);
                LoopThroughFiles(rootDirectory, inputMap, 0);
                }
            catch (DirectoryNotFoundException)
                {
                Logger.ServerReports.ErrorFormat("directory {0} not found", folderPath);
                }
            catch (System.Threading.ThreadInterruptedException ie)
                {
                Logger.ServerReports.ErrorFormat("Ondemand Run stopped" + ie.Message);
                // A fresh ThreadInterruptedException carries a stop request to the caller; all
                // other errors end here.
                throw new System.Threading.ThreadInterruptedException();
            }
            catch (Exception e)
                {
                Logger.ServerReports.ErrorFormat("error while looping through {0} : {1}", folderPath, e);
                }
            }

        private Hashtable LoopThroughFiles(DirectoryInfo parentDirectory, Hashtable inputMap, long parentSublevel)
            {
            Hashtable result = new Hashtable();
            Object thisLock = new Object();

            try
                {
                
                // Reparse points such as junctions and symbolic links are not entered below the
                // root, while the root is always entered; a skipped reparse point still gets the
                // directory check further down.
                if((parentDirectory.Attributes & FileAttributes.ReparsePoint)!=FileAttributes.ReparsePoint || parentSublevel.Equals(0))
                    {
                    if (parentSublevel.Equals(0))
                        {
                        inputMap["parent"] = parentDirectory.FullName;
                        }
                    // Children are visited while the current depth is below the limit: with
                    // sublevel 1 the root's children are visited but not their children, and with
                    // 0 only the root's own files are checked.
                    if (sublevel < 0 || parentSublevel < sublevel)
                        {
                        IEnumerable<System.IO.DirectoryInfo> childDirectories = parentDirectory.GetDirectories();
                        foreach (System.IO.DirectoryInfo childDirectory in childDirectories)
                            {
                            Hashtable childResult = LoopThroughFiles(childDirectory, inputMap, parentSublevel + 1);
                            lock (thisLock)
                                {
                                // Child totals are merged before this folder's files and the
                                // folder itself are checked, so CheckCondition on the folder sees
                                // the sums for its whole subtree.
                                reportObject.AccumulateChildDirectoryProperties(childResult, result);
                                }
                            }
                        }

                    // the files of each folder reached, also at the last sublevel
                    System.IO.FileInfo[] files = parentDirectory.GetFiles();
                    if (monitorType != MonitorType.FoldersOnly)
                        {
                        foreach (FileInfo file in files)
                            {
                            // The stop flag is polled before each file and before the directory
                            // check, so a stop takes effect at the next item.
                            if (stopFlag == true)
                                {
                                throw new System.Threading.ThreadInterruptedException();
                                }
                            reportObject.CheckCondition(file, inputMap, result);
                            }
                        }
                    }
                // FilesOnly skips this check; otherwise every visited folder, the root included,
                // is passed to CheckCondition.
                if (monitorType != MonitorType.FilesOnly)
                    {
                    if (stopFlag == true)
                        {
                        throw new System.Threading.ThreadInterruptedException();
                        }
                    reportObject.CheckCondition(parentDirectory, inputMap, result);
                    }
                }
            catch (System.Threading.ThreadInterruptedException)
                {
                Logger.ServerReports.ErrorFormat("thread interrupted while looping through " + parentDirectory.FullName);
                // Each level logs and rethrows, so one stop request unwinds the whole recursion.
                throw new System.Threading.ThreadInterruptedException();
                }
            catch (Exception e)
                {
                // Other failures, such as access denied on a folder, are logged and the partial
                // result is returned, so the parent still merges what was gathered.
                Logger.ServerReports.ErrorFormat("error while looping through " + parentDirectory.FullName + e.ToString());
                }
            return result;
            }

        public void stopEnumeration()
            {
            Logger.ServerReports.InfoFormat("stopping thread");
            // The flag is never cleared, so every later walk by this enumerator stops at its first
            // check.
            stopFlag = true;
            }

        public enum MonitorType
            {
            Both=1,
            FilesOnly=2,
            FoldersOnly=3
            }

        public enum Sublevel
            {
            AllSublevel=-1,
            NoSublevel=0,
            OneSublevel=1,
            TwoSublevel=2,
            /// <summary>
            /// This member's own value is not used as a depth; the constructor reads SUBLEVEL_VALUE
            /// instead.
            /// </summary>
            CustomSublevel=3
            }
		}
    }
