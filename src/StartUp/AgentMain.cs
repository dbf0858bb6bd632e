using System;

using Agent;
using System.Diagnostics;
using System.IO;
using Agent.Schedule;
using Agent.Native;
using Agent.Communication;

namespace Agent.StartUp
{
    class AgentMain
    {
        static AgentMain()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolveHandler);
           
        }

        private static System.Reflection.Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            int dotNetVersion = 2;

            if (Environment.Version.Major >= 4)
            {
                dotNetVersion = 4;
            }
            else if (Environment.Version.Major < 4)
            {
                dotNetVersion = 2;
            }

            String dllPath = "..\\lib\\Net" + dotNetVersion + ".0\\" + new System.Reflection.AssemblyName(args.Name).Name + ".dll";
            if (!File.Exists(dllPath))
            {
                return null; // not one of the lib folder's: the runtime goes on as without this handler
            }
            Console.WriteLine("\nLoading {0} DLL", args.Name);
            System.Reflection.Assembly loadedAssembly = System.Reflection.Assembly.LoadFrom(dllPath);
            Console.WriteLine("\nLoaded {0} DLL successfully!\n", args.Name);
            return loadedAssembly;
        }

        public static void Main(string[] args)
        {
            try
            {
                log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo("..\\conf\\logger.config"));

                Process[] processes = Process.GetProcessesByName("FileAuditPlusAgent");
                if (processes.Length > 1)
                {
                    Console.WriteLine("There is already another instance of the application running");
                    Environment.Exit(0);
                }            

                RemoteServer.StartRemoteServer();

                Initializer.SetEnvironment();

                
                Agent.Log.Logger.Cluster.Info("Starting cluster subscribe");
                //  async listener for cluster events
                try
                {
                    ClusterEventSubscribe.StartClusterEventListener();
                }
                catch (Exception ex)
                {
                    Agent.Log.Logger.Default.ErrorFormat("EXCEPTION in Agent Main cluster event listener {0}", ex);
                }
                Agent.Log.Logger.Cluster.Info("Starting cluster subscribe ended");
                //  Async listener for cluster events ends


                //  intializing device driver utils            
                Agent.Common.DeviceDriverUtil.InitializeDeviceInfo();
                Console.CancelKeyPress += new ConsoleCancelEventHandler(CancelKeyPressHandler);               
                FapConsoleListener.In.Listen();
                NotifyIconApp.Instance.Show();
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Default.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }

            try {
                Agent.Log.Logger.Default.InfoFormat("Starting Agent in {0}, Domain : {1}", Environment.MachineName, Environment.UserDomainName);

                Initializer.PrimaryInitialization();
                

                Agent.Log.Logger.Default.Info("Initializer thread ends");
            }
            catch (Exception e)
            {
                Agent.Log.Logger.Default.ErrorFormat("EXCEPTION in Agent Main {0}", e);
            }
        }

        protected static void CancelKeyPressHandler(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("\nInterrupt Occurred. Terminating Process.");
            RemoteMethods objRemote = new RemoteMethods();
            objRemote.Shutdown();
            
            Console.WriteLine("\nProcess Terminated...");
        }
    }
}
