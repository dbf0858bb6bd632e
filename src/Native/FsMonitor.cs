/*
 * Connects the agent to the native file-system monitor client, and to Setupapi for installing its
 * driver. StartNativeEventListener runs startClient on its own thread and hands it
 * GetEventCallback. The native side then calls GetCallbackMethod with a thread id to get the
 * managed callback that receives that thread's events as JSON strings. GetCallbackMethod creates
 * one EventListener per thread id, records it in EventListeners and its delegate in CallbackList,
 * and for thread id 9 also attaches the volumes that FolderManager reports as not yet attached.
 * attachVolumes and detachVolumes pass volume names to the native client one at a time, and the
 * two install methods run sections of fsmonitor.inf through InstallHinfSectionW.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Agent.Common;
using Agent.Log;
using Agent.ProcessMonitor;
using Agent.Reports;

namespace Agent.Native
{
    
    
    internal static class FsMonitor
    {
        /// <summary>
        /// Callback the native client uses to pass a drive letter and a device path as UTF-16
        /// string pointers; the int it returns goes back to native code.
        /// </summary>
        public delegate int DOSDevicePathCallBack([MarshalAs(UnmanagedType.LPWStr), In]
 string driveLetter, [MarshalAs(UnmanagedType.LPWStr), In]
 string devicePath);

        public delegate int EventCallBack([MarshalAs(UnmanagedType.LPWStr), In]
 string eventJSONString);

        /// <summary>
        /// Native code calls this with a thread id and gets back the EventCallBack to use for that
        /// thread's events.
        /// </summary>
        public delegate FsMonitor.EventCallBack GetEventCallBack(uint threadID);

        /// <summary>
        /// Keyed by native thread id; GetCallbackMethod adds one entry the first time it sees each
        /// id.
        /// </summary>
        public static Dictionary<ulong, EventListener> EventListeners = new Dictionary<ulong, EventListener>();
        public static List<EventCallBack> CallbackList = new List<EventCallBack>();

        private const string FSMonitorClientDll = "FSMonitorClient.dll";
        private const string FSMonitorINF = "fsmonitor.inf";
        private const string SetupApiDll = "Setupapi.dll";

        /// <summary>
        /// These delegates are held in static fields so that the function pointers passed to native
        /// code stay referenced for as long as the class is loaded.
        /// </summary>
        public static FsMonitor.GetEventCallBack GetEventCallback = new FsMonitor.GetEventCallBack(GetCallbackMethod);
        
        /// <summary>
        /// attachVolume is given this DeviceDriverUtil method as the device-path callback for every
        /// volume.
        /// </summary>
        public static FsMonitor.DOSDevicePathCallBack GetDOSDevicePathCallBack = new FsMonitor.DOSDevicePathCallBack(Agent.Common.DeviceDriverUtil.GetDevicePathFromNative);

        [DllImport(FSMonitorClientDll, EntryPoint = "startClient")]
        private static extern int startClient([MarshalAs(UnmanagedType.FunctionPtr)] FsMonitor.GetEventCallBack GetEventCallback);

        [DllImport(FSMonitorClientDll, EntryPoint = "attachVolume")]
        private static extern uint attachVolume([MarshalAs(UnmanagedType.LPWStr)] string volumeName, [MarshalAs(UnmanagedType.FunctionPtr)] FsMonitor.DOSDevicePathCallBack DevicePathCallback);

        [DllImport(FSMonitorClientDll, EntryPoint = "detachVolume")]
        private static extern uint detachVolume([MarshalAs(UnmanagedType.LPWStr)] string volumeName);

        [DllImport(FSMonitorClientDll, EntryPoint = "ListDevices")]
        public static extern void ListDevices([MarshalAs(UnmanagedType.FunctionPtr)] FsMonitor.DOSDevicePathCallBack DevicePathCallback, [MarshalAs(UnmanagedType.LPWStr)] string volumeName);

        [DllImport(FSMonitorClientDll, EntryPoint = "shutdownClientThreads")]
        public static extern void shutdownClientThreads();

        [DllImport(SetupApiDll, EntryPoint = "InstallHinfSectionW", CallingConvention = CallingConvention.StdCall)]
        public static extern void InstallHinfSectionW(
          [In] IntPtr hwnd,
          [In] IntPtr ModuleHandle,
          [MarshalAs(UnmanagedType.LPWStr), In] string CmdLineBuffer,
          int nCmdShow);

        /// <summary>
        /// For a known thread id this returns the delegate made on its first request, so repeated
        /// requests from one native thread reuse the same EventListener.
        /// </summary>
        public static EventCallBack GetCallbackMethod(uint threadID)
        {
            EventCallBack eventCallBack = null;
            Console.WriteLine("Inside GetCallbackMethod()");
            
            if (EventListeners.ContainsKey(threadID))
            {
                // the delegate made for this thread at first, which CallbackList keeps from the collector
                eventCallBack = CallbackList.Find(callback => callback.Target == EventListeners[threadID]);
            }
            else
            {
                // First request from this thread id: the new listener is tied to the id, and its
                // EventCallbackFromNative becomes the delegate that native code calls.
                EventListener eventListener = new EventListener(threadID);
                eventCallBack = new FsMonitor.EventCallBack(eventListener.EventCallbackFromNative);
                CallbackList.Add(eventCallBack);
                EventListeners.Add(threadID, eventListener);
                Console.WriteLine("Creating New EventListener() for Thread [{0}], Total Count = {1}", threadID, EventListeners.Count);
            }

            // Thread id 9 also attaches volumes. GetVolumesToAttach returns only volumes not yet
            // in FolderManager's drive list and records them there, so a repeated request for id 9
            // attaches nothing new.
            if (threadID == 9u)
            {
                attachVolumes(FolderManager.GetVolumesToAttach());
                ListVolumeInfo();
            }
            return eventCallBack;
        }

        public static void StartNativeEventListener()
        {
            Thread thread = new Thread(new ThreadStart(NativeListener));
            thread.Name = "Native Event Listener Thread";
            thread.Start();
        }

        /// <summary>
        /// Runs on the thread created by StartNativeEventListener. The value startClient returns is
        /// logged as the exit code, and any exception, such as one from loading
        /// FSMonitorClient.dll, is logged instead of being left unhandled on this thread.
        /// </summary>
        private static void NativeListener()
        {
            try
            {
                int exitCode = startClient(FsMonitor.GetEventCallback);
                Logger.Driver.Info("FsMonitor NativeListener Thread exited:" + exitCode);
            }
            catch (Exception ex)
            {
                Logger.Driver.ErrorFormat("EXCEPTION :: FsMonitor.NativeListener :: {0}", ex);
            }
        }

        /// <summary>
        /// An exception ends the loop, so names after the failing one are skipped, and the
        /// exception is written only to the console.
        /// </summary>
        public static void attachVolumes(List<string> volumeList)
        {
            try
            {
                foreach (string volumeName in volumeList)
                {
                    Logger.Driver.Info("Attaching to " + volumeName);
                    attachVolume(volumeName, FsMonitor.GetDOSDevicePathCallBack);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Same shape as attachVolumes: one native call per name, and an exception stops the rest
        /// of the list.
        /// </summary>
        public static void detachVolumes(List<string> volumeList)
        {
            try
            {
                foreach (string volumeName in volumeList)
                {
                    Logger.Driver.Info("Detaching from " + volumeName);
                    detachVolume(volumeName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        public static void ListVolumeInfo()
        {
        }

        /// <summary>
        /// Builds the command line "DefaultInstall 128 &lt;full driver directory&gt;\fsmonitor.inf"
        /// for InstallHinfSectionW. The native call returns nothing, so true only means that no
        /// exception was thrown, for example while resolving Dir_Driver or loading Setupapi.dll.
        /// </summary>
        public static bool InstallDriverService()
        {
            bool success = true;
            try
            {
                Logger.Driver.Info("Installing Driver...");
                InstallHinfSectionW(IntPtr.Zero, IntPtr.Zero, "DefaultInstall 128 " + Path.GetFullPath(Agent.StartUp.Initializer.Dir_Driver) + "\\" + FSMonitorINF, 0);
            }
            catch (Exception ex)
            {
                success = false;
                Logger.Driver.ErrorFormat("EXCEPTION :: FsMonitor.InstallDriverService :: {0}", ex);
            }
            return success;
        }

        /// <summary>
        /// Mirrors InstallDriverService but runs the DefaultUninstall section of the same inf, and
        /// the returned bool has the same limited meaning.
        /// </summary>
        public static bool UninstallDriverService()
        {
            bool success = true;
            try
            {
                Logger.Driver.Info("Uninstalling Driver...");
                InstallHinfSectionW(IntPtr.Zero, IntPtr.Zero, "DefaultUninstall 128 " + Path.GetFullPath(Agent.StartUp.Initializer.Dir_Driver) + "\\" + FSMonitorINF, 0);
            }
            catch (Exception ex)
            {
                success = false;
                Logger.Driver.ErrorFormat("EXCEPTION :: FsMonitor.UninstallDriverService :: {0}", ex);
            }
            return success;
        }
    }
}
