/*
 * Scans monitored shares folder by folder and file by file and reports entries that match
 * configured rules. The rules cover hidden items, files with listed media extensions, items
 * created, accessed or modified more than a set number of days ago, and files larger than a byte
 * threshold. The constructor reads those thresholds and the list of share IDs to scan.
 * GenerateReport hands each share to the inherited directoryEnumerator with a map carrying its
 * folderID. The two CheckCondition overrides carry running totals of size, files and directories
 * in outputMap, and when the share root is handled they also send a share summary built by
 * GetShareInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Agent.Common;
using Agent.Log;
using Agent.Reports.Exclude;
using Newtonsoft.Json;

namespace Agent.Reports.ServerReport
{
   
    class FileInfoReports : ReportGenerator {
        
        /// <summary>
        /// Age thresholds are in days and the size threshold is in bytes, all read from
        /// file_info_conf. A value of 0, including after a failed parse, turns a rule off, because
        /// CheckConditions only tests values above 0.
        /// </summary>
        long createdBefore = 0;
        long accessedBefore = 0;
        long modifiedBefore = 0;
        long largerThan = 0;
        /// <summary>
        /// Cutoff instants in seconds since the Unix epoch, computed once in the constructor as now
        /// minus the day count; items with an earlier timestamp count as old. They stay fixed for
        /// the life of the object.
        /// </summary>
        double accessedBeforeInFileTime;
        double createdBeforeInFileTime;
        double modifiedBeforeInFileTime;
        /// <summary>
        /// Extension list from file_type; only its values are compared with file extensions, and
        /// its keys are not used.
        /// </summary>
        Hashtable mediaFilesList = new Hashtable();
        /// <summary>
        /// IDs of the shares GenerateReport scans, in insertion order.
        /// </summary>
        List<long> ShareList = new List<long>();
        public FileInfoReports(Hashtable reportConf)
            : base(reportConf)
        {
            try
            {
                ShareList.Clear();
                // file_info_conf must be present; a missing key throws, and the catch below leaves
                // every threshold at 0 and ShareList empty, so GenerateReport scans nothing.
                Hashtable fileinfoConf = JsonAPI.JsonToHashtable(reportConf["file_info_conf"].ToString());
                foreach (DictionaryEntry pair in fileinfoConf)
                {
                    if (pair.Key.ToString().Equals("created_before"))
                    {
                        Hashtable createdBeforeMap = JsonAPI.JsonToHashtable(pair.Value.ToString());
                        // Each rule's value is a JSON object whose threshold field holds the
                        // number; TryParse sets the field to 0 when the text is not a whole
                        // number.
                        long.TryParse(createdBeforeMap["threshold"].ToString(),out createdBefore);
                        Logger.ServerReports.InfoFormat("Created Before"+ createdBefore);
                    }
                    else if (pair.Key.ToString().Equals("accessed_before"))
                    {
                        Hashtable accessedBeforeMap = JsonAPI.JsonToHashtable(pair.Value.ToString());
                        long.TryParse(accessedBeforeMap["threshold"].ToString(), out accessedBefore);
                        Logger.ServerReports.InfoFormat("Accessed Before"+ accessedBefore);
                    }
                    else if (pair.Key.ToString().Equals("modified_before"))
                    {
                        Hashtable modifiedBeforeMap = JsonAPI.JsonToHashtable(pair.Value.ToString());
                        long.TryParse(modifiedBeforeMap["threshold"].ToString(), out modifiedBefore);
                        Logger.ServerReports.InfoFormat("Modified Before"+modifiedBefore);
                    }
                    else if (pair.Key.ToString().Equals("larger_than"))
                    {
                        Hashtable largerThanMap = JsonAPI.JsonToHashtable(pair.Value.ToString());
                        long.TryParse(largerThanMap["threshold"].ToString(), out largerThan);
                        Logger.ServerReports.InfoFormat("Larger Than" + largerThan);
                    }


                }
                if (reportConf.ContainsKey("file_type"))
                {
                    mediaFilesList = JsonAPI.JsonToHashtable(reportConf["file_type"].ToString());
                    Logger.ServerReports.InfoFormat("MediaFiles :" + mediaFilesList.ToString());
                }
                // Days are turned into seconds, e.g. accessed_before 30 gives a cutoff of now
                // minus 2,592,000 seconds.
                accessedBeforeInFileTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - (accessedBefore * 24 * 60 * 60);
                createdBeforeInFileTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - (createdBefore * 24 * 60 * 60);
                modifiedBeforeInFileTime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds - (modifiedBefore * 24 * 60 * 60);
                //if no folderlist is given, then get all folders

                if (reportConf.ContainsKey("FolderList"))
                {
                    List<Hashtable> folderList = JsonConvert.DeserializeObject<List<Hashtable>>(reportConf["FolderList"].ToString());
                    foreach (Hashtable folder in folderList)
                    {
                        // Each entry's SHARE_ID is unboxed as long, which matches how Json.NET
                        // reads whole JSON numbers into a Hashtable.
                        ShareList.Add((long)folder["SHARE_ID"]);
                    }
                }
                else
                {
                    // Without FolderList, every folder known to FolderManager.folderMap is
                    // scanned.
                    foreach (var item in FolderManager.folderMap)
                    {
                        Logger.Driver.Debug("Count "+item.Value.GetLocalPath());
                        ShareList.Add(item.Key);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ServerReports.ErrorFormat("FileInfoReports exception {0}",e);
            }

        }

        /// <summary>
        /// Each share is scanned on its own, so a failure in one (such as its ID being absent from
        /// ExcludeConf.FolderMap) is logged and the rest still run; the result is always true.
        /// </summary>
        public override bool GenerateReport()
        {
            foreach (long folderID in ShareList)
            {
                try
                {
                    GetFileInformation(folderID);
                }
                catch (Exception ex)
                {
                    Logger.ServerReports.ErrorFormat("Error in generating fileinforeport for folder {0}",ex);
                }
                
            }
            return true;
           
        }
        bool GetFileInformation(long folderID)
        {
            Dictionary<long, MonitorObject> folderMap = ExcludeConf.FolderMap;
            // Local paths come from ExcludeConf.FolderMap, not from the map used to build
            // ShareList, and the indexer throws when folderID is absent there.
            DirectoryInfo d = new DirectoryInfo(folderMap[folderID].GetLocalPath());
                Hashtable parentFolderMetaDataMap = new Hashtable();
                // CheckCondition reads folderID from this map to pick the server ID and the
                // SHARE_ID for each row.
                parentFolderMetaDataMap["folderID"] = folderID;
            
            directoryEnumerator.LoopThroughFiles(d, parentFolderMetaDataMap);
           
                return true;

        }
        /// <summary>
        /// Handles one directory in four steps. It restores the running counters from outputMap,
        /// then reports the directory if it is hidden or matches an age rule. When dir is the path
        /// stored under 'parent', it also sends the share summary. Finally it counts the directory
        /// and writes the counters back.
        /// </summary>
        public override void CheckCondition(DirectoryInfo dir, Hashtable parentFolderMetaDataMap, Hashtable outputMap)
        {
            try
            {
                Dictionary<long, MonitorObject> folderMap = ExcludeConf.FolderMap;
                long totalSize = 0;
                long dirCount = 0;
                long fileCount = 0;
                long folderID = 0;
                long serverid = 0;
                if (outputMap.ContainsKey("totalSize"))
                {
                    totalSize = (long)outputMap["totalSize"];
                }
                if (outputMap.ContainsKey("dirCount"))
                {
                    dirCount = (long)outputMap["dirCount"];
                }
                if (outputMap.ContainsKey("fileCount"))
                {
                    fileCount = (long)outputMap["fileCount"];
                }
                if (parentFolderMetaDataMap.ContainsKey("folderID"))
                {
                    folderID = (long)parentFolderMetaDataMap["folderID"];
                    // Rows go to CapServerID when it is set and otherwise to ServerID, e.g.
                    // CapServerID 0 and ServerID 12 gives 12.
                    serverid = folderMap[folderID].CapServerID != 0 ? folderMap[folderID].CapServerID : folderMap[folderID].ServerID;

                }
                
                Hashtable fileProperties = new Hashtable();

                GetProperties(dir, true, ref fileProperties, parentFolderMetaDataMap);
                fileProperties.Add("SHARE_ID", folderID);
                bool addAndDontValidate = false;
                // Hidden directories are always reported under Hidden Files and skip the age
                // rules; directories never carry FileSize, so the larger_than rule cannot match
                // them.
                if ((dir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    fileProperties.Add("IsHidden", true);
                    if (ReportProfileManager.ReportList.ContainsKey("Hidden Files"))
                    {
                        fileProperties.Add("ReportID", ReportProfileManager.ReportList["Hidden Files"]);
                    }
                    addAndDontValidate = true;
                }
                else
                {
                    fileProperties.Add("IsHidden", false);
                    addAndDontValidate = CheckConditions(fileProperties);

                }
                
                if (addAndDontValidate)
                {
                    AddReportData(fileProperties, serverid);
                }
                // A missing 'parent' entry throws here; the catch logs it, and outputMap is left
                // unchanged for this directory.
                if (parentFolderMetaDataMap["parent"].ToString().Equals(dir.FullName))
                {
                    // The summary uses the totals gathered so far, before this directory is
                    // counted.
                    Hashtable shareProperties = FileInfoReports.GetShareInfo(folderID, dir.FullName, totalSize, fileCount, dirCount);

                    AddReportData(shareProperties, serverid);
                }
                // Counters are written back only when every step above succeeded; an exception
                // leaves the previous totals in outputMap.
                dirCount++;
                outputMap["totalSize"] = totalSize;
                outputMap["fileCount"] = fileCount;
                outputMap["dirCount"] = dirCount;
            }
            catch (Exception ex)
            {
                Logger.ServerReports.ErrorFormat("fielinforeport check condition " + ex.ToString());
            }
        }
        /// <summary>
        /// adds fileproperties to file report
        /// </summary>
        /// <param name="fileFolder"></param>
        /// <param name="isDirectory"></param>
        /// <param name="fileProperties"></param>
        private void GetProperties(FileSystemInfo fileFolder, bool isDirectory, ref Hashtable fileProperties,Hashtable parentMap ) {
            fileProperties.Add("FileFolderName", fileFolder.Name);
            if (!isDirectory)
            {
                FileInfo file = (FileInfo) fileFolder;
                fileProperties.Add("FileSize", file.Length);
                
            }
            fileProperties.Add("LocalPath", fileFolder.FullName);
            // Timestamps are stored as whole seconds since the Unix epoch, the same scale as the
            // cutoffs in CheckConditions.
            fileProperties.Add("CreationTime", (long) fileFolder.CreationTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            fileProperties.Add("LastAccessTime", (long) fileFolder.LastAccessTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            fileProperties.Add("LastWriteTime", (long) fileFolder.LastWriteTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            FileSystemSecurity ntfsPerm = null;
            try {
                if (!isDirectory) {
                    // Only the owner section of the ACL is read. The extension is recorded only
                    // for files, and the media match in CheckCondition relies on it.
                    ntfsPerm = ((FileInfo) fileFolder).GetAccessControl(AccessControlSections.Owner);
                    fileProperties.Add("FileTypeExtension", fileFolder.Extension);
                }
                else
                    ntfsPerm = ((DirectoryInfo) fileFolder).GetAccessControl(AccessControlSections.Owner);
                fileProperties.Add("OwnerSID", ntfsPerm.GetOwner(typeof (SecurityIdentifier)).Value);
                // OwnerSID is added first, so when the SID cannot be mapped to an account name the
                // catch still stores the SID string as OwnerName.
                fileProperties.Add("OwnerName", ntfsPerm.GetOwner(typeof (NTAccount)).Value);
            }
            catch (IdentityNotMappedException) {
                Logger.ServerReports.ErrorFormat("Could not retrieve owner for directory : {0}",fileFolder.FullName);
                fileProperties.Add("OwnerName", ntfsPerm.GetOwner(typeof (SecurityIdentifier)).Value);
            }
            
        }
        /// <summary>
        /// Handles one file. It adds one to the file count and its length to the size total. It
        /// then reports the file if its extension is in the media list or it is hidden, and
        /// otherwise only if an age or size rule matches.
        /// </summary>
        public override void CheckCondition(FileInfo file, Hashtable parentFolderMetaDataMap, Hashtable outputMap)
        {
            try {
                Dictionary<long, MonitorObject> folderMap = ExcludeConf.FolderMap;
                long totalSize = 0;
                long dirCount = 0;
                long fileCount = 0;
                long folderID = 0;
                long serverid = 0;
                if (outputMap.ContainsKey("totalSize"))
                {
                    totalSize = (long)outputMap["totalSize"];
                }
                if (outputMap.ContainsKey("dirCount"))
                {
                    dirCount = (long)outputMap["dirCount"];
                }
                if (outputMap.ContainsKey("fileCount"))
                {
                    fileCount = (long)outputMap["fileCount"];
                }
                if (parentFolderMetaDataMap.ContainsKey("folderID"))
                {
                    folderID = (long)parentFolderMetaDataMap["folderID"];
                    serverid = folderMap[folderID].CapServerID != 0 ? folderMap[folderID].CapServerID : folderMap[folderID].ServerID;

                }
                // The file is counted and its length summed whether or not it is reported, so the
                // share totals cover every file handled.
                fileCount++;
                Hashtable fileProperties = new Hashtable();
                GetProperties(file, false, ref fileProperties, parentFolderMetaDataMap);
                fileProperties.Add("SHARE_ID",folderID);
                bool addAndDontValidate = false;
                totalSize+=file.Length;
                foreach (DictionaryEntry value in mediaFilesList)
                {
                    // The extension is compared without its leading dot and ignoring case, e.g.
                    // '.MP4' becomes 'MP4' and matches a list value 'mp4'; a file with no
                    // extension compares as an empty string.
                    if (fileProperties["FileTypeExtension"].ToString().TrimStart(new[] {'.'}).Equals((String) value.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        if (ReportProfileManager.ReportList.ContainsKey("Media Files"))
                        {
                            fileProperties["ReportID"] = ReportProfileManager.ReportList["Media Files"];
                        }
                        addAndDontValidate = true;
                        fileProperties["MediaFile"] = true;
                        
                    }
                }
                // Hidden is checked after the media match and overwrites its ReportID, so a hidden
                // media file is filed under Hidden Files while keeping MediaFile true.
                if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    fileProperties.Add("IsHidden", true);
                    if (ReportProfileManager.ReportList.ContainsKey("Hidden Files"))
                    {
                        fileProperties["ReportID"] = ReportProfileManager.ReportList["Hidden Files"];
                    }
                    addAndDontValidate = true;
                }
                else
                {
                    fileProperties.Add("IsHidden", false);
                }

                // CheckConditions runs only when no ReportID has been set above, which its Add
                // calls require.
                if (!addAndDontValidate)
                {
                    addAndDontValidate = CheckConditions(fileProperties);

                }
                if (addAndDontValidate)
                {
                    AddReportData(fileProperties, serverid);
                }
                

                // dirCount is passed through unchanged, so the directory counts kept by
                // CheckCondition(DirectoryInfo) carry on.
                outputMap["totalSize"] = totalSize;
                outputMap["fileCount"] = fileCount;
                outputMap["dirCount"] = dirCount;
            }
            catch (Exception ex)
            {
                Logger.ServerReports.ErrorFormat("fielinforeport check condition "+ex.ToString());
            }

        }

        /// <summary>
        /// Builds the summary row for a share: ID, path and object type, optional size and counts,
        /// the root folder's timestamps, and its share and NTFS permission data from
        /// FolderPermissionsReport.Out.
        /// </summary>
        public static Hashtable GetShareInfo(long folderID, string folder, long totalSize, long fileCount, long dirCount) {
            Hashtable shareReportData = new Hashtable();
            if (ReportProfileManager.ReportList.ContainsKey("NTFS Permissions"))
            {
                shareReportData.Add("ReportID",ReportProfileManager.ReportList["NTFS Permissions"]);
            }
            shareReportData.Add("ObjectId", folderID);
            shareReportData.Add("ObjectName", folder);
            MonitorObject m = FolderManager.getFolderByID(folderID);
            if (m != null)
            {
                shareReportData.Add("ObjectType", FolderManager.getFolderByID(folderID).ObjectType);
            }
            else
            {
                // An unknown folderID still produces a row, with '-' as its type.
                shareReportData.Add("ObjectType", "-");
                Logger.ServerReports.ErrorFormat("folderID - {0} not found in foldermap. Critical", folderID);
            }
            // A totalSize of -1 leaves out Size, FileCount and DirectoryCount; any other value,
            // including 0, adds all three.
            if(totalSize!=-1)
            {
                shareReportData.Add("Size", totalSize);
                shareReportData.Add("FileCount", fileCount);
                shareReportData.Add("DirectoryCount", dirCount);
            }
            DirectoryInfo dir=new DirectoryInfo(folder);
            shareReportData.Add("CreationTime", (long)dir.CreationTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            shareReportData.Add("LastAccessTime", (long)dir.LastAccessTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            shareReportData.Add("LastWriteTime", (long)dir.LastWriteTimeUtc.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            shareReportData.Add("SharePermissions", FolderPermissionsReport.Out.GetSharePermissions(folderID, folder));
            Hashtable _ntfsPerms = FolderPermissionsReport.Out.GetNtfsPermission(folderID, folder);
            // OwnerName and Inheritance are lifted out of the NTFS permission table, and the whole
            // table is also kept under SecurityPermissions.
            shareReportData.Add("OwnerName",_ntfsPerms["OwnerName"]);
            shareReportData.Add("Inheritance", _ntfsPerms["Inheritance"]);
            shareReportData.Add("SecurityPermissions", _ntfsPerms);

            return shareReportData;
        }
        /// <summary>
        /// Applies the rules in a fixed order (created, accessed, modified, then size), and the
        /// first match sets ReportID and returns true. Example: created_before 90 gives a cutoff of
        /// now minus 7,776,000 seconds, so a file created 100 days ago is filed under Older Files
        /// and its access time is never checked. The map must not yet hold ReportID, since
        /// Hashtable.Add throws on a duplicate key.
        /// </summary>
        private bool CheckConditions(Hashtable fileProperties)
        {
            bool addAndDontValidate = false;
           if(createdBefore > 0 && (long)fileProperties["CreationTime"]<(long)createdBeforeInFileTime)
           {
               if (ReportProfileManager.ReportList.ContainsKey("Older Files"))
               {
                   fileProperties.Add("ReportID", ReportProfileManager.ReportList["Older Files"]);
               }
               addAndDontValidate = true;
           }
           else if(accessedBefore > 0 && (long)fileProperties["LastAccessTime"]<(long)accessedBeforeInFileTime)
           {
               if (ReportProfileManager.ReportList.ContainsKey("Unused Files"))
               {
                   fileProperties.Add("ReportID", ReportProfileManager.ReportList["Unused Files"]);
               }
               addAndDontValidate = true;
           }
           else if(modifiedBefore > 0 && (long)fileProperties["LastWriteTime"]<(long)modifiedBeforeInFileTime)
           {
               if (ReportProfileManager.ReportList.ContainsKey("Unmodified Files"))
               {
                   fileProperties.Add("ReportID", ReportProfileManager.ReportList["Unmodified Files"]);
               }
               addAndDontValidate = true;
           }
           else if(largerThan > 0 && fileProperties.ContainsKey("FileSize") && (long)fileProperties["FileSize"]>largerThan)
           {
               if (ReportProfileManager.ReportList.ContainsKey("Large Files"))
               {
                   fileProperties.Add("ReportID", ReportProfileManager.ReportList["Large Files"]);
               }
               addAndDontValidate = true;
           }
            return addAndDontValidate;

        }

        
        
    }
}
