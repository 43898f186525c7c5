/*
 * Every request goes through StartRequest, which checks the handler taken from
 * CommandRequestSource and passes the command with its data to RequestInfo along with two
 * callbacks. The handler calls those callbacks off the UI thread, so they only marshal to
 * ShowResult, ShowProgress or ShowCommitStatus with BeginInvoke. A commit runs in stages: the
 * handler reports each status through the commit data's view callback, and ShowCommitStatus
 * forwards some statuses to the main window and restarts the same request to reconnect. The
 * handler and the node id are read from CommandRequestSource when each request starts, not kept.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CANopentool
{
    /// <summary>
    /// Runs one info request of the handler (CanOpenHandler.RequestInfo) for the node shown in the
    /// main window and shows its result and progress. The ICM values read can be edited in the
    /// report text and written back, and the node id and baud rate can be committed to the unit.
    /// The handler and the node id come from CommandRequestSource.
    /// </summary>
    internal class InfoRequestViewWin : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TextBox textBoxInfo;
        private ProgressBar progressBar1;
        private Label labelStatus;
        private Button buttonRead;
        private Button buttonWrite;
        private GroupBox groupBoxCommit;
        private Label labelNodeId;
        private TextBox textBoxNodeId;
        private Label labelBaudrate;
        private ComboBox comboBoxBaudrate;
        private CheckBox checkBoxNodeIdFromPins;
        private Label labelPinMask;
        private TextBox textBoxPinMask;
        private Button buttonCommit;

        /// <summary>
        /// The baud rates in the unit's index order: index 0 is 1000 and index 8 is 10.
        /// </summary>
        private static string[] BaudrateTexts = { "1000", "800", "500", "250", "125", "100", "50", "20", "10" };

        /// <summary>
        /// InitializeComponent never assigns components, so here only base.Dispose releases
        /// anything.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// comboBoxBaudrate is filled straight from BaudrateTexts, so its SelectedIndex is the
        /// unit's baud rate index that a commit sends as BaudrateIndex.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBoxInfo = new TextBox();
            this.progressBar1 = new ProgressBar();
            this.labelStatus = new Label();
            this.buttonRead = new Button();
            this.buttonWrite = new Button();
            this.groupBoxCommit = new GroupBox();
            this.labelNodeId = new Label();
            this.textBoxNodeId = new TextBox();
            this.labelBaudrate = new Label();
            this.comboBoxBaudrate = new ComboBox();
            this.checkBoxNodeIdFromPins = new CheckBox();
            this.labelPinMask = new Label();
            this.textBoxPinMask = new TextBox();
            this.buttonCommit = new Button();
            this.groupBoxCommit.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBoxInfo
            // 
            this.textBoxInfo.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.textBoxInfo.Font = new Font("Courier New", 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBoxInfo.Location = new Point(12, 12);
            this.textBoxInfo.Multiline = true;
            this.textBoxInfo.Name = "textBoxInfo";
            this.textBoxInfo.ScrollBars = ScrollBars.Both;
            this.textBoxInfo.Size = new Size(560, 330);
            this.textBoxInfo.TabIndex = 0;
            this.textBoxInfo.WordWrap = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.progressBar1.Location = new Point(12, 350);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(560, 18);
            this.progressBar1.TabIndex = 1;
            // 
            // labelStatus
            // 
            this.labelStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.labelStatus.AutoEllipsis = true;
            this.labelStatus.Location = new Point(12, 374);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(560, 20);
            this.labelStatus.TabIndex = 2;
            // 
            // buttonRead
            // 
            this.buttonRead.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.buttonRead.Location = new Point(12, 400);
            this.buttonRead.Name = "buttonRead";
            this.buttonRead.Size = new Size(120, 28);
            this.buttonRead.TabIndex = 3;
            this.buttonRead.Text = "Read ICM";
            this.buttonRead.Click += new EventHandler(this.buttonRead_Click);
            // 
            // buttonWrite
            // 
            this.buttonWrite.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.buttonWrite.Location = new Point(140, 400);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new Size(120, 28);
            this.buttonWrite.TabIndex = 4;
            this.buttonWrite.Text = "Write ICM";
            this.buttonWrite.Click += new EventHandler(this.buttonWrite_Click);
            // 
            // labelNodeId
            // 
            this.labelNodeId.Location = new Point(10, 24);
            this.labelNodeId.Name = "labelNodeId";
            this.labelNodeId.Size = new Size(60, 20);
            this.labelNodeId.Text = "Node id";
            // 
            // textBoxNodeId
            // 
            this.textBoxNodeId.Location = new Point(75, 21);
            this.textBoxNodeId.Name = "textBoxNodeId";
            this.textBoxNodeId.Size = new Size(50, 20);
            this.textBoxNodeId.TabIndex = 0;
            // 
            // labelBaudrate
            // 
            this.labelBaudrate.Location = new Point(140, 24);
            this.labelBaudrate.Name = "labelBaudrate";
            this.labelBaudrate.Size = new Size(65, 20);
            this.labelBaudrate.Text = "Baud rate";
            // 
            // comboBoxBaudrate
            // 
            this.comboBoxBaudrate.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxBaudrate.Items.AddRange(BaudrateTexts);
            this.comboBoxBaudrate.Location = new Point(210, 21);
            this.comboBoxBaudrate.Name = "comboBoxBaudrate";
            this.comboBoxBaudrate.Size = new Size(70, 21);
            this.comboBoxBaudrate.TabIndex = 1;
            // 
            // checkBoxNodeIdFromPins
            // 
            this.checkBoxNodeIdFromPins.Location = new Point(10, 52);
            this.checkBoxNodeIdFromPins.Name = "checkBoxNodeIdFromPins";
            this.checkBoxNodeIdFromPins.Size = new Size(170, 20);
            this.checkBoxNodeIdFromPins.TabIndex = 2;
            this.checkBoxNodeIdFromPins.Text = "Node id from input pins";
            // 
            // labelPinMask
            // 
            this.labelPinMask.Location = new Point(190, 54);
            this.labelPinMask.Name = "labelPinMask";
            this.labelPinMask.Size = new Size(60, 20);
            this.labelPinMask.Text = "Pin mask";
            // 
            // textBoxPinMask
            // 
            this.textBoxPinMask.Location = new Point(255, 51);
            this.textBoxPinMask.Name = "textBoxPinMask";
            this.textBoxPinMask.Size = new Size(50, 20);
            this.textBoxPinMask.TabIndex = 3;
            this.textBoxPinMask.Text = "0";
            // 
            // buttonCommit
            // 
            this.buttonCommit.Location = new Point(320, 19);
            this.buttonCommit.Name = "buttonCommit";
            this.buttonCommit.Size = new Size(120, 52);
            this.buttonCommit.TabIndex = 4;
            this.buttonCommit.Text = "Commit node id and baud rate";
            this.buttonCommit.Click += new EventHandler(this.buttonCommit_Click);
            // 
            // groupBoxCommit
            // 
            this.groupBoxCommit.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.groupBoxCommit.Controls.Add(this.labelNodeId);
            this.groupBoxCommit.Controls.Add(this.textBoxNodeId);
            this.groupBoxCommit.Controls.Add(this.labelBaudrate);
            this.groupBoxCommit.Controls.Add(this.comboBoxBaudrate);
            this.groupBoxCommit.Controls.Add(this.checkBoxNodeIdFromPins);
            this.groupBoxCommit.Controls.Add(this.labelPinMask);
            this.groupBoxCommit.Controls.Add(this.textBoxPinMask);
            this.groupBoxCommit.Controls.Add(this.buttonCommit);
            this.groupBoxCommit.Location = new Point(12, 436);
            this.groupBoxCommit.Name = "groupBoxCommit";
            this.groupBoxCommit.Size = new Size(450, 82);
            this.groupBoxCommit.TabIndex = 5;
            this.groupBoxCommit.TabStop = false;
            this.groupBoxCommit.Text = "Node id and baud rate of the unit";
            // 
            // InfoRequestViewWin
            // 
            this.ClientSize = new Size(584, 530);
            this.Controls.Add(this.textBoxInfo);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.buttonRead);
            this.Controls.Add(this.buttonWrite);
            this.Controls.Add(this.groupBoxCommit);
            this.Name = "InfoRequestViewWin";
            this.Text = "IX info";
            this.groupBoxCommit.ResumeLayout(false);
            this.groupBoxCommit.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public InfoRequestViewWin()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Opens a new non-modal view and starts the given command at once. A commit needs its
        /// settings first, so IxNodeIdBaudrateCommit only opens the view with the node id of the
        /// main window filled in.
        /// </summary>
        public static void ShowIt(RequestForInfoCommand command)
        {
            InfoRequestViewWin frm = new InfoRequestViewWin();
            // Show comes before the request so the window has a handle, which BeginInvoke in the
            // callbacks needs, and OnLoad has filled the commit fields. Any other command,
            // IxNodeIdBaudrateCommit included, only opens the view.
            frm.Show();
            switch (command)
            {
                case RequestForInfoCommand.IcmDataRead:
                    frm.ReadIcm();
                    break;
                case RequestForInfoCommand.IcmDataWrite:
                    frm.WriteIcm();
                    break;
            }
        }

        private static CanOpenHandler Handler
        {
            get { return CommandRequestSource.CANopenHandler; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Read once at load: a later change of the main window's node id is not copied into
            // this box.
            this.textBoxNodeId.Text = CommandRequestSource.IdInUi.ToString();
            // 250 is the rate the tool starts with.
            this.comboBoxBaudrate.SelectedIndex = Array.IndexOf(BaudrateTexts, "250");
        }

        private void ReadIcm()
        {
            this.StartRequest(RequestForInfoCommand.IcmDataRead, null, "Reading ICM values...");
        }

        /// <summary>
        /// The report text in the box, as edited, is parsed back into ICM values and written.
        /// </summary>
        private void WriteIcm()
        {
            IxIcmValues values = IxIcmValues.CreateFromReportString(this.textBoxInfo.Text);
            // Text that does not parse back into valid values starts no request.
            if (!values.IsValid)
            {
                MessageBox.Show(this, "No valid ICM values to write", this.Text);
                return;
            }
            this.StartRequest(RequestForInfoCommand.IcmDataWrite, values, "Writing ICM values...");
        }

        private void StartRequest(RequestForInfoCommand command, object commandData, string statusText)
        {
            CanOpenHandler handler = Handler;
            // The handler is null before the main window's AppLoad and after its AppClosing; a
            // handler that is not initialized is also refused here.
            if (handler == null || !handler.IsInitialized())
            {
                this.labelStatus.Text = "CAN not initialized!";
                return;
            }
            this.progressBar1.Value = 0;
            this.labelStatus.Text = statusText;
            handler.RequestInfo(command, commandData, this.OnRequestResult, this.OnRequestProgress);
        }

        /// <summary>
        /// Results arrive on the handler's task; they are shown on the UI thread.
        /// </summary>
        private void OnRequestResult(object result)
        {
            // BeginInvoke, not Invoke, so the handler's task does not wait for the UI thread.
            this.BeginInvoke(new Action<object>(this.ShowResult), result);
        }

        private void OnRequestProgress(int percent)
        {
            this.BeginInvoke(new Action<int>(this.ShowProgress), percent);
        }

        private void ShowResult(object result)
        {
            IxIcmValues values = result as IxIcmValues;
            // Any result that is not IxIcmValues, such as an error text, is shown as text and
            // marked Failed; null shows an empty box.
            if (values == null)
            {
                this.textBoxInfo.Text = result == null ? string.Empty : result.ToString();
                this.labelStatus.Text = "Failed";
                return;
            }
            this.textBoxInfo.Text = values.AsReportDump;
            this.progressBar1.Value = this.progressBar1.Maximum;
            this.labelStatus.Text = "Done";
        }

        private void ShowProgress(int percent)
        {
            // Clamped because ProgressBar.Value throws outside Minimum..Maximum: with the default
            // 0..100, a report of 130 shows 100 and -5 shows 0.
            this.progressBar1.Value = Math.Max(this.progressBar1.Minimum, Math.Min(this.progressBar1.Maximum, percent));
        }

        /// <summary>
        /// Writes the node id (or pin use with its mask) and the baud rate to the unit, which then
        /// reboots. The main window follows the new rate through the commit data's main callback,
        /// and the view then reconnects to find the node.
        /// </summary>
        private void CommitNodeIdAndBaudrate()
        {
            uint? nodeId = ParseNumber(this.textBoxNodeId.Text);
            uint? pinMask = ParseNumber(this.textBoxPinMask.Text);
            bool fromPins = this.checkBoxNodeIdFromPins.Checked;
            // With node id from pins the box is not checked, and an empty or bad box sends NodeId
            // 0. The pin mask must parse either way; its box starts at "0".
            if (!fromPins && (nodeId == null || nodeId < 1 || nodeId > 127))
            {
                MessageBox.Show(this, "Node id must be 1-127", this.Text);
                return;
            }
            if (pinMask == null)
            {
                MessageBox.Show(this, "Bad pin mask", this.Text);
                return;
            }

            // DeviceIdCANopen is the id the unit answers to now, taken from the main window;
            // NodeId is the new one. For the default selection, index 3 gives BaudrateIndex 3 and
            // Baudrate 250.
            IxNodeIdBaudrateCommitData commitData = new IxNodeIdBaudrateCommitData
            {
                DeviceIdCANopen = CommandRequestSource.IdInUi,
                BaudrateIndex = this.comboBoxBaudrate.SelectedIndex,
                Baudrate = int.Parse(this.comboBoxBaudrate.Text),
                NodeId = (int)(nodeId ?? 0),
                NodeIdPinMask = (int)pinMask.Value,
                UsingInputPinsForNodeId = fromPins,
                ViewCallback = this.OnCommitCallback,
                MainCallback = CommandRequestSource.AppResultCallback,
            };
            this.StartRequest(RequestForInfoCommand.IxNodeIdBaudrateCommit, commitData, commitData.SummaryStr);
        }

        private void OnCommitCallback(object commitData)
        {
            this.BeginInvoke(new Action<IxNodeIdBaudrateCommitData>(this.ShowCommitStatus), commitData);
        }

        private void ShowCommitStatus(IxNodeIdBaudrateCommitData commitData)
        {
            this.labelStatus.Text = commitData.StatusText;
            this.textBoxInfo.AppendText(commitData.StatusText + "\r\n");
            switch (commitData.Status)
            {
                // The main window switches its bus to commitData.Baudrate before the reconnect
                // request below starts.
                case IxNodeIdBaudrateCommitStatus.OkWrittenChangeToUnit:
                    // The unit has rebooted with the new settings: the main window moves to the
                    // new rate, then the handler resets the bus and finds the node again.
                    commitData.MainCallback?.Invoke(commitData);
                    // The same commit data object is sent again with the new status, so the
                    // handler runs its reconnect step and keeps both callbacks.
                    commitData.Status = IxNodeIdBaudrateCommitStatus.ReConnectCommunicationInitiative;
                    this.StartRequest(RequestForInfoCommand.IxNodeIdBaudrateCommit, commitData, commitData.StatusText);
                    break;
                case IxNodeIdBaudrateCommitStatus.ChangeNodeIdInApp:
                    // NodeId now holds the id the unit booted with.
                    commitData.MainCallback?.Invoke(commitData);
                    this.progressBar1.Value = this.progressBar1.Maximum;
                    break;
            }
        }

        /// <summary>
        /// Decimal, or hexadecimal after "0x". Anything else gives null.
        /// </summary>
        private static uint? ParseNumber(string text)
        {
            string s = text == null ? string.Empty : text.Trim();
            uint value;
            // "0x7F" and "127" both give 127. "0x" alone, "-1" and "12a" give null.
            if (s.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
            {
                if (uint.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out value))
                {
                    return value;
                }
                return null;
            }
            if (uint.TryParse(s, out value))
            {
                return value;
            }
            return null;
        }

        private void buttonRead_Click(object sender, EventArgs e)
        {
            this.ReadIcm();
        }

        private void buttonWrite_Click(object sender, EventArgs e)
        {
            this.WriteIcm();
        }

        private void buttonCommit_Click(object sender, EventArgs e)
        {
            this.CommitNodeIdAndBaudrate();
        }
    }
}
