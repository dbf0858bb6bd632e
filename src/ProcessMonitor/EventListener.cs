/*
 * Buffers file-system events that arrive as JSON from native code and hands them to the event
 * processor, spilling to dump files when a buffer grows large. Each instance owns an event queue
 * for one native source: EventCallbackFromNative parses and filters events, AddEventToQueue queues
 * them and registers the instance with EventProcessor, and GetEvents later drains the queue. When
 * an instance queue reaches 1000 events, its contents are written to a numbered file whose path
 * goes onto a static queue shared by all instances, and GetFileEvents takes one file per call. The
 * static constructor reloads dump files left by an earlier run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Agent.Common;
using Agent.Log;
using System.IO;
using Agent.Reports;
using Newtonsoft.Json;
using Agent.Reports.Exclude;

namespace Agent.ProcessMonitor
{
    public class EventListener
    {
        #region Static Data Members
        /// <summary>
        /// Paths of dump files awaiting processing, shared by all instances and accessed under
        /// syncFileQueue.
        /// </summary>
        private static volatile Queue<String> fileQueue = new Queue<String>();
        private static readonly object syncFileQueue = new object();
        private static readonly object syncRawFileCounter = new object();
        /// <summary>
        /// Last number used in a dump file name; raised to the highest existing number at load and
        /// incremented under syncRawFileCounter.
        /// </summary>
        private static Int64 rawFileCounter = 0;
        #endregion Static Data Members

        private Queue<Event> evtQueue = new Queue<Event>();
        private readonly object syncEvtQueue = new object();
        /// <summary>
        /// True from the first queued event until GetEvents drains the queue; while it is true,
        /// further events do not register the instance with EventProcessor again.
        /// </summary>
        private volatile Boolean _IsDataAvailableInEvtQ = false;
        /// <summary>
        /// Set when a file path is queued, and cleared when GetFileFromQueue removes the last one.
        /// </summary>
        private static volatile Boolean _IsDataAvailableInFileQ = false;
        public uint ObjectID;

        public Boolean IsDataAvailableForProcessing
        {
            get { return _IsDataAvailableInEvtQ; }
        }

        public static Boolean IsFileDataAvailableForProcessing
        {
            get { return _IsDataAvailableInFileQ; }
        }

        /// <summary>
        /// The dump folder is resolved against the current directory. Existing dumps are queued
        /// before EventProcessor and EventForwarder are initialized.
        /// </summary>
        static EventListener()
        {
            if (!Directory.Exists("..\\RawEventDump\\"))
            {
                Directory.CreateDirectory("..\\RawEventDump\\");
            }
            else
            {
                LoadEventDump();
            }
            EventProcessor.Initialize();
            EventForwarder.Initialize();
        }
        // Each instance will receive event from a particular service objects
        public EventListener(UInt32 threadID)
        {
            ObjectID = threadID;
        }

        /// <summary>
        /// Increments and reads under the lock, so each caller gets a distinct number; starting
        /// from 7, two calls return 8 and 9.
        /// </summary>
        private static Int64 GetNextFileCount()
        {
            Int64 nextCount;
            lock (syncRawFileCounter)
            {
                rawFileCounter++;
                nextCount = rawFileCounter;
            }
            return nextCount;
        }

        public Int32 EventCallbackFromNative(String eventJSONString)
        {
            try
            {
                // Backslashes are doubled so Windows paths in the native JSON parse as literal
                // characters; C:\dir becomes C:\\dir.
                String processedEvtJSON = eventJSONString.Replace(@"\",  @"\\");
                Hashtable evt = JsonAPI.JsonToHashtable(processedEvtJSON);

                Event ev = new Event(evt);

                // Only events for configured folders are queued; all others are dropped without a
                // log entry.
                if (ExcludeConf.IsConfiguredFolder(ev))
                {
                    AddEventToQueue(ev);
                }

            }
            catch (Exception ex)
            {
                // Parse and filter errors go to the console rather than the logger, and the method
                // still returns 50.
                Console.WriteLine("Exception in EventCallbackFromNative : " + eventJSONString + "\n" + ex.Message);
            }
            return 50;
        }

        public void AddEventToQueue(Event evt)
        {
            Boolean dump = false;
            Queue<String> evtQueue_forDump = null;
            lock (syncEvtQueue)
            {
                try
                {
                    evtQueue.Enqueue(evt);
                    // At 1000 queued events, the whole queue, including the new event, is turned
                    // into JSON strings and replaced with an empty queue. The file write happens
                    // after the lock is released, so other callers do not wait on disk I/O.
                    if (evtQueue.Count >= 1000)
                    {
                        dump = true;
                        evtQueue_forDump = new Queue<String>();
                        while (evtQueue.Count != 0)
                        {
                            evtQueue_forDump.Enqueue(JsonAPI.HashtableToJsonString(evtQueue.Dequeue().eventMap));
                        }
                        evtQueue = new Queue<Event>();
                    }
                    // Registration happens only when the flag changes from false to true, so one
                    // registration covers all events queued until GetEvents clears the flag.
                    if (!_IsDataAvailableInEvtQ)
                    {
                        _IsDataAvailableInEvtQ = true;
                        EventProcessor.RegisterForEventProcessing(this);
                    }
                }
                catch (Exception err)
                {
                    Logger.Event.ErrorFormat("EXCEPTION :: EventListener.AddEventToQueue :: {0}", err);
                }
            }
            if (dump && (evtQueue_forDump != null))
            {
                DumpEvent(evtQueue_forDump);
            }
        }

        private static void LoadEventDump()
        {
            DirectoryInfo dirInfo = new DirectoryInfo("..\\RawEventDump\\");
            FileSystemInfo[] files = dirInfo.GetFileSystemInfos("RawEventDump_*");
            // Sorting by creation time queues older dumps first, so spilled events are reloaded in
            // the order their files were created.
            Array.Sort<FileSystemInfo>(files, (a, b) => { return a.CreationTime.CompareTo(b.CreationTime); });
            Logger.Event.InfoFormat("# LOADING {0} RawEventDump Files...", files.Length);
            foreach (FileSystemInfo file in files)
            {
                try
                {
                    // The number is taken from between the last '_' and the last '.', so
                    // RawEventDump_42.txt yields 42. A name that does not parse throws and is
                    // logged, and that file is not queued.
                    int startIndex = (file.Name.LastIndexOf("_") + 1);
                    int endIndex = file.Name.LastIndexOf(".");
                    Int64 count = Convert.ToInt64(file.Name.Substring(startIndex, endIndex - startIndex));
                    if (rawFileCounter < count)
                    {
                        rawFileCounter = count;
                    }
                    AddFileToQueue(file.FullName);
                    Logger.Event.InfoFormat("## ADDING RawEventDump File :: '{0}'", file.FullName);
                }
                catch (Exception err)
                {
                    Logger.Event.ErrorFormat("EXCEPTION :: EventListener.LoadEventDump :: {0}", err);
                }
            }
            // Advances the counter once past the highest loaded number, and the next dump takes
            // one more. With 42 as the highest, the next file is numbered 44; with no files, it is
            // 2.
            GetNextFileCount();
        }

        private static void DumpEvent(Queue<String> evtQueue)
        {
            try
            {
                string eventFile = JsonConvert.SerializeObject(evtQueue, Formatting.Indented);
                Int64 counter = GetNextFileCount();
                String fileName = "..\\RawEventDump\\RawEventDump_" + counter + ".txt";
                // Only a file that was written is queued; on failure, the error is logged and no
                // path is added.
                if (FileAPI.CreateOrOverwriteFile(fileName, eventFile))
                {
                    Logger.Event.InfoFormat("## DUMPING " + evtQueue.Count + " raw events into '" + fileName + "'");
                    AddFileToQueue(fileName);
                }
                else
                {
                    Logger.Event.ErrorFormat("EXCEPTION :: EventListener.DumpEvent :: Failed to dump '{0}'", fileName);
                }
                evtQueue = new Queue<String>();
            }
            catch (Exception err)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventListener.DumpEvent :: {0}", err);
            }
        }

        private static void AddFileToQueue(String fileName)
        {
            lock (syncFileQueue)
            {
                fileQueue.Enqueue(fileName);
            }
            // The flag is set after leaving the lock; GetFileFromQueue clears it under the lock
            // when the queue empties.
            _IsDataAvailableInFileQ = true;
        }

        private static String GetFileFromQueue()
        {
            String file = null;
            try
            {
                lock (syncFileQueue)
                {
                    if (fileQueue.Count > 0)
                    {
                        file = fileQueue.Dequeue();
                    }
                    if (fileQueue.Count == 0)
                    {
                        _IsDataAvailableInFileQ = false;
                    }
                }
            }
            catch (Exception err)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileFromQueue :: {0}", err);
            }
            return file;
        }

        /// <summary>
        /// Hands over the current queue object and installs a fresh one, so the caller owns the
        /// returned queue while new events go to the new one. Clearing the flag makes the next
        /// event register the instance again.
        /// </summary>
        public Queue<Event> GetEvents()
        {
            Queue<Event> evtQCopy = null;
            try
            {
                lock (syncEvtQueue)
                {
                    evtQCopy = evtQueue;
                    evtQueue = new Queue<Event>();
                    _IsDataAvailableInEvtQ = false;
                    Logger.Event.InfoFormat("## SENDING raw events to EventProcessor, ObjectID [{0}], Count [{1}] ", ObjectID, evtQCopy.Count);
                }
            }
            catch (Exception err)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetEvents :: {0}", err);
            }
            return evtQCopy;
        }



        /// <summary>
        /// Handles at most one dump file per call and returns an empty queue when none is waiting.
        /// Each entry in the file is the JSON string of one event map, so the text is parsed twice:
        /// first into strings, then each string into a Hashtable. The file is deleted only after
        /// every entry has been parsed.
        /// </summary>
        public static Queue<Event> GetFileEvents()
        {
            String fileName = null;
            Queue<String> eventsAsJsonStr = null;
            Queue<Event> events = new Queue<Event>();
            try
            {

                fileName = GetFileFromQueue();
                if (fileName != null)
                {
                    String evtFile = FileAPI.GetFileAsString(fileName);
                    eventsAsJsonStr = JsonAPI.JsonArrayToStringQueue(evtFile);
                    foreach (String evtJsonString in eventsAsJsonStr)
                    {
                        Event evt = new Event(JsonAPI.JsonToHashtable(evtJsonString));
                        events.Enqueue(evt);
                    }

                    Logger.Event.InfoFormat("## SENDING RawDumpFile to EventProcessor, Count [{0}], File : '{1}'", eventsAsJsonStr.Count, fileName);
                    FileAPI.DeleteFile(fileName);
                }
            }
            catch (Exception err)
            {
                Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileEvents :: {0}", err);
                events.Clear(); // none of a dump file that is not read whole: it stays and is loaded at the next start
            }
            return events;
        }
    }
}
