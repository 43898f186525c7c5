using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CanStandIns;
using Xunit;

namespace CANopentool.Tests
{
    /// <summary>
    /// The default main window, driven through its own controls on the stand-in module (node 1,
    /// 250 kbit/s) over the VCI3 stand-in.
    /// </summary>
    public class AppWinIx3Tests : IDisposable
    {
        private AppWinIx3 m_win;
        /// <summary>
        /// Texts of the message boxes AnswerDialogs has closed, in the order they appeared; tests
        /// compare the whole list, so any unexpected box fails them.
        /// </summary>
        private List<string> m_messages = new List<string>();
        /// <summary>
        /// A WinForms timer ticks on the UI thread whenever a message loop runs. That includes the
        /// loop of a modal box opened inside PerformClick, so such a box is answered and the click
        /// returns.
        /// </summary>
        private System.Windows.Forms.Timer m_dialogTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Null leaves file dialogs alone; a test sets it just before the button that opens one,
        /// and AnswerDialogs uses it once.
        /// </summary>
        private string m_fileToChoose;

        /// <summary>
        /// The module is started and the timer runs before the window is shown, so a box raised
        /// during start-up is answered and the window finds the unit on the bus.
        /// </summary>
        public AppWinIx3Tests()
        {
            IoModule.EnsureStarted();
            this.m_dialogTimer.Interval = 50;
            this.m_dialogTimer.Tick += this.AnswerDialogs;
            this.m_dialogTimer.Start();
            this.m_win = new AppWinIx3();
            this.m_win.Show();
            this.PumpUntil(() => this.Get<Label>("labelCanStatus").Text == "CAN init OK");
        }

        public void Dispose()
        {
            // Copied first because closing a form removes it from Application.OpenForms during the
            // loop.
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                form.Close();
            }
            this.m_dialogTimer.Dispose();
            this.m_win.Dispose();
            // Lets the close and dispose messages be processed before the next test builds its
            // window.
            Application.DoEvents();
        }

        [Fact]
        public void CanConnection_DriverBaudrateRestartAndTestCan()
        {
            Label status = this.Get<Label>("labelCanStatus");
            ComboBox baudrate = this.Get<ComboBox>("comboBox21");
            ComboBox driver = this.Get<ComboBox>("comboBox1");
            driver.Text = "SimCan";
            Assert.Equal("CAN init OK", status.Text);
            driver.Text = "VCI3";
            baudrate.Text = "500";
            Assert.Equal("CAN init OK", status.Text);
            // The unit runs at 250: a window at another rate gets no answer.
            Assert.Null(this.Handler.GetSdoValue(0x2010, 0, 1));
            baudrate.Text = "250";
            // Cleared so the assertion after the click proves that button69 set the status again.
            status.Text = "";
            this.Get<Button>("button69").PerformClick();
            Assert.Equal("CAN init OK", status.Text);

            // Two sniffers: one at 250 sees what the window sends before and after the switch, one
            // at 1000 sees what it sends while switched.
            using (BusSniffer bus = new BusSniffer())
            using (BusSniffer testCan = new BusSniffer(1000))
            {
                this.Get<CheckBox>("checkBox1").Checked = true;
                Assert.Equal("1000", baudrate.Text);
                // An expedited SDO download to node 1 (COB-ID 0x600 + 1) of object 0x3007 sub 0,
                // seen at 250, so it went out before the window moved to 1000.
                Assert.True(bus.Saw(0x601, 0x2B, 0x07, 0x30, 0x00, 0x36, 0x15));
                // The test-CAN program sends its readings at 1000.
                this.PumpUntil(() => testCan.Saw(0x300));
                this.Get<CheckBox>("checkBox1").Checked = false;
                Assert.Equal("250", baudrate.Text);
                Assert.True(testCan.Saw(0x555, 0xAD, 0xBC));
                // 0x701 with data 00 is node 1's CANopen boot-up frame: the unit has restarted at
                // 250.
                this.PumpUntil(() => bus.Saw(0x701, 0x00));
            }
            // Holds 1 here; the commit test reads 5 from the same object after committing node id
            // 5.
            Assert.Equal(1u, this.Sdo(0x2010, 0));
        }

