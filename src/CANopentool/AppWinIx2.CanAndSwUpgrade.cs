using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CrossFireIXTool;

namespace CANopentool
{
    /// <summary>
    /// The state of the window and the members its pages call: the CAN connection and the node id,
    /// the firmware upgrade over CAN, the WiFi upgrade threads, the status, calibration and node
    /// scan pages, and the start and the close of the window.
    /// </summary>
    public partial class AppWinIx2 : Form, IMessageFilter
    {
        private const uint CanNet = 1;

        private CanOpenHandler canOpenHandler = new CanOpenHandler();

        private long filesize;
        private bool cmdline_fw_upgrade_result;
        private volatile bool serrunning;
        private volatile bool messageReceived;

        private int[,] samples = new int[8, 100];
        private int[] sampleMax = new int[8];
        private int[] sampleMin = new int[8];
        private int sampleCnt;

        private Mutex serialMutex = new Mutex();
        private Queue writeQueue = Queue.Synchronized(new Queue());
        private System.Timers.Timer wifiTimer = new System.Timers.Timer();
        private int WifiTimerInterval = 5000;
        private BinaryReader br_ex;
        private int BytesSent;
        private int BytesReceived;

        private WifiUpgrader CanWifiUpgrader;
        private WifiLuaHandler CanWifiLuaHandler;
        private WifiCombinedUpgrader CanWifiCombinedUpgrader;
        private Thread CanWifiUpgraderMonitor;
        private Thread CanWifiUpgraderBytesMonitor;
        private Thread CanWifiLuaMonitor;
        private Thread CanWifiLuaBytesMonitor;
        private Thread CanWifiCombinedMonitor;
        private Thread CanWifiCombinedBytesMonitor;
        private Thread WifiMonitorThread;
        private Thread WifiMonitorTestThread;
        private Thread WifiUpgradeSerialMonitor;
        private Thread WifiUpgradeCanMonitor;
        private SerialPort WifiUpgradeSerialPort;
        private string m_wifiLoadStatus;

        private string m_latestAppSwUpdateFilePath = string.Empty;
        private string m_latestBootSwUpdateFilePath = string.Empty;
        private SwUpgrade? m_selectedSwUpgrade;
        private bool m_isBootSwUpdate;
        private bool m_isAppSwUpdate;

        private int m_preTestCanBaudrate;
        private bool m_testCanVisitStarted;
        private CalibrationPage m_calibrationPage;
        private List<BauderateItem> m_baudrateItems;
        private System.Windows.Forms.Timer m_delayedUpdateVersionTimer;

        private DiagRequestReadyAction m_diagRequestReadyAction;
        private DiagRequestReadyAction m_diagRequestReadyActionUi;
        private DiagRequestAliveAction m_diagRequestAliveAction;
        private DiagRequestAliveAction m_diagRequestAliveActionUi;
        private System.Windows.Forms.Timer m_diagRequsetTimeoutTimer;
        private EventHandler m_diagRequsetTimeoutTimerHandler;

        private KeyPressEventHandler m_keyPressDownDeviceId;
        private EventHandler m_deviceIdDebugTextChanged;
        private UpdateTextBox m_updateTextBox;
        private DeviceBootupAction m_deviceBootupAction;
        private DeviceBootupAction m_deviceBootupActionUi;

        private bool m_statusPageModeRefreshing;
        private Thread m_nodeScanThread;
        private volatile bool m_nodeScanAbort;

        public AppWinIx2()
        {
            this.InitializeComponent();
            this.m_calibrationPage = new CalibrationPage(this.tabPageCalibration, this.richTextBox1, this.canOpenHandler, this.BeginTestCanVisit, this.EndTestCanVisit);
            this.m_updateTextBox = new UpdateTextBox(this.UpdateTextBoxExecute);
            // One shot: restarted by the serial monitor on every data received.
            this.wifiTimer.AutoReset = false;
            this.wifiTimer.Elapsed += this.WifiTimedEvent;
        }

        #region Start and close

