using System;
using System.Collections;
using System.Collections.Generic;
using Agent.Common;
using Agent.Common.Helpers;
using Agent.Constants;
using Agent.Log;
using Agent.ProcessMonitor;
using Agent.Reports.ServerReport;

namespace Agent.Reports
{
    // One audit or alert profile as the FAP server sends it: which events, in which folders, it reports
    public class ReportProfile
    {
        protected long id;
        protected string name;
        protected bool isEnabled;
        protected long serverID;
        protected long reportID;
        protected ProfileType profileType = ProfileType.AuditProfile;
        private DirectoryEnumerator.MonitorType monitorType = DirectoryEnumerator.MonitorType.Both;

        protected bool allActions;
        protected bool allFileTypes;
        protected bool allUsers;
        protected List<long> actionList = new List<long>();
        protected CaselessList fileTypeList = new CaselessList();
        protected CaselessList userList = new CaselessList();
        protected List<long> folderList = new List<long>();
        protected Hashtable profileData;

        protected ReportProfile()
        {
        }

        public ReportProfile(String jsonString)
        {
            profileData = JsonAPI.JsonToHashtable(jsonString);
            id = (long)profileData[FapText.ProfileID];
            name = (string)profileData[FapText.ProfileName];
            isEnabled = !profileData.ContainsKey(FapText.IsEnabled) || (bool)profileData[FapText.IsEnabled];
            serverID = profileData.ContainsKey(FapText.ServerID) ? (long)profileData[FapText.ServerID] : FapDataStore.getServerId();
            if (profileData.ContainsKey(FapText.ReportID))
            {
                reportID = (long)profileData[FapText.ReportID];
            }
            if (profileData.ContainsKey(FapText.Monitor))
            {
                monitorType = (DirectoryEnumerator.MonitorType)Convert.ToInt32(profileData[FapText.Monitor]);
            }

            allActions = IsAll(JsonKey.IS_ALL_ACTIONS);
            if (!allActions)
            {
                foreach (Object action in JsonAPI.JsonToArrayList(profileData[FapText.ActionList].ToString()))
                {
                    actionList.Add(Convert.ToInt64(action));
                }
            }
            allFileTypes = IsAll(JsonKey.IS_ALL_FILETYPES);
            if (!allFileTypes)
            {
                fileTypeList = JsonAPI.JsonArrayToCaselessList(profileData[FapText.FileTypeList].ToString());
            }
            allUsers = IsAll(JsonKey.IS_ALL_USERS);
            if (!allUsers)
            {
                userList = JsonAPI.JsonArrayToCaselessList(profileData[FapText.UserList].ToString());
            }
            AttachFolders();
            Logger.ReportConfig.InfoFormat("CREATED profile '{0}' ({1}) with {2} folders", name, id, folderList.Count);
        }

        private bool IsAll(String key)
        {
            return profileData.ContainsKey(key) && (bool)profileData[key];
        }

        private void AttachFolders()
        {
            List<Hashtable> folders;
            if (IsAll(JsonKey.IS_ALL_SHARES))
            {
                folders = ReportProfileManager.AllServerSharesList;
                if (IsAll(JsonKey.IS_CLUSTER_CAP_PROFILE))
                {
                    long capServerID = (long)profileData[JsonKey.capServerID];
                    folders = ReportProfileManager.ClusterCAPSharesList.ContainsKey(capServerID)
                        ? ReportProfileManager.ClusterCAPSharesList[capServerID] : new List<Hashtable>();
                }
            }
            else
            {
                folders = JsonAPI.JsonArrayToHashtableList(profileData[FapText.FolderList].ToString());
            }
            foreach (Hashtable folderInfo in folders)
            {
                MonitorObject folder = FolderManager.AttachFolderToProfile(folderInfo, id);
                if (folder != null && !folderList.Contains(folder.ObjectId))
                {
                    folderList.Add(folder.ObjectId);
                }
            }
        }

        public long ID
        {
            get { return id; }
        }

        public long getServerID()
        {
            return serverID;
        }

        public void DeleteProfile()
        {
            foreach (long folderId in folderList)
            {
                FolderManager.RemoveFolderFromProfile(folderId, id);
            }
            folderList.Clear();
        }

        // the folder of this profile that the event's file is in, the deepest sub share first
        protected MonitorObject GetFolder(Event evt)
        {
            string oldFileName = (string)evt.eventMap[EventVariable.OldFileName];
            string newFileName = (string)evt.eventMap[EventVariable.CurrentFileName];
            bool isNewFile = !String.IsNullOrEmpty(newFileName) && !newFileName.Equals(oldFileName, StringComparison.OrdinalIgnoreCase);
            Dictionary<long, MonitorObject> folderMap = FolderManager.folderMap;

            foreach (long folderId in folderList)
            {
                MonitorObject folder = FolderManager.getFolderByID(folderId);
                if (folder != null && ((oldFileName != null && folder.isFileBelongsToThisFolder(oldFileName))
                    || (isNewFile && folder.isFileBelongsToThisFolder(newFileName))))
                {
                    return FolderManager.getFolderByID(folder.CheckForSubShares(oldFileName, newFileName, isNewFile, folderMap));
                }
            }
            return null;
        }

        public virtual bool Validate(Event evt)
        {
            if (!isEnabled)
            {
                return false;
            }
            if (!allActions && !actionList.Contains(Convert.ToInt64(evt.eventMap[EventVariable.ActionID])))
            {
                return false;
            }
            if (!allFileTypes && !fileTypeList.Contains(evt.FileTypeExtension()))
            {
                return false;
            }
            if (!allUsers && !userList.Contains(evt.UserSID()))
            {
                return false;
            }
            if (monitorType != DirectoryEnumerator.MonitorType.Both && evt.eventMap.ContainsKey(EventVariable.IsDirectory)
                && Convert.ToBoolean(evt.eventMap[EventVariable.IsDirectory]) != (monitorType == DirectoryEnumerator.MonitorType.FoldersOnly))
            {
                return false;
            }
            MonitorObject folder = GetFolder(evt);
            if (folder == null)
            {
                return false;
            }
            folder.UpdateFileName(evt);
            folder.UpdateShareID(evt);
            return true;
        }

        public void SetProfileData(Event evt)
        {
            evt.eventMap[EventVariable.ProfileID] = id;
            evt.eventMap[EventVariable.ProfileType] = (long)profileType;
            evt.eventMap[EventVariable.ReportID] = reportID;
        }
    }
}