        [Fact]
        public void BootupAuto_TakesTheNodeIdOfTheUnitThatBoots()
        {
            this.Get<MaskedTextBox>("maskedTextBox4").Text = "5";
            CheckBox bootupAuto = this.Get<CheckBox>("checkBoxBootupAuto");
            try
            {
                bootupAuto.Checked = true;
                // The field changes only when the unit boots; the value 1 comes from the unit, not
                // from the test.
                this.PumpUntil(() => this.Get<MaskedTextBox>("maskedTextBox4").Text == "1");
                Assert.Equal(1u, CommandRequestSource.IdInUi);
            }
            finally
            {
                // Unchecked even on failure so the feature is off in later tests.
                bootupAuto.Checked = false;
            }
        }

        /// <summary>
        /// Runs once with the application buttons (false) and once with the bootloader buttons
        /// (true).
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirmwareUpgrade_FromChosenBinWithProgressAndVersion(bool bootloader)
        {
            string path = WriteBin(bootloader, "2.3.4.5");
            try
            {
                // Set before the choose button so the dialog it opens is filled and confirmed by
                // AnswerDialogs.
                this.m_fileToChoose = path;
                this.Get<Button>(bootloader ? "button24" : "button23").PerformClick();
                Assert.Contains("2.3.4.5", this.Get<Label>(bootloader ? "labelBootVerFromFile" : "labelAppVerFromFile").Text);

                this.Get<Button>(bootloader ? "button18" : "button21").PerformClick();
                // Waits up to 60 s for either outcome, so a failure shows in the next assertion
                // with its message instead of as a timeout.
                this.PumpUntil(() => this.m_messages.Contains("Firmware upgrade done") || this.m_messages.Contains("Firmware upgrade failed"), 60000);
                Assert.Equal(new string[] { "Firmware upgrade done" }, this.m_messages);
                Assert.Equal(100, this.Get<ProgressBar>("progressBar1").Value);
                // The module keeps what was programmed per slot: 2 for the bootloader image, 1 for
                // the application.
                Assert.Equal(File.ReadAllBytes(path), IoModule.ProgramData(bootloader ? 2 : 1));
                Assert.True(this.Get<TabPage>("tabPage10").Enabled);
                Assert.True(CanOpenHandler.BootupAutoFeaturesOn);
            }
            finally
            {
                File.Delete(path);
                // The unit may be left in its bootloader, so it is reset and its boot-up frame
                // awaited.
                this.RestartUnit();
            }
        }

        [Fact]
        public void FirmwareUpgrade_NeedsAFileChosenWithItsButtonAndOfTheRightKind()
        {
            using (BusSniffer bus = new BusSniffer())
            {
                // With nothing chosen the click only shows the first "No file selected" box.
                this.Get<Button>("button21").PerformClick();
                TextBox appFile = this.Get<TextBox>("textBox8");
                string path = WriteBin(true, "1.0.0.1");
                try
                {
                    appFile.Text = path;
                    this.Get<Button>("button21").PerformClick();
                    // A path typed into the box does not count as chosen: the click clears it and
                    // shows a second box.
                    Assert.Equal("", appFile.Text);
                    Assert.Equal(new string[] { "No file selected", "No file selected" }, this.m_messages);
                    // The first SDO request of an upgrade is never sent.
                    Assert.False(bus.Saw(0x601, 0x2F, 0x51, 0x1F, 0x01, 0x00));

                    this.m_fileToChoose = path;
                    // A bootloader image is chosen with the application's own button, so the kind
                    // check is what rejects it.
                    this.Get<Button>("button23").PerformClick();
                    this.Get<Button>("button21").PerformClick();
                    // Waits for the third box, which may appear only once the message loop has
                    // run.
                    this.PumpUntil(() => this.m_messages.Count == 3);
                    Assert.Equal("The file is not an application binary", this.m_messages[2]);
                    // No SDO frame to node 1 starting with 0xC6 is sent either.
                    Assert.False(bus.Saw(0x601, 0xC6));
                }
                finally
                {
                    File.Delete(path);
                    this.RestartUnit();
                }
            }
        }

