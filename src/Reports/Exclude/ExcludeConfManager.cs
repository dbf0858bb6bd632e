using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using System.Collections;
using Agent.Constants;
using Agent.Log;
using Agent.Common;
using Agent.Reports.Exclude;


namespace Agent.Reports.Exclude
{
    using File = System.IO.File;
    /*
     * Topic         :   Database of Exclude/Filters for events.
     */
    public  sealed class ExcludeConfManager
    {
        #region Instance Variable Declarations

        public volatile List<ExcludeRule> excludeRuleList = new List<ExcludeRule>();

        #endregion

        #region ThreadSyncObjects

        // to sync the instance (singleton)
        private static volatile ExcludeConfManager instance;
        private static object syncInstance = new Object();
        // to sync folders
        private static object syncFolders = new Object();
        // to sync the file read/write operation
        private static object syncFileReadWrite = new Object();
        // to sync the map read/write operation
        private static object syncMapReadWrite = new Object();

        #endregion

        #region Instance Methods

        /* C'tor:
         * -Private because SINGLETON CLASS
         */
        private ExcludeConfManager() { }

        /* 
         * Descr  : Exposes the singleton instance of the class
         * Params : n/a
         * Return : The instance of the class
         */
        public static ExcludeConfManager Instance
        {
            get
            {

                if (instance == null)
                {
                    lock (syncInstance)
                    {
                        if (instance == null)
                        {
                            instance = new ExcludeConfManager();
                        }
                    }
                }
                return instance;
            }
        }

        /* Descr  :  Initializes the exclude configuration
         * Params :  n/a
         * Return :  boolean flag to indicate the status of Initialization
         */
        public bool Initialize()
        {
            bool mapUpdated = false;
            try
            {
                // if the ExcludeConf folder does not exist, then create it
                if (!Directory.Exists("..\\ExcludeConf"))
                {
                    Logger.Event.InfoFormat("Creating 'ExcludeConf' folder '{0}'...", "..\\ExcludeConf");
                    System.IO.Directory.CreateDirectory("..\\ExcludeConf");
                }
                // else fetch the exclude configuration from the .txt file
                else
                {
                    mapUpdated = FetchConfFromFile();
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.Initialize :\n{0}", e);
            }
            return mapUpdated;
        }

        /* Descr  :  Reinitializes the map containing the Exclude Configurations with default values
         * Params :  n/a
         * Return :  n/a
         */
        private void ReinitializeMap()
        {
            // reinitialize the exclude config map to remove unwanted data
            lock (syncMapReadWrite)
            {


            }
        }

        /* Descr  :  Fetch the exclude rules from the 'ExcludeConf.txt' file and put them into the rule list
         * Params :  n/a
         * Return :  boolean flag to indicate the status of update to map
         */
        private bool FetchConfFromFile()
        {
            bool mapUpdated = false;

            try
            {
                string record = null;
                // Reading the entries under lock   
                if (File.Exists("..\\ExcludeConf\\ExcludeConf.txt"))
                {
                    lock (syncFileReadWrite)
                    {
                        record = FileAPI.GetFileAsString("..\\ExcludeConf\\ExcludeConf.txt");
                    }
                    mapUpdated = UpdateConfToMap(record);
                }
                else
                {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.FetchConfFromFile : '{0}' file does not exist!!", "..\\ExcludeConf\\ExcludeConf.txt");
                }
            }
            catch (Exception e)
            {
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.FetchConfFromFile :\n{0}", e);
            }
            return mapUpdated;
        }

        /* Descr  :  Updates the rule list and file containing the exclude configuration using the parameter as the latest Json format string.
         * Params :  jsonstring of the exclude configuration
         * Return :  Boolean flag indicating success of updation of the file
         */
        public bool UpdateConf(string jsonString)
        {
            bool conf_updated = false;
            Hashtable confPollingJSONHashTable = JsonAPI.JsonToHashtable(jsonString);
            string excludeConfJSON = confPollingJSONHashTable["EXCLUDE_CONFIGURATION"].ToString();

            // a configuration whose rules can't be made is not kept
            if (UpdateConfToMap(excludeConfJSON) || excludeConfJSON.Trim().StartsWith("{\"error"))
            {
                conf_updated = UpdateConfToFile(excludeConfJSON);
            }

            return conf_updated;
        }

        /* Descr  :  Updates the 'ExcludeConf.txt' from the parameter 'excludeConfJSON'
         * Params :  Json for ExcludeConf
         * Return :  Boolean flag indicating success of updation file
         */
        private bool UpdateConfToFile(string excludeConfJSON)
        {
            bool conf_updated = true;
            try
            {
                if (excludeConfJSON == null || excludeConfJSON.Trim().Length == 0 || excludeConfJSON.Trim().StartsWith("{\"error"))
                {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.UpdateConfToFile, Json empty/error : {0}", excludeConfJSON);
                    if (File.Exists("..\\ExcludeConf\\ExcludeConf.txt") && excludeConfJSON.Trim().StartsWith("{\"error"))
                    {
                        lock (syncFileReadWrite)
                        {
                            FileAPI.DeleteFile("..\\ExcludeConf\\ExcludeConf.txt");
                        }
                    }
                }
                else
                {
                    lock (syncFileReadWrite)
                    {
                        FileAPI.CreateOrOverwriteFile("..\\ExcludeConf\\ExcludeConf.txt", excludeConfJSON);
                    }
                }
            }
            catch (Exception e)
            {
                conf_updated = false;
                Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.UpdateConfToFile : {0}", e);
            }
            return conf_updated;
        }

        /* Descr  :  Updates the list of exclude rules from the parameter 'jsonString'
         * Params :  Json for ExcludeConf
         * Return :  Boolean flag indicating success of updation
         */
        private bool UpdateConfToMap(string jsonString)
        {
            bool mapUpdated = false;
            Logger.ReportConfig.InfoFormat("-> ExcludeConfManager.UpdateConfToMap : {0}", jsonString);
            if (jsonString == null || jsonString.Trim().Length == 0)
            {
                Logger.ReportConfig.Error("ExcludeConfManager.UpdateConfToMap, Json empty");
            }
            else if (jsonString.Trim().StartsWith("{\"error"))
            {
                Logger.ReportConfig.Info("ExcludeConfManager.UpdateConfToMap -> ReinitializeMap");
                //let us not reinitialize on a error in response 
            }
            else
            {

                try
                {
                    lock (syncMapReadWrite)
                    {
                        // the rules in force are replaced whole once all new ones are made, as events are filtered meanwhile
                        List<ExcludeRule> newRuleList = new List<ExcludeRule>();
                        List<Hashtable> rules = JsonAPI.JsonArrayToHashtableList(jsonString);
                        foreach (Hashtable excludeRule in rules)
                        {
                            ExcludeRule rule = new ExcludeRule(excludeRule);
                            newRuleList.Add(rule);
                        }
                        excludeRuleList = newRuleList;
                    }
                    mapUpdated = true;
                }
                catch (Exception e)
                {
                    Logger.ReportConfig.ErrorFormat("EXCEPTION :: ExcludeConfManager.UpdateConfToMap ::\n{0}", e);
                }
            }
            ExcludeConf.Print();            
            return mapUpdated;
        }

        #endregion
    }
}
