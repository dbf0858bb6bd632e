// Stand-in for System.ServiceProcess.ServiceController, the Windows Service Control Manager client, which
// Mono does not implement. Compiled into the agent in place of the framework's when the build is not on
// Windows (FileAuditPlusAgent.csproj). A service is the file FAP_STANDIN_DIR/services/<name> holding its
// status (Running or Stopped); the Setupapi stand-in creates and removes the FAPMonitor one. As the framework's,
// an instance keeps the status it read first until Refresh.
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController
    {
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        private readonly string serviceName;
        private ServiceControllerStatus? status;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        private string StateFile
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("FAP_STANDIN_DIR");
                return Path.Combine(String.IsNullOrEmpty(dir) ? Path.Combine("..", "run", "standins") : dir, "services", serviceName);
            }
        }

        // as the framework's, the status read first is kept until Refresh (WaitForStatus refreshes)
        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = ReadStatus();
                }
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Close()
        {
            status = null;
        }

        private ServiceControllerStatus ReadStatus()
        {
            if (!File.Exists(StateFile))
            {
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.",
                    new Win32Exception(ERROR_SERVICE_DOES_NOT_EXIST));
            }
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(StateFile).Trim());
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            if (ReadStatus() != status) // throws for a service that does not exist, as Windows does
            {
                File.WriteAllText(StateFile, status.ToString());
            }
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            Refresh();
            while (Status != desiredStatus)
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
                Refresh();
            }
        }
    }
}