        [Fact]
        public void NodeId_OutOfRangeIsClampedWhenEntered()
        {
            MaskedTextBox nodeId = this.Get<MaskedTextBox>("maskedTextBox4");
            nodeId.Text = "200";
            PressEnter(nodeId);
            // Entry is kept in 1-127: 200 becomes 127 and 0 becomes 1, and the clamped value also
            // reaches CommandRequestSource.IdInUi.
            Assert.Equal("127", nodeId.Text);
            Assert.Equal(127u, CommandRequestSource.IdInUi);
            nodeId.Text = "0";
            PressEnter(nodeId);
            Assert.Equal("1", nodeId.Text);
        }

        [Fact]
        public void Diagnostics_ButtonAndPictureShowTheUnitsValues_AndTimeoutWithoutAnswer()
        {
            this.ShowPage("tabPageInfo");
            this.Get<Button>("buttonDiagnostics").PerformClick();
            string first = this.WaitForDiagResult();
            Assert.DoesNotContain("TIMEOUT", first);
            Assert.False(string.IsNullOrWhiteSpace(first));

            // PictureBox has no PerformClick, so the click is raised through OnClick; it must give
            // the same result as the button.
            Click(this.Get<PictureBox>("pictureBox1"));
            Assert.Equal(first, this.WaitForDiagResult());

            // With the handler closed no request gets an answer, and the result text starts with
            // TIMEOUT.
            this.Handler.Close();
            this.Get<Button>("buttonDiagnostics").PerformClick();
            Assert.StartsWith("TIMEOUT", this.WaitForDiagResult());
        }

        [Fact]
        public void IcmInfo_ReadEditedAndWrittenBack()
        {
            this.ShowPage("tabPageInfo");
            this.Get<Button>("buttonIcmInfo").PerformClick();
            Form view = this.WaitForForm("InfoRequestViewWin");
            TextBox info = GetField<TextBox>(view, "textBoxInfo");
            Label status = GetField<Label>(view, "labelStatus");
            this.PumpUntil(() => status.Text == "Done");
            // "SN" plus up to five digits from the clock, so each run writes a serial that is
            // likely to differ from the last one stored.
            string serial = "SN" + DateTime.Now.Ticks % 100000;
            // Four rows of the report table are set before writing; ReplaceReportValue leaves all
            // other rows as read.
            string report = ReplaceReportValue(info.Text, "DATA", "1");
            report = ReplaceReportValue(report, "PCB_ART", "C000141-23");
            report = ReplaceReportValue(report, "CAN", "1");
            info.Text = ReplaceReportValue(report, "UNIT_SERIAL", serial);

            GetField<Button>(view, "buttonWrite").PerformClick();
            this.PumpUntil(() => status.Text == "Done");
            // Cleared so the serial can only come from the read that follows.
            info.Text = "";
            GetField<Button>(view, "buttonRead").PerformClick();
            this.PumpUntil(() => status.Text == "Done");
            Assert.Contains(serial, info.Text);
            Assert.Empty(this.m_messages);
        }

        [Fact]
        public void NodeIdAndBaudrateCommit_UnitAndWindowFollow()
        {
            this.ShowPage("tabPageInfo");
            this.Get<Button>("buttonIcmInfo").PerformClick();
            Form view = this.WaitForForm("InfoRequestViewWin");
            try
            {
                // Moves the unit to node 5 at 500; the main window's node id and bit rate must
                // follow.
                this.Commit(view, "5", "500");
                Assert.Equal("5", this.Get<MaskedTextBox>("maskedTextBox4").Text);
                Assert.Equal("500", this.Get<ComboBox>("comboBox21").Text);
                Assert.Equal(5u, this.Sdo(0x2010, 0));
            }
            finally
            {
                // Commits back to node 1 at 250 even on failure, since every other test expects
                // the unit there.
                this.Commit(view, "1", "250");
            }
            Assert.Equal("1", this.Get<MaskedTextBox>("maskedTextBox4").Text);
        }

