using System;
using System.Collections;

using Agent.Common;

namespace Agent.Reports.ServerReport
{
    class ReportsScheduler
    {        
        protected DateTime NextRunTime;
        protected DayOfWeek DayOfTheWeek;        
        protected Int64 Hour;
        protected Int64 Date;
        protected Int64 Minutes;

        protected ReportsScheduler(string _scheduleInfo)
        {
            Hashtable htemp = JsonAPI.JsonToHashtable(_scheduleInfo);
            foreach (DictionaryEntry de in htemp)
            {
                string key = de.Key.ToString();
                if (key.Equals("hour"))
                {
                    Hour = (Int64)de.Value;
                }
                else if (key.Equals("date"))
                {
                    Date = (Int64)de.Value;
                }
                else if (key.Equals("dayoftheweek"))
                {
                    DayOfTheWeek = (DayOfWeek)Enum.ToObject(typeof(DayOfWeek), de.Value);
                }
                else if (key.Equals("minute"))
                {
                    Minutes = (Int64)de.Value;
                }
            }
        }

        public DateTime GetNextRunTime()
        {
            return NextRunTime;
        }
        
        public virtual DateTime SetNextRunTime()
        {
            return DateTime.UtcNow;
        }
    }
    
    class DailyScheduler:ReportsScheduler
    {
        public DailyScheduler(string _scheduleInfo)
            : base(_scheduleInfo)
        {
            NextRunTime = DateTime.Now.Date.AddHours(Hour);

            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(1);
            }
        }

        public override DateTime SetNextRunTime()
        {

            NextRunTime = NextRunTime.AddDays(1);
            return NextRunTime;
        }
    }
    
    class WeeklyScheduler:ReportsScheduler
    {
        public WeeklyScheduler(string _scheduleInfo) : base(_scheduleInfo) 
        {
            NextRunTime = DateTime.Now.Date.Subtract(new TimeSpan((int)System.DateTime.Now.DayOfWeek, 0, 0, 0)).AddDays((int)DayOfTheWeek).AddHours(Hour);
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddDays(7);
            }
        }
        

        public override DateTime SetNextRunTime()
        {
            NextRunTime = NextRunTime.AddDays(7);
            return NextRunTime;
        }
    }
    
    class MonthlyScheduler : ReportsScheduler
    {

        public MonthlyScheduler(string _scheduleInfo)  : base(_scheduleInfo) 
        {
            NextRunTime = DateTime.Now.Date.Subtract(new TimeSpan(System.DateTime.Now.Day - 1, 0, 0, 0)).AddDays(Date - 1).AddHours(Hour);
            
            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddMonths(1);
            }
        }

        public override DateTime SetNextRunTime() 
        {
            // from the first of the next month, so that a day cut to a short month's end is not kept
            NextRunTime = NextRunTime.Date.AddDays(1 - NextRunTime.Day).AddMonths(1);
            NextRunTime = NextRunTime.AddDays(Math.Min(Date, DateTime.DaysInMonth(NextRunTime.Year, NextRunTime.Month)) - 1).AddHours(Hour);
            return NextRunTime;
        }
    }

    class HourlyScheduler : ReportsScheduler
    {

        public HourlyScheduler(string _scheduleInfo)
            : base(_scheduleInfo)
        {
            NextRunTime = DateTime.Now.Subtract(new TimeSpan(0, System.DateTime.Now.Minute, System.DateTime.Now.Second)).AddMinutes(Minutes);

            if (NextRunTime.CompareTo(DateTime.Now) < 0)
            {
                NextRunTime = NextRunTime.AddHours(1);
            }
        }

        public override DateTime SetNextRunTime() 
        {
            NextRunTime = NextRunTime.AddHours(1);
            return NextRunTime;
        }
    }

    class Ondemand : ReportsScheduler
    {
        public Ondemand(string _scheduleInfo)
            : base(_scheduleInfo)
        {
            NextRunTime = new DateTime();
        }

        public override DateTime SetNextRunTime()
        {
            return NextRunTime;
        }
    }
}
