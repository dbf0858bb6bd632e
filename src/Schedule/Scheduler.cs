/*
 * Runs periodic callbacks from one repeating timer whose period is the scheduler interval in
 * minutes. Tasks live in a dictionary keyed by task id and guarded by a single lock object, and
 * every state change is made under that lock and logged. On each tick, GetNextTasksToExecute
 * counts every SCHEDULED task down by the interval and collects those that reach zero, and
 * ExecuteScheduledTasks starts one thread per collected task. TaskExecuteThread moves the task to
 * RUNNING, calls its callback outside the lock, then settles any disable or delete request that
 * arrived during the run. Tasks start DISABLED and only run after being enabled and after Start
 * has created the timer.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using System.Timers;
using System.Collections;
using System.Collections.Generic;

using Agent.Constants;
using Agent.Log;
using Agent.Common;
using Agent.Communication;
using Agent.Reports;
using Agent.Reports.Exclude;

namespace Agent.Schedule
{
    //
    //  Task Scheduler
    //
    public class Scheduler
    {
        /// <summary>
        /// Receives deletions that were requested while a task was running, once that run has
        /// finished.
        /// </summary>
        private volatile ScheduleManager schdManager;
        /// <summary>
        /// Used both as the timer period and as the step subtracted from each task's countdown on
        /// every tick, so task intervals are effectively rounded up to whole ticks.
        /// </summary>
        private volatile int schedulerIntervalMins;
        /// <summary>
        /// Keyed by TaskId, so ids must be unique; both AddScheduleTask overloads reject a second
        /// task with an id already present.
        /// </summary>
        private volatile Dictionary<int, ScheduleTask> schedulerTasks;
        /// <summary>
        /// The one lock for the dictionary and for every task's State, shared by the public
        /// methods, the timer tick and the task threads.
        /// </summary>
        private volatile object schedulerTasksLock = new Object();

        private Thread schedulerThread;
        /// <summary>
        /// Created on schedulerThread after Start and null before that, which is why Stop checks
        /// it.
        /// </summary>
        private volatile System.Timers.Timer scheduleTimer;


        //
        //  'schedulerIntervalMins' is the interval time after which 
        //  Task Scheduler will be waking up to look for tasks that need to run.
        //
        public Scheduler(int schedulerIntervalMins, ScheduleManager schdManager)
        {
            this.schedulerIntervalMins = schedulerIntervalMins;
            this.schdManager = schdManager;
            this.schedulerTasks = new Dictionary<int, ScheduleTask>();
        }

        /// <summary>
        /// Returns at once. The new thread only creates and enables the timer and then ends, and
        /// the timer keeps firing on its own afterwards.
        /// </summary>
        public void Start()
        {
            schedulerThread = new Thread(SchedulerThread);
            schedulerThread.Start();
        }

        /// <summary>
        /// Only prevents future ticks. Task threads already started run to completion, and task
        /// states are left unchanged.
        /// </summary>
        public void Stop()
        {
            if (scheduleTimer != null)
            {
                this.scheduleTimer.Stop();
            }
        }

        public int TotalScheduledTask
        {
            get
            {
                return schedulerTasks.Count;
            }
        }

        /// <summary>
        /// Registers a new task in DISABLED state and returns its id. It returns -1 when the id
        /// already exists or construction fails; the exception is logged, not thrown.
        /// </summary>
        public int AddScheduleTask(int taskId, string taskName, int intervalMins, ScheduleTaskCallback callback)
        {
            var ret = -1;
            try
            {
                var task = new ScheduleTask(taskId, taskName, intervalMins, callback);
                lock (schedulerTasksLock)
                {
                    if (schedulerTasks.ContainsKey(taskId))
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

        /// <summary>
        /// Same as the overload above for a task built elsewhere. The task is stored as given,
        /// keeping its current state and countdown.
        /// </summary>
        public int AddScheduleTask(ScheduleTask task)
        {
            var ret = -1;
            try
            {
                lock (schedulerTasksLock)
                {
                    if (schedulerTasks.ContainsKey(task.TaskId))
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

        /// <summary>
        /// Once the add succeeds, the id is returned whether or not enabling changed the state.
        /// </summary>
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

        /// <summary>
        /// A task that is not running is removed now and true is returned. A running task, or one
        /// already marked for disable or delete, is only marked RUNNING_DELETE_REQ and false is
        /// returned; TaskExecuteThread completes the removal after the callback returns. An unknown
        /// id returns false.
        /// </summary>
        public bool DeleteScheduleTask(int taskId)
        {
            var ret = false;
            try
            {
                lock (schedulerTasksLock)
                {
                    if (schedulerTasks.ContainsKey(taskId))
                    {
                        var task = schedulerTasks[taskId];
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

        /// <summary>
        /// Only a DISABLED task becomes SCHEDULED; any other state, including a running one, is
        /// left alone and false is returned. The countdown is kept, so a freshly constructed task
        /// with countdown 0 runs on the next tick.
        /// </summary>
        public bool EnableScheduleTask(int taskId)
        {
            var ret = false;
            try
            {
                lock (schedulerTasksLock)
                {
                    if (schedulerTasks.ContainsKey(taskId))
                    {
                        var task = (ScheduleTask)schedulerTasks[taskId];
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

        /// <summary>
        /// A SCHEDULED task becomes DISABLED at once and true is returned. A running task is marked
        /// RUNNING_DISABLE_REQ and false is returned, and TaskExecuteThread disables it after the
        /// callback. A pending delete request is not downgraded, and a disabled task stays as it
        /// is.
        /// </summary>
        public bool DisableScheduleTask(int taskId)
        {
            var ret = false;
            try
            {
                lock (schedulerTasksLock)
                {
                    if (schedulerTasks.ContainsKey(taskId))
                    {
                        var task = schedulerTasks[taskId];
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

        /// <summary>
        /// An unknown id reports DO_NOT_EXIST, the same state a deleted task is given, so the two
        /// cases look alike to callers.
        /// </summary>
        public ScheduleTaskState GetScheduleTaskState(int taskId)
        {
            lock (schedulerTasksLock)
            {
                if (!schedulerTasks.ContainsKey(taskId))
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

                // System.Timers.Timer takes milliseconds, so a 5 minute interval becomes 5 * 1000
                // * 60 = 300000. The timer repeats by default and raises Elapsed on pool threads,
                // so the ticks do not depend on this thread, which ends right after.
                this.scheduleTimer = new System.Timers.Timer(this.schedulerIntervalMins * 1000 * 60);
                scheduleTimer.Elapsed += new ElapsedEventHandler(ExecuteScheduledTasks);
                scheduleTimer.Enabled = true;
            }
            catch (Exception e)
            {
                Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.SchedulerThread :: {0}", e);
            }
        }

        /// <summary>
        /// Runs under the lock so that countdowns and states are read consistently with any
        /// concurrent enable, disable or delete. Only SCHEDULED tasks count down; a running or
        /// disabled task keeps its countdown until it is scheduled again.
        /// </summary>
        private ArrayList GetNextTasksToExecute()
        {
            var tasks = new ArrayList();
            lock (schedulerTasksLock)
            {
                try
                {
                    foreach (var keyPair in schedulerTasks)
                    {
                        var task = keyPair.Value;
                        if (task.IsScheduled)
                        {
                            // calculating the time remaining to run this task.
                            var timeleft = task.TimeTillNextRun;
                            // Example with a 10 minute scheduler and a 30 minute task: a fresh
                            // task at 0 goes to -10, runs at once, and the property resets it to
                            // 30; it then goes 20, 10, 0, so it runs every third tick. A 25 minute
                            // task goes 25, 15, 5, -5 and therefore runs every 30 minutes.
                            timeleft -= schedulerIntervalMins;

                            // is it time to run this task?
                            task.TimeTillNextRun = timeleft;
                            // The local value decides, not the stored one. TimeTillNextRun
                            // replaces zero or less with the full interval, so reading the
                            // property back would never show a due task.
                            if (timeleft <= 0)
                            {
                                // add this task to execute-list no matter if the interval is negative or 0.
                                // because negative means the scheduler thread wasn't able to pick up the schedule
                                // without delay, could be due to some other processing. In such case it is important
                                // to run the task in order to keep sync.
                                tasks.Add(task);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.GetNextTasksToExecute :: {0}", e);
                }
            }
            return tasks;
        }

        /// <summary>
        /// Runs on a pool thread at each tick. Each due task gets its own thread, so a slow
        /// callback does not hold up the other due tasks.
        /// </summary>
        private void ExecuteScheduledTasks(System.Object source, ElapsedEventArgs e)
        {
            try
            {
                Logger.Scheduler.InfoFormat("@@ Scheduler TRIGGERED @ {0}", e.SignalTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));

                // getting the list of scheduled tasks needed to be executed right now.
                var tasksToRun = GetNextTasksToExecute();

                // executing the tasks one by one
                foreach (ScheduleTask task in tasksToRun)
                {
                    // Copies the loop variable so that each lambda keeps the task of its own
                    // iteration.
                    ScheduleTask taskRef = task;
                    var executeThread = new Thread(() => this.TaskExecuteThread(taskRef));
                    executeThread.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.ExecuteScheduleTasks :: {0}", ex);
            }
        }

        /// <summary>
        /// The state is checked again under the lock because the task may have been disabled or
        /// deleted between selection and this thread starting; in that case the task does not run.
        /// While it is RUNNING, IsScheduled is false, so later ticks neither count it down nor
        /// start it again. A run longer than its interval therefore delays the next run instead of
        /// overlapping it.
        /// </summary>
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

            // calling task's callback
            try
            {
                // Called outside the lock so a long callback blocks neither the scheduler nor
                // state changes to other tasks. Any exception is logged, so the state below is
                // always restored.
                task.Callback.TaskToExecute(task.TaskId, task.TaskName, task.IntervalMins);
            }
            catch (Exception e)
            {
                Logger.Scheduler.ErrorFormat("EXCEPTION :: Scheduler.TaskExecuteThread :: {0}", e);
            }

            task.LastRunEndTime = DateTime.Now;

            lock (schedulerTasksLock)
            {
                // delete check
                if (task.State == ScheduleTaskState.RUNNING_DELETE_REQ)
                {
                    // Moving off RUNNING_DELETE_REQ first matters if the manager routes back to
                    // DeleteScheduleTask here, which only re-marks a task in a running state but
                    // removes a SCHEDULED one. A lock is reentrant for the thread holding it, so
                    // such a nested call does not deadlock.
                    task.State = ScheduleTaskState.SCHEDULED;
                    schdManager.DeleteScheduleTask(task.TaskId);
                }
                // disable check
                else if (task.State == ScheduleTaskState.RUNNING_DISABLE_REQ)
                {
                    // A disable requested during the run takes effect now, so the task is not
                    // picked up on later ticks.
                    task.State = ScheduleTaskState.DISABLED;
                }
                else
                {
                    task.State = ScheduleTaskState.SCHEDULED;
                }

                LogScheduleTaskStateChange(task);
            }
        }

        // printing the log
        private void LogScheduleTaskStateChange(ScheduleTask task)
        {
            Logger.Scheduler.InfoFormat("# STATE Change : '{0}' @ {1} <<Task :: Id : {2},  Name : {3},  Interval : {4}>>",
                    task.State,
                    DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"),
                    task.TaskId,
                    task.TaskName,
                    task.IntervalMins);
        }
    }

    // Scheduled Task
    //
    #region dataStructures
    public class ScheduleTask
    {
        /// <summary>
        /// The fields are volatile because the timer, the task threads and callers touch them from
        /// different threads; the scheduler makes its state and countdown updates under its own
        /// lock.
        /// </summary>
        private volatile int scheduleTaskId;
        private volatile string scheduleTaskName;
        private volatile int scheduleIntervalMins;
        private volatile int timeTillNextRunMins;
        private volatile ScheduleTaskState scheduleTaskState;
        private volatile ScheduleTaskCallback callback;

        // for serializability purpose
        private volatile string callbackClass;
        private static volatile int totalTaskCreated;

        /// <summary>
        /// Parameterless constructor as XmlSerializer requires. An id and interval of -1 mark the
        /// task as incomplete, so State refuses anything but DISABLED until both are set and a
        /// callback exists.
        /// </summary>
        public ScheduleTask()
        {
            this.scheduleTaskId = -1;
            this.scheduleIntervalMins = -1;
            this.timeTillNextRunMins = -1;
            this.scheduleTaskState = ScheduleTaskState.DISABLED;
            totalTaskCreated++;
        }

        /// <summary>
        /// Starts DISABLED with a countdown of 0, so once enabled the task runs on the first tick.
        /// </summary>
        public ScheduleTask(int taskId, string scheduleTaskName, int intervalMins, ScheduleTaskCallback callback)
        {
            this.scheduleTaskId = taskId;
            this.scheduleTaskName = scheduleTaskName;
            this.callback = callback;
            this.scheduleIntervalMins = intervalMins;
            this.timeTillNextRunMins = 0;
            this.scheduleTaskState = ScheduleTaskState.DISABLED;
            if (callback != null)
            {
                this.callbackClass = callback.GetType().FullName;
            }
            totalTaskCreated++;
        }

        public int TaskId
        {
            get { return scheduleTaskId; }
            set { scheduleTaskId = value; }
        }

        public string TaskName
        {
            get { return scheduleTaskName; }
            set { scheduleTaskName = value; }
        }

        /// <summary>
        /// Setting the interval also restarts the countdown at the full interval.
        /// </summary>
        public int IntervalMins
        {
            get { return scheduleIntervalMins; }
            set
            {
                scheduleIntervalMins = value;
                timeTillNextRunMins = value;
            }
        }

        public bool IsScheduled
        {
            get
            {
                return scheduleTaskState == ScheduleTaskState.SCHEDULED;
            }
        }

        [XmlIgnoreAttribute]
        public ScheduleTaskState State
        {
            get
            {
                return scheduleTaskState;
            }
            set
            {
                // Any requested state becomes DISABLED, with an error logged, while the callback
                // is missing or the id or interval is still -1.
                if (callback == null ||
                    scheduleTaskId == -1 ||
                    scheduleIntervalMins == -1)
                {
                    Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleTask.State :: scheduleTaskId/callback/scheduleIntervalMins is null");
                    this.scheduleTaskState = ScheduleTaskState.DISABLED;
                    return;
                }
                this.scheduleTaskState = value;
            }
        }

        [XmlIgnoreAttribute]
        public ScheduleTaskCallback Callback
        {
            get { return callback; }
            // Also records the callback's full type name for serialization. The value must not be
            // null, because GetType is called on it.
            set
            {
                callback = value;
                callbackClass = callback.GetType().FullName;
            }
        }

        public string CallbackClass
        {
            get { return callbackClass; }
            // Rebuilds the callback from a stored type name, as when the task is deserialized.
            // Type.GetType with a name that lacks an assembly only finds types in the calling
            // assembly or the core library; if nothing is found, the callback stays as it was. The
            // type needs a public parameterless constructor for Activator.CreateInstance.
            set
            {
                callbackClass = value;
                var type = Type.GetType(callbackClass);
                if (type != null)
                {
                    callback = (ScheduleTaskCallback)Activator.CreateInstance(type);
                }
            }
        }

        // task runtime stats
        [XmlIgnoreAttribute]
        public DateTime LastRunStartTime { get; set; }

        [XmlIgnoreAttribute]
        public DateTime LastRunEndTime { get; set; }

        /// <summary>
        /// The countdown in minutes. A value of zero or less is stored as the full interval, so
        /// after a due tick the next countdown starts over; for example, -5 with a 25 minute
        /// interval becomes 25.
        /// </summary>
        [XmlIgnoreAttribute]
        public int TimeTillNextRun
        {
            get
            {
                return timeTillNextRunMins;
            }
            set
            {
                this.timeTillNextRunMins = value <= 0 ? this.scheduleIntervalMins : value;
            }
        }
    }
    #endregion
}
