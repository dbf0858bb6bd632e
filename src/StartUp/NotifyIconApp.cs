/*
 * Shows a tray icon whose one-item context menu stops the driver service and then the agent's own
 * Windows service. It is a lazily created singleton. The constructor builds the menu and the icon,
 * Show displays them on a dedicated thread with its own message loop, and Hide aborts that thread
 * and hides the icon.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;

using Agent.Constants;
using Agent.Services;
using Agent.Log;
using Agent.Common;

namespace Agent.StartUp
{
    // Used as main source of input for user i.e. always ON when the Agent is IN
    //
    public sealed class NotifyIconApp : ApplicationContext
    {
        /// <summary>
        /// Volatile so the double-checked lock in Instance does not hand out a reference before
        /// construction has finished.
        /// </summary>
        private static volatile NotifyIconApp instance;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip rightClickMenu;
        private ToolStripMenuItem stopAgentMenuItem;
        /// <summary>
        /// Holds the message loop's thread; Show only starts a new thread while this is null.
        /// </summary>
        private Thread iconThread;
        private static object syncRoot = new Object();

        private const string ICON_PATH = "appicon.ico";
        private const string ICON_TEXT = "FAP Agent";
        private const string MENU_ITEM_TEXT_1 = "Stop FileAuditPlus Agent";
        private const string ICON_BALON_TEXT_1 = "FileAuditPlus Agent Started...";
        /// <summary>
        /// How long the balloon is shown, in milliseconds, passed to ShowBalloonTip.
        /// </summary>
        private const int ICON_BALON_DISP_TIME = 10000;

        // Singleton
        public static NotifyIconApp Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new NotifyIconApp();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Any failure is logged and leaves a partly built instance. IconVisible and
        /// StartIconAppThread check notifyIcon for null, so a missing icon object does not throw
        /// there.
        /// </summary>
        private NotifyIconApp()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // add menu item to rightClickMenu
                stopAgentMenuItem = new ToolStripMenuItem();
                stopAgentMenuItem.Text = MENU_ITEM_TEXT_1;
                stopAgentMenuItem.Click += new EventHandler(StopFapAgent_Click);
                rightClickMenu = new ContextMenuStrip();
                rightClickMenu.Items.AddRange(new ToolStripItem[] { stopAgentMenuItem });

                // initializing the notifyIcon
                notifyIcon = new NotifyIcon();
                notifyIcon.Text = ICON_TEXT;
                notifyIcon.BalloonTipTitle = ICON_TEXT;
                notifyIcon.BalloonTipText = ICON_BALON_TEXT_1;
                notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                notifyIcon.ContextMenuStrip = rightClickMenu;
                notifyIcon.Click += new EventHandler(NotifyIcon_Click);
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
                    iconThread = new Thread(StartIconAppThread);
                    iconThread.Start();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("\nException ----------{0}", e.Message);
            }
        }

        /// <summary>
        /// Thread.Abort ends the message loop's thread, and the icon is then hidden from the
        /// calling thread. Because the field is cleared, a later Show starts a fresh thread.
        /// </summary>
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

        private bool IconVisible
        {
            get { return notifyIcon != null ? notifyIcon.Visible : false; }
            set
            {
                if (notifyIcon != null)
                {
                    notifyIcon.Visible = value;
                }
            }
        }

        /// <summary>
        /// Application.Run with no form starts a message loop on this thread, which keeps the
        /// icon's menu and click events served. It blocks until the loop exits or the thread is
        /// aborted.
        /// </summary>
        private void StartIconAppThread()
        {
            if (notifyIcon != null)
            {
                IconVisible = true;
                notifyIcon.ShowBalloonTip(ICON_BALON_DISP_TIME);
            }

            Application.Run();
        }

        private void NotifyIcon_Click(Object Sender, EventArgs e)
        {
            // no implementation
            // let the contextMenuStrip handle the Click evnt.
        }

        /// <summary>
        /// The driver service is stopped first, then the agent service. A failure in the first is
        /// logged inside StopService and does not prevent the second.
        /// </summary>
        private void StopFapAgent_Click(Object Sender, EventArgs e)
        {
            Logger.Default.InfoFormat("Received FAP Stop Event from Notify Icon Listener");

            // Stopping the driver
            FsMonitorService.StopService();
            StopFapAgentService();
        }

        /// <summary>
        /// Looks the service up by its fixed name and waits up to 20 seconds for it to reach
        /// Stopped. A timeout or stop failure is logged, and the controller handle is released
        /// either way.
        /// </summary>
        private void StopFapAgentService()
        {
            Logger.Default.InfoFormat("STOPPING FAP Service...");
            ServiceController serviceController = new ServiceController("WelreRelFileAuditPlus -AgentService");
            try
            {
                TimeSpan timeOut = TimeSpan.FromMilliseconds(20000);
                serviceController.Stop();
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeOut);
            }
            catch (Exception e)
            {
                Logger.Default.ErrorFormat("EXCEPTION :: NotifyIconApp.StopFapAgentService :: {0}", e);
            }
            finally
            {
                serviceController.Close();
            }
        }
    }
}
