using System;
using Agent.Log;
using System.Threading;
using System.Timers;
using System.Collections;
using System.Collections.Generic;

namespace Agent.Schedule
{
    public class Scheduler
    {
       volatile ScheduleManager schdManager;
       volatile int schedulerIntervalMins;
       volatile object schedulerTasksLock = new object();
       volatile Dictionary<int, ScheduleTask> schedulerTasks;
       volatile System.Timers.Timer scheduleTimer;
       Thread schedulerThread;

       public Scheduler(int schedulerIntervalMins, ScheduleManager schdManager)
       {
          this.schedulerIntervalMins = schedulerIntervalMins;
          this.schdManager = schdManager;
          schedulerTasks = new Dictionary<int, ScheduleTask>();
       }

       public void Start()
       {
          schedulerThread = new Thread(new ThreadStart(SchedulerThread));
          schedulerThread.Start();
       }

       public void Stop()
       {
          if (scheduleTimer != null)
          {
             scheduleTimer.Stop();
          }
       }

       public int TotalScheduledTask
       {
          get { return schedulerTasks.Count; }
       }

       public int AddScheduleTask(int taskId, string taskName, int intervalMins, ScheduleTaskCallback callback)
       {
          int ret = -1;
          try
          {
             ScheduleTask task = new ScheduleTask(taskId, taskName, intervalMins, callback);
             lock (schedulerTasksLock)
             {
                if (schedulerTasks.ContainsKey(taskId) == true)
                {
                   throw new Exception("Trying to add duplicate schedule task");
                }
                schedulerTasks.Add(task.TaskId, task);
                LogScheduleTaskStateChange(task);
             }
             ret = task.TaskId;
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.AddScheduleTask :: {0}", e);
          }
          return ret;
       }

       public int AddScheduleTask(ScheduleTask task)
       {
          int ret = -1;
          try
          {
             lock (schedulerTasksLock)
             {
                if (schedulerTasks.ContainsKey(task.TaskId) == true)
                {
                   throw new Exception("Trying to add duplicate schedule task");
                }
                schedulerTasks.Add(task.TaskId, task);
                LogScheduleTaskStateChange(task);
             }
             ret = task.TaskId;
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.AddScheduleTask :: {0}", e);
          }
          return ret;
       }

       public int AddAndEnableScheduleTask(int taskId, string taskName, int intervalMins, ScheduleTaskCallback callback)
       {
          if (AddScheduleTask(taskId, taskName, intervalMins, callback) == -1)
          {
             return -1;
          }
          EnableScheduleTask(taskId);
          return taskId;
       }

       public int AddAndEnableScheduleTask(ScheduleTask task)
       {
          if (AddScheduleTask(task) == -1)
          {
             return -1;
          }
          EnableScheduleTask(task.TaskId);
          return task.TaskId;
       }

       public bool DeleteScheduleTask(int taskId)
       {
          bool ret = false;
          try
          {
             lock (schedulerTasksLock)
             {
                if (schedulerTasks.ContainsKey(taskId) == true)
                {
                   ScheduleTask task = schedulerTasks[taskId];
                   if (task.State == ScheduleTaskState.RUNNING || 
                       task.State == ScheduleTaskState.RUNNING_DISABLE_REQ ||
                       task.State == ScheduleTaskState.RUNNING_DELETE_REQ)
                   {
                      task.State = ScheduleTaskState.RUNNING_DELETE_REQ;
                   }
                   else
                   {
                      task.State = ScheduleTaskState.DO_NOT_EXIST;
                      schedulerTasks.Remove(taskId);
                      ret = true;
                   }
                   LogScheduleTaskStateChange(task);
                }
             }
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.DeleteScheduleTask :: {0}", e);
          }
          return ret;
       }

       public bool EnableScheduleTask(int taskId)
       {
          bool ret = false;
          try
          {
             lock (schedulerTasksLock)
             {
                if (schedulerTasks.ContainsKey(taskId) == true)
                {
                   ScheduleTask task = schedulerTasks[taskId];
                   if (task.State == ScheduleTaskState.DISABLED)
                   {
                      task.State = ScheduleTaskState.SCHEDULED;
                      ret = true;
                      LogScheduleTaskStateChange(task);
                   }
                }
             }
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.EnableScheduleTask :: {0}", e);
          }
          return ret;
       }

