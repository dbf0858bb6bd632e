/*
 * Controls the file system driver's Windows service through one shared ServiceController: checking
 * whether it is installed or running, and starting, stopping, installing or uninstalling it. Each
 * status method first clears errorCode, and when the platform reports a Win32 error it stores the
 * native code there for GetErrorCode. SetupFsMonitorService ties these together at startup. It
 * reinstalls an installed driver whose registry version is missing or older than the bundled file,
 * installs a missing driver, and returns true only when the service ends up running.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

using Microsoft.Win32;

using Agent.Native;
using Agent.StartUp;
using Agent.Log;
using Agent.Common;
using Agent.Constants;

namespace Agent.Services
{
    internal class FsMonitorService
    {
        private const string ServiceName = "FAPMonitor";
        /// <summary>
        /// Created once and reused. Each method calls Refresh first because ServiceController
        /// caches Status from its last query.
        /// </summary>
        private static ServiceController service = new ServiceController(ServiceName);
        /// <summary>
        /// Shared by the start and stop waits. When it runs out, WaitForStatus throws a timeout
        /// exception with no inner Win32Exception, so errorCode stays 0.
        /// </summary>
        private static TimeSpan timeOut = TimeSpan.FromMilliseconds(60000); // in msec. 
        /// <summary>
        /// Native error code of the last failed call, or 0. It is reset at the start of each status
        /// method and read through GetErrorCode.
        /// </summary>
        private static int errorCode = 0;
        private static object startServiceLock = new object();

        /// <summary>
        /// The lock serializes starts, so two callers cannot both see a non-running state and both
        /// call Start. Returns true if the service is already running or reaches Running within the
        /// timeout.
        /// </summary>
        public static bool StartService()
        {
            var ret = false;
            errorCode = 0;
            lock (startServiceLock)
            {
                try
                {
                    service.Refresh();
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, timeOut);
                    }
                    ret = true;
                    Logger.Driver.InfoFormat("'{0}' driver service STARTED successfully!!", ServiceName);
                }
                catch (Exception e)
                {
                    // Failures reported by the service control manager arrive as an
                    // InvalidOperationException wrapping a Win32Exception, whose native code is
                    // kept for callers.
                    var isWin32Exception = e.InnerException is Win32Exception;
                    if (isWin32Exception)
                    {
                        var w32Ex = (Win32Exception)e.InnerException;
                        Logger.Driver.FatalFormat("Win32EXCEPTION :: while starting service - {0} : 0x{1:X}", w32Ex.Message, w32Ex.NativeErrorCode);
                        errorCode = w32Ex.NativeErrorCode;
                    }
                    else
                    {
                        Logger.Driver.FatalFormat("EXCEPTION :: while starting driver service : {0}", e);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true when the service is already stopped or stops within the timeout. This
        /// method does not take startServiceLock.
        /// </summary>
        public static bool StopService()
        {
            var ret = false;
            errorCode = 0;
            try
            {
                service.Refresh();
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
                }
                ret = true;
                Logger.Driver.InfoFormat("'{0}' driver service STOPPED successfully!!", ServiceName);
            }
            catch (Exception e)
            {
                var isWin32Exception = e.InnerException is Win32Exception;
                if (isWin32Exception)
                {
                    var w32Ex = (Win32Exception)e.InnerException;
                    Logger.Driver.FatalFormat("Win32EXCEPTION :: while stopping service - {0} : 0x{1:X}", w32Ex.Message, w32Ex.NativeErrorCode);
                    errorCode = w32Ex.NativeErrorCode;
                }
                else
                {
                    Logger.Driver.FatalFormat("EXCEPTION :: while stopping service {0}", e);
                }
            }
            return ret;
        }

        /// <summary>
        /// Any failure to query the service returns false, the same as a service that exists but is
        /// not running; errorCode tells the two apart.
        /// </summary>
        public static bool IsServiceRunning()
        {
            var ret = false;
            errorCode = 0;
            try
            {
                service.Refresh();
                ret = service.Status == ServiceControllerStatus.Running;
                Logger.Driver.InfoFormat("STATUS of '{0}' driver service :: {1}", ServiceName, service.Status);
            }
            catch (Exception e)
            {
                var isWin32Exception = e.InnerException is Win32Exception;
                if (isWin32Exception)
                {
                    var w32Ex = (Win32Exception)e.InnerException;
                    Logger.Driver.FatalFormat("Win32EXCEPTION :: while checking service status - {0} : {1}", w32Ex.Message, w32Ex.NativeErrorCode);
                    errorCode = w32Ex.NativeErrorCode;
                }
                else
                {
                    Logger.Driver.FatalFormat("EXCEPTION :: while checking service status {0}", e);
                }
            }
            return ret;
        }

        /// <summary>
        /// Reading Status after Refresh is the probe: it throws for a service that does not exist.
        /// The wrapped native code, such as ERROR_SERVICE_DOES_NOT_EXIST, lets
        /// SetupFsMonitorService tell a missing service from other failures.
        /// </summary>
        public static bool IsServiceInstalled()
        {
            var ret = false;
            errorCode = 0;
            try
            {
                service.Refresh();
                var status = service.Status;
                ret = true;
            }
            catch (Exception e)
            {
                if (e.InnerException is Win32Exception)
                {
                    Logger.Driver.ErrorFormat("Win32Exception " + e.Message);
                    Win32Exception winEx = (Win32Exception)e.InnerException;
                    errorCode = winEx.NativeErrorCode;
                }
                else
                {
                    Logger.Driver.ErrorFormat("Exception " + e.Message);
                }
            }
            return ret;
        }

        public static bool InstallService()
        {
            return FsMonitor.InstallDriverService();
        }

        /// <summary>
        /// The install result is ignored; success depends only on whether the service then starts.
        /// </summary>
        public static bool InstallAndStartService()
        {
            FsMonitor.InstallDriverService();
            bool ret = FsMonitorService.StartService();
            if (!ret)
            {
                Logger.Driver.Error("FAILED to start driver service...");
            }

            return ret;
        }

        /// <summary>
        /// Stops the service first so it is not running when removed. A failed stop is only logged,
        /// and the uninstall still proceeds.
        /// </summary>
        public static bool UninstallService()
        {
            StopService();
            return FsMonitor.UninstallDriverService();
        }

        public static int GetErrorCode()
        {
            return errorCode;
        }

        public static bool SetupFsMonitorService()
        {
            var ret = false;
            try
            {
                Logger.Driver.InfoFormat("CHECKING for already installed '{0}' driver service...", ServiceName);
                if (IsServiceInstalled())
                {
                    Logger.Driver.InfoFormat("'{0}' driver service is already INSTALLED...", ServiceName);

                    string driverVer = (String)RegistryAPI.Read(RegText.PATH_FSMONITOR, RegText.KEY_FSMONITOR_VERSION);
                    string driverPath = Initializer.Dir_Driver + "\\FAPMonitor.sys";
                    // The file version string has its build suffix removed so that System.Version
                    // can parse it. A version that still does not parse throws, and the outer
                    // catch turns that into a false result.
                    string setupVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(driverPath).FileVersion.Replace(" built by: WinDDK", "");

                    // A missing or empty registry value cannot be compared, so the driver is
                    // always replaced in that case.
                    if ((driverVer == null) || (driverVer.Equals("")))
                    {
                        Logger.Driver.InfoFormat("Unable to determine the current driver version, so replacing it with the setup version");
                        FsMonitorService.UninstallService();
                        FsMonitorService.InstallService();
                    }
                    else
                    {
                        Version driver = new Version(driverVer);
                        Version setup = new Version(setupVer);

                        if (driver.CompareTo(setup) < 0)
                        {
                            Logger.Driver.InfoFormat("Installed driver version({0}) is OLDER than setup version({1})", driver.ToString(), setup.ToString());
                            FsMonitorService.UninstallService();
                            FsMonitorService.InstallService();
                        }
                        else
                        {
                            Logger.Driver.InfoFormat("Installed driver version({0}) is SAME or NEWER than setup version({1})", driver.ToString(), setup.ToString());
                        }
                    }

                    // Whatever happened above, the service must end up running. An already running
                    // service counts as success; otherwise StartService decides the result.
                    if (!IsServiceRunning())
                    {
                        ret = FsMonitorService.StartService();
                    }
                    else
                    {
                        ret = true;
                    }
                }
                else
                {
                    Logger.Driver.InfoFormat("'{0}' driver service is NOT INSTALLED...", ServiceName);
                    // Both branches install and start the service; the error code only changes
                    // what is logged.
                    if (GetErrorCode() == NativeConstant.ERROR_SERVICE_DOES_NOT_EXIST)
                    {
                        ret = FsMonitorService.InstallAndStartService();
                    }
                    else
                    {
                        Logger.Driver.Error("UNKNOWN ERROR occurred during service start!!");
                        ret = FsMonitorService.InstallAndStartService();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Driver.InfoFormat("EXCEPTION :: FsMonitorService.SetupFsMonitorService : {0}", e);
            }

            if (ret)
            {
                Logger.Driver.InfoFormat("@@ '{0}' driver service is UP and READY to attach with Native Client", ServiceName);
            }
            return ret;
        }
    }
}
