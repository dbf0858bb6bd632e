/*
 * Implementers receive a task's id, name and interval through one method.
 */
namespace Agent.Schedule
{
    public interface ScheduleTaskCallback
    {
        void TaskToExecute(int taskId, string taskName, int interval);
    }
}