       public bool DisableScheduleTask(int taskId)
       {
          bool ret = false;
          try
          {
             lock (schedulerTasksLock)
             {
                if (schedulerTasks.ContainsKey(taskId) == true)
                {
                   ScheduleTask task = schedulerTasks[taskId];
                   if (task.State == ScheduleTaskState.SCHEDULED)
                   {
                      task.State = ScheduleTaskState.DISABLED;
                      ret = true;
                   }
                   else if (task.State == ScheduleTaskState.RUNNING ||
                          task.State == ScheduleTaskState.RUNNING_DISABLE_REQ)
                   {
                      task.State = ScheduleTaskState.RUNNING_DISABLE_REQ;
                   }
                   LogScheduleTaskStateChange(task);
                }
             }
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.DisableScheduleTask :: {0}", e);
          }
          return ret;
       }

       public ScheduleTaskState GetScheduleTaskState(int taskId)
       {
          lock (schedulerTasksLock)
          {
             if (schedulerTasks.ContainsKey(taskId) == false)
             {
                return ScheduleTaskState.DO_NOT_EXIST;
             }

             return schedulerTasks[taskId].State;
          }
       }

       private void SchedulerThread()
       {
          try
          {
             Logger.Scheduler.InfoFormat("Scheduler thread started @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
             scheduleTimer = new System.Timers.Timer(schedulerIntervalMins * 1000 * 60);
             scheduleTimer.Elapsed += ExecuteScheduledTasks;
             scheduleTimer.Enabled = true;
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.SchedulerThread :: {0}", e);
          }
       }

       private ArrayList GetNextTasksToExecute()
       {
          ArrayList tasksToExecute = new ArrayList();
          lock (schedulerTasksLock)
          {
             try
             {
                foreach (KeyValuePair<int, ScheduleTask> item in schedulerTasks)
                {
                   ScheduleTask task = item.Value;
                   if (task.IsScheduled == true)
                   {
                      int time = task.TimeTillNextRun;
                      time = time - schedulerIntervalMins;
                      task.TimeTillNextRun = time;
                      if (time <= 0)
                      {
                         tasksToExecute.Add(task);
                      }
                   }
                }
             }
             catch (Exception e)
             {
                Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.GetNextTasksToExecute :: {0}", e);
             }
          }
          return tasksToExecute;
       }

       private void ExecuteScheduledTasks(object source, ElapsedEventArgs e)
       {
          try
          {
             Logger.Scheduler.InfoFormat("@@ Scheduler TRIGGERED @ {0}", e.SignalTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
             ArrayList tasksToExecute = GetNextTasksToExecute();
             foreach (ScheduleTask task in tasksToExecute)
             {
                ScheduleTask taskRef = task;
                Thread thread = new Thread(() => TaskExecuteThread(taskRef));
                thread.Start();
             }
          }
          catch (Exception ex)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.ExecuteScheduleTasks :: {0}", ex);
          }
       }

       private void TaskExecuteThread(ScheduleTask task)
       {
          lock (schedulerTasksLock)
          {
             // disabled or deleted since it was picked to run
             if (task.State != ScheduleTaskState.SCHEDULED)
             {
                return;
             }
             task.State = ScheduleTaskState.RUNNING;
             task.LastRunStartTime = DateTime.Now;
             LogScheduleTaskStateChange(task);
          }
          try
          {
             task.Callback.TaskToExecute(task.TaskId, task.TaskName, task.IntervalMins);
          }
          catch (Exception e)
          {
             Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.TaskExecuteThread :: {0}", e);
          }
          task.LastRunEndTime = DateTime.Now;
          lock (schedulerTasksLock)
          {
             if (task.State == ScheduleTaskState.RUNNING_DELETE_REQ)
             {
                task.State = ScheduleTaskState.SCHEDULED;
                schdManager.DeleteScheduleTask(task.TaskId);
             }
             else if (task.State == ScheduleTaskState.RUNNING_DISABLE_REQ)
             {
                task.State = ScheduleTaskState.DISABLED;
             }
             else
             {
                task.State = ScheduleTaskState.SCHEDULED;
             }
             LogScheduleTaskStateChange(task);
          }
       }

       private void LogScheduleTaskStateChange(ScheduleTask task)
       {
          Logger.Scheduler.InfoFormat("# STATE Change : '{0}' @ {1} <<Task :: Id : {2},  Name : {3},  Interval : {4}>>",
                                      task.State, DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"), task.TaskId, 
                                      task.TaskName, task.IntervalMins);
       }
    }
}
