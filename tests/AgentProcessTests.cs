using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Xml.Linq;
using Agent.Constants;
using Agent.StartUp;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;
using File = System.IO.File;

namespace FileAuditPlusAgent.Tests
{
    // The agent started as its users start it: AgentMain.Main from its bin folder, in a layout and stand-in folder of its own
    public sealed class AgentProcess : IDisposable
    {
        private static readonly string Layout = AgentFixture.RunPath("process");
        public static readonly string StandInDir = Path.Combine(Layout, "standins");
        private readonly Process process;
        private readonly ConcurrentQueue<string> output = new ConcurrentQueue<string>();

        public AgentProcess(Action<string> beforeStart = null)
        {
            if (Directory.Exists(Layout)) Directory.Delete(Layout, true);
            foreach (string dir in new[] { "bin", "conf", "lib/UNIX", "standins/services" }) Directory.CreateDirectory(Path.Combine(Layout, dir));
            if (beforeStart != null) beforeStart(Layout);
            foreach (string file in Directory.GetFiles(".").Where(f => f.EndsWith(".so") || f.EndsWith(".dll") || f.Contains("FileAuditPlusAgent.exe") || f.EndsWith(".ico")))
            {
                File.Copy(file, Path.Combine(Layout, "bin", Path.GetFileName(file)));
            }
            File.Copy(AgentFixture.RunPath("conf/logger.config"), Path.Combine(Layout, "conf", "logger.config"));
            File.Copy(AgentFixture.RunPath("lib/UNIX/FAPMonitor.sys"), Path.Combine(Layout, "lib", "UNIX", "FAPMonitor.sys"));
            File.Copy(Path.Combine(AgentFixture.StandInDir, "drives.map"), Path.Combine(StandInDir, "drives.map"));

            ProcessStartInfo start = new ProcessStartInfo("mono", "FileAuditPlusAgent.exe")
            {
                WorkingDirectory = Path.Combine(Layout, "bin"), UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.EnvironmentVariables["FAP_STANDIN_DIR"] = StandInDir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) output.Enqueue(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(Logged("PrimaryInitialization Ended", 60), string.Join("\n", output));
        }

        public bool Logged(string text, int seconds = 20)
        {
            return LoggedLine(line => line.Contains(text), seconds);
        }

        public bool LoggedLine(Func<string, bool> match, int seconds = 20)
        {
            return AgentFixture.WaitFor(() => output.Any(match), seconds);
        }

        public void WriteLine(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public void CloseInput()
        {
            process.StandardInput.Close();
        }

        public bool Exited(int seconds)
        {
            return process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }

    [Collection("agent")]
    public class AgentProcessTests
    {
        private static bool clientChannel;

        private readonly AgentFixture fixture;

        public AgentProcessTests(AgentFixture fixture)
        {
            this.fixture = fixture;
        }

        // the events of the last run, dumped to disk, are loaded and sent at the start
        private static void LeaveDumps(string layout)
        {
            Directory.CreateDirectory(Path.Combine(layout, "EventDump"));
            File.WriteAllText(Path.Combine(layout, "EventDump", "EventDump_3.txt"),
                "{ \"Report_Data\": [ { \"OldFileName\": \"..\\\\VOLUME1\\\\FINANCE\\\\dumped-before-restart.xlsx\", \"ProfileID\": 7 } ], \"Meta_Data\": { \"SERVER_ID\": 5 } }");
            Directory.CreateDirectory(Path.Combine(layout, "RawEventDump"));
            File.WriteAllText(Path.Combine(layout, "RawEventDump", "RawEventDump_2.txt"), new JArray(
                AgentFixture.DriverEvent(AccessType.Create, AgentFixture.Device + @"\FINANCE\raw-before-restart.xlsx").Replace(@"\", @"\\")).ToString());
        }

        [Fact]
        public void AgentStartsItsPartsSchedulesItsTasksAndSendsWhatItDumped()
        {
            using (AgentProcess agent = new AgentProcess(LeaveDumps))
            {
                Assert.True(agent.Logged("RemoteServer STARTED"));
                Assert.True(agent.Logged("FapConsoleListener thread STARTED"));
                foreach (string task in new[] { "Id : 102,  Name : ReportProfileFetchTask", "Id : 104,  Name : RunScheduledReportsTask" })
                {
                    Assert.True(agent.LoggedLine(line => line.Contains("# STATE Change : 'SCHEDULED'") && line.Contains(task)), task);
                }
                Assert.True(agent.Logged("driver service is UP and READY"));
                Assert.False(agent.Exited(2));
                Assert.True(AgentFixture.WaitFor(() => fixture.Server.RowsOf("dumped-before-restart.xlsx").Any()));
                Assert.True(AgentFixture.WaitFor(() => fixture.Server.RowsOf("raw-before-restart.xlsx").Any(r => (long)r["ProfileID"] == 7)));
            }
        }

        [Fact]
        public void AgentWithoutItsServerIdentityRegistersThroughItsStartAndKeepsTheAnswer()
        {
            string[] identity = { RegText.KEY_FAP_AGENT_ID, RegText.KEY_DOMAIN_ID, RegText.KEY_FAP_UID };
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WelreRel\FAP", true))
            {
                foreach (string name in identity) key.DeleteValue(name, false);
            }
            fixture.Server.Answers[AgentToServerMsgType.REQ_AGENT_SERVER_INFO] = "{ \"AgentId\": 6, \"DomainId\": 3, \"UID\": \"uid-6\" }";
            try
            {
                using (AgentProcess agent = new AgentProcess())
                {
                    Assert.True(agent.Logged("AgentId/DomainId/UID not initialized"));
                    // the scheduler runs task 100 at its first tick, a minute after the start
                    Assert.True(agent.LoggedLine(line => line.Contains("# STATE Change : 'DO_NOT_EXIST'") && line.Contains("Id : 100,"), 90));
                    Assert.Contains(AgentToServerMsgType.REQ_AGENT_SERVER_INFO, fixture.Server.Requests);
                    // the answer is kept in the registry: Mono keeps a key's values in its values.xml (this process holds its own cached view of the key)
                    string values = AgentFixture.RunPath("registry/LocalMachine/software/welrerel/fap/values.xml");
                    Assert.True(AgentFixture.WaitFor(() => File.ReadAllText(values).Contains(">uid-6</value>")));
                    XElement[] kept = XDocument.Load(values).Root.Elements("value").ToArray();
                    Assert.Equal(new[] { "6", "3", "uid-6" }, identity.Select(name => (string)kept.Single(v => (string)v.Attribute("name") == name)));
                }
            }
            finally
            {
                AgentFixture.WriteRegistry(fixture.Server.Port);
            }
        }

        [Fact]
        public void DriverOfAnOlderVersionIsUpgradedAndOfTheSameVersionKept()
        {
            Action<string> installed = layout => File.WriteAllText(Path.Combine(layout, "standins", "services", "FAPMonitor"), "Stopped");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\FAPMonitor"))
            {
                key.SetValue("Version", "4.0.0.0");
            }
            using (AgentProcess agent = new AgentProcess(installed))
            {
                Assert.True(agent.Logged("Installed driver version(4.0.0.0) is OLDER than setup version(4.3.0.2)"));
                Assert.True(agent.Logged("driver service is UP and READY"));
            }
            using (AgentProcess agent = new AgentProcess(installed))
            {
                Assert.True(agent.Logged("Installed driver version(4.3.0.2) is SAME or NEWER than setup version(4.3.0.2)"));
                Assert.True(agent.Logged("driver service is UP and READY"));
                Assert.False(agent.Logged("Uninstalling Driver", 0));
            }
        }

        [Fact]
        public void ConsoleStopEndsTheAgentAndOtherLinesAreIgnored()
        {
            using (AgentProcess agent = new AgentProcess())
            {
                agent.WriteLine("FAP::START");
                Assert.True(agent.Logged("PROCESSING msg :: FAP::START"));
                Assert.False(agent.Exited(1));
                agent.WriteLine(FapAgentConsoleMsg.STOP_AGENT);
                Assert.True(agent.Exited(20));
                Assert.Equal("Stopped", File.ReadAllText(Path.Combine(AgentProcess.StandInDir, "services", "FAPMonitor")));
            }
            using (AgentProcess agent = new AgentProcess())
            {
                agent.CloseInput();
                Assert.True(agent.Logged("FapConsoleListener thread STOPPED"));
                Assert.False(agent.Exited(2));
            }
        }

        [Fact]
        public void ServerMessagesAndShutdownArriveOverIpc()
        {
            if (!clientChannel)
            {
                ChannelServices.RegisterChannel(new IpcClientChannel(), false);
                clientChannel = true;
            }
            using (AgentProcess agent = new AgentProcess())
            {
                RemoteMethods remote = (RemoteMethods)Activator.GetObject(typeof(RemoteMethods), "ipc://" + RemoteServer.PORT_NAME + "/" + RemoteServer.OBJECT_URI);
                Assert.Equal("SUCCESS", remote.ProcessServerMessage(RpcMsgType.TEST_COMMUNICATION, "{}"));
                Assert.True(agent.Logged("RemoteMethods RECEIVED TEST_COMMUNICATION"));

                remote.Shutdown();
                Assert.True(agent.Logged("NativeListener Thread exited"));
                Assert.True(agent.Logged("cluster event listener stopped"));
                Assert.Equal("Stopped", File.ReadAllText(Path.Combine(AgentProcess.StandInDir, "services", "FAPMonitor")));
            }
        }
    }
}
