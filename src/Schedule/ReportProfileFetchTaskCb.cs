using System;

using Agent.Constants;
using Agent.Log;
using Agent.Common;
using Agent.Communication;
using Agent.Reports;
using Agent.Reports.Exclude;


namespace Agent.Schedule
{
    //  Specialized Scheduler tasks callbacks
    //
    //  Report Profile Fetch Task
    //
    public class ReportProfileFetchTaskCb : ScheduleTaskCallback
    {
        /// <summary>
        /// Used only for logging. The post-increment means the first run logs Count 0.
        /// </summary>
        private ulong count;
        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            // Any exception is logged and not rethrown, so it never leaves TaskToExecute. The
            // steps after the failing one are skipped for this run.
            try
            {
                Logger.Scheduler.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
                // sending the request for report profiles
                var xmlprofiles = Messenger.Out.SendMessage(AgentToServerMsgType.REQ_REPORT_PROFILES, null);
                Logger.Scheduler.InfoFormat("Report Profiles via HTTP :: {0}", xmlprofiles);

                // Evaluate report profiles to see if anything is modified. 
                ReportProfileManager.ProcessProfileUpdate(xmlprofiles);

                ServerReportManager.Instance.UpdateConf(xmlprofiles);
                // Update Exclude Conf
                ExcludeConfManager.Instance.UpdateConf(xmlprofiles);
            }
            catch (Exception e)
            {
                Logger.Scheduler.ErrorFormat("Exception in ReportProfileFetchTaskCb : {0}", e);
            }
        }
    }
}
