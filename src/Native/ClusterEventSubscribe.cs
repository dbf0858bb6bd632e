/*
 * Registers two managed callbacks with a native cluster-event library: one reacts when a cluster
 * is attached or detached, the other forwards native log lines to the Cluster logger.
 * StartClusterEventListener builds the callback struct and hands it to the native start call;
 * StopClusterEventListener passes the same stored struct to the native stop call, so Start has to
 * run first. Both callbacks run on whichever thread the native code calls them from.
 */
using System;
using System.Runtime.InteropServices;
using Agent.Log;

using Agent.Common;
using Agent.Reports;
using Agent.Constants;
using Newtonsoft.Json.Linq;

namespace Agent.Native
{
    public sealed class ClusterEventSubscribe
    {
        private static volatile ClusterEventSubscribe instance;
        private static object syncRoot = new Object();

        private const string FAP_AGENT_SUBSCRIBE_DLL = "ClusterEvtSubscribe.dll";

        /******************* CALL-BACK METHODS FROM NATIVE CODE TO C# (Agent) **********************/
        /* A structure to store the .NET callback function pointers
        * The variable of this type will be passed to Native code */
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 8)]
        struct Agent_DotNet_Callbacks
        {
            /// <summary>
            /// Sequential layout fixes the field order the native side receives: the notify
            /// function pointer first, the log function pointer second.
            /// </summary>
            public clusterEventNotifyAgent clusterEventNotifyAgent;
            public pClusterLog ClusterLog;
        }

        /* Function Pointer to clusterEventNotifyAgent in .NET */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int clusterEventNotifyAgent([In] int methodId, [In, MarshalAs(UnmanagedType.LPWStr)] string msgStr);

        /// <summary>
        /// Both delegates use Cdecl to match the DllImport declarations, and LPWStr marshals the
        /// native wide strings into .NET strings.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void pClusterLog([In] int level, [In, MarshalAs(UnmanagedType.LPWStr)] string logMsg);


        /******************* APIs TO INITIALIZE THE LISTENER **********************/
        [DllImport(FAP_AGENT_SUBSCRIBE_DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LOC_StartClusterEventListener")]
        private static extern long LOC_StartClusterEventListener([MarshalAs(UnmanagedType.Struct)] Agent_DotNet_Callbacks callbackHandle);

        /******************* APIs TO STOP THE LISTENER **********************/
        [DllImport(FAP_AGENT_SUBSCRIBE_DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "LOC_StopClusterEventListener")]
        private static extern long LOC_StopClusterEventListener([MarshalAs(UnmanagedType.Struct)] Agent_DotNet_Callbacks callbackHandle);


        /* Store the .NET callback pointers */
        private static Agent_DotNet_Callbacks dotnetCallbackHandle;

        private static pClusterLog nativeLog = new pClusterLog(ClusterLog);

        public static void StartClusterEventListener()
        {
            /* Set the function pointer to .NET functions */
            dotnetCallbackHandle.clusterEventNotifyAgent = new clusterEventNotifyAgent(ClusterEventNotifyAgent);
            // The delegates stay referenced from the static dotnetCallbackHandle field; without a
            // live managed reference the garbage collector could collect them while native code
            // still holds their function pointers.
            dotnetCallbackHandle.ClusterLog = new pClusterLog(ClusterLog);
            LOC_StartClusterEventListener(dotnetCallbackHandle);
        }

       
        public static void StopClusterEventListener()
        {
            LOC_StopClusterEventListener(dotnetCallbackHandle);
        }
        /// <summary>
        /// Only the cluster present and not-present notifications are acted on: device information
        /// is rebuilt and the profile manager is told, both on the native caller's thread. Any
        /// other ID is ignored, and 0 is returned in every case.
        /// </summary>
        private static int ClusterEventNotifyAgent(int notifyId, string msgStr)
        {
            if (notifyId == (int) ClusterEvents.CLUSTER_PRESENT || notifyId == (int) ClusterEvents.CLUSTER_NOT_PRESENT)
                {
                     Logger.Cluster.Info("Cluster Attached/ Detached");
                     DeviceDriverUtil.InitializeDeviceInfo();
                     ReportProfileManager.clusterAttached();
                 }

            return 0;
        }

        private static void ClusterLog(int level, string logMsg)
        {
            // Maps the native level number to the matching log4net call; a level outside the five
            // known values is dropped without being logged.
            if (level == (int) LogLevel.LOGMSG_DEBUG)
            {
                Logger.Cluster.Debug(logMsg);
            }
            else if (level == (int) LogLevel.LOGMSG_INFO)
            {
                Logger.Cluster.Info(logMsg);
            }
            else if (level == (int) LogLevel.LOGMSG_WARN)
            {
                Logger.Cluster.Warn(logMsg);
            }
            else if (level == (int) LogLevel.LOGMSG_ERROR)
            {
                Logger.Cluster.Error(logMsg);
            }
            else if (level == (int) LogLevel.LOGMSG_FATAL)
            {
                Logger.Cluster.Fatal(logMsg);
            }
        }

    }
}
