/*
 * Keeps the registry of monitored folders and files in folderMap, keyed by share id, along with
 * driveList, the volumes currently handed to the native monitor. Profiles attach and release
 * entries through AttachFolderToProfile and RemoveFolderFromProfile, and an entry leaves the map
 * once no profile references it. GetVolumesToAttach and GetVolumesToDetach compare the map with
 * driveList, update driveList, and return the difference for callers to pass to FsMonitor.
 * initializeAttachForCluster chains the two and then refreshes DOS device paths. Most methods that
 * read or change the map or the list lock syncRWFolderMap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Agent.Log;
using Agent.Common;
using Agent.Common.Helpers;

namespace Agent.Reports
{
	public class FolderManager
	{
		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		public static MonitorObject getFolderByID(long id)
		{
			MonitorObject result = null;
			if (FolderManager.folderMap.ContainsKey(id))
			{
				result = FolderManager.folderMap[id];
			}
			return result;
		}
		/// <summary>
		/// Acts only on a change of value. Setting false detaches every volume in driveList, and
		/// setting true attaches the same list again; driveList itself is left unchanged.
		/// </summary>
		public static bool isServerEnabled
		{
			get
			{
				return FolderManager._isServerEnabled;
			}
			set
			{
				if (value != FolderManager._isServerEnabled)
				{
					if (!value)
					{
						FolderManager._isServerEnabled = false;
                        Native.FsMonitor.detachVolumes(FolderManager.driveList);
					}
					else
					{
						if (value)
						{
							FolderManager._isServerEnabled = true;
                            Native.FsMonitor.attachVolumes(FolderManager.driveList);
						}
					}
				}
			}
		}
		/// <summary>
		/// folderInfo needs SHARE_ID as a boxed long and LOCAL_PATH and OBJECT_TYPE as strings.
		/// OBJECT_TYPE equal to FILE in any case gives a File, and any other value gives a Folder.
		/// A cast or lookup failure is logged and null is returned.
		/// </summary>
		public static MonitorObject AttachFolderToProfile(Hashtable folderInfo, long profileId)
		{
			MonitorObject monitorObject = null;
			try
			{
				long key = (long)folderInfo["SHARE_ID"];
				string folderPath = (string)folderInfo["LOCAL_PATH"];
				string objectType = (string)folderInfo["OBJECT_TYPE"];
                bool isFolder = true;
                if(objectType.Equals("FILE", StringComparison.OrdinalIgnoreCase))
                {
                    isFolder = false;
                }

				Logger.FolderConfig.InfoFormat("ATTACHING folder '{0}' to profile {1}", folderInfo["LOCATION"], profileId);
				lock (FolderManager.syncRWFolderMap)
				{
					// An existing entry with the same local path, ignoring case, is reused. An
					// entry with a different path is replaced by a new object built from
					// folderInfo, and the old object's profile references are dropped with it.
					if (FolderManager.folderMap.ContainsKey(key))
					{
						string localPath = FolderManager.folderMap[key].GetLocalPath();
						if (string.Equals(localPath, folderPath, StringComparison.OrdinalIgnoreCase))
						{
							monitorObject = FolderManager.folderMap[key];
						}
						else
						{
							FolderManager.folderMap.Remove(key);
	                        if (isFolder)
	                        {
	                            monitorObject = new Folder(folderInfo);
	                        }
	                        else
	                        {
	                            monitorObject = new File(folderInfo);
	                        }
							FolderManager.folderMap.Add(key, monitorObject);
						}
					}
					else
					{
	                    if (isFolder)
	                    {
	                        monitorObject = new Folder(folderInfo);
	                    }
	                    else
	                    {
	                        monitorObject = new File(folderInfo);
	                    }
						// Links nesting in both directions. With new C:\DATA and existing
						// C:\DATA\HR, HR's id joins the new object's subShares; with new
						// C:\DATA\HR and existing C:\DATA, the new id joins C:\DATA's subShares.
						// The appended backslash keeps C:\DATA2 from matching C:\DATA. Only
						// folderPath is upper-cased and Contains is case-sensitive, so a match
						// needs GetLocalPath to return upper-case text.
						foreach (KeyValuePair<long, MonitorObject> keyValuePair in FolderManager.folderMap)
						{
							if (keyValuePair.Value.GetLocalPath().Contains(folderPath.ToUpper() + "\\"))
							{
								monitorObject.subShares.Add(keyValuePair.Key);
								Logger.FolderConfig.InfoFormat("subshare {0}:{1} added to {2}:{3}", new object[]
								{
									keyValuePair.Key,
									keyValuePair.Value.GetLocalPath(),
									monitorObject.ObjectId,
									monitorObject.GetLocalPath()
								});
							}
							else if (folderPath.ToUpper().Contains(keyValuePair.Value.GetLocalPath() + "\\"))
							{
								keyValuePair.Value.subShares.Add(monitorObject.ObjectId);
								Logger.FolderConfig.InfoFormat("subshare {0}:{1} added to {2}:{3}", new object[]
								{
									monitorObject.ObjectId,
									monitorObject.GetLocalPath(),
									keyValuePair.Key,
									keyValuePair.Value.GetLocalPath()
								});
							}
						}
						FolderManager.folderMap.Add(key, monitorObject);
					}
				}
			}
			catch (ArgumentException ex)
			{
				Logger.FolderConfig.ErrorFormat("local path not found for folder object {0}", ex);
			}
			catch (Exception ex2)
			{
				Logger.FolderConfig.ErrorFormat("error in attaching profile to map {0}", ex2);
			}
			finally
			{
				// Runs even when a later step threw, so an object that was built but not added to
				// the map still gets the profile reference and is returned.
				if (monitorObject != null)
				{
					monitorObject.AddProfileReference(profileId);
				}
			}
			return monitorObject;
		}
		/// <summary>
		/// An unknown id only logs a null path. No volume is detached here; a later
		/// GetVolumesToDetach drops drives that no remaining entry needs.
		/// </summary>
		public static void RemoveFolderFromProfile(long folderId, long profileId)
		{
			MonitorObject monitorObject;
			lock (FolderManager.syncRWFolderMap)
			{
				FolderManager.folderMap.TryGetValue(folderId, out monitorObject);
				Logger.FolderConfig.InfoFormat("REMOVING folder '{0}' from profile {1}", monitorObject?.GetDosDevicePath(), profileId);
				
                if (monitorObject != null)
				{
					monitorObject.RemoveProfileReference(profileId);
					if (!monitorObject.IsFolderReferenced())
					{
                        FolderManager.folderMap.Remove(folderId);
					}
				}
			}
		}
		/// <summary>
		/// Returns only volumes that are not already in driveList and whose entry's local path
		/// exists as a directory, adding each to driveList at once. Each volume therefore appears
		/// once, and a second call returns nothing for it, so callers must attach whatever is
		/// returned.
		/// </summary>
		public static List<string> GetVolumesToAttach()
		{
			CaselessList caselessList = new CaselessList();
			lock (FolderManager.syncRWFolderMap)
			{
				foreach (KeyValuePair<long, MonitorObject> keyValuePair in FolderManager.folderMap)
				{
					if (!FolderManager.driveList.Contains(keyValuePair.Value.GetVolumePath()))
					{
						Logger.FolderConfig.InfoFormat(" # Volumes to be attached :", new object[0]);
						if (System.IO.Directory.Exists(keyValuePair.Value.GetLocalPath()))
						{
							caselessList.Add(keyValuePair.Value.GetVolumePath());
							FolderManager.driveList.Add(keyValuePair.Value.GetVolumePath());
							Logger.FolderConfig.InfoFormat(" >> Volume : {0}", keyValuePair.Value.GetVolumePath());
						}
					}
				}
			}
			return caselessList;
		}
        /// <summary>
        /// Collects the volumes of entries whose local directory exists, then removes from
        /// driveList and returns every drive not among them. For example, driveList {C:, D:} with
        /// existing folders only on C: returns [D:] and leaves {C:}.
        /// </summary>
        public static List<String> GetVolumesToDetach()
        {
            var caselessList = new CaselessList();

            var detachList = new CaselessList();

            lock (syncRWFolderMap)
            {

                foreach (var kvp in folderMap)
                {
                    if (!caselessList.Contains(kvp.Value.GetVolumePath()) && (System.IO.Directory.Exists(kvp.Value.GetLocalPath())))
                    {
                        caselessList.Add(kvp.Value.GetVolumePath());
                    }
                }

                foreach (var drive in driveList)
                {
                    if (!caselessList.Contains(drive))
                        detachList.Add(drive);
                }


                foreach (var drive in detachList)
                {
                    Logger.FolderConfig.InfoFormat("# Volumes to be detached : >> Volume : {0}", drive);
                    driveList.Remove(drive);
                }
            }
            return detachList;
        }

		/// <summary>
		/// Returns the distinct DOS device paths of all entries; List.Contains uses the default
		/// case-sensitive string equality.
		/// </summary>
		public static List<string> GetFolderList()
		{
			List<string> list = new List<string>();
			lock (FolderManager.syncRWFolderMap)
			{
				foreach (KeyValuePair<long, MonitorObject> keyValuePair in FolderManager.folderMap)
				{
					Logger.FolderConfig.InfoFormat(" # Configured share folders :", new object[0]);
					if (!list.Contains(keyValuePair.Value.GetDosDevicePath()))
					{
						list.Add(keyValuePair.Value.GetDosDevicePath());
						Logger.FolderConfig.InfoFormat(" >> Folder : {0}", keyValuePair.Value.GetDosDevicePath());
					}
				}
			}
			return list;
		}

        /// <summary>
        /// Detaches before attaching, then refreshes DOS device paths for entries whose directory
        /// exists. The native calls run outside the lock and the refresh runs inside it.
        /// </summary>
        public static void initializeAttachForCluster() 
        {
            Logger.Driver.Info("cluster attached attach/detach");
            var clusterList = FolderManager.GetVolumesToDetach(); //#Getting the Volumes to detach
            Native.FsMonitor.detachVolumes(clusterList);
            var volumesToAttach = FolderManager.GetVolumesToAttach() ;
            Native.FsMonitor.attachVolumes(volumesToAttach);
            lock (FolderManager.syncRWFolderMap)
            {
                foreach (KeyValuePair<long, MonitorObject> keyValuePair in FolderManager.folderMap)
                {
                    if (System.IO.Directory.Exists(keyValuePair.Value.GetLocalPath()))
                    {
                        keyValuePair.Value.updateDOSDevicePath();
                    }
                }
            }
        }

        /// <summary>
        /// Guards folderMap and driveList in the locking methods above.
        /// </summary>
        private static volatile object syncRWFolderMap = new object();

        public static volatile Dictionary<long, MonitorObject> folderMap = new Dictionary<long, MonitorObject>();

        /// <summary>
        /// Volumes taken as attached to the native monitor; in this class only the two GetVolumes
        /// methods change it.
        /// </summary>
        private static CaselessList driveList = new CaselessList();

        /// <summary>
        /// Starts as true, so the setter first acts when it is given false.
        /// </summary>
        private static bool _isServerEnabled = true;
    }
}
