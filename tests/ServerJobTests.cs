using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Agent.Common;
using Agent.Communication;
using Agent.Constants;
using Agent.Log;
using Agent.Reports;
using Agent.Reports.Exclude;
using Agent.Schedule;
using Agent.StartUp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using File = System.IO.File;

namespace FileAuditPlusAgent.Tests
{
    // The jobs the agent does with the FAP server: register, fetch configuration, scheduled reports,
    // losing and finding the server, the server's messages, extra scheduled tasks
    [Collection("agent")]
    public class ServerJobTests
    {
        private readonly AgentFixture agent;

        public ServerJobTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        // registration at start: AgentProcessTests; an empty answer leaves the task to ask again
        [Fact]
        public void RegistrationWithoutAnAnswerKeepsItsTask()
        {
            ScheduleManager.Instance.CreateScheduleTask(100, "FapServerAgentInfoQueryTask", 1, new FsAgentInfoQueryTaskCb());
            agent.Server.Answers[AgentToServerMsgType.REQ_AGENT_SERVER_INFO] = "";
            new FsAgentInfoQueryTaskCb().TaskToExecute(100, "FapServerAgentInfoQueryTask", 1);
            Assert.Equal(ScheduleTaskState.DISABLED, ScheduleManager.Instance.GetScheduleTaskState(100));
            ScheduleManager.Instance.DeleteScheduleTask(100);
        }

        [Fact]
        public void FetchedConfigurationIsKeptOnDiskAndAnAbsentProfileRemoved()
        {
            try
            {
                agent.Fetch(agent.Configuration);
                foreach (string file in new[] { @"AuditProfiles/AuditProfile_7.conf", @"AuditProfiles/AuditProfile_8.conf", @"AlertProfiles/AlertProfile_9.conf",
                                                @"conf/all_configured_shares.conf", @"conf/reports_list.conf", @"ServerReportProfiles/ServerConf_1",
                                                @"ExcludeConf/ExcludeConf.txt" })
                {
                    Assert.True(File.Exists(AgentFixture.RunPath(file)), file);
                }
                Assert.Equal(new long[] { 7, 8 }, ReportProfileManager.Audit.GetProfiles().Keys.OrderBy(id => id));
                Assert.Equal(new long[] { 9 }, ReportProfileManager.Alert.GetProfiles().Keys);
                Assert.Equal(2, ReportProfileManager.AllServerSharesList.Count);
                Assert.Equal(501, ReportProfileManager.ReportList["Disk Usage"]);
                Assert.Equal(2, ExcludeConfManager.Instance.excludeRuleList.Count);

                agent.Server.Answers[AgentToServerMsgType.REQ_REPORT_PROFILES] = "{\"error\": \"agent not licensed\"}";
                ReportProfileManager.ProcessProfileUpdate(agent.Server.Answers[AgentToServerMsgType.REQ_REPORT_PROFILES]);
                Assert.Equal(2, ReportProfileManager.Audit.GetProfiles().Count);

                JObject withoutProfile8 = (JObject)agent.Configuration.DeepClone();
                withoutProfile8["auditProfiles"].First(p => (long)p["REPORTPROFILE_ID"] == 8).Remove();
                agent.Fetch(withoutProfile8);
                Assert.False(File.Exists(AgentFixture.RunPath(@"AuditProfiles/AuditProfile_8.conf")));
                Assert.Equal(new long[] { 7 }, ReportProfileManager.Audit.GetProfiles().Keys);

                // at the next start, the manager loads the profiles back from disk
                ReportProfileManager restarted = (ReportProfileManager)Activator.CreateInstance(typeof(ReportProfileManager),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { @"..\AuditProfiles", ProfileType.AuditProfile }, null);
                Assert.Equal(new long[] { 7 }, restarted.GetProfiles().Keys);
            }
            finally
            {
                agent.Fetch(agent.Configuration);
            }
        }

        private static JObject ClusterNode(long capServerId, string profilesKey, params long[] profileIds)
        {
            JObject node = new JObject { ["capServerID"] = capServerId, ["ALL_CONFIGURED_SHARES"] = new JArray() };
            node[profilesKey] = new JArray(profileIds.Select(id => new JObject
            {
                ["REPORTPROFILE_ID"] = id, ["REPORTPROFILE_NAME"] = "cluster " + id, ["IS_ENABLED"] = true, ["ReportID"] = 650,
                ["ALL_ACTIONS"] = true, ["ALL_FILETYPES"] = true, ["ALL_USERS"] = true, ["ALL_SHARES"] = true
            }));
            return node;
        }

