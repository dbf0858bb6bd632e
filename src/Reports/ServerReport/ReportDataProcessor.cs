using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using Agent;
using Agent.Communication;
using Agent.Common;
using Agent.Constants;
using Agent.Log;


namespace Agent.Reports.ServerReport
{
    class ReportDataProcessor
    {
        public long filesTobeSentCounter = 0;

        ReportGenerator ReportObject;

        string SchedulerDirPath;
        string FilePrefix;

        long scheduleID;

        private static object syncDataDumpFileRW = new Object();

        private ReportDataProcessor() { }

        public ReportDataProcessor(ReportGenerator _reportObject)
        {
            try
            {
                this.ReportObject = _reportObject;
                scheduleID = ReportObject.GetSchedulerID();
                Console.WriteLine("Scheduler ID : " + scheduleID);

                SchedulerDirPath = "..\\ServerReportDump\\";
                FilePrefix = "SCH_" + scheduleID + "_";

                if (!Directory.Exists(SchedulerDirPath))
                {
                    Directory.CreateDirectory(SchedulerDirPath);
                }
            }
            catch (Exception e)
            {
                Logger.ServerReports.ErrorFormat("reportdataprocessor constructor : {0}", e.ToString());
            }
        }

        public void SendProcessedData(string dataToBeSent)
        {
            try
            {
                if (Messenger.Out.IsChannelAlive && this.filesTobeSentCounter > 0)
                {
                    DirectoryInfo di = new DirectoryInfo("..\\ServerReportDump");
                    FileSystemInfo[] fsis = di.GetFileSystemInfos(FilePrefix + "*");

                    Array.Sort(fsis, delegate(FileSystemInfo a, FileSystemInfo b) { return a.CreationTime.CompareTo(b.CreationTime); });
                    Logger.Event.InfoFormat("# reportdataprocessor LOADING {0} ServerReportsDump Files...", fsis.Length);
                    foreach (FileSystemInfo fsi in fsis)
                    {
                        try
                        {
                            //to send immediately, check if we have channel will primary server then post the data
                            String receivedString = Messenger.Out.SendMessage(AgentToServerMsgType.SEND_AUDIT_DATA, FileAPI.GetFileAsString(fsi.FullName));
                            if(receivedString!=null)
                            {
                                FileAPI.DeleteFile(fsi.FullName);
                                this.filesTobeSentCounter--;
                            }
                            Logger.Event.InfoFormat("## reportdataprocessor ADDING ServerReportsDump File :: '{0}'", fsi.FullName);
                        }
                        catch (Exception exc)
                        {
                            Logger.Event.ErrorFormat("reportdataprocessor EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", exc);
                        }
                    }
                }

                if (dataToBeSent != null && Messenger.Out.IsChannelAlive)
                {
                    //to send immediately, check if we have channel will server then post the data
                    String receivedString = Messenger.Out.SendMessage(AgentToServerMsgType.SEND_AUDIT_DATA, dataToBeSent);
                    if (receivedString == null)
                    {
                        Logger.Event.InfoFormat("ReportDataProcessor : EXCEPTION :: Event data can't be sent to FapServer, dumping to file...");
                        DumpEvent(dataToBeSent);
                    }
                }
                else if (dataToBeSent != null && !Messenger.Out.IsChannelAlive)
                {
                    Logger.Event.InfoFormat("ReportDataProcessor : EXCEPTION :: Event data can't be sent to FapServer, dumping to file...");
                    DumpEvent(dataToBeSent);
                }
            }
            catch (Exception e)
            {
                Logger.Msgr.InfoFormat("Exception in ReportDataProcessor.SendProcessedData : " + e);
            }
        }

        public void DumpEvent(string eventJsonStr)
        {
            try
            {
                Monitor.Enter(syncDataDumpFileRW);
                string filename = SchedulerDirPath + FilePrefix + this.ReportObject.GetReportGenerationID() + "_" + this.ReportObject.PacketCount + ".txt";

                if (FileAPI.CreateOrOverwriteFile(filename, eventJsonStr))
                {
                    Console.WriteLine("Schedule Data at '{0}'", filename);
                    filesTobeSentCounter++;
                }
                else
                {
                    Console.WriteLine("EXCEPTION :: Failed to dump file '{0}'", filename);
                }
            }
            finally
            {
                Monitor.Exit(syncDataDumpFileRW);
            }
        }

        public static void SendFromDump()
        {
            try
            {
                Monitor.Enter(syncDataDumpFileRW);
                DirectoryInfo di = new DirectoryInfo("..\\ServerReportDump");

                foreach (KeyValuePair<long,ReportGenerator> rgp in ServerReportManager.Instance._ReportGenerators)
                {
                    if (rgp.Value.GetStatus() != ReportGenerator.ReportStatus.RUNNING)
                    {
                        FileSystemInfo[] fsis = di.GetFileSystemInfos("SCH_" + rgp.Value.GetSchedulerID() + "_*");

                        Array.Sort(fsis, delegate(FileSystemInfo a, FileSystemInfo b) { return a.CreationTime.CompareTo(b.CreationTime); });
                        Logger.Event.InfoFormat("# reportdataprocessor sendfromdump LOADING {0} ServerReportDump Files...", fsis.Length);
                        foreach (FileSystemInfo fsi in fsis)
                        {
                            try
                            {
                                //to send immediately, check if we have channel will primary server then post the data
                                String receivedString = Messenger.Out.SendMessage(AgentToServerMsgType.SEND_AUDIT_DATA, FileAPI.GetFileAsString(fsi.FullName));
                                if (receivedString != null)
                                {
                                    FileAPI.DeleteFile(fsi.FullName);
                                }
                                Logger.Event.InfoFormat("## reportdataprocessor sendfromdump() ADDING EventDump File :: '{0}'", fsi.FullName);
                            }
                            catch (Exception e)
                            {
                                Logger.Event.ErrorFormat("reportdataprocessor sendfromdump() EXCEPTION :: EventProcessor.LoadEventsFromFile :: {0}", e);
                            }
                        }
                    }
                }                
            }            
            finally
            {
                Monitor.Exit(syncDataDumpFileRW);
            }
        }
    }
}
