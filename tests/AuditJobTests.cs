using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agent.Common;
using Agent.Communication;
using Agent.Constants;
using Agent.Native;
using Agent.ProcessMonitor;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Reports.ServerReport;
using Agent.Schedule;
using Agent.Services;
using Agent.StartUp;
using Newtonsoft.Json.Linq;
using Xunit;
using File = System.IO.File;

namespace FileAuditPlusAgent.Tests
{
    // The jobs that start from Windows: the driver and its service, file events, alerts, exclude rules,
    // dumps, cluster events, the tray, on-demand reports and the client of an event
    [Collection("agent")]
    public class AuditJobTests
    {
        private const string Finance = AgentFixture.Device + @"\FINANCE\";
        private readonly AgentFixture agent;

        public AuditJobTests(AgentFixture agent)
        {
            this.agent = agent;
            agent.Fetch(agent.Configuration);
        }

        [Fact]
        public void DriverServiceIsInstalledStartedAndItsVolumeAttached()
        {
            Assert.True(Initializer.DriverStatus);
            Assert.Equal("Running", AgentFixture.ServiceStatus("FAPMonitor"));
            Assert.Contains(AgentFixture.Device, File.ReadAllLines(Path.Combine(AgentFixture.StandInDir, "attached.volumes")));
        }

        [Fact]
        public void DriverServiceStoppedOutsideTheAgentIsSeenAndStartedAgain()
        {
            Assert.True(FsMonitorService.IsServiceRunning());
            File.WriteAllText(Path.Combine(AgentFixture.StandInDir, "services", "FAPMonitor"), "Stopped");
            System.Threading.Thread.Sleep(1000); // the driver client stand-in sees the stopped driver and returns
            try
            {
                Assert.False(FsMonitorService.IsServiceRunning());
                Assert.True(FsMonitorService.StartService());
                Assert.Equal("Running", AgentFixture.ServiceStatus("FAPMonitor"));
            }
            finally
            {
                FsMonitorService.StartService();
                FsMonitor.StartNativeEventListener();
            }
        }

        // the driver client asks for its thread's callback again and again: it gets the one the agent keeps alive
        [Fact]
        public void DriverClientAskingAgainGetsTheCallbackTheAgentKeeps()
        {
            FsMonitor.EventCallBack callback = FsMonitor.GetCallbackMethod(1);
            Assert.Same(callback, FsMonitor.GetCallbackMethod(1));
            Assert.Contains(FsMonitor.CallbackList, kept => ReferenceEquals(kept, callback));
        }

        [Fact]
        public void AuditedEventsReachTheServerWithTheirShareAndProfile()
        {
            AgentFixture.AppendDriverEvents(
                AgentFixture.DriverEvent(AccessType.Create, Finance + "create.xlsx"),
                AgentFixture.DriverEvent(AccessType.Write, Finance + "write.xlsx"),
                AgentFixture.DriverEvent(AccessType.MoveOrRename, Finance + "renamed.xlsx", Finance + "rename.xlsx"),
                AgentFixture.DriverEvent(AccessType.MoveOrRename, Finance + @"2026\moved.xlsx", Finance + "move.xlsx"),
                AgentFixture.DriverEvent(AccessType.PermissionChange, Finance + "permission.xlsx"),
                AgentFixture.DriverEvent(AccessType.Create, AgentFixture.Device + @"\ARCHIVE\outside.xlsx"),
                AgentFixture.DriverEvent(AccessType.Create, Finance + "system.xlsx", sid: "S-1-5-18"),
                AgentFixture.DriverEvent(AccessType.Create, Finance + "excluded.xlsx", image: AgentFixture.Device + @"\Tools\backup.exe"),
                AgentFixture.DriverEvent(AccessType.Delete, Finance + "delete.xlsx"));

            Assert.True(AgentFixture.WaitFor(() => agent.Server.RowsOf("delete.xlsx").Length == 2));
            JObject create = agent.Server.RowsOf("create.xlsx").Single();
            Assert.Equal(7, (long)create["ProfileID"]);
            Assert.Equal(11, (long)create["FolderID"]);
            Assert.Equal(ActionConstant.FILE_FOLDER_CREATED, (long)create["ActionID"]);
            Assert.Equal(@"..\VOLUME1\FINANCE\create.xlsx", (string)create["OldFileName"]);
            Assert.Equal(@"\\FILESRV\Finance\create.xlsx", (string)create["NewSharePath"]);
            Assert.Equal(5, (long)create["__meta"]["SERVER_ID"]);
            Assert.Equal(ActionConstant.FILE_FOLDER_MODIFIED, (long)agent.Server.RowsOf("write.xlsx").Single()["ActionID"]);
            Assert.Equal(ActionConstant.FILE_FOLDER_RENAMED, (long)agent.Server.RowsOf("renamed.xlsx").Single()["ActionID"]);
            Assert.Equal(ActionConstant.FILE_FOLDER_MOVED, (long)agent.Server.RowsOf("moved.xlsx").Single()["ActionID"]);
            Assert.Equal(ActionConstant.FILE_FOLDER_PERMISSION_CHANGE, (long)agent.Server.RowsOf("permission.xlsx").Single()["ActionID"]);
            Assert.Equal(new long[] { 7, 8 }, agent.Server.RowsOf("delete.xlsx").Select(r => (long)r["ProfileID"]).OrderBy(id => id));
            Assert.Empty(agent.Server.RowsOf("outside.xlsx"));
            Assert.Empty(agent.Server.RowsOf("system.xlsx"));
            Assert.Empty(agent.Server.RowsOf("excluded.xlsx"));
        }

