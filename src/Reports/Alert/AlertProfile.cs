using System;
using System.Collections;
using Agent.Common;
using Agent.Constants;
using Agent.ProcessMonitor;

namespace Agent.Reports.Alert
{
    // A profile whose matching events raise an alert, at once or past a threshold
    public class AlertProfile : ReportProfile
    {
        private long severity;
        private bool isEmailNotificationEnabled;
        private ThresholdBasedAlerts threshold;

        public AlertProfile(String jsonString)
            : base(jsonString)
        {
            profileType = ProfileType.AlertProfile;
            if (profileData.ContainsKey(FapText.AlertConfigurations))
            {
                Hashtable alertConf = JsonAPI.JsonToHashtable(profileData[FapText.AlertConfigurations].ToString());
                severity = Convert.ToInt64(alertConf[FapText.Severity]);
                isEmailNotificationEnabled = Convert.ToBoolean(alertConf[FapText.IsEmailNotificationEnabled]);
                if (alertConf.ContainsKey(FapText.Threshold_Conf))
                {
                    Hashtable threshConf = JsonAPI.JsonToHashtable(alertConf[FapText.Threshold_Conf].ToString());
                    if ((bool)threshConf[FapText.IsThresholdEnabled])
                    {
                        Type sourceType = Type.GetType(typeof(ThresholdBasedAlerts).Namespace + "." + threshConf[FapText.SourceType]);
                        threshold = (ThresholdBasedAlerts)Activator.CreateInstance(sourceType, new object[] { threshConf });
                    }
                }
            }
        }

        public override bool Validate(Event evt)
        {
            bool result = base.Validate(evt);
            if (result)
            {
                SetProfileData(evt);
                evt.eventMap[EventVariable.Severity] = severity;
                evt.eventMap[EventVariable.IsEmailNotificationEnabled] = isEmailNotificationEnabled;
                if (threshold != null)
                {
                    evt.eventMap[EventVariable.ThresholdCount] = threshold.ThresholdCount;
                    result = threshold.CheckAbnormality(evt, null);
                }
            }
            return result;
        }
    }
}
