using System;
using System.Windows.Forms;

namespace Talmedor.ShutdownAgent
{
    /// <summary>
    /// Shows the program's name, version and company.
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            this.Text = "About " + Application.ProductName;
            this.Icon = GUI.NotifyIcon.Icon;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            Label label = new Label();
            label.Text = string.Format("{0}\r\nVersion {1}\r\n{2}", Application.ProductName, Application.ProductVersion, Application.CompanyName);
            label.AutoSize = true;
            label.Padding = new Padding(10);
            label.Dock = DockStyle.Fill;

            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.RightToLeft;
            panel.Dock = DockStyle.Bottom;
            panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panel.AutoSize = true;
            panel.Padding = new Padding(5);

            Button okButton = new Button();
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Parent = panel;

            AcceptButton = okButton;
            CancelButton = okButton;

            this.Controls.Add(label);
            this.Controls.Add(panel);
        }
    }
}
