/*
 * Decides whether a file event lies in a monitored folder and whether the exclude rules drop it.
 * IsConfiguredFolder and CheckForSubShares search a static snapshot of FolderManager's folder map,
 * taken when the class is first used and again on each UpdateFolderMap call. Matches runs an event
 * through the rule list held by ExcludeConfManager, and a single rejecting rule is enough to
 * exclude it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Agent.Common;
using Agent.Log;
using Agent.ProcessMonitor;
using Agent.Constants;

namespace Agent.Reports.Exclude
{
    /*
      Topic         :   Database of Exclude/Filters for events.
     */
    public static class ExcludeConf
    {
        #region Instance Variable Declarations

        //key: folder id, value: monitored folder
        static private Dictionary<long, MonitorObject> folderMap;
        #endregion
       
        #region Instance Methods

        /* C'tor:
         * -Static because STATIC CLASS
         * -initializes the folderMap from the FolderManager
         */
        static ExcludeConf()
        {
            // The snapshot holds whatever FolderManager has when this class is first touched;
            // later folder changes need an UpdateFolderMap call.
            folderMap = new Dictionary<long, MonitorObject>();
            UpdateFolderMap();
        }

        /* Descr  : Update the map containing folders as per the contents in FolderManager
         * Params : n/a
         * Return : boolean flag indicating status of the update
         */
        public static bool UpdateFolderMap()
        {
            // Copies the map instead of sharing it, so later changes in FolderManager stay unseen
            // until the next call; the result is always true.
            folderMap = new Dictionary<long, MonitorObject>(FolderManager.folderMap);
            return true;
        }

        /* Descr  : Exposes the Folder Map
         * Params : n/a
         * Return : Dictionary Object
         */
        public static Dictionary<long, MonitorObject> FolderMap
        {
            get { return folderMap; }
        }

        #endregion

        /* Descr  : does the event belong to a configured folder
         * Params : evt
         * Return : Boolean flag indicating whether a configured folder matches
         */
        public static bool IsConfiguredFolder(Event evt)
        {
            bool fMatchExists = false;
            string newfilename = null;
            string filename = null;
            
            bool isclusterevent = false;
            // Reset first so that a value from an earlier check cannot linger on the event.
            evt.eventMap["IsClusterEvent"] = false;
            newfilename = (String)evt.eventMap["NewFileName"];
            filename = (String)evt.eventMap["OldFileName"];
            Logger.Event.DebugFormat("Checking for Folder" + filename + " --> " + newfilename + "Time" + DateTime.Now.Ticks);

            foreach (KeyValuePair<long, MonitorObject> folder in folderMap)
            {
                // Either the new or the old name may match, so a rename into or out of a folder
                // both count.
                if ((newfilename != null && folder.Value.isFileBelongsToThisFolder(newfilename))
                    || (filename != null && folder.Value.isFileBelongsToThisFolder(filename)))
                {
                    fMatchExists = true;
                    // The first matching folder decides; a non-zero CapServerID marks the event as
                    // a cluster event.
                    if (folder.Value.CapServerID == 0)
                    {
                        break;
                    }
                    else
                    {
                        isclusterevent = true;
                        evt.eventMap["IsClusterEvent"] = isclusterevent;
                        break;
                    }

                }

            }

            return fMatchExists;
        }

        /// <summary>
        /// Finds the deepest sub-share of folder holding filename (or newfilename when isnewfile),
        /// recursing level by level, and returns -1 when none does. If A has sub-share B and B has
        /// C, a file under C yields C's id. A later matching sub-share in the same list overwrites
        /// an earlier result.
        /// </summary>
        private static long CheckForSubShares(string filename, string newfilename, MonitorObject folder, bool isnewfile)
        {
            long subshare = -1;
            if (folder.subShares.Count > 0)
            {
                foreach (long id in folder.subShares)
                {
                    // Sub-share ids missing from the snapshot are skipped.
                    if (folderMap.ContainsKey(id))
                    {
                        if (folderMap[id].isFileBelongsToThisFolder(filename))
                        {
                            subshare = CheckForSubShares(filename, newfilename, folderMap[id], isnewfile);

                            if (subshare == -1)
                            {
                                subshare = id;
                            }
                        }
                        else if (isnewfile)
                        {
                            if (folderMap[id].isFileBelongsToThisFolder(newfilename))
                            {
                                subshare = CheckForSubShares(filename, newfilename, folderMap[id], isnewfile);
                                if (subshare == -1)
                                {
                                    subshare = id;
                                }
                            }

                        }

                    }
                }
            }
            return subshare;

        }        

        /// <summary>
        /// Returns true when the event is to be dropped: system events always, others as soon as
        /// one rule rejects them.
        /// </summary>
        public static bool Matches(Event evt)
        {
            bool excludeEvent = false;
            if (!evt.IsSystemEvent())
            {

                PreProcessor.ConvertImageProcessName(evt);

                foreach (ExcludeRule rule in ExcludeConfManager.Instance.excludeRuleList)
                {
                    // isValidEvent returns false for an event the rule excludes; the first such
                    // rule ends the loop.
                    if (!rule.isValidEvent(evt))
                    {
                        excludeEvent = true;
                        break;
                    }
                }
                if (excludeEvent == false)
                    Logger.Event.InfoFormat("PREPROCESSOR : VALID event :: OldFileName : {0}, UserSID : {1}",evt.eventMap["OldFileName"],evt.eventMap["UserSID"]);
                else
                    Logger.Event.InfoFormat("PREPROCESSOR : FILTERED event :: OldFileName : {0}, UserSID : {1}",evt.eventMap["OldFileName"],evt.eventMap["UserSID"]);
            }
            else
            {
                excludeEvent = true;
            }
            return excludeEvent;
        }

        /* Descr  : print all the exclude rules and the folder list for debugging purpose
         * Params : n/a
         * Return : n/a
         */
        public static void Print()
        {
            Logger.Default.InfoFormat("--------------- * Exclude Configuration * ---------------");
            foreach (ExcludeRule rule in ExcludeConfManager.Instance.excludeRuleList)
            {
                Logger.Default.InfoFormat(">>>excludeRules : {0}", JsonAPI.ObjectToJsonString(rule));
            }
            FolderManager.GetFolderList();
            Logger.Default.InfoFormat("---------------------------------------------------------");
        }        
    }
}