        [Fact]
        public void ThresholdAlertSendsTheEventsUnderOneTuidOnTheThird()
        {
            string sid = "S-1-5-21-7-7-7-3001";
            AgentFixture.AppendDriverEvents(AgentFixture.DriverEvent(AccessType.Delete, Finance + "alert1.txt", sid: sid),
                                            AgentFixture.DriverEvent(AccessType.Delete, Finance + "alert2.txt", sid: sid));
            Assert.True(AgentFixture.WaitFor(() => agent.Server.RowsOf("alert2.txt").Any()));
            Assert.DoesNotContain(agent.Server.Rows, r => (string)r["UserSID"] == sid && (long)r["ProfileID"] == 9);

            AgentFixture.AppendDriverEvents(AgentFixture.DriverEvent(AccessType.Delete, Finance + "alert3.txt", sid: sid));
            Assert.True(AgentFixture.WaitFor(() => agent.Server.Rows.Count(r => (string)r["UserSID"] == sid && (long)r["ProfileID"] == 9) == 3));
            JObject[] alerts = agent.Server.Rows.Where(r => (string)r["UserSID"] == sid && (long)r["ProfileID"] == 9).ToArray();
            Assert.Single(alerts.Select(r => (string)r["TUID"]).Distinct());
            Assert.All(alerts, r => Assert.Equal(3, (long)r["Severity"]));
            Assert.All(alerts, r => Assert.True((bool)r["IsEmailNotificationEnabled"]));
        }

        [Theory]
        [InlineData("ImageFileName", Operations.IsEqual, @"..\VOLUME1\Windows\explorer.exe", true)]
        [InlineData("UserSID", Operations.NotEqual, "S-1-5-21-7-7-7-1001", false)]
        [InlineData("UserSID", Operations.NotEqual, "S-1-5-21-7-7-7-1002", true)]
        [InlineData("FileTypeExtension", Operations.Contains, "XLS", true)]
        [InlineData("OldFileName", Operations.DoesNotContain, "budget", false)]
        [InlineData("OldFileName", Operations.DoesNotContain, "payroll", true)]
        [InlineData("LocalPath", Operations.StartsWith, @"\Device\HarddiskVolume1\FINANCE", true)]
        [InlineData("ImageFileName", Operations.DoesNotStartWith, @"..\VOLUME1\Windows", false)]
        [InlineData("ImageFileName", Operations.DoesNotStartWith, @"..\VOLUME1\Tools", true)]
        [InlineData("CurrentFileName", Operations.EndsWith, ".xlsx", true)]
        [InlineData("FileFolderName", Operations.DoesNotEndWith, ".xlsx", false)]
        [InlineData("FileFolderName", Operations.DoesNotEndWith, ".docx", true)]
        [InlineData("UserSID", Operations.MatchesRegex, @"^S-1-5-21-(\d+-){3}1001$", true)]
        [InlineData("UserSID", Operations.MatchesRegex, "([", false)]
        public void ExcludeRuleOperatorsOnEventProperties(string rule, Operations condition, string value, bool excluded)
        {
            JObject conf = new JObject { ["EXCLUDE_CONFIGURATION"] = new JArray(new JObject { ["RULE"] = rule, ["CONDITION"] = (long)condition, ["VALUE"] = value }) };
            try
            {
                ExcludeConfManager.Instance.UpdateConf(conf.ToString());
                Event evt = AgentFixture.NewEvent(AgentFixture.DriverEvent(AccessType.Write, Finance + "budget.xlsx", Finance + "budget.xlsx"));
                Assert.Equal(excluded, ExcludeConf.Matches(evt));
            }
            finally
            {
                ExcludeConfManager.Instance.UpdateConf(agent.Configuration.ToString());
            }
        }

