/*
 * Keeps two lazily created managers, one for alert profiles and one for audit profiles. Each holds
 * a map from profile id to a parsed profile object and mirrors every profile as a .conf file in
 * its root folder or in a cluster_<id> subfolder. A server JSON response enters through
 * ProcessProfileUpdate, which first refreshes the shared static state (configured shares,
 * per-cluster-node shares, the report name-to-id list and the server enabled flag) and writes it
 * under ..\conf. It then lets the audit manager and then the alert manager sync their files and
 * maps, and finally attaches and detaches volumes. When a manager is created it reloads its
 * profiles from disk; the audit manager first reloads the shared state from ..\conf. Two static
 * locks serialize file access and map changes across both instances.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Agent.Constants;
using Agent.Common;
using System.IO;
using Agent.Log;
using Agent.Reports;
using Newtonsoft.Json.Linq;
using Agent.Native;
using Agent.StartUp;
using Agent.ProcessMonitor;
using Agent.Reports.Alert;
using Agent.Reports.AuditReport;

namespace Agent.Reports
{
    class ReportProfileManager
    {
        /// <summary>
        /// Share entries from ALL_CONFIGURED_SHARES, each tagged with SERVER_ID set to the AgentId.
        /// CheckServerEnabled replaces the whole list on each response, and FetchConfFromFile
        /// reloads it from all_configured_shares.conf.
        /// </summary>
        public static List<Hashtable> AllServerSharesList = new List<Hashtable>();
        /// <summary>
        /// Share lists per cluster node, keyed by capServerID. Each entry's shares carry a
        /// capServerID key, and each entry is mirrored in a clusterConfshares_&lt;id&gt;.conf file.
        /// </summary>
        public static Dictionary<long,List<Hashtable>> ClusterCAPSharesList = new Dictionary<long, List<Hashtable>>();
        /// <summary>
        /// Maps report_name to report_id. Entries are added or overwritten by name and never
        /// removed here.
        /// </summary>
        public static Dictionary<string, long> ReportList = new Dictionary<string, long>();
        /// <summary>
        /// The two singletons are volatile so the double-checked null test outside the lock sees a
        /// fully constructed instance.
        /// </summary>
        private static volatile ReportProfileManager _alertInstance;
        private static volatile ReportProfileManager _auditInstance;
        /// <summary>
        /// Guards only singleton creation. It is shared by both accessors, so the Alert and Audit
        /// instances are never constructed at the same time.
        /// </summary>
        private static object syncObj = new object();
        /// <summary>
        /// Held around profile file reads, writes and deletes and around cluster file listing and
        /// deletion, so concurrent readers never see a half-written file.
        /// </summary>
        private static object fileRWLock = new Object();
        /// <summary>
        /// Guards profileMap changes. C# locks are reentrant, so deleteCAPFolders can hold this
        /// lock while DeleteProfileFromMap takes it again on the same thread.
        /// </summary>
        private static object mapRWLock = new Object();
        private static object sharemapRWLock = new Object();
        /// <summary>
        /// Per-instance map from profile id to an AlertProfile or AuditProfile, stored as object
        /// and cast to ReportProfile when an entry is replaced or removed.
        /// </summary>
        private Dictionary<long, object> profileMap = new Dictionary<long, object>();
        /// <summary>
        /// Static and shared by both instances, so whichever manager ran last decides the value
        /// reported by isClusterConfigured.
        /// </summary>
        private static bool clusterConfig = false;
        private static List<Hashtable> clusterCAPDetails;

        private string profileFolderPath;
        /// <summary>
        /// The type decides which profile class UpdateProfileToMap builds and which JSON array
        /// (alertProfiles or auditProfiles) UpdateProfiles reads.
        /// </summary>
        private ProfileType profileMgrType;
        /// <summary>
        /// Used as the file name prefix, e.g. ProfileType.AlertProfile with id 42 gives
        /// AlertProfile_42.conf.
        /// </summary>
        private string profileMgrTypeStr;

        private bool _isInitialized = false;

        /// <summary>
        /// True once at least one report has been loaded, either from reports_list.conf or from a
        /// server response.
        /// </summary>
        public static bool isReportInfoInitialized
        {
            get
            {
                bool ret = false;
                if (ReportList.Count > 0)
                {
                    ret = true;
                }
                return ret;

            }
        }

        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            // The assigned value is ignored; only the map count matters. The first set while the
            // map is non-empty flips the flag to true and initializes the driver exactly once.
            // Later sets with a non-empty map do nothing. Any set while the map is empty clears
            // the flag, so assigning true to an empty manager leaves it false.
            set
            {
                if ( profileMap.Count > 0 && !_isInitialized)
                {
                    _isInitialized = true;
                    Initializer.InitializeDriver();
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

        /// <summary>
        /// Both constructors are private, so instances come only from the Alert and Audit
        /// accessors.
        /// </summary>
        private ReportProfileManager() { }

        /// <summary>
        /// If the folder is missing it is created and nothing is loaded, so the shared state in
        /// ..\conf is reloaded only when the audit folder already exists. Any exception is logged
        /// and swallowed, so the instance is still returned with whatever state was loaded before
        /// the failure.
        /// </summary>
        private ReportProfileManager(string _profileFolderPath, ProfileType _profileMgrType)
        {
            profileFolderPath = _profileFolderPath;
            profileMgrType = _profileMgrType;
            // The "F" format yields the enum member name, such as AlertProfile.
            profileMgrTypeStr = profileMgrType.ToString("F");
            try
            {
                if (!Directory.Exists(profileFolderPath))
                {
                    Logger.ReportConfig.InfoFormat("Creating conf folder : {0}, for ProfileMgrType : {1}", profileFolderPath, profileMgrTypeStr);
                    Directory.CreateDirectory(profileFolderPath);
                }
                else
                {
                    Logger.Event.InfoFormat("getting : {0}, for ProfileMgrType ", _profileFolderPath);
                    // Shared shares and report data are loaded before the audit profiles are
                    // rebuilt from their files.
                    if (_profileMgrType == ProfileType.AuditProfile)
                    {
                        FetchConfFromFile();
                    }
                    FetchProfilesFromFile();
                }
            }
            catch (Exception e) {
                Logger.ReportConfig.ErrorFormat("EXCEPTION while accessing conf folder '{0}'\n{1}", profileFolderPath, e);
            }
        }

        /// <summary>
        /// Double-checked locking: the outer test avoids taking the lock on every access, and the
        /// inner test stops a second thread from building another instance after waiting on
        /// syncObj. The folder path is relative to the process working directory.
        /// </summary>
        public static ReportProfileManager Alert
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
        /// Same double-checked creation as Alert, rooted at the audit profiles folder.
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
        /// Returns the live dictionary the manager mutates under mapRWLock, not a copy.
        /// </summary>
        public Dictionary<long, object> GetProfiles()
        {
            return profileMap;
        }

        public static void clusterAttached()
        {
            FolderManager.initializeAttachForCluster();
        }

        /// <summary>
        /// Input is rejected when it is null, blank or, after trimming, starts with {"error. The
        /// later steps (event processor refresh, exclude folder map, volume attach) still run on
        /// rejected input. Shared state is refreshed before profiles, and the audit manager runs
        /// before the alert manager; both accessors create their singleton on first use.
        /// </summary>
        public static void ProcessProfileUpdate(string profilesAsJsonStr)
        {
            if (profilesAsJsonStr != null && profilesAsJsonStr.Trim().Length != 0 && !profilesAsJsonStr.Trim().StartsWith("{\"error"))
            {
                CheckServerEnabled(profilesAsJsonStr);
                Audit.UpdateProfiles(profilesAsJsonStr);
                Alert.UpdateProfiles(profilesAsJsonStr);
            }
            else
            {
                Logger.ReportConfig.ErrorFormat("Exception :: Recieved Response, Json empty/error : {0}", profilesAsJsonStr);
            }
            EventProcessor.UpdateProfiles();
            Exclude.ExcludeConf.UpdateFolderMap();

            // Both branches end in attachVolumes; when the driver is not reported ready it is
            // initialized first. The result of InitializeDriver is not checked.
            if (Initializer.DriverStatus)
            {
                attachVolumes();
            }
            else
            {
                Initializer.InitializeDriver();
                attachVolumes();
            }
        }

        /// <summary>
        /// Volumes are passed to FsMonitor only while the server is enabled; otherwise the volume
        /// lists are still requested and then discarded. Both branches set status to true, and the
        /// caller ignores the result.
        /// </summary>
        private static bool attachVolumes()
        {
            bool status = false;
            if (FolderManager.isServerEnabled)
            {
                FsMonitor.attachVolumes(FolderManager.GetVolumesToAttach());
                FsMonitor.detachVolumes(FolderManager.GetVolumesToDetach());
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
        /// Hashtable.Add throws ArgumentException if an entry already has keyname. In
        /// CheckServerEnabled that exception is caught by its outer handler, which abandons the
        /// rest of that call.
        /// </summary>
        private static void addServerIDForEachFolder(List<Hashtable> folderList, long serverID, string keyname)
        {
            foreach(Hashtable folderEntry in folderList)
            {
                folderEntry.Add(keyname, serverID);
            }
        }

        /// <summary>
        /// Parses the response once, then handles three independent sections in order: shares and
        /// cluster shares, ReportInfo, and serverInfo. Any exception is logged and skips every
        /// later section.
        /// </summary>
        public static void CheckServerEnabled(string profileAsJsonStr)
        {
            
            try
            {
                Hashtable ServerInfo = JsonAPI.JsonToHashtable(profileAsJsonStr);
                if (ServerInfo.ContainsKey("ALL_CONFIGURED_SHARES") || ServerInfo.ContainsKey("clusterConf"))
                {
                    List<Hashtable> allShareList = new List<Hashtable>();
                    // The list is rebuilt from scratch, so shares missing from this response
                    // disappear. AgentId is read from FapDataStore and converted to long for every
                    // entry.
                    if (ServerInfo.ContainsKey("ALL_CONFIGURED_SHARES"))
                    {
                        allShareList.AddRange(JsonAPI.JsonArrayToHashtableList(ServerInfo["ALL_CONFIGURED_SHARES"].ToString()));
                        addServerIDForEachFolder(allShareList, Convert.ToInt64(FapDataStore.Get("AgentId").ToString()), "SERVER_ID");
                        AllServerSharesList = allShareList;
                        FileAPI.CreateOrOverwriteFile("..\\conf\\all_configured_shares.conf", JsonAPI.ObjectToJsonString(AllServerSharesList));
                    }
                    // For each cluster node, a clusterConfshares_<id>.conf file is written and its
                    // dictionary entry is replaced. For example, nodes 7 and 9 produce
                    // clusterConfshares_7.conf and clusterConfshares_9.conf, and an old
                    // clusterConfshares_5.conf is then deleted by deleteCAPShareFiles.
                    if (ServerInfo.ContainsKey("clusterConf"))
                    {
                        clusterConfig = true;
                        List<string> clusterConfFileList = new List<string>();
                        List<Hashtable> capDetails = JsonAPI.JsonArrayToHashtableList(ServerInfo["clusterConf"].ToString());
                        foreach (Hashtable capServerInfo in capDetails)
                        {
                            List<Hashtable> capShareList = JsonAPI.JsonArrayToHashtableList(capServerInfo["ALL_CONFIGURED_SHARES"].ToString());
                            // An unboxing cast: it throws InvalidCastException unless the parsed
                            // value is a boxed long.
                            long capServerId = (long)capServerInfo["capServerID"];
                            addServerIDForEachFolder(capShareList, capServerId, "capServerID");
                            String filePath = Path.Combine("..\\conf", "clusterConfshares_" + capServerId + ".conf");
                            FileAPI.CreateOrOverwriteFile(filePath, JsonAPI.ObjectToJsonString(capShareList));
                            // Remove then Add replaces the node's entry without a duplicate-key
                            // exception.
                            ClusterCAPSharesList.Remove(capServerId);
                            ClusterCAPSharesList.Add(capServerId, capShareList);
                            clusterConfFileList.Add(filePath);
                        }
                        deleteCAPShareFiles(clusterConfFileList);
                    }
                    else {
                        // A response with shares but no clusterConf means the server is not
                        // clustered, so every cluster share file is removed.
                        clusterConfig = false;
                        lock (fileRWLock)
                        {
                            String[] fileList = Directory.GetFiles("..\\conf", "clusterConf*.conf");
                            foreach (String filePath in fileList)
                            {
                                FileAPI.DeleteFile(filePath);
                            }
                        }
                    }
                    // Rebuilds both maps from the files already on disk. Each existing entry goes
                    // through UpdateProfileToMap, which deletes and recreates it. The new profiles
                    // in this response are written later, by UpdateProfiles.
                    Audit.FetchProfilesFromFile();
                    Alert.FetchProfilesFromFile();
                }
                if (ServerInfo.ContainsKey("ReportInfo"))
                {
                    // The raw JSON array is saved before parsing, so FetchConfFromFile can restore
                    // ReportList on the next start.
                    FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", ServerInfo[("ReportInfo")].ToString());
                    List<Hashtable> reportInfolist = JsonAPI.JsonArrayToHashtableList(ServerInfo[("ReportInfo")].ToString());
                    foreach (Hashtable eachReport in reportInfolist)
                    {
                        // Upsert by name: a known name gets its id overwritten, e.g. a report that
                        // moves from id 3 to id 8 keeps one entry with 8.
                        if (ReportList.ContainsKey((string)eachReport["report_name"]))
                        {
                            ReportList[(string)eachReport["report_name"]] = (long)eachReport["report_id"];
                        }
                        else
                        {
                            ReportList.Add((string)eachReport["report_name"], (long)eachReport["report_id"]);
                        }
                    }
                }
                if (ServerInfo.ContainsKey("serverInfo"))
                {
                    // The cast throws if serverInfo did not parse to a JSON object; the outer
                    // catch then logs it.
                    JObject ServerStatusJArr = (JObject)ServerInfo["serverInfo"];
                    foreach (KeyValuePair<string, JToken> entry in ServerStatusJArr)
                    {
                        // Each key of serverInfo is handled on its own. IS_ENABLED updates the
                        // in-memory flag and the registry, a nested ReportInfo is handled like the
                        // top-level one, and every other key logs one message.
                        if (entry.Key == "IS_ENABLED")
                        {
                            FolderManager.isServerEnabled = (bool)ServerStatusJArr["IS_ENABLED"];
                            RegistryAPI.Write("HKEY_LOCAL_MACHINE\\SOFTWARE\\WelreRel\\FAP", "IsEnabled", ServerStatusJArr["IS_ENABLED"].ToString());
                            Logger.ReportConfig.InfoFormat("Server Status: {0}", (bool)ServerStatusJArr["IS_ENABLED"]);
                        }
                        else if (entry.Key == "ReportInfo")
                        {
                            FileAPI.CreateOrOverwriteFile("..\\conf\\reports_list.conf", entry.Value.ToString());
                            List<Hashtable> reportInfolist = JsonAPI.JsonArrayToHashtableList(entry.Value.ToString());
                            foreach (Hashtable eachReport in reportInfolist)
                            {
                                if (ReportList.ContainsKey((string)eachReport["report_name"]))
                                {
                                    ReportList[(string)eachReport["report_name"]] = (long)eachReport["report_id"];
                                }
                                else
                                {
                                    ReportList.Add((string)eachReport["report_name"], (long)eachReport["report_id"]);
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
        /// Deletes cluster share files under ..\conf whose path is not in the keep list. The
        /// comparison is exact string equality, so the keep list must use the same "..\conf" prefix
        /// that Directory.GetFiles returns.
        /// </summary>
        private static void deleteCAPShareFiles(List<string> clusterConfFileList)
        {
            lock (fileRWLock)
            {
                String[] fileList = Directory.GetFiles("..\\conf", "clusterConf*.conf");
                foreach (String filePath in fileList)
                {
                    if (!clusterConfFileList.Contains(filePath))
                    {
                        FileAPI.DeleteFile(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Syncs one folder with a profile array. Every file already in the folder starts as a
        /// deletion candidate. Each profile with REPORTPROFILE_ID is written to
        /// &lt;type&gt;_&lt;id&gt;.conf, loaded into the map and struck from the candidates. The
        /// files left over are deleted from disk and map. Example: the folder holds
        /// AlertProfile_3.conf and AlertProfile_4.conf and the array has ids 4 and 5. Then 4 is
        /// overwritten, 5 is created and 3 is deleted. A null array changes nothing.
        /// </summary>
        private void updateFileAndMap( JArray profileList,string dirLocation)
        {
           
            if (profileList != null && profileList.HasValues)
            {
                if (!Directory.Exists(dirLocation))
                {
                    Directory.CreateDirectory(dirLocation);
                }
                // Directory.GetFiles prefixes each name with dirLocation, so these strings match
                // the Path.Combine paths built below.
                ArrayList updatedFileList = new ArrayList(Directory.GetFiles(dirLocation));
                foreach (JObject profileJson in profileList)
                {
                    try
                    {
                        Hashtable profileAsHashtable = JsonAPI.JsonToHashtable(profileJson.ToString());

                        if (profileAsHashtable != null && profileAsHashtable.Contains("REPORTPROFILE_ID"))
                        {
                            // Throws InvalidCastException unless the id was parsed as a boxed
                            // long; the per-profile catch logs it and moves on to the next
                            // profile.
                            string profileFileLocation = Path.Combine(dirLocation, profileMgrTypeStr + "_" + (long)profileAsHashtable["REPORTPROFILE_ID"] + ".conf");
                            if (updatedFileList.Contains(profileFileLocation))
                            {
                                updatedFileList.Remove(profileFileLocation);
                            }
                            // The file is written before the map is updated. Each step catches its
                            // own errors, so a profile can be on disk even when building its map
                            // entry failed.
                            UpdateProfileToFile(profileFileLocation, profileJson.ToString());
                            UpdateProfileToMap(profileJson.ToString());
                        }
                        else
                        {
                            Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: profileMap/Profile Id is null", profileMgrTypeStr);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType.UpdateProfiles : {0}\n{1}", profileMgrType, e);
                    }
                }
                foreach (string filepath in updatedFileList)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", filepath);
                    // The id is the text between the last underscore and the last dot. For
                    // example, ..\AlertProfiles\AlertProfile_12.conf gives 12. A file name without
                    // a numeric id throws outside the per-profile try, which ends the remaining
                    // deletions.
                    int startIndex = filepath.LastIndexOf("_") + 1;
                    int endIndex = filepath.LastIndexOf(".");
                    long profileId = Convert.ToInt64(filepath.Substring(startIndex, endIndex - startIndex));
                    DeleteProfileFromFile(filepath);
                    DeleteProfileFromMap(profileId);
                }
            }
            else if(profileList!= null && !profileList.HasValues && Directory.Exists(dirLocation))
            {
                ArrayList updatedFileList = new ArrayList(Directory.GetFiles(dirLocation));
                foreach (string filepath in updatedFileList)
                {
                    Logger.ReportConfig.InfoFormat("##>>> DELETING Old Profile :: '{0}'", filepath);
                    int startIndex = filepath.LastIndexOf("_") + 1;
                    int endIndex = filepath.LastIndexOf(".");
                    long profileId = Convert.ToInt64(filepath.Substring(startIndex, endIndex - startIndex));
                    DeleteProfileFromFile(filepath);
                    DeleteProfileFromMap(profileId);
                }
            }

        }
        /// <summary>
        /// Requires REPORT_PROFILE_ACTION or clusterConf. With clusterConf, each node's array for
        /// this manager's type is synced into its cluster_&lt;capServerID&gt; subfolder, and
        /// subfolders of nodes not listed are removed. Without it, all cluster subfolders and
        /// cluster share files go. Then, if REPORT_PROFILE_ACTION is present, the top-level array
        /// for this type is synced into the root folder.
        /// </summary>
        private void UpdateProfiles(string profilesAsJsonStr)
        {
            try
            {
                Hashtable profileAsHashtable = JsonAPI.JsonToHashtable(profilesAsJsonStr);

                if (profileAsHashtable.Contains("REPORT_PROFILE_ACTION") || profileAsHashtable.ContainsKey("clusterConf"))
                {
                    clusterConfig = true;
                    JArray profileList = null;

                    if (profileAsHashtable.ContainsKey("clusterConf"))
                    {
                        clusterConfig = true;
                        List<Hashtable> clusterConf = JsonAPI.JsonArrayToHashtableList(profileAsHashtable["clusterConf"].ToString());
                        List<string> directoriesList = new List<string>();
                        foreach (Hashtable hashtable in clusterConf)
                        {
                            // A node that has no array for this manager's type leaves
                            // capDirLocation null. Its folder is then not added to
                            // directoriesList, so deleteCAPFolders removes any folder it had.
                            string capDirLocation = null;
                            if (profileMgrType == ProfileType.AlertProfile && hashtable.Contains("alertProfiles"))
                            {
                                profileList = (JArray)hashtable["alertProfiles"];
                                // For example, capServerID 7 maps to ..\AlertProfiles\cluster_7.
                                capDirLocation = Path.Combine("..\\AlertProfiles", "cluster_" + hashtable["capServerID"]);
                                directoriesList.Add(capDirLocation);
                            }
                            else if (profileMgrType == ProfileType.AuditProfile && hashtable.Contains("auditProfiles"))
                            {
                                profileList = (JArray)hashtable["auditProfiles"];
                                capDirLocation = Path.Combine("..\\AuditProfiles", "cluster_" + hashtable["capServerID"]);
                                directoriesList.Add(capDirLocation);
                            }   
                            if (capDirLocation != null)
                            {
                                updateFileAndMap(profileList,capDirLocation);
                            }

                        }

                        // Both the kept paths and Directory.GetDirectories output start with the
                        // same literal root, so the exact string match in deleteCAPFolders lines
                        // up.
                        if (profileMgrType == ProfileType.AuditProfile)
                        {
                            deleteCAPFolders("..\\AuditProfiles", directoriesList);
                        }else if (profileMgrType == ProfileType.AlertProfile)
                        {
                            deleteCAPFolders("..\\AlertProfiles", directoriesList);
                        }                        
                    }
                    else {
                        clusterConfig = false;
                        // A non-cluster response clears cluster subfolders under both the alert
                        // and audit roots, not just this manager's.
                        deleteClusterProfiles("..\\AlertProfiles");
                        deleteClusterProfiles("..\\AuditProfiles");
                        lock (fileRWLock)
                        {
                            String[] fileList = Directory.GetFiles("..\\conf", "clusterConf*.conf");
                            foreach (String filePath in fileList)
                            {
                                FileAPI.DeleteFile(filePath);
                            }
                        }
                        clusterConfig = false;
                    }
                    // The root sync lists only files directly in the root folder, so cluster
                    // subfolders written above are not treated as stale.
                    if (profileAsHashtable.Contains("REPORT_PROFILE_ACTION"))
                    {
                        string dirLocation=null;
                        if (profileMgrType == ProfileType.AlertProfile && profileAsHashtable.Contains("alertProfiles"))
                        {
                            profileList = (JArray)profileAsHashtable["alertProfiles"];
                            ProfileActionType profileAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), profileAsHashtable["REPORT_PROFILE_ACTION"]);
                            dirLocation = "..\\AlertProfiles";
                            updateFileAndMap(profileList, dirLocation);

                        }
                        else if (profileMgrType == ProfileType.AuditProfile && profileAsHashtable.Contains("auditProfiles"))
                        {
                            profileList = (JArray)profileAsHashtable["auditProfiles"];
                            ProfileActionType profileAction = (ProfileActionType)Enum.ToObject(typeof(ProfileActionType), profileAsHashtable["REPORT_PROFILE_ACTION"]);
                            dirLocation = "..\\AuditProfiles";
                            updateFileAndMap(profileList, dirLocation);
                        }
                    }
                   
                    // Logs only the last array assigned to profileList, which may come from a
                    // cluster node or the top level.
                    Logger.Scheduler.DebugFormat("TEST DEBUG Profile List {0}", JsonAPI.ObjectToJsonString(profileList));
                }
                else
                {
                    // Neither key present: nothing on disk or in the map changes.
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0} :: Profile Action is null", profileMgrTypeStr);
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ReportProfileManager.UpdateProfiles, ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Every subfolder of confLocation that is not in directoriesList is removed. Each of its
        /// profile ids is first dropped from the map (parsed as in updateFileAndMap), then the
        /// whole folder is deleted. mapRWLock is held for the entire pass.
        /// </summary>
        private void deleteCAPFolders(string confLocation,List<string> directoriesList)
        {
            string[] capDirectoriesList = Directory.GetDirectories(confLocation);
            Logger.ReportConfig.InfoFormat(directoriesList.ToString());
            Logger.ReportConfig.InfoFormat(confLocation);
            lock (mapRWLock)
            {
                foreach (var directories in capDirectoriesList)
                {
                    Logger.ReportConfig.InfoFormat(directories);
                    if (!directoriesList.Contains(directories))
                    {
                        // the profiles of a cluster node no longer configured go with its folder
                        foreach (string fileName in Directory.GetFiles(directories))
                        {
                            int startIndex = fileName.LastIndexOf("_") + 1;
                            int endIndex = fileName.LastIndexOf(".");
                            DeleteProfileFromMap(Convert.ToInt64(fileName.Substring(startIndex, endIndex - startIndex)));
                        }
                        FileAPI.DeleteDirectory(directories);
                    }
                }
            }
        }

        /// <summary>
        /// Treats every subfolder of dirLocation as a cluster folder. Each file in it is deleted
        /// from disk and its id from this instance's map, then the folder itself is deleted.
        /// </summary>
        private void deleteClusterProfiles(string dirLocation)
        {
            string[] capDirectories = Directory.GetDirectories(dirLocation);
            foreach (string capDirectory in capDirectories)
            {
                string[] fileList = Directory.GetFiles(capDirectory);
                foreach (string fileName in fileList)
                {
                    int startIndex = fileName.LastIndexOf("_") + 1;
                    int endIndex = fileName.LastIndexOf(".");
                    long profileId = Convert.ToInt64(fileName.Substring(startIndex, endIndex - startIndex));
                    DeleteProfileFromFile(fileName);
                    DeleteProfileFromMap(profileId); 
                    
                }
                FileAPI.DeleteDirectory(capDirectory);
            }
            
        }

        /// <summary>
        /// Static, so it fills shared state used by both managers. File contents are read under
        /// fileRWLock, and parsing happens after the lock is released.
        /// </summary>
        private static bool FetchConfFromFile()
        {
            bool isSuccess = false;

            try
            {
                Logger.ReportConfig.InfoFormat("FETCHING  conf from file '{0}' ", "..\\conf\\all_configured_shares.conf");
                string allServerSharesString;
                string allReportsString;
                lock (fileRWLock)
                {

                    allServerSharesString = FileAPI.GetFileAsString("..\\conf\\all_configured_shares.conf");
                    allReportsString = FileAPI.GetFileAsString("..\\conf\\reports_list.conf");
                    // The presence of any clusterConfshares file marks the agent as clustered.
                    // Each file's id comes from its name, e.g. clusterConfshares_7.conf gives 7.
                    // Dictionary.Add throws if an id is already present, which skips the rest of
                    // the load, including the shares and report lists below.
                    string[] clusterShareList = Directory.GetFiles("..\\conf", "clusterConfshares*");
                    if (clusterShareList.Length > 0)
                    {
                        clusterConfig = true;
                    }
                    foreach (string capServerSharesString in clusterShareList)
                    {
                        Logger.ReportConfig.InfoFormat("FETCHING  share cluster conf from file '{0}' ", capServerSharesString);
                        string serverSharesString = FileAPI.GetFileAsString(capServerSharesString);
                        int startIndex = capServerSharesString.LastIndexOf("_") + 1;
                        int endIndex = capServerSharesString.LastIndexOf(".");
                        long profileId = Convert.ToInt64(capServerSharesString.Substring(startIndex, endIndex - startIndex));
                        ClusterCAPSharesList.Add(profileId, JsonAPI.JsonArrayToHashtableList(serverSharesString));

                    }
                }

                AllServerSharesList = JsonAPI.JsonArrayToHashtableList(allServerSharesString);
                Logger.FolderConfig.InfoFormat("AllServerShare List {0}", JsonAPI.ObjectToJsonString(AllServerSharesList));
                List<Hashtable>  reportList = JsonAPI.JsonArrayToHashtableList(allReportsString);
                foreach (Hashtable hashtableRow in reportList)
                {
                    // Add throws on a duplicate report name. The catch then leaves the remaining
                    // reports unloaded.
                    ReportList.Add((string)hashtableRow["report_name"], (long)hashtableRow["report_id"]);
                }
                
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: FetchConfFromFile {0}", e.ToString());
            }
            return isSuccess;
        }

        /// <summary>
        /// Rebuilds the map from the root folder's files plus the files one level down in each
        /// subfolder. Each file is read under fileRWLock and loaded through UpdateProfileToMap. A
        /// failing file is logged and skipped. The method returns true unless listing the folders
        /// fails, and it never removes map entries whose file is gone.
        /// </summary>
        private bool FetchProfilesFromFile()
        {
            bool isSuccess = false;
            
            try
            {
                string[] fileListInFolder = Directory.GetFiles(profileFolderPath);
                string[] capDirectories = Directory.GetDirectories(profileFolderPath);
                foreach (var caploc in capDirectories)
                {
                    // Grows the array one subfolder at a time, with root files first. For example,
                    // 2 root files plus a subfolder with 3 files gives an array of 5.
                    string[] secondFileList = fileListInFolder;
                    string[] addFileList = Directory.GetFiles(caploc);
                    fileListInFolder = new string[secondFileList.Length + addFileList.Length];
                    Array.Copy(secondFileList, fileListInFolder, secondFileList.Length);
                    Array.Copy(addFileList, 0, fileListInFolder, secondFileList.Length, addFileList.Length);
                }
                    foreach (string filePath in fileListInFolder)
                {
                    
                    try
                    {
                        string profileAsJsonStr;
                        lock (fileRWLock)
                            profileAsJsonStr = FileAPI.GetFileAsString(filePath);

                        UpdateProfileToMap(profileAsJsonStr);
                    }
                    catch (Exception e)
                    {
                        Logger.Event.ErrorFormat("EXCEPTION :: ReportProfileManager.FetchProfilesFromFile, ProfileMgrType : {0} :: while reading file '{1}'\n{2}", profileMgrTypeStr, filePath, e);
                    }
                }
                isSuccess = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }

            return isSuccess;
        }

        /// <summary>
        /// Parses the JSON and reads REPORTPROFILE_ID. If the id is already mapped, the old
        /// profile's DeleteProfile runs before it is removed. A new AlertProfile or AuditProfile is
        /// then stored under its own ID. If constructing the new profile throws, the old entry is
        /// already gone and the id stays absent.
        /// </summary>
        private void UpdateProfileToMap(string profileAsJsonStr)
        {
            Hashtable profileAsHashtable;
            long profileId;

            try
            {
                lock (mapRWLock)
                {
                    profileAsHashtable = JsonAPI.JsonToHashtable(profileAsJsonStr);
                    profileId = (long)profileAsHashtable["REPORTPROFILE_ID"];
                    if (profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)profileMap[profileId]).DeleteProfile();
                        profileMap.Remove(profileId);
                        Logger.ReportConfig.InfoFormat("removed profile {0} ", profileId);
                    }
                    if (profileMgrType == ProfileType.AlertProfile)
                    {
                        AlertProfile profile = new AlertProfile(profileAsJsonStr);
                        profileMap[profile.ID] = profile;
                        Logger.Event.InfoFormat("UPDATED alert profile '{0}' in Map", profile.ID);
                    }
                    else if (profileMgrType == ProfileType.AuditProfile)
                    {
                        AuditProfile profile = new AuditProfile(profileAsJsonStr);
                        profileMap[profile.ID] = profile;
                        Logger.Event.InfoFormat("UPDATED audit profile '{0}' in Map", profile.ID);
                    }
                }
                // Runs after every successful load, so the first profile added to an empty map
                // triggers the one-time driver initialization in the IsInitialized setter.
                IsInitialized = true;
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Returns the result of FileAPI.CreateOrOverwriteFile, or false when an exception is
        /// logged.
        /// </summary>
        private bool UpdateProfileToFile(string filePath, string profileAsJsonStr)
        {
            bool status = false;

            try
            {
                Logger.ReportConfig.InfoFormat("UPDATING profile conf to file '{0}', ProfileMgrType : {1}", filePath, profileMgrTypeStr);
                lock (fileRWLock)
                    status = FileAPI.CreateOrOverwriteFile(filePath, profileAsJsonStr);
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }

            return status;
        }

        /// <summary>
        /// An unknown id is ignored. DeleteProfile runs before the entry is removed. IsInitialized
        /// is not reassigned here, so emptying the map leaves the flag as it was.
        /// </summary>
        private void DeleteProfileFromMap(long profileId)
        {
            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile '{0}' from Map, ProfileMgrType : {1}", profileId, profileMgrTypeStr);
                lock (mapRWLock)
                    if (profileMap.ContainsKey(profileId))
                    {
                        ((ReportProfile)profileMap[profileId]).DeleteProfile();
                        profileMap.Remove(profileId);
                    }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }
        }

        /// <summary>
        /// Returns the result of FileAPI.DeleteFile, or false when an exception is logged; the map
        /// is not touched.
        /// </summary>
        private bool DeleteProfileFromFile(string filePath)
        {
            bool status = false;

            try
            {
                Logger.ReportConfig.InfoFormat("DELETING profile conf file '{0}', ProfileMgrType : {1}", filePath, profileMgrTypeStr);
                lock (fileRWLock)
                    status = FileAPI.DeleteFile(filePath);
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ProfileMgrType : {0}\n{1}", profileMgrTypeStr, e);
            }

            return status;
        }

    }

}
