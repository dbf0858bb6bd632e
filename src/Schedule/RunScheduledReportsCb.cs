using System;


using Agent.Log;
using Agent.Schedule;
using Agent.Reports;
using Agent.Reports.ServerReport;

namespace Agent.Schedule
{
    class RunScheduledReportsCb : ScheduleTaskCallback
    {
        ulong count = 0;

        public void TaskToExecute(int taskId, string taskName, Int32 interval)
        {
            try
            {
                Logger.Scheduler.InfoFormat(">> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
                ServerReportManager.Instance.RunReports();
            }
            catch (Exception ex)
            {
                Logger.Scheduler.ErrorFormat("Exception in ServerReportsScheduler : {0}", ex);
            }

        }
    }
}
