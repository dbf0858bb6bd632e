/*
 * One exclude rule read from configuration and applied by reflection. The rule names an Event
 * method that supplies the value to test and an Operators method that compares it with the
 * configured value. isValidEvent reports whether the event survives the rule.
 */
using System;
using System.Collections;
using Agent.Constants;
using Agent.ProcessMonitor;
using Agent.Log;

namespace Agent.Reports.Exclude
{
    public class ExcludeRule
    {

        #region Instance Variable Declarations

        private string ruleType;
        private Operations operation;
        private object value;

        #endregion


        #region Instance Methods

        /// <summary>
        /// CONDITION must be a boxed long for the unboxing cast to succeed; keys other than RULE,
        /// CONDITION and VALUE are ignored.
        /// </summary>
        public ExcludeRule(Hashtable rule)
        {
            foreach (DictionaryEntry entry in rule)
            {
                if ((string)entry.Key == "RULE")
                    ruleType = (string)entry.Value;
                else if ((String)entry.Key == "CONDITION")
                    operation = (Operations)System.Enum.ToObject(typeof(Operations), (long)entry.Value);
                else if ((String)entry.Key == "VALUE")
                    value = entry.Value;
            }
            Logger.ReportConfig.InfoFormat("Added Exclude Rule: RuleType:{0}, Operation:{1}, value:{2}", ruleType, operation.ToString(), value);
        }

        /// <summary>
        /// Calls the parameterless Event method named by ruleType, then the Operators method named
        /// after the operation, and negates its answer. Example: StartsWith with value C:\Temp
        /// against c:\temp\a.txt returns true, so the event is invalid. Any exception, such as an
        /// unknown method name, keeps the event.
        /// </summary>
        public bool isValidEvent(Event evt)
        {
            bool excludeEvent = false;
            try
            {
                Type eventType = Type.GetType("Agent.ProcessMonitor.Event");
                System.Reflection.MethodInfo mi = eventType.GetMethod(ruleType);
                object ruleValue = mi.Invoke(evt, null);
                Type operatorsType = Type.GetType("Agent.Reports.Exclude.Operators");
                mi = operatorsType.GetMethod(operation.ToString());
                excludeEvent = (bool)mi.Invoke(null, new object[] { ruleValue, value });
            }
            catch (Exception ex)
            {
                Logger.Event.InfoFormat("Exception in exclude rule matching. {0}", ex.ToString());
            }
            return !excludeEvent;
        }

        #endregion
    }

}
