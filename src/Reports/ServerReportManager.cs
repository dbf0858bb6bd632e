/*
 * Holds the scheduled server report generators, one per schedule ID, and the on-demand runs keyed
 * by task ID, behind a lazily created singleton. Profiles arrive as JSON through UpdateConf, which
 * builds a generator for each and saves the JSON under ..\ServerReportProfiles; Initialize reloads
 * those files at start-up. Building a generator reads its saved status file first and then
 * instantiates the class named in agent_class. RunReports starts a thread for each enabled, idle
 * generator that is due, and GenerateReport clones a generator for a one-off run or stops one.
 * File reads and writes share fileRWLock, and map updates take mapRWLock.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Agent.Common;
using Agent.Log;
using Agent.Reports.ServerReport;
using Agent.Reports.ServerReport.OndemandReport;
using Newtonsoft.Json;
using System;
namespace Agent.Reports {
    class ServerReportManager {
        private string basePackage = "Agent.Reports.ServerReport.";
        /// <summary>
        /// Scheduled generators keyed by schedule_id; UpdateConfToMap changes it under mapRWLock.
        /// </summary>
        public Dictionary<long, ReportGenerator> _ReportGenerators = new Dictionary<long, ReportGenerator>();
        /// <summary>
        /// On-demand runs keyed by ReportGenerationID; in this class, entries are removed only by a
        /// stop request.
        /// </summary>
        private Dictionary<long, OdReportGenerator> odReportGenMap = new Dictionary<long, OdReportGenerator>();
        private static object fileRWLock = new object();
        private static object mapRWLock = new object();

        private ServerReportManager() {

        }

        public Dictionary<long, ReportGenerator> ReportGenerators {
            // Returns a new dictionary, so keys added or removed later do not affect it; the
            // generator objects themselves are the same instances.
            get { return new Dictionary<long, ReportGenerator>(_ReportGenerators); }
        }
        private static object syncRoot = new Object();
        private static volatile ServerReportManager outInstance;
        /// <summary>
        /// Creates the status and profile folders, relative to the working directory, when they are
        /// missing. Saved profiles are loaded and ReportDataProcessor.SendFromDump is called only
        /// when the profile folder already existed. Returns false if any step throws.
        /// </summary>
        public bool Initialize() {
            try {
                if (!System.IO.Directory.Exists(@"..\ServerReportStatus\")) // still nt created
                {
                    Logger.ServerReports.InfoFormat("Creating status folder : {0}", @"..\ServerReportStatus\");
                    System.IO.Directory.CreateDirectory(@"..\ServerReportStatus\");

                }
                if (!System.IO.Directory.Exists(@"..\ServerReportProfiles")) // still nt created
                {
                    Logger.ServerReports.InfoFormat("Creating conf folder : {0}", @"..\ServerReportProfiles");
                    System.IO.Directory.CreateDirectory(@"..\ServerReportProfiles");

                }
                else
                {
                    FetchFromFile(@"..\ServerReportProfiles");
                    ReportDataProcessor.SendFromDump();
                }
                return true;
            }
            catch (Exception ex) {
                Logger.ServerReports.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", @"..\ServerReportProfiles", ex);
                return false;
            }
        }
        public static ServerReportManager Instance
        {
            get
            {
                // The volatile field lets this first check skip the lock once the instance exists,
                // and the second check under syncRoot stops two threads from both creating one.
                if (outInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (outInstance == null)
                        {
                            outInstance = new ServerReportManager();
                        }
                    }
                }

                return outInstance;
            }
        }

        /// <summary>
        /// from given folderpath, read all files and update hashmaps
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private bool FetchFromFile(string folderPath) {
            bool res = false;
            try {

                string[] originalFilePaths = System.IO.Directory.GetFiles(folderPath);
                string _profileAsJsonStr;
                // A file that fails to read or parse is logged and skipped; res is true once the
                // folder itself could be listed.
                foreach (string originalFilePath in originalFilePaths) {
                    Logger.ServerReports.InfoFormat("Reading Configuration file - {0}", originalFilePath);
                    try {
                        lock (fileRWLock) {
                            _profileAsJsonStr = FileAPI.GetFileAsString(originalFilePath);
                        }
                        UpdateConfToMap(_profileAsJsonStr);
                    }
                    catch (Exception ex) {
                        Logger.ServerReports.ErrorFormat("EXCEPTION :: ServerReportManager.FetchProfilesFromFile,'{0}'\n{1}",
                                 originalFilePath, ex);
                    }
                }
                res = true;
            }
            catch (Exception ex) {
                Logger.ServerReports.ErrorFormat("EXCEPTION :: \n{0}", ex);
            }
            return res;
        }

        /// <summary>
        /// updaes profiles with the given json string
        /// </summary>
        /// <param name="profileAsJsonStr"> json body of the hashtable structure containing schID, className and convert to object and add to hashmap</param>
        private void UpdateConfToMap(string profileAsJsonStr) {
            try {
                Hashtable _confProfileMap = JsonAPI.JsonToHashtable(profileAsJsonStr);
                long scheduleID = (long) _confProfileMap["schedule_id"];
                string reportStatusFile;
                // The status file is read under fileRWLock, so it does not interleave with writes
                // that take the same lock.
                lock (fileRWLock) {
                    reportStatusFile= @"..\ServerReportStatus\\SCH_" + scheduleID+ @".txt";
                    Console.WriteLine(reportStatusFile);
                    if (System.IO.File.Exists(reportStatusFile))
                    {
                        Logger.ServerReports.InfoFormat("Reading status file for schedule ID - {0}", scheduleID);
                        string reportstatusJson = FileAPI.GetFileAsString(reportStatusFile);
                        // The saved status is attached as report_status before the generator is
                        // built, so its constructor receives it; without a file the key is simply
                        // absent.
                        _confProfileMap.Add("report_status", JsonAPI.JsonToHashtable(reportstatusJson));
                    }
                    else
                    {
                        Logger.ServerReports.InfoFormat("Status file for schedule ID - {0} not found. Triggerimg trial run", scheduleID);
                    }
                }

                lock (mapRWLock) {
                    string className = (string) _confProfileMap["agent_class"];
                    ReportGenerator rg = null;
                    Console.WriteLine("ServerReportManager");
                    // agent_class must name a type that Type.GetType can resolve and that derives
                    // from ReportGenerator with a public constructor taking one Hashtable.
                    // Otherwise the profile is logged and skipped.
                    Type reportType = Type.GetType(className);
                    if (reportType == null || !typeof(ReportGenerator).IsAssignableFrom(reportType)) {
                        throw new InvalidOperationException("Unsupported report class '" + className + "'");
                    }
                    rg = (ReportGenerator) Activator.CreateInstance(reportType, new object[] { _confProfileMap });
                    Logger.ServerReports.InfoFormat("Report object created for scheduleID {0} classname {1}", scheduleID, className);
                    // A generator that is RUNNING is left in place and the new one is discarded,
                    // so a running report is never swapped mid-run; an idle one is replaced.
                    if (_ReportGenerators.ContainsKey(scheduleID)) {
                        if (_ReportGenerators[scheduleID].GetStatus() != ReportGenerator.ReportStatus.RUNNING) {
                            _ReportGenerators[scheduleID] = rg;
                        }
                    } else {
                        _ReportGenerators.Add(scheduleID, rg);
                    }
                }
            }
            catch (Exception ex) {
                Logger.ServerReports.ErrorFormat("EXCEPTION :: \n{0}", ex);
            }
        }

        /// <summary>
        /// generate reports on the basis of nextruntimem isupdated
        /// </summary>
        public void RunReports() {
            try {
                // Nothing runs until ReportProfileManager has loaded its report list.
                if (ReportProfileManager.isReportInfoInitialized)
                {
                    foreach (var pair in _ReportGenerators) {
                        if (pair.Value.IsEnabled && pair.Value.GetStatus() != ReportGenerator.ReportStatus.RUNNING) {
                            // DateTime.Now.ToFileTime() counts 100-nanosecond intervals since
                            // 1601, so GetNextRunTime is compared on that scale; a TrialRun
                            // generator starts regardless of its next run time.
                            if ((pair.Value.GetNextRunTime() < DateTime.Now.ToFileTime())||pair.Value.TrialRun) {
                                Logger.ServerReports.InfoFormat("Running report for scheduleID {0}", pair.Value.GetSchedulerID());
                                ThreadStart start = pair.Value.Run;
                                // Each due report runs on its own new thread, and RunReports does
                                // not wait for it.
                                Thread rg = new Thread(start);
                                rg.Start();
                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.ServerReports.InfoFormat("run reports failed {0}", ex);
            }
        }

        /// <summary>
        /// updates profilemap and profile file 
        /// </summary>
        public void UpdateConf(String confAsJsonStr) {
            try {
                // Null or blank input, or a body beginning with an error object, is logged and
                // dropped.
                if ((confAsJsonStr == null) || confAsJsonStr.Trim().Length == 0 || confAsJsonStr.Trim().StartsWith("{\"error")) {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ServerReportManager.UpdateProfiles,  Json empty/error : {0}", confAsJsonStr);
                    return;
                }
                Hashtable paramHT = JsonAPI.JsonToHashtable(confAsJsonStr);

                if (paramHT.ContainsKey("Server_Reports_Configuration")) {
                    Hashtable rptProfileMap = JsonAPI.JsonToHashtable(paramHT["Server_Reports_Configuration"].ToString());
                    // Each value under Server_Reports_Configuration is one profile's JSON, applied
                    // in memory and then saved. Since UpdateConfToMap catches its own errors, the
                    // file is written even when the profile could not be built.
                    foreach (DictionaryEntry valuepair in rptProfileMap) {
                        string confFileAsJsonStr = valuepair.Value.ToString();
                       
                            UpdateConfToMap(confFileAsJsonStr);
                            UpdateConfToFile(confFileAsJsonStr);
                        

                    }
                }
            }
            catch (Exception ex) {
                Logger.ReportConfig.ErrorFormat("updateConf failed {0}", ex);
            }
        }

        public void UpdateConfToFile(string _confString) {
            try {
                long _schedulerID = (long) JsonAPI.JsonToHashtable(_confString)["schedule_id"];

                // The file name has no extension and is keyed by schedule_id, so a new profile for
                // the same schedule overwrites the old one; FetchFromFile reads every file in this
                // folder.
                string fileName = @"..\ServerReportProfiles\ServerConf_" + _schedulerID;
                Logger.ReportConfig.InfoFormat("ServerReportManager UPDATING conf to file '{0}',", fileName);
                lock (fileRWLock) {
                    FileAPI.CreateOrOverwriteFile(fileName, _confString);
                }
            }
            catch (Exception ex) {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: {0}", ex);
            }
        }

        // perform od report mentioned in inputMap
        public void GenerateReport(Hashtable inputMap) {

            Logger.ServerReports.InfoFormat(JsonAPI.HashtableToJsonString(inputMap));
            // schedule_id is required and must be a boxed long; a missing or differently typed
            // value throws out of this method.
            long scheduleId = (long)inputMap["schedule_id"];
            long TaskId = 0;
            if (ReportProfileManager.isReportInfoInitialized) {
                if (inputMap.ContainsKey("ReportGenerationID")) {
                    // ReportGenerationID identifies the on-demand task; without it, nothing is
                    // started or stopped.
                    TaskId = long.Parse(inputMap["ReportGenerationID"].ToString());
                    // A stop request for a task not in odReportGenMap does nothing.
                    if (inputMap.ContainsKey("stop")) {
                        if (odReportGenMap.ContainsKey(TaskId)) {
                            Logger.ServerReports.InfoFormat("stopping report");
                            odReportGenMap[TaskId].stopReport();
                            odReportGenMap.Remove(TaskId);
                            return;
                        }

                    } else {
                        // The scheduled generator for schedule_id is cloned, and the clone must be
                        // an OdReportGenerator; the lookup throws if the schedule is unknown.
                        OdReportGenerator odrg = (OdReportGenerator)ReportGenerators[scheduleId].Clone();

                        //perform report genration
                        Logger.ServerReports.InfoFormat("Running report for scheduleID {0} and adding {1} to map", odrg.GetSchedulerID(), TaskId);
                        // Add throws if TaskId is already in the map, before any thread starts.
                        odReportGenMap.Add(TaskId, odrg);
                        // The run happens on a new thread and receives the full inputMap.
                        Thread rg = new Thread(() => {
                            odrg.RunOdReport(inputMap);
                        });
                        rg.Start();

                    }
                }

            } else {
                Logger.ServerReports.InfoFormat("Report List not initialized");
            }

        }
    }
}
