using System;

using Agent;
using Agent.Common;
using Agent.Constants;
using Agent.Communication;
using Agent.Log;

namespace Agent.Schedule
{
    public class FsAgentInfoQueryTaskCb : ScheduleTaskCallback
    {
        ulong count = 0;        

        public void TaskToExecute(int taskId, string taskName, int interval)
        {
            Logger.Scheduler.InfoFormat(">>>>> EXECUTING Task :: Id : {0},  Name : {1},  Interval : {2} mins,  Count : {3}", taskId, taskName, interval, count++);
            String response = Messenger.Out.SendMessage(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, null);
            Logger.Scheduler.InfoFormat(">>>>> Response :: REQ_AGENT_SERVER_INFO :: {0}", response);
            if (response != null && response.Trim().Length != 0)
            {
                FapDataStore.Update(response);
                ScheduleManager.Instance.DeleteScheduleTask(taskId);
            }
        }
    }
}