        /// <summary>
        /// Hands the handler to the views, wires the handler's callbacks, starts the pages and the
        /// keyboard shortcuts, and opens CAN with the driver of the settings.
        /// </summary>
        private void AppLoad()
        {
            CommandRequestSource.CANopenHandler = this.canOpenHandler;
            CommandRequestSource.IdInUi = this.DeviceIdCANopen;
            CommandRequestSource.AppResultCallback = this.OnAppResult;
            this.canOpenHandler.m_updateProgress += this.UpdateProgressBar;

            this.InitDeviceIdCharacterControl();
            this.InitDeviceBootupAction();
            this.IX_InfoPage_Init();
            this.WiFiTestPage_Init();
            this.IX_EmcTestPage_Init();
            this.ClearSwUpgradeField();

            Application.AddMessageFilter(this);

            // With no driver chosen yet this only closes CAN; choosing the driver opens it.
            this.CanBaudrate = default_baudrate;
            this.comboBox1.SelectedIndex = (int)EnvironmentSettings.CanDriverSelected;

            if (AutoVersionForStartReadOn)
            {
                this.DelayedUpdateVersion();
            }
        }

        /// <summary>
        /// Stops what still runs on the pages, takes the window's handler back from the views and
        /// closes CAN.
        /// </summary>
        private void AppClosing()
        {
            Application.RemoveMessageFilter(this);
            this.KillDiagRequsetTimeoutTimer();

            this.m_nodeScanAbort = true;
            if (this.m_nodeScanThread != null)
            {
                this.m_nodeScanThread.Join();
                this.m_nodeScanThread = null;
            }
            if (this.backgroundWorker1.IsBusy)
            {
                this.backgroundWorker1.CancelAsync();
            }
            if (this.backgroundWorker3.IsBusy)
            {
                this.backgroundWorker3.CancelAsync();
            }

            this.IX_SwUpgradeObrenixPage_WiFiCancel();
            foreach (Thread thread in new Thread[] { this.WifiMonitorThread, this.WifiMonitorTestThread })
            {
                if (thread != null)
                {
                    thread.Join();
                }
            }

            this.WiFiTestPage_OnCloseCleanup();
            this.IX_InfoPage_OnCloseCleanup();
            this.IX_EmcTestPage_OnCloseCleanup();

            if (CommandRequestSource.CANopenHandler == this.canOpenHandler)
            {
                CommandRequestSource.CANopenHandler = null;
                CommandRequestSource.AppResultCallback = null;
            }
            this.canOpenHandler.m_updateProgress -= this.UpdateProgressBar;
            this.canOpenHandler.DeviceBootupAction = null;
            this.canOpenHandler.Close();
        }