        [Fact]
        public void Calibration_VoltageCurrentAndModes()
        {
            // Puts the window at 1000, as in the first test, before calibrating.
            this.Get<CheckBox>("checkBox1").Checked = true;
            this.ShowPage("tabPageCalibration");
            foreach (string button in new string[] { "button3", "button7", "button4" })
            {
                this.Get<Button>(button).PerformClick();
                // Each calibration disables the page while it runs; up to 60 s is allowed for it
                // to be enabled again.
                this.PumpUntil(() => this.Get<TabPage>("tabPageCalibration").Enabled, 60000);
            }
            RichTextBox log = this.Get<RichTextBox>("richTextBox1");
            Assert.Equal(new string[]
            {
                "Calibration 0-10 V: OK", "Calibration 0-32 V: OK",
                "Current calibration input 1: OK", "Current calibration input 2: OK",
                "Current calibration input 3: OK", "Current calibration input 4: OK",
            }, log.Lines.Where(l => l != "").ToArray());

            this.Get<Button>("button8").PerformClick();
            Assert.Equal(7, this.Handler.GetAnalogMode(8));
            this.Get<Button>("button9").PerformClick();
            Assert.Equal(2, this.Handler.GetDigitalMode(4));
            for (int input = 1; input <= 8; input++)
            {
                // Sets every input's analog and digital mode back to 0 after buttons 8 and 9
                // changed them.
                this.Handler.SetAnalogMode(input, 0);
                this.Handler.SetDigitalMode(input, 0);
            }
            this.Get<CheckBox>("checkBox1").Checked = false;
        }

        [Fact]
        public void InputsTest_ConfigSentReadBackSentToAllAndValuesRead()
        {
            this.ShowPage("tabPageInputs");
            ComboBox port = this.Get<ComboBox>("comboBox6Inp");
            ComboBox mode = this.Get<ComboBox>("comboBox5Inp");
            ComboBox resist = this.Get<ComboBox>("comboBox7Inp");
            port.Text = "2";
            mode.Text = "Voltage 0-10V";
            resist.Text = "Pull Up";
            // Writes the configuration of port 2, clears the boxes and reads it back, so the
            // values shown come from the unit.
            this.Get<Button>("button4Inp").PerformClick();
            mode.Text = "OFF";
            resist.Text = "OFF";
            this.Get<Button>("button2Inp").PerformClick();
            Assert.Equal("Voltage 0-10V", mode.Text);
            Assert.Equal("Pull Up", resist.Text);

            mode.Text = "Encoder";
            // Encoder mode turns the send button into a group send for ports 13-14.
            Assert.Equal("Send to port 13-14", this.Get<Button>("button3Inp").Text);
            this.Get<Button>("button3Inp").PerformClick();
            // Sub 14 of 0x2000 now holds 6 while sub 2 still holds the 2 written before.
            Assert.Equal(6u, this.Sdo(0x2000, 14));
            Assert.Equal(2u, this.Sdo(0x2000, 2));

            this.Get<Button>("button5Inp").PerformClick();
            Assert.Equal(this.Sdo(0x6401, 2).ToString(), this.Get<TextBox>("textBox24Inp").Text);
            this.Get<Button>("button6Inp").PerformClick();
            Assert.StartsWith("0x", this.Get<TextBox>("textBox34Inp").Text);
            Assert.Empty(this.m_messages);
            // Writes 0 with size 1 to subs 1-14 of both objects so later tests find the defaults.
            this.WriteAll(0x2000, 14, 1, 0);
            this.WriteAll(0x2001, 14, 1, 0);
        }

