/*
 * Turns file events from registered listeners into per-server audit batches for the forwarder. A
 * processing thread drains events, checks each against every audit and alert profile, and appends
 * matches to an in-memory list per server ID; lists reaching 100 entries, and batches that cannot
 * be sent, are written as numbered files under ..\EventDump\. GetEvents serves queued dump files
 * first, oldest first, then one in-memory server list per call. The static constructor sets up
 * this state, reloads existing dumps and starts the thread, so the first use of the class starts
 * processing.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using Agent.Reports;
using Agent.Reports.AuditReport;
using Agent.ProcessMonitor;


using Agent.Constants;
using Agent.Communication;

using Agent.Common;
using Agent.Log;
using System.Linq;

namespace Agent.ProcessMonitor
{
    public class EventProcessor
    {
        /// <summary>
        /// Number of processing threads started by the static constructor; each gets its own
        /// EventProcessor instance and so its own eventQueue.
        /// </summary>
        static readonly int maxThreadCount;
        /// <summary>
        /// The batch this instance's thread is draining; it is replaced by the queue a listener
        /// returns rather than refilled.
        /// </summary>
        Queue<Event> eventQueue = new Queue<Event>();
        /// <summary>
        /// Copies of the profile tables, replaced whole by UpdateProfiles; readers take the
        /// reference once, so a swap does not disturb a loop already running.
        /// </summary>
        static Dictionary<long, object> AuditProfiles = null;
        static Dictionary<long, object> AlertProfiles = null;
        /// <summary>
        /// Guards the dump counter and the creation, reading and deletion of dump files.
        /// </summary>
        static object syncEventDumpFileRW;

        /// <summary>
        /// Pending audit entries per server ID, each list holding event Hashtables; guarded by
        /// syncEventDataStoreRW.
        /// </summary>
        static Dictionary<long, ArrayList> eventDataTable;

        static object syncEventDataStoreRW;

        /// <summary>
        /// Number used in the next dump file name, EventDump_&lt;n&gt;.txt; it only grows while the
        /// process runs.
        /// </summary>
        static long filesTobeSentCounter;
        /// <summary>
        /// Dump file paths waiting to be sent, in the order they were queued; guarded by
        /// syncFilesToBeSent.
        /// </summary>
        static Queue<string> filesTobeSent;
        /// <summary>
        /// Round-robin queue of listeners with pending events; guarded by syncListenerQueue.
        /// </summary>
        static Queue<EventListener> listenerQueue;
        static readonly object syncFilesToBeSent;
        static readonly object syncListenerQueue;

        static EventProcessor()
        {

            maxThreadCount = 1;
            AuditProfiles = null;
            AlertProfiles = null;
            syncEventDumpFileRW = new object();
            eventDataTable = new Dictionary<long, ArrayList>();
            syncEventDataStoreRW = new object();
            filesTobeSentCounter = 0;
            filesTobeSent = new Queue<string>();
            listenerQueue = new Queue<EventListener>();
            syncFilesToBeSent = new object();
            syncListenerQueue = new object();
            try
            {
                // The dump folder is relative to the current working directory; when it already
                // exists its files are queued for sending before any new dump is written.
                if (!System.IO.Directory.Exists("..\\EventDump\\"))
                {
                    System.IO.Directory.CreateDirectory("..\\EventDump\\");
                }
                else
                {
                    LoadEventDump();
                }
                // Copying means this class iterates its own dictionaries rather than the ones
                // GetProfiles returns.
                AuditProfiles = new Dictionary<long, object>(ReportProfileManager.Audit.GetProfiles());
                AlertProfiles = new Dictionary<long, object>(ReportProfileManager.Alert.GetProfiles());
            }
            catch (System.Exception ep)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor initialization :: {0}", ep);
            }

            // the processing threads start all the same: the profiles come again with the next update
            for (int n = 0; n < maxThreadCount; n++)
            {
                EventProcessor eventProcessor = new EventProcessor();
                System.Threading.Thread processThread = new System.Threading.Thread(eventProcessor.ProcessEvents);
                processThread.Start();
            }
        }
        /// <summary>
        /// Swaps in fresh copies of both profile tables; the two assignments are separate, so a
        /// reader may briefly see the new audit table with the old alert table.
        /// </summary>
        public static void UpdateProfiles()
        {
            AuditProfiles = new Dictionary<long, object>(ReportProfileManager.Audit.GetProfiles());
            AlertProfiles = new Dictionary<long, object>(ReportProfileManager.Alert.GetProfiles());
        }

        public static void RegisterForEventProcessing(EventListener eventListenerObject)
        {
            lock (syncListenerQueue)
            {
                // A listener already waiting is not queued twice, so a listener that registers
                // again keeps a single place in the round-robin.
                if (!listenerQueue.Contains(eventListenerObject))
                {
                    listenerQueue.Enqueue(eventListenerObject);
                    Logger.Event.InfoFormat("Listener [{0}] REGISTERED for event processing", eventListenerObject.ObjectID);
                }
            }
        }

        /// <summary>
        /// Appends the event's map to the list for serverID. When the list reaches 100 entries it
        /// is dumped as one file; on success a new empty list takes its place, so those 100 entries
        /// move to the file queue.
        /// </summary>
        private static void AddEventToAuditDataList(Event evt, long serverID)
        {
            ArrayList evtData;
            lock (syncEventDataStoreRW)
            {
                if (!eventDataTable.ContainsKey(serverID))
                {
                    evtData = new ArrayList();
                    eventDataTable[serverID] = evtData;
                }
                else
                {
                    evtData = eventDataTable[serverID];
                }
                evtData.Add(evt.eventMap);

                // kept in memory, to be sent from there, when they can't be dumped
                if (evtData.Count >= 100 && DumpEvent(serverID, evtData))
                {
                    evtData = new ArrayList();
                    eventDataTable[serverID] = evtData;
                }
            }

        }

        /// <summary>
        /// Queues existing dump files oldest first by creation time and moves the counter past the
        /// highest number found, so new dumps never overwrite them.
        /// </summary>
        private static void LoadEventDump()
        {
            FileSystemInfo[] eventDumpFileList;
            lock (syncEventDumpFileRW)
            {
                DirectoryInfo dumpDir = new DirectoryInfo("..\\EventDump\\");
                eventDumpFileList = dumpDir.GetFileSystemInfos("EventDump_*");

                System.Array.Sort<FileSystemInfo>(eventDumpFileList, delegate(FileSystemInfo a, FileSystemInfo b) { return a.CreationTime.CompareTo(b.CreationTime); });

                Logger.Event.InfoFormat("# LOADING {0} EventDump Files...", eventDumpFileList.Length);
            }
            foreach (FileSystemInfo dumpFile in eventDumpFileList)
            {
                try
                {
                    // For "EventDump_42.txt" the digits between the last underscore and the last
                    // dot give 42; a name that does not parse throws here, and that file is not
                    // queued.
                    int startIndex = dumpFile.Name.LastIndexOf("_") + 1;
                    int endIndex = dumpFile.Name.LastIndexOf(".");
                    long tempCounter = Convert.ToInt64(dumpFile.Name.Substring(startIndex, endIndex - startIndex));
                    if (filesTobeSentCounter < tempCounter) filesTobeSentCounter = tempCounter;
                    AddFileToQueue(dumpFile.FullName);
                    Logger.Event.InfoFormat("## ADDING EventDump File :: '{0}'", dumpFile.FullName);
                }
                catch (Exception e)
                {
                    Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", e);
                }
            }
            // After loading files numbered up to 42 the counter becomes 43; with no files it goes
            // from 0 to 1.
            filesTobeSentCounter++;
        }

        /// <summary>
        /// Writes one JSON batch to the next numbered file under the dump lock and queues it; the
        /// counter advances only on success, so a failed write leaves the same name for the next
        /// attempt.
        /// </summary>
        public static bool DumpEvent(string eventJsonStr)
        {
            string fileName = null;
            lock (syncEventDumpFileRW)
            {
                fileName = "..\\EventDump\\EventDump_" + filesTobeSentCounter + ".txt";
                if (FileAPI.CreateOrOverwriteFile(fileName, eventJsonStr))
                {
                    Logger.Event.InfoFormat("## DUMPING EventData into file '{0}'", fileName);
                    AddFileToQueue(fileName);
                    filesTobeSentCounter++;
                    return true;
                }
                else
                {
                    Logger.Event.ErrorFormat("EXCEPTION :: Failed to dump file '{0}'", fileName);
                }
            }
            return false;
        }
        /// <summary>
        /// Wraps a server's entries as {"Report_Data": [...], "Meta_Data": {"SERVER_ID": id}}, the
        /// same shape GetEvents builds for in-memory lists, so a dumped file is sent as it is.
        /// </summary>
        public static bool DumpEvent(long serverID, ArrayList auditData)
        {
            Hashtable eventDataMap = new Hashtable();
            eventDataMap.Add("Report_Data", auditData);
            Hashtable meta_data = new Hashtable();
            meta_data.Add("SERVER_ID", serverID);
            eventDataMap.Add("Meta_Data", meta_data);
            string eventDataJsonStr = JsonAPI.HashtableToJsonString(eventDataMap);
            return DumpEvent(eventDataJsonStr);
        }

       private static void AddFileToQueue(string fileName)
       {
           lock (syncFilesToBeSent)
           {
               filesTobeSent.Enqueue(fileName);
           }
       }


       /// <summary>
       /// Returns at most one batch per call, or null when the channel is down, nothing is waiting,
       /// or an error occurred. Queued dump files come before in-memory lists.
       /// </summary>
       public static string GetEvents()
       {

           bool dataAvailable = false;
           string fileName = null;
           string eventDataJsonStr = null;
           ArrayList evtData = null;

           //Ensure channel is alive else you are wasting your efforts in computing these... Big load may hang the machine
           try
           {
               if (Messenger.Out.IsChannelAlive)
               {
                   //checking for events left in file
                   lock (syncFilesToBeSent)
                   {
                       // The file name is taken under the queue lock, which is released before the
                       // file lock is taken, so the two locks are never held together here.
                       if (filesTobeSent.Count > 0)
                       {
                           fileName = filesTobeSent.Dequeue();
                           dataAvailable = true;
                       }

                   }
                   if (dataAvailable && fileName != null)
                   {
                       // The file is deleted once read, before the caller sends it; if that send
                       // fails with the channel down, EventForwarder writes the batch to a new
                       // dump file.
                       string fileData = FileAPI.GetFileAsString(fileName);
                       eventDataJsonStr = fileData;
                       
                       Console.WriteLine("File to be sent : " + fileName);
                       lock (syncEventDumpFileRW)
                       {
                           if (fileData != null) // a file that could not be read stays, loaded at the next start
                               FileAPI.DeleteFile(fileName);
                       }
                   }
                   else
                   {
                       lock (syncEventDataStoreRW)
                       {
                           // Only the first non-empty server list is sent per call; its entry is
                           // replaced with an empty list and the loop stops at once, so the
                           // enumerator is never advanced after the dictionary changes.
                           foreach (KeyValuePair<long, ArrayList> e in eventDataTable)
                           {
                               evtData = e.Value;
                               if (evtData != null && evtData.Count > 0)
                               {
                                   Hashtable dataToSend = new Hashtable();
                                   dataToSend.Add("Report_Data", evtData);
                                   Hashtable metaData = new Hashtable();
                                   metaData.Add("SERVER_ID", e.Key);
                                   dataToSend.Add("Meta_Data", metaData);

                                   // Serialising inside the lock means no entries can be added to
                                   // this list between building the JSON and replacing it.
                                   eventDataJsonStr = JsonAPI.HashtableToJsonString(dataToSend);
                                   Console.WriteLine("Data to be sent, Count : " + evtData.Count);

                                   eventDataTable[e.Key] = new ArrayList();
                                   break;
                               }
                           }

                       }
                   }
               }
               else
               {
                   Logger.Event.InfoFormat("EventProcessor.GetEvents :: Messenger.Out is not alive!!");
               }
           }
           catch (Exception e)
           {
               Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.GetEvents :: {0}", e);
           }
           return eventDataJsonStr;
       }

        public static void Initialize()
        {
            Console.WriteLine("Starting EventProcessor");
        }

        /// <summary>
        /// Endless loop per thread: drain the current batch, then wait for the next one. File
        /// events from EventListener come first; otherwise the next registered listener is
        /// dequeued, its events taken, and it is queued again at the back while it still has data.
        /// With nothing found it sleeps two seconds and checks again.
        /// </summary>
        private void ProcessEvents()
        {
            while (true)
            {
                try
                {
                    bool newListener = true;
                    while (eventQueue.Count > 0)
                    {
                        // An exception from one event is logged and the rest of the batch is still
                        // processed.
                        try
                        {
                            Event evt = eventQueue.Dequeue();
                            if (evt != null)
                            {
                                    Logger.Event.InfoFormat("#>> PROCESSING Event : {0}", JsonAPI.HashtableToJsonString(evt.eventMap));
                                    // An event reaches profile matching only after PreProcessor
                                    // accepts it and AuditAction.Validate passes it; it is checked
                                    // against audit profiles first, then alert profiles.
                                    if (PreProcessor.PreProcessEvent(evt))
                                    {
                                        bool validAction = AuditAction.Validate(evt);
                                        if(validAction)
                                        {
                                        ValidateAndProcessEvent(evt, ProfileType.AuditProfile);
                                        ValidateAndProcessEvent(evt, ProfileType.AlertProfile);
                                         }

                                    }
                                    else
                                    {
                                        Logger.Event.InfoFormat("invalid");
                                    }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Event.Error("EXCEPTION while Dequeueing events : ", e);
                        }
                    }

                    newListener = true;
                    while (newListener)
                    {
                        if (EventListener.IsFileDataAvailableForProcessing)
                        {
                            eventQueue = EventListener.GetFileEvents();
                        }
                        else if (listenerQueue.Count > 0)
                        {
                            EventListener eventListener = null;
                            lock (syncListenerQueue)
                            {
                                eventListener = listenerQueue.Dequeue();
                            }
                            eventQueue = eventListener.GetEvents();
                            if (eventListener.IsDataAvailableForProcessing)
                            {
                                RegisterForEventProcessing(eventListener);
                            }
                        }
                        if (eventQueue == null || eventQueue.Count == 0)
                        {
                            System.Threading.Thread.Sleep(2000);
                        }
                        else
                            newListener = false;
                    }

                }
                catch (Exception e)
                {
                    Logger.Event.Fatal("Exception in ProcessEvents : ", e);
                }
            }
        }

        //method to validate the event against the audit or alert profile  and process accordingly
        private void ValidateAndProcessEvent(Event evt, ProfileType profileType)
        {
            // Checks the event against every profile of the given type; each profile gets its own
            // clone, so keys one profile's Validate adds or removes do not reach the next. A match
            // goes to the list of that profile's server, so one event can be stored once per
            // matching profile.
            Dictionary<long, object> profileTable = null;
            if (profileType == ProfileType.AuditProfile)
            {
                profileTable = AuditProfiles;
            }
            else if (profileType == ProfileType.AlertProfile)
            {
                profileTable = AlertProfiles;
            }


            if (profileTable == null)
            {
                Logger.Event.InfoFormat("profiles are null");
            }
            
            if (profileTable != null)
            {
                foreach (KeyValuePair<long, object> pf in profileTable)
                {
                    // A failure with one profile is logged and matching goes on with the next
                    // profile.
                    try
                    {
                        Event evtCopy = evt.Clone();
                        ReportProfile reportProfile = (ReportProfile)pf.Value;
                        Logger.Event.InfoFormat("MATCHING event with {0} ID : {1}, Event Action : {2}", profileType.ToString(), reportProfile.ID, (long)evtCopy.eventMap["ActionID"]);
                        bool isValid = reportProfile.Validate(evtCopy);

                        if (isValid)
                        {
                            // When validation has attached a "SuspiciousEvents" queue, the queued
                            // events are stored instead of the event itself, and the key is
                            // removed from this clone only.
                            if (evtCopy.eventMap.ContainsKey("SuspiciousEvents"))
                            {
                                Logger.Event.InfoFormat("@@ Sending suspicious events with TUID : " + evtCopy.eventMap["TUID"]);
                                Queue<Event> suspEvents = (Queue<Event>)evtCopy.eventMap["SuspiciousEvents"];
                                evtCopy.eventMap.Remove("SuspiciousEvents");
                                foreach (Event se in suspEvents)
                                    AddEventToAuditDataList(se, reportProfile.getServerID());
                            }
                            else
                                AddEventToAuditDataList(evtCopy, reportProfile.getServerID());
                            Logger.Event.InfoFormat("@@ Event MATCHED with {0} ID : {1}, Event Action : {2}", profileType.ToString(), reportProfile.ID, (long)evtCopy.eventMap["ActionID"]);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Event.FatalFormat("EXCEPTION :: EventProcessor.ValidateAndProcessEvent : {0}", e);
                    }
                }

            }
            else
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventProcessor.ValidateAndProcessEvent : Invalid Action :: {0}", JsonAPI.HashtableToJsonString(evt.eventMap));
            }
        }

       
    }
}
