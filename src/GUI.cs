/*
 * Runs the per-session tray front end. Start builds a NotifyIcon with a context menu, starts a
 * background thread that watches the service, opens a named pipe server named after the product
 * plus this session's ID, and then runs the message loop until Application.Exit. The static fields
 * are state shared with the other classes: the Enabled flag of ToolStripItemMessages marks unread
 * events, and both click handlers test it before opening the messages window. When the service
 * reaches Stopped, or watching it fails, the watcher thread shows a balloon and ends the GUI.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;
using Talmedor.ShutdownAgent.Properties;
using System.Diagnostics;
using Talmedor.Win32;

namespace Talmedor.ShutdownAgent
{
    static class GUI
    {
        /// <summary>
        /// Created up front in Start and kept hidden until ViewMessagesForm shows it;
        /// ViewMessagesForm recreates it if it is ever null.
        /// </summary>
        public static MessagesForm MessagesForm;
        public static OptionsForm OptionsForm;
        public static AboutBox AboutBox;
        /// <summary>
        /// Its Enabled flag is the unread-events marker. Left clicks and balloon clicks open the
        /// messages window only while it is true, and the form's Confirm button sets it back to
        /// false.
        /// </summary>
        public static ToolStripItem ToolStripItemMessages;
        public static NotifyIcon NotifyIcon;

        public static void Start()
        {            
            // init GUI

            Application.EnableVisualStyles();
            // Must run before any window is created, which is why it precedes the creation of the
            // icon and the forms.
            Application.SetCompatibleTextRenderingDefault(false);
            
            NotifyIcon = new NotifyIcon();
            NotifyIcon.Icon = Resources.Plug;
            NotifyIcon.Visible = true;
            NotifyIcon.Text = Application.ProductName;
            NotifyIcon.MouseClick += new MouseEventHandler(MouseClick);
            NotifyIcon.BalloonTipClicked+= new EventHandler(BalloonTipClicked);

            NotifyIcon.ContextMenuStrip = new ContextMenuStrip();
            NotifyIcon.ContextMenuStrip.ShowImageMargin = false;
            // The item is made bold and starts out disabled, so until events arrive a left click
            // only shows the "No new events" balloon.
            ToolStripItemMessages = NotifyIcon.ContextMenuStrip.Items.Add("&New Events...", null,
                delegate(object sender, EventArgs e)
                {
                    ViewMessagesForm();
                });
            ToolStripItemMessages.Font = new System.Drawing.Font(ToolStripItemMessages.Font, System.Drawing.FontStyle.Bold);
            ToolStripItemMessages.Enabled = false;
            NotifyIcon.ContextMenuStrip.Items.Add("&Options...", null, ViewOptionsClick);
            NotifyIcon.ContextMenuStrip.Items.Add("&About...", null, ViewAboutClick);
            NotifyIcon.ContextMenuStrip.Items.Add("&Exit", null, ExitClick);

            // wait for service stop
            new Thread(new ThreadStart(WaitForServiceStopProcess)){IsBackground = true}.Start();

            // init named pipes
            new NamedPipeServer(Application.ProductName + Process.GetCurrentProcess().SessionId);

            // Application exit handler
            Application.ApplicationExit += delegate(object sender, EventArgs e)
            {
                // Hiding the icon at exit removes it from the tray at once, so it does not linger
                // after the process ends.
                NotifyIcon.Visible = false;
            };

            MessagesForm = new MessagesForm();

            // main window loop
            Application.Run();
        }
        
        // ===========================================================================

        /// <summary>
        /// GUI terminate thread
        /// </summary>
        private static void WaitForServiceStopProcess()
        {
            // WaitForStatus without a timeout blocks this thread until the service reports
            // Stopped. A failure, such as a service that is not installed, lands in the catch, and
            // the GUI then exits either way.
            ServiceController ctrl = new ServiceController(Program.ServiceName);
            try
            {
                ctrl.WaitForStatus(ServiceControllerStatus.Stopped);
                NotifyIcon.ShowBalloonTip(3000, Application.ProductName, "Service stoped", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                NotifyIcon.ShowBalloonTip(3000, Application.ProductName, ex.Message, ToolTipIcon.Error);
            }
            // The pause lets the 3000 ms balloon be seen before Application.Exit hides the icon.
            Thread.Sleep(3000);
            Application.Exit();
        }

        /// <summary>
        /// A single OptionsForm is created on first use and reused; Show is modeless, so the tray
        /// stays responsive.
        /// </summary>
        private static void ViewOptionsClick(object sender, EventArgs e)
        {
            if (OptionsForm == null)
            {
                OptionsForm = new OptionsForm();
            }
            OptionsForm.Show();
        }

        private static void ViewAboutClick(object sender, EventArgs e)
        {
            // AboutBox is non-null only while its modal dialog is open, so a second About click
            // during that time does nothing. Resetting it to null afterwards lets the next click
            // build a fresh box.
            if (AboutBox == null)
            {
                AboutBox = new AboutBox();
                AboutBox.ShowDialog();
                AboutBox = null;
            }
        }

        private static void ViewMessagesForm()
        {
            if (MessagesForm == null)
            {
                MessagesForm = new MessagesForm();
            }
            MessagesForm.ShowAndBringToFront();
        }

        /// <summary>
        /// Only the left button is handled here; the right button opens the ContextMenuStrip
        /// through the NotifyIcon itself.
        /// </summary>
        private static void MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (ToolStripItemMessages.Enabled)
                {
                    ViewMessagesForm();
                }
                else
                {
                    NotifyIcon.ShowBalloonTip(0,"","No new events",ToolTipIcon.None);
                }
            }
        }

        public static void BalloonTipClicked(object sender, EventArgs e)
        {
            // The (string) cast gives null for a null Tag, which takes the else branch. For the
            // "Cancel prompt" tag the user must confirm, with No as the default, before the custom
            // CancelShutdownPending command is sent to the service.
            if ((string)NotifyIcon.Tag == "Cancel prompt")
            {
                if (MessageBox.Show("Cancel shutdown pending?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    using (ServiceController ctrl = new ServiceController(Program.ServiceName))
                        ctrl.ExecuteCommand((int)ShutdownAgentService.ServiceCommands.CancelShutdownPending);
                }
            }
            else
            {
                if (ToolStripItemMessages.Enabled)
                {
                    ViewMessagesForm();
                }
            }
        }

        /// <summary>
        /// No is the default button, so pressing Enter by accident keeps the agent running.
        /// </summary>
        private static void ExitClick(object sender, EventArgs e)
        {
            if (MessageBox.Show("Quitting the program will disable power fail notifications. Do you want to quit the program anyway?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Application.Exit();
            }
        }
    }
}