        [Fact]
        public void ExcludeConfigurationWithARuleThatCannotBeMadeLeavesTheRulesInForce()
        {
            ExcludeConfManager.Instance.UpdateConf(agent.Configuration.ToString());
            JObject malformed = new JObject { ["EXCLUDE_CONFIGURATION"] = new JArray(new JObject { ["RULE"] = "UserSID", ["CONDITION"] = "equals", ["VALUE"] = "S-1-5-21-7-7-7-1001" }) };

            ExcludeConfManager.Instance.UpdateConf(malformed.ToString());
            Assert.Equal(2, ExcludeConfManager.Instance.excludeRuleList.Count);
            Assert.Contains("backup.exe", File.ReadAllText(AgentFixture.RunPath(@"ExcludeConf/ExcludeConf.txt")));
            Assert.True(ExcludeConf.Matches(AgentFixture.NewEvent(AgentFixture.DriverEvent(AccessType.Create, Finance + "kept.xlsx", image: AgentFixture.Device + @"\Tools\backup.exe"))));
        }

        [Fact]
        public void EventsAreDumpedWhileTheServerIsAwayAndSentOnceItIsBack()
        {
            string dumps = AgentFixture.RunPath("EventDump");
            agent.Server.Down();
            try
            {
                Messenger.Out.SendMessage(AgentToServerMsgType.REQ_EXCLUDE_CONF, null);
                AgentFixture.AppendDriverEvents(Enumerable.Range(1, 100).Select(n => AgentFixture.DriverEvent(AccessType.Create, Finance + "dumped" + n + ".csv")).ToArray());
                Assert.True(AgentFixture.WaitFor(() => Directory.GetFiles(dumps, "EventDump_*").Length == 1));

                Event[] rawEvents = Enumerable.Range(0, 1000).Select(n => AgentFixture.NewEvent(AgentFixture.DriverEvent(AccessType.Read, Finance + "raw.csv", sid: "S-1-5-18"))).ToArray();
                EventListener listener = new EventListener(77);
                foreach (Event rawEvent in rawEvents)
                {
                    listener.AddEventToQueue(rawEvent);
                }
                Assert.NotEmpty(Directory.GetFiles(AgentFixture.RunPath("RawEventDump"), "RawEventDump_*"));
            }
            finally
            {
                agent.Server.Up();
            }
            new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "FapServerAliveCheckTask", 1);
            Assert.True(AgentFixture.WaitFor(() => agent.Server.RowsOf("dumped100.csv").Any() && Directory.GetFiles(dumps).Length == 0));
            Assert.Equal(100, Enumerable.Range(1, 100).Count(n => agent.Server.RowsOf("dumped" + n + ".csv").Length == 1));
            Assert.True(AgentFixture.WaitFor(() => Directory.GetFiles(AgentFixture.RunPath("RawEventDump")).Length == 0));
        }

