/*
 * Lists scheduled task states from 0 to 5; the default 0 means DO_NOT_EXIST.
 */
namespace Agent.Schedule
{
    public enum ScheduleTaskState
    {
        DO_NOT_EXIST = 0,
        DISABLED = 1,
        SCHEDULED = 2,
        RUNNING = 3,
        RUNNING_DISABLE_REQ = 4,
        RUNNING_DELETE_REQ = 5
    }
}
