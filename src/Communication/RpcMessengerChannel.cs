using System;
using System.Security.Authentication;
using Agent.Log;
using Newtonsoft.Json.Linq;
using Agent.Common;
using Agent.Constants;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Agent.Communication
{
    class RpcMessengerChannel : MessengerChannel
    {
        string serverName;
        public RpcMessengerChannel()
        {
            ProtocolName = "rpc";
            UpdateServerInfo();
        }

        private void UpdateServerInfo()
        {
            if (FapDataStore.Get("ServerName") != null)
                serverName = (string)FapDataStore.Get("ServerName");

            Logger.Msgr.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }
        private string GetAgentInfo()
        {
            JObject agentInfo = new JObject();
            try
            {
                agentInfo.Add("AgentId", (string)FapDataStore.Get("AgentId"));
                agentInfo.Add("AgentName", (string)FapDataStore.Get("AgentName"));
                agentInfo.Add("DomainId", (string)FapDataStore.Get("DomainId"));
                agentInfo.Add("DomainName", (string)FapDataStore.Get("DomainName"));
                agentInfo.Add("FapAgentVer", (string)FapDataStore.Get("FapAgentVer"));


            }
            catch (Exception e)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: RpcMessengerChannel.UpdateAgentInfo :\n{0}", e);
            }
            return agentInfo.ToString();
        }


        public override string SendMessage(AgentToServerMsgType msgType, string message)
        {
            string jsonResponse = null;

            try
            {

                if (jsonResponse == null)
                {
                    throw new Exception("Cannot contact the FAP Server thru RPC");
                }
            }
            catch (Exception e)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", e);
                throw e;
            }
            return jsonResponse;
        }
    }
}