        // each node of a cluster has its audit profiles, a node may send none or only alert profiles
        [Fact]
        public void ClusterConfigurationKeepsEachNodesProfilesAndDropsThoseOfANodeNoLongerSent()
        {
            try
            {
                JObject cluster = (JObject)agent.Configuration.DeepClone();
                cluster["clusterConf"] = new JArray(ClusterNode(21, "auditProfiles", 70), ClusterNode(22, "alertProfiles"),
                                                    ClusterNode(23, "auditProfiles"), ClusterNode(24, "auditProfiles", 71));
                agent.Fetch(cluster);
                Assert.Equal(new long[] { 7, 8, 70, 71 }, ReportProfileManager.Audit.GetProfiles().Keys.OrderBy(id => id));

                cluster["clusterConf"] = new JArray(ClusterNode(24, "auditProfiles", 71));
                agent.Fetch(cluster);
                Assert.False(Directory.Exists(AgentFixture.RunPath(@"AuditProfiles/cluster_21")));
                Assert.Equal(new long[] { 7, 8, 71 }, ReportProfileManager.Audit.GetProfiles().Keys.OrderBy(id => id));
            }
            finally
            {
                agent.Fetch(agent.Configuration);
            }
        }

        [Fact]
        public void MonthlyScheduleRunsOnItsDayOfTheMonth()
        {
            DateTime next = new Agent.Reports.ServerReport.MonthlyScheduler("{ \"date\": 15, \"hour\": 2 }").GetNextRunTime();
            Assert.Equal(15, next.Day);
            Assert.Equal(2, next.Hour);
            Assert.True(next > DateTime.Now && next < DateTime.Now.AddMonths(1));
        }

        private class FailingTask : ScheduleTaskCallback
        {
            public void TaskToExecute(int taskId, string taskName, int interval)
            {
                throw new InvalidOperationException("the task's run fails");
            }
        }

