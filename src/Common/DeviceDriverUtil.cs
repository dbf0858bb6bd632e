/*
 * Keeps a process-wide map from drive names such as "C:" to the device paths reported for them,
 * and converts paths in both directions with it. InitializeDeviceInfo and the error path of
 * getDosDeviceName ask FsMonitor.ListDevices about drives, GetDevicePathFromNative stores each
 * reported pair, and the lookup methods read the map under syncObj. getLocalPath rebuilds the map
 * once when no entry matches, so callers can ask before any explicit initialization, though
 * entries exist only after pairs have been stored.
 */
using System;
using System.Collections.Generic;
using Agent.Native;
using Agent.Log;
using System.IO;
using System.Text.RegularExpressions;

namespace Agent.Common
{
    public class DeviceDriverUtil
    {
        // <DeviceName,DosDeviceName>
        private static Dictionary<string, string> DeviceNameToDosDeviceName = new Dictionary<string, string>();
        /// <summary>
        /// Drive root names in the form DriveInfo gives them, for example "C:\", added once each by
        /// InitializeDeviceInfo and never removed.
        /// </summary>
        public static List<string> Drives = new List<string>();

        /// <summary>
        /// volatile so that the unlocked first check in Instance sees a fully constructed object.
        /// </summary>
        private static volatile DeviceDriverUtil DeviceDriverUtilInstance;
        /// <summary>
        /// Guards both the lazy creation of the instance and every access to the map.
        /// </summary>
        private static object syncObj = new Object();

        public static DeviceDriverUtil Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from creating two
                // instances.
                if (DeviceDriverUtilInstance == null)
                {
                    lock (syncObj)
                    {
                        if (DeviceDriverUtilInstance == null)
                        {
                            DeviceDriverUtilInstance = new DeviceDriverUtil();
                        }
                    }
                }

