/*
 * Holds the RPC variant of the messenger channel: at construction it sets its protocol name and
 * reads the server name from FapDataStore, and it can assemble the agent's identity and version as
 * a JSON string. Its SendMessage returns no response: the exception it raises is logged and passed
 * on to the caller.
 */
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
            ProtocolName = FapText.RPC;
            UpdateServerInfo();
        }

        private void UpdateServerInfo()
        {
            // The name is assigned only when the store holds one, so serverName stays null when
            // the key is absent; the log line runs either way.
            if (FapDataStore.Get(RegText.KEY_FAP_SERVER_NAME) != null)
                serverName = FapDataStore.Get(RegText.KEY_FAP_SERVER_NAME);

            Logger.Msgr.InfoFormat("RpcMessengerChannel.UpdateServerInfo :: SERVER NAME : {0}", serverName);
        }
        private string GetAgentInfo()
        {
            // Collects agent ID, agent name, domain ID, domain name and agent version under their
            // store keys; if any Add throws, the properties added before it are still returned in
            // the JSON text.
            JObject agentInfo = new JObject();
            try
            {
                agentInfo.Add(RegText.KEY_FAP_AGENT_ID, FapDataStore.Get(RegText.KEY_FAP_AGENT_ID));
                agentInfo.Add(RegText.KEY_FAP_AGENT_NAME, FapDataStore.Get(RegText.KEY_FAP_AGENT_NAME));
                agentInfo.Add(RegText.KEY_DOMAIN_ID, FapDataStore.Get(RegText.KEY_DOMAIN_ID));
                agentInfo.Add(RegText.KEY_DOMAIN_NAME, FapDataStore.Get(RegText.KEY_DOMAIN_NAME));
                agentInfo.Add(FapText.FAP_AGENT_VER, FapDataStore.Get(FapText.FAP_AGENT_VER));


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
                // The exception is logged under this channel's name and then rethrown, so callers
                // must handle it.
                Logger.Msgr.ErrorFormat("EXCEPTION :: RpcMessengerChannel.SendMessage :\n{0}", e);
                throw e;
            }
            return jsonResponse;
        }
    }
}
