/*
 * Runs a background thread that reads lines from standard input and shuts the agent down when the
 * stop message arrives. A single lazily created instance, reached through In, owns that thread;
 * Listen starts it and Stop aborts it.
 */
using System;
using Agent.Common;
using Agent.Constants;
using Agent.Log;
using Agent.Services;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using Agent.Schedule;
using System.Threading;
using System.ServiceProcess;
using System.Timers;

namespace Agent.StartUp
{
    public sealed class FapConsoleListener
    {
        /// <summary>
        /// Volatile, so the double-checked lock in In sees a fully constructed instance.
        /// </summary>
        private static volatile FapConsoleListener inInstance;
        private static object syncRoot = new Object();

        Thread listenerThread;

        private FapConsoleListener()
        {        
            listenerThread = new Thread(StartListener);
        }

        public static FapConsoleListener In
        {
            get
            {
                if (inInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (inInstance == null)
                        {
                            inInstance = new FapConsoleListener();
                        }
                    }
                }
                return inInstance;
            }
        }

        public void Listen()
        {
            if (listenerThread == null)
            {
                listenerThread = new Thread(StartListener);
            }

            // Thread.Start throws ThreadStateException for a thread that has already started, so
            // Listen works once per instance; Stop does not reset listenerThread.
            listenerThread.Start();
        }

        public void Stop()
        {
            if (listenerThread != null)
            {
                // Abort raises ThreadAbortException in the listener. The catch in StartListener
                // logs it, the runtime raises it again at the end of that catch, and so the
                // STOPPED line is not written.
                listenerThread.Abort();
            }
        }

        private void StartListener()
        {
            Logger.Default.InfoFormat( "FapConsoleListener thread STARTED @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
            String strLine = null;

            try
            {
                do
                {
                    Logger.Default.InfoFormat("FapConsoleListener thread waiting for console input...");
                    // ReadLine returns null when standard input ends; that null is still passed to
                    // ProcessConsoleMsg, where it matches nothing, and then ends the loop.
                    strLine = Console.ReadLine();
                    ProcessConsoleMsg(strLine);
                }
                while (strLine != null);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION in FapConsoleListener {0}", e);
            }

            Logger.Default.InfoFormat("FapConsoleListener thread STOPPED @ {0}", DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss,fff"));
        }

        private void ProcessConsoleMsg(String msg)
        {
            Logger.Default.InfoFormat("FapConsoleListener PROCESSING msg :: {0}", msg);
            
            // On the stop message, the monitor service is stopped first and then the whole process
            // exits with its current ExitCode, so nothing after this call runs.
            if (FapAgentConsoleMsg.STOP_AGENT.Equals(msg))
            {
                Logger.Default.InfoFormat("FapConsoleListener PROCESSING agent stop msg");

                // stop the service first
                FsMonitorService.StopService();

                // gracefully exit the agent
                Environment.Exit(Environment.ExitCode);
            }

        }
    }
}