        [Fact]
        public void OutputsControl_ConfigValuesDigitalAndNmt()
        {
            this.ShowPage("tabPageOutputs");
            ComboBox port = this.Get<ComboBox>("comboBox3Outp");
            ComboBox mode = this.Get<ComboBox>("comboBox4Outp");
            TextBox pwm = this.Get<TextBox>("textBox11Outp");
            port.Text = "3";
            mode.Text = "PWM";
            pwm.Text = "250";
            this.Get<TextBox>("textBox20Outp").Text = "7";
            this.Get<Button>("button26Outp").PerformClick();
            mode.Text = "OFF";
            pwm.Text = "0";
            this.Get<Button>("button43Outp").PerformClick();
            // As in the inputs test, the values shown after the read come from the unit, not from
            // the boxes.
            Assert.Equal("PWM", mode.Text);
            Assert.Equal("250", pwm.Text);
            Assert.Equal("7", this.Get<TextBox>("textBox20Outp").Text);

            mode.Text = "PWMi";
            // PWMi mode turns the send button into a group send for ports 5-7.
            Assert.Equal("Send to port 5-7", this.Get<Button>("button42Outp").Text);
            this.Get<Button>("button42Outp").PerformClick();
            Assert.Equal(2u, this.Sdo(0x2002, 5));
            Assert.Equal(1u, this.Sdo(0x2002, 3));

            this.Get<HScrollBar>("hScrollBar1Outp").Value = 400;
            // The scroll bar mirrors its value into the text box.
            Assert.Equal("400", this.Get<TextBox>("textBox17Outp").Text);
            this.Get<Button>("button28Outp").PerformClick();
            Assert.Equal(400u, this.Sdo(0x6411, 3));
            this.Get<Button>("button64Outp").PerformClick();
            // button64 writes the value to sub 8 as well; button44 then sets sub 3 back to 0.
            Assert.Equal(400u, this.Sdo(0x6411, 8));
            this.Get<Button>("button44Outp").PerformClick();
            Assert.Equal(0u, this.Sdo(0x6411, 3));

            this.Get<Button>("button31Outp").PerformClick();
            Assert.Equal(0x04u, this.Sdo(0x6200, 1));
            this.Get<Button>("button32Outp").PerformClick();
            Assert.Equal(0u, this.Sdo(0x6200, 1));

            using (BusSniffer bus = new BusSniffer())
            {
                this.Get<Button>("button29Outp").PerformClick();
                this.Get<Button>("button30Outp").PerformClick();
                this.Get<Button>("button54Outp").PerformClick();
                // Each string is a CANopen NMT frame's data in hex: a command byte, then a node id
                // byte. Example: data 01 01 with length 2 gives "01 01".
                Assert.Equal(new string[] { "01 01", "80 01", "81 20", "01 20" }, bus.Frames(0x000));
            }
            Assert.Empty(this.m_messages);
            // Writes back the default values of every object this test may have changed, with the
            // size each one has.
            this.WriteAll(0x2002, 8, 1, 0);
            this.WriteAll(0x2003, 8, 2, 200);
            this.WriteAll(0x2004, 8, 2, 100);
            this.WriteAll(0x2006, 8, 2, 100);
            this.WriteAll(0x2007, 8, 1, 10);
            this.WriteAll(0x6411, 8, 2, 0);
        }

