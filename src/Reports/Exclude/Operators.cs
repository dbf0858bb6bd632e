/*
 * Comparison methods that exclude rules find by name; each takes the event's value and then the
 * rule's value, and returns true when the event should be excluded.
 */
using System;
using System.Text.RegularExpressions;
using Agent.Log;

namespace Agent.Reports.Exclude
{
    /*
     * Comparison operators of the exclude rules, looked up by the name of the operation
     */
    public static class Operators
    {
        /// <summary>
        /// Case-insensitive substring test through ToLower on both sides: "Report.DOCX" contains
        /// "docx".
        /// </summary>
        public static bool Contains(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            // A null event value throws here, and isValidEvent catches it, so the event is kept.
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
                excludeEvent = true;
            return excludeEvent;
        }

        /// <summary>
        /// Exact negation of Contains, so an event whose value lacks the text is excluded.
        /// </summary>
        public static bool DoesNotContain(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().ToLower().Contains(secondParam.ToString().ToLower()))
                excludeEvent = true;
            return !excludeEvent;
        }

        /// <summary>
        /// Prefix test that ignores case by ordinal comparison.
        /// </summary>
        public static bool StartsWith(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return excludeEvent;

        }

        public static bool DoesNotStartWith(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().StartsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return !excludeEvent;
        }
        
        public static bool EndsWith(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return excludeEvent;
        }
        public static bool DoesNotEndWith(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().EndsWith(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return !excludeEvent;
        }
        /// <summary>
        /// Whole-string equality ignoring case; non-string values are compared through their
        /// ToString forms, so 5 equals "5".
        /// </summary>
        public static bool IsEqual(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return excludeEvent;
        }
        public static bool NotEqual(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            if (firstParam.ToString().Equals(secondParam.ToString(), StringComparison.OrdinalIgnoreCase))
                excludeEvent = true;
            return !excludeEvent;
        }
        /// <summary>
        /// Unlike the other methods, this match is case-sensitive unless the pattern says
        /// otherwise; an invalid pattern is logged and the event is not excluded.
        /// </summary>
        public static bool MatchesRegex(object firstParam, object secondParam)
        {
            bool excludeEvent = false;
            try
            {
                Match m = Regex.Match(firstParam.ToString(), secondParam.ToString());
                if (m.Success)
                    excludeEvent = true;
            }
            catch (Exception)
            {
                Logger.Event.InfoFormat("Regex invalid pattern");
            }
            return excludeEvent;
        }
    }
}
