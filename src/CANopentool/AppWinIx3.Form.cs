using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CANopentool
{
    public partial class AppWinIx3 : Form, IMessageFilter
    {
        #region Fields

        private CanOpenHandler canOpenHandler = new CanOpenHandler();
        private long filesize;
        /// <summary>
        /// The on/off state this window last wrote to the digital outputs 1-8 (0x6200 sub 1) and
        /// 9-16 (sub 2).
        /// </summary>
        private int digitalValue;
        private int digitalValue2;
        private string m_latestAppSwUpdateFilePath = String.Empty;
        private string m_latestBootSwUpdateFilePath = String.Empty;
        private SwUpgrade? m_selectedSwUpgrade;
        private bool m_isBootSwUpdate;
        private bool m_isAppSwUpdate;
        private DiagRequestReadyAction m_diagRequestReadyAction;
        private DiagRequestReadyAction m_diagRequestReadyActionUi;
        private DiagRequestAliveAction m_diagRequestAliveAction;
        private DiagRequestAliveAction m_diagRequestAliveActionUi;
        private System.Windows.Forms.Timer m_diagRequsetTimeoutTimer;
        private EventHandler m_diagRequsetTimeoutTimerHandler;
        private int m_preTestCanBaudrate = 1000;
        private bool m_testCanVisitStarted;
        private CalibrationPage m_calibrationPage;
        /// <summary>
        /// Off until AppLoad has chosen the driver and the baud rate, so that filling the combo
        /// boxes does not start CAN once per box.
        /// </summary>
        private bool m_canSettingsLoaded;
        private List<BauderateItem> m_baudrateItems;
        private CANopenNmtView m_nmtView;

        #endregion Fields

        #region Load and closing

        private void AppLoad()
        {
            CommandRequestSource.CANopenHandler = this.canOpenHandler;
            CommandRequestSource.AppResultCallback = this.OnAppResult;
            CommandRequestSource.IdInUi = this.DeviceIdCANopen;
            this.canOpenHandler.m_updateProgress += this.OnUpdateProgress;

            // The driver combo lists the drivers in CanDriverSelected order.
            this.comboBox1.SelectedIndex = (int)EnvironmentSettings.CanDriverSelected;
            this.CanBaudrate = CommandLineOperations.BAUDRATE_250_K;
            this.comboBox6Inp.SelectedIndex = 0;
            this.comboBox5Inp.SelectedIndex = 0;
            this.comboBox7Inp.SelectedIndex = 0;
            this.comboBox3Outp.SelectedIndex = 0;
            this.comboBox4Outp.SelectedIndex = 0;
            this.m_canSettingsLoaded = true;
            this.ReInitCAN();
            this.IX_InfoPage_Init();
        }

        private void AppClosing()
        {
            this.KillDiagRequsetTimeoutTimer();
            this.IX_InfoPage_OnCloseCleanup();
            this.canOpenHandler.m_updateProgress -= this.OnUpdateProgress;
            this.canOpenHandler.Close();
            CommandRequestSource.CANopenHandler = null;
            CommandRequestSource.AppResultCallback = null;
        }

        /// <summary>
        /// Results the handler and the views hand to the window: the node id of a unit that booted
        /// while bootup-auto is on, and the steps of a node id and baud rate commit.
        /// </summary>
        private void OnAppResult(object result)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<object>(this.OnAppResult), result);
                return;
            }

            Tuple<uint> bootupNodeIdInfo = result as Tuple<uint>;
            if (bootupNodeIdInfo != null)
            {
                if (TraceDeviceBootup) Console.WriteLine("Device boot-up, node id {0}", bootupNodeIdInfo.Item1);
                this.DeviceIdCANopen = bootupNodeIdInfo.Item1;
                return;
            }

            IxNodeIdBaudrateCommitData commitData = result as IxNodeIdBaudrateCommitData;
            if (commitData == null)
            {
                return;
            }
            switch (commitData.Status)
            {
                case IxNodeIdBaudrateCommitStatus.OkWrittenChangeToUnit:
                    // The unit has rebooted at the new rate; the bus follows it.
                    this.CanBaudrate = commitData.Baudrate;
                    break;
                case IxNodeIdBaudrateCommitStatus.ChangeNodeIdInApp:
                    this.DeviceIdCANopen = (uint)commitData.NodeId;
                    break;
            }
        }

        private void SelectedIndexChangedForTabControl()
        {
            TabPage page = this.tabControl1.SelectedTab;
            if (page == this.tabPageInfo)
            {
                this.IX_InfoPage_Init();
            }
            else if (page == this.tabPageInputs)
            {
                this.Inputs_SX_TestPage_Init();
            }
            else if (page == this.tabPageOutputs)
            {
                this.Outputs_SX_ControlPage_Init();
            }
        }

        private void CANopenPictureBoxClick()
        {
            CommandRequestSource.IdInUi = this.DeviceIdCANopen;
            if (this.m_nmtView == null || this.m_nmtView.IsDisposed)
            {
                this.m_nmtView = new CANopenNmtView();
            }
            this.m_nmtView.Show(this);
            this.m_nmtView.BringToFront();
        }

        #endregion Load and closing

        #region CAN connection

        private CanDriverInterface CreateCanDriver()
        {
            switch (this.comboBox1.Text)
            {
                case "VCI3":
                    return new VCIDriver();
                case "VCI4":
                    return new VCI4Driver();
                case "SimCan":
                    return new SimCanDriver();
            }
            return null;
        }

        /// <summary>
        /// Closes the handler and opens it again on the chosen driver at the chosen rate, net 1.
        /// </summary>
        private void ReInitCAN()
        {
            if (!this.m_canSettingsLoaded)
            {
                return;
            }
            bool res = false;
            try
            {
                this.canOpenHandler.Close();
                CanDriverInterface driver = this.CreateCanDriver();
                res = driver != null && this.canOpenHandler.Init(driver, this.CanBaudrate, 1);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("ReInitCAN() exception=>\r\n{0}", ex);
            }
            this.labelCanStatus.Text = res ? "CAN init OK" : "CAN init failed";
        }

        private void RestartCanClick()
        {
            if (UseReInitForRestartClick)
            {
                this.ReInitCAN();
            }
            else
            {
                this.canOpenHandler.RestartCAN();
            }
        }

        private void CanDriverSelectedIndexChanged()
        {
            this.ReInitCAN();
        }

        private void BaudrateSelectedIndexChanged()
        {
            this.labelCanStatus.Text = "...";
            this.ReInitCAN();
        }

        private IList<BauderateItem> BaudrateItems
        {
            get
            {
                if (this.m_baudrateItems == null)
                {
                    this.m_baudrateItems = new List<BauderateItem>();
                    foreach (object item in this.comboBox21.Items)
                    {
                        this.m_baudrateItems.Add(new BauderateItem(item.ToString()));
                    }
                }
                return this.m_baudrateItems;
            }
        }

        /// <summary>
        /// The rate chosen in the baud rate box, in kbit/s. Setting it selects that rate, and the
        /// box's change restarts CAN at it; a rate the box does not list is ignored.
        /// </summary>
        private int CanBaudrate
        {
            get
            {
                return BauderateItem.GetBaudrate(this.BaudrateItems, this.comboBox21.SelectedIndex);
            }
            set
            {
                int index = BauderateItem.GetIndex(this.BaudrateItems, value);
                if (index >= 0)
                {
                    this.comboBox21.SelectedIndex = index;
                }
            }
        }

        /// <summary>
        /// The node id in the node id box, kept in the CANopen range 1..127: text that is no number
        /// gives 1, and an id out of range is clamped and written back to the box.
        /// </summary>
        private uint DeviceIdCANopen
        {
            get
            {
                uint nodeId;
                if (!uint.TryParse(this.maskedTextBox4.Text.Trim(), out nodeId) || nodeId == 0)
                {
                    nodeId = 1;
                }
                else if (nodeId > 127)
                {
                    nodeId = 127;
                }
                if (this.maskedTextBox4.Text.Trim() != nodeId.ToString())
                {
                    this.maskedTextBox4.Text = nodeId.ToString();
                }
                return nodeId;
            }
            set
            {
                this.maskedTextBox4.Text = value.ToString();
            }
        }

        private void maskedTextBox4_TextChanged(object sender, EventArgs e)
        {
            uint nodeId;
            if (uint.TryParse(this.maskedTextBox4.Text.Trim(), out nodeId))
            {
                CommandRequestSource.IdInUi = nodeId;
            }
        }

        private void NodeIdTextBoxKeyDown(KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    CommandRequestSource.IdInUi = this.DeviceIdCANopen;
                    break;
            }
        }

        private void NodeIdTextBoxMaskInputRejected(MaskInputRejectedEventArgs e)
        {
        }

        private bool IsTestCanOn
        {
            get { return this.checkBox1.Checked; }
            set { this.checkBox1.Checked = value; }
        }

        private void TestCanModeCheckedChanged()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            if (this.IsTestCanOn)
            {
                this.StartTestCan();
            }
            else
            {
                this.StopTestCan();
            }
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// The unit is switched to test CAN while the bus still runs at the old rate; then the bus
        /// follows it to 1000.
        /// </summary>
        private void StartTestCan()
        {
            this.m_preTestCanBaudrate = this.CanBaudrate;
            this.canOpenHandler.SwitchToTestCan(this.DeviceIdCANopen);
            SleepSome(600);
            this.CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;
        }

        private void StopTestCan()
        {
            this.canOpenHandler.SendTestCanRestartWithResetAndBootVisit();
            this.CanBaudrate = this.m_preTestCanBaudrate;
        }

        /// <summary>
        /// With TestCanTemporaryOnOfEnabled a request that needs test CAN turns it on for its
        /// duration, and EndTestCanVisit turns it off again if BeginTestCanVisit turned it on.
        /// </summary>
        private void BeginTestCanVisit()
        {
            this.m_testCanVisitStarted = TestCanTemporaryOnOfEnabled && !this.IsTestCanOn;
            if (this.m_testCanVisitStarted)
            {
                this.IsTestCanOn = true;
            }
        }

        private void EndTestCanVisit()
        {
            if (!this.m_testCanVisitStarted)
            {
                return;
            }
            this.m_testCanVisitStarted = false;
            this.IsTestCanOn = false;
        }

        /// <summary>
        /// With bootup-auto on, the node id box takes the id of a unit that sends its boot-up. A
        /// broadcast reset makes the units on the bus boot at once.
        /// </summary>
        private void UpdateUseBootupAutoWhenCheckBoxChanges()
        {
            bool useBootupAuto = this.checkBoxBootupAuto.Checked;
            CanOpenHandler.UseBootupAuto = useBootupAuto;
            if (useBootupAuto && SendBroadcastResetWhenStartingUseBootupAuto)
            {
                this.canOpenHandler.PerformMasterCommand(0, CANopenMasterCmd.ResetNode);
            }
        }

        private static void SleepSome(int millisecondsTimeout)
        {
            Application.DoEvents();
            Thread.Sleep(millisecondsTimeout);
        }

        #endregion CAN connection

        #region Firmware upgrade

        /// <summary>
        /// A path typed into a file box, rather than taken with its Choose button, differs from the
        /// file name its dialog holds.
        /// </summary>
        private bool HasSelectedFileByUsingDirectFileSelect
        {
            get
            {
                if (UpgradeFileProtectionDisabeled)
                {
                    return false;
                }
                bool appDirect = !String.Equals(this.textBox8.Text, this.ixApp_fileDialog.FileName);
                bool bootDirect = !String.Equals(this.textBox9.Text, this.ixBoot_fileDialog.FileName);
                return appDirect || bootDirect;
            }
        }

        private bool HasValidFileName(FileDialog dialog)
        {
            return this.HasValidChosenFileName(dialog);
        }

        private void IX_SwUpgradeCANopenPage_ChooseApplicationBinaryClick()
        {
            this.ChooseBinary(this.ixApp_fileDialog, this.textBox8, this.labelAppVerFromFile);
        }

        private void IX_SwUpgradeCANopenPage_ChooseBootBinaryClick()
        {
            this.ChooseBinary(this.ixBoot_fileDialog, this.textBox9, this.labelBootVerFromFile);
        }

        /// <summary>
        /// Choosing a file clears both file fields first, so only one upgrade is selected. The
        /// version shown is read from the file's content.
        /// </summary>
        private void ChooseBinary(FileDialog dialog, TextBox textBox, Label labelVersion)
        {
            this.ClearSwUpgradeField(dialog);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            textBox.Text = dialog.FileName;
            if (UseGetVersionFromFileContentWhenUpgrading)
            {
                using (FileStream fs = File.OpenRead(dialog.FileName))
                {
                    labelVersion.Text = ResourceFileHelper.ToVersionInfo(fs);
                }
            }
        }

        /// <summary>
        /// Sends the unit to its bootloader, which takes the new image: over test CAN with the
        /// boot frame, else by writing 0x1F51.
        /// </summary>
        private void JumpToBootloader()
        {
            if (this.IsTestCanOn)
            {
                this.canOpenHandler.SendTestCanJumpToBoot();
            }
            else
            {
                this.canOpenHandler.GotoBootForIxCANopen(this.DeviceIdCANopen);
            }
            SleepSome(400);
        }

        /// <summary>
        /// Runs on its own thread: block download of the file into 0x1F50 slot (1 application,
        /// 2 bootloader) of node id. The result is shown on the window's thread.
        /// </summary>
        private void InitiateSWUpdateRunner(uint id, string path, uint slot)
        {
            SwUpgradeResult result;
            try
            {
                result = this.RunSwUpdate(id, path, slot);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("InitiateSWUpdateRunner() exception=>\r\n{0}", ex);
                result = SwUpgradeResult.TransferFailed;
            }
            this.BeginInvoke(new Action<SwUpgradeResult>(this.SwUpdateDone), result);
        }

        private SwUpgradeResult RunSwUpdate(uint id, string path, uint slot)
        {
            using (FileStream fs = File.OpenRead(path))
            {
                // The content must be the kind of image the upgrade is for.
                if (UseFileContentValidation)
                {
                    string info = ResourceFileHelper.ToVersionInfo(fs);
                    string expectedType = this.m_isBootSwUpdate ? "BOOT" : "APP";
                    if (!info.StartsWith(expectedType + " "))
                    {
                        return SwUpgradeResult.BinFileNotOk;
                    }
                }
                BinaryReader reader = new BinaryReader(fs);
                CanOpenHandler.SENDRESULT res = this.canOpenHandler.BlockTransfer(0x1F50, slot, id, (uint)this.filesize, () => reader.ReadByte(), () => true);
                return res == CanOpenHandler.SENDRESULT.RESULT_OK ? SwUpgradeResult.OK : SwUpgradeResult.TransferFailed;
            }
        }

        private void SwUpdateDone(SwUpgradeResult result)
        {
            this.tabPage10.Enabled = true;
            // The bootup auto features, turned off for the transfer, are on again.
            CanOpenHandler.BootupAutoFeaturesOn = true;
            string text;
            switch (result)
            {
                case SwUpgradeResult.OK:
                    text = "Firmware upgrade done";
                    break;
                case SwUpgradeResult.BinFileNotOk:
                    text = (this.m_isBootSwUpdate ? "The file is not a bootloader" : "The file is not an application") + " binary";
                    break;
                default:
                    text = "Firmware upgrade failed";
                    break;
            }
            MessageBox.Show(this, text, "FirmwareUpgrade");
        }

        /// <summary>
        /// The handler reports the transfer's percentage from the transfer thread.
        /// </summary>
        private void OnUpdateProgress(uint progress)
        {
            this.BeginInvoke(new Action<int>(this.ShowUpdateProgress), (int)Math.Min(progress, 100));
        }

        private void ShowUpdateProgress(int percent)
        {
            this.progressBar1.Value = percent;
        }

        #endregion Firmware upgrade

        #region Calibration page

        private void IX_CalibrationPage_Calibration_0_10V_Click()
        {
            this.m_calibrationPage.Calibrate10V();
        }

        private void IX_CalibrationPage_Calibration_0_32V_Click()
        {
            this.m_calibrationPage.Calibrate32V();
        }

        private void IX_CalibrationPage_CurrentCalibrationInputs_1_4_Click()
        {
            this.m_calibrationPage.CalibrateCurrent(1, 4);
        }

        private void IX_CalibrationPage_CurrentCalibrationInputs_5_8_Click()
        {
            this.m_calibrationPage.CalibrateCurrent(5, 8);
        }

        private void IX_CalibrationPage_CurrentCalibrationInputs_1_8_Click()
        {
            this.m_calibrationPage.CalibrateCurrent(1, 8);
        }

        private void IX_CalibrationPage_CalibrationSetAnalogModeClick()
        {
            this.m_calibrationPage.SetAnalogMode();
        }

        private void IX_CalibrationPage_CalibrationSetDigitalModeClick()
        {
            this.m_calibrationPage.SetDigitalMode();
        }

        private void IX_CalibrationPage_CalibrationTextBoxTextChanged()
        {
            this.m_calibrationPage.ShowLatestLine();
        }

        #endregion Calibration page
    }
}