        [Fact]
        public void NmtView_CommandsReachTheNodeAndTheGridFollowsTheBus()
        {
            Click(this.Get<PictureBox>("pictureBox2"));
            Form view = this.WaitForForm("CANopenNmtView");
            DataGridView grid = GetField<DataGridView>(view, "dataGridView3");
            // Row 0, column 1 of the grid holds the state text; it is read again on each poll.
            UiQuery<string> state = () => (string)grid.Rows[0].Cells[1].Value;
            // The unit reports its state by heartbeat, every 100 ms.
            Assert.True(this.Handler.SetSdoValue(0x1017, 0, 1, 100));

            GetField<Button>(view, "NMTOPButton").PerformClick();
            this.PumpUntil(() => state() == "Operational");
            GetField<Button>(view, "NMTStoppedButton").PerformClick();
            this.PumpUntil(() => state() == "Stopped");
            GetField<Button>(view, "NMTPreopButton").PerformClick();
            this.PumpUntil(() => state() == "Pre-operational");
            GetField<Button>(view, "NMTResetButton").PerformClick();
            // Column 2 shows "1" after the reset and "2" after the communication reset.
            this.PumpUntil(() => (string)grid.Rows[0].Cells[2].Value == "1");
            GetField<Button>(view, "NMTResetCommButton").PerformClick();
            this.PumpUntil(() => (string)grid.Rows[0].Cells[2].Value == "2");
            // The grid holds 127 rows besides the new-row line.
            Assert.Equal(127, grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            // Heartbeat time 0 stops the heartbeats again.
            Assert.True(this.Handler.SetSdoValue(0x1017, 0, 1, 0));
        }

        #region Helpers

        private CanOpenHandler Handler
        {
            get { return CommandRequestSource.CANopenHandler; }
        }

        private void ShowPage(string name)
        {
            this.Get<TabControl>("tabControl1").SelectedTab = this.Get<TabPage>(name);
        }

        private T Get<T>(string name)
        {
            return GetField<T>(this.m_win, name);
        }

        /// <summary>
        /// Reads a private instance field, such as a designer control. A wrong name makes GetField
        /// return null and the call throw a NullReferenceException.
        /// </summary>
        private static T GetField<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private static void Click(Control control)
        {
            // Runs the control's Click handlers through the protected OnClick, for controls
            // without PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        private static void PressEnter(Control control)
        {
            // Raises only KeyDown with Enter; no KeyPress or KeyUp follows.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new KeyEventArgs(Keys.Enter) });
        }

        /// <summary>
        /// The condition is checked first, so one already true returns at once. Otherwise the loop
        /// pumps messages about every 10 ms and, once timeoutMs passes, fails with the open forms
        /// and recorded messages.
        /// </summary>
        private void PumpUntil(Condition done, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out; open: " + string.Join(",", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text)) + " messages: " + string.Join("|", this.m_messages));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Message boxes are recorded and closed; a file dialog is given the file to choose.
        /// </summary>
        private void AnswerDialogs(object sender, EventArgs e)
        {
            // Copied because closing a form changes Application.OpenForms. A form with a private
            // msgbox_text field counts as a message box; closing it ends its modal loop.
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                if (text != null)
                {
                    this.m_messages.Add((string)text.GetValue(form));
                    form.Close();
                }
                else if (form.GetType().FullName.EndsWith("CommonDialog+DialogForm") && this.m_fileToChoose != null)
                {
                    // The dialog's editable combo box takes the path, and Open confirms it.
                    // m_fileToChoose is cleared first, so a later tick leaves the dialog alone.
                    ComboBox fileName = form.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    fileName.Text = this.m_fileToChoose;
                    this.m_fileToChoose = null;
                    form.Controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }
            }
        }

        private Form WaitForForm(string typeName)
        {
            Form found = null;
            // The lambda stores the match in found, so the form the condition saw is the one
            // returned.
            this.PumpUntil(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName)) != null);
            return found;
        }

        private string WaitForDiagResult()
        {
            Form diag = this.WaitForForm("DiagResultShowForm");
            string text = GetField<TextBox>(diag, "textBox1").Text;
            // Closed and disposed so the next WaitForDiagResult cannot find this same form again.
            diag.Close();
            diag.Dispose();
            return text;
        }

        private void Commit(Form view, string nodeId, string baudrate)
        {
            GetField<TextBox>(view, "textBoxNodeId").Text = nodeId;
            GetField<ComboBox>(view, "comboBoxBaudrate").Text = baudrate;
            GetField<Button>(view, "buttonCommit").PerformClick();
            Label status = GetField<Label>(view, "labelStatus");
            // Waits up to 30 s for success or either failure text, then asserts success so a
            // failure reports its status.
            this.PumpUntil(() => status.Text.StartsWith("Changes NodeId in App") || status.Text.StartsWith("Can not") || status.Text.Contains("failed"), 30000);
            Assert.StartsWith("Changes NodeId in App", status.Text);
        }