        [Fact]
        public void EventsThatCannotBeDumpedStayToBeSentOnceTheServerIsBack()
        {
            string dumps = AgentFixture.RunPath("EventDump");
            var eventData = (System.Collections.Generic.Dictionary<long, ArrayList>)typeof(EventProcessor)
                .GetField("eventDataTable", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            agent.Server.Down();
            Directory.Delete(dumps, true);
            File.WriteAllText(dumps, ""); // no dump file can be made
            try
            {
                Messenger.Out.SendMessage(AgentToServerMsgType.REQ_EXCLUDE_CONF, null);
                AgentFixture.AppendDriverEvents(Enumerable.Range(1, 100).Select(n => AgentFixture.DriverEvent(AccessType.Create, Finance + "undumped" + n + ".csv")).ToArray());
                Assert.True(AgentFixture.WaitFor(() => eventData.Values.Sum(events => events.Count) >= 100));
            }
            finally
            {
                File.Delete(dumps);
                Directory.CreateDirectory(dumps);
                agent.Server.Up();
            }
            new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "FapServerAliveCheckTask", 1);
            Assert.True(AgentFixture.WaitFor(() => agent.Server.RowsOf("undumped100.csv").Any()));
            Assert.Equal(100, Enumerable.Range(1, 100).Count(n => agent.Server.RowsOf("undumped" + n + ".csv").Length == 1));
        }

        [Fact]
        public void ClusterNotificationRereadsTheDevicesAndReattachesTheVolumes()
        {
            string drives = Path.Combine(AgentFixture.StandInDir, "drives.map");
            string events = Path.Combine(AgentFixture.StandInDir, "cluster.events");
            try
            {
                File.WriteAllText(drives, @"..\VOLUME1\ = \Device\HarddiskVolume2" + "\n");
                File.AppendAllText(events, (int)ClusterEvents.CLUSTER_PRESENT + " node2 owns the disk\n");
                Assert.True(AgentFixture.WaitFor(() => FolderManager.getFolderByID(11).GetDosDevicePath() == @"\Device\HarddiskVolume2\FINANCE"));
                Assert.Contains(@"\Device\HarddiskVolume2", File.ReadAllLines(Path.Combine(AgentFixture.StandInDir, "attached.volumes")));
            }
            finally
            {
                File.WriteAllText(drives, @"..\VOLUME1\ = " + AgentFixture.Device + "\n");
                File.AppendAllText(events, (int)ClusterEvents.CLUSTER_NOT_PRESENT + " disk back on node1\n");
                AgentFixture.WaitFor(() => FolderManager.getFolderByID(11).GetDosDevicePath() == AgentFixture.Device + @"\FINANCE");
            }
        }

        [Fact]
        public void TrayMenuStopsTheDriverAndTheAgentService()
        {
            string agentService = Path.Combine(AgentFixture.StandInDir, "services", "WelreRelFileAuditPlus -AgentService");
            File.WriteAllText(agentService, "Running");
            ToolStripMenuItem stopItem = (ToolStripMenuItem)typeof(NotifyIconApp)
                .GetField("stopAgentMenuItem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(NotifyIconApp.Instance);
            try
            {
                Assert.Equal("Stop FileAuditPlus Agent", stopItem.Text);
                stopItem.PerformClick();
                Assert.Equal("Stopped", AgentFixture.ServiceStatus("FAPMonitor"));
                Assert.Equal("Stopped", File.ReadAllText(agentService));
            }
            finally
            {
                System.Threading.Thread.Sleep(1000); // the driver client stand-in sees the stopped driver and returns

                FsMonitorService.StartService();
                FsMonitor.StartNativeEventListener();
            }
        }

        [Fact]
        public void OnDemandReportsSendTheirRowsWithTheIdsOfTheRequest()
        {
            File.WriteAllText(Path.Combine(AgentFixture.StandInDir, "shares"), "Finance|0|Finance team|..\\VOLUME1\\FINANCE|3\nADMIN$|2147483648|Remote Admin|C:\\Windows|0\n");
            File.WriteAllText(Path.Combine(AgentFixture.StandInDir, "openfiles"), "17|3|1|C:\\Finance\\budget.xlsx|alice\n");
            string volume = AgentFixture.RunPath("VOLUME1");
            string link = Path.Combine(volume, "PROJECTS", "finance-link");
            if (!Directory.Exists(link)) System.Diagnostics.Process.Start("ln", "-s ../FINANCE " + link).WaitForExit();
            RemoteMethods remote = new RemoteMethods();
            foreach (long schedule in new long[] { 3, 4, 5, 6 })
            {
                JObject request = new JObject { ["schedule_id"] = schedule, ["ReportGenerationID"] = 7000 + schedule, ["REPORT_ID"] = 800 + schedule,
                                                ["SERVER_ID"] = 5, ["REPORT_INPUT"] = new JObject { ["FOLDERS"] = new JArray(Path.Combine(volume, "PROJECTS")) } };
                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT, request.ToString()));
            }
            Func<long, JObject[]> rowsOf = schedule => agent.Server.Rows.Where(r => (long?)r["__meta"]["ReportGenerationID"] == 7000 + schedule).ToArray();
            Assert.True(AgentFixture.WaitFor(() => new long[] { 3, 4, 5, 6 }.All(s => rowsOf(s).Any())));

