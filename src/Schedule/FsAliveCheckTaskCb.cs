using Agent;
using Agent.Constants;
using Agent.Communication;
using Agent.Log;
using Agent.Reports.ServerReport;

namespace Agent.Schedule
{
    public class FsAliveCheckTaskCb : ScheduleTaskCallback
    {
        ulong count = 0;        

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            bool alive = false;
            Logger.Scheduler.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
            if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTP)
            {
                alive = Messenger.Out.IsHttpAlive;
            }
            else if (Messenger.Out.PrefChannelType == MessengerChannelType.HTTPS)
            {
                alive = Messenger.Out.IsHttpsAlive;
            }

            //if Pref channel alive, clean up scheule. Its goal is obtained.
            if (alive)
            {
                Logger.Scheduler.InfoFormat("OutChannel Alive. Fetching report profile and sending from dump");
                ReportProfileFetchTaskCb rptConf = new ReportProfileFetchTaskCb();
                rptConf.TaskToExecute(10001, "Fetch report configuration after channel alive", 0);
                System.Threading.Thread t = new System.Threading.Thread(ReportDataProcessor.SendFromDump);
                t.Start();
                Messenger.Out.SetChannel(Messenger.Out.PrefChannelType);
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }
    }
}
