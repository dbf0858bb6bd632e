/*
 * Represents one monitored folder or file, built from a Hashtable of settings and tied to a driver
 * device path that is resolved from its local path. Event handling uses that device path in two
 * ways: UpdateFileName rewrites event paths in device form into local and share forms, and
 * isFileBelongsToThisFolder tests whether a device path falls under this object. CheckForSubShares
 * follows subShares ids through a shared id-to-object map to find the most deeply nested object
 * that holds a path. Profile ids are recorded against each object so callers can tell whether any
 * profile still uses it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Runtime.Remoting;

using Agent.ProcessMonitor;
using Agent.Log;
using Agent.Common;

namespace Agent.Reports
{
    public class MonitorObject
    {
        protected long id;
        protected bool isShare;
        protected string objectType;
        protected string sharePath;
        protected string localPath;
        protected string dosDevicePath;

        protected string shareName;
        protected string serverName;
        protected long serverID;
        protected long capServerID;
        /// <summary>
        /// A set, so adding the same profile id twice keeps one entry and a single removal clears
        /// it.
        /// </summary>
        protected HashSet<long> referencedProfiles = new HashSet<long>();
        /// <summary>
        /// Holds ids of nested objects; CheckForSubShares resolves them through the folderMap it is
        /// given, so ids missing from that map are ignored.
        /// </summary>
        public HashSet<long> subShares = new HashSet<long>();


        private MonitorObject()
        {
        }

        /// <summary>
        /// Initializes a new instance of the MonitorObject class.
        /// <param name="objectInfo">
        /// Hashtable containing the object's details like local path, 
        /// share ID etc
        /// </param> 
        /// </summary>
        protected MonitorObject(Hashtable objectInfo)
        {
            // LOCAL_PATH is the only required key; without it the constructor throws
            // ArgumentException before reading anything else.
            if (objectInfo.ContainsKey("LOCAL_PATH"))
            {
                localPath = (string)objectInfo["LOCAL_PATH"];
            }
            else
            {
                throw new ArgumentException();
            }

            // Unboxed straight to long, so SHARE_ID must be present and stored as a boxed long, or
            // the cast throws.
            id = (long)objectInfo["SHARE_ID"];

            if (objectInfo.ContainsKey("IS_SHARE"))
            {
                isShare = (bool)objectInfo["IS_SHARE"];
            }
            localPath = (string)objectInfo["LOCAL_PATH"];

            if (objectInfo.ContainsKey("LOCATION"))
            {
                sharePath = (string)objectInfo["LOCATION"];
            }

            if (objectInfo.ContainsKey("OBJECT_TYPE"))
            {
                objectType = (string)objectInfo["OBJECT_TYPE"];
            }

            // capServerID takes precedence; when it is present, SERVER_ID is not read and serverID
            // stays 0, and the data store is asked only when neither key exists.
            if (objectInfo.ContainsKey("capServerID"))
            {
                capServerID = (long)objectInfo["capServerID"];
            }

            else if (objectInfo.ContainsKey("SERVER_ID"))
            {
                serverID = (long)objectInfo["SERVER_ID"];
            }
            else
            {
                serverID = FapDataStore.getServerId();
            }

            if (objectInfo.ContainsKey("SHARE_NAME"))
            {
                shareName = (string)objectInfo["SHARE_NAME"];
            }
            if (objectInfo.ContainsKey("SERVER_NAME"))
            {
                serverName = (string)objectInfo["SERVER_NAME"];
            }
            // Runs after localPath is set because the device path is derived from it; a failed
            // lookup leaves dosDevicePath null.
            updateDOSDevicePath();
            Logger.FolderConfig.InfoFormat("CREATED folder object :: LocalPath : {0} ", localPath);
        }
 
        public void updateDOSDevicePath()
        {
            // Any exception is logged and turned into a null dosDevicePath, which
            // isFileBelongsToThisFolder treats as a reason to try again.
            try{
                dosDevicePath = DeviceDriverUtil.GetFolderDevicePathFromLocalPath(localPath);
            }catch(System.Exception e){
                Logger.FolderConfig.InfoFormat("Exception : {0}  ",e);
                dosDevicePath = null;
            }
            Logger.FolderConfig.InfoFormat("CREATED folder object :: LocalPath : {0} :: DosDevicePath : {1}",localPath, dosDevicePath);

        }

        public long ObjectId
        {
            get
            {
                return id;
            }
        }

        public string ObjectType
        {
            get
            {
                return objectType;
            }
        }

        public bool IsShare
        {
            get
            {
                return isShare;
            }
        }

        public String ShareName
        {
            get
            {
                return shareName;
            }
        }
        public String ServerName
        {
            get
            {
                return serverName;
            }
        }
        public long CapServerID
        {
            get
            {
                return capServerID;
            }
        }
        public long ServerID
        {
            get
            {
                return serverID;
            }
        }

        /// <summary>
        /// Only names starting with a backslash (device form) are rewritten. Each one has its
        /// device prefix replaced by the local path, and that result then has its local path
        /// replaced by the share path. The patterns are escaped and case-insensitive, and every
        /// match is replaced, not just a leading one. For example, with device path
        /// \Device\HarddiskVolume2\Data, local path D:\Data and share path \\srv\Data,
        /// \Device\HarddiskVolume2\Data\a.txt becomes D:\Data\a.txt and \\srv\Data\a.txt. The
        /// method returns false in every path.
        /// </summary>
        public virtual bool UpdateFileName(Event evt)
        {
            bool anomaly = false;

            try
            {
                string newfilename = null;
                string oldfilename = null;

                newfilename = (string)evt.eventMap["NewFileName"];
                oldfilename = (string)evt.eventMap["OldFileName"];
                // An empty or missing new name falls back to the old name, so both are rewritten
                // the same way.
                if (newfilename == null || newfilename.Equals(""))
                {
                    newfilename = oldfilename;
                }
                if (oldfilename != null && oldfilename.StartsWith("\\"))
                {
                    String tmporiginalpath = Regex.Replace(oldfilename, Regex.Escape(dosDevicePath), localPath, RegexOptions.IgnoreCase);
                    evt.eventMap["OldFileName"] = tmporiginalpath;

                    evt.eventMap["OldSharePath"] =
                        Regex.Replace(tmporiginalpath, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);

                    // Set from the old path first so NewSharePath still has a value when the new
                    // name is not in device form; the block below overwrites it otherwise.
                    evt.eventMap["NewSharePath"] =
                       Regex.Replace(tmporiginalpath, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);

                }
                if (newfilename != null && newfilename.StartsWith("\\"))
                {
                    String tmpnewpath = Regex.Replace(newfilename, Regex.Escape(dosDevicePath), localPath, RegexOptions.IgnoreCase);
                    evt.eventMap["NewFileName"] = tmpnewpath;

                    evt.eventMap["NewSharePath"] =
                        Regex.Replace(tmpnewpath, Regex.Escape(localPath), sharePath, RegexOptions.IgnoreCase);
                }
            }
            catch (System.Exception ex)
            {
                Logger.FolderConfig.ErrorFormat("EXCEPTION :: Folder.UpdateFileName :: {0}", ex);
            }
            return anomaly;
        }

        /// <summary>
        /// Tags the event with this object's id and always returns false.
        /// </summary>
        public bool UpdateShareID(Event evt)
        {
            bool anomaly = false;
            //If tracked file falls within this folder make event point to this folder
            evt.eventMap["FolderID"] = id;

            return anomaly;
        }

        /// <summary>
        /// Returns null when localPath is null; otherwise returns whatever the driver utility
        /// reports for the volume.
        /// </summary>
        public string GetVolumePath()
        {
            String driveLetter = null;
            if (localPath != null)
            {
                driveLetter = DeviceDriverUtil.GetDriveDevicePathFromLocalPath(localPath);
            }
            else
            {
                Logger.FolderConfig.ErrorFormat("MonitorObject:GetVolumePath localPath is null");
            }
            Logger.FolderConfig.InfoFormat("MonitorObject:GetVolumePath {0} {1}",localPath,driveLetter);
            return driveLetter;
        }
        public string GetLocalPath()
        {
            return localPath.ToUpper();
        }
        public string GetDosDevicePath()
        {
            return dosDevicePath;
        }
        public void AddProfileReference(long profileId)
        {
            referencedProfiles.Add(profileId);
        }
        public void RemoveProfileReference(long profileId)
        {
            referencedProfiles.Remove(profileId);
        }
        /// <summary>
        /// True while at least one profile id is recorded.
        /// </summary>
        public bool IsFolderReferenced()
        {
            if (referencedProfiles.Count == 0)
            {
                return false;
            }
            return true;
        }

        public void PrintFolderReferenced()
        {
            Logger.FolderConfig.InfoFormat("     Folder : {0} :: References", localPath);
            foreach (long profileId in referencedProfiles)
            {
                Logger.FolderConfig.InfoFormat("       Profile ID :: {0}", profileId);
            }
        }
        /// <summary>
        /// Resolves the device path lazily if construction could not, and returns false while it
        /// stays unresolved. A path matches when it equals the device path or continues with a
        /// backslash after it. So with \Device\HarddiskVolume2\Data, a path ending in Data\x
        /// matches but one ending in DataOld\x does not. The third test covers device paths that
        /// already end in a backslash, such as a volume root.
        /// </summary>
        public virtual bool isFileBelongsToThisFolder(String path)
        {
            if (dosDevicePath == null)
            {
                updateDOSDevicePath();
                if (dosDevicePath == null)
                {
                    return false;
                }
            }

            //add \\ and compare path
            if (path.StartsWith(dosDevicePath + "\\", StringComparison.OrdinalIgnoreCase) ||
                    path.Equals(dosDevicePath, StringComparison.OrdinalIgnoreCase) ||
                    (dosDevicePath.EndsWith("\\") && path.StartsWith(dosDevicePath, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the id of the deepest nested object holding filename, or newfilename when
        /// isnewfile is set, or this object's id if no sub-share matches. The loop variable hides
        /// the id field; ObjectId still reads the field. When several sub-shares match, the first
        /// one in set order wins.
        /// </summary>
        public long CheckForSubShares(String filename, String newfilename, bool isnewfile, Dictionary<long, MonitorObject> folderMap)
        {
            foreach (long id in subShares)
            {
                //Checking for sub folder
                if (folderMap.ContainsKey(id))
                {
                    if (folderMap[id].isFileBelongsToThisFolder(filename) ||
                    (isnewfile && folderMap[id].isFileBelongsToThisFolder(newfilename)))
                    {
                        return folderMap[id].CheckForSubShares(filename, newfilename, isnewfile, folderMap);
                    }
                }
            }
            return ObjectId;
        }


    }

    /// <summary>
    /// A single file: it matches only its own device path, compared case-insensitively, and never a
    /// path beneath it.
    /// </summary>
    public class File : MonitorObject
    {
        public File(Hashtable fileInfo) : base(fileInfo)
        {
        }

        public override bool isFileBelongsToThisFolder(String path)
        {
            return (path.Equals(dosDevicePath,StringComparison.OrdinalIgnoreCase));
        }
    }
}
