using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Agent.Common;
using Agent.Constants;
using Agent.Log;

namespace Agent.Communication
{
    // HTTP channel to the FAP server; HttpsMessengerChannel extends it
    class WebMessengerChannel : MessengerChannel
    {
        public static readonly Dictionary<AgentToServerMsgType, string> msgUrlMap = new Dictionary<AgentToServerMsgType, string>
        {
            { AgentToServerMsgType.REQ_AGENT_SERVER_INFO, "/fap/agent/agentServerInfo" },
            { AgentToServerMsgType.REQ_REPORT_PROFILES, "/fap/agent/reportProfiles" },
            { AgentToServerMsgType.REQ_EXCLUDE_CONF, "/fap/agent/excludeConf" },
            { AgentToServerMsgType.SEND_AUDIT_DATA, "/fap/agent/auditData" },
            { AgentToServerMsgType.UPDATE_HTTPCOMMUNICATION, "/fap/agent/httpCommunication" }
        };

        private static readonly string[] headerNames = { RegText.KEY_FAP_AGENT_ID, RegText.KEY_FAP_AGENT_NAME, RegText.KEY_DOMAIN_ID,
                                                         RegText.KEY_DOMAIN_NAME, RegText.KEY_FAP_UID, FapText.FAP_AGENT_VER };

        protected string serverUrl;

        public WebMessengerChannel()
        {
            this.ProtocolName = FapText.HTTP;
            UpdateUrl();
        }

        protected void UpdateUrl()
        {
            serverUrl = ProtocolName + "://" + FapDataStore.Get(RegText.KEY_FAP_SERVER_NAME) + ":" + FapDataStore.Get(RegText.KEY_FAP_SERVER_PORT);
            Logger.Msgr.InfoFormat("{0} channel SERVER URL : {1}", ProtocolName, serverUrl);
        }

        protected void UpdateHeader(WebHeaderCollection headers)
        {
            foreach (string name in headerNames)
            {
                string value = FapDataStore.Get(name);
                if (value != null)
                {
                    headers[name] = value;
                }
            }
        }

        public override string SendMessage(AgentToServerMsgType msgType, string message)
        {
            if (message == null && msgType == AgentToServerMsgType.SEND_AUDIT_DATA)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: WebMessengerChannel.SendMessage : null data");
                return null;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    UpdateHeader(client.Headers);
                    return client.UploadString(serverUrl + msgUrlMap[msgType], "POST", message ?? "{}");
                }
            }
            catch (Exception ex)
            {
                Logger.Msgr.ErrorFormat("EXCEPTION :: WebMessengerChannel.SendMessage :\n{0}", ex);
                throw;
            }
        }
    }
}