            JObject share = rowsOf(3).Single(r => (string)r["ShareName"] == "Finance");
            Assert.Equal("Disk Share", (string)share["ShareType"]);
            Assert.Equal(@"\\FILESRV\Finance", (string)share["SharePath"]);
            Assert.Equal(803, (long)share["ReportID"]);
            Assert.Equal("Hidden Admin Disk Share", (string)rowsOf(3).Single(r => (string)r["ShareName"] == "ADMIN$")["ShareType"]);
            JObject junction = rowsOf(4).Single();
            Assert.Equal(link, (string)junction["FileFolderName"]);
            Assert.Equal(Path.Combine(volume, "FINANCE"), (string)junction["TargetPath"]);
            Assert.Equal("alice", (string)rowsOf(5).Single()["UserName"]);
            JObject session = rowsOf(6).Single();
            Assert.Equal("10.0.0.7", (string)session["ClientHostList"]);
            Assert.Equal(2, (long)session["OpenFilesCount"]);
        }

        [Fact]
        public void StopRequestEndsARunningOnDemandReport()
        {
            string tree = AgentFixture.RunPath("TREE");
            for (int n = 0; n < 6000; n++) Directory.CreateDirectory(Path.Combine(tree, "dir" + n));
            RemoteMethods remote = new RemoteMethods();
            string request = "{ \"schedule_id\": 9, \"ReportGenerationID\": 7100, \"REPORT_ID\": 809, \"SERVER_ID\": 5, \"REPORT_INPUT\": { \"FOLDERS\": [ \"" + tree + "\" ] } }";
            string stop = request.Replace("{ \"schedule_id\"", "{ \"stop\": true, \"schedule_id\"");
            Func<ReportGenerator.ReportStatus, bool> sent = status => agent.Server.AuditData.Any(p => (long?)p["Meta_Data"]["ReportGenerationID"] == 7100
                && (long)p["Meta_Data"]["status"] == (long)status);
            try
            {
                // a stop for a report that is not running changes nothing
                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT, stop));

                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT, request));
                Assert.True(AgentFixture.WaitFor(() => sent(ReportGenerator.ReportStatus.RUNNING)));
                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT, stop));
                Assert.True(AgentFixture.WaitFor(() => sent(ReportGenerator.ReportStatus.ERROR)));
                Assert.False(sent(ReportGenerator.ReportStatus.SUCCESS));
            }
            finally
            {
                Directory.Delete(tree, true);
            }
        }

        [Fact]
        public void ClientOfAnEventComesFromTheNetworkSessionOfItsLogon()
        {
            Event network = AgentFixture.NewEvent(AgentFixture.DriverEvent(AccessType.Read, Finance + "net.txt", luid: 1001));
            Assert.True(PreProcessor.PreProcessEvent(network));
            Assert.Equal("10.0.0.7", network.eventMap[EventVariable.ClientIpList]);

            Event local = AgentFixture.NewEvent(AgentFixture.DriverEvent(AccessType.Read, Finance + "local.txt", luid: 1002));
            Assert.True(PreProcessor.PreProcessEvent(local));
            Assert.Equal(System.Net.Dns.GetHostName(), local.eventMap[EventVariable.ClientHostList]);
        }
    }
}
