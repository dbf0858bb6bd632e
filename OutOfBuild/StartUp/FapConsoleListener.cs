/*
 * Runs a background thread that reads lines from standard input and shuts the agent down when it
 * receives FapAgentConsoleMsg.STOP_AGENT. The single shared instance is reached through In and
 * created lazily with double-checked locking. Listen starts the thread and Stop aborts it.
 */
using System;
using System.Threading;
using Agent.Constants;
using Agent.Log;
using Agent.Services;

namespace Agent.StartUp
{
	public sealed class FapConsoleListener
	{
		private FapConsoleListener() 
		{
			listenerThread = new Thread(StartListener); 
		}

		private static object syncRoot = new Object();

		/// <summary>
		/// The volatile field and the second null check inside the lock make concurrent first calls
		/// create only one instance.
		/// </summary>
		public static FapConsoleListener In
		{
			get
			{
				if(inInstance == null)
				{
					lock (syncRoot)
					{
						if(inInstance == null)
						{
							inInstance = new FapConsoleListener();
						}
					}
				}
				return inInstance;
			}
		}

		/// <summary>
		/// The constructor already creates the thread, so a second call to Listen starts the same
		/// Thread again and Thread.Start throws. Call it once.
		/// </summary>
		public void Listen()
		{
			if(listenerThread == null)
			{
				listenerThread = new Thread(StartListener);
			}
			listenerThread.Start();
		}

		public void Stop()
		{
			if(listenerThread != null)
			{
				listenerThread.Abort();
			}
		}
		
		private void StartListener()
		{
			Logger.Default.InfoFormat("FapConsoleListener thread STARTED @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));

			String msg = null;

			try
			{
				// ReadLine returns null at end of input, which ends the loop. That final null is
				// still passed to ProcessConsoleMsg, which ignores it.
				do
				{
					Logger.Default.InfoFormat("FapConsoleListener thread waiting for console input...");
					msg = Console.In.ReadLine();
					ProcessConsoleMsg(msg);
				}while(msg != null);
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("EXCEPTION in FapConsoleListener {0}", e);
			}

			Logger.Default.InfoFormat("FapConsoleListener thread STOPPED @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
		}

		private static volatile FapConsoleListener inInstance;
		private Thread listenerThread;

		private void ProcessConsoleMsg(String msg)
		{
			Logger.Default.InfoFormat("FapConsoleListener PROCESSING msg :: {0}", msg);

			// Only an exact, case-sensitive match stops the agent. The monitoring service is
			// stopped before the process exits with the current exit code.
			if(msg != null && msg.Equals(FapAgentConsoleMsg.STOP_AGENT))
			{
				Logger.Default.InfoFormat("FapConsoleListener PROCESSING agent stop msg");
				FsMonitorService.StopService();
				Environment.Exit(Environment.ExitCode);
			}
		}
	}
}
