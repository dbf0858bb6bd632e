/*
 * Provides one shared ScheduleManager that fronts a single Scheduler built with
 * MIN_SCHEDULE_INTERVAL_MINS. Its task methods pass straight through to that Scheduler and return
 * its results. Start launches the Scheduler and then creates and enables the tasks listed in
 * ..\conf\SchedulerTasks.xml.
 */
using System;
using System.Collections.Concurrent;
using Agent.Log;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace Agent.Schedule
{
    public sealed class ScheduleManager
    {
        const int MIN_SCHEDULE_INTERVAL_MINS = 1;

        //Singleton
        private static volatile ScheduleManager instance;
        /// <summary>
        /// Lock for the double-checked creation in Instance; because the instance field is
        /// volatile, the second null check sees a fully built object.
        /// </summary>
        private static object syncRoot = new Object();
        private volatile Scheduler intervalScheduler;

        //Constructor
        private ScheduleManager()
        {
            // The Scheduler receives the minimum interval and this manager.
            intervalScheduler = new Scheduler(MIN_SCHEDULE_INTERVAL_MINS, this);
            try
            {
                // The path is relative to the process working directory. A failure to create the
                // folder is logged, and construction still completes.
                if(!Directory.Exists("..\\SchedulerTasks"))
                {
                    Logger.Scheduler.InfoFormat("Creating scheduler tasks folder : '{0}'", "..\\SchedulerTasks");
                    Directory.CreateDirectory("..\\SchedulerTasks");
                }
            } 
            catch(Exception e) 
            {
                Logger.Scheduler.ErrorFormat("EXCEPTION while creating scheduler tasks folder '{0}'\n{1}", "..\\SchedulerTasks", e);
            }
        }

        /// <summary>
        /// The lock is taken only while instance is null, and the inner check stops two threads
        /// that both saw null from building two managers.
        /// </summary>
        public static ScheduleManager Instance
        {
            get 
            {
                if (instance == null) 
                {
                    lock (syncRoot) 
                    {
                        if (instance == null)
                            instance = new ScheduleManager();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Tasks are loaded after the Scheduler starts, so they are added to a scheduler that is
        /// already running.
        /// </summary>
        public void Start() 
        {
            Logger.Scheduler.InfoFormat("ScheduleManager started @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
            intervalScheduler.Start();
            LoadTasksFromXMLFile();
       }

        public void Stop() 
        {

        }

        public int CreateScheduleTask(int taskId, string taskName, int intervalMins, ScheduleTaskCallback callback) 
        {
            return intervalScheduler.AddScheduleTask(taskId, taskName, intervalMins, callback);
        }

        public int CreateScheduleTask(ScheduleTask task)
        {
            return intervalScheduler.AddScheduleTask(task);
        }

        public int CreateAndEnableScheduleTask(int taskId, string taskName, int intervalMins, ScheduleTaskCallback callback)
        {
            return intervalScheduler.AddAndEnableScheduleTask(taskId, taskName, intervalMins, callback);
        }

        public int CreateAndEnableScheduleTask(ScheduleTask task)
        {
            return intervalScheduler.AddAndEnableScheduleTask(task);
        }

        public bool DeleteScheduleTask(int taskId) 
        {
            return intervalScheduler.DeleteScheduleTask(taskId);
        }

        public bool EnableScheduleTask(int taskId) 
        {
            return intervalScheduler.EnableScheduleTask(taskId);
        }

        public bool DisableScheduleTask(int taskId) 
        {
            return intervalScheduler.DisableScheduleTask(taskId);
        }

        public int GetTotalScheduledTasks() 
        {
            return intervalScheduler.TotalScheduledTask;
        }

        public ScheduleTaskState GetScheduleTaskState(int taskId) 
        {
            return intervalScheduler.GetScheduleTaskState(taskId);
        }

        /// <summary>
        /// Expects a ScheduleTasks root holding serialized ScheduleTask elements, and no external
        /// resources are resolved. A missing file or bad XML, including any DTD, which the reader
        /// settings refuse, is logged and no tasks are loaded. A single task that fails to be
        /// created is logged, and the remaining tasks still load.
        /// </summary>
        private void LoadTasksFromXMLFile() 
        {
            try 
            {
                XmlSerializer ser = new XmlSerializer(typeof(ScheduleTask[]), new XmlRootAttribute("ScheduleTasks"));
                ScheduleTask[] tasks;
                using (FileStream stream = new FileStream("..\\conf\\SchedulerTasks.xml", FileMode.Open))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    tasks = (ScheduleTask[])ser.Deserialize(reader);
                }
                foreach(ScheduleTask task in tasks) 
                {
                    try 
                    {
                        CreateAndEnableScheduleTask(task);
                    } 
                    catch (Exception e)
                    {
                        Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.InitTasksFromXMLFile :: {0}", e);
                    }
                }
            }
            catch (Exception e) 
            {
                Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleManager.InitTasksFromXMLFile :: {0}", e);
            }
        }
    }
}
