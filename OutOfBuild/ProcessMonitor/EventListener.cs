/*
 * Buffers file system events that arrive as JSON strings from native code and hands them to
 * EventProcessor in batches. Each instance owns an in-memory queue guarded by syncEvtQueue. When
 * that queue reaches 1000 events, the batch is serialized into a numbered dump file under
 * ..\RawEventDump\, and the file name goes into a static queue shared by all instances.
 * EventProcessor drains instance queues through GetEvents and dump files through GetFileEvents,
 * with the two availability flags as cheap checks. The static constructor queues leftover dump
 * files before it initializes EventProcessor and EventForwarder.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Agent.Common;
using Agent.Log;
using Agent.Services;

namespace Agent.ProcessMonitor
{
	public class EventListener
	{
		/// <summary>
		/// Per-instance batch. The reference is swapped for a new queue by GetEvents and by the
		/// overflow dump, each time under syncEvtQueue.
		/// </summary>
		private Queue<Event>	evtQueue	= new Queue<Event>();
		private readonly object syncEvtQueue = new object();

		/// <summary>
		/// Paths of dump files waiting to be read, shared by every instance and guarded by
		/// syncFileQueue.
		/// </summary>
		private static volatile Queue<String>	fileQueue = new Queue<String>();
		private static readonly object syncFileQueue = new object();
		private static readonly object syncRawFileCounter = new object();

		public uint ObjectID;
		/// <summary>
		/// Set when an event arrives while the flag is false, and cleared by GetEvents, so the
		/// listener registers with EventProcessor once per batch.
		/// </summary>
		private volatile bool _IsDataAvailableInEvtQ = false;
		public bool IsDataAvailableForProcessing
		{
			get
			{
				return _IsDataAvailableInEvtQ;
			}
		}

		/// <summary>
		/// Highest dump file number handed out so far. GetNextFileCount increments it under
		/// syncRawFileCounter.
		/// </summary>
		private static long rawFileCounter = 0;
		private static volatile bool _IsDataAvailableInFileQ = false;
		public static bool IsFileDataAvailableForProcessing
		{
			get
			{
				return _IsDataAvailableInFileQ;
			}
		}
		
		/// <summary>
		/// Runs once before the class is first used, so dumps left over from an earlier run are
		/// queued before any new event is accepted.
		/// </summary>
		static EventListener()
		{
			if(!Directory.Exists("..\\RawEventDump\\"))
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

		public EventListener(uint threadID)
		{
			ObjectID = threadID;
		}

		private static long GetNextFileCount()
		{
			long fileCount;

			lock(syncRawFileCounter)
			{
				rawFileCounter++;
				fileCount = rawFileCounter;
			}

			return fileCount;
		}
		
		/// <summary>
		/// Returns 50 in every case, including when parsing fails. Failures are written only to the
		/// console.
		/// </summary>
		public int EventCallbackFromNative(String eventJSONString)
		{
			try
			{				
				// JSON string needs backslash '\' to be a double backslash '\\'
				String modJSONString = eventJSONString.Replace(@"\", @"\\");

				// After the doubling, a path such as C:\dir reaches the parser as C:\\dir and is
				// read back with a single backslash.
				Hashtable jsonMap = JsonAPI.JsonToHashtable(modJSONString);
				Event evt = new Event(jsonMap);

				// Events outside the configured folders are dropped without any log entry.
				if(Reports.Exclude.ExcludeConf.IsConfiguredFolder(evt))	
				{
					AddEventToQueue(evt);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception in EventCallbackFromNative : " + eventJSONString + "\n" + e.Message);
			}

			return 50;
		}
		
		public void AddEventToQueue(Event evt)
		{
			bool dumpEvents = false;
			Queue<String> rawQueue = null;
			
			lock(syncEvtQueue)
			{
				try
				{
					evtQueue.Enqueue(evt);

					// The new event is enqueued first, so the 1000th arrival is included: with 999
					// waiting, the next call moves all 1000 into rawQueue as JSON strings and
					// leaves the in-memory queue empty.
					if(evtQueue.Count >= 1000)
					{
						dumpEvents	= true;
						rawQueue	= new Queue<String>();
						
						while(evtQueue.Count != 0)
						{
							rawQueue.Enqueue(JsonAPI.HashtableToJsonString(evtQueue.Dequeue().eventMap));
						}

						evtQueue = new Queue<Event>();
					}
				
					// Only the first event after GetEvents cleared the flag registers this
					// listener. Later events just join the queue that is already registered.
					if(!_IsDataAvailableInEvtQ)
					{
						_IsDataAvailableInEvtQ = true;
						EventProcessor.RegisterForEventProcessing(this);
					}
				}
				catch(Exception e)
				{
					Logger.Event.ErrorFormat("EXCEPTION :: EventListener.AddEventToQueue :: {0}", e);
				}
			}

			// The file is written after the lock is released, so callers adding events are not
			// held while the disk write runs.
			if(dumpEvents && rawQueue != null)
			{
				DumpEvent(rawQueue);
			}
		}

		/// <summary>
		/// Called only from the static constructor. Files are sorted by creation time, so older
		/// batches are queued and processed first.
		/// </summary>
		private static void LoadEventDump()
		{
			DirectoryInfo dumpDir = new DirectoryInfo("..\\RawEventDump\\");
			FileSystemInfo[] files = dumpDir.GetFileSystemInfos("RawEventDump_*");

			Array.Sort(files, delegate(FileSystemInfo a, FileSystemInfo b) 
			{
				return a.CreationTime.CompareTo(b.CreationTime);
			});
			
			Logger.Event.InfoFormat("# LOADING {0} RawEventDump Files...", files.Length);
			foreach(FileSystemInfo file in files)
			{
				try
				{
					// The number sits between the last '_' and the last '.', so
					// RawEventDump_42.txt gives 42. A name that does not parse throws, is logged,
					// and that file is not queued.
					int startIndex	= file.Name.LastIndexOf("_") + 1;
					int endIndex	= file.Name.LastIndexOf(".");
					long fileCount	= Convert.ToInt64(file.Name.Substring(startIndex,endIndex - startIndex));

					if(rawFileCounter < fileCount)
					{
						rawFileCounter = fileCount;
					}

					AddFileToQueue(file.FullName);
					Logger.Event.InfoFormat("## ADDING RawEventDump File :: '{0}'", file.FullName);
				}
				catch(Exception e)
				{
					Logger.Event.ErrorFormat("EXCEPTION :: EventListener.LoadEventDump :: {0}", e);
				}
			}

			// Moves the counter past the highest loaded number. If the largest file was 42, the
			// counter becomes 43, and the next dump is written as RawEventDump_44.txt.
			GetNextFileCount();
		}

		private static void DumpEvent(Queue<String> evtQueue)
		{
			try
			{
				// The batch is stored as one indented JSON array whose elements are themselves
				// JSON strings, so GetFileEvents parses two levels.
				String	rawQueueString	= Newtonsoft.Json.JsonConvert.SerializeObject(evtQueue, Newtonsoft.Json.Formatting.Indented);
				long	fileCount		= GetNextFileCount();
				String	fileName		= "..\\RawEventDump\\RawEventDump_" + fileCount + ".txt";
				
				// When the write fails the file name is not queued, so that batch is not
				// processed.
				if(FileAPI.CreateOrOverwriteFile(fileName, rawQueueString) == true)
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
			catch(Exception e)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.DumpEvent :: {0}", e);
			}
		}

		private static void AddFileToQueue(String fileName)
		{
			lock(syncFileQueue)
			{
				fileQueue.Enqueue(fileName);
			}

			// The flag is raised after the name is enqueued, so a reader that sees it true will
			// find a file.
			_IsDataAvailableInFileQ = true;
		}

		/// <summary>
		/// Returns null when no file is waiting, and lowers the flag once the queue becomes empty.
		/// </summary>
		private static String GetFileFromQueue()
		{
			String fileName = null;

			try
			{
				lock(syncFileQueue)
				{
					if(fileQueue.Count > 0)
					{
						fileName = fileQueue.Dequeue();
						
					}
					if (fileQueue.Count == 0)
					{
						_IsDataAvailableInFileQ = false;
					}
				}
			}
			catch(Exception e)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileFromQueue :: {0}", e);
			}

			return fileName;
		}

		/// <summary>
		/// Hands the whole batch to the caller by swapping in a new queue, so events that arrive
		/// afterwards start a fresh batch. Clearing the flag makes the next event register this
		/// listener again.
		/// </summary>
		public Queue<Event> GetEvents()
		{
			Queue<Event> evtQueue		= null;

			try
			{
				lock(syncEvtQueue)
				{
					// Give a new reference to evtQueue for current thread
					evtQueue = this.evtQueue;
					// Assign a new clean object to our evtQueue reference for next evt batch
					this.evtQueue = new Queue<Event>();

					_IsDataAvailableInEvtQ = false;
					Logger.Event.InfoFormat("## SENDING raw events to EventProcessor, ObjectID [{0}], Count [{1}] ", ObjectID, evtQueue.Count);
				}
			}
			catch(Exception e)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetEvents :: {0}", e);
			}

			return evtQueue;
		}
		
		/// <summary>
		/// Reads at most one dump file per call and returns an empty queue when none is waiting.
		/// The file is deleted only after every stored event has been parsed.
		/// </summary>
		public static Queue<Event> GetFileEvents()
		{
			String fileName = null;
			Queue<String> evtDumpQueue		= null;
			Queue<Event>  evtQueue			= new Queue<Event>();

			try
			{
				fileName		= GetFileFromQueue();
				
				if(fileName != null)
				{
					String evtDumpString = FileAPI.GetFileAsString(fileName);

					evtDumpQueue = JsonAPI.JsonArrayToStringQueue(evtDumpString);
					
					foreach(String rawStr in evtDumpQueue)
					{
						Event evt = new Event(JsonAPI.JsonToHashtable(rawStr));
						evtQueue.Enqueue(evt);
					}
					
					Logger.Event.InfoFormat("## SENDING RawDumpFile to EventProcessor, Count [{0}], File : '{1}'", evtDumpQueue.Count, fileName);

					FileAPI.DeleteFile(fileName);
				}
			}
			catch(Exception e)
			{
				Logger.Event.ErrorFormat("EXCEPTION :: EventListener.GetFileEvents :: {0}", e);
				evtQueue.Clear(); // none of a dump file that is not read whole: it stays and is loaded at the next start
			}

			return evtQueue;
		}
	}
}