        [Fact]
        public void TaskWhoseRunFailsIsScheduledAgain()
        {
            ScheduleManager.Instance.CreateAndEnableScheduleTask(556, "FailingTask", 1, new FailingTask());
            try
            {
                Scheduler scheduler = (Scheduler)typeof(ScheduleManager).GetField("intervalScheduler", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(ScheduleManager.Instance);
                ScheduleTask task = ((System.Collections.Generic.Dictionary<int, ScheduleTask>)typeof(Scheduler)
                    .GetField("schedulerTasks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler))[556];
                // as the scheduler's timer runs it, on a thread of its own
                typeof(Scheduler).GetMethod("TaskExecuteThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(scheduler, new object[] { task });
                Assert.Equal(ScheduleTaskState.SCHEDULED, ScheduleManager.Instance.GetScheduleTaskState(556));
            }
            finally
            {
                ScheduleManager.Instance.DeleteScheduleTask(556);
            }
        }

        [Fact]
        public void ScheduledReportsSendTheirDataWithTheReportId()
        {
            agent.Fetch(agent.Configuration);
            ServerReportManager.Instance.RunReports();

            Assert.True(AgentFixture.WaitFor(() => agent.Server.Rows.Any(r => (long?)r["__meta"]["schedule_id"] == 1 && (long?)r["ReportID"] == 501)));
            // FileInfoReports runs its schedule too: here its owner lookup is not supported, so it ends with no rows
            Assert.True(AgentFixture.WaitFor(() => agent.Server.AuditData.Any(p => (long?)p["Meta_Data"]["schedule_id"] == 2
                && (long?)p["Meta_Data"]["status"] == (long)Agent.Reports.ServerReport.ReportGenerator.ReportStatus.SUCCESS)));
            Assert.True(File.Exists(AgentFixture.RunPath(@"ServerReportStatus/SCH_1.txt")));
            Assert.True(AgentFixture.WaitFor(() => !ServerReportManager.Instance.ReportGenerators[1].TrialRun));
        }

        [Fact]
        public void LostServerDumpsReportDataAndTheAliveCheckSendsItOnceTheServerIsBack()
        {
            agent.Fetch(agent.Configuration);
            RemoteMethods remote = new RemoteMethods();
            agent.Server.Down();
            try
            {
                Assert.Null(Messenger.Out.SendMessage(AgentToServerMsgType.REQ_EXCLUDE_CONF, null));
                Assert.False(Messenger.Out.IsChannelAlive);
                Assert.NotEqual(ScheduleTaskState.DO_NOT_EXIST, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));

                File.WriteAllText(Path.Combine(AgentFixture.StandInDir, "openfiles"), "41|1|0|C:\\Finance\\budget.xlsx|alice\n");
                remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT,
                    "{ \"schedule_id\": 5, \"ReportGenerationID\": 9001, \"REPORT_ID\": 805, \"SERVER_ID\": 5, \"REPORT_INPUT\": {} }");
                Assert.True(AgentFixture.WaitFor(() => Directory.GetFiles(AgentFixture.RunPath("ServerReportDump"), "SCH_5_9001_*").Length == 2));
                Assert.False(Messenger.Out.IsHttpAlive);
            }
            finally
            {
                agent.Server.Up();
            }
            new FsAliveCheckTaskCb().TaskToExecute(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK, "FapServerAliveCheckTask", 1);

            Assert.True(Messenger.Out.IsChannelAlive);
            Assert.Equal(ScheduleTaskState.DO_NOT_EXIST, ScheduleManager.Instance.GetScheduleTaskState(SchedulerTaskId.FAP_SERVER_ALIVE_CHECK));
            Assert.True(AgentFixture.WaitFor(() => Directory.GetFiles(AgentFixture.RunPath("ServerReportDump"), "SCH_5_9001_*").Length == 0));
            Assert.Contains(agent.Server.Rows, r => (long?)r["__meta"]["ReportGenerationID"] == 9001 && (string)r["UserName"] == "alice");
        }

        [Fact]
        public void ServerMessagesDoTheirWork()
        {
            RemoteMethods remote = new RemoteMethods();
            try
            {
                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.PROTOCOL_INFO, "{ \"Protocol\": \"HTTPS\" }"));
                Assert.Equal(MessengerChannelType.HTTPS, Messenger.Out.PrefChannelType);
                Assert.Equal("https", Registry.GetValue(RegText.PATH_FAP, RegText.KEY_FAP_SERVER_PROT_IN, null) as string, StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                remote.ProcessServerMessage(RpcMsgType.PROTOCOL_INFO, "{ \"Protocol\": \"http\" }");
            }
            Assert.Equal(MessengerChannelType.HTTP, Messenger.Out.PrefChannelType);

            remote.ProcessServerMessage(RpcMsgType.ENABLE_DISABLE_DEBUGLOG, "{ \"IS_ENABLED\": true }");
            Assert.True(Logger.Event.IsDebugEnabled);
            remote.ProcessServerMessage(RpcMsgType.ENABLE_DISABLE_DEBUGLOG, "{ \"IS_ENABLED\": false }");
            Assert.False(Logger.Event.IsDebugEnabled);

            remote.ProcessServerMessage(RpcMsgType.EXCLUDE_CONF, "{ \"EXCLUDE_CONFIGURATION\": [ { \"RULE\": \"UserSID\", \"CONDITION\": 1, \"VALUE\": \"S-1-5-20\" } ] }");
            Assert.Single(ExcludeConfManager.Instance.excludeRuleList);

            int fetches = agent.Server.Requests.Count(r => r == AgentToServerMsgType.REQ_REPORT_PROFILES);
            Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.FA_REQ_EXCLUDE_CONF, "{}"));
            Assert.True(agent.Server.Requests.Count(r => r == AgentToServerMsgType.REQ_REPORT_PROFILES) > fetches);
            Assert.Equal(2, ExcludeConfManager.Instance.excludeRuleList.Count);

            Assert.Equal("FAILED", remote.ProcessServerMessage(RpcMsgType.GENERATE_ONDEMAND_REPORT,
                "{ \"schedule_id\": 4242, \"ReportGenerationID\": 1, \"REPORT_INPUT\": {} }"));
        }

        [Fact]
        public void TasksOfSchedulerTasksXmlAreScheduledAtStart()
        {
            ScheduleTaskState state = ScheduleManager.Instance.GetScheduleTaskState(555);
            Assert.True(state == ScheduleTaskState.SCHEDULED || state == ScheduleTaskState.RUNNING, state.ToString());
        }
    }
}
