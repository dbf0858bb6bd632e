using System;
using System.Xml.Serialization;
using Agent.Log;

namespace Agent.Schedule
{
   /// <summary>
   /// Properties without XmlIgnore are serialized. Callback is not stored; it is rebuilt from
   /// CallbackClass when that is set on load.
   /// </summary>
   public class ScheduleTask
   {
      volatile int scheduleTaskId;
      volatile string scheduleTaskName;
      volatile int scheduleIntervalMins;
      volatile int timeTillNextRunMins;
      volatile ScheduleTaskState scheduleTaskState;
      volatile ScheduleTaskCallback callback;
      volatile string callbackClass;
      static volatile int totalTaskCreated;

      /// <summary>
      /// XmlSerializer needs a parameterless constructor. The -1 values mark id and interval as
      /// unset, and State keeps the task DISABLED until they are set.
      /// </summary>
      public ScheduleTask()
      {
         scheduleTaskId = -1;
         scheduleIntervalMins = -1;
         timeTillNextRunMins = -1;
         scheduleTaskState = ScheduleTaskState.DISABLED;
         totalTaskCreated++;
      }

      public ScheduleTask(int taskId, string scheduleTaskName,
                          int intervalMins, ScheduleTaskCallback callback)
      {
         scheduleTaskId = taskId;
         this.scheduleTaskName = scheduleTaskName;
         this.callback = callback;
         scheduleIntervalMins = intervalMins;
         timeTillNextRunMins = 0;
         scheduleTaskState = ScheduleTaskState.DISABLED;
         if (callback != null)
         {
            callbackClass = callback.GetType().FullName;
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

      public int IntervalMins
      {
         get
         {
            return scheduleIntervalMins;
         }
         set
         {
            scheduleIntervalMins = value;
            // A new interval also resets the countdown to the full value; setting 30 makes
            // TimeTillNextRun 30.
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

      [XmlIgnore]
      public ScheduleTaskState State
      {
         get { return scheduleTaskState; }
         set
         {
            // An incomplete task is forced to DISABLED whatever state is requested.
            if (callback == null || scheduleTaskId == -1 || scheduleIntervalMins == -1)
            {
               Logger.Scheduler.ErrorFormat("EXCEPTION :: ScheduleTask.State :: scheduleTaskId/callback/scheduleIntervalMins is null");
               scheduleTaskState = ScheduleTaskState.DISABLED;
               return;
            }
            scheduleTaskState = value;
         }
      }

      [XmlIgnore]
      public ScheduleTaskCallback Callback
      {
         get { return callback; }
         set
         {
            callback = value;
            // value must not be null, because its type name is read here.
            callbackClass = callback.GetType().FullName;
         }
      }

      public string CallbackClass
      {
         get { return callbackClass; }
         set
         {
            callbackClass = value;
            // Type.GetType resolves a name without an assembly part only in the calling assembly
            // or mscorlib. An unresolved name leaves callback unchanged. The type needs a public
            // parameterless constructor.
            Type type = Type.GetType(callbackClass);
            if (type != null)
            {
               callback = (ScheduleTaskCallback)Activator.CreateInstance(type);
            }
         }
      }

      [XmlIgnore]
      public int TimeTillNextRun
      {
         get { return timeTillNextRunMins; }
         // Zero or a negative value restarts from the full interval; with a 60-minute interval,
         // setting 0 gives 60.
         set { timeTillNextRunMins = (value <= 0) ? scheduleIntervalMins : value; }
      }

      [XmlIgnore]
      public DateTime LastRunStartTime { get; set; }

      [XmlIgnore]
      public DateTime LastRunEndTime { get; set; }
   }
}
