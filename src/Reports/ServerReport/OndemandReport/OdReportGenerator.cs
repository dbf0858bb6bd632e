/*
 * Base class for the on-demand reports. RunOdReport copies the ids and the server name from the
 * request map. It parses the report input into a folder list, a user map and an access-rights
 * value, creates the directory enumerator, and then calls Run. GenerateReport walks each folder
 * through that enumerator. Its file and folder callbacks both forward to
 * CheckCondition(FileSystemInfo), which subclasses override. Reports that do not scan folders
 * override GenerateReport and use only serverName, reportId and serverid.
 */
using Agent.Common;
using Agent.Log;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
namespace Agent.Reports.ServerReport.OndemandReport
{
    class OdReportGenerator : ReportGenerator
    {
        protected string serverName;
        /// <summary>
        /// These ids stay -1 when the request map omits them.
        /// </summary>
        protected long reportId = -1;
        protected long serverid = -1;
        protected List<string> FoldersList = new List<string>();
        protected long reportGenerationUniqueKey = -1;
        /// <summary>
        /// Keyed by a long id, with a SID string as each value; EffectivePermissionsReport reads
        /// the values.
        /// </summary>
        protected Dictionary<long, string> UsersList = new Dictionary<long, string>();
        protected AccessRights.AccessRightsEnum accessRights = AccessRights.AccessRightsEnum.AnyControl;

        public OdReportGenerator(Hashtable _reportConf)
            : base(_reportConf)
        {

        }
        public virtual void RunOdReport(Hashtable inputMap)
        {

            try
            {
                JObject repInput = (JObject)inputMap["REPORT_INPUT"];
                if (inputMap.ContainsKey("REPORT_ID"))
                {
                    reportId = long.Parse(inputMap["REPORT_ID"].ToString());
                }
                if (inputMap.ContainsKey("SERVER_ID"))
                {
                    serverid = long.Parse(inputMap["SERVER_ID"].ToString());
                }
                if (inputMap.ContainsKey("ReportGenerationID"))
                {
                    reportGenerationUniqueKey = long.Parse(inputMap["ReportGenerationID"].ToString());
                }
                if (inputMap.ContainsKey("SERVER_NAME"))
                {
                    serverName = (string)inputMap["SERVER_NAME"];
                }
                if (repInput.HasValues)
                {

                    Hashtable repInputMap = JsonAPI.JsonToHashtable(repInput.ToString());
                    // The enumerator gets the parsed input and this generator, and replaces any
                    // enumerator set before this call.
                    directoryEnumerator = new DirectoryEnumerator(repInputMap, this);
                    foreach (DictionaryEntry entry in repInputMap)
                    {

                        if (entry.Key.Equals("FOLDERS"))
                        {
                            FoldersList = JsonAPI.JsonArrayToStringList((entry.Value).ToString());

                        }
                        else if (entry.Key.Equals("USERS"))
                        {
                            UsersList = (Dictionary<long, string>)JsonAPI.JsonToObject((entry.Value).ToString(), typeof(Dictionary<long, string>));

                        }
                        else if (entry.Key.Equals("PERMISSION"))
                        {
                            Hashtable permission = JsonAPI.JsonToHashtable((entry.Value).ToString());
                            // ALIAS_NAME must be an AccessRightsEnum member name. Otherwise
                            // Enum.Parse throws, which ends the loop and leaves later entries
                            // unread.
                            accessRights = (AccessRights.AccessRightsEnum)System.Enum.Parse(typeof(AccessRights.AccessRightsEnum), permission["ALIAS_NAME"].ToString());
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.ServerReports.ErrorFormat("Unable to run od reports for report " + reportId + e.ToString());
            }
            // Run is called even after a parsing failure, with whatever was set before the
            // exception and defaults for the rest.
            Run();

        }

        public override void SetReportGenerationID()
        {

            // -1 when the request carried no ReportGenerationID.
            this.ReportGenerationID = reportGenerationUniqueKey;

        }

        public override bool GenerateReport()
        {
            bool success = true;
            try
            {
                // An empty folder list returns true without enumerating anything.
                if (FoldersList.Count > 0)
                {
                    foreach (string folderPath in FoldersList)
                    {
                        LoopThruFiles(folderPath);

                    }
                }
            }
            catch (ThreadInterruptedException)
            {

                Logger.ServerReports.InfoFormat("thread interrupted " + Thread.CurrentThread.Name);
                success = false;

            }
            return success;
        }

        public void LoopThruFiles(String folderPath)
        {
            directoryEnumerator.LoopThroughFiles(folderPath, new Hashtable());

        }
        /// <summary>
        /// Both enumerator callbacks forward to the FileSystemInfo overload, so subclasses can
        /// handle files and folders in one place. The input and output maps are not passed on.
        /// </summary>
        public override void CheckCondition(DirectoryInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
            CheckCondition((FileSystemInfo)directory);
        }

        public override void CheckCondition(FileInfo directory, Hashtable inputMap, Hashtable outputMap)
        {
            CheckCondition((FileSystemInfo)directory);
        }
        /// <summary>
        /// Does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void CheckCondition(FileSystemInfo file)
        {
        }
        public void stopReport()
        {
            directoryEnumerator.stopEnumeration();
        }

        public override void PreRun(long agentId)
        {
            // Ignores agentId and passes the server id from the request instead.
            base.PreRun(serverid);
        }
    }
}
