using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agent.Common;
using Agent.Communication;
using Agent.Constants;
using Agent.Native;
using Agent.StartUp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileAuditPlusAgent.Tests
{
    // Answers the agent as the FAP server would, from what a test sets, and keeps what the agent sends
    public class ServerResponder
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentDictionary<AgentToServerMsgType, string> Answers = new ConcurrentDictionary<AgentToServerMsgType, string>();
        public readonly ConcurrentQueue<JObject> AuditData = new ConcurrentQueue<JObject>();
        public readonly ConcurrentQueue<AgentToServerMsgType> Requests = new ConcurrentQueue<AgentToServerMsgType>();
        public readonly int Port = FreePort();

        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public ServerResponder()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            Up();
        }

        public void Up()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Down()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                AgentToServerMsgType msgType = WebMessengerChannel.msgUrlMap.First(e => e.Value == context.Request.Url.AbsolutePath).Key;
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Requests.Enqueue(msgType);
                if (msgType == AgentToServerMsgType.SEND_AUDIT_DATA)
                {
                    AuditData.Enqueue(JObject.Parse(body));
                }
                string answer;
                byte[] bytes = Encoding.UTF8.GetBytes(Answers.TryGetValue(msgType, out answer) ? answer : "");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        // the report rows and events the agent sent, each with the Meta_Data of its packet
        public IEnumerable<JObject> Rows
        {
            get
            {
                foreach (JObject packet in AuditData.ToArray())
                {
                    foreach (JObject row in (JArray)packet["Report_Data"])
                    {
                        row["__meta"] = packet["Meta_Data"];
                        yield return row;
                    }
                }
            }
        }

        // the events the agent sent of a file, by the end of its name
        public JObject[] RowsOf(string fileName)
        {
            return Rows.Where(r => ((string)r["OldFileName"] ?? "").EndsWith(fileName)).ToArray();
        }
    }

    // The agent started in this process as Initializer starts it, on the stand-ins and a server responder
    public class AgentFixture : IDisposable
    {
        public static readonly string RunDir = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), ".."));
        public static readonly string StandInDir = Path.Combine(RunDir, "standins");
        public const string Device = @"\Device\HarddiskVolume1";
        public readonly ServerResponder Server = new ServerResponder();
        public readonly JObject Configuration;

        public AgentFixture()
        {
            foreach (string dir in new[] { "AuditProfiles", "AlertProfiles", "ExcludeConf", "ServerReportProfiles", "ServerReportDump",
                                           "ServerReportStatus", "SchedulerTasks", "RawEventDump", "EventDump", "standins", "VOLUME1", "logs", "registry" })
            {
                if (Directory.Exists(Path.Combine(RunDir, dir))) Directory.Delete(Path.Combine(RunDir, dir), true);
            }
            Environment.SetEnvironmentVariable("FAP_STANDIN_DIR", StandInDir);
            // a registry of the tests' own (Mono's HKEY_LOCAL_MACHINE folder), also for the agents they start: the machine's stays as it is
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RunPath("registry"));
            Directory.CreateDirectory(Path.Combine(StandInDir, "services"));
            Directory.CreateDirectory(Path.Combine(RunDir, "VOLUME1", "FINANCE", "2026"));
            Directory.CreateDirectory(Path.Combine(RunDir, "VOLUME1", "PROJECTS"));
            File.WriteAllText(Path.Combine(StandInDir, "drives.map"), @"..\VOLUME1\ = " + Device + "\n");
            long logonTime = DateTime.Now.AddHours(-1).ToFileTime();
            File.WriteAllText(Path.Combine(StandInDir, "logon.sessions"), "1001 0 3 " + logonTime + " alice S-1-5-21-7-7-7-1001\n" +
                                                                          "1002 0 2 " + logonTime + " bob S-1-5-21-7-7-7-1002\n");
            File.WriteAllText(Path.Combine(StandInDir, "sessions"), "10.0.0.7|alice|2|120|5|0|Windows 10|TCP\n");
            File.WriteAllText(Path.Combine(RunDir, "conf", "SchedulerTasks.xml"),
                "<ScheduleTasks><ScheduleTask><TaskId>555</TaskId><TaskName>ExtraReportsTask</TaskName><IntervalMins>30</IntervalMins>" +
                "<CallbackClass>Agent.Schedule.RunScheduledReportsCb</CallbackClass></ScheduleTask></ScheduleTasks>");
            WriteRegistry(Server.Port);

            Configuration = JObject.Parse(File.ReadAllText("REQ_REPORT_PROFILES.json").Replace("%VOLUME%", @"..\\VOLUME1").Replace("%HOST%", "FILESRV"));
            Server.Answers[AgentToServerMsgType.REQ_REPORT_PROFILES] = Configuration.ToString();

            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(RunDir, "conf", "logger.config")));
            Initializer.SetEnvironment();
            ClusterEventSubscribe.StartClusterEventListener();
            DeviceDriverUtil.InitializeDeviceInfo();
            Initializer.PrimaryInitialization();
        }

        // the native threads end here, so that the test domain can unload
        public void Dispose()
        {
            new RemoteMethods().Shutdown();
        }

        public static void WriteRegistry(int port)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WelreRel\FAP"))
            {
                key.SetValue(RegText.KEY_FAP_AGENT_NAME, "FILESRV");
                key.SetValue(RegText.KEY_DOMAIN_NAME, "CORP");
                key.SetValue(RegText.KEY_FAP_SERVER_NAME, "127.0.0.1");
                key.SetValue(RegText.KEY_FAP_SERVER_PROT_IN, "http");
                key.SetValue(RegText.KEY_FAP_SERVER_PORT, port.ToString());
                key.SetValue(RegText.KEY_FAP_AGENT_ID, "5");
                key.SetValue(RegText.KEY_DOMAIN_ID, "1");
                key.SetValue(RegText.KEY_FAP_UID, "uid-1");
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        // a driver event as the FAPMonitor driver writes it, handed to the agent by the driver client stand-in
        public static string DriverEvent(long accessType, string oldFile, string newFile = "", string sid = "S-1-5-21-7-7-7-1001",
                                         string image = Device + @"\Windows\explorer.exe", long luid = 1002)
        {
            JObject evt = new JObject
            {
                ["ProcessID"] = 4242, ["ThreadID"] = 7, ["AccessType"] = accessType, ["UserSID"] = sid,
                ["OldFileName"] = oldFile, ["NewFileName"] = newFile, ["ImageFileName"] = image, ["IsDirectory"] = false,
                ["OriginatingTime"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, ["ElevationType"] = 1L,
                ["LuidLowPart"] = luid, ["LuidHighPart"] = 0
            };
            return evt.ToString(Formatting.None).Replace(@"\\", @"\");
        }

        public static void AppendDriverEvents(params string[] events)
        {
            File.AppendAllText(Path.Combine(StandInDir, "events.jsonl"), string.Join("\n", events) + "\n");
        }

        // an event as EventListener makes it from the driver's JSON
        public static Agent.ProcessMonitor.Event NewEvent(string driverEvent)
        {
            return new Agent.ProcessMonitor.Event(JsonAPI.JsonToHashtable(driverEvent.Replace(@"\", @"\\")));
        }

        // the configuration fetched from the server, as the agent fetches it every 15 minutes
        public void Fetch(JObject configuration)
        {
            Server.Answers[AgentToServerMsgType.REQ_REPORT_PROFILES] = configuration.ToString();
            new Agent.Schedule.ReportProfileFetchTaskCb().TaskToExecute(10001, "Fetch configuration", 0);
        }

        public static string RunPath(string relativePath)
        {
            return Path.Combine(RunDir, relativePath);
        }

        public static string ServiceStatus(string name)
        {
            string file = Path.Combine(StandInDir, "services", name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
