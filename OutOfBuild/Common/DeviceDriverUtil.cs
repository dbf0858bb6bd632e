/*
 * Keeps one process-wide cache that maps drive keys such as "C:" to Windows device paths, and uses
 * it to translate paths in both directions. GetDevicePathFromNative writes entries. When a lookup
 * misses, the code asks FsMonitor.ListDevices to enumerate devices, either for one drive or,
 * through InitializeDeviceInfo, for every drive, and then searches the cache again. Every member
 * is static and shares syncObj with the lazy singleton. Forward lookups pick the longest matching
 * key, so a more specific key beats a bare drive letter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Agent.Log;
using Agent.Native;
using System.IO;

namespace Agent.Common
{
    public class DeviceDriverUtil
    {
        /// <summary>
        /// Volatile so that a thread skipping the lock in Instance sees a fully constructed object
        /// once the reference is non-null.
        /// </summary>
        private volatile static DeviceDriverUtil DeviceDriverUtilInstance;
        private static Object syncObj = new Object();        
        /// <summary>
        /// Keys are drive strings with any one trailing backslash removed by
        /// GetDevicePathFromNative. Values are the device paths those drives resolve to.
        /// </summary>
        private static Dictionary<string, string> DeviceNameToDosDeviceName = new Dictionary<string, string>();        
        /// <summary>
        /// Drive root names from DriveInfo, such as "C:\". InitializeDeviceInfo adds each one only
        /// once.
        /// </summary>
        public static List<String> Drives = new List<string>();
        public static DeviceDriverUtil Instance
        {
            get
            {
                // Double-checked locking: this outer test avoids taking the lock after creation.
                if (DeviceDriverUtilInstance == null)
                    lock (syncObj)
                    {
                        // The second test stops two threads that both saw null from each creating
                        // an instance.
                        if (DeviceDriverUtilInstance == null)
                            DeviceDriverUtilInstance = new DeviceDriverUtil();
                    }
                return DeviceDriverUtilInstance;
            }
        }
        /// <summary>
        /// Private, so Instance is the only way to get an object. The object carries no state
        /// because every field is static.
        /// </summary>
        private DeviceDriverUtil()
        {
        }

        /// <summary>
        /// Replaces any existing mapping for the same drive key, so the newest report for a drive
        /// wins.
        /// </summary>
        private static void updateDosDeviceName(string driveName, string dosDeviceName)
        {
            lock (syncObj)
            {
                Logger.Driver.InfoFormat("updating dos device path : driveLetter : {0} , dosDevicePath : {1}", driveName, dosDeviceName);
                DeviceNameToDosDeviceName[driveName] = dosDeviceName;
            }
        }

        /// <summary>
        /// Returns the device path of the drive holding localPath, not a translated full path. If
        /// nothing matches, it refreshes that one drive and retries, and returns null if it still
        /// finds nothing.
        /// </summary>
        public static string getDosDeviceName(string localPath)
        {
            string dosDevicePath = null;
            try
            {
                Logger.Default.InfoFormat("getDosDeviceName of {0}",localPath);
                // Upper-casing makes the two-character fallback key upper case, e.g. "c:\data"
                // gives "C:".
                localPath = localPath.ToUpper();
                // A null result is turned into an exception so that misses and real errors both go
                // through the refresh-and-retry path in the catch.
                dosDevicePath = GetDriveDevicePathFromLocalPath(localPath) ?? throw new KeyNotFoundException(localPath);
            }
            catch (Exception ex)
            {
                Logger.Default.InfoFormat("Exception in getDosDeviceName {0}", ex);
                // Enumerates devices for the first two characters only, e.g. "C:". A path shorter
                // than two characters makes Substring throw from inside this catch, and that
                // exception reaches the caller.
                FsMonitor.ListDevices(FsMonitor.GetDOSDevicePathCallBack,
                    localPath.Substring(0, 2));
                if (DeviceNameToDosDeviceName.ContainsKey(localPath.Substring(0, 2)))
                    dosDevicePath = DeviceNameToDosDeviceName[localPath.Substring(0, 2)];
            }
            return dosDevicePath;
        }

        /// <summary>
        /// Turns a device path back into a drive-based path, e.g. "\Device\HarddiskVolume2\Data"
        /// with entry "C:" -&gt; "\Device\HarddiskVolume2" gives "C:\Data". If no cached entry
        /// matches, the whole cache is rebuilt once and the scan is repeated. If nothing matches
        /// after that, the input is returned unchanged.
        /// </summary>
        public static string getLocalPath(string dosDevicePath)
        {
            string filePath = dosDevicePath;
            bool foundinList = false;
            try
            {
                lock (syncObj)
                {
                    foreach (KeyValuePair<string, string> ListItem in DeviceNameToDosDeviceName)
                    {
                        
                        // The appended backslash lets a path equal to a device root still match a
                        // stored value that ends in a backslash.
                        if ((dosDevicePath + @"\").StartsWith(ListItem.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // Regex.Escape is needed because the backslashes in device paths are
                            // regex metacharacters. Replace swaps every case-insensitive
                            // occurrence, not only the leading one, and each matching entry is
                            // applied in turn to the result so far.
                            filePath = Regex.Replace(filePath,
                                                   Regex.Escape(ListItem.Value),
                                                   ListItem.Key, RegexOptions.IgnoreCase);
                            foundinList = true;
                        }
                    }

                }
                //get latest list if not found in cached List
                if (!foundinList)
                {
                    // Called outside the lock because it reaches updateDosDeviceName through
                    // enumeration, which takes syncObj itself.
                    InitializeDeviceInfo();
                    lock (syncObj)
                    {
                        foreach (KeyValuePair<string, string> ListItem in DeviceNameToDosDeviceName)
                        {
                            if ((dosDevicePath + @"\").StartsWith(ListItem.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                filePath = Regex.Replace(filePath,
                                                       Regex.Escape(ListItem.Value),
                                                       ListItem.Key, RegexOptions.IgnoreCase);
                                foundinList = true;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.FolderConfig.InfoFormat("Exception in getting process name {0} ", ex);
                // Any failure returns the caller's input unchanged rather than a partial
                // translation.
                return dosDevicePath;
            }

            return filePath; 
        }
        /// <summary>
        /// Strips one trailing backslash from the drive ("C:\" becomes "C:") so keys line up with
        /// the two-character keys used elsewhere. It then stores the mapping and always returns 0.
        /// </summary>
        public static int GetDevicePathFromNative(string driveLetter, string devicePath)
        {

            string driveLetterKey = driveLetter;
            if (driveLetter.EndsWith(@"\"))
            {
                driveLetterKey = driveLetter.Substring(0, driveLetter.LastIndexOf(@"\"));
            }
            
            updateDosDeviceName(driveLetterKey,devicePath);
            return 0;
        }

        /// <summary>
        /// Longest-prefix match, case-insensitive. With keys "C:" and "C:\MOUNT", the path
        /// "C:\MOUNT\X" matches both, and the longer key's device path is returned. Returns null
        /// when no key is a prefix.
        /// </summary>
        public static string GetDriveDevicePathFromLocalPath(string folderPath)
        {
            string devicePath = null;
            string maxKey = null;
            lock (syncObj)
            {
                foreach (KeyValuePair<string, string> driveDevicePathPairs in DeviceNameToDosDeviceName)
                {
                    if (folderPath.ToUpper().StartsWith(driveDevicePathPairs.Key.ToUpper()))
                    {
                        if (maxKey != null)
                        {
                            if (maxKey.Length < driveDevicePathPairs.Key.Length)
                            {
                                maxKey = driveDevicePathPairs.Key;
                                devicePath = driveDevicePathPairs.Value;
                            }
                        }
                        else
                        {
                            maxKey = driveDevicePathPairs.Key;
                            devicePath = driveDevicePathPairs.Value;
                        }
                    }
                }
            }
            Logger.FolderConfig.InfoFormat("DeviceDriverUtil:GetDriveDevicePathFromLocalPath {0} --> {1} ", folderPath, devicePath);
            return devicePath; // return default devicepath NULL    
        }
        /// <summary>
        /// Same longest-prefix choice as GetDriveDevicePathFromLocalPath. Here the chosen key
        /// inside folderPath is replaced by its device path, e.g. "C:\Data" gives
        /// "\Device\HarddiskVolume2\Data". Returns null when no key matches.
        /// </summary>
        public static string GetFolderDevicePathFromLocalPath(string folderPath)
        {
            string devicePath = null;
            string driveLetter = null;
            string maxKey = null;
            lock (syncObj)
            {
                foreach (KeyValuePair<string, string> drivePathPair in DeviceNameToDosDeviceName)
                {
                    if (folderPath.ToUpper().StartsWith(drivePathPair.Key.ToUpper()))
                    {
                        if (driveLetter != null)
                        {
                            if (maxKey.Length < drivePathPair.Key.Length)
                            {
                                maxKey = drivePathPair.Key;
                                driveLetter = drivePathPair.Value;
                            }
                        }
                        else
                        {
                            maxKey = drivePathPair.Key;
                            driveLetter = drivePathPair.Value;
                        }
                    }
                }
            }
            if (maxKey != null)
            {
                // Runs only when a key matched, so driveLetter holds that key's device path here.
                devicePath = Regex.Replace(folderPath, Regex.Escape(maxKey), driveLetter,
                    RegexOptions.IgnoreCase);
            }
            Logger.FolderConfig.InfoFormat("DeviceDriverUtil:GetFolderDevicePathFromLocalPath {0} --> {1} ", folderPath, devicePath);
            return devicePath;
        }
        /// <summary>
        /// Records every drive DriveInfo reports and requests device enumeration for each one. This
        /// refreshes the cache for all drives, not only the one being looked up.
        /// </summary>
        public static void InitializeDeviceInfo()
        {
            DriveInfo[] allDrives=DriveInfo.GetDrives() ;
            char[] charArr = { '\\' };
            Logger.Default.InfoFormat("Initializing device info...");
            foreach (DriveInfo drive in allDrives)
            {
                if (!Drives.Contains(drive.Name))
                    Drives.Add(drive.Name);
                drive.Name.TrimEnd(charArr);
                // Passes the full root name, e.g. "C:\". getDosDeviceName instead passes the
                // two-character "C:" form.
                FsMonitor.ListDevices(FsMonitor.GetDOSDevicePathCallBack,
                    drive.Name);
            }
        }

    }
}