                return DeviceDriverUtilInstance;
            }
        }

        private DeviceDriverUtil()
        {
        }

        // Update the dictionary
        private static void updateDosDeviceName(string driveName, string dosDeviceName)
        {
            lock (syncObj)
            {
                Logger.Driver.InfoFormat("updating dos device path : driveLetter : {0} , dosDevicePath : {1}", driveName, dosDeviceName);
                // The indexer overwrites, so a drive reported twice keeps only its latest device
                // path.
                DeviceNameToDosDeviceName[driveName] = dosDeviceName;
            }
        }

        public static string getDosDeviceName(String localPath)
        {
            string dosPath = null;

            try
            {
                Logger.Default.InfoFormat("getDosDeviceName of {0}", localPath);
                // Upper-casing makes the two-character key taken in the catch block, "C:" for
                // "c:\data", match keys stored in upper case.
                localPath = localPath.ToUpper();
                // A missed lookup becomes an exception so it takes the same recovery path as any
                // other failure.
                dosPath = GetDriveDevicePathFromLocalPath(localPath) ?? throw new KeyNotFoundException(localPath);
            }
            catch (Exception e)
            {
                Logger.Default.InfoFormat("Exception in getDosDeviceName {0}", e);
                //just to make sure so as not to let this happen while adding path to monitor.
                FsMonitor.ListDevices(FsMonitor.GetDOSDevicePathCallBack, localPath.Substring(0,2));
                // The ListDevices call just above asks about this drive alone; the map is then
                // read directly, and the result stays null if nothing was stored for it.
                if(DeviceNameToDosDeviceName.ContainsKey(localPath.Substring(0, 2)))
                    dosPath = DeviceNameToDosDeviceName[localPath.Substring(0, 2)];
            }
            return dosPath;
        }

        public static String getLocalPath(String dosDevicePath)
        {
            String finalPath = dosDevicePath;
            bool matched = false;

            try
            {
                lock (syncObj)
                {
                    foreach (KeyValuePair<string, string> kvp in DeviceNameToDosDeviceName)
                    {
                        // Appending a backslash lets a stored value that ends in one also match
                        // the bare device path: for a stored value "X\" and input "X", the text
                        // "X\" starts with "X\".
                        if ((dosDevicePath + "\\").StartsWith(kvp.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            // The escaped, case-insensitive replace swaps the device path in the
                            // result for the drive name; finalPath is reused, so several matching
                            // entries apply in turn.
                            finalPath = Regex.Replace(finalPath, Regex.Escape(kvp.Value), kvp.Key, RegexOptions.IgnoreCase);
                            matched = true;
                        }
                    }
                }

                // A miss may mean the drive was added after the map was filled, so the map is
                // rebuilt once and the same scan repeated; a second miss returns the input
                // unchanged.
                if (matched == false)
                {
                    InitializeDeviceInfo();
                    lock (syncObj)
                    {
                        foreach (KeyValuePair<string, string> kvp in DeviceNameToDosDeviceName)
                        {
                            if ((dosDevicePath + "\\").StartsWith(kvp.Value, StringComparison.OrdinalIgnoreCase))
                            {
                                finalPath = Regex.Replace(finalPath, Regex.Escape(kvp.Value), kvp.Key, RegexOptions.IgnoreCase);
                                matched = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.FolderConfig.InfoFormat("Exception in getting process name {0} ", e);
                // On any failure the caller gets the device path back untranslated instead of an
                // exception.
                return dosDevicePath;
            }
            return finalPath;
        }

        public static int GetDevicePathFromNative(string driveLetter, string devicePath)
        {
            string driveLetterKey = driveLetter;
            // "C:\" becomes "C:", so keys match the two-character prefix used by getDosDeviceName.
            if (driveLetter.EndsWith("\\"))
            {
                driveLetterKey = driveLetter.Substring(0,driveLetter.LastIndexOf("\\"));
            }
            updateDosDeviceName(driveLetterKey, devicePath);
            
            // Always 0; the result carries no status.
            return 0;
        }

        public static string GetDriveDevicePathFromLocalPath(string folderPath)
        {
            string device = null;
            string matchedKey = null;
            lock (syncObj)
            {
                foreach (KeyValuePair<string, string> kvp in DeviceNameToDosDeviceName)
                {
                    // Case-insensitive prefix test where the longest matching key wins: with keys
                    // "C:" and "C:\MNT", the path "C:\MNT\A" maps to the device stored for
                    // "C:\MNT". Returns null when no key matches.
                    if (folderPath.ToUpper().StartsWith(kvp.Key.ToUpper()))
                    {
                        if (matchedKey != null)
                        {
                            if (matchedKey.Length < kvp.Key.Length)
                            {
                                matchedKey = kvp.Key;
                                device = kvp.Value;
                            }
                        }
                        else
                        {
                            matchedKey = kvp.Key;
                            device = kvp.Value;
                        }
                    }
                }
            }

            Logger.FolderConfig.InfoFormat("DeviceDriverUtil:GetDriveDevicePathFromLocalPath {0} --> {1} ", folderPath, device);
            return device;
        }

        public static string GetFolderDevicePathFromLocalPath(string folderPath)
        {
            string finalPath = null;
            string device = null;
            string matchedKey = null;
            lock (syncObj)
            {
                foreach (KeyValuePair<string, string> kvp in DeviceNameToDosDeviceName)
                {
                    if (folderPath.ToUpper().StartsWith(kvp.Key.ToUpper()))
                    {
                        if (device != null)
                        {
                            if (matchedKey.Length < kvp.Key.Length)
                            {
                                matchedKey = kvp.Key;
                                device = kvp.Value;
                            }
                        }
                        else
                        {
                            matchedKey = kvp.Key;
                            device = kvp.Value;
                        }
                    }
                }
            }
            // With no matching key the result is null, not the input; otherwise the drive part is
            // replaced, so "C:\data" with key "C:" becomes the stored device path followed by
            // "\data".
            if (matchedKey != null)
            {
                finalPath = System.Text.RegularExpressions.Regex.Replace(folderPath, Regex.Escape(matchedKey), device, RegexOptions.IgnoreCase);
            }
            Logger.FolderConfig.InfoFormat("DeviceDriverUtil:GetFolderDevicePathFromLocalPath {0} --> {1} ", folderPath, finalPath);
            return finalPath;
        }

        public static void InitializeDeviceInfo()
        {
            //Get the list of Sub directories and their DOS device path from native code.
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            char[] charsToTrim = { '\\' };
            Logger.Default.InfoFormat("Initializing device info...");

            foreach (DriveInfo driveInfo in allDrives)
            {
                // The list stays free of duplicates across repeated calls, since getLocalPath can
                // run this method again.
                if (!Drives.Contains(driveInfo.Name))
                    Drives.Add(driveInfo.Name);
                driveInfo.Name.TrimEnd(charsToTrim);
                // Passes the root name in its "C:\" form; GetDevicePathFromNative strips that
                // backslash when it stores a pair.
                FsMonitor.ListDevices(FsMonitor.GetDOSDevicePathCallBack, driveInfo.Name);
            }
        }
    }
}
