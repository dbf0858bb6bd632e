// Stand-in for the FileAuditPlus server, the server that commands its agents (not available here). It lets
// the agent's own code run against this machine and does no server work of its own:
//   install <port> [protocol]     writes the agent's registry settings as the product's installer would
//   serve <port> <data folder>    answers the agent on 127.0.0.1:<port> at the URL paths of the agent's
//                                 WebMessengerChannel.msgUrlMap with <data folder>/<message type>.json
//                                 (REQ_AGENT_SERVER_INFO.json, REQ_REPORT_PROFILES.json, ...) or an empty
//                                 answer, and keeps each SEND_AUDIT_DATA body in <data folder>/received/
//   send <RpcMsgType> <json file> delivers one server message to the running agent over its IPC RemoteMethods
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using Agent.Constants;
using Agent.StartUp;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FapServerStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "install")
            {
                Install(args[1], args.Length > 2 ? args[2] : FapText.HTTP);
            }
            else if (args.Length == 3 && args[0] == "serve")
            {
                Serve(args[1], args[2]);
            }
            else if (args.Length == 3 && args[0] == "send")
            {
                Send((RpcMsgType)Enum.Parse(typeof(RpcMsgType), args[1]), args[2]);
            }
            else
            {
                Console.Error.WriteLine("usage: FapServerStub.exe install <port> [protocol] | serve <port> <data folder> | send <RpcMsgType> <json file>");
                return 2;
            }
            return 0;
        }

        static void Install(string port, string protocol)
        {
            Registry.SetValue(RegText.PATH_FAP, RegText.KEY_FAP_AGENT_NAME, Environment.MachineName);
            Registry.SetValue(RegText.PATH_FAP, RegText.KEY_DOMAIN_NAME, Environment.UserDomainName);
            Registry.SetValue(RegText.PATH_FAP, RegText.KEY_FAP_SERVER_NAME, "127.0.0.1");
            Registry.SetValue(RegText.PATH_FAP, RegText.KEY_FAP_SERVER_PROT_IN, protocol);
            Registry.SetValue(RegText.PATH_FAP, RegText.KEY_FAP_SERVER_PORT, port);
            Console.WriteLine("agent settings written to {0}: server 127.0.0.1:{1} ({2})", RegText.PATH_FAP, port, protocol);
        }

        static void Serve(string port, string dataFolder)
        {
            IDictionary msgUrlMap = (IDictionary)typeof(RemoteServer).Assembly.GetType("Agent.Communication.WebMessengerChannel")
                .GetField("msgUrlMap").GetValue(null);
            Directory.CreateDirectory(Path.Combine(dataFolder, "received"));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("FAP server stand-in listening on 127.0.0.1:{0}, data in '{1}'", port, dataFolder);
            int received = Directory.GetFiles(Path.Combine(dataFolder, "received")).Length;
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string msgType = null;
                foreach (DictionaryEntry entry in msgUrlMap)
                {
                    if (context.Request.Url.AbsolutePath.Equals((string)entry.Value))
                    {
                        msgType = entry.Key.ToString();
                    }
                }
                if (msgType == null)
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                if (msgType == AgentToServerMsgType.SEND_AUDIT_DATA.ToString())
                {
                    File.WriteAllText(Path.Combine(dataFolder, "received", msgType + "_" + (++received).ToString("D5") + ".json"), body);
                    JObject data = JObject.Parse(body);
                    Console.WriteLine("{0} #{1} Meta_Data={2} Report_Data={3}", msgType, received,
                        data[FapText.metadata].ToString(Formatting.None), ((JArray)data[FapText.ReportData]).Count);
                }
                string answerFile = Path.Combine(dataFolder, msgType + ".json");
                string answer = File.Exists(answerFile) ? File.ReadAllText(answerFile) : "";
                Console.WriteLine("{0} from agent {1} answered with {2} characters", msgType, context.Request.Headers[RegText.KEY_FAP_AGENT_NAME], answer.Length);
                byte[] answerBytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(answerBytes, 0, answerBytes.Length);
                context.Response.Close();
            }
        }

        static void Send(RpcMsgType msgType, string jsonFile)
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            RemoteMethods agent = (RemoteMethods)Activator.GetObject(typeof(RemoteMethods),
                "ipc://" + RemoteServer.PORT_NAME + "/" + RemoteServer.OBJECT_URI);
            Console.WriteLine("{0} : {1}", msgType, agent.ProcessServerMessage(msgType, File.ReadAllText(jsonFile)));
        }
    }
}
