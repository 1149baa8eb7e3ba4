/*
 * Window that collects incoming event text for the tray GUI. AddMessage appends a line and enables
 * Confirm. Confirm clears the text, disables itself and the tray's unread marker, and then hides
 * the window. Close and the title-bar close only hide it, so the one instance held by GUI keeps
 * its text between openings. Both public methods call themselves again through Invoke when they
 * are called from a thread other than the form's own.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Talmedor.ShutdownAgent
{
    public class MessagesForm : Form
    {
        private TextBox textBox;
        private Button confirmButton;

        /// <summary>
        /// Parameterless delegate used to marshal ShowAndBringToFront through Invoke. Inside this
        /// class it hides System.Action, while AddMessage still resolves to the generic
        /// System.Action&lt;string&gt;.
        /// </summary>
        public delegate void Action();

        public MessagesForm()
        {
            this.Text = Application.ProductName;
            this.Icon = GUI.NotifyIcon.Icon;
            this.Width *= 2;

            FormClosing += new FormClosingEventHandler(formClosing);
            
            FlowLayoutPanel panel = new FlowLayoutPanel();            
            // Right-to-left flow puts the first button added, Close, at the right edge and Confirm
            // to its left.
            panel.FlowDirection = FlowDirection.RightToLeft;           
            panel.Dock = DockStyle.Bottom;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel.AutoSize = true;
            panel.Padding = new Padding(5);

            Button cancelButton = new Button();
            cancelButton.Text = "&Close";
            cancelButton.Click += new EventHandler(closeButton_Click);
            cancelButton.Parent = panel;
            
            confirmButton = new Button();
            confirmButton.Text = "C&onfirm";
            confirmButton.Click += new EventHandler(confirmButton_Click);
            confirmButton.Enabled = false;
            confirmButton.Parent = panel;
            
            textBox = new TextBox();
            textBox.ReadOnly = true;
            textBox.Multiline = true;
            textBox.ScrollBars = ScrollBars.Vertical;
            textBox.Dock = DockStyle.Fill;

            // Esc triggers Close, which hides the window. Enter triggers Confirm, but only once a
            // message has enabled it.
            CancelButton = cancelButton;
            AcceptButton = confirmButton;

            // The fill-docked text box is added before the bottom panel. WinForms lays out docked
            // controls in reverse z-order, so the panel takes the bottom strip first and the text
            // box fills the rest.
            this.Controls.Add(textBox);
            this.Controls.Add(panel);
            this.ActiveControl = confirmButton;
        }

        private void confirmButton_Click(object sender, EventArgs e)
        {
            // Confirming marks all current messages as read: both the button and the tray marker
            // go back to disabled until AddMessage runs again.
            confirmButton.Enabled = false;
            GUI.ToolStripItemMessages.Enabled = false;
            textBox.Clear();
            this.Hide();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        public void ShowAndBringToFront()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(ShowAndBringToFront));
                return;
            }

            this.Show();
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
            }
            this.Activate();
            this.Focus();
        }

        public void AddMessage(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(AddMessage),message);
                return;
            }
            confirmButton.Enabled = true;
            // Every call rewrites the whole Text, so the box holds all messages since the last
            // Confirm, one per line.
            textBox.Text += message + Environment.NewLine;
        }

        private void formClosing(object sender, FormClosingEventArgs e)
        {
            // Only user-initiated closes are turned into a hide. Closes caused by Application.Exit
            // or a Windows shutdown go through, so the process can end.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
        
    }
}
