/*
 * Base class for scheduled server reports. It is built from a configuration table that names a
 * scheduler class, created by reflection. Run calls PreRun, then the overridable GenerateReport,
 * sets SUCCESS or ERROR, then calls PostRun. Subclasses feed rows through AddReportData. Rows are
 * buffered per server id and flushed through ProcessCollectedData as JSON packets to the
 * ReportDataProcessor, either after 100 rows or once 10 seconds have passed since the last timed
 * flush. PostRun writes the run's status table to a per-schedule file and flushes every remaining
 * buffer.
 */
using System;
using Agent.Log;
using Agent.Common;
using System.Collections;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;

namespace Agent.Reports.ServerReport
{
    internal class ReportGenerator
    {
        /// <summary>
        /// NOT_RUNNING is the default until PreRun sets RUNNING.
        /// </summary>
        public enum ReportStatus
        {
            NOT_RUNNING,
            RUNNING,
            ERROR,
            SUCCESS
        }
        protected long ReportGenerationID;
        protected ReportStatus Status;
        /// <summary>
        /// Sequence number placed in each packet's metadata. It starts at 0 in PreRun and rises by
        /// one per flush.
        /// </summary>
        public long PacketCount;
        protected long StartTime;
        protected long EndTime;
        protected long SchedulerID;
        protected DateTime NextRunTime;
        protected ReportDataProcessor DataProcessor;
        protected DirectoryEnumerator directoryEnumerator;
        protected ReportsScheduler Scheduler;
        protected bool isEnabled;
        /// <summary>
        /// Status table persisted by PostRun and partly restored from "report_status" by the
        /// constructor.
        /// </summary>
        protected Hashtable ReportConf = new Hashtable();
        /// <summary>
        /// Seconds since 1970 at the last timed flush. Only differences are used, for the 10-second
        /// threshold.
        /// </summary>
        protected double timer;
        protected long dumpCount;
        public bool TrialRun;
        private Object syncRW = new Object();
        /// <summary>
        /// Rows waiting to be sent, per server id. Each flush replaces a server's list with a new
        /// empty one.
        /// </summary>
        private Dictionary<long, List<Hashtable>> reportDataTable = new Dictionary<long, List<Hashtable>>();
        /// <summary>
        /// Row count per server for the whole run. It is not reset by flushes, so "data_count" is
        /// cumulative.
        /// </summary>
        private Dictionary<long, long> DataCountTable = new Dictionary<long, long>();
        protected Stopwatch sw = new Stopwatch();
        /// <summary>
        /// The configuration the object was built from. Clone uses it to build an equivalent
        /// instance.
        /// </summary>
        protected Hashtable objectPrototype = new Hashtable();
        /// <summary>
        /// Static, so AddReportData calls from every generator instance serialize on this one lock.
        /// </summary>
        static Object syncEventDataStoreRW = new Object();
        public long GetSchedulerID()
        {
            return SchedulerID;
        }
        public bool IsEnabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }
        public long DumpCount
        {
            get { return dumpCount; }
            set { dumpCount = value; }
        }
        /// <summary>
        /// Returned as a Windows file time. If the scheduler was never created, NextRunTime is the
        /// DateTime default, which lies before 1601, so ToFileTime throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public long GetNextRunTime()
        {
            Logger.Scheduler.InfoFormat("next run time schID {0} is {1}", SchedulerID, NextRunTime);
            Console.WriteLine(NextRunTime);
            return NextRunTime.ToFileTime();
        }
        public ReportStatus GetStatus()
        {
            return Status;
        }
        public long GetReportGenerationID()
        {
            return this.ReportGenerationID;
        }
        protected ReportGenerator()
        {

        }
        /// <summary>
        /// The casts need boxed long or bool values. Any failure is caught by the outer catch and
        /// leaves the later fields at their defaults, including an empty objectPrototype.
        /// </summary>
        protected ReportGenerator(Hashtable _reportConf)
        {
            try
            {
                SchedulerID = (long)_reportConf["schedule_id"];
                DataProcessor = new ReportDataProcessor(this);
                directoryEnumerator = new DirectoryEnumerator(this);
                isEnabled = (bool)_reportConf["is_enabled"];
                // Without saved status, the next run counts as a trial, so PostRun will not
                // advance the schedule after it.
                if (!_reportConf.ContainsKey("report_status"))
                {
                    TrialRun = true;
                }
                else
                {
                    ReportConf = (Hashtable)_reportConf["report_status"];
                    this.ReportGenerationID = (long)ReportConf["ReportGenerationID"];
                    dumpCount = (long)ReportConf["DumpCount"];
                }
                // "schedule_frequency" must name a ReportsScheduler subclass in this namespace
                // whose constructor takes the schedule info string.
                string schedulerClass = "Agent.Reports.ServerReport." + (string)_reportConf["schedule_frequency"];

                try
                {
                    // An unknown name makes Type.GetType return null and CreateInstance throw.
                    // That case is treated as an on-demand report, with Scheduler left null.
                    Scheduler = (ReportsScheduler)Activator.CreateInstance(Type.GetType(schedulerClass), _reportConf["schedule_info"].ToString());
                    NextRunTime = Scheduler.GetNextRunTime();
                }
                catch (Exception)
                {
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
        /// <summary>
        /// Builds a new instance of the runtime type from the same configuration. Activator only
        /// finds public constructors, so the concrete type needs a public constructor taking one
        /// Hashtable.
        /// </summary>
        public ReportGenerator Clone()
        {
            return (ReportGenerator)Activator.CreateInstance(this.GetType(), new object[] { objectPrototype });
        }
        public virtual void CheckCondition(DirectoryInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
        }
        public virtual void CheckCondition(FileInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
        }
        /// <summary>
        /// Adds every value that parses as Int64 into the parent table and ignores others. Example:
        /// child {size: 10, name: "x"} into {size: 5} gives {size: 15}. Existing parent values must
        /// be boxed longs for the cast.
        /// </summary>
        public virtual void AccumulateChildDirectoryProperties(Hashtable childResult, Hashtable outputMap)
        {
            long keyValue;
            foreach (DictionaryEntry pairs in childResult)
            {
                keyValue = 0;
                if (Int64.TryParse(pairs.Value.ToString(), out keyValue))
                {
                    if (outputMap.ContainsKey(pairs.Key))
                        outputMap[pairs.Key] = (long)outputMap[pairs.Key] + keyValue;
                    else
                        outputMap[pairs.Key] = keyValue;
                }
            }
        }
        /// <summary>
        /// Resets the per-run counters and buffers, deletes this schedule's old dump files, stamps
        /// a new generation id, and sends a first packet. That packet has empty Report_Data,
        /// RUNNING status and packet_count 0.
        /// </summary>
        public virtual void PreRun(long serverid)
        {
            Status = ReportStatus.RUNNING;
            this.reportDataTable = new Dictionary<long, List<Hashtable>>();
            dumpCount = 0;
            PacketCount = 0;
            // Throws if the "..\ServerReportDump" folder does not exist.
            DeleteOldFiles();
            SetReportGenerationID();
            ReportConf["ReportGenerationID"] = ReportGenerationID;
            ReportConf["cs_status"] = Status;
            ReportConf["start_time"] = DateTime.Now.ToFileTime();
            EndTime = 0;
            this.DataCountTable = new Dictionary<long, long>();
            this.reportDataTable[serverid] = new List<Hashtable>();
            this.DataCountTable[serverid] = 0;
            timer = (DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalSeconds;
            // Requires the serverid entries created just above, and raises PacketCount to 1.
            this.ProcessCollectedData(serverid);
        }
        /// <summary>
        /// The generation id is the start time as a file time, so each run gets a new, increasing
        /// id.
        /// </summary>
        public virtual void SetReportGenerationID()
        {
            StartTime = DateTime.Now.ToFileTime();
            ReportGenerationID = StartTime;
        }
        /// <summary>
        /// Must run after PreRun for the same run: it relies on the tables PreRun created and on
        /// Status already being final.
        /// </summary>
        public void PostRun()
        {
            long DataCount = 0;
            foreach (KeyValuePair<long, long> vals in DataCountTable)
            {
                DataCount = DataCount + vals.Value;
            }
            Logger.ServerReports.InfoFormat(DataCount + " " + Status.ToString() + " " + dumpCount + " " + StartTime + " " + this.ReportGenerationID + " " + NextRunTime);

            EndTime = DateTime.Now.ToFileTimeUtc();
            ReportConf["CsCount"] = DataCount;
            ReportConf["CsEndTime"] = EndTime;
            ReportConf["cs_status"] = Status;
            ReportConf["DumpCount"] = dumpCount;
            // The "lss_" fields keep the last successful run, so a failed run updates only the
            // current-run fields.
            if (Status == ReportStatus.SUCCESS)
            {
                ReportConf["lss_start_time"] = StartTime;
                ReportConf["end_time"] = EndTime;
                ReportConf["lss_generation_id"] = this.ReportGenerationID;
                ReportConf["lss_count"] = DataCount;
                // Only a successful, non-trial run with a scheduler moves the next run time
                // forward.
                if (!TrialRun && Scheduler != null)
                {
                    NextRunTime = Scheduler.SetNextRunTime();
                }
                Console.WriteLine(NextRunTime.ToShortDateString());
            }
            // Cleared after any run, so only the first run after a missing status counts as a
            // trial.
            TrialRun = false;
            // One status file per schedule id, overwritten on every run.
            string cfile = "..\\ServerReportStatus\\\\" + "SCH_" + SchedulerID + "" + ".txt";

            FileAPI.OverwriteFile(cfile, JsonAPI.HashtableToJsonString(ReportConf));

            // The keys are copied first because ProcessCollectedData writes into reportDataTable
            // while this loop walks it.
            List<long> keyList = new List<long>(reportDataTable.Keys);

            for (int i = 0; i < keyList.Count; i++)
            {

                long serverId = keyList[i];
                Logger.ServerReports.InfoFormat(serverId + "");
                ProcessCollectedData(serverId);
            }
            // Reads the processor's counter after the final flushes.
            dumpCount = DataProcessor.filesTobeSentCounter;
        }
        /// <summary>
        /// Sends rows under the server id from FapDataStore. GenerateReport returning false marks
        /// the run as ERROR.
        /// </summary>
        public void Run()
        {
            PreRun(Common.FapDataStore.getServerId());
            bool SuccessfulRun = this.GenerateReport(); 
            if (SuccessfulRun == false)
            {
                this.Status = ReportStatus.ERROR;
            }
            else
            {
                this.Status = ReportStatus.SUCCESS;
            }
            PostRun();
        }
        /// <summary>
        /// Default that reports success with no rows. Subclasses override it to do the real work.
        /// </summary>
        public virtual bool GenerateReport()
        {
            Console.WriteLine("ReportGenerator");
           
            return true;
        }
        /// <summary>
        /// A server id not seen before gets a new buffer with a count of 1. Exceptions are printed
        /// and swallowed, so a failed add does not stop the report.
        /// </summary>
        public void AddReportData(Hashtable reportData, long serverID)
        {
            try
            {
                lock (syncEventDataStoreRW)
                {
                    List<Hashtable> reportTableList;
                    if (!reportDataTable.ContainsKey(serverID))
                    {
                        reportTableList = new List<Hashtable>();
                        reportDataTable[serverID] = reportTableList;
                        DataCountTable[serverID] = 1;
                    }
                    else
                    {
                        DataCountTable[serverID] += 1;
                        reportTableList = reportDataTable[serverID];
                    }
                    reportTableList.Add(reportData);
                    var current_time = (DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0))).TotalSeconds;
                    // Example: 250 rows added within 10 seconds flush at 100 and at 200, leaving
                    // 50 for PostRun.
                    if (reportTableList.Count >= 100 || (current_time - timer) >= 10)
                    {
                        timer = current_time; ProcessCollectedData(serverID);
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception in AddReportData : {0}", ex);
            }
        }
        /// <summary>
        /// Throws KeyNotFoundException if serverID has no buffer or count yet. Each packet pairs
        /// the current batch with metadata, including the cumulative data_count, e.g. 100, then
        /// 200, then 250 in the example above.
        /// </summary>
        public void ProcessCollectedData(long serverID)
        {
            List<Hashtable> reportDataTableList = reportDataTable[serverID];
            Hashtable ProcessedData = new Hashtable();
            Hashtable metaData = new Hashtable();
            metaData.Add("schedule_id", SchedulerID);
            metaData.Add("ReportGenerationID", this.ReportGenerationID);
            metaData.Add("start_time", StartTime);
            metaData.Add("end_time", EndTime);
            metaData.Add("data_count", DataCountTable[serverID]);
            metaData.Add("status", Status);
            ProcessedData.Add("Report_Data", reportDataTableList);
            metaData.Add("packet_count", PacketCount);
            metaData.Add("SERVER_ID", serverID);
            ProcessedData.Add("Meta_Data", metaData);
            string JsonData = JsonAPI.HashtableToJsonString(ProcessedData);
            // The buffer is replaced after serialization, so the sent rows are not sent again.
            reportDataTable[serverID] = new List<Hashtable>();
            PacketCount++;
            DataProcessor.SendProcessedData(JsonData);
        }

        /// <summary>
        /// Deletes every file in "..\ServerReportDump" whose name starts with "SCH_&lt;schedule
        /// id&gt;_". It returns true even when nothing matched.
        /// </summary>
        private bool DeleteOldFiles()
        {
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo("..\\ServerReportDump");
            System.IO.FileSystemInfo[] fileinfos = dirInfo.GetFileSystemInfos("SCH_" + SchedulerID + "_*");
            Logger.ServerReports.InfoFormat("deleting files count : " + fileinfos.Length);
            foreach (System.IO.FileSystemInfo info in fileinfos)
                FileAPI.DeleteFile(info.FullName);
            return true;
        }
    }
}