        private uint Sdo(uint index, uint subIndex)
        {
            // Asks the node whose id is shown in the window. On no answer the test fails with, for
            // example, "no answer for 0x2010:0".
            uint? value = this.Handler.GetSdoValue(index, subIndex, CommandRequestSource.IdInUi);
            Assert.True(value.HasValue, string.Format("no answer for 0x{0:X4}:{1}", index, subIndex));
            return value.Value;
        }

        /// <summary>
        /// Puts a test's changes to the unit's objects back to the unit's defaults.
        /// </summary>
        private void WriteAll(uint index, uint lastSubIndex, uint size, uint value)
        {
            // Writes subs 1 to lastSubIndex, never sub 0; each write must return RESULT_OK.
            for (uint subIndex = 1; subIndex <= lastSubIndex; subIndex++)
            {
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.Handler.WriteData(index, subIndex, 1, size, value));
            }
        }

        /// <summary>
        /// An NMT reset brings the unit back from its bootloader into its application.
        /// </summary>
        private void RestartUnit()
        {
            // The sniffer attaches before the reset, because a port gets only the frames delivered
            // while it is on the bus.
            using (BusSniffer bus = new BusSniffer())
            {
                this.Handler.PerformMasterCommand(1, CANopenMasterCmd.ResetNode);
                this.PumpUntil(() => bus.Saw(0x701, 0x00));
            }
        }

        private static string ReplaceReportValue(string report, string name, string value)
        {
            // Rows of the report are cells split by ║. A row with exactly two cells whose first is
            // the name is rebuilt: "║ CAN ║ 0 ║" becomes "║ CAN ║ 1 ║". Every matching row is
            // replaced, and the rows are joined with CRLF.
            string[] lines = report.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] cells = lines[i].Trim().Trim('║').Split('║');
                if (cells.Length == 2 && cells[0].Trim() == name)
                {
                    lines[i] = "║ " + name + " ║ " + value + " ║";
                }
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// An image as the window's version reader finds it: the unit's name and a dotted version.
        /// </summary>
        private static string WriteBin(bool bootloader, string version)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            List<byte> image = new List<byte>(new byte[64]);
            image.AddRange(Encoding.ASCII.GetBytes((bootloader ? "CrossFire IX bootloader" : "CrossFire IX") + "\0" + version + "\0"));
            for (int i = 0; i < 3000; i++)
            {
                image.Add((byte)(i * 7));
            }
            File.WriteAllBytes(path, image.ToArray());
            return path;
        }

        /// <summary>
        /// Watches the bus from a port of its own, at 250 kbit/s or the rate given.
        /// </summary>
        private class BusSniffer : IDisposable
        {
            /// <summary>
            /// Attach also starts the module. A new port runs at 250 until the constructor sets the
            /// rate.
            /// </summary>
            private VirtualPort m_port = VirtualCanBus.Attach();
            private List<VirtualFrame> m_frames = new List<VirtualFrame>();

            public BusSniffer(int bitRate = 250)
            {
                this.m_port.BitRate = bitRate;
            }

            public bool Saw(uint id, params byte[] data)
            {
                this.Drain();
                // Compares only as many leading data bytes as given, so with none any frame with
                // the id matches; frames seen earlier stay in the list.
                return this.m_frames.Any(f => f.Id == id && data.Select((b, i) => f.Data[i] == b).All(x => x));
            }

            public string[] Frames(uint id)
            {
                this.Drain();
                // Only the first Length bytes of each frame, as hex pairs separated by spaces.
                return this.m_frames.Where(f => f.Id == id).Select(f => BitConverter.ToString(f.Data, 0, f.Length).Replace('-', ' ')).ToArray();
            }

            private void Drain()
            {
                VirtualFrame frame;
                // A timeout of 0 takes what is queued without waiting.
                while (this.m_port.Receive(out frame, 0))
                {
                    this.m_frames.Add(frame);
                }
            }

            public void Dispose()
            {
                // Leaves the bus, so frames are no longer queued for this port.
                this.m_port.Dispose();
            }
        }

        #endregion Helpers
    }
}
