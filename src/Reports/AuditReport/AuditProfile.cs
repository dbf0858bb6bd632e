/*
 * Declares the audit ReportProfile, whose Validate adds profile data only to events that the base
 * validation accepts.
 */
using System;
using Agent.Reports;
using Agent.ProcessMonitor;

namespace Agent.Reports.AuditReport
{
    public class AuditProfile : ReportProfile
    {
        /// <summary>
        /// The parameterless constructor is private, so outside code can build profiles only from a
        /// JSON string.
        /// </summary>
        private AuditProfile()
            : base()
        {

        }

        public AuditProfile(String jsonString)
            : base(jsonString)
        {
        }

        public override bool Validate(Event evt)
        {
            bool result = base.Validate(evt);
            if (result)
            {
                SetProfileData(evt);
            }

            return result;
        }
    }
}
