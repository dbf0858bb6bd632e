using System;
using Agent.Log;
using Agent.Constants;

namespace Agent.Schedule
{
   public class ReportProfileFetchTaskCb : ScheduleTaskCallback
   {
      /// <summary>
      /// This counter is used only in the log line. It is post-incremented, so the first run logs
      /// 0.
      /// </summary>
      private UInt64 count;

      public void TaskToExecute(int taskId, string taskName, int interval)
      {
         // Any failure is logged and swallowed here, so this method never throws to its caller.
         try
         {
            Logger.Scheduler.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
            string response = Communication.Messenger.Out.SendMessage(AgentToServerMsgType.REQ_REPORT_PROFILES, null);
            Logger.Scheduler.InfoFormat("Report Profiles via HTTP :: {0}", response);
            // One response feeds three consumers in turn. If one throws, the later ones are
            // skipped for this run.
            Reports.ReportProfileManager.ProcessProfileUpdate(response);
            Reports.ServerReportManager.Instance.UpdateConf(response);
            Reports.Exclude.ExcludeConfManager.Instance.UpdateConf(response);
         }
         catch (Exception e)
         {
            Logger.Scheduler.ErrorFormat("Exception in ReportProfileFetchTaskCb : {0}", e);
         }
      }
   }
}
