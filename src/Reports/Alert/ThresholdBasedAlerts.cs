using Agent;
using Agent.Log;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agent.Reports.Alert
{
    public class ThresholdBasedAlerts
    {
        public long ThresholdCount;
        protected Dictionary<String, Queue<Agent.ProcessMonitor.Event>> ThresholdMatrix = new Dictionary<String, Queue<Agent.ProcessMonitor.Event>>();
        //time interval is in minutes
        public long ThresholdTime = 1;        
        protected static long randomizerCount;
        public ThresholdBasedAlerts(Hashtable threshConf)
        {
            this.ThresholdCount = (long)threshConf["THRESH_COUNT"]; 
            this.ThresholdTime = (long)threshConf["TIME_INTERVAL"];            
        }

        public virtual bool CheckAbnormality(Agent.ProcessMonitor.Event evt, String key)
        {
            if(this.ThresholdMatrix.ContainsKey(key))
            {
                Queue<Agent.ProcessMonitor.Event> evtQueue = this.ThresholdMatrix[key];
                evtQueue.Enqueue(evt);
                Logger.Event.InfoFormat("added to queue for {0}. queue size {1}", key, evtQueue.Count);
                long currentTime = (long)(evt.eventMap["OriginatingTime"]);
                long removedFromQueue = 0;
                while (currentTime - (long)evtQueue.Peek().eventMap["OriginatingTime"] > (this.ThresholdTime * 60))
                {
                    removedFromQueue++;
                    evtQueue.Dequeue();
                }
                Logger.Event.InfoFormat("dequeued {0} events", removedFromQueue);
                if(evtQueue.Count>=this.ThresholdCount)
                {
                    Queue<Agent.ProcessMonitor.Event> evts = new Queue<Agent.ProcessMonitor.Event>(evtQueue);
                    ThresholdMatrix.Remove(key);
                    evt.eventMap["TUID"] = (System.DateTime.Now.Ticks/1000).ToString() + getCountString();
                    evt.eventMap["AlertDisplay"] = true;

                    foreach(Agent.ProcessMonitor.Event thresholdEvent in evts)
                    {
                        thresholdEvent.eventMap["TUID"] = (string)evt.eventMap["TUID"];
                    }

                    evt.eventMap.Add("SuspiciousEvents", evts);
                    return true;
                }
                return false;
            }
            else
            {
                Queue<Agent.ProcessMonitor.Event> evts = new Queue<Agent.ProcessMonitor.Event>();
                evts.Enqueue(evt);
                this.ThresholdMatrix.Add(key, evts);
                return false;
            }
        }

        protected static string getCountString()
        {
            string countStr;
            if (randomizerCount < 10)
            {
                countStr = "00" + randomizerCount;
            }
            else if (randomizerCount < 100)
            {
                countStr = "0" + randomizerCount;
            }
            else if (randomizerCount < 1000)
            {
                countStr = "" + randomizerCount;
            }
            else
            {
                randomizerCount = 0;
                countStr = getCountString();
            }
            randomizerCount++;
            return countStr;
        }
        
    }

    public class SameUser : ThresholdBasedAlerts
    {
        
        public SameUser(Hashtable threshConf)
            : base(threshConf) {  }

        public override bool CheckAbnormality(Agent.ProcessMonitor.Event evt, String key)
        {
            return base.CheckAbnormality(evt, evt.UserSID());   
        }
        
    }

    public class SameProcess : ThresholdBasedAlerts
    {
        public SameProcess(Hashtable threshConf)
            : base(threshConf) {  }

        public override bool CheckAbnormality(Agent.ProcessMonitor.Event evt, String key)
        {
            return base.CheckAbnormality(evt, evt.ImageFileName());
        }
    }

    public class AnySource : ThresholdBasedAlerts
    {
        public AnySource(Hashtable threshConf)
            : base(threshConf) {  }

        public override bool CheckAbnormality(Agent.ProcessMonitor.Event evt, String key)
        {
            return base.CheckAbnormality(evt, "ALL_EVENTS");
        }
    }
}
