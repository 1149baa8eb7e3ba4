/*
 * Lets the user edit the shared Program.Settings: a UDP port, four commands to run on AC failure,
 * AC recovery, low battery and low-battery recovery, and two "seconds before shutdown" values. The
 * constructor fills each control from the current settings and then wires every edit to
 * ValueChanged, which enables Save. Saving copies the controls back into the settings, persists
 * them, and sends a reload command to the Windows service. Save, Cancel and a user close all hide
 * the form rather than dispose it, so one instance can be shown again. Cancel does not reload the
 * controls from the settings.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;

namespace Talmedor.ShutdownAgent
{
    public class OptionsForm : Form
    {
        private Label labelPort, labelExecuteOnACFail, labelExecuteOnACFailRecover,
            labelExecuteOnLowBattery, labelExecuteOnLowBatteryRecover;

        /// <summary>
        /// Disabled until an edit is made, and disabled again after Save or Cancel.
        /// </summary>
        private Button saveButton;
        private NumericUpDown textPort;
        private TextBox textBoxExecuteOnACFail, textBoxExecuteOnACFailRecover,
            textBoxExecuteOnLowBattery, textBoxExecuteOnLowBatteryRecover;
        /// <summary>
        /// Seconds value for the AC-failure command, limited to 0–100.
        /// </summary>
        private NumericUpDown acFailBeforeText;
        private NumericUpDown lowBatteryBeforeText;

        public OptionsForm()
        {
            this.Text = Application.ProductName + " Options";
            this.Icon = GUI.NotifyIcon.Icon;
            this.AutoSize = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;

            // Turns a user close into a hide; see formClosing.
            FormClosing += new FormClosingEventHandler(formClosing);

            // Five columns per row: caption, input, Browse button, seconds box, unit label. Rows 0
            // to 4 hold the port and the four commands.
            TableLayoutPanel mainTable = new TableLayoutPanel();
            mainTable.AutoSize = true;
            mainTable.ColumnCount = 5;
            mainTable.Padding = new Padding(5);

            labelPort = new Label();
            labelPort.Text = "UDP Port:";
            labelPort.AutoSize = true;
            mainTable.Controls.Add(labelPort, 0, 0);
            textPort = new NumericUpDown();
            textPort.Maximum = 65535;
            textPort.Minimum = 0;
            textPort.DecimalPlaces = 0;
            // Value is set before ValueChanged is subscribed, so loading the settings does not
            // enable Save. A stored port outside 0–65535 makes this assignment throw
            // ArgumentOutOfRangeException.
            textPort.Value = Program.Settings.Port;
            textPort.ValueChanged += new EventHandler(ValueChanged);
            // Typed digits do not reach Value until the box validates, so KeyUp also enables Save.
            // Any key release counts, including arrows or Tab.
            textPort.KeyUp += new KeyEventHandler(ValueChanged);
            textPort.Width = 80;
            mainTable.Controls.Add(textPort, 1, 0);

            labelExecuteOnACFail = new Label();
            labelExecuteOnACFail.Text = "Upon AC Input failure, execute:";
            labelExecuteOnACFail.AutoSize = true;
            mainTable.Controls.Add(labelExecuteOnACFail, 0, 1);
            textBoxExecuteOnACFail = new TextBox();
            // Text is set before TextChanged is hooked, for the same reason as the port.
            textBoxExecuteOnACFail.Text = Program.Settings.ExecuteOnACFail;
            textBoxExecuteOnACFail.Width = 300;
            textBoxExecuteOnACFail.TextChanged += new EventHandler(ValueChanged);
            mainTable.Controls.Add(textBoxExecuteOnACFail, 1, 1);

            Button button = new Button();
            button.Text = "Browse...";
            // The Tag holds the target TextBox, so one shared button_Click knows which box to
            // fill.
            button.Tag = textBoxExecuteOnACFail;
            button.Click += new EventHandler(button_Click);
            mainTable.Controls.Add(button, 2, 1);

            // Only the failure rows (1 and 3) get a seconds box. The recovery rows leave columns 3
            // and 4 empty.
            acFailBeforeText = new NumericUpDown();
            acFailBeforeText.Maximum = 100;
            acFailBeforeText.Minimum = 0;
            acFailBeforeText.DecimalPlaces = 0;
            // A stored value above 100 or below 0 throws here, as with the port.
            acFailBeforeText.Value = Program.Settings.ExecuteOnACFailBefore;
            acFailBeforeText.ValueChanged += new EventHandler(ValueChanged);
            acFailBeforeText.KeyUp += new KeyEventHandler(ValueChanged);
            acFailBeforeText.Width = 50;
            mainTable.Controls.Add(acFailBeforeText, 3, 1);

            Label label = new Label();
            label.Text = "seconds before shutdown";
            label.AutoSize = true;
            mainTable.Controls.Add(label, 4, 1);


            labelExecuteOnACFailRecover = new Label();
            labelExecuteOnACFailRecover.Text = "If AC Input failure recovers, execute:";
            labelExecuteOnACFailRecover.AutoSize = true;
            mainTable.Controls.Add(labelExecuteOnACFailRecover, 0, 2);
            textBoxExecuteOnACFailRecover = new TextBox();
            textBoxExecuteOnACFailRecover.Text = Program.Settings.ExecuteOnACFailRecover;
            textBoxExecuteOnACFailRecover.Width = 300;
            textBoxExecuteOnACFailRecover.TextChanged += new EventHandler(ValueChanged);
            mainTable.Controls.Add(textBoxExecuteOnACFailRecover, 1, 2);
            button = new Button();
            button.Text = "Browse...";
            button.Tag = textBoxExecuteOnACFailRecover;
            button.Click += new EventHandler(button_Click);
            mainTable.Controls.Add(button, 2, 2);


            labelExecuteOnLowBattery = new Label();
            labelExecuteOnLowBattery.Text = "Upon Low Battery signal during AC Failure, execute:";
            labelExecuteOnLowBattery.AutoSize = true;
            mainTable.Controls.Add(labelExecuteOnLowBattery, 0, 3);
            textBoxExecuteOnLowBattery = new TextBox();
            textBoxExecuteOnLowBattery.Text = Program.Settings.ExecuteOnLowBattery;
            textBoxExecuteOnLowBattery.Width = 300;
            textBoxExecuteOnLowBattery.TextChanged += new EventHandler(ValueChanged);
            textBoxExecuteOnLowBattery.Parent = mainTable;
            mainTable.Controls.Add(textBoxExecuteOnLowBattery, 1, 3);
            button = new Button();
            button.Text = "Browse...";
            button.Tag = textBoxExecuteOnLowBattery;
            button.Click += new EventHandler(button_Click);
            mainTable.Controls.Add(button, 2, 3);

            lowBatteryBeforeText = new NumericUpDown();
            lowBatteryBeforeText.Maximum = 100;
            lowBatteryBeforeText.Minimum = 0;
            lowBatteryBeforeText.DecimalPlaces = 0;
            lowBatteryBeforeText.Value = Program.Settings.ExecuteOnLowBatteryBefore;
            lowBatteryBeforeText.ValueChanged += new EventHandler(ValueChanged);
            lowBatteryBeforeText.KeyUp += new KeyEventHandler(ValueChanged);
            lowBatteryBeforeText.Width = 50;
            mainTable.Controls.Add(lowBatteryBeforeText, 3, 3);

            label = new Label();
            label.Text = "seconds before shutdown";
            label.AutoSize = true;
            mainTable.Controls.Add(label, 4, 3);

            labelExecuteOnLowBatteryRecover = new Label();
            labelExecuteOnLowBatteryRecover.Text = "If Low Battery situation recovers, execute:";
            labelExecuteOnLowBatteryRecover.AutoSize = true;
            mainTable.Controls.Add(labelExecuteOnLowBatteryRecover, 0, 4);
            textBoxExecuteOnLowBatteryRecover = new TextBox();
            textBoxExecuteOnLowBatteryRecover.Text = Program.Settings.ExecuteOnLowBatteryRecover;
            textBoxExecuteOnLowBatteryRecover.Width = 300;
            textBoxExecuteOnLowBatteryRecover.TextChanged += new EventHandler(ValueChanged);
            mainTable.Controls.Add(textBoxExecuteOnLowBatteryRecover, 1, 4);
            button = new Button();
            button.Text = "Browse...";
            button.Tag = textBoxExecuteOnLowBatteryRecover;
            button.Click += new EventHandler(button_Click);
            mainTable.Controls.Add(button, 2, 4); 
                        
            // Anchoring only to the left keeps each control at the left of its cell and centres it
            // vertically in the row.
            foreach (Control control in mainTable.Controls)
            {
                control.Anchor = AnchorStyles.Left;
            }

            FlowLayoutPanel bottomPanel = new FlowLayoutPanel();
            // Right-to-left flow puts the first-added Cancel at the right edge and Save to its
            // left.
            bottomPanel.FlowDirection = FlowDirection.RightToLeft;
            bottomPanel.Dock = DockStyle.Bottom;
            bottomPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            bottomPanel.AutoSize = true;
            bottomPanel.Padding = new Padding(5);
            Button cancelButton = new Button();
            cancelButton.Text = "&Cancel";
            cancelButton.Parent = bottomPanel;
            cancelButton.Click += new EventHandler(cancelButton_Click);

            saveButton = new Button();
            saveButton.Text = "&Save";
            saveButton.Click += new EventHandler(saveButton_Click);
            saveButton.Enabled = false;
            saveButton.Parent = bottomPanel;

            Controls.Add(bottomPanel);
            Controls.Add(mainTable);

            // Esc triggers Cancel and Enter triggers Save; Enter does nothing while Save is
            // disabled.
            CancelButton = cancelButton;
            AcceptButton = saveButton;
        }

        private void button_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // Two filter entries: program types, which are shown by default, and all files.
            dialog.Filter = "Programs (*.exe;*.pif;*.com;*.bat;*.cmd)|*.exe;*.pif;*.com;*.bat;*.cmd|All files (*.*)|*.*";
            dialog.Title = "Browse";
            // On OK, the full path goes into the TextBox taken from the clicked button's Tag.
            // Setting its Text raises TextChanged, which enables Save.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ((sender as Control).Tag as Control).Text = dialog.FileName;
            }

        }

        /// <summary>
        /// Serves both EventHandler and KeyEventHandler subscriptions, because KeyEventArgs derives
        /// from EventArgs.
        /// </summary>
        private void ValueChanged(object sender, EventArgs e)
        {
            saveButton.Enabled = true;
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            // The port box has no decimal places and a maximum of 65535, so the decimal fits an
            // int.
            Program.Settings.Port = (int)textPort.Value;
            Program.Settings.ExecuteOnACFail = textBoxExecuteOnACFail.Text;
            Program.Settings.ExecuteOnACFailRecover = textBoxExecuteOnACFailRecover.Text;
            Program.Settings.ExecuteOnLowBattery = textBoxExecuteOnLowBattery.Text;
            Program.Settings.ExecuteOnLowBatteryRecover = textBoxExecuteOnLowBatteryRecover.Text;
            // The seconds values are parsed from Text, the string the box shows, straight into the
            // settings fields. For example, "15" stores 15. If parsing fails, TryParse writes 0
            // into the field.
            Int32.TryParse(acFailBeforeText.Text, out Program.Settings.ExecuteOnACFailBefore);
            Int32.TryParse(lowBatteryBeforeText.Text, out Program.Settings.ExecuteOnLowBatteryBefore);
            // The settings are persisted before the service is told to reload.
            Program.Settings.Save();
            saveButton.Enabled = false;
            try
            {
                // The reload is a custom service command sent to the service named
                // Program.ServiceName. If the service is missing or not running, ExecuteCommand
                // throws. The error is only traced, the saved settings stay, and the form still
                // hides.
                using (ServiceController controller = new ServiceController(Program.ServiceName))
                    controller.ExecuteCommand((int)ShutdownAgentService.ServiceCommands.ReloadOptions);
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
            }
            // Hidden, not closed, so the same form and its controls can be shown again.
            this.Hide();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // Edited values stay in the controls and reappear when the form is shown again,
            // although Save is disabled.
            this.Hide();
            saveButton.Enabled = false;
        }

        private void formClosing(object sender, FormClosingEventArgs e)
        {
            // Only a close by the user is turned into a hide. Other reasons, such as Windows
            // shutting down or Application.Exit, let the form close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                this.Hide();
            }
        }
    }
}
