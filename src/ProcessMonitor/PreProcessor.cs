using Agent.Common;
using Agent.Constants;
using Agent.Reports.AuditReport;
using Agent.Reports.Exclude;

namespace Agent.ProcessMonitor
{
    public static class PreProcessor
    {
        // false for an event that is excluded (system events and exclude rules); else fills in its client
        public static bool PreProcessEvent(Event evt)
        {
            if (ExcludeConf.Matches(evt))
            {
                return false;
            }
            EventSourceResolver.Instance.GetSourceIP(evt);
            return true;
        }

        // the driver names the process by its device path; make it a local path
        public static void ConvertImageProcessName(Event evt)
        {
            string imageFileName = evt.ImageFileName();
            if (imageFileName != null)
            {
                evt.eventMap[EventVariable.ProcessName] = DeviceDriverUtil.getLocalPath(imageFileName);
            }
        }
    }
}