        /// <summary>
        /// Results the handler and the views hand back: the boot-up of a node, and the steps of a
        /// node id and baud rate commit, after which the window follows the unit's new baud rate
        /// and node id.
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
                this.OnDeviceBootupActionUi((int)bootupNodeIdInfo.Item1);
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
                    this.CanBaudrate = commitData.Baudrate;
                    break;
                case IxNodeIdBaudrateCommitStatus.ChangeNodeIdInApp:
                    this.DeviceIdCANopen = (uint)commitData.NodeId;
                    break;
            }
        }

        private void maskedTextBox4_TextChanged(object sender, EventArgs e)
        {
            // Read without clamping or rewriting, so the box is not changed while the id is typed.
            CommandRequestSource.IdInUi = (uint)this.DeviceIdCANopenInt;
        }

        #endregion

        #region CAN connection and node id

        /// <summary>
        /// The CAN baud rate in kbit/s chosen in comboBox21. Setting it selects the matching entry;
        /// the change of selection opens CAN again at that rate.
        /// </summary>
        private int CanBaudrate
        {
            get
            {
                return BauderateItem.GetBaudrate(this.BaudrateItems, this.comboBox21.SelectedIndex);
            }
            set
            {
                this.comboBox21.SelectedIndex = BauderateItem.GetIndex(this.BaudrateItems, value);
            }
        }

        private IList<BauderateItem> BaudrateItems
        {
            get
            {
                if (this.m_baudrateItems == null)
                {
                    this.m_baudrateItems = this.comboBox21.Items.Cast<object>().Select(i => new BauderateItem(i.ToString())).ToList();
                }
                return this.m_baudrateItems;
            }
        }

        private bool IsTestCanOn
        {
            get { return this.checkBox1.Checked; }
        }

        private bool CanDriverSelectedEnabled
        {
            set { this.comboBox1.Enabled = value; }
        }

        private bool CanBaudrateSelectedEnabled
        {
            set { this.comboBox21.Enabled = value; }
        }

        private bool IsTestCanOnEnabled
        {
            set { this.checkBox1.Enabled = value; }
        }

        private bool IsDeviceIdEnabled
        {
            set { this.maskedTextBox4.Enabled = value; }
        }

        private bool IsResetCanEnabled
        {
            set { this.button69.Enabled = value; }
        }

        /// <summary>
        /// Closes CAN and opens it again with the driver chosen in comboBox1 at CanBaudrate on net 1.
        /// With no driver chosen CAN stays closed. The result is shown in the status label.
        /// </summary>
        private void ReInitCAN()
        {
            try
            {
                this.canOpenHandler.Close();
                CanDriverInterface driver = this.NewSelectedCanDriver();
                if (driver == null)
                {
                    return;
                }
                bool res = this.canOpenHandler.Init(driver, this.CanBaudrate, CanNet);
                this.CanStatusLabelText = res ? "CAN init OK" : "CAN init failed";
            }
            catch (Exception ex)
            {
                Console.WriteLine("ReInitCAN() Exception => {0}", ex);
                this.CanStatusLabelText = "CAN init failed";
            }
        }

        /// <summary>
        /// The entries of comboBox1 are in the order of CanDriverSelected.
        /// </summary>
        private CanDriverInterface NewSelectedCanDriver()
        {
            switch (this.comboBox1.SelectedIndex)
            {
                case (int)CanDriverSelected.IxxatVci3:
                    return new VCIDriver();
                case (int)CanDriverSelected.IxxatVci4:
                    return new VCI4Driver();
                case (int)CanDriverSelected.SimCan:
                    return new SimCanDriver();
                default:
                    return null;
            }
        }

        private void CanDriverSelectedIndexChanged()
        {
            this.CanStatusLabelText = "...";
            this.ReInitCAN();
        }

        private void RestartCanClick()
        {
            this.CanStatusLabelText = "...";
            if (UseReInitForRestartClick)
            {
                this.ReInitCAN();
                return;
            }
            this.canOpenHandler.RestartCAN();
            this.CanStatusLabelText = "CAN restarted";
        }

        /// <summary>
        /// Unchecks the test-CAN box once the current event is done, without switching the device
        /// back, as the switch to test CAN failed.
        /// </summary>
        private void SetTestCanOffDelayed()
        {
            this.BeginInvoke(new VoidAction(() =>
            {
                this.checkBox1.CheckedChanged -= this.checkBox1_CheckedChanged;
                this.checkBox1.Checked = false;
                this.checkBox1.CheckedChanged += this.checkBox1_CheckedChanged;
            }));
        }

        /// <summary>
        /// With TestCanTemporaryOnOfEnabled a request that needs the test CAN switches it on for its
        /// time; EndTestCanVisit switches it off again.
        /// </summary>
        private void BeginTestCanVisit()
        {
            if (!TestCanTemporaryOnOfEnabled || this.IsTestCanOn)
            {
                return;
            }
            this.m_testCanVisitStarted = true;
            this.checkBox1.Checked = true;
        }

        private void EndTestCanVisit()
        {
            if (!this.m_testCanVisitStarted)
            {
                return;
            }
            this.m_testCanVisitStarted = false;
            this.checkBox1.Checked = false;
        }

        private DeviceBootupAction DeviceBootupAction
        {
            get
            {
                if (this.m_deviceBootupAction == null)
                {
                    this.m_deviceBootupAction = new DeviceBootupAction(this.OnDeviceBootupAction);
                }
                return this.m_deviceBootupAction;
            }
        }

        private DeviceBootupAction DeviceBootupActionUi
        {
            get
            {
                if (this.m_deviceBootupActionUi == null)
                {
                    this.m_deviceBootupActionUi = new DeviceBootupAction(this.OnDeviceBootupActionUi);
                }
                return this.m_deviceBootupActionUi;
            }
        }

        /// <summary>
        /// A boot-up of the window's node refreshes its versions, unless they are refreshed only on
        /// F5.
        /// </summary>
        private void OnDeviceBootupActionUi(int deviceId)
        {
            if (TraceDeviceBootup)
            {
                Console.WriteLine("Device bootup: {0}", deviceId);
            }
            if (RefreshBootAndAppVersionsOnlyOnF5)
            {
                return;
            }
            if (deviceId == this.DeviceIdCANopen)
            {
                this.DelayedUpdateVersion();
            }
        }

        /// <summary>
        /// Reads the versions once the device had the time to restart.
        /// </summary>
        private void DelayedUpdateVersion(int milliSeconds = 1000)
        {
            if (this.m_delayedUpdateVersionTimer == null)
            {
                this.m_delayedUpdateVersionTimer = new System.Windows.Forms.Timer(this.components);
                this.m_delayedUpdateVersionTimer.Tick += this.DelayedUpdateVersionTimer_Tick;
            }
            this.m_delayedUpdateVersionTimer.Stop();
            this.m_delayedUpdateVersionTimer.Interval = milliSeconds;
            this.m_delayedUpdateVersionTimer.Start();
        }

        private void DelayedUpdateVersionTimer_Tick(object sender, EventArgs e)
        {
            this.m_delayedUpdateVersionTimer.Stop();
            this.UpdateVersionNow();
        }

        private void UpdateVersionNow()
        {
            this.GetIxVersion();
        }

        private void SetLabelVersion(string text)
        {
            this.SetLabelText(this.labelVersion, text);
        }

        private void SetLabelBootloaderVersion(string text)
        {
            this.SetLabelText(this.labelBLversion, text);
        }

        /// <summary>
        /// Rewrites the node scan range boxes in the notation they were typed in.
        /// </summary>
        private void RewriteNodeScanRange()
        {
            this.DeviceIdFirstCANopenNodeScan_Update();
            this.DeviceIdLastCANopenNodeScan_Update();
        }

        private void SelectedIndexChangedForTabControl()
        {
            this.canOpenHandler.RefreshCanTempConnection();
        }

        /// <summary>
        /// The handle of the active form of this application; zero when none is active.
        /// </summary>
        private static IntPtr GetActiveWindow()
        {
            Form activeForm = Form.ActiveForm;
            return activeForm == null ? IntPtr.Zero : activeForm.Handle;
        }

        #endregion

        #region Keyboard shortcuts

        private void ToggleIgnition()
        {
            this.canOpenHandler.ToggleIgnition(this.DeviceIdCANopen);
        }

        private void SendSync()
        {
            this.canOpenHandler.SendSync(this.DeviceIdCANopen, null);
        }

        private void ReadAllSdos()
        {
            this.canOpenHandler.ReadAllSdos(this.DeviceIdCANopen, ODEC.All);
        }

        private void ReadAllPdoSettings()
        {
            this.canOpenHandler.ReadAllSdos(this.DeviceIdCANopen, ODEC.PdoRelated);
        }

        /// <summary>
        /// Prints every frame received for the given time, read on a temporary interface.
        /// </summary>
        private void QueryAllMessagesForAWhile(long milliSeconds)
        {
            CanDriverInterface driver = this.canOpenHandler.CanDriverInterface;
            if (driver == null || !this.canOpenHandler.IsInitialized())
            {
                return;
            }
            CanDriverInterface temporaryInterface = driver.CreateTemporaryInterface();
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < milliSeconds)
            {
                StdCanMessage msg;
                if (temporaryInterface.GetMessage(out msg, 10))
                {
                    Console.WriteLine("{0}", msg);
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            driver.DisconnectTemporaryInterface(temporaryInterface);
        }

        #endregion

        #region Firmware upgrade over CAN

        private bool HasValidFileName(FileDialog dialog)
        {
            return this.HasValidChosenFileName(dialog);
        }

        /// <summary>
        /// True when a file field no longer shows the file picked in its dialog: the path was typed
        /// or edited in the field instead of being chosen with the Choose button.
        /// </summary>
        private bool HasSelectedFileByUsingDirectFileSelect
        {
            get
            {
                return !string.Equals(this.textBox8.Text, this.ixApp_fileDialog.FileName)
                    || !string.Equals(this.textBox9.Text, this.ixBoot_fileDialog.FileName);
            }
        }

        private void IX_SwUpgradeObrenixPage_ChooseApplicationBinaryClick()
        {
            this.ChooseSwUpgradeFile(this.ixApp_fileDialog, this.textBox8);
        }

        private void IX_SwUpgradeObrenixPage_ChooseBootBinaryClick()
        {
            this.ChooseSwUpgradeFile(this.ixBoot_fileDialog, this.textBox9);
        }

        /// <summary>
        /// Choosing one file clears the other, so application and bootloader are never selected at
        /// the same time.
        /// </summary>
        private void ChooseSwUpgradeFile(FileDialog dialog, TextBox textBox)
        {
            dialog.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            string fileName = dialog.FileName;
            this.ClearSwUpgradeField(dialog);
            dialog.FileName = fileName;
            textBox.Text = fileName;
            if (UseGetVersionFromFileContentWhenUpgrading)
            {
                this.GetVersionInfoFromFile();
            }
        }

        /// <summary>
        /// Shows beside each chosen file the type and version found in its content.
        /// </summary>
        private void GetVersionInfoFromFile()
        {
            this.labelAppVerFromFile.Text = GetVersionInfoText(this.ixApp_fileDialog);
            this.labelBootVerFromFile.Text = GetVersionInfoText(this.ixBoot_fileDialog);
        }

        private static string GetVersionInfoText(FileDialog dialog)
        {
            if (!DialogFileExists(dialog))
            {
                return string.Empty;
            }
            string type;
            string version;
            GetSwUpgradeFileInfo(dialog.FileName, out type, out version);
            return string.Format("{0} {1}", type, version);
        }

        /// <summary>
        /// The type (APP, BOOT or ???) and the version ResourceFileHelper finds in an image, from
        /// its "TYPE VERSION SIZE=..." text.
        /// </summary>
        private static void GetSwUpgradeFileInfo(string path, out string type, out string version)
        {
            string info;
            using (FileStream fs = File.OpenRead(path))
            {
                info = ResourceFileHelper.ToVersionInfo(fs);
            }
            int sizeIndex = info.IndexOf(" SIZE=", StringComparison.Ordinal);
            string typeAndVersion = sizeIndex < 0 ? info : info.Substring(0, sizeIndex);
            int space = typeAndVersion.IndexOf(' ');
            type = space < 0 ? typeAndVersion : typeAndVersion.Substring(0, space);
            version = space < 0 ? string.Empty : typeAndVersion.Substring(space + 1).Trim();
        }

        /// <summary>
        /// Slot 1 takes an application image and slot 2 a bootloader image.
        /// </summary>
        private static bool IsSwUpgradeFileForSlot(string path, uint slot)
        {
            string type;
            string version;
            GetSwUpgradeFileInfo(path, out type, out version);
            return (slot == 1 && type == "APP") || (slot == 2 && type == "BOOT");
        }

        /// <summary>
        /// Sends the device to its bootloader: over test CAN with the 0x555 frame, else with the
        /// CANopen write to 0x1F51. The pause lets it restart before the transfer begins.
        /// </summary>
        private void JumpToBootloader()
        {
            if (this.IsTestCanOn)
            {
                this.canOpenHandler.SendTestCanJumpToBoot();
            }
            else
            {
                this.GotoBootForIxCANopen();
            }
            SleepSome(400);
        }

        /// <summary>
        /// Runs on its own thread: checks the file content when asked to, sends the file by SDO block
        /// download into object 0x1F50 at the slot (1 application, 2 bootloader) and hands the result
        /// to the form. A failed bootloader transfer resets the node, as it cannot start otherwise.
        /// </summary>
        private void CanUploaderThread(string path, uint slot, uint id, AppWinIx2 form)
        {
            SwUpgradeResult result;
            try
            {
                if (UseFileContentValidation && !UpgradeFileProtectionDisabeled && !IsSwUpgradeFileForSlot(path, slot))
                {
                    result = SwUpgradeResult.BinFileNotOk;
                }
                else
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        this.br_ex = new BinaryReader(fs);
                        CanOpenHandler.SENDRESULT res = this.canOpenHandler.BlockTransfer(0x1F50, slot, id, (uint)this.filesize, this.GetBlockTransferDataEx, this.StartBlockTransferEx);
                        this.br_ex.Close();
                        result = res == CanOpenHandler.SENDRESULT.RESULT_OK ? SwUpgradeResult.TransferOk : SwUpgradeResult.TransferFailed;
                    }
                    if (result == SwUpgradeResult.TransferFailed && slot == 2)
                    {
                        this.canOpenHandler.PerformMasterCommand(id, CANopenMasterCmd.ResetNode);
                    }
                    else if (result == SwUpgradeResult.TransferOk && slot == 1 && CanOpenHandler.AppJumpAferAppUpgrade)
                    {
                        this.canOpenHandler.SendCANopenJumpToApp(id);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("CanUploaderThread() Exception:\r\n{0}", ex);
                result = SwUpgradeResult.TransferFailed;
            }

            this.cmdline_fw_upgrade_result = result == SwUpgradeResult.TransferOk;
            if (form.IsHandleCreated)
            {
                form.BeginInvoke(new Action<SwUpgradeResult>(form.ShowSwUpgradeResult), result);
            }
        }

        private void ShowSwUpgradeResult(SwUpgradeResult result)
        {
            this.tabPage10.Enabled = true;
            CanOpenHandler.BootupAutoFeaturesOn = true;
            string text;
            switch (result)
            {
                case SwUpgradeResult.TransferOk:
                    text = "Firmware upgrade done";
                    break;
                case SwUpgradeResult.BinFileNotOk:
                    text = this.m_isBootSwUpdate ? "The file is not an IX bootloader image" : "The file is not an IX application image";
                    break;
                default:
                    text = "Firmware upgrade failed";
                    break;
            }
            MessageBox.Show(this, text, "FirmwareUpgrade");
            this.DelayedUpdateVersion();
        }

        private byte GetBlockTransferDataEx()
        {
            return this.br_ex.ReadByte();
        }

        private bool StartBlockTransferEx()
        {
            return true;
        }

        private void UpdateProgressBar(uint progress)
        {
            if (this.progressBar1.InvokeRequired)
            {
                this.progressBar1.BeginInvoke(new CanOpenHandler.UpdateProgress(this.UpdateProgressBar), progress);
                return;
            }
            this.progressBar1.Value = (int)Math.Min(progress, (uint)this.progressBar1.Maximum);
        }

        #endregion

        #region WiFi upgrade

        private void SetButtonsWifiDownloading(bool downloadOngoing)
        {
            foreach (Button button in new Button[] { this.button14, this.button15, this.button16, this.button17, this.button19, this.button20, this.button22 })
            {
                this.SetButtonDownloading(button, downloadOngoing);
            }
        }

        private void SetButtonDownloading(Button button, bool downloadOngoing)
        {
            if (button.InvokeRequired)
            {
                button.BeginInvoke(new SetButtonCallback(this.SetButtonDownloading), button, downloadOngoing);
                return;
            }
            button.Enabled = !downloadOngoing;
        }

        /// <summary>
        /// The status line of the WiFi upgrade; a change is also printed when TraceWiFiLoadStatus is
        /// set.
        /// </summary>
        private void SetLabelText9(string text)
        {
            if (TraceWiFiLoadStatus && !string.Equals(this.m_wifiLoadStatus, text))
            {
                Console.WriteLine("WiFiLoadStatus: {0}             => {1}", this.m_wifiLoadStatus, text);
            }
            this.m_wifiLoadStatus = text;
            this.SetLabelText(this.label9, text);
        }

        private void SetLabelText12(string text)
        {
            this.SetLabelText(this.label12, text);
        }

        private void SetLabelText13(string text)
        {
            this.SetLabelText(this.label13, text);
        }

        /// <summary>
        /// From any thread, the text is set in turn on the window's thread: a thread the window
        /// waits for never blocks on it, and a text set after such a thread ended is not
        /// overwritten by one that thread queued before.
        /// </summary>
        private void SetLabelText(Label label, string text)
        {
            if (!label.IsHandleCreated)
            {
                label.Text = text;
                return;
            }
            label.BeginInvoke(new SetLabelTextCallback(SetLabelTextNow), label, text);
        }

        private static void SetLabelTextNow(Label label, string text)
        {
            label.Text = text;
        }

        private void SetRichTextBox3(string text)
        {
            this.SetRichTextBoxText(this.richTextBox3, text);
        }

        private void SetRichTextBoxText(RichTextBox richTextBox, string text)
        {
            if (richTextBox.InvokeRequired)
            {
                richTextBox.BeginInvoke(new SetRichTextCallback(this.SetRichTextBoxText), richTextBox, text);
                return;
            }
            richTextBox.Text = text;
        }

        #endregion

        #region Status page

        private ComboBox[] StatusPageAnalogComboBoxes
        {
            get { return new ComboBox[] { this.comboBox2, this.comboBox3, this.comboBox4, this.comboBox5, this.comboBox6, this.comboBox7, this.comboBox8, this.comboBox9 }; }
        }

        private ComboBox[] StatusPageDigitalComboBoxes
        {
            get { return new ComboBox[] { this.comboBox10, this.comboBox11, this.comboBox12, this.comboBox13 }; }
        }

        private ComboBox[] StatusPageFrequencyComboBoxes
        {
            get { return new ComboBox[] { this.comboBox18, this.comboBox19 }; }
        }

        /// <summary>
        /// The input of each mode box is in its Tag; the mode is its index.
        /// </summary>
        private void IX_StatusPage_SetAnalogInputFromComboBox(ComboBox comboBox)
        {
            if (this.m_statusPageModeRefreshing || comboBox.SelectedIndex < 0)
            {
                return;
            }
            this.canOpenHandler.SetAnalogMode((int)comboBox.Tag, comboBox.SelectedIndex);
        }

        private void IX_StatusPage_SetDigitalInputFromComboBox(ComboBox comboBox)
        {
            if (this.m_statusPageModeRefreshing || comboBox.SelectedIndex < 0)
            {
                return;
            }
            this.canOpenHandler.SetDigitalMode((int)comboBox.Tag, comboBox.SelectedIndex);
        }

        private void IX_StatusPage_SetFrequencyInputFromComboBox(ComboBox comboBox)
        {
            if (this.m_statusPageModeRefreshing || comboBox.SelectedIndex < 0)
            {
                return;
            }
            this.canOpenHandler.SetFrequencyMode((int)comboBox.Tag, comboBox.SelectedIndex);
        }

        /// <summary>
        /// Reads the mode of every input from the device, off the window's thread, and shows them in
        /// the mode boxes without sending them back.
        /// </summary>
        private void IX_StatusPage_RefreshModeClick()
        {
            ComboBox[] analog = this.StatusPageAnalogComboBoxes;
            ComboBox[] digital = this.StatusPageDigitalComboBoxes;
            ComboBox[] frequency = this.StatusPageFrequencyComboBoxes;
            this.button1.Enabled = false;
            Task task = new Task(() =>
            {
                int[] analogModes = analog.Select(c => this.canOpenHandler.GetAnalogMode((int)c.Tag)).ToArray();
                int[] digitalModes = digital.Select(c => this.canOpenHandler.GetDigitalMode((int)c.Tag)).ToArray();
                int[] frequencyModes = frequency.Select(c => this.canOpenHandler.GetFrequencyMode((int)c.Tag)).ToArray();
                this.BeginInvoke(new VoidAction(() =>
                {
                    this.m_statusPageModeRefreshing = true;
                    SetModeComboBoxes(analog, analogModes);
                    SetModeComboBoxes(digital, digitalModes);
                    SetModeComboBoxes(frequency, frequencyModes);
                    this.m_statusPageModeRefreshing = false;
                    this.button1.Enabled = true;
                }));
            });
            task.Start();
        }

        private static void SetModeComboBoxes(ComboBox[] comboBoxes, int[] modes)
        {
            for (int i = 0; i < comboBoxes.Length; i++)
            {
                comboBoxes[i].SelectedIndex = modes[i] < comboBoxes[i].Items.Count ? modes[i] : -1;
            }
        }

        private void IX_StatusPage_MonitoringStartStopClick()
        {
            if (this.backgroundWorker1.IsBusy)
            {
                this.backgroundWorker1.CancelAsync();
                this.button2.Text = "Start monitoring";
                return;
            }
            this.button2.Text = "Stop monitoring";
            this.backgroundWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// Until the monitoring is stopped, reads the analog values (frames 0x300 and 0x301), the
        /// digital inputs, the frequencies and the temperatures, and shows them.
        /// </summary>
        private void IX_StatusPage_DoBackgroundWorker1Work(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            while (!worker.CancellationPending)
            {
                // Read on a fresh temporary interface, so the values are the latest ones.
                this.canOpenHandler.TerminateCanTemp();
                StdCanMessage msg1;
                StdCanMessage msg2;
                this.canOpenHandler.GetMessageIX(out msg1, out msg2);
                int digital1, digital2, digital3, digital4;
                this.canOpenHandler.GetDigitalValue(out digital1, out digital2, out digital3, out digital4);
                float frequency1, frequency2;
                this.canOpenHandler.GetFrequencyValueFrequency(out frequency1, out frequency2);
                int[] temps = this.canOpenHandler.GetTemps();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    StdCanMessage msg = i < 4 ? msg1 : msg2;
                    int j = 2 * (i % 4);
                    string value = msg == null ? "-" : (msg.data[j] * 256 + msg.data[j + 1]).ToString();
                    sb.AppendFormat("Analog input {0}: {1}\r\n", i + 1, value);
                }
                sb.AppendFormat("Digital inputs: {0} {1} {2} {3}\r\n", digital1, digital2, digital3, digital4);
                sb.AppendFormat("Frequency inputs: {0} {1}\r\n", frequency1, frequency2);
                sb.AppendFormat("Temperatures: {0} {1} {2}\r\n", temps[0], temps[1], temps[2]);
                this.SetRichTextBoxText(this.richTextBox2, sb.ToString());
                Thread.Sleep(500);
            }
            e.Cancel = true;
        }

        #endregion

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

        #endregion

        #region Node scan page

        /// <summary>
        /// Asks every node id of the range for its version and name, off the window's thread, and
        /// lists the answers; a scan that finds CAN not initialized stops there.
        /// </summary>
        private void IX_NodeScanPage_NodeScanButton_Click()
        {
            if (UseNodeScanCanInitCheck && !this.canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return;
            }
            uint first = this.DeviceIdFirstCANopenNodeScan;
            uint last = this.DeviceIdLastCANopenNodeScan;
            this.dataGridView1.Rows.Clear();
            this.m_nodeScanAbort = false;
            this.NodeScanButton.Enabled = false;
            this.NodeScanAbortButton.Enabled = true;
            this.m_nodeScanThread = new Thread(() => this.NodeScan(first, last));
            this.m_nodeScanThread.Start();
        }

        private void NodeScan(uint first, uint last)
        {
            for (uint id = first; id <= last && !this.m_nodeScanAbort; id++)
            {
                object[] result = this.canOpenHandler.GetNodeScaningResult(id);
                this.BeginInvoke(new VoidAction(() => this.dataGridView1.Rows.Add(result)));
                if (CanOpenHandler.HasCanNotInitializedResult(result))
                {
                    break;
                }
            }
            this.BeginInvoke(new VoidAction(() =>
            {
                this.NodeScanButton.Enabled = true;
                this.NodeScanAbortButton.Enabled = false;
            }));
        }

        private void IX_NodeScanPage_NodeScanAbortButton_Click()
        {
            this.m_nodeScanAbort = true;
        }

        #endregion
    }
}
