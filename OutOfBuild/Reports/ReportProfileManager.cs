/*
 * Keeps alert and audit report profiles in step across three places: server JSON pushes, one .conf
 * file per profile on disk, and an in-memory map keyed by profile id. Two lazily created
 * instances, Alert and Audit, each own a root folder and a map, while static members hold the
 * share lists, per-node cluster shares and the report name to id list that both use.
 * ProcessProfileUpdate is the entry point: CheckServerEnabled persists shares, cluster, report and
 * server-state data and reloads profiles from disk, then each instance's UpdateProfiles writes or
 * deletes profile files and map entries, and finally dependent components are refreshed and
 * volumes attached or detached. At startup each constructor rebuilds its map from disk, and the
 * Audit instance first restores the shared conf data. File access is wrapped in fileRWLock and map
 * changes in mapRWLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Agent.Common;
using Agent.Constants;
using Agent.Log;

namespace Agent.Reports
{
    /// cluster changes
    /// profile per cluster node - conf folder
    /// profile separated into a map for faster iteration
    /// 
    /// method for cluster change/ method for cluster to normal conversion
    /// method for extracting information from confs
    /// method for cluster changes - new cluster configuration
    class ReportProfileManager
    {
        /// <summary>
        /// Replaced as a whole each time a payload carries ALL_CONFIGURED_SHARES, with every entry
        /// tagged SERVER_ID set to this agent's id; mirrored in all_configured_shares.conf and read
        /// back by FetchConfFromFile at startup.
        /// </summary>
        public static List<Hashtable> AllServerSharesList = new List<Hashtable>();
        /// <summary>
        /// Keyed by capServerID, and each share entry in a list also carries that capServerID.
        /// Mirrors the clusterConfshares_&lt;id&gt;.conf files in the conf folder.
        /// </summary>
        public static Dictionary<long, List<System.Collections.Hashtable>> ClusterCAPSharesList = new Dictionary<long, List<Hashtable>>();
        /// <summary>
        /// Maps report_name to report_id. Updates overwrite or add names but never remove one that
        /// a later payload leaves out.
        /// </summary>
        public static Dictionary<String, long> ReportList = new Dictionary<string, long>();

        /// <summary>
        /// Volatile so that the unlocked null check in the Alert and Audit getters sees a fully
        /// constructed instance once another thread has published it.
        /// </summary>
        private static volatile ReportProfileManager _alertInstance;
        private static volatile ReportProfileManager _auditInstance;

        /// <summary>
        /// Serializes creation of both singletons; one object is enough because construction is
        /// rare.
        /// </summary>
        private static object syncObj = new object();

        /// <summary>
        /// Held around every read, write, delete or listing of profile and conf files, so a reload
        /// never reads a file while it is half written.
        /// </summary>
        private static object fileRWLock = new object();
        /// <summary>
        /// Held while profileMap entries are removed or replaced.
        /// </summary>
        private static object mapRWLock = new object();
        private static object sharemapRWLock = new object();

        /// <summary>
        /// True when cluster configuration arrives in a payload or when clusterConfshares files
        /// exist at startup; reset to false when a shares or profile update comes without
        /// clusterConf.
        /// </summary>
        private static bool clusterConfig = false;

        private static List<System.Collections.Hashtable> clusterCAPDetails;



        /// <summary>
        /// Root folder for this instance, relative to the working directory; cluster node profiles
        /// live in its cluster_&lt;id&gt; subfolders.
        /// </summary>
        private string profileFolderPath;
        private ProfileType profileMgrType;
        /// <summary>
        /// The enum name from format "F", used in profile file names such as AlertProfile_15.conf
        /// and in log lines.
        /// </summary>
        private string profileMgrTypeStr;

        private bool _isInitialized = false;

        /// <summary>
        /// Values are AlertProfile or AuditProfile objects depending on profileMgrType; they are
        /// cast to ReportProfile when removed, so every value must derive from it.
        /// </summary>
        private Dictionary<Int64, object> profileMap = new Dictionary<Int64, object>();
        public static bool isReportInfoInitialized
        {
            get
            {
                bool value = false;
                if (ReportList.Count > 0)
                {
                    value = true;
                }
                return value;
            }
        }
        /// <summary>
        /// The setter ignores the assigned value and derives the state from the map. The first time
        /// the map is non-empty it flips to true and starts the driver; an empty map resets it to
        /// false so the next load starts the driver again. Setting it while it is already true and
        /// the map is non-empty does nothing.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            set
            {
                if (profileMap.Count > 0 && !_isInitialized)
                {
                    _isInitialized = true;
                    Agent.StartUp.Initializer.InitializeDriver();
                    Logger.ReportConfig.InfoFormat("ProfileMgrType - {0} Initialized!!", profileMgrType);
                }
                else if (profileMap.Count == 0)
                {
                    _isInitialized = false;
                }
            }
        }

        public static bool isClusterConfigured
        {
            get
            {
                return clusterConfig;
            }
        }

        ReportProfileManager()
        {
        }

        /// <summary>
        /// When the folder is missing it is created and nothing is loaded. Otherwise the map is
        /// rebuilt from the files, and only the Audit instance first restores the shared shares and
        /// report data, so that data loads once. Exceptions are logged and the instance is still
        /// returned, possibly with an empty map.
        /// </summary>
        ReportProfileManager(string _profileFolderPath, ProfileType _profileMgrType)
        {
            this.profileFolderPath = _profileFolderPath;
            this.profileMgrType = _profileMgrType;
            this.profileMgrTypeStr = this.profileMgrType.ToString("F");

            try
            {
                if (!Directory.Exists(this.profileFolderPath))
                {
                    Logger.ReportConfig.InfoFormat("Creating conf folder : {0}, for ProfileMgrType : {1}", this.profileFolderPath, this.profileMgrTypeStr);
                    Directory.CreateDirectory(this.profileFolderPath);
                }
                else
                {
                    Logger.Event.InfoFormat("getting : {0}, for ProfileMgrType ", _profileFolderPath);
                    if (_profileMgrType == ProfileType.AuditProfile)
                    {
                        FetchConfFromFile();
                    }
                    FetchProfilesFromFile();
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", this.profileFolderPath, e);
            }
        }

        /// <summary>
        /// Double-checked locking: the second null check inside the lock stops two threads that
        /// both saw null from building two instances.
        /// </summary>
        public static ReportProfileManager Alert  //singleton this is take care of multi thread scenario
        {
            get
            {
                if (_alertInstance == null)
                {
                    lock (syncObj)
                    {
                        if (_alertInstance == null)
                        {
                            _alertInstance = new ReportProfileManager("..\\AlertProfiles", ProfileType.AlertProfile);
                        }
                    }
                }

                return _alertInstance;
            }
        }

        /// <summary>
        /// Same double-checked creation as Alert, rooted at the audit profile folder.
        /// </summary>
        public static ReportProfileManager Audit
        {
            get
            {
                if (_auditInstance == null)
                {
                    lock (syncObj)
                    {
                        if (_auditInstance == null)
                        {
                            _auditInstance = new ReportProfileManager("..\\AuditProfiles", ProfileType.AuditProfile);
                        }
                    }
                }

                return _auditInstance;
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, so later updates to profiles are visible to the
        /// caller through it.
        /// </summary>
        public Dictionary<Int64, object> GetProfiles()
        {
            return this.profileMap;
        }

        public static void clusterAttached()
        {
            FolderManager.initializeAttachForCluster();
        }

        /// <summary>
        /// A null, blank or error payload is only logged. The refresh steps below still run in
        /// every case, so the event processor, the exclude folder map and volume attachment follow
        /// whatever profiles are already loaded. CheckServerEnabled runs first because it sets the
        /// server-enabled flag that attachVolumes reads and reloads profiles from disk before the
        /// per-type updates. Touching Audit or Alert here creates that instance if it does not
        /// exist yet.
        /// </summary>
        public static void ProcessProfileUpdate(string profilesAsJsonStr)
        {
            if (profilesAsJsonStr == null || profilesAsJsonStr.Trim().Length == 0 || profilesAsJsonStr.Trim().StartsWith("{\"error"))
            {
                Logger.ReportConfig.ErrorFormat("Exception :: Recieved Response, Json empty/error : {0}", profilesAsJsonStr);
            }
            else
            {
                CheckServerEnabled(profilesAsJsonStr);
                Audit.UpdateProfiles(profilesAsJsonStr);
                Alert.UpdateProfiles(profilesAsJsonStr);
            }
            ProcessMonitor.EventProcessor.UpdateProfiles();
            Exclude.ExcludeConf.UpdateFolderMap();          


            // When the driver is not yet up it is initialized first, so volumes are attached on
            // both branches.
            if (Agent.StartUp.Initializer.DriverStatus == true)
            {
                attachVolumes();
            }
            else
            {
                Agent.StartUp.Initializer.InitializeDriver();
                attachVolumes();
            }
        }

        /// <summary>
        /// Only an enabled server passes the volume lists to FsMonitor. A disabled server still
        /// calls both FolderManager getters but attaches and detaches nothing. Returns true on both
        /// paths.
        /// </summary>
        private static bool attachVolumes()
        {
            bool status = false;
            if (FolderManager.isServerEnabled)
            {
                Agent.Native.FsMonitor.attachVolumes(FolderManager.GetVolumesToAttach());
                Agent.Native.FsMonitor.detachVolumes(FolderManager.GetVolumesToDetach());
                status = true;
            }
            else
            {
                FolderManager.GetVolumesToAttach();
                FolderManager.GetVolumesToDetach();
                status = true;
            }
            return status;
        }

        /// <summary>
        /// Tags each share in place. Hashtable.Add throws ArgumentException if a share already has
        /// that key, which ends the caller's processing at its catch.
        /// </summary>
        private static void addServerIDForEachFolder(List<System.Collections.Hashtable> folderList, long serverID, String keyname)
        {
            foreach (Hashtable folder in folderList)
            {
                folder.Add(keyname, serverID);
            }
        }

        //profile folding process list
        public static void CheckServerEnabled(string profileAsJsonStr)
        {
            // Handles up to three independent sections of one payload: shares and cluster
            // configuration, report list, and server info. Any exception, such as a failed cast,
            // skips all remaining sections and is only logged.
            try
            {
                System.Collections.Hashtable profileHashtable = JsonAPI.JsonToHashtable(profileAsJsonStr);

                // Either section means the folder layout may have changed, so both maps are
                // reloaded from disk at the end of this block.
                if (profileHashtable.ContainsKey("ALL_CONFIGURED_SHARES") || profileHashtable.ContainsKey("clusterConf"))
                {
                    List<System.Collections.Hashtable> allsharesList = new List<Hashtable>();
                    if (profileHashtable.ContainsKey("ALL_CONFIGURED_SHARES"))
                    {
                        allsharesList.AddRange(JsonAPI.JsonArrayToHashtableList(profileHashtable["ALL_CONFIGURED_SHARES"].ToString()));
                        // With AgentId stored as "42", every share gets SERVER_ID 42 as a long.
                        addServerIDForEachFolder(allsharesList, Convert.ToInt64(FapDataStore.Get("AgentId").ToString()), "SERVER_ID");
                        AllServerSharesList = allsharesList;
                        FileAPI.CreateOrOverwriteFile("..\\conf\\all_configured_shares.conf", JsonAPI.ObjectToJsonString(AllServerSharesList));
                    }

                    if (profileHashtable.ContainsKey("clusterConf"))
                    {
                        clusterConfig = true;

                        List<String> oldConfFiles = new List<String>();

                        // This local list, not the static field with the same name, is what the
                        // loop reads.
                        List<System.Collections.Hashtable> clusterCAPDetails = JsonAPI.JsonArrayToHashtableList(profileHashtable["clusterConf"].ToString());
                        foreach (Hashtable cap in clusterCAPDetails)
                        {
                            // Each node entry must hold ALL_CONFIGURED_SHARES and capServerID; the
                            // (long) unbox succeeds only if the parsed value is boxed as a long.
                            List<System.Collections.Hashtable> capShares = JsonAPI.JsonArrayToHashtableList(cap["ALL_CONFIGURED_SHARES"].ToString());
                            long capServerID = (long)cap["capServerID"];

                            addServerIDForEachFolder(capShares, capServerID, "capServerID");

                            // For capServerID 7 the file is ..\conf\clusterConfshares_7.conf.
                            String sharesConfFile = "..\\conf\\clusterConfshares_" + capServerID + ".conf";
                            Agent.Common.FileAPI.CreateOrOverwriteFile(sharesConfFile, Agent.Common.JsonAPI.ObjectToJsonString(capShares));

                            // Remove followed by Add replaces the node's previous list without
                            // throwing on an existing key.
                            ClusterCAPSharesList.Remove(capServerID);
                            ClusterCAPSharesList.Add(capServerID, capShares);

                            // Directory.GetFiles returns paths built from the same ..\conf prefix,
                            // so these strings match the listed paths exactly and only files of
                            // nodes absent from this payload are deleted.
                            oldConfFiles.Add(sharesConfFile);
                        }
                        deleteCAPShareFiles(oldConfFiles);
                    }
                    else
                    {
                        // No cluster section: every clusterConf*.conf file is removed so a restart
                        // does not restore cluster mode.
                        clusterConfig = false;
                        lock (fileRWLock)
                        {
                            String[] clusterConfFiles = System.IO.Directory.GetFiles("..\\conf", "clusterConf*.conf");
                            foreach (String clusterConfFile in clusterConfFiles)
                            {
                                Agent.Common.FileAPI.DeleteFile(clusterConfFile);
                            }
                        }
                    }
                    // Reloads replace or add map entries from each file now on disk, Audit before
                    // Alert.
                    Audit.FetchProfilesFromFile();
                    Alert.FetchProfilesFromFile();
                }

                if (profileHashtable.ContainsKey("ReportInfo"))
                {
                    // The raw ReportInfo text is stored unparsed so FetchConfFromFile can rebuild
                    // ReportList from it at startup.
                    FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", profileHashtable["ReportInfo"].ToString());
                    List<System.Collections.Hashtable> reportNameIdList = JsonAPI.JsonArrayToHashtableList(profileHashtable["ReportInfo"].ToString());
                    foreach (Hashtable reportNameStatus in reportNameIdList)
                    {
                        if (ReportList.ContainsKey((string)reportNameStatus["report_name"]))
                        {
                            ReportList[(string)reportNameStatus["report_name"]] = (long)reportNameStatus["report_id"];

                        }
                        else
                        {
                            ReportList.Add((string)reportNameStatus["report_name"], (long)reportNameStatus["report_id"]);
                        }
                    }
                }

                if (profileHashtable.ContainsKey("serverInfo"))
                {
                    // The cast requires serverInfo to have been left as a JObject by the parser.
                    // Each key is handled on its own: IS_ENABLED updates the flag, the registry
                    // and the log; a nested ReportInfo is handled like the top-level one; any
                    // other key logs once per key.
                    Newtonsoft.Json.Linq.JObject json = (Newtonsoft.Json.Linq.JObject)profileHashtable["serverInfo"];
                    foreach (var j in json)
                    {
                        if (j.Key == "IS_ENABLED")
                        {
                            // The JSON value must be a boolean token for this cast to succeed.
                            FolderManager.isServerEnabled = (bool)json["IS_ENABLED"];
                            Agent.Common.RegistryAPI.Write("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEnabled", json["IS_ENABLED"].ToString());
                            Agent.Log.Logger.ReportConfig.InfoFormat("Server Status: {0}", (bool)json["IS_ENABLED"]);
                        }
                        else if (j.Key == "ReportInfo")
                        {
                            FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", j.Value.ToString());
                            List<System.Collections.Hashtable> reportNameIdList = JsonAPI.JsonArrayToHashtableList(j.Value.ToString());
                            foreach (Hashtable reportNameStatus in reportNameIdList)
                            {
                                if (ReportList.ContainsKey((string)reportNameStatus["report_name"]))
                                {
                                    ReportList[(string)reportNameStatus["report_name"]] = (long)reportNameStatus["report_id"];

                                }
                                else
                                {
                                    ReportList.Add((string)reportNameStatus["report_name"], (long)reportNameStatus["report_id"]);
                                }
                            }
                        }
                        else
                        {
                            Logger.ReportConfig.InfoFormat("Server Status not received");
                        }
                    }
                    
                    
                }
                else
                {
                    Logger.ReportConfig.InfoFormat("Server Info not received");
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: SERVER_INFO : {0}", e.ToString());
            }
        }

        /// <summary>
        /// Deletes every clusterConf*.conf file in the conf folder whose path is not in the given
        /// list; the listing and the deletes happen under one file lock.
        /// </summary>
        private static void deleteCAPShareFiles(List<String> clusterConfFileList)
        {
            String[] clusterConfFiles;
            lock (fileRWLock)
            {
                clusterConfFiles = System.IO.Directory.GetFiles("..\\conf", "clusterConf*.conf");
                foreach (String clusterConfFile in clusterConfFiles)
                {
                    if (!clusterConfFileList.Contains(clusterConfFile))
                    {
                        Agent.Common.FileAPI.DeleteFile(clusterConfFile);
                    }
                }
            }
        }

        /// <summary>
        /// Makes one folder match one profile list. For a non-empty list, each profile with
        /// REPORTPROFILE_ID is written to its file and loaded into the map, and files not matched
        /// by any profile are deleted from disk and map. An empty list deletes every file in an
        /// existing folder, and a null list changes nothing.
        /// </summary>
        void updateFileAndMap(Newtonsoft.Json.Linq.JArray profileList, String dirLocation)
        {
            ArrayList oldProfileList;
            if (profileList != null && profileList.HasValues)
            {
                if (!System.IO.Directory.Exists(dirLocation))
                {
                    System.IO.Directory.CreateDirectory(dirLocation);
                }
                // Snapshot of the current files; each matched path is struck off, so what remains
                // afterwards are the stale profiles.
                oldProfileList = new ArrayList(System.IO.Directory.GetFiles(dirLocation));
                //Updates the Audit and Alert Profiles
                foreach (Newtonsoft.Json.Linq.JObject profile in profileList)
                {
                    try
                    {
                        System.Collections.Hashtable profileHashtable = JsonAPI.JsonToHashtable(profile.ToString());
                        if (profileHashtable != null && profileHashtable.Contains("REPORTPROFILE_ID"))
                        {
                            // For type AlertProfile, id 15 and folder ..\AlertProfiles\cluster_3
                            // this builds ..\AlertProfiles\cluster_3\AlertProfile_15.conf, the
                            // same form GetFiles returns.
                            String profileFolderPath = dirLocation + @"\" + profileMgrTypeStr + "_" + (long)profileHashtable["REPORTPROFILE_ID"] + ".conf";
                            if (oldProfileList.Contains(profileFolderPath))
                            {
                                oldProfileList.Remove(profileFolderPath);
                            }
                            // The file is written before the map so a restart reloads what the map
                            // now holds.
                            this.UpdateProfileToFile(profileFolderPath, profile.ToString());
                            this.UpdateProfileToMap(profile.ToString());
                        }
                        else
                        {
                            Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: profileMap/Profile Id is null", this.profileMgrTypeStr);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType.UpdateProfiles : {0}\n{1}", this.profileMgrType, e);
                    }
                }
                foreach (String profilePath in oldProfileList)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", profilePath);
                    // The id is the text between the last underscore and the last dot:
                    // AlertProfile_15.conf gives 15. A file name without that pattern makes
                    // Convert throw, and the exception ends the update at the caller's catch.
                    int startIndex = profilePath.LastIndexOf(@"_") + 1;
                    int endIndex = profilePath.LastIndexOf(@".");
                    Int64 profileId = Convert.ToInt64(profilePath.Substring(startIndex, (endIndex - startIndex)));
                    this.DeleteProfileFromFile(profilePath);
                    this.DeleteProfileFromMap(profileId);
                }
            }
            else if (profileList != null && !profileList.HasValues && System.IO.Directory.Exists(dirLocation))
            {
                ArrayList shareoldProfilelist = new ArrayList(System.IO.Directory.GetFiles(dirLocation));
                foreach (String profilePath in shareoldProfilelist)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", profilePath);
                    int startIndex = profilePath.LastIndexOf(@"_") + 1;
                    int endIndex = profilePath.LastIndexOf(@".");
                    Int64 profileId = Convert.ToInt64(profilePath.Substring(startIndex, (endIndex - startIndex)));
                    this.DeleteProfileFromFile(profilePath);
                    this.DeleteProfileFromMap(profileId);
                }
            }
        }

        //ENHANCEMENT :: cluster changes
        void UpdateProfiles(string profilesAsJsonStr)
        {
            try
            {
                System.Collections.Hashtable profileHashtable = JsonAPI.JsonToHashtable(profilesAsJsonStr);
                if (profileHashtable.Contains("REPORT_PROFILE_ACTION") || profileHashtable.ContainsKey("clusterConf"))
                {
                    // Set even when only REPORT_PROFILE_ACTION is present; the else branch below
                    // resets it when there is no clusterConf.
                    clusterConfig = true;
                    Newtonsoft.Json.Linq.JArray profileList = null;
                    if (profileHashtable.ContainsKey("clusterConf"))
                    {
                        clusterConfig = true;
                        List<System.Collections.Hashtable> clusterCAPDetails = JsonAPI.JsonArrayToHashtableList(profileHashtable["clusterConf"].ToString());
                        List<String> directoriesList = new List<string>();
                        foreach (Hashtable cap in clusterCAPDetails)
                        {
                            // Stays null when the node has no profiles of this type, so its folder
                            // is not kept and deleteCAPFolders removes it.
                            string dirLocation = null;
                            if (profileMgrType == ProfileType.AlertProfile && cap.Contains("alertProfiles"))
                            {

                                profileList = (Newtonsoft.Json.Linq.JArray)cap["alertProfiles"];

                                // For capServerID 3 this is ..\AlertProfiles\cluster_3, matching
                                // the form Directory.GetDirectories returns in deleteCAPFolders.
                                dirLocation = "..\\AlertProfiles\\cluster_" + cap["capServerID"];
                                directoriesList.Add(dirLocation);
                            }
                            else if (profileMgrType == ProfileType.AuditProfile && cap.Contains("auditProfiles"))
                            {
                                profileList = (Newtonsoft.Json.Linq.JArray)cap["auditProfiles"];
                                dirLocation = "..\\AuditProfiles\\cluster_" + cap["capServerID"];
                                directoriesList.Add(dirLocation);
                            }
                            if (dirLocation != null)
                            {
                                updateFileAndMap(profileList, dirLocation);
                            }
                        }

                        if (profileMgrType == ProfileType.AuditProfile)
                        {
                            deleteCAPFolders("..\\AuditProfiles", directoriesList);
                        }
                        else if (profileMgrType == ProfileType.AlertProfile)
                        {
                            deleteCAPFolders("..\\AlertProfiles", directoriesList);
                        }
                    }
                    else
                    {
                        clusterConfig = false;
                        // Both roots are cleared here, whichever instance runs; each deleted
                        // file's id is dropped from this instance's map.
                        deleteClusterProfiles("..\\AlertProfiles");
                        deleteClusterProfiles("..\\AuditProfiles");
                        lock (fileRWLock)
                        {
                            String[] clusterConfFiles = System.IO.Directory.GetFiles("..\\conf", "clusterConf*.conf");
                            foreach (String clusterConfFile in clusterConfFiles)
                            {
                                Agent.Common.FileAPI.DeleteFile(clusterConfFile);
                            }
                        }
                        clusterConfig = false;
                    }


                    // The root sync snapshots only files directly in the root, so cluster
                    // subfolders are not affected by it.
                    if (profileHashtable.Contains("REPORT_PROFILE_ACTION"))
                    {
                        String dirLocation = null;
                        if (profileMgrType == ProfileType.AlertProfile && profileHashtable.Contains("alertProfiles"))
                        {
                            profileList = (Newtonsoft.Json.Linq.JArray)profileHashtable["alertProfiles"];
                            ProfileActionType profileAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), profileHashtable["REPORT_PROFILE_ACTION"]);
                            dirLocation = "..\\AlertProfiles";
                            updateFileAndMap(profileList, dirLocation);
                        }
                        else if (profileMgrType == ProfileType.AuditProfile && profileHashtable.Contains("auditProfiles"))
                        {
                            profileList = (Newtonsoft.Json.Linq.JArray)profileHashtable["auditProfiles"];
                            ProfileActionType profileAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), profileHashtable["REPORT_PROFILE_ACTION"]);
                            dirLocation = "..\\AuditProfiles";
                            updateFileAndMap(profileList, dirLocation);

                        }
                    }
                    // Logs the list handled last, which is null when neither section supplied one
                    // for this type.
                    Logger.Scheduler.DebugFormat("TEST DEBUG Profile List {0}", JsonAPI.ObjectToJsonString(profileList));
                    
                }
                else
                {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: Profile Action is null", this.profileMgrTypeStr);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Each subfolder of the root that is not in the keep list loses its map entries, with ids
        /// parsed from file names as in updateFileAndMap, and is then deleted with its files.
        /// DeleteProfileFromMap takes mapRWLock again inside this lock, which Monitor allows on the
        /// same thread.
        /// </summary>
        void deleteCAPFolders(String confLocation, List<String> directoriesList)
        {
            String[] filesList = System.IO.Directory.GetDirectories(confLocation);
            Logger.ReportConfig.InfoFormat(directoriesList.ToString());
            Logger.ReportConfig.InfoFormat(confLocation);

            lock (mapRWLock)
            {
                foreach (String profilePath in filesList)
                {
                    Logger.ReportConfig.InfoFormat(profilePath);
                    if (!directoriesList.Contains(profilePath))
                    {
                        // the profiles of a cluster node no longer configured go with its folder
                        foreach (String fileName in System.IO.Directory.GetFiles(profilePath))
                        {
                            int startIndex = fileName.LastIndexOf(@"_") + 1;
                            int endIndex = fileName.LastIndexOf(@".");
                            this.DeleteProfileFromMap(Convert.ToInt64(fileName.Substring(startIndex, endIndex - startIndex)));
                        }
                        Agent.Common.FileAPI.DeleteDirectory(profilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Removes every subfolder of the given root, deleting each file and its map entry before
        /// the folder itself. Files directly in the root are left alone.
        /// </summary>
        void deleteClusterProfiles(String dirLocation)
        {
            String[] directoryList = System.IO.Directory.GetDirectories(dirLocation);
            foreach (String directory in directoryList)
            {
                String[] filesList = System.IO.Directory.GetFiles(directory);
                foreach (String profilePath in filesList)
                {
                    int startIndex = profilePath.LastIndexOf(@"_") + 1;
                    int endIndex = profilePath.LastIndexOf(@".");
                    Int64 profileId = Convert.ToInt64(profilePath.Substring(startIndex, (endIndex - startIndex)));
                    this.DeleteProfileFromFile(profilePath);
                    this.DeleteProfileFromMap(profileId);
                }
                Agent.Common.FileAPI.DeleteDirectory(directory);
            }
        }

        ////**Profile management
        static bool FetchConfFromFile()
        {

            // Restores the static shares, cluster-node shares and report list at startup. The
            // status variable is returned unchanged, so callers get false.
            bool status = false;
            try
            {
                Logger.ReportConfig.InfoFormat("FETCHING  conf from file '{0}' ", @"..\conf\all_configured_shares.conf");
                String allSharesAsJsonStr;
                String reportIdAsJsonString;
                String[] shareHistoryFiles;
                lock (fileRWLock)
                {
                    allSharesAsJsonStr = FileAPI.GetFileAsString(@"..\conf\all_configured_shares.conf");
                    reportIdAsJsonString = FileAPI.GetFileAsString(@"..\conf\reports_list.conf");
                    // Any clusterConfshares file switches cluster mode on.
                    // clusterConfshares_7.conf yields node id 7, and Add throws if that id is
                    // already in the dictionary.
                    shareHistoryFiles = System.IO.Directory.GetFiles(@"..\conf", "clusterConfshares*");
                    if (shareHistoryFiles.Length > 0)
                    {
                        clusterConfig = true;
                    }
                    foreach (String shareFile in shareHistoryFiles)
                    {
                        Logger.ReportConfig.InfoFormat("FETCHING  share cluster conf from file '{0}' ", shareFile);
                        String clusterProfile = FileAPI.GetFileAsString(shareFile);
                        int startIndex = shareFile.LastIndexOf(@"_") + 1;
                        int endIndex = shareFile.LastIndexOf(@".");
                        Int64 capServerID = Convert.ToInt64(shareFile.Substring(startIndex, (endIndex - startIndex)));
                        ClusterCAPSharesList.Add(capServerID, JsonAPI.JsonArrayToHashtableList(clusterProfile));
                    }
                }

                // Parsing happens outside the lock because the text was already read.
                AllServerSharesList = JsonAPI.JsonArrayToHashtableList(allSharesAsJsonStr);
                Logger.FolderConfig.InfoFormat("AllServerShare List {0}", Agent.Common.JsonAPI.ObjectToJsonString(ReportProfileManager.AllServerSharesList));
                List<System.Collections.Hashtable> reportNameIdList = JsonAPI.JsonArrayToHashtableList(reportIdAsJsonString);
                foreach (Hashtable reportNameStatus in reportNameIdList)
                {
                    // Add throws on a duplicate report name, which stops the loop and is logged by
                    // the catch.
                    ReportList.Add((string)reportNameStatus["report_name"], (long)reportNameStatus["report_id"]);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: FetchConfFromFile {0}", e.ToString());
            }
            return status;
        }


        /// <summary>
        /// Reloads this instance's map from the root folder and one level of subfolders. Entries
        /// are replaced or added but never removed, so ids whose files are gone stay in the map. A
        /// bad file is logged and skipped, and false is returned only if listing the folders fails.
        /// </summary>
        bool FetchProfilesFromFile()
        {
            bool status = false;
            try
            {
                String[] filesList = System.IO.Directory.GetFiles(this.profileFolderPath);
                String[] directoryList = System.IO.Directory.GetDirectories(this.profileFolderPath);
                foreach (String folder in directoryList)
                {
                    // Appends each subfolder's files to the list: 2 root files plus 1 in cluster_3
                    // gives 3 paths, root files first.
                    String[] tempList = filesList;
                    String[] fileList = System.IO.Directory.GetFiles(folder);
                    filesList = new String[tempList.Length + fileList.Length];
                    System.Array.Copy(tempList, filesList, tempList.Length);
                    System.Array.Copy(fileList, 0, filesList, tempList.Length, fileList.Length);
                }
                foreach (String profilePath in filesList)
                {
                    try
                    {
                        String profileStr;
                        lock (fileRWLock)
                        {
                            profileStr = FileAPI.GetFileAsString(profilePath);
                        }
                        this.UpdateProfileToMap(profileStr);
                    }
                    catch (Exception e)
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: ReportProfileManager.FetchProfilesFromFile, ProfileMgrType : {0} :: while reading file '{1}'\n{2}", this.profileMgrTypeStr, profilePath, e);
                    }
                }

                status = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return status;
        }

        /// <summary>
        /// Parses the profile and, if its id is already mapped, calls DeleteProfile on the old
        /// object and removes it before building the type-specific profile keyed by that object's
        /// ID. A missing id makes the unbox throw; the error is logged and the map is left
        /// unchanged.
        /// </summary>
        void UpdateProfileToMap(string profileAsJsonStr)
        {
            try
            {
                lock (mapRWLock)
                {
                    Hashtable profileHashtable = JsonAPI.JsonToHashtable(profileAsJsonStr);
                    Int64 profileId = (Int64)profileHashtable["REPORTPROFILE_ID"];
                    if (profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)profileMap[profileId]).DeleteProfile();
                        profileMap.Remove(profileId);
                        Logger.ReportConfig.InfoFormat("removed profile {0} ", profileId);
                    }
                    if (profileMgrType == ProfileType.AlertProfile)
                    {
                        Agent.Reports.Alert.AlertProfile alertProfile = new Agent.Reports.Alert.AlertProfile(profileAsJsonStr);
                        profileMap[alertProfile.ID] = alertProfile;
                        Logger.Event.InfoFormat("UPDATED alert profile '{0}' in Map", alertProfile.ID);
                    }
                    else if (profileMgrType == ProfileType.AuditProfile)
                    {
                        AuditReport.AuditProfile auditProfile = new Agent.Reports.AuditReport.AuditProfile(profileAsJsonStr);
                        profileMap[auditProfile.ID] = auditProfile;
                        Logger.Event.InfoFormat("UPDATED audit profile '{0}' in Map", auditProfile.ID);
                    }
                }

                // Runs outside the map lock; the first successful load starts the driver through
                // the IsInitialized setter.
                this.IsInitialized = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Returns the result of FileAPI.CreateOrOverwriteFile, or false when it throws.
        /// </summary>
        bool UpdateProfileToFile(string filePath, string profileAsJsonStr)
        {
            bool status = false;
            try
            {

                Logger.ReportConfig.InfoFormat("UPDATING profile conf to file '{0}', ProfileMgrType : {1}", filePath, this.profileMgrTypeStr);
                lock (fileRWLock)
                {
                    status = FileAPI.CreateOrOverwriteFile(filePath, profileAsJsonStr);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return status;
        }

        /// <summary>
        /// Calls DeleteProfile before removing the entry; an unknown id is a no-op.
        /// </summary>
        void DeleteProfileFromMap(Int64 profileId)
        {
            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile '{0}' from Map, ProfileMgrType : {1}", profileId, this.profileMgrTypeStr);
                lock (mapRWLock)
                {
                    if (profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)profileMap[profileId]).DeleteProfile();
                        profileMap.Remove(profileId);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Returns the result of FileAPI.DeleteFile, or false when it throws; the map is not
        /// touched here.
        /// </summary>
        bool DeleteProfileFromFile(string filePath)
        {
            bool status = false;
            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile conf file '{0}', ProfileMgrType : {1}", filePath, this.profileMgrTypeStr);
                lock (fileRWLock)
                {
                    status = FileAPI.DeleteFile(filePath);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", this.profileMgrTypeStr, e);
            }

            return status;
        }
    }
}
