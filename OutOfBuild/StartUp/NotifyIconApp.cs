using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Agent.Common;
using Agent.Log;
using Agent.Services;

namespace Agent.StartUp
{
   public sealed class NotifyIconApp : ApplicationContext
   {
      const string ICON_PATH = "appicon.ico";
      const string ICON_TEXT = "FAP Agent";
      const string MENU_ITEM_TEXT_1 = "Stop FileAuditPlus Agent";
      const string ICON_BALON_TEXT_1 = "FileAuditPlus Agent Started...";
      const int ICON_BALON_DISP_TIME = 10000; // 10s

      static volatile NotifyIconApp instance;
      static object syncRoot = new Object();

      private NotifyIcon notifyIcon;
      private ContextMenuStrip rightClickMenu;
      private ToolStripMenuItem stopAgentMenuItem;
      Thread iconThread;

      public static NotifyIconApp Instance
      {
         get
         {
            if (instance == null)
            {
               lock (syncRoot)
               {
                  if (instance == null)
                     instance = new NotifyIconApp();
               }
            }

            return instance;
         }
      }

      private NotifyIconApp()
      {
         try
         {
            //Enabling Visual Styles
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //Creating Menu Items
            stopAgentMenuItem = new ToolStripMenuItem();
            stopAgentMenuItem.Text = MENU_ITEM_TEXT_1;
            stopAgentMenuItem.Click += StopFapAgent_Click;

            //Adding Menu Items on RightClickMenu
            rightClickMenu = new ContextMenuStrip();
            rightClickMenu.Items.AddRange(new ToolStripItem[] { stopAgentMenuItem });

            //Creating Notify Icon 
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = ICON_TEXT;
            notifyIcon.BalloonTipTitle = ICON_TEXT;
            notifyIcon.BalloonTipText = ICON_BALON_TEXT_1;
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            notifyIcon.ContextMenuStrip = rightClickMenu;
            notifyIcon.Click += NotifyIcon_Click;
            // the icon beside the exe, whatever the working directory; last, so that text and menu are set without it
            notifyIcon.Icon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ICON_PATH));
         }
         catch (Exception e)
         {
            Logger.Default.ErrorFormat("EXCEPTION :: NotifyIconApp :: {0}", e);
         }
      }

      public void Show()
      {
         try
         {
            if (iconThread == null)
            {
               iconThread = new Thread(new ThreadStart(StartIconAppThread));
               iconThread.Start();
            }
         }
         catch (Exception e)
         {
            Console.WriteLine("\nException ----------{0}", e.Message);
         }
      }

      public void Hide()
      {
         try
         {
            if (iconThread != null)
            {
               iconThread.Abort();
               iconThread = null;
            }
            IconVisible = false;
         }
         catch (Exception e)
         {
            Console.WriteLine("\nException ----------{0}", e.Message);
         }
      }

      // Show or Hide the Notify icon in the taskbar
      private bool IconVisible
      {
         get
         {
            return (notifyIcon != null) ? notifyIcon.Visible : false;
         }
         set
         {
            if (notifyIcon != null)
            {
               notifyIcon.Visible = value;
            }
         }
      }

      // Icon Thread
      private void StartIconAppThread()
      {
         if (notifyIcon != null)
         {
            IconVisible = true;
            notifyIcon.ShowBalloonTip(ICON_BALON_DISP_TIME);
         }
         Application.Run();  // To show the icon in the taskbar and hanlde the events on the same.
      }

      // called when left button on the notify icon is clicked
      private void NotifyIcon_Click(Object Sender, EventArgs e)
      {
      }

      // stop the driver as well as the fsagent by clicking the menu
      private void StopFapAgent_Click(Object Sender, EventArgs e)
      {
         Logger.Default.InfoFormat("Received FAP Stop Event from Notify Icon Listener");
         FsMonitorService.StopService();
         StopFapAgentService();
      }

      // to stop the fsagent service
      private void StopFapAgentService()
      {
         Logger.Default.InfoFormat("STOPPING FAP Service...");
         ServiceController service = new ServiceController("WelreRelFileAuditPlus -AgentService");
         try
         {
            TimeSpan timeOut = TimeSpan.FromMilliseconds(20000);
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
         }
         catch (Exception e)
         {
            Logger.Default.ErrorFormat("EXCEPTION :: NotifyIconApp.StopFapAgentService :: {0}", e);
         }
         finally
         {
            service.Close();
         }
      }
   }
}
