/*
 * Exposes fixed log4net loggers, one per agent area, as static fields filled once by the static
 * constructor, and switches all current loggers between Debug and Info level at run time.
 */
using System.Security;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Newtonsoft.Json.Linq;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Core;
using log4net.Filter;
using log4net.Repository.Hierarchy;
using log4net;


namespace Agent.Log
{
    public class Logger
    {
        /// <summary>
        /// Each name must match a logger name in the log4net configuration for the appenders and
        /// levels configured there to apply to it.
        /// </summary>
        static Logger()
        {
            ReportConfig = LogManager.GetLogger("ReportConf");
            FolderConfig = LogManager.GetLogger("FolderConf");
            Scheduler = LogManager.GetLogger("Scheduler");
            Driver = LogManager.GetLogger("Driver");
            Event = LogManager.GetLogger("Event");
            Msgr = LogManager.GetLogger("Messenger");
            Default = LogManager.GetLogger("Default");
            ServerReports = LogManager.GetLogger("ServerReports");
            Cluster = LogManager.GetLogger("ClusterConf");
        }

        public static ILog ReportConfig;
        public static ILog FolderConfig;
        public static ILog Scheduler;
        public static ILog Driver;
        public static ILog Event;
        public static ILog Msgr;
        public static ILog Default;
        public static ILog ServerReports;
        public static ILog Cluster;

        /// <summary>
        /// Sets both the repository threshold and each existing logger's level, since a threshold
        /// of Info drops Debug events even from loggers set to Debug. Only loggers present at the
        /// time of the call are changed, and the cast relies on the default hierarchy repository,
        /// whose loggers are Hierarchy.Logger instances.
        /// </summary>
        public static void enableDisableDebugLevel(bool enableDebug)
        {
            log4net.Repository.ILoggerRepository repository = log4net.LogManager.GetLoggerRepository();

            //Get all configured loggers
            log4net.Core.ILogger[] loggers = repository.GetCurrentLoggers();

            if (enableDebug)
            {
                repository.Threshold = Level.Debug;

                foreach (log4net.Core.ILogger l in loggers)
                {
                    ((log4net.Repository.Hierarchy.Logger)l).Level = Level.Debug;
                }
            }
            else
            {
                repository.Threshold = Level.Info;

                foreach (log4net.Core.ILogger l in loggers)
                {
                    ((log4net.Repository.Hierarchy.Logger)l).Level = Level.Info;
                }
            }
        }
    }
}
