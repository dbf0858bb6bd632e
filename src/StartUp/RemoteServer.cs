using System;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Agent.Common;
using Agent.Communication;
using Agent.Constants;
using Agent.Log;
using Agent.Native;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Schedule;
using Agent.Services;

namespace Agent.StartUp
{
    // publishes RemoteMethods on an IPC channel, for the FAP server's messages to this agent
    public static class RemoteServer
    {
        public const string PORT_NAME = "FileAuditPlusAgent";
        public const string OBJECT_URI = "RemoteMethods";

        public static void StartRemoteServer()
        {
            // only the local administrators (and services) may call the agent's methods
            Hashtable properties = new Hashtable();
            properties["portName"] = PORT_NAME;
            properties["authorizedGroup"] = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Translate(typeof(NTAccount)).Value;
            ChannelServices.RegisterChannel(new IpcChannel(properties, null, null), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteMethods), OBJECT_URI, WellKnownObjectMode.SingleCall);
            Logger.Default.InfoFormat("RemoteServer STARTED at ipc://{0}/{1}", PORT_NAME, OBJECT_URI);
        }
    }

    public class RemoteMethods : MarshalByRefObject
    {
        public void Shutdown()
        {
            Logger.Default.Info("SHUTTING DOWN the agent...");
            try
            {
                FsMonitor.shutdownClientThreads();
                ClusterEventSubscribe.StopClusterEventListener();
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION :: RemoteMethods.Shutdown :: {0}", e);
            }
            FsMonitorService.StopService();
        }

        // does what the FAP server's message asks and gives the answer
        public string ProcessServerMessage(RpcMsgType msgType, string msgJson)
        {
            Logger.Default.InfoFormat("RemoteMethods RECEIVED {0} :: {1}", msgType, msgJson);
            try
            {
                switch (msgType)
                {
                    case RpcMsgType.SERVER_CONF:
                        ReportProfileManager.ProcessProfileUpdate(msgJson);
                        break;
                    case RpcMsgType.REPORT_CONF:
                    case RpcMsgType.SERVER_REPORT_CONF:
                        ServerReportManager.Instance.UpdateConf(msgJson);
                        break;
                    case RpcMsgType.EXCLUDE_CONF:
                        ExcludeConfManager.Instance.UpdateConf(msgJson);
                        break;
                    case RpcMsgType.PROTOCOL_INFO:
                        FapDataStore.Update(msgJson);
                        Messenger.Out.SetChannel(Messenger.Out.PrefChannelType);
                        break;
                    case RpcMsgType.FA_REQ_SERVER_CONF:
                    case RpcMsgType.FA_REQ_REPORT_CONF:
                    case RpcMsgType.FA_REQ_EXCLUDE_CONF:
                        new ReportProfileFetchTaskCb().TaskToExecute(10001, "Fetch configuration on server request", 0);
                        break;
                    case RpcMsgType.TEST_COMMUNICATION:
                        break;
                    case RpcMsgType.GENERATE_ONDEMAND_REPORT:
                        ServerReportManager.Instance.GenerateReport(JsonAPI.JsonToHashtable(msgJson));
                        break;
                    case RpcMsgType.ENABLE_DISABLE_DEBUGLOG:
                        Logger.enableDisableDebugLevel((bool)JsonAPI.JsonToHashtable(msgJson)[FapText.IsEnabled]);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION :: RemoteMethods.ProcessServerMessage {0} :: {1}", msgType, e);
                return "FAILED";
            }
            return "SUCCESS";
        }
    }
}
