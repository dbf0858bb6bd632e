using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Diagnostics;
using Agent.Log;
using Agent.Common;
using Agent.Constants;
using Agent.Native;
using Agent.StartUp;

namespace Agent.Services
{
   class FsMonitorService
   {
      const string ServiceName = "FAPMonitor";
      static ServiceController service = new ServiceController(ServiceName);
      static TimeSpan timeOut = TimeSpan.FromMilliseconds(60000);
      static int errorCode = 0;
      static object startServiceLock = new object();

      public static bool StartService()
      {
         bool ret = false;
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
               if (e.InnerException is Win32Exception)
               {
                  Win32Exception ex = (Win32Exception)e.InnerException;
                  Logger.Driver.FatalFormat("Win32EXCEPTION :: while starting service - {0} : 0x{1:X}", ex.Message, ex.NativeErrorCode);
                  errorCode = ex.NativeErrorCode;
               }
               else
               {
                  Logger.Driver.FatalFormat("EXCEPTION :: while starting driver service : {0}", e);
               }
            }
         }
         return ret;
      }

      public static bool StopService()
      {
         bool ret = false;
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
            if (e.InnerException is Win32Exception)
            {
               Win32Exception ex = (Win32Exception)e.InnerException;
               Logger.Driver.FatalFormat("Win32EXCEPTION :: while stopping service - {0} : 0x{1:X}", ex.Message, ex.NativeErrorCode);
               errorCode = ex.NativeErrorCode;
            }
            else
            {
               Logger.Driver.FatalFormat("EXCEPTION :: while stopping service {0}", e);
            }
         }
         return ret;
      }

      public static bool IsServiceRunning()
      {
         bool ret = false;
         errorCode = 0;
         try
         {
            service.Refresh();
            ret = (service.Status == ServiceControllerStatus.Running);
            Logger.Driver.InfoFormat("STATUS of '{0}' driver service :: {1}", ServiceName, service.Status);
         }
         catch (Exception e)
         {
            if (e.InnerException is Win32Exception)
            {
               Win32Exception ex = (Win32Exception)e.InnerException;
               Logger.Driver.FatalFormat("Win32EXCEPTION :: while checking service status - {0} : {1}", ex.Message, ex.NativeErrorCode);
               errorCode = ex.NativeErrorCode;
            }
            else
            {
               Logger.Driver.FatalFormat("EXCEPTION :: while checking service status {0}", e);
            }
         }
         return ret;
      }

      public static bool IsServiceInstalled()
      {
         bool ret = false;
         errorCode = 0;
         try
         {
            service.Refresh();
            ServiceControllerStatus status = service.Status;
            ret = true;
         }
         catch (Exception e)
         {
            if (e.InnerException is Win32Exception)
            {
               Logger.Driver.ErrorFormat("Win32Exception "+e.Message);
               Win32Exception ex = (Win32Exception)e.InnerException;
               errorCode = ex.NativeErrorCode;
            }
            else
            {
               Logger.Driver.ErrorFormat("Exception "+ e.Message);
            }
         }
         return ret;
      }

      public static bool InstallService()
      {
         return FsMonitor.InstallDriverService();
      }

      public static bool InstallAndStartService()
      {
         FsMonitor.InstallDriverService();
         bool ret = StartService();
         if (!ret)
         {
            Logger.Driver.Error("FAILED to start driver service...");
         }
         
         return ret;
      }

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
         bool status = false;
         try
         {
            Logger.Driver.InfoFormat("CHECKING for already installed '{0}' driver service...", ServiceName);
            if (FsMonitorService.IsServiceInstalled())
            {
               Logger.Driver.InfoFormat("'{0}' driver service is already INSTALLED...", ServiceName);
               //unintall and install driver service if driver version is low
               string curDriverVer = (string)RegistryAPI.Read(RegText.PATH_FSMONITOR, RegText.KEY_FSMONITOR_VERSION);
               string driverPath = Initializer.Dir_Driver + @"\FAPMonitor.sys";
               string driverVer = FileVersionInfo.GetVersionInfo(driverPath).FileVersion.Replace(" built by: WinDDK", "");
               if (curDriverVer == null || curDriverVer.Equals(""))
               {
                  Logger.Driver.InfoFormat("Unable to determine the current driver version, so replacing it with the setup version");
                  FsMonitorService.UninstallService();
                  FsMonitorService.InstallService();
               }
               else
               {
                  Version curDriverVersion = new Version(curDriverVer);
                  Version serviceDriverVersion = new Version(driverVer);
                  if (curDriverVersion.CompareTo(serviceDriverVersion) < 0)
                  {
                     Logger.Driver.InfoFormat("Installed driver version({0}) is OLDER than setup version({1})", curDriverVersion.ToString(), serviceDriverVersion.ToString());
                     FsMonitorService.UninstallService();
                     FsMonitorService.InstallService();
                  }
                  else
                  {
                     Logger.Driver.InfoFormat("Installed driver version({0}) is SAME or NEWER than setup version({1})", curDriverVersion.ToString(), serviceDriverVersion.ToString());
                  }
               }

               //Start driver service
               if ((status = FsMonitorService.IsServiceRunning()) == false)
               {
                  status = FsMonitorService.StartService();
               }
            }
            else
            {
               //Driver service is not installed, install and start driver.
               Logger.Driver.InfoFormat("'{0}' driver service is NOT INSTALLED...", ServiceName);
               if (FsMonitorService.GetErrorCode() == NativeConstant.ERROR_SERVICE_DOES_NOT_EXIST)
               {
                  //Error Code 1060 -> Specified service does not exist as an installed service
                  //No need to uninstall the driver service. Just install and start the driver service
                  status = FsMonitorService.InstallAndStartService();
               }
               else
               {
                  //Error Code other than 1060 -> Unknown error code
                  //Install and start driver service in any case
                  Logger.Driver.Error("UNKNOWN ERROR occurred during service start!!");
                  status = FsMonitorService.InstallAndStartService();
               }
            }
         }
         catch (Exception ex)
         {
            Logger.Driver.InfoFormat("EXCEPTION :: FsMonitorService.SetupFsMonitorService : {0}", ex);
         }

         if (status == true)
         {
            Logger.Driver.InfoFormat("@@ '{0}' driver service is UP and READY to attach with Native Client", ServiceName);
         }
         return status;
      }
   }
}
