using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Agent.Constants;
using Agent.Log;

namespace Agent.Common
{
    // The agent's identity and FAP server settings, kept in the registry under RegText.PATH_FAP
    public static class FapDataStore
    {
        private static readonly String[] regValueNames = {
            RegText.KEY_FAP_AGENT_ID, RegText.KEY_FAP_AGENT_NAME, RegText.KEY_DOMAIN_ID, RegText.KEY_DOMAIN_NAME,
            RegText.KEY_FAP_SERVER_NAME, RegText.KEY_FAP_SERVER_PROT_IN, RegText.KEY_FAP_SERVER_PORT,
            RegText.KEY_FAP_SERVER_FQDN, RegText.KEY_FAP_SERVER_IP, RegText.KEY_FAP_UID };

        private static Dictionary<String, String> dataStore = new Dictionary<String, String>();
        private static object syncDataStore = new Object();

        public static void Initialize()
        {
            lock (syncDataStore)
            {
                foreach (String valueName in regValueNames)
                {
                    Object value = RegistryAPI.Read(RegText.PATH_FAP, valueName);
                    dataStore[valueName] = (value == null) ? null : value.ToString();
                }
                dataStore[FapText.FAP_AGENT_VER] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            Logger.Default.InfoFormat("FapDataStore initialized, FapAgentVer : {0}", Get(FapText.FAP_AGENT_VER));
        }

        public static String Get(String name)
        {
            String value = null;
            lock (syncDataStore)
            {
                dataStore.TryGetValue(name, out value);
            }
            return value;
        }

        private static bool IsSet(params String[] names)
        {
            foreach (String name in names)
            {
                if (String.IsNullOrEmpty(Get(name)))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool IsAgentInfoInitialized()
        {
            return IsSet(RegText.KEY_FAP_AGENT_NAME, RegText.KEY_DOMAIN_NAME);
        }

        public static bool IsServerInfoInitialized()
        {
            return IsSet(RegText.KEY_FAP_SERVER_NAME, RegText.KEY_FAP_SERVER_PROT_IN, RegText.KEY_FAP_SERVER_PORT);
        }

        public static bool IsAgentServerInfoInitialized()
        {
            return IsSet(RegText.KEY_FAP_AGENT_ID, RegText.KEY_DOMAIN_ID, RegText.KEY_FAP_UID);
        }

        // keeps the values of the server's answer (AgentId, DomainId, UID, Protocol, ...) in memory and in the registry
        public static void Update(String json)
        {
            Hashtable values = JsonAPI.JsonToHashtable(json);
            foreach (String valueName in regValueNames)
            {
                if (values != null && values.ContainsKey(valueName) && values[valueName] != null)
                {
                    String value = values[valueName].ToString();
                    lock (syncDataStore)
                    {
                        dataStore[valueName] = value;
                    }
                    RegistryAPI.Write(RegText.PATH_FAP, valueName, value);
                }
            }
        }

        // the SERVER_ID the FAP server knows this machine by
        public static long getServerId()
        {
            long serverId = 0;
            Int64.TryParse(Get(RegText.KEY_FAP_AGENT_ID), out serverId);
            return serverId;
        }
    }
}
