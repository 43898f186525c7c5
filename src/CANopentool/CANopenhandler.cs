/*
 * Drives a CAN adapter for CANopen-style traffic and a separate test protocol. Init opens the
 * selected driver and starts a Supervision thread. That thread routes node-state and emergency
 * frames to delegates and queues into m_receiveQueue only the frames whose id equals waitForID.
 * The SDO methods (RequestData, WriteData, BlockTransfer, BlockTransferUpload) set waitForID,
 * clear the queue, send a request and poll the queue under thislock. Each poll ends on a reply, an
 * abort, or a System.Timers timer clearing the shared running flag. Command-line jobs reinitialise
 * CAN, run one firmware, script or MAC job and end the process. Other methods read FRAM, I/O
 * values and calibration results over temporary driver interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Ixxat.Vci4.Bal.Can;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using CrossFireIXTool;
using CANopentool;

namespace CANopentool
{
    /// <summary>
    /// Most state is shared between the calling thread, the Supervision thread, worker threads and
    /// timer callbacks. The receive queue and waitForID are guarded by thislock in most places.
    /// </summary>
    class CanOpenHandler
    {
        /// <summary>
        /// Standard CAN ids end at 0x7FF, so no received frame can equal this value. While
        /// waitForID holds it, Supervision queues nothing.
        /// </summary>
        private const uint INVALID_ID = 0x801;

        public CanOpenHandler() 
        { 
        }

        /// <summary>
        /// The active driver, which may be the logging wrapper chosen in Init. Every send and
        /// receive in this class goes through it or through a temporary interface created from it.
        /// </summary>
        private CanDriverInterface can;
        /// <summary>
        /// Called from the Supervision thread for frame ids 0x701 to 0x77F, with the node id (id
        /// minus 0x700) and the first data byte.
        /// </summary>
        public UpdateNMTState m_nmtState;
        /// <summary>
        /// Called from the Supervision thread for frame ids 0x81 to 0xFE, with the node id and the
        /// fields Supervision decodes from the payload.
        /// </summary>
        public Emcy m_emcy;
        /// <summary>
        /// Raised on the load-test thread when LoadTest ends, whether it ran out of rounds or was
        /// stopped.
        /// </summary>
        public LoadTestFinished m_loadTestFinished;
        /// <summary>
        /// BlockTransfer invokes this without a null check, so it needs at least one subscriber
        /// before a download starts.
        /// </summary>
        public UpdateProgress m_updateProgress;
        public Thread supervisionThread;
        public Thread loadTestThread;
        public Thread blockServerThread;
        /// <summary>
        /// The one CAN id that Supervision copies into m_receiveQueue. Each transaction sets it to
        /// the expected reply id and resets it to INVALID_ID when done.
        /// </summary>
        public uint waitForID;
        /// <summary>
        /// Created by the Supervision thread when it starts, so it is null until Init has succeeded
        /// and that thread has run.
        /// </summary>
        public Queue<StdCanMessage> m_receiveQueue;
        private DeviceBootupAction m_deviceBootupAction;
        public Thread syncThread;
        /// <summary>
        /// Writer used only by BlockTransferUpload, which dumps each uploaded byte as a character
        /// into a fixed file.
        /// </summary>
        private System.IO.StreamWriter sw;

        /// <summary>
        /// Shared stop flag for every polling loop in the SDO methods. Reply handling clears it,
        /// and so does OnTimedEvent when a timer fires.
        /// </summary>
        private bool running = true;
        private bool loadTestRunning = false;
        private bool supervisionRunning = false;
        private bool blockserverrunning = false;
        /// <summary>
        /// Set with running by OnTimedEvent, so RequestData can tell a timer stop from a normal
        /// finish and report RESULT_TIMEOUT.
        /// </summary>
        private bool timeout = false;
        /// <summary>
        /// Segmented uploads alternate their segment request byte between 0x60 and 0x70; this
        /// remembers which one is next.
        /// </summary>
        private bool toggleBit = false;
        private bool canInitialized = false;
        private bool syncrunning = false;
        /// <summary>
        /// Guards m_receiveQueue and waitForID between the Supervision thread and the transfer
        /// methods.
        /// </summary>
        private object thislock = new object();

        /// <summary>
        /// Same backing field as m_nmtState; Supervision reads it through this property.
        /// </summary>
        public UpdateNMTState NmtStateD
        {
            get { return m_nmtState; }
            set { m_nmtState = value; }
        }

        /// <summary>
        /// Same backing field as m_emcy.
        /// </summary>
        public Emcy EmcyD
        {
            get { return m_emcy; }
            set { m_emcy = value; }
        }

        /// <summary>
        /// Same backing field as m_loadTestFinished; LoadTest calls it when set.
        /// </summary>
        public LoadTestFinished LoadTestFinishedD
        {
            get { return m_loadTestFinished; }
            set { m_loadTestFinished = value; }
        }

        /// <summary>
        /// Callback Supervision runs with the node id when a boot-up frame arrives and
        /// BootupAutoFeaturesOn is true.
        /// </summary>
        public DeviceBootupAction DeviceBootupAction
        {
            get { return m_deviceBootupAction; }
            set { m_deviceBootupAction = value; }
        }

        /// <summary>
        /// Returns the driver's Init result. On failure no thread starts and canInitialized is left
        /// as it was.
        /// </summary>
        public bool Init(CanDriverInterface driver, int baudRate, uint net)
        {
            // With UseCanLogInterface set, the given driver is handed to MessageConsoleLog, and
            // the interface it returns is used here and by ConformanceTestWin instead of the raw
            // driver.
            if (UseCanLogInterface)
            {
                MessageConsoleLog.CanInterface = driver;
                can = MessageConsoleLog.CanLogInterface;
                ConformanceTestWin.CanInterface = can;
            }
            else
            {
                can = driver;
            }
            // baudRate and net go to the driver unchanged; this class does not check their range.
            bool res = can.Init(baudRate, net);
            if (res)
            {
                canInitialized = true;
                // Starts with no pending transaction, so the new Supervision thread queues nothing
                // until a request sets a reply id.
                waitForID = INVALID_ID;
                supervisionRunning = true;
                // The Supervision thread creates m_receiveQueue itself. Transfer methods that run
                // before it has started see a null queue.
                supervisionThread = new Thread(new ThreadStart(Supervision));
                supervisionThread.Start();
            }
            return res;
        }

        /// <summary>
        /// Becomes true after a successful Init and false after Close; a failed Init does not clear
        /// it.
        /// </summary>
        public bool IsInitialized()
        {
            return canInitialized;
        }

        /// <summary>
        /// Each running flag is cleared before its Join so the thread's loop sees it and returns.
        /// Supervision can take up to its one-second receive timeout to notice. The driver is
        /// closed last, after no thread uses it any more.
        /// </summary>
        public void Close()
        {
            if (supervisionRunning)
            {
                supervisionRunning = false;
                supervisionThread.Join();
            }
            if (loadTestRunning)
            {
                loadTestRunning = false;
                loadTestThread.Join();
            }
            if (syncrunning)
            {
                syncrunning = false;
                syncThread.Join();
            }
            if (blockserverrunning)
            {
                blockserverrunning = false;
                blockServerThread.Join();
            }
            // Closing only when initialized lets Close run twice, and before any Init, without
            // touching a null driver.
            if (canInitialized)
            {
                can.Close();
                canInitialized = false;
            }
        }

        /// <summary>
        /// Sends an NMT frame on CAN id 0 with the command in byte 0 and the node in byte 1. Only
        /// the low byte of each argument is kept. Does nothing before Init.
        /// </summary>
        public void SendNMTMessage(uint type, uint id)
        {
            if (!canInitialized)
            {
                return;
            }
            StdCanMessage msg = new StdCanMessage();
            msg.id = 0;
            msg.data[0] = (byte)type;
            msg.data[1] = (byte)id;
            msg.length = 2;
            can.SendMessage(msg);
        }

        /// <summary>
        /// Sends an eight-byte frame on the given id with byte 0 zero and the other bytes as the
        /// new message holds them. Does nothing before Init.
        /// </summary>
        public void SendRawMessage(short id)
        {
            if (!canInitialized)
            {
                return;
            }
            StdCanMessage msg = new StdCanMessage();
            msg.id = id;
            msg.data[0] = 0;
            msg.length = 8;
            can.SendMessage(msg);
        }

        /// <summary>
        /// Sends on id 0x100 with byte 0 0xA0, the index little-endian in bytes 1 and 2, and the
        /// low byte of subIndex in byte 3. Example: index 0x1102, subIndex 5 gives A0 02 11 05.
        /// Does nothing before Init.
        /// </summary>
        public void SendMessageBoot(ushort index, ushort subIndex)
        {
            StdCanMessage msg = new StdCanMessage();
            if (!canInitialized)
            {
                return;
            }
            msg.id = 0x100;
            msg.length = 8;
            msg.data[0] = 0xA0;
            msg.data[1] = (byte)(index % 256);
            msg.data[2] = (byte)(index / 256);
            msg.data[3] = (byte)subIndex;
            can.SendMessage(msg);
        }

        /// <summary>
        /// Returns this instance, so canOpenHandler.X and X reach the same member.
        /// </summary>
        private CanOpenHandler canOpenHandler
        {
            get
            {
                return this;
            }
        }

        #region CommandLine
        /// <summary>
        /// Polled by PerformTestCanCommandLineOperations. Only the end of the GetMac branch sets
        /// it, after the exit calls.
        /// </summary>
        private bool m_commandLineOpeartionReady = false;

        /// <summary>
        /// Returns false without touching CAN when no command-line operation is pending. Otherwise
        /// it reopens CAN at the baud rate the mode needs and runs the operation, which normally
        /// ends the process.
        /// </summary>
        public bool ExecuteCommandLineCommands()
        {
            if (!CommandLineOperations.AnyCommandLineOperation) { return false; }
            ReInitCAN();
            PerformTestCanCommandLineOperations();
            return true;
        }

        /// <summary>
        /// Empty progress sink. It gives BlockTransfer's m_updateProgress a subscriber during
        /// command-line firmware transfers.
        /// </summary>
        public void UpdateProgressImp( UInt32 progress)
        {
        }

        private void PerformTestCanCommandLineOperations()
        {
            // Each call adds one more subscriber; the handler does nothing, so duplicates have no
            // visible effect.
            canOpenHandler.m_updateProgress += new UpdateProgress(UpdateProgressImp);
            string errorInfo = null;
            try
            {
                // All switch branches end in Environment_Exit. Control returns here only for
                // Undefined or None, or if Exit returns.
                PerformTestCanCommandLineOperations_Base();
            }
            catch (System.Exception ex)
            {
                errorInfo = ex.ToString();
                Console.WriteLine("PerformTestCanCommandLineOperations() Exception:\r\n{0}", errorInfo);
                // A number argument that does not parse is a bad argument (2); any other
                // exception means the command failed (1).
                Environment_Exit(ex is FormatException || ex is OverflowException ? 2 : 1);
            }
            // Blocks the caller until the operation marks itself ready. The success, error and
            // exception branches end in Environment_Exit before reaching that point.
            while (false == m_commandLineOpeartionReady)
            {
                // Polls every 40 ms. With no operation the flag is never set, so the wait lasts
                // until something else ends the process.
                System.Threading.Thread.Sleep(40);
            }
        }

        /// <summary>
        /// Path of the firmware file, passed through a field because CanWifiUpgraderThread takes no
        /// argument.
        /// </summary>
        private string textBox6_Text;//Device to upload
        /// <summary>
        /// Overwritten by every file check, so it holds the size of the last file checked.
        /// FirmwareUpgradeThread_CmdLine uses it as the transfer length.
        /// </summary>
        private long filesize;

        public Thread CanWifiUpgraderMonitor = null;
        public Thread CanWifiUpgraderBytesMonitor = null;
        /// <summary>
        /// Volatile because the worker threads set it and the monitor threads poll it. True only
        /// while a WiFi upload method is running.
        /// </summary>
        public volatile bool serrunning = false;
        public Thread CanWifiLuaMonitor = null;
        public Thread CanWifiLuaBytesMonitor = null;

        /// <summary>
        /// Created fresh for each firmware upgrade and read by both the worker and the monitor
        /// thread.
        /// </summary>
        private CrossFireIXTool.WifiUpgrader CanWifiUpgrader = null;
        /// <summary>
        /// Created by the script upgrade or, if still null, by GetMac, which needs only its MAC
        /// query.
        /// </summary>
        private CrossFireIXTool.WifiLuaHandler CanWifiLuaHandler = null;

        /// <summary>
        /// Backing field of cmdline_fw_upgrade_result; set it through that property so the failure
        /// counter stays in step.
        /// </summary>
        private bool m_cmdline_fw_upgrade_result = false;
        private int m_cmdline_fw_upgrade_result_false_count = 0;

        /// <summary>
        /// Open only during FirmwareUpgradeThread_CmdLine; GetBlockTransferDataEx reads from br_ex.
        /// </summary>
        private FileStream fs_ex = null;
        private BinaryReader br_ex = null;

        /// <summary>
        /// Passes the index and argument list to CommandLineOperations.GetArg unchanged.
        /// </summary>
        private static string GetArg(int index, string[] arguments = null)
        {
            return CommandLineOperations.GetArg(index, arguments);
        }

        /// <summary>
        /// Runs the operation in CommandLineOperations.CurrentCommandLineOperation and maps its
        /// outcome to a process exit code. Argument index 3 holds the first file path for every
        /// file-based operation.
        /// </summary>
        private void PerformTestCanCommandLineOperations_Base()
        {
            string errorInfo = null;
            CommandLineOperation cmdLineOperation = CommandLineOperations.CurrentCommandLineOperation;

            // Exit codes: 0 success, 1 operation failed, 2 bad or missing argument, 3 CAN could
            // not be brought into the needed state.
            const int EXITCODE_OK = 0;
            const int ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL = 1;
            const int ERROR_EXITCODE_ARGUMENTS = 2;
            const int ERROR_EXITCODE_INIT_CAN = 3;

            // WiFi baud values, passed as the subIndex byte of SendMessageBoot(0x1102, ...) and
            // used in the firmware timeout. User values are capped at 6 but have no lower bound.
            const int WIFI_BAUD_HIGH = 6;
            const int WIFI_BAUD_LOW = 5;

            switch (cmdLineOperation)
            {
                case CommandLineOperation.Undefined:
                case CommandLineOperation.None:
                    break;
                default:
                    // Copied to an array once so every branch reads the same argument snapshot.
                    string[] cmdLineArgs = CommandLineOperations.ArgvList.ToArray();

                    string fileName = GetArg(3, cmdLineArgs);
                    // The extension comparison is case-sensitive, so a path ending in ".BIN"
                    // counts as a bad argument.
                    bool fileOk = File.Exists(fileName) && Path.GetExtension(fileName).Equals(".bin");

                    switch (cmdLineOperation)
                    {
                        case CommandLineOperation.ProgramApplication:
                            {
                                if (fileOk)
                                {
                                    // Slot 1 becomes the sub-index of the block transfer to object
                                    // 0x1F50; the bootloader branch uses 2.
                                    uint slotApp = 1;
                                    if (true == UpdateApplication_CmdLine(fileName, slotApp))
                                    {
                                        Environment_Exit(EXITCODE_OK);
                                    }
                                    else
                                    {
                                        Environment_Exit(ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL);
                                    }
                                }
                                else
                                {
                                    Environment_Exit(ERROR_EXITCODE_ARGUMENTS);
                                }
                            }
                            break;
                        case CommandLineOperation.ProgramBootloader:
                            {
                                // Slot 2 targets the same 0x1F50 object as the application branch,
                                // but sub-index 2.
                                uint slotBoot = 2;

                                if (fileOk)
                                {
                                    if (true == UpdateApplication_CmdLine(fileName, slotBoot))
                                    {
                                        Environment_Exit(EXITCODE_OK);
                                    }
                                    else
                                    {
                                        Environment_Exit(ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL);
                                    }
                                }
                                else
                                {
                                    Environment_Exit(ERROR_EXITCODE_ARGUMENTS);
                                }
                            }
                            break;
                        case CommandLineOperation.ProgramWififirmware:
                            // Firmware defaults to the high WiFi baud value. An argument at index
                            // 4 overrides it only when exactly five arguments are given.
                            int baudrate = WIFI_BAUD_HIGH;
                            if (cmdLineArgs.Length == 5)
                            {
                                // Convert.ToInt32 throws FormatException or OverflowException on
                                // bad text; the caller turns those into exit code 2.
                                baudrate = System.Convert.ToInt32(cmdLineArgs[4]);
                                if (baudrate > WIFI_BAUD_HIGH)
                                {
                                    baudrate = WIFI_BAUD_HIGH;
                                }
                            }
                            if (fileOk)
                            {
                                if (UpgradeWifiFirmware_CmdLine(fileName, baudrate))
                                {
                                    Environment_Exit(EXITCODE_OK);
                                }
                                else
                                {
                                    Environment_Exit(ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL);
                                }
                            }
                            else
                            {
                                Environment_Exit(ERROR_EXITCODE_ARGUMENTS);
                            }
                            break;
                        case CommandLineOperation.ProgramWifiluascripts:
                            // Script upload needs three existing .lua files at argument indexes 3,
                            // 4 and 5, all checked before anything is sent.
                            string path1 = GetArg(3, cmdLineArgs);
                            string path2 = GetArg(4, cmdLineArgs);
                            string path3 = GetArg(5, cmdLineArgs);
                            bool filesOk = File.Exists(path1) && Path.GetExtension(path1).Equals(".lua") &&
                                           File.Exists(path2) && Path.GetExtension(path2).Equals(".lua") &&
                                           File.Exists(path3) && Path.GetExtension(path3).Equals(".lua");
                            if (filesOk)
                            {
                                // Scripts default to the low WiFi baud value. A seventh argument
                                // (index 6) overrides it whenever at least seven arguments are
                                // given.
                                baudrate = WIFI_BAUD_LOW;
                                if (7 <= cmdLineArgs.Length)
                                {
                                    baudrate = System.Convert.ToInt32(cmdLineArgs[6]);
                                    if (baudrate > WIFI_BAUD_HIGH)
                                    {
                                        baudrate = WIFI_BAUD_HIGH;
                                    }
                                }
                                if (UpgradeWifiLuaApplication_CmdLine(path1, path2, path3, baudrate))
                                {
                                    Environment_Exit(EXITCODE_OK);
                                }
                                else
                                {
                                    Environment_Exit(ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL);
                                }
                            }
                            else
                            {
                                Environment_Exit(ERROR_EXITCODE_ARGUMENTS);
                            }
                            break;
                        // Order matters: send 0x555, wait, reopen CAN, wait, then send the 0x1102
                        // write with the low baud value and put the module in normal mode before
                        // asking for the MAC.
                        case CommandLineOperation.GetMac:
                            try
                            {
                                canOpenHandler.SendRawMessage(0x555);//Go to Boot session
                                System.Threading.Thread.Sleep(100);
                                ReInitCAN();
                                System.Threading.Thread.Sleep(100);
                                canOpenHandler.SendMessageBoot(0x1102, (byte)WIFI_BAUD_LOW);
                                SetWifiModuleMode("normal");
                            }
                            catch (System.Exception ex)
                            {
                                errorInfo = ex.ToString();
                                // Any failure while preparing the module ends the process with the
                                // CAN-init exit code before the MAC is queried.
                                Environment_Exit(ERROR_EXITCODE_INIT_CAN);
                            }

                            if (null == CanWifiLuaHandler)
                            {
                                CanWifiLuaHandler = new CrossFireIXTool.WifiLuaHandler(canOpenHandler);
                            }
                            // A null result is printed and written to the file, then mac.Contains
                            // throws; the outer handler turns that into exit code 1.
                            string mac = CanWifiLuaHandler.GetMAC();
                            Console.WriteLine(mac);
                            string exePath = (new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
                            // The file sits next to the running executable and is written before
                            // the result is judged, so failure text also lands in it.
                            string macFilePath = Path.Combine(Path.GetDirectoryName(exePath), "IX_MAC.txt");
                            System.IO.File.WriteAllText(macFilePath, mac);
                            // Checked before the empty case, so any reply containing "FAILED"
                            // gives exit code 1 and an empty reply gives 2.
                            if (mac.Contains("FAILED"))
                            {
                                Environment_Exit(ERROR_EXITCODE_COMMAND_NOT_SUCCESSFULL);
                            }
                            else if (string.IsNullOrEmpty(mac))
                            {
                                Environment_Exit(ERROR_EXITCODE_ARGUMENTS);
                            }
                            else
                            {
                                Environment_Exit(EXITCODE_OK);
                            }

                            // Reached only if Environment_Exit returns; it releases the wait loop
                            // in PerformTestCanCommandLineOperations.
                            m_commandLineOpeartionReady = true;
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// All exits from this class go through CommandLineOperations.Exit, so that class owns
        /// process shutdown.
        /// </summary>
        private static void Environment_Exit(int exitCode)
        {
            CommandLineOperations.Exit(exitCode);
        }

        #region Reinit of CAN
        private static CanDriverSelected CanDriverSelected { get { return EnvironmentSettings.CanDriverSelected; } }

        /// <summary>
        /// Maps the configured driver to the name ReInitCAN_Base compares against. Any unlisted
        /// setting falls back to "VCI3".
        /// </summary>
        private static string CanComboStr
        {
            get {
                switch (CanDriverSelected)
                {
                    case CanDriverSelected.IxxatVci3:
                        return "VCI3";
                    case CanDriverSelected.IxxatVci4:
                        return "VCI4";
                    case CanDriverSelected.SimCan:
                        return "SimCan";
                    default:
                        return "VCI3";
                }
            }
        }

        /// <summary>
        /// Driver name for the next ReInitCAN_Base; ReInitCAN refreshes it from the settings before
        /// each reinit.
        /// </summary>
        private string comboBox1_Text = string.Empty;
        private uint m_net = 1;

        /// <summary>
        /// Overwritten by every ReInitCAN_Base: 1000K in test-CAN command-line mode, otherwise
        /// 250K.
        /// </summary>
        private int m_baudRate = default_baudrate;

        /// <summary>
        /// Exceptions are printed and swallowed. Callers learn the outcome only from IsInitialized
        /// or the traced label text.
        /// </summary>
        public void ReInitCAN()
        {
            comboBox1_Text = CanComboStr;
            try
            {
                ReInitCAN_Base();
            }
            catch (System.Exception ex)
            {
                string error = ex.ToString();
                string info = string.Format("ReInitCAN() Exception => {0}", error);
                Console.WriteLine(info);
            }
        }

        /// <summary>
        /// Close runs first so the old threads and driver stop before a new driver is opened with
        /// the mode's baud rate.
        /// </summary>
        private void ReInitCAN_Base()
        {
            try
            {
                bool res = true;
                // Also stops any load test, sync, block server or Supervision thread, so ReInitCAN
                // ends all of them.
                canOpenHandler.Close();

                bool cmdLineTestCanBaud = CommandLineOperations.TestCanModeForCmdLineOp;
                // TestCanModeForCmdLineOp decides the rate. UpdateApplication_CmdLine sets it
                // before its second reinit to switch to 1000K.
                m_baudRate = cmdLineTestCanBaud ? CommandLineOperations.BAUDRATE_1000_K : CommandLineOperations.BAUDRATE_250_K;

                // If the name matches none of the three branches, res stays true and no driver is
                // opened, while the label still says OK.
                if (comboBox1_Text == "VCI3")
                {
                    res = canOpenHandler.Init(new VCIDriver(), m_baudRate, m_net);
                }
                else if (comboBox1_Text == "VCI4")
                {
                    res = canOpenHandler.Init(new VCI4Driver(), m_baudRate, m_net);
                }
                else if (comboBox1_Text == "SimCan")
                {
                    res = canOpenHandler.Init(new SimCanDriver(), m_baudRate, m_net);
                }

                if (res == false)
                {
                    this.SetLabelText1("CAN init failed");
                }
                else
                {
                    this.SetLabelText1("CAN init OK");
                }
            }
            catch (System.Exception ex)
            {
                string error = ex.ToString();
                Console.WriteLine("ReInitCAN_Base() exception=>\r\n{0}", error);
                this.SetLabelText1("CAN init Failed");
            }
        }
        #endregion //Reinit of CAN

        /// <summary>
        /// Sends to node 1. Empty path, empty file and closed CAN each show a blocking dialog and
        /// return false before any frame is sent.
        /// </summary>
        private bool UpdateApplication_CmdLine(string filename, uint slot)
        {
            uint id = 1;
            if (filename == "")
            {
                MessageBox.Show("No file selected", "FirmwareUpgrade");
                return false;
            }

            FileInfo fileInfo = new FileInfo(filename);
            filesize = fileInfo.Length;
            if (filesize == 0)
            {
                MessageBox.Show("Empty file", "FirmwareUpgrade");
                return false;
            }
            if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return false;
            }

            // Only when the mode calls for a switch and the bus currently runs at 250K. The node
            // is sent to the test protocol, the mode flag is set, and CAN is reopened at 1000K
            // before the boot jump.
            bool useTestCanJumpForUploadImplJumpPart = CommandLineOperations.TestCanModeAfterSwitch && m_baudRate == CommandLineOperations.BAUDRATE_250_K;

            if (useTestCanJumpForUploadImplJumpPart)
            {
                canOpenHandler.SendCANopenJumpToTestCan();
                DelayExecutionSoThingsHaveTimeToBecomeStable(SelectedDelay.PostTestCanJump);

                // Setting this before ReInitCAN makes ReInitCAN_Base choose the 1000K rate.
                CommandLineOperations.TestCanModeForCmdLineOp = true;

                ReInitCAN();
                DelayExecutionSoThingsHaveTimeToBecomeStable(SelectedDelay.PostSwitchToTestCanBaudrate);
            }

            // The setter counts this reset as a failure, so the counter starts at one or more
            // here.
            cmdline_fw_upgrade_result = false;
            // In test-CAN mode the boot request is the raw 0x555 frame. Otherwise it is the
            // jump-to-boot write addressed to node 1.
            if (CommandLineOperations.TestCanModeForCmdLineOp)
            {
                canOpenHandler.SendRawMessage(0x555);//Go to Boot session
                DelayExecutionSoThingsHaveTimeToBecomeStable(SelectedDelay.PostBootJump);
            }
            else
            {
                canOpenHandler.SendCANopenJumpToBoot(1);
                DelayExecutionSoThingsHaveTimeToBecomeStable(SelectedDelay.PostBootJump);
            }


            // Runs on the calling thread, so the result field is final when it returns.
            FirmwareUpgradeThread_CmdLine(filename, slot, id);
            return cmdline_fw_upgrade_result;
        }

        /// <summary>
        /// Names the pause points in the upgrade sequence; GetSelectedSleepDelay maps each to
        /// milliseconds.
        /// </summary>
        private enum SelectedDelay
        {
            PostBootJump,
            PostTestCanJump,
            PostSwitchToTestCanBaudrate
        }

        /// <summary>
        /// Blocks the calling thread for the selected time.
        /// </summary>
        private static void DelayExecutionSoThingsHaveTimeToBecomeStable(SelectedDelay selectedDelay)
        {
            int sleepInterval = GetSelectedSleepDelay(selectedDelay);
            System.Threading.Thread.Sleep(sleepInterval);
        }

        /// <summary>
        /// Global override for all pauses: 0 or any unlisted value keeps the per-case times, 1
        /// gives 2000 ms, 2 gives 500 ms. With 2 every pause lasts 500 ms.
        /// </summary>
        private static int DefensiveDelaySelection = 2;

        /// <summary>
        /// Takes the per-case time first (400 ms for each listed case, 1000 ms for anything else),
        /// then lets DefensiveDelaySelection replace it. Example: PostBootJump gives 400, which
        /// becomes 500 under selection 2.
        /// </summary>
        private static int GetSelectedSleepDelay(SelectedDelay selectedDelay)
        {
            int? sleepInterval;
            sleepInterval = null;
            switch (selectedDelay)
            {
                case SelectedDelay.PostBootJump:
                    sleepInterval = 400;
                    break;
                case SelectedDelay.PostTestCanJump:
                    sleepInterval = 400;
                    break;
                case SelectedDelay.PostSwitchToTestCanBaudrate:
                    sleepInterval = 400;
                    break;
            }
            if (!sleepInterval.HasValue)
            {
                sleepInterval = 1000;
            }

            switch (DefensiveDelaySelection)
            {
                default:
                case 0:
                    break;
                case 1:
                    sleepInterval = 2000;
                    break;
                case 2:
                    sleepInterval = 500;
                    break;
            }

            return sleepInterval.Value;
        }



        /// <summary>
        /// Enables the console line SetLabelText9 prints on each status change.
        /// </summary>
        public static bool TraceWiFiLoadStatus = true;

        /// <summary>
        /// Resets the result and validates the file and CAN, returning false with a dialog on each
        /// check. It then switches the module to programming mode and runs the upload on a worker
        /// thread watched by a monitor thread.
        /// </summary>
        private bool UpgradeWifiFirmware_CmdLine(string filename, int baudrate)
        {
            cmdline_fw_upgrade_result = false;
            if (filename == "")
            {
                MessageBox.Show("No file selected", "FirmwareUpgrade");
                return false;
            }

            FileInfo fileInfo = new FileInfo(filename);
            filesize = fileInfo.Length;
            if (filesize == 0)
            {
                MessageBox.Show("Empty file", "FirmwareUpgrade");
                return false;
            }
            if (!canOpenHandler.IsInitialized())
            {
                MessageBox.Show("CAN not initialized!");
                return false;
            }
            // Timeout in minutes is 9 minus the baud value: 6 gives 3 minutes, 5 gives 4. A lower
            // value leaves more time.
            TimeSpan timeout = new TimeSpan(0, 6 - baudrate + 3, 0);

            SetButtonsWifiDownloading(true);
            this.SetLabelText12("");
            this.SetLabelText13("");
            this.SetLabelText9("Status: PREPARING FIRMWARE UPLOAD\r\n");
            // Created before the bus is reopened and handed this handler, which ReInitCAN then
            // reinitialises in place.
            CanWifiUpgrader = new CrossFireIXTool.WifiUpgrader(canOpenHandler);
            // Order matters: 0x555, wait, reopen CAN, wait, then the 0x1102 write carrying the
            // baud value, before programming mode is set.
            canOpenHandler.SendRawMessage(0x555);//Go to Boot session
            Thread.Sleep(100);
            ReInitCAN();
            Thread.Sleep(100);
            canOpenHandler.SendMessageBoot(0x1102, (ushort)baudrate);

            SetWifiModuleMode("programming");
            textBox6_Text = filename;
            // Zeroing the counter first means the following false assignment leaves it at one.
            m_cmdline_fw_upgrade_result_false_count = 0;
            cmdline_fw_upgrade_result = false;

            // The worker starts first, and the 100 ms pause gives it time to set serrunning.
            // Otherwise the monitor could see false, stop at once and record a failure.
            CanWifiUpgraderMonitor = new Thread(new ThreadStart(CanWifiUpgraderThread));
            CanWifiUpgraderMonitor.Start();

            System.Threading.Thread.Sleep(100);

            CanWifiUpgraderBytesMonitor = new Thread(new ThreadStart(CanWifiUpgraderBytesMonitorThread));
            CanWifiUpgraderBytesMonitor.Start();

            // Each Join waits up to the timeout, so the call can block for twice that. Threads
            // still running after a timeout keep going, and the result may not be final yet.
            CanWifiUpgraderBytesMonitor.Join(timeout);
            CanWifiUpgraderMonitor.Join(timeout);

            // Set by the monitor thread: true only when the upgrader's final State equals
            // "FINISHED".
            return cmdline_fw_upgrade_result;
        }

        /// <summary>
        /// These label setters print only when TraceLabelText is set. The command-line build has no form
        /// behind them.
        /// </summary>
        private void SetLabelText1(string text)
        {
            // Prints with a "TR:" prefix only when TraceLabelText is set; otherwise the text is
            // dropped.
            if (TraceLabelText) Console.WriteLine("TR:{0}", text);
        }

        private void SetLabelText12(string text)
        {
            if (TraceLabelText) Console.WriteLine("TR:{0}", text);
        }

        private void SetLabelText13(string text)
        {
            if (TraceLabelText) Console.WriteLine("TR:{0}", text);
        }

        /// <summary>
        /// Initial m_baudRate before any ReInitCAN_Base replaces it.
        /// </summary>
        private static int default_baudrate = CommandLineOperations.BAUDRATE_1000_K;

        /// <summary>
        /// Enables the console lines in the cmdline_fw_upgrade_result setter.
        /// </summary>
        private static bool TraceBpDebug = false;

        /// <summary>
        /// Last status text shown; null until the first SetLabelText9 call.
        /// </summary>
        private string m_wifiLoadStatus = null;

        /// <summary>
        /// Updates given related label with given text. 
        /// Prints info if new text is not equal to previous text.
        /// </summary>
        /// <param name="text"></param>
        private void SetLabelText9(string text)
        {
            // The first call compares against "Status: IDLE", so a first status of exactly that
            // text prints nothing.
            if (m_wifiLoadStatus == null) { m_wifiLoadStatus = "Status: IDLE"; }

            bool bSameText = m_wifiLoadStatus.Equals(text);
            bool bDiff = !bSameText;

            // Prints and stores only on change. The monitor threads call this every 10 ms with the
            // same text, and this keeps the log short.
            if (bDiff)
            {
                if (TraceWiFiLoadStatus) Console.WriteLine("WiFiLoadStatus: {0}             => {1}", m_wifiLoadStatus, text);
                m_wifiLoadStatus = text;
            }
        }

        /// <summary>
        /// Disables/enables buttons related to download/open files.
        /// </summary>
        /// <param name="downloadOngoing"></param>
        private void SetButtonsWifiDownloading(bool downloadOngoing)
        {

        }

        /// <summary>
        /// Every file must pass CheckFile. If CAN is closed it returns false with no dialog, unlike
        /// the firmware path.
        /// </summary>
        private bool UpgradeWifiLuaApplication_CmdLine(string path1, string path2, string path3, int baudrate)
        {
            if (!CheckFile(path1, "Wifi LUA Application Upgrade") ||
                !CheckFile(path2, "Wifi LUA Application Upgrade") ||
                !CheckFile(path3, "Wifi LUA Application Upgrade"))
            {
                return false;
            }
            if (!canOpenHandler.IsInitialized())
            {
                return false;
            }

            SetButtonsWifiDownloading(true);
            this.SetLabelText12("");
            this.SetLabelText13("");
            this.SetLabelText9("Status: PREPARING UPLOAD OF LUA SCRIPTS\r\n");
            string[] paths = { path1, path2, path3 };
            // The handler gets this instance and the three paths; UploadFiles on the worker thread
            // sends them.
            CanWifiLuaHandler = new CrossFireIXTool.WifiLuaHandler(canOpenHandler, paths);


            try
            {
                // Same preparation as firmware upload, but the module ends in normal mode instead
                // of programming mode.
                canOpenHandler.SendRawMessage(0x555);//Go to Boot session
                Thread.Sleep(100);
                ReInitCAN();
                Thread.Sleep(100);
                canOpenHandler.SendMessageBoot(0x1102, (ushort)baudrate);
                //Set mode to normal interface
                SetWifiModuleMode("normal");
                cmdline_fw_upgrade_result = false;

                CanWifiLuaMonitor = new Thread(new ThreadStart(CanWifiLuaThread));
                CanWifiLuaMonitor.Start();

                System.Threading.Thread.Sleep(100);

                CanWifiLuaBytesMonitor = new Thread(new ThreadStart(CanWifiLuaBytesMonitorThread));
                CanWifiLuaBytesMonitor.Start();

                // Each Join waits up to one minute, so the call may block for up to two minutes.
                TimeSpan timeout = new TimeSpan(0, 1, 0);

                CanWifiLuaBytesMonitor.Join(timeout);
                CanWifiLuaMonitor.Join(timeout);

                return cmdline_fw_upgrade_result;
            }
            catch (System.Exception ex)
            {
                // Any exception during preparation or thread start shows a dialog and counts as
                // failure.
                MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// Maps "programming" to 3 and "normal" to 2. Any other text throws before a frame is sent.
        /// The mode value then goes out as the sub-index of a write to 0x1100, after a fixed 0, 2,
        /// 1, 0 sequence with pauses.
        /// </summary>
        private void SetWifiModuleMode(string mode)
        {

            UInt16 modeValue = 0;
            if (mode == "programming")
            {
                modeValue = 0x3;
            }
            else if (mode == "normal")
            {
                modeValue = 0x2;
            }
            else
            {
                throw new Exception("Invalid WiFi mode: " + mode + ", expected \"programming\" or \"normal\" mode");
            }

            // The pauses between frames are part of the sequence; sending the frames back to back
            // would change the timing the module sees.
            Thread.Sleep(100);
            canOpenHandler.SendMessageBoot(0x1100, 0x0);
            canOpenHandler.SendMessageBoot(0x1100, 0x2);
            Thread.Sleep(50);
            canOpenHandler.SendMessageBoot(0x1100, 0x1);
            Thread.Sleep(50);

            canOpenHandler.SendMessageBoot(0x1100, 0x0);
            canOpenHandler.SendMessageBoot(0x1100, modeValue);
            Thread.Sleep(50);
        }

        /// <summary>
        /// Returns false with a dialog titled caption for an empty path or an empty file. A null or
        /// missing path throws inside the try, which is caught and reported. Sets filesize as a
        /// side effect.
        /// </summary>
        private bool CheckFile(string filePath, string caption)
        {
            if (filePath == "")
            {
                MessageBox.Show("No file selected", caption);
                return false;
            }

            try
            {
                // FileInfo.Length throws FileNotFoundException for a missing file, which lands in
                // the catch.
                FileInfo fileInfo = new FileInfo(filePath);
                filesize = fileInfo.Length;
                if (filesize == 0)
                {
                    MessageBox.Show("Empty file", caption);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("File check failed: " + ex.Message, caption);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wraps the result field. Each false assignment raises
        /// m_cmdline_fw_upgrade_result_false_count and each true one resets it to zero. The count
        /// only drives trace output.
        /// </summary>
        private bool cmdline_fw_upgrade_result
        {
            get
            {
                return m_cmdline_fw_upgrade_result;
            }
            set
            {
                m_cmdline_fw_upgrade_result = value;
                if (!value)
                {
                    m_cmdline_fw_upgrade_result_false_count += 1;
                    if (m_cmdline_fw_upgrade_result_false_count > 1)
                    {
                        if (TraceBpDebug) Console.WriteLine("BP Error cmdline");
                    }
                }
                else
                {
                    m_cmdline_fw_upgrade_result_false_count = 0;
                    if (TraceBpDebug) Console.WriteLine("BP OK cmdline");
                }
            }
        }
        #endregion //CommandLine
        /// <summary>
        /// Formats the first size bytes as unpadded lowercase hex. The comma test uses the whole
        /// array's length, so with size below the length a trailing comma appears. Example:
        /// {0x0A,0xFF}, size 2 gives "hex[] { a, ff } ". A size above the length throws.
        /// </summary>
        public string PrintBytes(Byte[] byteArray, int size)
        {
            StringBuilder sb = new StringBuilder("hex[] { ");
            for (int i = 0; i < size; i++)
            {
                Byte b = byteArray[i];
                sb.Append(Convert.ToString(b, 16));
                if (i < byteArray.Length - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append(" } ");
            return sb.ToString();
        }

        /// <summary>
        /// Appends the label and hex dump as one line to a fixed file path.
        /// </summary>
        private void log(string str, byte[] bytes, int size)
        {
            System.IO.File.AppendAllText(@"C:\Temp\IXTool2.txt", str + PrintBytes(bytes, size) + "\r\n");
        }

        /// <summary>
        /// Always true, so BlockTransfer continues to the data phase.
        /// </summary>
        private bool StartBlockTransferEx()
        {
            return true;
        }

        /// <summary>
        /// Supplies one file byte per call to BlockTransfer. Reading past the end throws
        /// EndOfStreamException.
        /// </summary>
        private byte GetBlockTransferDataEx()
        {
            return br_ex.ReadByte();
        }

        /// <summary>
        /// Opens the file, block-downloads filesize bytes to object 0x1F50 at sub-index slot on
        /// node id, and records success in cmdline_fw_upgrade_result. The reader is closed before
        /// the stream under it.
        /// </summary>
        private void FirmwareUpgradeThread_CmdLine(string fileName, uint slot, uint id)//Thread
        {
            fs_ex = File.OpenRead(fileName);
            br_ex = new BinaryReader(fs_ex);
            // BlockTransfer pulls exactly filesize bytes through GetBlockTransferDataEx, so
            // filesize must match the file opened here.
            SENDRESULT res = canOpenHandler.BlockTransfer(0x1F50, slot, id, (uint)filesize, new GetMoreData(GetBlockTransferDataEx), new StartBlockTransfer(StartBlockTransferEx));
            if (res != SENDRESULT.RESULT_OK)
            {
                cmdline_fw_upgrade_result = false;
            }
            else
            {
                cmdline_fw_upgrade_result = true;
            }
            br_ex.Close();
            fs_ex.Close();
        }

        /// <summary>
        /// serrunning is true only while FlashUploadThread runs and is cleared on return or
        /// exception. The monitor loop ends on that change.
        /// </summary>
        private void CanWifiUpgraderThread()//Thread
        {
            try
            {
                serrunning = true;
                CanWifiUpgrader.FlashUploadThread(textBox6_Text);
                serrunning = false;
            }
            catch (System.Exception ex)
            {
                serrunning = false;
                MessageBox.Show("Exception:" + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Polls the upgrader every 10 ms while serrunning is true and copies its counters and
        /// state into the status setters. It then sets the result from the final State. DoEvents
        /// pumps window messages for this thread only.
        /// </summary>
        private void CanWifiUpgraderBytesMonitorThread()//Thread
        {
            SetButtonsWifiDownloading(true);
            while (serrunning == true)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(10);
                    this.SetLabelText12("Bytes sent: " + CanWifiUpgrader.BytesSent);
                    this.SetLabelText13("received: " + CanWifiUpgrader.BytesReceived);
                    this.SetLabelText9("Status: " + CanWifiUpgrader.State + "\r\n");
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }
            SetButtonsWifiDownloading(false);
            this.SetLabelText9("Status: " + CanWifiUpgrader.State + "\r\n");
            // Only the exact text "FINISHED" counts as success; any other final state gives false.
            if (CanWifiUpgrader.State.Equals("FINISHED"))
            {
                cmdline_fw_upgrade_result = true;
            }
            else
            {
                cmdline_fw_upgrade_result = false;
            }
        }

        /// <summary>
        /// serrunning is true only while UploadFiles runs and is cleared on return or exception.
        /// </summary>
        private void CanWifiLuaThread()//Thread
        {
            try
            {
                serrunning = true;
                CanWifiLuaHandler.UploadFiles();
                serrunning = false;
            }
            catch (System.Exception ex)
            {
                serrunning = false;
                MessageBox.Show("Exception:" + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Same polling and result rule as the firmware monitor, applied to the script handler.
        /// </summary>
        private void CanWifiLuaBytesMonitorThread()//Thread
        {
            SetButtonsWifiDownloading(true);
            while (serrunning == true)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(10);
                    this.SetLabelText12("Bytes sent: " + CanWifiLuaHandler.BytesSent);
                    this.SetLabelText13("received: " + CanWifiLuaHandler.BytesReceived);
                    this.SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }
            SetButtonsWifiDownloading(false);
            this.SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");
            if (CanWifiLuaHandler.State.Equals("FINISHED"))
            {
                cmdline_fw_upgrade_result = true;
            }
            else
            {
                cmdline_fw_upgrade_result = false;
            }
        }

        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each character 0 to 255 to one byte, so the
        /// dump shows the string's character codes.
        /// </summary>
        private void logstr(string str, string data)
        {
            Byte[] bytes1 = Encoding.GetEncoding(28591).GetBytes(data);
            System.IO.File.AppendAllText(@"C:\Temp\IXTool.txt", str + PrintBytes(bytes1, bytes1.Length) + "\r\n");
        }

        /// <summary>
        /// Starts the work on a pool task and returns at once; the results arrive through the
        /// callbacks. A second request started before the first ends replaces the callbacks the
        /// first one reports to.
        /// </summary>
        public void RequestInfo(RequestForInfoCommand command, object commandData, System.Action<object> resultCallback, System.Action<int> progressCallback)
        {
            Task task = new Task(() => RequestInfoThreaded(command, commandData, resultCallback, progressCallback));
            task.Start();
        }

        /// <summary>
        /// The callbacks are kept in fields because the FRAM helpers report progress and errors
        /// through them rather than through return values.
        /// </summary>
        private void RequestInfoThreaded(RequestForInfoCommand command, object commandData, System.Action<object> resultCallback, System.Action<int> progressCallback)
        {
            m_requestInfoResultCallback = resultCallback;
            m_requestInfoProgressCallback = progressCallback;
            m_percentTransferedReported = 0;

            switch (command)
            {
                case RequestForInfoCommand.IcmDataRead:
                    ReadIxFramIcmData();
                    break;
                case RequestForInfoCommand.IcmDataWrite:
                    WriteIxFramIcmData(commandData);
                    break;
                case RequestForInfoCommand.IxNodeIdBaudrateCommit:
                    IxNodeIdBaudrateCommit(commandData);
                    break;
            }

            // Cleared after the command so late progress or result calls go nowhere.
            m_requestInfoResultCallback = null;
            m_requestInfoProgressCallback = null;
        }

        /// <summary>
        /// Runs one phase chosen by commitData.Status. FirstCommunicationInitiative checks the
        /// node, reads and writes the node id, baud and pin-mask objects, then sends the reboot
        /// frame. ReConnectCommunicationInitiative finds the node again after a reset. Data of any
        /// other type is ignored.
        /// </summary>
        private void IxNodeIdBaudrateCommit(object commandData)
        {
            IxNodeIdBaudrateCommitData commitData = commandData as IxNodeIdBaudrateCommitData;
            if (commitData == null)
            {
                return;
            }

            uint currentNodeId = commitData.DeviceIdCANopen;
            Action<object> viewCallback = commitData.ViewCallback;
            IxNodeIdBaudrateCommitStatus status = commitData.Status;
            int baudrateIndex = commitData.BaudrateIndex;
            int baudrate = commitData.Baudrate;
            int nodeId = commitData.NodeId;
            int nodeIdPinMask = commitData.NodeIdPinMask;
            bool usingInputPinsForNodeId = commitData.UsingInputPinsForNodeId;
            // Baudrate is in kbit/s and BaudrateIndex must match it. Example: 250 maps to 3, so a
            // BaudrateIndex other than 3 stops with "Impl error (01)".
            int currBaudrateIndex = BaudrateToBaudrateIndex(baudrate);

            switch (status)
            {
                default:
                    break;
                case IxNodeIdBaudrateCommitStatus.FirstCommunicationInitiative:
                    if (baudrateIndex != currBaudrateIndex)
                    {
                        commitData.ErrorCallback("Impl error (01)");
                        return;
                    }

                    string version;
                    string bootVersion;
                    // The version read is the presence test. If it fails and reconnect is enabled,
                    // the reconnect sequence runs to find the node by its boot-up.
                    bool getVersRes = GetIxVersionInfo(currentNodeId, out version, out bootVersion);
                    if (getVersRes == false)
                    {
                        commitData.ErrorCallback("Can not find unit");
                        if (PerformReconnectWhenUintCanNotBeFound)
                        {
                            PerformReconnectForFindingNode(commitData);
                        }
                        return;
                    }
                    // All three objects are read before any write, so an unreadable node is left
                    // untouched.
                    uint? nodeIdOdValue = GetSdoValue(ODE.Node_ID_V_0x2010_00, currentNodeId);
                    uint? baudrateValue = GetSdoValue(ODE.Baudrate_V_0x2011_00, currentNodeId);
                    uint? maskValue = GetSdoValue(ODE.NodeIdPinsMask_V_0x2031_00, currentNodeId);
                    if (nodeIdOdValue == null)
                    {
                        commitData.ErrorCallback("Can not read info from unit (1)");
                        return;
                    }
                    if (baudrateValue == null)
                    {
                        commitData.ErrorCallback("Can not read info from unit (2)");
                        return;
                    }
                    if (maskValue == null)
                    {
                        commitData.ErrorCallback("Can not read info from unit (3)");
                        return;
                    }

                    // When input pins choose the node id, the stored node id is written as 0;
                    // otherwise the requested id is written.
                    uint nodeIdOdWriteValue = (uint)(usingInputPinsForNodeId ? 0 : nodeId);
                    uint baudrateWriteValue = (uint)baudrateIndex;
                    uint maskWriteValue = (uint)nodeIdPinMask;

                    // Writes are chained: each one runs only if the one before it succeeded.
                    bool nodeIdWriteOk = SetSdoValue(ODE.Node_ID_V_0x2010_00, currentNodeId, nodeIdOdWriteValue);

                    bool baudrateWriteOk = false;
                    bool maskWriteOk = false;
                    if (nodeIdWriteOk)
                    {
                        baudrateWriteOk = SetSdoValue(ODE.Baudrate_V_0x2011_00, currentNodeId, baudrateWriteValue);
                    }
                    if (baudrateWriteOk)
                    {
                        maskWriteOk = SetSdoValue(ODE.NodeIdPinsMask_V_0x2031_00, currentNodeId, maskWriteValue);
                    }

                    bool allWritesOk = nodeIdWriteOk && baudrateWriteOk != false && maskWriteOk != false;
                    if (!allWritesOk)
                    {
                        // Because of the chaining, one failed write also fails every later one.
                        // failCount is 1 only when the mask write alone failed. Example: node id
                        // ok and baud failed gives 2 and the generic message.
                        int failCount = 0;
                        if (!nodeIdWriteOk) failCount++;
                        if (!baudrateWriteOk) failCount++;
                        if (!maskWriteOk) failCount++;
                        if (1 == failCount)
                        {
                            commitData.ErrorCallback("Can not write info to unit (1)");
                        }
                        else
                        {
                            commitData.ErrorCallback("Can not write info to unit");
                        }
                        return;
                    }

                    // The frame is parsed from text and then retargeted: 1536 is 0x600, so node 5
                    // gives id 0x605.
                    StdCanMessage rebootMsg = (StdCanMessage)"0x601 | 2B 27 20 00 34 12 00 00 |";
                    rebootMsg.CanId = (UInt32)1536 + currentNodeId;

                    can.SendMessage(rebootMsg);

                    commitData.Status = IxNodeIdBaudrateCommitStatus.OkWrittenChangeToUnit;
                    commitData.StatusText = "Changes have been written to unit and it hass been re-booted";

                    // Reports OkWrittenChangeToUnit through the callback; the caller is expected
                    // to follow with the reconnect phase.
                    commitData.Callback();
                    break;
                case IxNodeIdBaudrateCommitStatus.ReConnectCommunicationInitiative:
                    PerformReconnect(commitData);
                    break;
            }

        }

        /// <summary>
        /// Switches the status to the reconnect phase and runs the sequence with the text for
        /// finding a missing node.
        /// </summary>
        private void PerformReconnectForFindingNode(IxNodeIdBaudrateCommitData commitData)
        {
            bool reconnectForFindingNode = true;
            commitData.Status = IxNodeIdBaudrateCommitStatus.ReConnectCommunicationInitiative;
            PerformReconnectWithBootupAutoDisabled(commitData, reconnectForFindingNode);
        }


        private void PerformReconnect(IxNodeIdBaudrateCommitData commitData)
        {
            bool reconnectForFindingNode = false;
            PerformReconnectWithBootupAutoDisabled(commitData, reconnectForFindingNode);
        }

        /// <summary>
        /// DisableUseBootupAuto is set for the length of the sequence and cleared when it returns
        /// normally.
        /// </summary>
        private void PerformReconnectWithBootupAutoDisabled(IxNodeIdBaudrateCommitData commitData, bool reconnectForFindingNode)
        {
            DisableUseBootupAuto = true;
            PerformReconnectSequence(commitData, reconnectForFindingNode);
            DisableUseBootupAuto = false;
        }

        /// <summary>
        /// Resets all nodes, takes the node id from the first boot-up frame seen within 800 ms,
        /// then tests the link three times: as it is, after a jump to boot, and after a jump back
        /// to the application. Each stage reports through the callbacks; the first failure stops
        /// the sequence.
        /// </summary>
        private void PerformReconnectSequence(IxNodeIdBaudrateCommitData commitData, bool reconnectForFindingNode)
        {
            const int sleepInterval = 800;
            commitData.StatusText = reconnectForFindingNode ? "Re-connecting with reset to find node" : "Re-connecting with new baudrate and node-id";
            commitData.Status = IxNodeIdBaudrateCommitStatus.ReConnectStarts;
            commitData.Callback();
            // Collection must start before the reset so boot-up frames sent right after it are
            // caught.
            PrepareBootupCollecting();
            ResetForReconnectNewBaudrate();

            System.Threading.Thread.Sleep(sleepInterval);
            // Taking the list also stops collection, so boot-ups after this point go to the normal
            // boot-up path.
            uint? nodeIdFoundFromBootUpReply = GetFirstNodeIdsFoundFromBootUpReply();
            if (!nodeIdFoundFromBootUpReply.HasValue)
            {
                commitData.ErrorCallback("Can not read bootup NodeId");
                return;
            }

            uint idDevice = nodeIdFoundFromBootUpReply.Value;
            // Ids below 10 show in decimal, others as two-digit hex: 7 gives "7", 10 gives "0x0A",
            // 127 gives "0x7F".
            string idDeviceStr = idDevice < 10 ? idDevice.ToString() : string.Format("0x{0}", idDevice.ToString("X").PadLeft(2, '0'));
            commitData.StatusText = string.Format("Re-connecting done and device node-id found. ID={0}", idDeviceStr);
            commitData.Status = IxNodeIdBaudrateCommitStatus.ReConnectReady;
            commitData.Callback();
            // Stores the found id so later phases address the node that actually answered.
            commitData.NodeId = (int)idDevice;

            string version;
            string bootVersion;
            bool getVersRes = GetIxVersionInfo(idDevice, out version, out bootVersion);
            if (!getVersRes)
            {
                commitData.ErrorCallback("Communication test1 failed");
                return;
            }

            // The pause after each jump gives the node time to restart before the next version
            // read.
            SendCANopenJumpToBoot(idDevice);
            System.Threading.Thread.Sleep(sleepInterval);

            bool getVersRes2 = GetIxVersionInfo(idDevice, out version, out bootVersion);
            if (!getVersRes2)
            {
                commitData.ErrorCallback("Communication test2 failed");
                return;
            }

            SendCANopenJumpToApp(idDevice);
            System.Threading.Thread.Sleep(sleepInterval);

            bool getVersRes3 = GetIxVersionInfo(idDevice, out version, out bootVersion);
            if (!getVersRes3)
            {
                commitData.ErrorCallback("Communication test3 failed");
                return;
            }

            // Both branches set the same status and differ only in the text shown.
            if (commitData.UsingInputPinsForNodeId)
            {
                commitData.StatusText = "Changes NodeId in App";
                commitData.Status = IxNodeIdBaudrateCommitStatus.ChangeNodeIdInApp;
                commitData.Callback();
            }
            else
            {
                commitData.StatusText = "Changes NodeId in App if needed";
                commitData.Status = IxNodeIdBaudrateCommitStatus.ChangeNodeIdInApp;
                commitData.Callback();
            }

        }

        /// <summary>
        /// Node id 0 in the NMT frame addresses every node on the bus.
        /// </summary>
        private void ResetForReconnectNewBaudrate()
        {
            uint idForResetCommand = 0;
            PerformMasterCommand(idForResetCommand, CANopenMasterCmd.ResetNode);
        }

        #region IxNodeIdBaudrateCommit
        /// <summary>
        /// BootupAutoFeaturesOn
        /// </summary>
        public static bool UseBootupAuto = false;
        /// <summary>
        /// Set during the reconnect sequence as a static flag.
        /// </summary>
        public static bool DisableUseBootupAuto = false;
        /// <summary>
        /// Read by Init to decide whether the driver is wrapped by MessageConsoleLog.
        /// </summary>
        public static bool UseCanLogInterface = false;

        /// <summary>
        /// When true, a failed first contact in the commit runs the reconnect sequence to find the
        /// node.
        /// </summary>
        private static bool PerformReconnectWhenUintCanNotBeFound = true;

        private object m_listBootupCollectingLock = new object();
        /// <summary>
        /// Non-null means boot-up frames are being collected. Null means they go to the
        /// UseBootupAuto path instead.
        /// </summary>
        private List<StdCanMessage> m_listBootupCollecting;

        /// <summary>
        /// Starts a fresh, empty collection, dropping any frames from an earlier one.
        /// </summary>
        private void PrepareBootupCollecting()
        {
            lock (m_listBootupCollectingLock)
            {
                m_listBootupCollecting = new List<StdCanMessage>();
            }
        }

        /// <summary>
        /// Called from Supervision for every frame with id 0x701 to 0x77F, whatever its state byte.
        /// The node id is the low 7 bits, so 0x705 gives 5.
        /// </summary>
        private void MonitorBootupMessages(StdCanMessage bootupMessage)
        {
            UInt32 targetID = (Convert.ToUInt32(bootupMessage.id) & 0x7f);

            bool wasCollecting = AddToBootupCollecting(bootupMessage);
            // When nothing is collecting and UseBootupAuto is on, the node id goes to the
            // application callback wrapped in a one-item tuple.
            if (!wasCollecting)
            {
                if (UseBootupAuto)
                {
                    Tuple<uint> bootupNodeIdInfo = new Tuple<uint>(targetID);
                    Action<object> appResultCallback = CommandRequestSource.AppResultCallback;
                    if (appResultCallback != null)
                    {
                        appResultCallback(bootupNodeIdInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the frame was stored, which happens only while a collection list
        /// exists.
        /// </summary>
        private bool AddToBootupCollecting(StdCanMessage bootupMessage)
        {
            bool wasCollecting = false;
            lock (m_listBootupCollectingLock)
            {
                if (m_listBootupCollecting != null)
                {
                    m_listBootupCollecting.Add(bootupMessage);
                    wasCollecting = true;
                }
            }
            return wasCollecting;
        }
        /// <summary>
        /// Takes and ends the current collection, then maps each frame to its node id in arrival
        /// order, keeping duplicates. Returns an empty list when nothing was collected.
        /// </summary>
        private List<uint> GetNodeIdsFoundFromBootUpReply()
        {
            List<StdCanMessage> bootupCollecting = GetBootupCollecting();
            List<uint> nodeIdList = new List<uint>();
            int count = bootupCollecting == null ? 0 : bootupCollecting.Count;
            if (count == 0)
            {
                return nodeIdList;
            }

            foreach (StdCanMessage bootupMessage in bootupCollecting)
            {
                UInt32 can_id = Convert.ToUInt32(bootupMessage.id);
                UInt32 targetID = (can_id & 0x7f);
                nodeIdList.Add(targetID);
            }

            return nodeIdList;
        }

        /// <summary>
        /// Returns null when no boot-up frame arrived during the collection window.
        /// </summary>
        private uint? GetFirstNodeIdsFoundFromBootUpReply()
        {
            List<uint> nodeIdList = GetNodeIdsFoundFromBootUpReply();
            int count = nodeIdList == null ? 0 : nodeIdList.Count;
            if (count == 0)
            {
                return null;
            }

            return nodeIdList[0];
        }

        /// <summary>
        /// Takes the list and clears the field in one locked step, so no frame is added after the
        /// list has been handed out.
        /// </summary>
        private List<StdCanMessage> GetBootupCollecting()
        {
            List<StdCanMessage> listBootupCollecting;
            lock (m_listBootupCollectingLock)
            {
                listBootupCollecting = m_listBootupCollecting;
                if (listBootupCollecting != null)
                {
                    m_listBootupCollecting = null;
                }
            }
            return listBootupCollecting;
        }

        /// <summary>
        /// Starting FRAM address of the ICM data, set to 0x500 on first use.
        /// </summary>
        private static uint IcmFramStartAddr
        {
            get
            {
                if (m_icmFramStartAddr == null)
                {
                    m_icmFramStartAddr = 0x500;
                }
                return (uint)m_icmFramStartAddr;
            }
        }

        private static uint? m_icmFramStartAddr = null;

        /// <summary>
        /// Accepts only an IxIcmValues. Anything else returns an error banner through the result
        /// callback. On a successful write the same object is sent back as the result. On a failed
        /// write WriteFramMemory has already reported the error.
        /// </summary>
        private void WriteIxFramIcmData(object commandData)
        {
            bool commandDataFormatOk = (commandData == null) ? false : commandData is IxIcmValues;
            IxIcmValues commandDataReaded = (commandDataFormatOk == false) ? null : commandData as IxIcmValues;
            commandDataFormatOk = commandDataReaded != null;
            if (commandDataFormatOk == false)
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════════╗ " + "\r\n ║ ERROR Wrong format IX ICM data ║ " + "\r\n ╚════════════════════════════════╝ " + "\r\n");
                return;
            }

            uint startAddr = IcmFramStartAddr;// poor mans settings
            byte[] srcArea = commandDataReaded.TransferValues;
            bool writeRes = WriteFramMemory(startAddr, srcArea);
            if (writeRes)
            {
                SendRequestInfoResult(commandDataReaded);
            }
        }

        /// <summary>
        /// The read length comes from the default TransferValues of a new IxIcmValues; the copy
        /// serves as the receive buffer.
        /// </summary>
        private void ReadIxFramIcmData()
        {
            IxIcmValues iResult = new IxIcmValues();

            uint startAddr = IcmFramStartAddr;// poor mans settings
            byte[] byteArr = iResult.TransferValues.ToArray();
            // On failure ReadFramMemory has already sent an error banner, so nothing more is
            // reported here.
            bool readRes = ReadFramMemory(startAddr, byteArr);

            if (readRes)
            {
                iResult.TransferValues = byteArr;

                SendRequestInfoResult(iResult);
            }
        }
        private Action<object> m_requestInfoResultCallback;

        private Action<int> m_requestInfoProgressCallback;

        /// <summary>
        /// Does nothing when no progress callback is set.
        /// </summary>
        private void SendRequestInfoProgress(int percentProgress)
        {
            if (m_requestInfoProgressCallback != null)
            {
                m_requestInfoProgressCallback(percentProgress);
            }
        }

        /// <summary>
        /// Does nothing when no result callback is set. The callback receives either data or error
        /// text.
        /// </summary>
        private void SendRequestInfoResult(object requestInfoResult)
        {
            if (m_requestInfoResultCallback != null)
            {
                m_requestInfoResultCallback(requestInfoResult);
            }
        }

        /// <summary>
        /// Last percentage sent. A progress call goes out only when the rounded value changes.
        /// </summary>
        private int m_percentTransferedReported = 0;
        /// <summary>
        /// Turns on the "TR:" console output of the SetLabelText helpers.
        /// </summary>
        private static bool TraceLabelText = false;

        /// <summary>
        /// Reads 8192 bytes (half of 16 KiB) starting at FRAM address 0.
        /// </summary>
        private void ReadWholeFramMemoryFromIxUsingTestCanProtocol()
        {
            uint startAddr = 0;
            uint size = (16 * 1024)/2;
            ReadFramMemoryFromIxUsingTestCanProtocol(startAddr, size);
        }

        /// <summary>
        /// Asks for the two frequency values with a 0x207 frame about every 800 ms and prints a
        /// channel only when its value changes. It loops until a send fails or no reply arrives.
        /// </summary>
        private void ReadTestCanFrequencyUntilYouGetBlue()
        {
            CanDriverInterface canMain = can;
            // A temporary interface filtered to 0x207 keeps these replies apart from the main
            // receive path.
            CanDriverInterface tempCan = canMain.CreateTemporaryInterface();

            const UInt32 testRxCanId = 0x0207;

            tempCan.AddRxId(testRxCanId);
            float? ch1FreqFromTestCanPreviousReply = null;
            float? ch2FreqFromTestCanPreviousReply = null;

            StdCanMessage msgTestFreq = (StdCanMessage)"0x207 | 00 00 00 00 00 00 00 00";
            Stopwatch sw = FramRxStopwatch;
            int rxCount = 0;
            while (true)
            {
                bool txOk = tempCan.SendMessage(msgTestFreq);

                long rxCountBeforeWait = Globals.RxCount;
                if (txOk)
                {

                    UInt32 timeoutForRx = 400; //Timeout on waiting for SDO in ms
                    byte dataLenFromTestCanRx = 0;
                    Byte[] dataFromTestCanRx = null;
                    StdCanMessage msgRx;

                    sw.Restart();
                    // Each GetMessage waits up to 400 ms. The loop ends on the first 0x207 frame
                    // or once 1400 ms have passed on the stopwatch.
                    while (true)
                    {
                        bool rxOk = tempCan.GetMessage(out msgRx, timeoutForRx);

                        long rxCountDiff = Globals.RxCount - rxCountBeforeWait;
                        if (rxOk)
                        {
                            rxCount++;
                            if (msgRx.id != testRxCanId)
                            {
                                rxOk = false;
                            }
                            else
                            {
                                dataLenFromTestCanRx = (byte)msgRx.DataLen;
                                dataFromTestCanRx = msgRx.data;
                                break;
                            }
                        }

                        if (rxOk)
                        {
                            break;
                        }

                        if (sw.ElapsedMilliseconds > 1400)
                        {
                            if (!rxOk)
                            {
                                break;
                            }
                        }
                    }

                    UInt32? mappedCh1UIntFromTestCanReply = null;
                    UInt32? mappedCh2UIntFromTestCanReply = null;

                    if (dataFromTestCanRx != null)
                    {
                        // Bytes 0 to 3 carry channel 1 and bytes 4 to 7 channel 2.
                        UInt32 ch1UIntFromIxLoadTest = ToUInt(dataFromTestCanRx, 0);
                        UInt32 ch2UIntFromIxLoadTest = ToUInt(dataFromTestCanRx, 4);
                        mappedCh1UIntFromTestCanReply = ch1UIntFromIxLoadTest;
                        mappedCh2UIntFromTestCanReply = ch2UIntFromIxLoadTest;

                        float ch1FreqFlValue = ToFloat(dataFromTestCanRx, 0);
                        float ch2FreqFlValue = ToFloat(dataFromTestCanRx, 4);

                        // The first reply always prints, since a value never equals the initial
                        // null.
                        if (ch1FreqFlValue != ch1FreqFromTestCanPreviousReply)
                        {
                            Console.WriteLine("FreqChannel1={0} Hz", ch1FreqFlValue);
                            ch1FreqFromTestCanPreviousReply = ch1FreqFlValue;
                        }
                        if (ch2FreqFlValue != ch2FreqFromTestCanPreviousReply)
                        {
                            Console.WriteLine("FreqChannel2={0} Hz", ch2FreqFlValue);
                            ch2FreqFromTestCanPreviousReply = ch2FreqFlValue;
                        }
                    }
                    else
                    {
                        // A missing reply ends the whole loop, not only this round.
                        Console.WriteLine("FAIL RX ReadTestCanFrequencyUntilYouGetBlue()");
                        break;
                    }
                }
                else
                {
                    Console.WriteLine("FAIL TX ReadTestCanFrequencyUntilYouGetBlue()");
                    break;
                }

                System.Threading.Thread.Sleep(800);
            }

        }

        /// <summary>
        /// Get 32 bit unsigned int from byte array representing LSB value. Bytes are being indexed starting from LSB being index=0
        /// </summary>
        /// <param name="data"></param>
        /// <param name="startByteIndex"></param>
        /// <returns></returns>
        private static uint ToUInt(byte[] data, int startByteIndex)
        {
            // Returns 0 for a null or short array, a negative start, or a start whose four bytes
            // run past the end.
            int arrayLength = data == null ? 0 : data.Length;
            if (arrayLength < 4)
            {
                return 0;
            }
            if (startByteIndex < 0)
            {
                return 0;
            }
            int lastLegalIndex = arrayLength - 1;
            int lastIndexToTake = startByteIndex + 3;
            if (lastIndexToTake > lastLegalIndex)
            {
                return 0;
            }

            // The first byte becomes the most significant. Example: {0x12,0x34,0x56,0x78} from
            // index 0 gives 0x12345678.
            uint b0 = (uint)data[startByteIndex];
            uint b1 = (uint)data[startByteIndex+1];
            uint b2 = (uint)data[startByteIndex+2];
            uint b3 = (uint)data[startByteIndex+3];
            return b0 << 24 | b1 << 16 | b2 << 8 | b3;
        }

        private static float ToFloat(byte[] data, int startByteIndex)
        {
            // Same guards as ToUInt; failure gives 0.0f.
            int arrayLength = data == null ? 0 : data.Length;
            if (arrayLength < 4)
            {
                return 0;
            }
            if (startByteIndex < 0)
            {
                return 0;
            }
            int lastLegalIndex = arrayLength - 1;
            int lastIndexToTake = startByteIndex + 3;
            if (lastIndexToTake > lastLegalIndex)
            {
                return 0;
            }

            // Copies the four bytes in order into Byte1 to Byte4 and returns the struct's float
            // field f.
            FrequencyFloat fqf;
            fqf.f = 11f;
            fqf.Byte1 = data[startByteIndex + 0];
            fqf.Byte2 = data[startByteIndex + 1];
            fqf.Byte3 = data[startByteIndex + 2];
            fqf.Byte4 = data[startByteIndex + 3];
            return fqf.f;
        }

        private void ReadWriteFramTheEndUsingTestCanProtocol()
        {
            // Last address of the 8192-byte area, 8191. Each size tests the window that ends
            // there: size 20 covers 8172 to 8191, size 1 only 8191.
            uint startAddr = ((16 * 1024) / 2) - 1;

            for (uint size = 20; size >= 1; size--)
            {
                uint start = startAddr - (size - 1);
                ReadWriteFramTheEndUsingTestCanProtocol(start, size);
            }
        }

        /// <summary>
        /// Returns the same message object on every call. ReadOneFramPack writes each address into
        /// its data array, so reads share and change one template.
        /// </summary>
        private StdCanMessage FramTxReadMessage
        {
            get
            {
                return m_framTxReadMessage;
            }
        }

        private StdCanMessage FramTxWriteMessage
        {
            get
            {
                return m_framTxWriteMessage;
            }
        }

        /// <summary>
        /// Read requests use id 0x219 and write requests 0x21A; the replies come back on the same
        /// ids.
        /// </summary>
        private StdCanMessage m_framTxReadMessage = (StdCanMessage)"0x219 | 00 00 00 00 00 00 00 00";
        private StdCanMessage m_framTxWriteMessage = (StdCanMessage)"0x21A | 00 00 00 00 00 00 00 00";

        private Stopwatch m_framRxStopwatch = null;

        /// <summary>
        /// Created and started on first use and shared by all FRAM reply waits, which restart it.
        /// </summary>
        private Stopwatch FramRxStopwatch
        {
            get
            {
                if (m_framRxStopwatch == null)
                {
                    m_framRxStopwatch = new Stopwatch();
                    m_framRxStopwatch.Start();
                    m_framRxStopwatch.Restart();
                }
                return m_framRxStopwatch;
            }
        }

        /// <summary>
        /// Asks for 7 bytes at startAddr and copies reply bytes 1 to 7 into dst, which must hold at
        /// least 7. Returns true only for an 8-byte 0x219 reply whose byte 0 is 1.
        /// </summary>
        private bool ReadOneFramPack(CanDriverInterface canDevice, uint startAddr, ref byte[] dst, ref uint readCount)
        {
            if (dst == null)
            {
                dst = new byte[7];
            }

            StdCanMessage msgTestFramRead = FramTxReadMessage;
            byte[] data = msgTestFramRead.data;
            // The address goes high byte first: 0x0500 gives data[0]=0x05, data[1]=0x00. Only the
            // low 16 bits are sent.
            data[1] = (byte)(0xff & startAddr);
            data[0] = (byte)(0xff & (startAddr >> 8));

            int rxCount = 0;
            bool txOk = canDevice.SendMessage(msgTestFramRead);

            long rxCountBeforeWait = Globals.RxCount;

            Byte[] dataFromTestCanRx = null;
            int dataByteCountFromTestCanRx = 0;
            if (txOk)
            {
                UInt32 timeoutForRx = 400; //Timeout on waiting for SDO in ms
                Stopwatch sw = FramRxStopwatch;
                sw.Restart();
                bool rxOk;
                while (true)
                {
                    // From here the local refers to the received frame, not the shared template.
                    rxOk = canDevice.GetMessage(out msgTestFramRead, timeoutForRx);

                    long rxCountDiff = Globals.RxCount - rxCountBeforeWait;
                    if (rxOk)
                    {
                        rxCount++;
                        if (msgTestFramRead.id != 0x219)
                        {
                            rxOk = false;
                        }
                    }

                    if (rxOk)
                    {
                        break;
                    }

                    // Waits at most about 1400 ms in total, even though each receive may wait 400
                    // ms.
                    if (sw.ElapsedMilliseconds > 1400)
                    {
                        if (!rxOk)
                        {
                            break;
                        }
                    }
                }

                if (!rxOk)
                {
                    return false;
                }

                dataFromTestCanRx = msgTestFramRead.data;
                dataByteCountFromTestCanRx = msgTestFramRead.DataLen;
                // Any reply length other than 8 counts as no reply.
                if (dataByteCountFromTestCanRx != 8)
                {
                    rxOk = false;
                    dataFromTestCanRx = null;
                }
            }

            if (dataFromTestCanRx == null)
            {
                return false;
            }

            int ackDbg = dataFromTestCanRx[0];

            bool ack = ackDbg == 0x01 ? true : false;

            // Bytes are copied before the acknowledge is checked, so dst also holds the payload of
            // a rejected reply.
            dst[0] = dataFromTestCanRx[1];
            dst[1] = dataFromTestCanRx[2];
            dst[2] = dataFromTestCanRx[3];
            dst[3] = dataFromTestCanRx[4];
            dst[4] = dataFromTestCanRx[5];
            dst[5] = dataFromTestCanRx[6];
            dst[6] = dataFromTestCanRx[7];

            if (false == ack)
            {
                Console.WriteLine("ReadOneFramPack() NOT CORRECT TestCan() Reply");
                readCount = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Zero byte used to pad unused payload slots, set on first use.
        /// </summary>
        private static byte ZeroByte
        {
            get
            {
                if (false == m_zeroByte.HasValue)
                {
                    m_zeroByte = 0;
                }
                return (byte)m_zeroByte;
            }
        }

        private static byte? m_zeroByte = null;

        /// <summary>
        /// Writes up to 5 bytes at startAddr. The request carries the address in bytes 0 and 1
        /// (high byte first), the count in byte 2 and the data in bytes 3 to 7. Counts above 5 are
        /// cut to 5, and a null source becomes five zero bytes.
        /// </summary>
        private bool WriteOneFramPack(CanDriverInterface canDevice, uint startAddr, ref byte[] src, ref uint writeCount)
        {
            if (writeCount > 5)
            {
                writeCount = 5;
            }
            if (src == null)
            {
                src = new byte[5];
            }

            StdCanMessage msgTestFramWrite = FramTxWriteMessage;
            byte[] data = msgTestFramWrite.data;
            data[1] = (byte)(0xff & startAddr);
            data[0] = (byte)(0xff & (startAddr >> 8));
            data[2] = (byte)writeCount;

            // Slots beyond writeCount are zero. Example: count 3 sends src[0..2] in bytes 3 to 5
            // and zeros in bytes 6 and 7.
            data[3] = writeCount > 0 ? src[0] : ZeroByte;
            data[4] = writeCount > 1 ? src[1] : ZeroByte;
            data[5] = writeCount > 2 ? src[2] : ZeroByte;
            data[6] = writeCount > 3 ? src[3] : ZeroByte;
            data[7] = writeCount > 4 ? src[4] : ZeroByte;

            int rxCount = 0;
            bool txOk = canDevice.SendMessage(msgTestFramWrite);

            long rxCountBeforeWait = Globals.RxCount;

            Byte[] dataFromTestCanRx = null;
            int dataByteCountFromTestCanRx = 0;
            if (txOk)
            {
                UInt32 timeoutForRx = 400; //Timeout on waiting for SDO in ms
                Stopwatch sw = FramRxStopwatch;
                sw.Restart();
                bool rxOk;
                while (true)
                {
                    rxOk = canDevice.GetMessage(out msgTestFramWrite, timeoutForRx);

                    long rxCountDiff = Globals.RxCount - rxCountBeforeWait;
                    if (rxOk)
                    {
                        rxCount++;
                        if (msgTestFramWrite.id != 0x21A)
                        {
                            rxOk = false;
                        }
                    }

                    if (rxOk)
                    {
                        break;
                    }

                    // Same 1400 ms overall limit as the read path.
                    if (sw.ElapsedMilliseconds > 1400)
                    {
                        if (!rxOk)
                        {
                            break;
                        }
                    }
                }

                if (!rxOk)
                {
                    return false;
                }

                dataFromTestCanRx = msgTestFramWrite.data;
                dataByteCountFromTestCanRx = msgTestFramWrite.DataLen;
                if (dataByteCountFromTestCanRx != 8)
                {
                    rxOk = false;
                    dataFromTestCanRx = null;
                }
            }

            if (dataFromTestCanRx == null)
            {
                return false;
            }

            int ackDbg = dataFromTestCanRx[0];

            // Only byte 0 of the reply is checked; a value of 1 means the write was accepted.
            bool ack = ackDbg == 0x01 ? true : false;

            if (false == ack)
            {
                Console.WriteLine("ReadOneFramPack() NOT CORRECT TestCan() Reply");
                // A rejected write sets the caller's count to 0.
                writeCount = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// The bytes read are dropped; the result shows only on the console and through the request
        /// callbacks.
        /// </summary>
        private void ReadFramMemoryFromIxUsingTestCanProtocol(uint startAddr, uint size)
        {
            byte[] dstArea = new byte[size];
            bool readRes = ReadFramMemory(startAddr, dstArea);
        }

        /// <summary>
        /// Reads two 60-byte ranges (0x0444 to 0x047F and 0x04C4 to 0x04FF), writes a 60-character
        /// test string to both, and reads them back. Any read or write failure stops it with no
        /// message.
        /// </summary>
        private void ReadWriteIxFramDiagUnUsedParts()
        {
            const string testString = "123456789012345678901234567890123456789012345678901234567890";
            string part1 = ReadFramMemoryString(0x0444, 0x047F);
            string part2 = ReadFramMemoryString(0x04C4, 0x04FF);
            bool part1Ok = part1 != null;
            bool part2Ok = part2 != null;
            if (!part1Ok || !part2Ok)
            {
                return;
            }

            bool writeToPart1Ok = WriteFramMemoryString(0x0444, testString);
            bool writeToPart2Ok = WriteFramMemoryString(0x04C4, testString);
            if (!writeToPart1Ok || !writeToPart2Ok)
            {
                return;
            }

            string part1AfterWrite = ReadFramMemoryString(0x0444, 0x047F);
            string part2AfterWrite = ReadFramMemoryString(0x04C4, 0x04FF);

            bool part1AfterWriteOk = part1AfterWrite != null;
            bool part2AfterWriteOk = part2AfterWrite != null;
            if (!part1AfterWriteOk || !part2AfterWriteOk)
            {
                return;
            }

            // All four strings are compared, including the two read before the write. A failure is
            // reported unless both areas already held the test string.
            int failCount = 0;
            List<string> strList = new List<string> { part1, part2, part1AfterWrite, part2AfterWrite };
            foreach (string item in strList)
            {
                if (testString != item)
                {
                    failCount += 1;
                }
            }

            if (failCount > 0)
            {
                Console.WriteLine("TestFailed ReadWriteIxFramDiagUnUsedParts()");
            }
        }

        /// <summary>
        /// Builds size digits counting down to '1' at the end, so each digit gives its distance
        /// from the end modulo 10. Example: size 12 gives "210987654321".
        /// </summary>
        private static string GetNumberPatternKnownWriteString(uint size)
        {
            char[] chArr = new char[size];
            for (uint i = 0; i < size; i++)
            {
                uint cNegIndex = (size - 1) - i;
                uint c = cNegIndex + 1;
                chArr[i] = (char)('0' + c % 10);
            }
            return new string(chArr);
        }

        /// <summary>
        /// Reads the range, writes the known pattern and reads it back, stopping at the first
        /// failure. The readings are not compared. Size 0 returns at once.
        /// </summary>
        private void ReadWriteFramTheEndUsingTestCanProtocol(uint startAddr, uint size)
        {
            if (0 == size)
            {
                return;
            }
            // The end address is inclusive: start 8172 with size 20 ends at 8191.
            uint endAddr = startAddr + (size - 1);

            string strPartBeforeWrite = ReadFramMemoryString(startAddr, endAddr);
            bool strPartBeforeWriteOk = strPartBeforeWrite != null;
            if (!strPartBeforeWriteOk)
            {
                return;
            }

            string testString = GetNumberPatternKnownWriteString(size);
            bool writePartOk = WriteFramMemoryString(startAddr, testString);
            if (!writePartOk)
            {
                return;
            }
            string strPartAfterWrite = ReadFramMemoryString(startAddr, endAddr);
            bool strPartAfterWriteOk = strPartAfterWrite != null;
            if (!strPartAfterWriteOk)
            {
                return;
            }
        }

        /// <summary>
        /// Returns null when the read fails; otherwise IxIcmValues.ToStr turns the bytes into text.
        /// </summary>
        private string ReadFramMemoryString(uint startAddr, uint endAddr)
        {
            byte[] dataBuffer = ReadFramMemory(startAddr, endAddr);
            if (dataBuffer == null)
            {
                return null;
            }

            return IxIcmValues.ToStr(dataBuffer, 0);
        }

        /// <summary>
        /// A null or empty string, or one IxIcmValues.ToBytes turns into no bytes, gives false
        /// without any bus traffic.
        /// </summary>
        private bool WriteFramMemoryString(uint startAddr, string str)
        {
            int strLength = str == null ? 0 : str.Length;
            if (0 == strLength)
            {
                return false;
            }

            byte[] bytes = IxIcmValues.ToBytes(str, 0);
            int length = bytes == null ? 0 : bytes.Length;
            if (0 == length)
            {
                return false;
            }

            uint len = (uint)length;

            uint endAddr = startAddr + (len - 1);
            return WriteFramMemory(startAddr, bytes);
        }

        /// <summary>
        /// Reads an inclusive address range: 0x0444 to 0x047F is 60 bytes. Returns null when start
        /// is above end or the read fails.
        /// </summary>
        private byte[] ReadFramMemory(uint startAddr, uint endAddr)
        {
            uint size = 0;
            if (startAddr > endAddr)
            {
                return null;
            }

            size = 1 + (endAddr - startAddr);

            Byte[] dataBuffer = new byte[size];
            bool readRes = ReadFramMemory(startAddr, dataBuffer);
            if (!readRes)
            {
                return null;
            }

            return dataBuffer;
        }

        /// <summary>
        /// Reads dstArea.Length bytes from startAddr in 7-byte packs over a temporary interface
        /// filtered to 0x219. Progress is reported as it goes. Returns true only when every pack
        /// arrived; on failure an error banner goes to the result callback.
        /// </summary>
        private bool ReadFramMemory(uint startAddr, byte[] dstArea)
        {
            uint size = (uint)(dstArea == null ? 0 : dstArea.Length);

            CanDriverInterface canMain = can;
            CanDriverInterface tempCan = canMain.CreateTemporaryInterface();

            const UInt32 testFramRxCanId = 0x0219;

            tempCan.AddRxId(testFramRxCanId);

            // The pack count is rounded up: 60 bytes give 8 full packs plus one pack of 4, so 9
            // packs.
            uint packCount = size / 7;
            uint packCountMod = size % 7;
            if (packCountMod != 0)
            {
                packCount++;
            }

            uint offset = 0;
            Byte[] dataBuffer = new byte[7];
            uint packsDone = 0;
            uint nonFilledItemCount = 0;
            // With a zero-length buffer packCount is 0 and this wraps to uint.MaxValue; the
            // loop does not run and the read counts as successful.
            uint lastIndex = (packCount - 1);

            double percentPerStep = 100.0 / packCount;
            double percent = 0;

            for (uint i = 0; i < packCount; i++)
            {
                percent += percentPerStep;
                uint startAddrThisPack = startAddr + offset;
                bool isLast = lastIndex == i;
                uint readCount;
                if (isLast)
                {
                    if (packCountMod != 0)
                    {
                        readCount = packCountMod;
                    }
                    else
                    {
                        readCount = 7;
                    }
                }
                else
                {
                    readCount = 7;
                }

                // The pack address moves forward 7 per pack, so pack k reads startAddr + 7k.
                bool readRes = ReadOneFramPack(tempCan, startAddrThisPack, ref dataBuffer, ref readCount);

                // The first failed pack ends the read; later packs are not tried.
                if (!readRes)
                {
                    nonFilledItemCount += 1;
                    break;
                }
                percent += percentPerStep;
                // The percentage is rounded to the nearest whole number and sent only when it
                // changes.
                int roundedPercent = (int)(percent + 0.5);
                if (m_percentTransferedReported != roundedPercent)
                {
                    m_percentTransferedReported = roundedPercent;
                    SendRequestInfoProgress(m_percentTransferedReported);
                }

                packsDone += 1;
                // Only readCount bytes are copied, so the last pack's spare reply bytes are
                // dropped.
                for (uint jj = 0; jj < readCount; jj++)
                {
                    uint areaIndex = offset + jj;
                    if (areaIndex < size)
                    {
                        dstArea[areaIndex] = dataBuffer[jj];
                    }
                    else
                    {
                        nonFilledItemCount += 1;
                        Console.WriteLine("NOT EXPECTED ReadOneFramPack()");
                    }
                }
                offset += 7;
            }

            bool ok = (packsDone == packCount);

            // The temporary interface is released before any result is reported, whether the read
            // succeeded or not.
            canMain.DisconnectTemporaryInterface(tempCan);

            if (ok)
            {
                Console.WriteLine("FRAM READ OK!");
                return true;
            }

            // No pack at all and a partial read give different banners, so the caller can tell a
            // silent node from a broken transfer.
            if (packsDone == 0)
            {
                SendRequestInfoResult("\r\n ╔═══════════════════════════════╗ \r\n ║ ERROR No information received ║ \r\n ╚═══════════════════════════════╝ \r\n");
            }
            else
            {
                SendRequestInfoResult(
                    "\r\n ╔════════════════════════════════╗ " +
                    "\r\n ║ ERROR ICM-value transfer from  ║ " +
                    "\r\n ║ IX-unit failed.                ║ " +
                    "\r\n ╚════════════════════════════════╝ " +
                    "\r\n");
            }
            Console.WriteLine("FRAM READ  NOT OK!");
            return false;
        }

        /// <summary>
        /// Writes srcArea to startAddr in 5-byte packs over a temporary interface filtered to
        /// 0x21A. Progress and error reporting work as in ReadFramMemory. An empty source gives
        /// zero packs and reports success without sending anything.
        /// </summary>
        private bool WriteFramMemory(uint startAddr, byte[] srcArea)
        {
            uint size = (uint)(srcArea == null ? 0 : srcArea.Length);

            CanDriverInterface canMain = can;
            CanDriverInterface tempCan = canMain.CreateTemporaryInterface();

            const UInt32 testFramRxCanId = 0x021A;

            tempCan.AddRxId(testFramRxCanId);

            // The pack count is rounded up: 8 bytes give one pack of 5 and one of 3.
            uint packCount = size / 5;
            uint packCountMod = size % 5;
            if (packCountMod != 0)
            {
                packCount++;
            }

            uint offset = 0;
            Byte[] dataBuffer = new byte[5];
            uint packsDone = 0;
            uint nonFilledItemCount = 0;
            uint lastIndex = (packCount - 1);

            double percentPerStep = 100.0 / packCount;
            double percent = 0;

            for (uint i = 0; i < packCount; i++)
            {
                percent += percentPerStep;
                uint startAddrThisPack = startAddr + offset;
                bool isLast = lastIndex == i;
                uint readCount;
                if (isLast)
                {
                    if (packCountMod != 0)
                    {
                        readCount = packCountMod;
                    }
                    else
                    {
                        readCount = 5;
                    }
                }
                else
                {
                    readCount = 5;
                }

                // The shared 5-byte buffer keeps bytes from the previous pack. WriteOneFramPack
                // zero-fills slots beyond the count, so those stale bytes are never sent.
                for (uint jj = 0; jj < readCount; jj++)
                {
                    uint areaIndex = offset + jj;
                    if (areaIndex < size)
                    {
                        dataBuffer[jj] = srcArea[areaIndex];
                    }
                    else
                    {
                        nonFilledItemCount += 1;
                        Console.WriteLine("NOT EXPECTED WriteOneFramPack()");
                    }
                }

                bool readRes = WriteOneFramPack(tempCan, startAddrThisPack, ref dataBuffer, ref readCount);

                // The first rejected or unanswered pack ends the write; the bytes already sent
                // stay written.
                if (!readRes)
                {
                    nonFilledItemCount += 1;
                    break;
                }
                percent += percentPerStep;
                int roundedPercent = (int)(percent + 0.5);
                if (m_percentTransferedReported != roundedPercent)
                {
                    m_percentTransferedReported = roundedPercent;
                    SendRequestInfoProgress(m_percentTransferedReported);
                }

                packsDone += 1;
                offset += 5;
            }

            bool ok = (packsDone == packCount);

            canMain.DisconnectTemporaryInterface(tempCan);

            if (ok)
            {
                Console.WriteLine("FRAM WRITE OK!");
                return true;
            }

            if (packsDone == 0)
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════╗ \r\n ║ ERROR No information sent  ║ \r\n ╚════════════════════════════╝ \r\n");
            }
            else
            {
                SendRequestInfoResult(
                    "\r\n ╔════════════════════════════════╗ " +
                    "\r\n ║ ERROR ICM-value transfer to    ║ " +
                    "\r\n ║ IX-unit failed.                ║ " +
                    "\r\n ╚════════════════════════════════╝ " +
                    "\r\n");
            }
            Console.WriteLine("FRAM WRITE  NOT OK!");
            return false;
        }


        /// <summary>
        /// NOT thread safe. Call from thread, asynchronously.
        /// </summary>
        /// <param name="idDevice"></param>
        public void PerformTestCommunication(uint idDevice)
        {
            // Runs the test chosen by SelectedTest on a pool task and prints any exception.
            Task task = new Task(() =>
            {
                string errorInfo = null;
                try
                {
                    PerformTestCommunicationBase(idDevice);
                }
                catch (System.Exception ex)
                {
                    errorInfo = ex.ToString();
                    Console.WriteLine("ToggleIgnition() Exception:\r\n{0}", errorInfo);
                }
            });
            task.Start();

        }

        /// <summary>
        /// Picks the test PerformTestCommunicationBase runs; values without a case do nothing.
        /// </summary>
        private static int SelectedTest = 56;

        /// <summary>
        /// Same flag as DiagnosticReqInfo.TraceOn.
        /// </summary>
        public static bool TraceReadIxDiagInfo { get { return DiagnosticReqInfo.TraceOn; } }

        /// <summary>
        /// Runs on a pool task and returns at once; exceptions are printed.
        /// </summary>
        public void ToggleIgnition(uint idDevice)
        {
            Task task = new Task(() =>
            {
                string errorInfo = null;
                try
                {
                    ToggleIgnitionBase(idDevice);
                }
                catch (System.Exception ex)
                {
                    errorInfo = ex.ToString();
                    Console.WriteLine("ToggleIgnition() Exception:\r\n{0}", errorInfo);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Runs on a pool task and returns at once; exceptions are printed.
        /// </summary>
        public void ReadAllSdos(uint idDevice, ODEC readSelectionCategory)
        {
            Task task = new Task(() =>
            {
                string errorInfo = null;
                try
                {
                    ReadAllSdosBase(idDevice, readSelectionCategory);
                }
                catch (System.Exception ex)
                {
                    errorInfo = ex.ToString();
                    Console.WriteLine("ReadAllSdos() Exception:\r\n{0}", errorInfo);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Runs on a pool task and returns at once; exceptions are printed.
        /// </summary>
        public void SendSync(uint idDevice, int? count)
        {
            Task task = new Task(() =>
            {
                string errorInfo = null;
                try
                {
                    SendSyncBase(idDevice, count);
                }
                catch (System.Exception ex)
                {
                    errorInfo = ex.ToString();
                    Console.WriteLine("SendSync() Exception:\r\n{0}", errorInfo);
                }
            });
            task.Start();
        }

        /// <summary>
        /// Reads every object-dictionary entry, or only PDO-related ones, and prints only the
        /// failures. Each successful read also stores the object's size in the size cache.
        /// </summary>
        private void ReadAllSdosBase(uint idDevice, ODEC readSelectionCategory)
        {
            Console.WriteLine("===================== START READ ALL SDOS =============================");

            List<Tuple<ODE, ODEC, string, UInt32, UInt32>> sdoToReadList = ObjectDictionaryIndentity.GetAllItemTuples();

            switch (readSelectionCategory)
            {
                case ODEC.All:
                    break;
                case ODEC.None:
                    return;
                case ODEC.PdoRelated:
                    // PdoRelated keeps the entries whose PDO category is not None.
                    List<Tuple<ODE, ODEC, string, UInt32, UInt32>> filtered = sdoToReadList.Where(t => ObjectDictionaryIndentity.IsPdoRelated(t.Item1)).ToList();
                    List<Tuple<ODE, ODEC, string, UInt32, UInt32>> filteredTwo = sdoToReadList.Where(t => ObjectDictionaryIndentity.GetPdoCategory(t.Item1) != PdoParameterCategory.None).ToList();

                    Dictionary<PdoParameterCategory, List<Tuple<ODE, ODEC, string, UInt32, UInt32>>> groupPdo = filteredTwo.GroupBy(t => ObjectDictionaryIndentity.GetPdoCategory(t.Item1)).ToDictionary(g => g.Key, g => g.ToList());

                    sdoToReadList = filteredTwo;
                    break;
            }

            // Reads run one after another, each waiting up to RequestData's 2-second limit, so a
            // silent node makes this slow.
            foreach (Tuple<ODE, ODEC, string, UInt32, UInt32> t in sdoToReadList)
            {
                ODE odEntry = t.Item1;
                ODEC odEntryCategory = t.Item2;
                string odEntryName = t.Item3;
                UInt32 index = t.Item4;
                UInt32 subIndex = t.Item5;

                Tuple<uint?, string> readTouple = GetSdoValueBase(index, subIndex, idDevice);
                if (readTouple == null)
                {
                    Console.WriteLine("OdRead Failed Name={0}={1}", odEntryName, odEntry);
                }
            }

            Console.WriteLine("===================== END READ ALL SDOS =============================");
        }

        /// <summary>
        /// Reads object 0x2039, inverts it and writes it back. A failed read stops it before any
        /// write.
        /// </summary>
        private void ToggleIgnitionBase(uint idDevice)
        {
            bool? isIgnitionOnReadBool = GetIsIgnitionOn(idDevice);
            if (isIgnitionOnReadBool == null)
            {
                Console.WriteLine("IsIgnitionOn={0} READ FAIL");
                return;
            }

            bool isIgnitionOnRead = isIgnitionOnReadBool.Value;

            Console.WriteLine("   IsIgnitionOn: {0}=>{1}", isIgnitionOnRead, !isIgnitionOnRead);
            isIgnitionOnRead = !isIgnitionOnRead;
            SetIsIgnitionOn(idDevice, isIgnitionOnRead);
        }

        /// <summary>
        /// Sends count frames built from the text "0x080", 1500 ms apart. A null count means 10,
        /// and 0 sends nothing.
        /// </summary>
        private void SendSyncBase(uint idDevice, int? count)
        {
            if (count == null)
            {
                count = 10;
            }

            const int syncIntervalMs = 1500;

            CanDriverInterface canDriverInterface = this.CanDriverInterface;

            StdCanMessage msgSync = (StdCanMessage)"0x080";

            for (int i = 0; i < count.Value; i++)
            {
                canDriverInterface.SendMessage(msgSync);
                System.Threading.Thread.Sleep(syncIntervalMs);
            }
        }

        private static void SleepSome(int millisecondsTimeout)
        {
            System.Threading.Thread.Sleep(millisecondsTimeout);
        }

        /// <summary>
        /// Cases 1 and 2 start a further pool task through ReadAllSdos; the other cases run on this
        /// task.
        /// </summary>
        private void PerformTestCommunicationBase(uint idDevice)
        {
            switch (SelectedTest)
            {
                case 1:
                    ReadAllSdos(idDevice, ODEC.All);
                    break;
                case 2:
                    ReadAllSdos(idDevice, ODEC.PdoRelated);
                    break;
                case 3:
                    ToggleIgnitionBase(idDevice);
                    break;
                case 4:
                    SendSyncBase(idDevice, 10);
                    break;
                case 5:
                    SendSyncBase(idDevice, 0);
                    break;
                case 51:
                    TestIxBootRxFilter(idDevice);
                    break;
                case 52:
                    ReadWholeFramMemoryFromIxUsingTestCanProtocol();
                    break;
                case 53:
                    ReadWriteFramTheEndUsingTestCanProtocol();
                    break;
                case 54:
                    ReadWriteIxFramDiagUnUsedParts();
                    break;
                case 55:
                    ReadTestCanFrequencyUntilYouGetBlue();
                    break;
            }
        }

        /// <summary>
        /// Sends every 11-bit id except the NMT id and this node's SDO request id, then sends those
        /// two. This lets an observer check which frames the node's receive filter lets through.
        /// The first block is skipped because testOurCan is set to false first.
        /// </summary>
        private void TestIxBootRxFilter(uint idDevice)
        {
            //0x0 RTR should be handled (0x000)
            uint nmtCanId = 0 + 0x000;
            uint sdoRequestCanId = 0x600 + idDevice;
            bool testOurCan = true;
            bool testIx = true;

            testOurCan = false;
            if (testOurCan)
            {
                Console.WriteLine("=== (1) Messages that should pass the RX filter ===");
                SendTestCanMessageWithId(nmtCanId);
                SleepSome(10);
                SendTestCanMessageWithId(sdoRequestCanId);
                SleepSome(10);
            }

            // About 2046 frames with 10 ms gaps, so this phase takes at least 20 seconds.
            Console.WriteLine("=== (2) Messages that should NOT pass the RX filter ===");
            uint legalIdVal = 0x7ff;
            for (uint i = 0; i <= legalIdVal; i++)
            {
                if (i == nmtCanId || i == sdoRequestCanId)
                {
                    continue;
                }
                SendTestCanMessageWithId(i);
                SleepSome(10);
            }

            if (testIx)
            {
                Console.WriteLine("=== (3) Messages that should pass the RX filter ===");
                SendTestCanMessageWithId(nmtCanId);
                SleepSome(10);
                SendTestCanMessageWithId(sdoRequestCanId);
                SleepSome(10);
            }
        }

        /// <summary>
        /// Changes the id of the shared TestCanMessage before each send, so callers share one frame
        /// object.
        /// </summary>
        private void SendTestCanMessageWithId(uint canId)
        {
            StdCanMessage msg = TestCanMessage;
            msg.id = (short)canId;
            SendMsg(msg, false);
        }

        /// <summary>
        /// Created once from text with a fixed payload; later callers only change its id.
        /// </summary>
        private StdCanMessage TestCanMessage
        {
            get
            {
                if (m_testCanMessage == null)
                {
                    m_testCanMessage = (StdCanMessage)"0x000 |  0F 0E 0D 0C 0B 0A 09 08 |";
                }
                return m_testCanMessage;
            }
        }

        private StdCanMessage m_testCanMessage = null;

        private BinaryReader m_transferDataReader = null;
        /// <summary>
        /// Node id the background upgrade task reads. UpgradeIxSw sets it before starting the task,
        /// so overlapping upgrades share it.
        /// </summary>
        private uint m_upgradeId = 0;


        /// <summary>
        /// Reads object 0x2039 sub 0 as a bool; null when the read fails.
        /// </summary>
        public bool? GetIsIgnitionOn(uint idDevice)
        {
            CanOpenHandler canOpenHandler = this;
            return canOpenHandler.GetBoolSdoValue(0x2039, 0, idDevice);
        }

        /// <summary>
        /// Failures are printed, not returned.
        /// </summary>
        public void SetIsIgnitionOn(uint idDevice, bool value)
        {
            bool wasSet = SetBoolSdoValue(0x2039, 0, idDevice, value);
            if (!wasSet)
            {
                Console.WriteLine("IsIgnitionOn={0} WRITE FAIL", value);
            }
        }

        /// <summary>
        /// Looks up the index and sub-index of the entry and reads it as a bool.
        /// </summary>
        public bool? GetBoolSdoValue(ODE odEntry, uint idDevice)
        {
            uint index;
            uint subIndex;
            ObjectDictionaryIndentity.GetIndexInfo(odEntry, out index, out subIndex);
            return GetBoolSdoValue(index, subIndex, idDevice);
        }

        public bool? GetBoolSdoValue(UInt32 index, UInt32 subIndex, uint idDevice)
        {
            uint? value = GetSdoValue(index, subIndex, idDevice);
            if (value == null)
            {
                return null;
            }
            // Any non-zero value reads as true.
            return (value.Value == 0 ? 0 : 1) != 0;
        }

        public bool SetBoolSdoValue(ODE odEntry, uint idDevice, bool bValue)
        {
            uint index;
            uint subIndex;
            ObjectDictionaryIndentity.GetIndexInfo(odEntry, out index, out subIndex);
            return SetBoolSdoValue(index, subIndex, idDevice, bValue);
        }

        /// <summary>
        /// Writes 1 for true and 0 for false, at the width SetSdoValue finds in the size cache.
        /// </summary>
        public bool SetBoolSdoValue(uint index, uint subIndex, uint idDevice, bool bValue)
        {
            CanOpenHandler canOpenHandler = this;
            uint iValue = (uint)(bValue ? 1 : 0);
            return SetSdoValue(index, subIndex, idDevice, iValue);
        }

        /// <summary>
        /// Looks up the index and sub-index of the entry, then reads it.
        /// </summary>
        public uint? GetSdoValue(ODE odEntry, uint idDevice)
        {
            uint index;
            uint subIndex;
            ObjectDictionaryIndentity.GetIndexInfo(odEntry, out index, out subIndex);
            return GetSdoValue(index, subIndex, idDevice);
        }

        /// <summary>
        /// Looks up the index and sub-index of the entry, then writes it.
        /// </summary>
        public bool SetSdoValue(ODE odEntry, uint idDevice, uint value)
        {
            uint index;
            uint subIndex;
            ObjectDictionaryIndentity.GetIndexInfo(odEntry, out index, out subIndex);
            return SetSdoValue(index, subIndex, idDevice, value);
        }

        /// <summary>
        /// Returns null when the read fails or when the entry is a string entry, whose numeric part
        /// is null.
        /// </summary>
        public uint? GetSdoValue(UInt32 index, UInt32 subIndex, uint idDevice)//To get values from Cobra.
        {
            Tuple<uint?, string> getResultTouple = GetSdoValueBase(index, subIndex, idDevice);
            if (getResultTouple == null)
            {
                return null;
            }
            uint? uintvalue = getResultTouple.Item1;
            string svalue = getResultTouple.Item2;
            if (uintvalue == null)
            {
                return null;
            }
            return uintvalue.Value;
        }

        public Tuple<uint?, string> GetSdoValueBase(ODE odEntry, uint idDevice)
        {
            uint index;
            uint subIndex;
            ObjectDictionaryIndentity.GetIndexInfo(odEntry, out index, out subIndex);
            return GetSdoValueBase(index, subIndex, idDevice);
        }

        /// <summary>
        /// Reads through RequestData and returns the number and text, or null on failure. For
        /// StringEntry objects the number is null and only the text is kept.
        /// </summary>
        public Tuple<uint?, string> GetSdoValueBase(UInt32 index, UInt32 subIndex, uint idDevice)//To get values from Cobra.
        {
            ODE? odEntry = ObjectDictionaryIndentity.GetOdEntry(index, subIndex);
            ODEC odEntryCategory = ObjectDictionaryIndentity.GetCategory(index, subIndex);
            bool isTextBasedODEntries = odEntryCategory == ODEC.StringEntry;

            uint size = 0;
            string strvalue;
            uint intvalue;
            Byte[] bytevalue;

            SENDRESULT resultvalue = RequestData(index, subIndex, idDevice, ref size, out strvalue, out bytevalue, out intvalue);
            bool getOk = resultvalue == SENDRESULT.RESULT_OK;
            if (!getOk)
            {
                return null;
            }

            return isTextBasedODEntries == false
                ? new Tuple<uint?, string>(intvalue, strvalue)
                : new Tuple<uint?, string>(null, strvalue);
        }

        /// <summary>
        /// Needs the object's width in bytes. If the cache lacks it, the object is read first to
        /// learn it; if that read fails nothing is written. WriteData accepts widths 1, 2, 4 and 8.
        /// </summary>
        public bool SetSdoValue(UInt32 index, UInt32 subIndex, uint idDevice, uint value)//To get values from Cobra.
        {
            uint? cachedSize = GetCachedSize(index, subIndex, idDevice);
            if (cachedSize == null)
            {
                return false;
            }
            uint size = cachedSize.Value; //Object size in bytes

            SENDRESULT resultvalue = WriteData(index, subIndex, idDevice, size, value);
            return resultvalue == SENDRESULT.RESULT_OK;
        }

        /// <summary>
        /// Keyed by index and sub-index only, not node, so a width learned from one node is used
        /// for every node.
        /// </summary>
        private Dictionary<string, uint> m_sizeCache = new Dictionary<string, uint>();

        /// <summary>
        /// Adds a new entry or replaces a different width; an equal width leaves the entry as it
        /// is.
        /// </summary>
        public void SetCachedSize(uint index, uint subIndex, uint size)
        {
            string key = GetSdoKey(index, subIndex);
            uint cachedSize;
            lock (m_sizeCache)
            {
                bool found = m_sizeCache.TryGetValue(key, out cachedSize);
                if (found)
                {
                    if (size != cachedSize)
                    {
                        m_sizeCache[key] = size;
                    }
                }
                else
                {
                    m_sizeCache.Add(key, size);
                }
            }
        }

        /// <summary>
        /// Index as four hex digits, sub-index as two: 0x2010 sub 0 gives "0x2010_00", 0x1F50 sub 2
        /// gives "0x1F50_02".
        /// </summary>
        private static string GetSdoKey(uint index, uint subIndex)
        {
            return string.Format("0x{0}_{1}", index.ToString("X").PadLeft(4, '0'), subIndex.ToString("X").PadLeft(2, '0'));
        }

        /// <summary>
        /// On a miss, reads the object through GetSdoValue, which caches its size on success, and
        /// looks again. Returns null when the object cannot be read.
        /// </summary>
        public uint? GetCachedSize(uint index, uint subIndex, uint idDevice)
        {
            string key = GetSdoKey(index, subIndex);
            uint cachedSize;
            bool found;
            lock (m_sizeCache)
            {
                found = m_sizeCache.TryGetValue(key, out cachedSize);
            }
            uint? readValue = null;
            if (!found)
            {
                // Reading the value stores its size in the cache
                readValue = GetSdoValue(index, subIndex, idDevice);
            }
            lock (m_sizeCache)
            {
                found = m_sizeCache.TryGetValue(key, out cachedSize);
            }
            if (found)
            {
                return cachedSize;
            }
            return null;
        }

        public void UpgradeIxSwTest()
        {
            // Fixed to Boot, so only the bootloader test upgrade runs.
            SoftwareUpgrade.UpgradeStream upgradeStream = SoftwareUpgrade.UpgradeStream.Boot;
            switch (upgradeStream)
            {
                case SoftwareUpgrade.UpgradeStream.App:
                    UpgradeIxAppSwTest();
                    break;
                case SoftwareUpgrade.UpgradeStream.Boot:
                    UpgradeIxBootSwTest();
                    break;
                default:
                    break;
            }
        }

        public void UpgradeIxAppSwTest()
        {
            UInt32 idDevice = 0x1;
            string upgradeTestVers = "0.9";
            // The second assignment replaces the first, so version "1.0" is requested.
            upgradeTestVers = "1.0";
            SoftwareUpgrade.UpgradeStream upgradeStream = SoftwareUpgrade.UpgradeStream.App;
            UpgradeIxSw(idDevice, upgradeStream, upgradeTestVers);
        }

        public void UpgradeIxBootSwTest()
        {
            UInt32 idDevice = 0x1;
            string upgradeTestVers = "0.9";
            upgradeTestVers = "1.0";
            SoftwareUpgrade.UpgradeStream upgradeStream = SoftwareUpgrade.UpgradeStream.Boot;
            UpgradeIxSw(idDevice, upgradeStream, upgradeTestVers);
        }

        /// <summary>
        /// Stores the node id in a field and starts the upgrade on a background task; the call
        /// returns before the transfer ends.
        /// </summary>
        public void UpgradeIxSw(uint idDevice, SoftwareUpgrade.UpgradeStream upgradeStream, string version)
        {
            m_upgradeId = idDevice;
            UpgradeIxSwBase(upgradeStream, version);
        }

        /// <summary>
        /// Runs on a pool task and returns at once; UpgradeIxSwLoggingExceptions prints any exception.
        /// </summary>
        private void UpgradeIxSwBase(SoftwareUpgrade.UpgradeStream upgradeStream, string version)
        {
            Task task = new Task(() =>
            {
                UpgradeIxSwLoggingExceptions(upgradeStream, version);
            });
            task.Start();
        }

        private void UpgradeIxSwLoggingExceptions(SoftwareUpgrade.UpgradeStream upgradeStream, string version)
        {
            string errorInfo = null;
            try
            {
                UpgradeIxSwStreams(upgradeStream, version);
            }
            catch (System.Exception ex)
            {
                errorInfo = ex.ToString();
                Console.WriteLine("UpgradeIxSw() Exception\r\n{0}", errorInfo);
            }
        }

        private void UpgradeIxSwStreams(SoftwareUpgrade.UpgradeStream upgradeStreamSpec, string version)
        {
            // Both expands to Boot first, then App, run one after the other on the same task.
            SoftwareUpgrade.UpgradeStream[] upgradeStreams = upgradeStreamSpec == SoftwareUpgrade.UpgradeStream.Both
                        ? new SoftwareUpgrade.UpgradeStream[] { SoftwareUpgrade.UpgradeStream.Boot, SoftwareUpgrade.UpgradeStream.App }
                        : new SoftwareUpgrade.UpgradeStream[] { upgradeStreamSpec };

            SoftwareUpgrade.UpgradeStream[] upgradeStreamsSelected = upgradeStreams;

            foreach (SoftwareUpgrade.UpgradeStream upgradeStream in upgradeStreamsSelected)
            {
                UpgradeIxSwStream(upgradeStream, version);
            }
        }

        private BinaryReader TransferDataReader
        {
            get
            {
                return m_transferDataReader;
            }
        }

        /// <summary>
        /// Supplies one byte per call from the current upgrade stream to BlockTransfer.
        /// </summary>
        private byte SwUpgradeGetBlockTransferData()
        {
            return TransferDataReader.ReadByte();
        }

        /// <summary>
        /// Always true, so BlockTransfer continues to the data phase.
        /// </summary>
        private bool SwUpgradeStartBlockTransfer()
        {
            return true;
        }

        GetMoreData m_transferReader = null;

        /// <summary>
        /// Created once and reused so each transfer gets the same delegate instance.
        /// </summary>
        private GetMoreData TransferReader
        {
            get
            {
                if (m_transferReader == null)
                {
                    m_transferReader = SwUpgradeGetBlockTransferData;
                }
                return m_transferReader;
            }
        }

        StartBlockTransfer m_transferStart = null;

        /// <summary>
        /// Created once and reused, like TransferReader.
        /// </summary>
        private StartBlockTransfer TransferStart
        {
            get
            {
                if (m_transferStart == null)
                {
                    m_transferStart = SwUpgradeStartBlockTransfer;
                }
                return m_transferStart;
            }
        }

        /// <summary>
        /// Fetches the image for the stream and version, jumps the node to boot, and
        /// block-downloads the image to object 0x1F50. App images use sub-index 1 and boot images
        /// sub-index 2. Outcomes are printed only.
        /// </summary>
        private void UpgradeIxSwStream(SoftwareUpgrade.UpgradeStream upgradeStream, string version)
        {
            Stream fileStream = null;
            long fileLen;
            bool readInfoResult = ResourceFileHelper.GetUpgradeStream(upgradeStream, version, out fileStream, out fileLen);
            if (!readInfoResult)
            {
                Console.WriteLine("UpgradeIxSw() {0} FAILED TO GET UPGRADE INFO", upgradeStream);
                return;
            }

            UInt32? slot = null;
            switch (upgradeStream)
            {
                case SoftwareUpgrade.UpgradeStream.App:
                    slot = 1;
                    break;
                case SoftwareUpgrade.UpgradeStream.Boot:
                    slot = 2;
                    break;
            }
            bool IsAppUpgrade = upgradeStream == SoftwareUpgrade.UpgradeStream.App;
            bool IsBootUpgrade = upgradeStream == SoftwareUpgrade.UpgradeStream.Boot;
            if (slot == null)
            {
                Console.WriteLine("UpgradeIxSw() {0} FAILED TO GET UPGRADE INFO", upgradeStream);
                return;
            }

            this.m_transferDataReader = new BinaryReader(fileStream);
            // The length goes to BlockTransfer as the byte count, so it must match the number of
            // bytes the stream can supply.
            UInt32 swLength = (UInt32)fileLen;

            // The node needs the boot jump and a short pause before it accepts the download.
            GotoBootForIxCANopen(m_upgradeId);
            SleepSome(100);

            SENDRESULT res = BlockTransfer(0x1f50, slot.Value, m_upgradeId, swLength, TransferReader, TransferStart);
            if (res != SENDRESULT.RESULT_OK)
            {
                if (IsBootUpgrade)
                {
                    // Make me re-/self-start after failed Boot update
                    PerformMasterCommand(m_upgradeId, CANopenMasterCmd.ResetNode);
                }
                Console.WriteLine("UpgradeIxSw() {0} FAILED TO TRANSFER", upgradeStream);
            }
            else
            {
                // After a successful application download the node is jumped back to the
                // application only when AppJumpAferAppUpgrade is set.
                if (IsAppUpgrade)
                {
                    if (AppJumpAferAppUpgrade)  SendCANopenJumpToApp(m_upgradeId);
                }
                Console.WriteLine("UpgradeIxSw() {0} OK TRANSFER", upgradeStream);
            }
        }

        /// <summary>
        /// Chooses whether an application upgrade ends with a jump back to the application.
        /// </summary>
        public static bool AppJumpAferAppUpgrade = false;

        #region UpgradeIxSw
        /// <summary>
        /// Pendings are from TestCan
        /// </summary>
        private List<StdCanMessage> m_pendingDiagRequests = null;
        /// <summary>
        /// Diagnostic results being built from replies; created on the first reply.
        /// </summary>
        private DiagnosticReqInfo m_pendingDiagInfo = null;
        /// <summary>
        /// The request last sent, so each reply can be matched to the request it answers.
        /// </summary>
        private StdCanMessage m_pendingTxReqCmd = null;

        private DiagRequestReadyAction m_readyDiagRequestAction = null;
        private DiagRequestAliveAction m_aliveDiagRequestAction = null;

        /// <summary>
        /// Started with each diagnostic request; a newer request can replace a pending one after
        /// 1500 ms.
        /// </summary>
        private Stopwatch m_diagRequestStopWatchPending = null;

        /// <summary>
        /// Without retry, sends once and prints a failure only when TraceFailTx is set. With retry,
        /// tries up to 10 times 1 ms apart. The result is not returned either way.
        /// </summary>
        private void SendMsg(StdCanMessage msg, bool useRetry = false)
        {
            bool sent = false;
            if (false == useRetry)
            {
                sent = can.SendMessage(msg);
                if (!sent)
                {
                    string msgStr = msg.ToString();
                    if (TraceFailTx) Console.WriteLine("SendMsg() Falied:{0}", msgStr);
                }
            }
            else
            {
                int i_count = 0;

                for (int i = 0; i < 1; i++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        i_count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while ((!sent) && (i_count < 10));
                }
            }
        }

        private static bool TraceFailTx = false;

        /// <summary>
        /// Called from Supervision, under thislock, for frames with id 0x559. Each reply is
        /// recorded against the last request, then the next request is sent. After the final reply
        /// the collected text goes to the ready action and all pending state is cleared.
        /// </summary>
        private void HandleRxDiagInfo(StdCanMessage rxMsg)
        {
            if (m_pendingDiagRequests == null)
            {
                return;
            }

            if (m_pendingDiagInfo == null)
            {
                m_pendingDiagInfo = new DiagnosticReqInfo();
            }
            DiagnosticReqCmdHelper.WriteRequestResult(m_pendingDiagInfo, m_pendingTxReqCmd, rxMsg);

            StdCanMessage nextTxMsg = GetPendingDiagRequest();
            if (nextTxMsg != null)
            {
                if (m_aliveDiagRequestAction != null)
                {
                    m_aliveDiagRequestAction();
                }
                can.SendMessage(nextTxMsg);
            }
            else
            {
                string diagStr = m_pendingDiagInfo.ToString();
                m_pendingDiagInfo = null;
                m_pendingDiagRequests = null;
                m_aliveDiagRequestAction = null;
                if (m_readyDiagRequestAction != null)
                {
                    m_readyDiagRequestAction(diagStr);
                    m_readyDiagRequestAction = null;
                }
                if (DiagnosticReqInfo.TraceOn) Console.WriteLine("DiagRequest Received");
            }
        }


        /// <summary>
        /// Removes and returns the head of the pending list and remembers it as the request now in
        /// flight. An empty list is set to null and null is returned.
        /// </summary>
        private StdCanMessage GetPendingDiagRequest()
        {
            if (m_pendingDiagRequests == null)
            {
                return null;
            }

            if (0 == m_pendingDiagRequests.Count)
            {
                m_pendingDiagRequests = null;
                return null;
            }

            StdCanMessage txReqCmd = m_pendingDiagRequests[0];
            m_pendingTxReqCmd = txReqCmd;
            m_pendingDiagRequests.RemoveAt(0);
            return m_pendingTxReqCmd;

        }

        /// <summary>
        /// A request arriving while another has been pending for less than 1500 ms is ignored;
        /// after that the old one is dropped. Only the first request is sent here; each reply sends
        /// the next one.
        /// </summary>
        public void ReadIxDiagInfo(DiagRequestReadyAction readyAction, DiagRequestAliveAction aliveAction)
        {
            if (m_pendingDiagRequests != null)
            {
                if (m_diagRequestStopWatchPending.ElapsedMilliseconds < 1500)
                {
                    return;
                }
            }
            m_diagRequestStopWatchPending = new Stopwatch();
            m_diagRequestStopWatchPending.Start();

            m_readyDiagRequestAction = readyAction;
            m_aliveDiagRequestAction = aliveAction;

            m_pendingDiagRequests = DiagnosticReqCmdHelper.CreateTxIxRequests();
            StdCanMessage txReqCmd = GetPendingDiagRequest();
            can.SendMessage(txReqCmd);
        }








        /// <summary>
        /// Sends the same empty 0x555 frame as SendTestCanJumpToBoot.
        /// </summary>
        public void SendTestCanGotoCANopenApp()
        {
            SendTestCanJumpToBoot();
        }

        /// <summary>
        /// Empty frame on id 0x555.
        /// </summary>
        public void SendTestCanJumpToBoot()
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = 0x555;
            msg.length = 0;
            can.SendMessage(msg);
        }

        /// <summary>
        /// Two-byte frame on id 0x555 with payload AD BC.
        /// </summary>
        public void SendTestCanRestartWithResetAndBootVisit()
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = 0x555;
            msg.DataLen = 2;
            msg.data[0] = 0xad;
            msg.data[1] = 0xbc;
            can.SendMessage(msg);
        }

        /// <summary>
        /// The frame from text is addressed to 0x601. With an id it goes to 0x600 plus the id's low
        /// 7 bits: 0x85 gives node 5, so 0x605.
        /// </summary>
        public void SendCANopenJumpToTestCan(uint? idDevice = null)
        {
            StdCanMessage msg = new StdCanMessage();
            msg = (StdCanMessage)"0x601 | 2B 07 30 00 36 15 00 00 |";
            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = (Int16)(1536 + nodeId);
            }
            can.SendMessage(msg);
        }

        /// <summary>
        /// Differs from SendCANopenJumpToApp only in byte 4: 0 here, 1 there. Both write 0x1F51 sub
        /// 1.
        /// </summary>
        public void SendCANopenJumpToBoot(uint? idDevice = null)
        {
            StdCanMessage msg = new StdCanMessage();
            msg = (StdCanMessage)"0x601 | 2F 51 1F 01 00 00 00 00 |";
            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = 1536 + nodeId;
            }
            can.SendMessage(msg);
        }

        public void SendCANopenJumpToApp(uint? idDevice = null)
        {
            StdCanMessage msg = new StdCanMessage();
            msg = (StdCanMessage)"0x601 | 2F 51 1F 01 01 00 00 00 |";
            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = 1536 + nodeId;
            }
            can.SendMessage(msg);
        }

        /// <summary>
        /// Writes 0 to 0x2011 sub 0; BaudrateToBaudrateIndex maps 1000 to that same index 0.
        /// </summary>
        public void SendCANopenSetBaud1000(uint? idDevice)
        {
            StdCanMessage msg = new StdCanMessage();
            msg = (StdCanMessage)"0x601 | 2F 11 20 00 00 00 00 00 |";
            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = 1536 + nodeId;
            }
            can.SendMessage(msg);
        }

        /// <summary>
        /// Maps kbit/s to index 0 (1000) through 8 (10); any other rate gives -1. Example: 125
        /// gives 4.
        /// </summary>
        private static int BaudrateToBaudrateIndex(int baudrate)
        {
            int baudrateIndex = -1;
            switch (baudrate)
            {
                case 1000:
                    baudrateIndex = 0;
                    break;
                case 800:
                    baudrateIndex = 1;
                    break;
                case 500:
                    baudrateIndex = 2;
                    break;
                case 250:
                    baudrateIndex = 3;
                    break;
                case 125:
                    baudrateIndex = 4;
                    break;
                case 100:
                    baudrateIndex = 5;
                    break;
                case 50:
                    baudrateIndex = 6;
                    break;
                case 20:
                    baudrateIndex = 7;
                    break;
                case 10:
                    baudrateIndex = 8;
                    break;
            }
            return baudrateIndex;
        }

        /// <summary>
        /// Writes the baud index to 0x2011 sub 0 as a one-byte write, waits 400 ms, then sends the
        /// reboot frame. An unsupported rate returns without sending. With idDevice both frames go
        /// to 0x600 plus its low 7 bits.
        /// </summary>
        public void SendCANopenBaudrateAndReboot(int baudrate, uint? idDevice = null)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msg2 = new StdCanMessage();

            int baudrateIndex = BaudrateToBaudrateIndex(baudrate);
            if (baudrateIndex == -1)
            {
                return;
            }
            byte baudrateValue = (byte)baudrateIndex;

            msg.DataLen = 8;
            msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE;
            msg.data[1] = 0x11;
            msg.data[2] = 0x20;
            msg.data[3] = 0x00;
            msg.data[4] = baudrateValue;
            msg.data[5] = 0x00;
            msg.data[6] = 0x00;
            msg.data[7] = 0x00;

            msg2 = (StdCanMessage)"0x601 | 2B 27 20 00 34 12 00 00 |";

            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = 1536 + nodeId;
                msg2.CanId = 1536 + nodeId;
            }

            can.SendMessage(msg);

            // The pause lets the node store the value before the reboot frame arrives.
            System.Threading.Thread.Sleep(400);

            //gotoAppSession (do the changes go in "App session" or "Boot session" )
            can.SendMessage(msg2);

        }

        /// <summary>
        /// Same sequence as SendCANopenBaudrateAndReboot with the index fixed at 0.
        /// </summary>
        public void SendCANopenSetBaud1000AndRebootIx(uint? idDevice = null)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msg2 = new StdCanMessage();

            msg = (StdCanMessage)"0x601 | 2F 11 20 00 00 00 00 00 |";

            msg2 = (StdCanMessage)"0x601 | 2B 27 20 00 34 12 00 00 |";

            if (idDevice != null)
            {
                Int16 nodeId = ToDeviceId(idDevice);
                msg.CanId = 1536 + nodeId;
                msg2.CanId = 1536 + nodeId;
            }

            can.SendMessage(msg);

            System.Threading.Thread.Sleep(400);

            //gotoAppSession (do the changes go in "App session" or "Boot session" )
            can.SendMessage(msg2);
        }

        /// <summary>
        /// Null maps to node 1; otherwise the low 7 bits are kept, so 130 gives 2.
        /// </summary>
        private static short ToDeviceId(uint? idDevice)
        {
            return (short)(idDevice == null ? 1 : (short)(0x7f & (uint)idDevice));
        }

        /// <summary>
        /// Sends an NMT frame on id 0 with the command's numeric value in byte 0 and the node's low
        /// 7 bits in byte 1. Node 0 addresses every node.
        /// </summary>
        public void PerformMasterCommand(uint id, CANopenMasterCmd masterCmd)
        {
            StdCanMessage msg = new StdCanMessage();
            byte commandByte = (byte)(int)masterCmd;
            byte nodeIdByte = (byte)((0x7F) & id);

            msg.id = 0;
            msg.length = 2;
            msg.data[0] = commandByte;
            msg.data[1] = nodeIdByte;

            SendMsg(msg);
        }

        /// <summary>
        /// With stay, writes 0 to 0x1F51 sub 1, the same payload as SendCANopenJumpToBoot.
        /// Otherwise it sends the two-byte payload of the reboot frame. The node id is added to
        /// 0x600 without masking.
        /// </summary>
        public void JumpFromAppToBoot(uint id, bool stay = true)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = (Int16)(0x600 + id);
            msg.length = 8;
            if (stay)
            {
                msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE;
                msg.data[1] = 0x51;
                msg.data[2] = 0x1f;
                msg.data[3] = 0x01;
                msg.data[4] = 0x00;
                msg.data[5] = 0x00;
                msg.data[6] = 0x00;
                msg.data[7] = 0x00;
            }
            else
            {
                msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE;
                msg.data[1] = 0x27;
                msg.data[2] = 0x20;
                msg.data[3] = 0x00;
                msg.data[4] = 0x34;
                msg.data[5] = 0x12;
                msg.data[6] = 0x00;
                msg.data[7] = 0x00;
            }

            SendMsg(msg);
        }
        #endregion //UpgradeIxSw

        /// <summary>
        /// The driver in use, which is the logging wrapper when UseCanLogInterface was set at Init.
        /// </summary>
        public CanDriverInterface CanDriverInterface
        {
            get
            {
                return can;
            }
        }

        #region WriteData
        /// <summary>
        /// Reads an object from the node by block upload and writes each received data byte as a
        /// character to a fixed file. Returns OK, ABORT, TIMEOUT or NOCAN. A 6-second timer
        /// restarts on each data frame; when it fires, running is cleared and the transfer stops.
        /// The reader and start callbacks are not used.
        /// </summary>
        public SENDRESULT BlockTransferUpload(
            UInt32 index,
            UInt32 subIndex,
            UInt32 id,
            UInt32 size,
            GetMoreData reader, // callback for getting data
            StartBlockTransfer start) // callback for ready to send
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msgrx = new StdCanMessage();
            System.Timers.Timer timer;
            const UInt32 blockSize = 0x7F;
            UInt32 packets;
            UInt32 lastBlockSize;
            UInt32 lastBytesInBolk;
            UInt32 serverBlockSize;
            UInt32 totalBytesSent;
            UInt32 uploadSize = 0;
            UInt32 i;
            bool getCRCSupport = false;
            bool waiting;
            bool serverBlockTransferOk = false;

            sw = new System.IO.StreamWriter(@"c:\tmp.xml");

            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }

            // Upload initiate request
            msg.id = (Int16)(1536 + id); // id for Cobra
            msg.length = 8;
            msg.data[0] = 0xA0;
            msg.data[1] = (byte)(index % 256);// index Low for Cobra object 
            msg.data[2] = (byte)(index / 256);// index High for Cobra object 
            msg.data[3] = (byte)subIndex;// subindex to be changed (example uses 1E)
            msg.data[4] = (byte)blockSize; // Block Size maximum allowed
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;

            // From here Supervision queues only this node's replies, and the queue is cleared so
            // stale frames cannot be read as the answer.
            waitForID = 0x580 + id; // SDO request id 
            m_receiveQueue.Clear();

            can.SendMessage(msg);

            // Start timer
            timer = new System.Timers.Timer();
            timer.Interval = 6000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            running = true;
            timeout = false;
            waiting = true;
            while (waiting && running)
            {
                if (m_receiveQueue.Count > 0)
                {
                    msgrx = m_receiveQueue.Dequeue();
                    if (msgrx.data[0] == 0xC2 && msgrx.data[1] == (byte)(index % 256)
                    && msgrx.data[2] == (byte)(index / 256) && msgrx.data[3] == (byte)subIndex)
                    {
                        // The object size comes little-endian from bytes 4 to 7: 00 10 00 00 gives
                        // 4096.
                        uploadSize = (uint)(msgrx.data[4] + (msgrx.data[5] << 8) + (msgrx.data[6] << 16) + (msgrx.data[7] << 24));
                        getCRCSupport = false;
                        waiting = false;
                    }
                    if (msgrx.data[0] == 0xC6 && msgrx.data[1] == (byte)(index % 256)
                    && msgrx.data[2] == (byte)(index / 256) && msgrx.data[3] == (byte)subIndex)
                    {
                        uploadSize = (uint)(msgrx.data[4] + (msgrx.data[5] << 8) + (msgrx.data[6] << 16) + (msgrx.data[7] << 24));
                        // A reply byte of 0xC6 instead of 0xC2 sets the CRC flag, which here only
                        // drives a trace line.
                        getCRCSupport = true;
                        waiting = false;
                    }
                    if (getCRCSupport && TraceBlockUploadCrc) Console.WriteLine("CRC support");

                    if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                    {
                        waitForID = INVALID_ID;
                        timer.Stop();
                        timer.Dispose();
                        sw.Close();
                        return SENDRESULT.RESULT_ABORT;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            if (!running)
            {
                waitForID = INVALID_ID;
                timer.Stop();
                timer.Dispose();
                sw.Close();
                return SENDRESULT.RESULT_TIMEOUT;
            }

            // Example for 1000 bytes with blocks of 127: blocks = (1000+888)/889 = 2, segments =
            // 1006/7 = 143, the last block has (142 % 127)+1 = 16 segments, and the last segment
            // carries (999 % 7)+1 = 6 bytes.
            packets = ((uploadSize + 7 * blockSize - 1) / (7 * blockSize));
            totalBytesSent = (uploadSize + 6) / 7;
            lastBlockSize = (totalBytesSent - 1) % blockSize + 1;
            lastBytesInBolk = (uploadSize - 1) % 7 + 1;

            // Start upload
            msg.data[0] = 0xA3;
            msg.data[1] = 0;
            msg.data[2] = 0;
            msg.data[3] = 0;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            can.SendMessage(msg);

            for (i = 0; i < packets && running; i++)
            {
                // Only the next expected sequence number is accepted, and out-of-order frames are
                // skipped. A frame with the top bit set marks the last segment and ends the data
                // loops.
                for (serverBlockSize = 1; serverBlockSize < 128 && !serverBlockTransferOk && running; )
                {
                    lock (thislock)
                    {
                        if (m_receiveQueue.Count > 0)
                        {
                            msgrx = m_receiveQueue.Dequeue();
                            timer.Interval = 6000;
                            timer.Start();
                            if ((msgrx.data[0] & 0x80) == 0x80)
                            {
                                serverBlockTransferOk = true;
                            }

                            if ((msgrx.data[0] & 0x7f) == serverBlockSize)
                            {
                                // The last segment writes only the bytes that are real data; full
                                // segments write all 7.
                                UInt32 maxUsedByteIndex = (serverBlockTransferOk) ? lastBytesInBolk : 7U;

                                for (int byteIndex = 1; byteIndex <= maxUsedByteIndex; byteIndex++)
                                {
                                    sw.Write((Char)msgrx.data[byteIndex]);
                                }
                                serverBlockSize++;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }
                    }
                }

                if (!running)
                {
                    waitForID = INVALID_ID;
                    timer.Stop();
                    timer.Dispose();
                    sw.Close();
                    return SENDRESULT.RESULT_TIMEOUT;
                }
                // Block transfer response
                msg.data[0] = (byte)(0xA2);
                // Acknowledges with the last sequence number received and asks for another block
                // of 127.
                msg.data[1] = (byte)(serverBlockSize - 1);
                msg.data[2] = (byte)blockSize;
                msg.data[3] = 0;
                msg.data[4] = 0;
                msg.data[5] = 0;
                msg.data[6] = 0;
                msg.data[7] = 0;
                can.SendMessage(msg);
            }
            sw.Close();

            waiting = true;
            while (waiting && running)
            {
                if (m_receiveQueue.Count > 0)
                {
                    msgrx = m_receiveQueue.Dequeue();
                    // Waits for the end frame identified by its masked command bits; an abort
                    // reply ends the upload.
                    if ((msgrx.data[0] & 0xE5) == 0xC1)
                    {
                        waiting = false;
                    }
                    if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                    {
                        waitForID = INVALID_ID;
                        timer.Stop();
                        timer.Dispose();
                        return SENDRESULT.RESULT_ABORT;
                    }
                }
                System.Threading.Thread.Sleep(1);
            }

            timer.Stop();
            timer.Dispose();
            waitForID = INVALID_ID;
            if (!running)
            {
                return SENDRESULT.RESULT_TIMEOUT;
            }
            return SENDRESULT.RESULT_OK;
        }

        /// <summary>
        /// Block download of size bytes to index/sub-index on node id. It sends the initiate with
        /// the size, reads the server's block size from the reply, sends blocks of 7-byte segments
        /// pulled from reader while updating the CRC, and waits for each block acknowledge. It
        /// finishes with the end request carrying the CRC. Returns OK, ABORT, TIMEOUT, WRONGACK or
        /// NOCAN.
        /// </summary>
        public SENDRESULT BlockTransfer(
            UInt32 index,
            UInt32 subIndex,
            UInt32 id,
            UInt32 size,
            GetMoreData reader, // callback for getting data
            StartBlockTransfer start) // callback for ready to send
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msgrx = new StdCanMessage();
            System.Timers.Timer timer;
            UInt32 serverBlockSize = 0;
            UInt32 packets;
            UInt32 lastBlockSize;
            UInt32 lastBytesInBolk;
            UInt32 seq;
            UInt32 totalBytesSent;
            UInt32 i;
            bool getCRCSupport = false;
            bool waiting;
            bool ok;

            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }

            // Download initiate request
            msg.id = (Int16)(1536 + id); // id for Cobra
            msg.length = 8;
            msg.data[0] = 0xC6;
            msg.data[1] = (byte)(index % 256);// index Low for Cobra object 
            msg.data[2] = (byte)(index / 256);// index High for Cobra object 
            msg.data[3] = (byte)subIndex;// subindex to be changed (example uses 1E)
            // The size goes little-endian into bytes 4 to 7.
            msg.data[4] = (byte)(size & 0xff); // Object size
            msg.data[5] = (byte)((size >> 8) & 0xff);
            msg.data[6] = (byte)((size >> 16) & 0xff);
            msg.data[7] = (byte)((size >> 24) & 0xff);

            waitForID = 0x580 + id; // SDO request id 
            m_receiveQueue.Clear();

            can.SendMessage(msg);

            // Start timer
            timer = new System.Timers.Timer();
            timer.Interval = 5000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            running = true;
            timeout = false;
            waiting = true;
            // Called without a null check, so a subscriber must exist before this point.
            m_updateProgress(0);

            while (waiting && running)
            {
                lock (thislock)
                {
                    if (m_receiveQueue.Count > 0)
                    {
                        msgrx = m_receiveQueue.Dequeue();
                        // 0xA4 accepts with CRC support and 0xA0 without; in both cases byte 4 is
                        // the number of segments per block the server takes.
                        if (msgrx.data[0] == 0xA4 && msgrx.data[1] == (byte)(index % 256)
                        && msgrx.data[2] == (byte)(index / 256) && msgrx.data[3] == (byte)subIndex)
                        {
                            serverBlockSize = msgrx.data[4];
                            getCRCSupport = true;
                            waiting = false;
                        }
                        if (msgrx.data[0] == 0xA0 && msgrx.data[1] == (byte)(index % 256)
                        && msgrx.data[2] == (byte)(index / 256) && msgrx.data[3] == (byte)subIndex)
                        {
                            serverBlockSize = msgrx.data[4];
                            getCRCSupport = false;
                            waiting = false;
                        }
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_ABORT;
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            if (!running)
            {
                waitForID = INVALID_ID;
                timer.Stop();
                timer.Dispose();
                return SENDRESULT.RESULT_TIMEOUT;
            }

            timer.Stop();

            // Example for 1000 bytes with server blocks of 127: 2 blocks, 143 segments, a last
            // block of 16 segments, and a last segment of 6 bytes.
            packets = ((size + 7 * serverBlockSize - 1) / (7 * serverBlockSize));
            totalBytesSent = (size + 6) / 7;
            lastBlockSize = (totalBytesSent - 1) % serverBlockSize + 1;
            lastBytesInBolk = (size - 1) % 7 + 1;
            // The CRC starts at 0 and covers every data byte in send order.
            setCrc(0);

            // Block transfer 
            ok = start();
            if (!ok)
            {
                timer.Dispose();
                return SENDRESULT.RESULT_ABORT;
            }

            for (i = 1; i <= packets; i++)
            {
                // Progress is the block number in percent: with 2 blocks it reports 50, then 100.
                m_updateProgress(i * 100 / packets);
                for (seq = 1; seq <= serverBlockSize; seq++)
                {
                    // The final segment carries the top bit and only the remaining bytes. seq is
                    // raised so that seq-1 equals the last number sent, as it does after a full
                    // block.
                    if (i == packets && seq == lastBlockSize)
                    {
                        UInt32 j;
                        msg.data[0] = (byte)(seq + 0x80);
                        for (j = 1; j <= lastBytesInBolk; j++)
                        {
                            msg.data[j] = reader();
                            calculateCrc(msg.data[j]);
                        }
                        seq++;
                        can.SendMessage(msg);
                        break;
                    }
                    else
                    {
                        UInt32 j;
                        msg.data[0] = (byte)seq;
                        for (j = 1; j <= 7; j++)
                        {
                            msg.data[j] = reader();
                            calculateCrc(msg.data[j]);
                        }
                        can.SendMessage(msg);
                    }
                }

                // Block transfer response
                waiting = true;
                // Each block acknowledge has 5 seconds.
                timer.Interval = 5000;
                timer.Start();
                while (waiting && running)
                {
                    lock (thislock)
                    {
                        if (m_receiveQueue.Count > 0)
                        {
                            msgrx = m_receiveQueue.Dequeue();
                            if (msgrx.data[0] == 0xA2)
                            {
                                // The acknowledge must name the last sequence number sent; a
                                // mismatch ends the transfer with WRONGACK.
                                if (msgrx.data[1] != seq - 1)
                                {
                                    waitForID = INVALID_ID;
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_WRONGACK;
                                }
                                else
                                {
                                    waiting = false;
                                }
                            }
                            else
                                if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                                {
                                    waitForID = INVALID_ID;
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_ABORT;
                                }
                                else
                                {
                                    // Any reply other than an acknowledge or an abort also ends
                                    // the transfer as an abort.
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_ABORT;
                                }
                        }
                    }
                    System.Threading.Thread.Sleep(1);
                }

                if (!running)
                {
                    waitForID = INVALID_ID;
                    timer.Stop();
                    timer.Dispose();
                    return SENDRESULT.RESULT_TIMEOUT;
                }
            }

            // block transfer end request
            msg.data[0] = (byte)(0xC1 + ((7 - lastBytesInBolk) << 2));
            if (getCRCSupport)
            {
                // The CRC goes low byte first in bytes 1 and 2.
                msg.data[1] = (Byte)(crc & 0xff);
                msg.data[2] = (Byte)(crc >> 8);
            }
            else
            {
                msg.data[1] = 0;
                msg.data[2] = 0;
            }
            msg.data[3] = 0;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            can.SendMessage(msg);

            timer.Interval = 5000;
            timer.Start();

            // Block transfer ack 
            waiting = true;
            while (waiting && running)
            {
                lock (thislock)
                {
                    if (m_receiveQueue.Count > 0)
                    {
                        msgrx = m_receiveQueue.Dequeue();
                        // 0xA1 is the end acknowledge that completes the download.
                        if (msgrx.data[0] == 0xA1)
                        {
                            waiting = false;
                        }
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_ABORT;
                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
            timer.Stop();
            timer.Dispose();
            if (!running)
            {
                return SENDRESULT.RESULT_TIMEOUT;
            }
            return SENDRESULT.RESULT_OK;
        }

        /// <summary>
        /// Always returns 0; transfers use other data sources.
        /// </summary>
        public Byte GetBlockTransferData()
        {
            return 0;
        }

        /// <summary>
        /// States of BlockTransferServer: waiting for an initiate, receiving segments, and waiting
        /// for the end request.
        /// </summary>
        public enum downloadstate
        {
            WAITFORDOWNLOAD,
            DOWNLOADING,
            LASTMESSAGE
        }

        /// <summary>
        /// Dedicated Thread
        /// </summary>
        public void BlockTransferServer(Object myid)
        {
            // Acts as a block-download receiver for this node on its own thread. It listens for
            // frames on 0x600+id, answers on 0x580+id, accepts blocks of 5 segments, and counts
            // bytes to check them against the announced size. Incoming data bytes are not stored.
            UInt16 index;
            char subindex;
            UInt64 size = 0;
            downloadstate state = downloadstate.WAITFORDOWNLOAD;
            StdCanMessage msgrx = new StdCanMessage();
            StdCanMessage msg = new StdCanMessage();
            UInt32 count = 0;
            UInt32 id = (UInt32)myid;
            char blockSize = (char)0x05;
            char expectedSeq = (char)0x01;

            msg.id = (Int16)(0x580 + id);
            msg.length = 8;

            if (!canInitialized)
            {
                return;
            }

            // Switches the shared receive filter to this node's request id; other transfers change
            // it again.
            lock (thislock)
            {
                m_receiveQueue.Clear();
                waitForID = 0x600 + id;
            }

            // Runs until StopBlockTransferServer clears the flag, checking the queue every 10 ms.
            while ((blockserverrunning))
            {
                if (m_receiveQueue.Count > 0)
                {
                    lock (thislock)
                    {
                        msgrx = m_receiveQueue.Dequeue();
                    }

                    switch (state)
                    {
                        case downloadstate.WAITFORDOWNLOAD:
                            // Only an initiate is accepted while idle; any other frame gets an
                            // abort and the state stays idle.
                            if (msgrx.data[0] == 0xC2)
                            {
                                index = (UInt16)(msgrx.data[1] + (msgrx.data[2] << 8));
                                subindex = (char)(msgrx.data[3]);
                                // The announced size is read little-endian from bytes 4 to 7.
                                size = (UInt64)(msgrx.data[4] + (msgrx.data[5] << 8) + (msgrx.data[6] << 16) + (msgrx.data[7] << 24));
                                msg.data[0] = 0xA0;
                                msg.data[1] = msgrx.data[1];// index Low for Cobra object
                                msg.data[2] = msgrx.data[2];// index High for Cobra object
                                msg.data[3] = msgrx.data[3];// subindex to be changed (example uses 1E)
                                msg.data[4] = (byte)blockSize; // Block Size maximum allowed
                                msg.data[5] = 0;
                                msg.data[6] = 0;
                                msg.data[7] = 0;
                                can.SendMessage(msg);
                                expectedSeq = (char)1;
                                count = 0;
                                state = downloadstate.DOWNLOADING;
                            }
                            else
                            {
                                SendAbortMessage(id);
                            }
                            break;
                        case downloadstate.DOWNLOADING:
                            if ((msgrx.data[0] & 0x7f) == expectedSeq)
                            {
                                // Counts 7 bytes per segment; the end request later removes the
                                // unused bytes of the last one.
                                count += 7;
                                if ((msgrx.data[0] & 0x80) != 0)
                                {
                                    state = downloadstate.LASTMESSAGE;
                                    msg.data[0] = 0xA2;
                                    msg.data[1] = (byte)(expectedSeq);
                                    msg.data[2] = (byte)(blockSize);
                                    msg.data[3] = 0;
                                    msg.data[4] = 0;
                                    msg.data[5] = 0;
                                    msg.data[6] = 0;
                                    msg.data[7] = 0;
                                    can.SendMessage(msg);
                                }
                                else
                                {
                                    // After the fifth segment the block is acknowledged and the
                                    // expected number goes back to 1. Example: 1, 2, 3, 4, 5,
                                    // acknowledge, then 1 again.
                                    if (expectedSeq == blockSize)
                                    {
                                        expectedSeq = (char)(0);
                                        msg.data[0] = 0xA2;
                                        msg.data[1] = (byte)blockSize;
                                        msg.data[2] = (byte)blockSize;
                                        msg.data[3] = 0;
                                        msg.data[4] = 0;
                                        msg.data[5] = 0;
                                        msg.data[6] = 0;
                                        msg.data[7] = 0;
                                        can.SendMessage(msg);
                                    }
                                    expectedSeq++;
                                }
                            }
                            else
                            {
                                // A segment out of order aborts the download and returns to idle.
                                SendAbortMessage(id);
                                state = downloadstate.WAITFORDOWNLOAD;
                            }
                            break;
                        case downloadstate.LASTMESSAGE:
                            if ((msgrx.data[0] & 0xE3) == 0xC1)
                            {
                                // Bits 2 to 4 give the unused bytes of the last segment. Example:
                                // 12 bytes come as 2 segments, count 14, n=2, so 12 matches the
                                // size and 0xA1 is sent.
                                int n = ((msgrx.data[0] & 0x1C) >> 2);
                                count -= (uint)n;

                                if (count == size)
                                {
                                    msg.data[0] = 0xA1;
                                    msg.data[1] = 0;
                                    msg.data[2] = 0;
                                    msg.data[3] = 0;
                                    msg.data[4] = 0;
                                    msg.data[5] = 0;
                                    msg.data[6] = 0;
                                    msg.data[7] = 0;
                                    can.SendMessage(msg);
                                }
                                else
                                {
                                    SendAbortMessage(id);
                                }
                                state = downloadstate.WAITFORDOWNLOAD;
                            }
                            else
                            {
                                SendAbortMessage(id);
                                state = downloadstate.WAITFORDOWNLOAD;
                            }
                            break;
                    }

                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends an abort with byte 0 0x80 and a zero abort code to 0x600+id.
        /// </summary>
        public void SendAbortMessage(uint id)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.length = 8;
            msg.id = (Int16)(0x600 + id);
            msg.data[0] = 0x80;
            msg.data[1] = 0x00;
            msg.data[2] = 0x00;
            msg.data[3] = 0x00;
            msg.data[4] = 0x00;
            msg.data[5] = 0x00;
            msg.data[6] = 0x00;
            msg.data[7] = 0x00;
            can.SendMessage(msg);
        }

        /// <summary>
        /// Writes a 1, 2 or 4-byte value to index/sub-index on node id and waits up to 2 seconds
        /// for the confirmation. A size of 8 sends a block initiate instead, and any other size
        /// returns INVALID before sending. EarlyCanInitError decides whether closed CAN is reported
        /// before or after the frame is sent.
        /// </summary>
        public SENDRESULT WriteData(UInt32 index, UInt32 subIndex, UInt32 id, UInt32 size, UInt32 data)
        {
            System.Timers.Timer timer;
            StdCanMessage msgrx = new StdCanMessage();
            StdCanMessage msg = new StdCanMessage();
            if (!canInitialized)
            {
                if (EarlyCanInitError)
                {
                    return SENDRESULT.RESULT_NOCAN;
                }
            }

            // Values go little-endian from byte 4: size 2 with 0x1234 sends 34 12 in bytes 4 and
            // 5.
            switch (size)
            {
                case 1:// size b
                    msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE;
                    msg.data[4] = (byte)(data & 0xFF);
                    break;
                case 2:// size = w
                    msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE;
                    msg.data[4] = (byte)(data & 0xFF);
                    msg.data[5] = (byte)((data >> 8) & 0xFF);
                    break;
                case 4:// size = d
                    msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_4BYTE;
                    msg.data[4] = (byte)(data & 0xFF);
                    msg.data[5] = (byte)((data >> 8) & 0xFF);
                    msg.data[6] = (byte)((data >> 16) & 0xFF);
                    msg.data[7] = (byte)((data >> 24) & 0xFF);
                    break;
                case 8:// block
                    // For size 8 the announced length is the size itself, in bytes 4 and 5.
                    msg.data[0] = 0xC2;
                    msg.data[4] = (byte)(size % 256);
                    msg.data[5] = (byte)(size / 256);
                    msg.data[6] = 0;
                    msg.data[7] = 0;
                    break;
                default:
                    return SENDRESULT.RESULT_INVALID;
            }

            msg.id = (Int16)(0x600 + id);
            msg.data[1] = (byte)(index % 256);
            msg.data[2] = (byte)(index / 256);
            msg.data[3] = (byte)(subIndex);
            msg.length = 8;

            // The reply filter is set and the queue cleared before sending, so the reply cannot
            // arrive before the filter is ready.
            lock (thislock)
            {
                waitForID = 0x580 + id;
                if (m_receiveQueue != null)
                {
                    m_receiveQueue.Clear();
                }
            }

            can.SendMessage(msg);

            if (!canInitialized)
            {
                if (!EarlyCanInitError)
                {
                    return SENDRESULT.RESULT_NOCAN;
                }
            }

            // Start timer
            timer = new System.Timers.Timer();
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            running = true;
            timeout = false;
            while (running)
            {
                lock (thislock)
                {
                    if (m_receiveQueue.Count > 0)
                    {
                        msgrx = m_receiveQueue.Dequeue();

                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_ABORT;
                        }

                        // A reply counts only if bytes 1 to 3 repeat the index and sub-index of
                        // the request.
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_OK && msgrx.data[1] == msg.data[1]
                            && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_OK;
                        }

                        // A block initiate reply 0xA0 for the same object is also taken as
                        // success.
                        if (msgrx.data[0] == 0xA0 && msgrx.data[1] == msg.data[1]
                            && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            timer.Stop();
                            timer.Dispose();
                            waitForID = INVALID_ID;
                            return SENDRESULT.RESULT_OK;
                        }
                    }
                }

                System.Threading.Thread.Sleep(1);
            }

            timer.Stop();
            timer.Dispose();
            waitForID = INVALID_ID;

            return SENDRESULT.RESULT_TIMEOUT;
        }

        #endregion //WrithData

        #region RequestData
        /// <summary>
        /// Reads 0x100A sub 0 as text and cuts it at the first NUL. Returns "?" when CAN is closed
        /// or the read fails.
        /// </summary>
        public string ReadSwVersionString(uint id) //To get values from Cobra.
        {
            if (canInitialized == false)
            {
                return "?";
            }

            UInt32 index = 0x100A;
            UInt32 subIndex = 0x0000;
            UInt32 size = 0;
            string resultvalue = string.Empty;
            UInt32 intvalue = 0;

            SENDRESULT res = RequestData(index, subIndex, id, ref size, out resultvalue, out intvalue);

            string verStr = "?";
            if (res == SENDRESULT.RESULT_OK)
            {
                resultvalue = CanOpenHandler.TrimZeroTerminator(resultvalue);
                verStr = resultvalue == null ? "?" : string.Format("{0}", resultvalue);
            }

            return verStr;
        }

        /// <summary>
        /// Cuts at the first NUL: "1.2\0\0" gives "1.2". A string without NUL or a null stays as it
        /// is.
        /// </summary>
        public static string TrimZeroTerminator(string resultString)
        {
            if (resultString != null)
            {
                int pos = resultString.IndexOf('\0');
                int len = pos == -1 ? resultString.Length : pos < resultString.Length ? pos : resultString.Length;
                resultString = resultString.Substring(0, len);
            }
            return resultString;
        }

        /// <summary>
        /// Reads 0x2030 sub 2 and formats the number as four dotted bytes. Returns "?" when CAN is
        /// closed or the read fails.
        /// </summary>
        public string ReadIxAppSwVersionString(uint id) //To get values from Cobra.
        {
            if (canInitialized == false)
            {
                return "?";
            }

            UInt32 index = 0x2030;
            UInt32 subIndex = 0x0002; // IX 2 Version=IX APP=2
            UInt32 size = 0;
            string resultvalue = string.Empty;
            UInt32 intvalue = 0;

            SENDRESULT res = RequestData(index, subIndex, id, ref size, out resultvalue, out intvalue);

            string strVerFromValue = IntVer2StrVer(intvalue);
            return res != SENDRESULT.RESULT_OK ? "?" : strVerFromValue;
        }

        /// <summary>
        /// Same as the app read, but at sub-index 1.
        /// </summary>
        public string ReadIxBootSwVersionString(uint id) //To get values from Cobra.
        {
            if (canInitialized == false)
            {
                return "?";
            }

            UInt32 index = 0x2030;
            UInt32 subIndex = 0x0001; // IX 2 Version=IX BOOT=1
            UInt32 size = 0;
            string resultvalue = string.Empty;
            UInt32 intvalue = 0;

            SENDRESULT res = RequestData(index, subIndex, id, ref size, out resultvalue, out intvalue);

            string strVerFromValue = IntVer2StrVer(intvalue);
            return res != SENDRESULT.RESULT_OK ? "?" : strVerFromValue;
        }

        private static string IntVer2StrVer(object value)
        {
            UInt64 versionNumber = 0;
            if (value is int)
            {
                int val = (int)value;
                versionNumber = (UInt32)val;
            }
            if (value is UInt32)
            {
                UInt32 val = (UInt32)value;
                versionNumber = val;
            }
            if (value is UInt64)
            {
                UInt64 val = (UInt64)value;
                versionNumber = val;
            }
            if (value is Int64)
            {
                Int64 val = (Int64)value;
                versionNumber = (UInt64)val;
            }

            UInt64 versionByte0 = (versionNumber >> 0) & 0xFF;
            UInt64 versionByte1 = (versionNumber >> 8) & 0xFF;
            UInt64 versionByte2 = (versionNumber >> 16) & 0xFF;
            UInt64 versionByte3 = (versionNumber >> 24) & 0xFF;

            return string.Format("{0}.{1}.{2}.{3}", versionByte3, versionByte2, versionByte1, versionByte0);
        }

        /// <summary>
        /// Selection 0 reads app and boot versions with separate requests. Any other value,
        /// including the default 1, takes both from one reply.
        /// </summary>
        public void GetIxVersionInfoFromTestCan(out string appSwVersion, out string bootSwVersion)
        {

            switch (TestCanVersionsImplSelected)
            {
                case 0:
                    GetTestCanVersionsSeparately(out appSwVersion, out bootSwVersion);
                    break;
                case 1:
                default:
                    GetTestCanVersionsFromOneReply(out appSwVersion, out bootSwVersion);
                    break;
            }
        }

        private static int GetCharCount(string s, char ch)
        {
            int count = 0;
            if (String.IsNullOrEmpty(s))
            {
                return count;
            }
            foreach (char c in s)
            {
                if (ch == c)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Splits on dots and parses each part, keeping null for parts that are not integers. Text
        /// with no dot gives an empty list. Example: "1.x.3" gives [1, null, 3].
        /// </summary>
        private static IList<int?> ToVerIntnList(string s)
        {
            IList<int?> verList = new List<int?>();
            int dots = GetCharCount(s, '.');
            if (dots < 1)
            {
                return verList;
            }
            IList<string> valArr = new List<string>(s.Split('.'));
            foreach (string val in valArr)
            {
                int? nr = null;
                int t;
                if (Int32.TryParse(val, out t))
                {
                    nr = t;
                }
                verList.Add(nr);
            }
            return verList;
        }

        /// <summary>
        /// Returns three strings as objects: node id, device name and version. Nulls are replaced
        /// by empty strings.
        /// </summary>
        public object[] GetNodeScaningResult(uint id)
        {
            string[] strResults = GetNodeScaningResultBase(id);
            return ToObj(strResults);
        }

        /// <summary>
        /// Reads 0x100A, then 0x1008, for a node scan line. Missing names become "not found".
        /// Closed CAN gives a name text that HasCanNotInitializedResult finds by substring.
        /// </summary>
        private string[] GetNodeScaningResultBase(uint id)
        {
            CanOpenHandler canOpenHandler = this;
            string deviceNameResult = String.Empty;
            string versionOfUnit = String.Empty;
            string versionInfo = null;
            string deviceName = null;
            uint size = 0;
            SENDRESULT res = canOpenHandler.RequestData(0x100A, 0x0, id, ref size, out versionInfo);
            if (res == SENDRESULT.RESULT_OK)
            {
                res = canOpenHandler.RequestData(0x1008, 0x0, id, ref size, out deviceName);
                if (res == SENDRESULT.RESULT_OK)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("Id:{0} Data:{1} {2}", id.ToString(), versionInfo, deviceName);
                    Console.WriteLine(sb.ToString());

                    versionOfUnit = versionInfo;
                    deviceNameResult = deviceName;
                }
                else
                {
                    versionOfUnit = versionInfo;
                    deviceNameResult = "not found";
                }
            }
            else
            {
                if (res == SENDRESULT.RESULT_NOCAN)
                {
                    versionOfUnit = String.Empty;
                    deviceNameResult = "´CAN not initialized";
                }
                else
                {
                    versionOfUnit = String.Empty;
                    deviceNameResult = "not found";
                }
            }

            deviceNameResult = CanOpenHandler.TrimZeroTerminator(deviceNameResult);
            versionOfUnit = CanOpenHandler.TrimZeroTerminator(versionOfUnit);

            return new string[3] { id.ToString(), deviceNameResult, versionOfUnit };
        }

        public static bool HasCanNotInitializedResult(object result)
        {
            string itemToFind = "CAN not initialized";
            return FindResult(result, itemToFind);
        }

        /// <summary>
        /// Accepts an IList&lt;string&gt; or an IList&lt;object&gt;, converting objects to strings.
        /// Returns true when any item contains the trimmed text, ignoring case. Other types and
        /// empty search text give false.
        /// </summary>
        public static bool FindResult(object result, string itemToFind)
        {
            const StringComparison comp = StringComparison.InvariantCultureIgnoreCase;
            IList<string> resultAsStrList = result as IList<string>;
            IList<object> resultAsObjList = result as IList<object>;
            if (resultAsStrList == null)
            {
                if (resultAsObjList != null)
                {
                    resultAsStrList = ToStr(resultAsObjList);
                }
            }
            if (resultAsStrList == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(itemToFind))
            {
                return false;
            }

            itemToFind = itemToFind.Trim();
            if (string.IsNullOrEmpty(itemToFind))
            {
                return false;
            }

            foreach (string item in resultAsStrList)
            {
                int pos = item.IndexOf(itemToFind, comp);
                if (-1 != pos)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null array gives an empty one; null items become empty strings.
        /// </summary>
        private static object[] ToObj(string[] s)
        {
            int strLength = s == null ? 0 : s.Length;
            object[] o = new object[strLength];
            for (int i = 0; i < strLength; i++)
            {
                string str = s[i];
                if (str == null)
                {
                    str = string.Empty;
                }
                o[i] = str;
            }
            return o;
        }

        /// <summary>
        /// Items that are not strings use ToString, and nulls become empty strings.
        /// </summary>
        private static IList<string> ToStr(IList<object> o)
        {
            int strLength = o == null ? 0 : o.Count;
            string[] s = new string[strLength];
            for (int i = 0; i < strLength; i++)
            {
                object obj = o[i];
                string objAsStr = obj as string;
                if (objAsStr == null)
                {
                    if (obj != null)
                    {
                        objAsStr = obj.ToString();
                    }
                    else
                    {
                        objAsStr = string.Empty;
                    }
                }
                s[i] = objAsStr;
            }
            return s;
        }

        private static long VersionNumberAsNumber(string versionNumber)
        {
            if (versionNumber == null)
            {
                versionNumber = string.Empty;
            }

            long sum = 0;
            string[] versionNumberParts = versionNumber.Split('.');
            int versionNumberPartsLength = versionNumberParts.Length;
            long m1000 = 1 * 1000;
            long factor = 1;
            for (int i = 0; i < versionNumberPartsLength; ++i)
            {
                int index = versionNumberPartsLength - 1 - i;
                string versionPart = versionNumberParts[index];
                long versionPartValue;
                if (false == long.TryParse(versionPart, out versionPartValue))
                {
                    versionPartValue = 0;
                }
                sum += factor * versionPartValue;
                factor *= m1000;
            }
            return sum;
        }

        private static long BootVersion_1_5_0_1
        {
            get
            {
                if (false == m_bootVersion_1_5_0_1.HasValue)
                {
                    m_bootVersion_1_5_0_1 = VersionNumberAsNumber("1.5.0.1");
                }
                return (long)m_bootVersion_1_5_0_1;
            }
        }

        private static long? m_bootVersion_1_5_0_1 = null;

        public bool GetIxVersionInfo(uint id, out string appSwVersion, out string bootSwVersion)
        {
            bootSwVersion = ReadIxBootSwVersionString(id);//BootVersion
            appSwVersion = ReadSwVersionString(id);//AppSwVersion == 100A

            string appSwVersionPart2 = String.Empty;

            // A "?" boot version counts as 0, so a failed boot read never triggers the extra app
            // read.
            long bootVersionNumber = VersionNumberAsNumber(bootSwVersion);
            if (!(bootVersionNumber < BootVersion_1_5_0_1))
            {
                appSwVersionPart2 = ReadIxAppSwVersionString(id);//AppSwVersion, 2030 solved problem with hex100d
            }

            bool wasMatchingVersions = appSwVersionPart2 == appSwVersion;
            // Boot equal to app suggests the node is in boot and answering 0x100A with its boot
            // version.
            bool bootVersionOk = bootSwVersion == appSwVersion;

            if (wasMatchingVersions)
            {
                // To be even more "safe" when reading hardcoded versions
                if (bootVersionOk)
                {
                    bootVersionOk = false;
                }
            }

            bool bootVersionIsValid = IsValidVerStr(bootSwVersion);
            bool appVersionIOk = IsValidVerStr(appSwVersion);

            bool isBootwVersionUsed = bootVersionOk;

            // The second reading replaces the first only when it is longer than 3 characters and
            // different.
            if (appSwVersionPart2.Length > 3)//Minimum valid length of the IX APP version is 5
            {
                if (appSwVersion != appSwVersionPart2)
                {
                    appSwVersion = appSwVersionPart2;
                }
            }

            // If the app text still equals the boot version, it is replaced by a notice that the
            // app version cannot be read in boot.
            bool isBootVersionPresentedAsVersion = bootSwVersion == appSwVersion;

            if (appVersionIOk && bootVersionIsValid)
            {
                if (isBootVersionPresentedAsVersion)
                {
                    appSwVersion = "<Can not read APP-version while in BOOT>";
                }
                else
                {
                    // Both versions get a "*" only when boot matched the 0x100A text and the
                    // second reading supplied a different app version.
                    if (isBootwVersionUsed)
                    {
                        bootSwVersion = bootSwVersion + "*";
                        appSwVersion = appSwVersion + "*";
                    }
                }
                return true;
            }
            return false;

        }

        #region NonImportant

        /// <summary>
        /// Valid means at least two dot-separated parts, all integers: "1.2" passes, "v1.2" and "3"
        /// fail.
        /// </summary>
        private static bool IsValidVerStr(string s)
        {
            IList<int> verInts = ToVerIntList(s);
            if (verInts.Count < 2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any part that does not parse empties the whole result.
        /// </summary>
        private static IList<int> ToVerIntList(string s)
        {
            IList<int?> verIntsN = ToVerIntnList(s);
            IList<int> verInts = new List<int>();
            foreach (int? i in verIntsN)
            {
                if (i.HasValue)
                {
                    verInts.Add(i.Value);
                }
                else
                {
                    verInts.Clear();
                    return verInts;
                }
            }
            return verInts;
        }


        #endregion //NonImportant

        /// <summary>
        /// Same read, keeping only the text result.
        /// </summary>
        public SENDRESULT RequestData(UInt32 index, UInt32 subIndex, uint id, ref uint size, out string resultString) //To get values from Cobra.
        {
            Byte[] receivedBytes;
            return RequestData(index, subIndex, id, ref size, out resultString, out receivedBytes);
        }

        public SENDRESULT RequestData(UInt32 index, UInt32 subIndex, uint id, ref uint size, out string resultString, out uint intValue) //To get values from Cobra.
        {
            Byte[] receivedBytes;
            return RequestData(index, subIndex, id, ref size, out resultString, out receivedBytes, out intValue);
        }

        public SENDRESULT RequestData(UInt32 index, UInt32 subIndex, uint id, ref uint size, out string resultString, out Byte[] bytes) //To get values from Cobra.
        {
            uint intValue;
            return RequestData(index, subIndex, id, ref size, out resultString, out bytes, out intValue);
        }

        /// <summary>
        /// Chooses whether RequestData and WriteData report closed CAN before sending or after.
        /// </summary>
        public static bool EarlyCanInitError { get { return EnvironmentSettings.EarlyCanInitError; } }

        /// <summary>
        /// Runs an SDO upload of index/sub-index from node id. Expedited replies of 1, 2 or 4 bytes
        /// become a number and "0x" hex text. A segmented reply is collected segment by segment
        /// into text. One 2-second timer covers the whole exchange and is not restarted per
        /// segment. On success the object size goes into the size cache.
        /// </summary>
        public SENDRESULT RequestData(UInt32 index, UInt32 subIndex, uint id, ref uint size, out string resultString, out Byte[] bytes, out UInt32 intValue) //To get values from Cobra.
        {
            System.Timers.Timer timer;
            bool segmentedTransfer = false;
            bool frameReceived = false;
            resultString = "";
            intValue = 0;
            bytes = new byte[4];

            if (!canInitialized)
            {
                if (EarlyCanInitError)
                {
                    intValue = 0;
                    return SENDRESULT.RESULT_NOCAN;
                }
            }

            // Read the data

            SENDRESULT returnValue = SENDRESULT.RESULT_OK;
            IntPtr lpData = System.IntPtr.Zero;
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msgrx = new StdCanMessage();

            // Write
            msg.id = (Int16)(0x600 + id); // id for Cobra
            msg.data[0] = SdoConstants.SDO_SEGMENTED_UPLO_INIT; // Write class
            msg.data[1] = (byte)(index % 256);// index Low for Cobra object 
            msg.data[2] = (byte)(index / 256);// index High for Cobra object 
            msg.data[3] = (byte)subIndex;// subindex to be changed (example uses 1E)
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            msg.length = 8;

            lock (thislock)
            {
                if (m_receiveQueue != null)
                {
                    m_receiveQueue.Clear();
                }
                waitForID = 0x580 + id;
            }

            // With index 0 no request is sent; the first reply supplies the index and sub-index to
            // match.
            if (index != 0)
            {
                can.SendMessage(msg);
            }

            if (!canInitialized)
            {
                if (!EarlyCanInitError)
                {
                    intValue = 0;
                    return SENDRESULT.RESULT_NOCAN;
                }
            }

            // Start timer
            timer = new System.Timers.Timer();
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);

            running = true;
            timeout = false;
            toggleBit = false;
            // Reset so it counts only the bytes of this reply.
            size = 0;


            StringBuilder sb = new StringBuilder();
            while (running)
            {
                frameReceived = false;
                lock (thislock)
                {
                    if (m_receiveQueue.Count > 0)
                    {
                        msgrx = m_receiveQueue.Dequeue();
                        frameReceived = true;

                        // kludge to deal with "segmented" transfer initiate does not have index sub index data
                        if (index == 0)
                        {
                            msg.data[1] = msgrx.data[1];
                            msg.data[2] = msgrx.data[2];
                            msg.data[3] = msgrx.data[3];
                        }
                    }
                }
                if (frameReceived)
                {
                    if (segmentedTransfer)// Segmented transfer
                    {
                        // Bit 0 marks the last segment, and bits 1 to 3 give how many of the 7
                        // bytes are unused.
                        UInt32 lastSegmentFlag = (UInt32)((msgrx.data[0]) & 1);
                        UInt32 n = (UInt32)((msgrx.data[0] >> 1) & 7);
                        size += (7 - n);
                        char[] newbyte = new char[7];
                        newbyte[0] = (Char)msgrx.data[1];
                        newbyte[1] = (Char)msgrx.data[2];
                        newbyte[2] = (Char)msgrx.data[3];
                        newbyte[3] = (Char)msgrx.data[4];
                        newbyte[4] = (Char)msgrx.data[5];
                        newbyte[5] = (Char)msgrx.data[6];
                        newbyte[6] = (Char)msgrx.data[7];
                        // All 7 bytes are appended, padding included. That is why string reads
                        // pass through TrimZeroTerminator.
                        sb.Append(newbyte);
                        if (lastSegmentFlag == 1)// Last segment
                        {
                            running = false;
                            break;
                        }
                        // The first segment request after the initiate uses 0x60, then they
                        // alternate: 0x70, 0x60, and so on.
                        toggleBit = !toggleBit;
                        if (toggleBit)
                            msg.data[0] = 0x70;
                        else
                            msg.data[0] = 0x60;

                        msg.data[1] = 0;
                        msg.data[2] = 0;
                        msg.data[3] = 0;
                        msg.data[4] = 0;
                        msg.data[5] = 0;
                        msg.data[6] = 0;
                        msg.data[7] = 0;
                        msg.length = 8;
                        can.SendMessage(msg);
                    }
                    else
                    {
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_ERROR_ABORT)
                        {
                            // An abort leaves error text and size 0, and the result is ABORT.
                            sb.Append("Error - SDO abort received");
                            size = 0;
                            returnValue = SENDRESULT.RESULT_ABORT;
                            running = false;
                        }
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_1BYTE_READ &&  msgrx.data[1] == msg.data[1] && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            UInt32 value = msgrx.data[4];
                            sb.Append("0x" + Convert.ToString(value, 16));
                            size = 1; // 8 bit object size
                            bytes[0] = msgrx.data[4];
                            intValue = value;
                            running = false;
                        }
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_2BYTE_READ && msgrx.data[1] == msg.data[1] && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            UInt32 value = (UInt32)(msgrx.data[4] + (msgrx.data[5] << 8));
                            sb.Append("0x" + Convert.ToString(value, 16));
                            size = 2; // 16 bit object size
                            bytes[0] = msgrx.data[4];
                            bytes[1] = msgrx.data[5];
                            intValue = value;
                            running = false;
                        }
                        if (msgrx.data[0] == SdoConstants.SDO_REPLY_4BYTE_READ && msgrx.data[1] == msg.data[1] && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            UInt32 value = (UInt32)(msgrx.data[4] + (msgrx.data[5] << 8) + (msgrx.data[6] << 16) + (msgrx.data[7] << 24));
                            sb.Append("0x" + Convert.ToString(value, 16));
                            size = 4; // 32 bit object size
                            bytes[0] = msgrx.data[4];
                            bytes[1] = msgrx.data[5];
                            bytes[2] = msgrx.data[6];
                            bytes[3] = msgrx.data[7];
                            intValue = value;
                            running = false;
                        }
                        // 0x41 starts a segmented transfer. The size the node announces is not
                        // used; size grows from the segments instead.
                        if (msgrx.data[0] == 0x41 && msgrx.data[1] == msg.data[1] && msgrx.data[2] == msg.data[2] && msgrx.data[3] == msg.data[3])
                        {
                            msg.data[0] = 0x60;
                            msg.data[1] = 0;
                            msg.data[2] = 0;
                            msg.data[3] = 0;
                            msg.data[4] = 0;
                            msg.data[5] = 0;
                            msg.data[6] = 0;
                            msg.data[7] = 0;
                            msg.length = 8;
                            can.SendMessage(msg);
                            segmentedTransfer = true;
                        }
                    }
                }
                if (running)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            waitForID = INVALID_ID;

            // A fired timer turns any result, even one already set, into TIMEOUT.
            if (timeout)
            {
                returnValue = SENDRESULT.RESULT_TIMEOUT;
            }

            timer.Stop();
            timer.Dispose();

            resultString = sb.ToString();

            bool getOk = returnValue == SENDRESULT.RESULT_OK;
            if (getOk)
            {
                // The size cache is how SetSdoValue learns the width to write.
                SetCachedSize(index, subIndex, size);
            }

            return returnValue;
        }

        //
        //OnTimedEvent
        //
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            running = false;
            timeout = true;
        }

        #endregion //RequestData

        #region StartStopBlockTransferServer
        /// <summary>
        /// Starts BlockTransferServer on its own thread with the node id as the thread argument.
        /// Returns false when CAN is closed.
        /// </summary>
        public bool StartBlockTransferServer(uint id)
        {
            if (canInitialized == false)
            {
                return false;
            }
            blockserverrunning = true;
            blockServerThread = new Thread(BlockTransferServer);
            blockServerThread.Start(id);
            return true;
        }

        /// <summary>
        /// Clears the flag and waits for the server loop to end, up to one 10 ms pass.
        /// </summary>
        public void StopBlockTransferServer()
        {
            if (blockserverrunning == true)
            {
                blockserverrunning = false;
                blockServerThread.Join();
            }
        }
        #endregion //

        #region LoadTest
        /// <summary>
        /// Returns false when CAN is closed; otherwise starts LoadTest on its own thread.
        /// </summary>
        public bool StartLoadTest(List<uint> cobids,// List of cob id for test id range 0-127
            uint messages,                          // Number of messages 0 = infinite
            uint id,                                // Unique id
            uint sleep,                             // Sleep between rounds (cob id list range in ms)
            uint datasize)                          // Size of test message range 2-8
        {
            LoadTestInfo loadTestInfo = new LoadTestInfo();
            loadTestInfo.id = id;
            loadTestInfo.messages = messages;
            loadTestInfo.cobidlist = cobids;
            loadTestInfo.sleep = sleep;
            loadTestInfo.datasize = datasize;
            if (canInitialized == false)
            {
                return false;
            }
            loadTestRunning = true;
            loadTestThread = new Thread(LoadTest);
            loadTestThread.Start(loadTestInfo);
            return true;
        }

        public void StopLoadTest()
        {
            if (loadTestRunning == true)
            {
                loadTestRunning = false;
                loadTestThread.Join();
            }
        }
        /// <summary>
        /// Each round sends one frame per id in the list, then sleeps. messages 0 means run until
        /// stopped. A failed send is retried every 1 ms until it goes out or the test is stopped.
        /// </summary>
        public void LoadTest(Object data)
        {
            UInt16 testnr = 0;
            UInt32 messages = ((LoadTestInfo)data).messages;
            UInt32 id = ((LoadTestInfo)data).id;
            UInt32 sleep = ((LoadTestInfo)data).sleep;
            UInt32 datasize = ((LoadTestInfo)data).datasize;
            List<uint> cobidlist = ((LoadTestInfo)data).cobidlist;

            StdCanMessage msg = new StdCanMessage();

            msg.data[0] = 0;
            msg.data[1] = 0;
            msg.data[2] = 0;
            msg.data[3] = 0;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            msg.length = (short)datasize;

            for (Int32 i = 0; ((i < messages) || (messages == 0)) && loadTestRunning; i++)
            {
                for (Int32 j = 0; j < cobidlist.Count; j++)
                {
                    // The 16-bit counter goes in bytes 0 and 1, high byte first: 300 gives 01 2C.
                    // It wraps after 65535, and a datasize below 2 cuts it off.
                    msg.data[0] = (byte)(testnr / 256);
                    msg.data[1] = (byte)(testnr % 256);
                    testnr++;
                    msg.id = (Int16)cobidlist[j];

                    bool sent;
                    do
                    {
                        sent = can.SendMessage(msg);
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && loadTestRunning);
                }
                Thread.Sleep((Int32)sleep);
            }
            // The flag is cleared on a normal end too, so StopLoadTest afterwards does not Join.
            loadTestRunning = false;
            if (LoadTestFinishedD != null)
            {
                LoadTestFinishedD();	// Inform main thread
            }
        }

        /// <summary>
        /// Dedicated Thread
        /// </summary>
        private void Supervision()
        {
            StdCanMessage msg = new StdCanMessage();
            this.m_receiveQueue = new Queue<StdCanMessage>();
            bool rxok;
            while (supervisionRunning)
            {
                for (int i = 0; (i < 100) && supervisionRunning; i++)
                {
                    rxok = can.GetMessage(out msg, 1000);
                    if (rxok)
                    {
                        // Ids 0x701 to 0x77F go to NmtStateD as node id and state byte, and to
                        // boot-up collection.
                        if ((msg.id > 0x700) && (msg.id <= 0x77F))//NMT state messages
                        {
                            if (NmtStateD != null)
                            {
                                NmtStateD(msg.id - 0x700, msg.data[0]);
                            }
                            MonitorBootupMessages(msg);
                        }
                        if ((msg.id > 0x80) && (msg.id < 0xFF))
                        {
                            if (this.EmcyD != null)
                            {
                                // Byte 0 is the high byte of the error code: bytes 10 00 give
                                // 0x1000. Byte 2 is the error register, and bytes 3 to 6 form the
                                // user field with byte 3 highest.
                                long emcyValue = (msg.data[1] << 0) + (msg.data[0] << 8);
                                long errorRegisterValue = msg.data[2];
                                long userDefinedEmcyErrorField =
                                      (msg.data[3] << 24) +
                                      (msg.data[4] << 16) +
                                      (msg.data[5] << 8) +
                                      msg.data[6];
                                EmcyD(msg.id - 0x80, emcyValue, errorRegisterValue, userDefinedEmcyErrorField);
                            }
                        }
                        lock (thislock)
                        {
                            // keep alive
                            // if id = 700 msg.data[0] 0 emit signal
                            if ((msg.id & -0x80) == 0x700)
                            {
                                int deviceNodeId = msg.id & 0x7f;
                                bool downLoadAppCandidate = false;
                                // A frame with no data gives 0xFF, which is not treated as a
                                // boot-up.
                                byte bootupStat = msg.data == null ? (byte)0xff : msg.data.Length == 0 ? (byte)0xff : msg.data[0];
                                
                                switch (bootupStat)
                                {

                                    // Only state 0 runs the boot-up action; every other state
                                    // skips it.
                                    case 0x00:					// Boot-up
                                        downLoadAppCandidate = true;
                                        break;
                                    case 0x04:					// Stopped
                                    case 0x05:					// Operational
                                    case 0x7F:					// Pre-Operational
                                    default:
                                        downLoadAppCandidate = false;
                                        break;
                                }
                                if (downLoadAppCandidate)
                                {
                                    DeviceBootupAction action = this.DeviceBootupAction;
                                    if (action != null)
                                    {
                                        if (BootupAutoFeaturesOn)
                                        {
                                            action(deviceNodeId);
                                        }
                                    }
                                }
                            }

                            // Diagnostic replies are handled here on the Supervision thread, under
                            // the same lock.
                            if (msg.id == 0x559)
                            {
                                HandleRxDiagInfo(msg);
                            }

                            if (msg.id == waitForID) //Making sure we dont get PDO while reading
                            {
                                this.m_receiveQueue.Enqueue(msg);
                            }

                        }
                    }
                }
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// False until set; the getter stores the default on first read.
        /// </summary>
        public static bool BootupAutoFeaturesDeactivated
        {
            get
            {
                if (m_bootupAutoFeaturesDeactivated.HasValue) return (bool)m_bootupAutoFeaturesDeactivated;
                m_bootupAutoFeaturesDeactivated = false;
                return (bool)m_bootupAutoFeaturesDeactivated;
            }
            set
            {                
                if (value == m_bootupAutoFeaturesDeactivated)
                {
                    return;
                }
                m_bootupAutoFeaturesDeactivated = value;
            }
        }

        /// <summary>
        /// True until set; while true, boot-up frames run DeviceBootupAction.
        /// </summary>
        public static bool BootupAutoFeaturesOn
        {
            get
            {
                if (m_bootupAutoFeaturesOn.HasValue) return (bool)m_bootupAutoFeaturesOn;
                m_bootupAutoFeaturesOn = true;
                return (bool)m_bootupAutoFeaturesOn;
            }
            set
            {
                if (value == m_bootupAutoFeaturesOn)
                {
                    return;
                }
                m_bootupAutoFeaturesOn = value;
            }
        }

        private static bool? m_bootupAutoFeaturesDeactivated = null;
        private static bool? m_bootupAutoFeaturesOn = null;

        /// <summary>
        /// Enables the "CRC support" trace line in BlockTransferUpload.
        /// </summary>
        private static bool TraceBlockUploadCrc = false;

        #endregion //LoadTest



        /// <summary>
        /// Reads up to 1000 frames from the temporary interface, each waiting up to 1 second, until
        /// both a 0x300 and a 0x301 frame have arrived. A later frame replaces an earlier one with
        /// the same id, and a missing one stays null.
        /// </summary>
        public void GetMessageIX(out StdCanMessage msg1, out StdCanMessage msg2)
        {
            StdCanMessage msg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool rxok;
            bool got_msgIx1 = false;
            bool got_msgIx2 = false;

            msg1 = null;
            msg2 = null;
            for (int i = 0; i < 1000; i++)
            {
                rxok = canTemp.GetMessage(out msg, 1000);
                if (rxok)
                {
                    if (msg.id == 0x300)
                    {
                        msg1 = msg;
                        got_msgIx1 = true;
                    }
                    else if (msg.id == 0x301)
                    {
                        msg2 = msg;
                        got_msgIx2 = true;
                    }
                }
                if (got_msgIx1 && got_msgIx2)
                    break;
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Returns the mode byte for an analog input from 1 to 8, or 0 when the input is out of
        /// range or no reply comes. A real mode 0 looks the same. The request goes out on 0x10B and
        /// the reply is read from the temporary interface.
        /// </summary>
        public int GetAnalogMode(int input)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent, rxok;
            int count = 0;
            int count2 = 0;

            if (input < 1 || input > 8)
                return 0;

            msg.id = 0x10B;
            msg.data[0] = (byte)input;
            msg.length = 1;

            // The outer loop runs once. Up to 5 send-and-wait attempts follow, and the send retry
            // counter is shared by all of them.
            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);

                    for (int i = 0; i < 500; i++)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            if (rxmsg.id == 0x10B)
                            {
                                return (int)rxmsg.data[input - 1];
                            }
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
            } while (++count2 < 1);
            return 0;
        }

        /// <summary>
        /// Same pattern as GetAnalogMode for digital inputs 1 to 4, using id 0x205.
        /// </summary>
        public int GetDigitalMode(int input)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent, rxok;
            int count = 0;
            int count2 = 0;

            if (input < 1 || input > 4)
                return 0;

            msg.id = 0x205;
            msg.data[0] = 0;
            msg.length = 1;

            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);

                    for (int i = 0; i < 500; i++)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            if(rxmsg.id==0x205)
                            {
                                return (int)rxmsg.data[input-1];
                            }
                        }
                        System.Threading.Thread.Sleep(1);
                     }
                }
            } while(++count2<1);
            return 0;
        }

        /// <summary>
        /// Same pattern for frequency inputs 1 and 2, using id 0x209.
        /// </summary>
        public int GetFrequencyMode(int input)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent, rxok;
            int count = 0;
            int count2 = 0;

            if (input < 1 || input > 2)
                return 0;

            msg.id = 0x209;
            msg.data[0] = 0;
            msg.length = 1;

            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);

                    for (int i = 0; i < 500; i++)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            if (rxmsg.id == 0x209)
                            {
                                return (int)rxmsg.data[input - 1];
                            }
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
            } while (++count2 < 1);
            return 0;
        }

        /// <summary>
        /// Gets each version on its own. With the combined reply selected, that means two full
        /// request exchanges. Any exception gives "?".
        /// </summary>
        private void GetTestCanVersionsSeparately(out string appSwVersion, out string bootSwVersion)
        {
            try
            {
                appSwVersion = getAppVersion();
            }
            catch (Exception)
            {
                appSwVersion = "?";
            }
            try {
                bootSwVersion = getBlVersion();
            } catch (Exception)
            {
                bootSwVersion = "?";
            }
        }

        /// <summary>
        /// The first read creates the stopwatch and returns long.MaxValue. Later reads give elapsed
        /// time plus the offset. Setting restarts the stopwatch and stores the value as the offset.
        /// </summary>
        private long TimeSinceStartReceive
        {
            get
            {
                if (m_timeSinceStartReceiveSw == null)
                {
                    m_timeSinceStartReceiveSw = new Stopwatch();
                    m_timeSinceStartReceiveSw.Start();
                    return long.MaxValue;
                }
                else
                {
                    return m_timeSinceStartReceiveSw.ElapsedMilliseconds + m_offsetTimeSinceStartReceive;
                }
            }
            set
            {
                if (m_timeSinceStartReceiveSw != null)
                {
                    m_timeSinceStartReceiveSw.Stop();
                    m_timeSinceStartReceiveSw.Reset();
                    m_timeSinceStartReceiveSw.Start();
                }
                m_offsetTimeSinceStartReceive = value;
            }
        }
        private long m_offsetTimeSinceStartReceive = 0;

        Stopwatch m_timeSinceStartReceiveSw = null;

        /// <summary>
        /// Debug record of one id and the payloads seen on it while waiting for a version reply.
        /// </summary>
        private class LogCanMsg
        {
            public Int32 CanId;
            public string CanIdDbg
            {
                get
                {
                    return String.Format("0x{0}({1})", this.CanId.ToString("X"), this.CanId);
                }
            }

            private List<byte[]> m_msgList;

            public int Count { get { return this.MsgList.Count; } }

            public override string ToString()
            {
                return String.Format("{0}, Count={1}", this.CanIdDbg, this.Count);
            }

            public List<byte[]> MsgList
            {
                get
                {
                    if (m_msgList == null)
                    {
                        m_msgList = new List<byte[]>();
                    }
                    return m_msgList;
                }
            }
        }

        /// <summary>
        /// Carries StartLoadTest's arguments into the load-test thread.
        /// </summary>
        private class LoadTestInfo
        {
            public uint messages;
            public uint id;
            public List<uint> cobidlist;
            public uint sleep;
            public uint datasize;
        }


        /// <summary>
        /// 0 asks for app and boot versions separately; anything else uses one reply for both.
        /// </summary>
        private static int TestCanVersionsImplSelected = 1;

        private void GetTestCanVersionsFromOneReply(out string appSwVersion, out string bootSwVersion)
        {
            appSwVersion = "Error";
            bootSwVersion = "Error";

            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;

            Dictionary<Int16, LogCanMsg> testDbg = new Dictionary<Int16, LogCanMsg>();

            bool sent, rxok;
            int count = 0;
            int count2 = 0;
            int rxCount = 0;

            TimeSinceStartReceive = 0;
            long timeSinceReceive = 0;
            msg.id = 0x104;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        System.Threading.Thread.Sleep(10);
                        sent = can.SendMessage(msg);
                        System.Threading.Thread.Sleep(10);
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);
                    TimeSinceStartReceive = 0;
                    timeSinceReceive = TimeSinceStartReceive;
                    const long rxWait = 2000;
                    while (timeSinceReceive < rxWait)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            rxCount++;
                            if (rxmsg.id == 0x104)
                            {
                                timeSinceReceive = TimeSinceStartReceive;
                                appSwVersion = "v" + rxmsg.data[0] + "." + rxmsg.data[1] + "." + rxmsg.data[2] + "." + rxmsg.data[3];
                                bootSwVersion = "v" + rxmsg.data[4] + "." + rxmsg.data[5] + "." + rxmsg.data[6] + "." + rxmsg.data[7];
                                return;
                            }
                            else
                            {
                                // Other frames are grouped by id in testDbg and kept only for
                                // inspection.
                                LogCanMsg logMsg;
                                if (false == testDbg.TryGetValue(rxmsg.id, out logMsg))
                                {
                                    logMsg = new LogCanMsg();
                                    logMsg.CanId = rxmsg.id;
                                    testDbg.Add(rxmsg.id, logMsg);
                                }
                                logMsg.MsgList.Add(rxmsg.data);
                            }
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(1);
                        }
                        timeSinceReceive = TimeSinceStartReceive;
                    }
                }
            } while (++count2 < 1);
            if (rxCount == 0)
            {
                string userInfo = String.Format("NADA During={0}ms", timeSinceReceive);
                Console.WriteLine("BP {0}", userInfo);
            }
        }

        /// <summary>
        /// Selection 0 uses the direct read; any other value uses the combined reply.
        /// </summary>
        public String getBlVersion()
        {
            switch (TestCanVersionsImplSelected)
            {
                case 0:
                    return this.getBlVersionDirect(); 
                case 1:
                break;
            }
            return getBlVersionFromVersionsReply();
        }

        public String getAppVersion()
        {
            switch (TestCanVersionsImplSelected)
            {
                case 0:
                    return this.getAppVersionDirect();
                case 1:
                    break;
            }
            return getAppVersionFromVersionsReply();
        }

        private String getBlVersionFromVersionsReply()
        {
            string appSwVersion, bootSwVersion;
            GetTestCanVersionsFromOneReply(out appSwVersion, out bootSwVersion);
            return bootSwVersion;
        }

        private String getAppVersionFromVersionsReply()
        {
            string appSwVersion, bootSwVersion;
            GetTestCanVersionsFromOneReply(out appSwVersion, out bootSwVersion);
            return appSwVersion;
        }

        /// <summary>
        /// Sends 0x104 twice per attempt, up to 5 attempts each checking 100 frames, and returns
        /// bytes 4 to 7 as "vA.B.C.D" or "Error".
        /// </summary>
        private String getBlVersionDirect()
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent, rxok;
            int count = 0;
            int count2 = 0;

            msg.id = 0x104;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);
                    for (int i = 0; i < 100; i++)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            if (rxmsg.id == 0x104)
                            {
                                return "v" + rxmsg.data[4] + "." + rxmsg.data[5] + "." + rxmsg.data[6] + "." + rxmsg.data[7];
                            }
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
            } while (++count2 < 1);
            return "Error";
        }

        /// <summary>
        /// Like getBlVersionDirect, but formats bytes 0 to 3.
        /// </summary>
        public String getAppVersionDirect()
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent, rxok;
            int count = 0;
            int count2 = 0;

            msg.id = 0x104;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = can.SendMessage(msg);
                        sent = can.SendMessage(msg);
                        count++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count < 100);
                    for (int i = 0; i < 100; i++)
                    {
                        rxok = canTemp.GetMessage(out rxmsg, 1000);
                        if (rxok)
                        {
                            if (rxmsg.id == 0x104)
                            {
                                return "v" + rxmsg.data[0] + "." + rxmsg.data[1] + "." + rxmsg.data[2] + "." + rxmsg.data[3];
                            }
                        }
                        System.Threading.Thread.Sleep(1);
                    }
                }
            } while (++count2 < 1);
            return "Error";
        }

        /// <summary>
        /// Requests on 0x103 and reads three 16-bit values, high byte first, each minus 56: 00 50
        /// gives 80 - 56 = 24. Without a reply the result is {-255, 0, 0}. Up to 5 rounds of 500
        /// reads.
        /// </summary>
        public int[] GetTemps()
        {
            int[] temps = new int[3]//readmode()
            {
                -255, 0, 0
            };
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage msgrx = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool rxok, sent;
            int count = 0;
            int ctrl = 0;

            msg.id = 0x103;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                do
                { 
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1);}
                } while (!sent && count < 100);

                for (int j = 0; j < 500; j++)
                {
                    rxok = canTemp.GetMessage(out msgrx, 1000);
                    if (rxok)
                    {
                        if (msgrx.id == 0x103)
                        {
                            temps[0] = msgrx.data[1] + msgrx.data[0] * 256 - 56;
                            temps[1] = msgrx.data[3] + msgrx.data[2] * 256 - 56;
                            temps[2] = msgrx.data[5] + msgrx.data[4] * 256 - 56;
                            return temps;
                        }
                    }
                    System.Threading.Thread.Sleep(1);
                }
            } while (++ctrl < 5);
            return temps;
        }

        /// <summary>
        /// Requests on 0x203 and returns reply bytes 0 to 3; all four are 0 when no reply arrives.
        /// </summary>
        public void GetDigitalValue(out int input1, out int input2, out int input3, out int input4)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool rxok, sent;
            int count =0;
            int ctrl = 0;

            msg.id = 0x203;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
                for (int j = 0; j < 500; j++)
                {
                    rxok = canTemp.GetMessage(out rxmsg, 1000);
                    if (rxok)
                    {
                        if (rxmsg.id == 0x203)
                        {
                            input1 = rxmsg.data[0];
                            input2 = rxmsg.data[1];
                            input3 = rxmsg.data[2];
                            input4 = rxmsg.data[3];
                            return;
                        }
                    }
                    System.Threading.Thread.Sleep(1);
                }
            } while (++ctrl < 5);
            input1 = 0;
            input2 = 0;
            input3 = 0;
            input4 = 0;
        }

        /// <summary>
        /// Requests on 0x206 and returns reply bytes 0 and 1; both are 0 when no reply arrives.
        /// </summary>
        public void GetFrequencyValueDigital(out int input1, out int input2)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool rxok, sent;
            int count = 0;
            int ctrl = 0;

            msg.id = 0x206;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
                for (int j = 0; j < 500; j++)
                {
                    rxok = canTemp.GetMessage(out rxmsg, 1000);
                    if (rxok)
                    {
                        if (rxmsg.id == 0x206)
                        {
                            input1 = rxmsg.data[0];
                            input2 = rxmsg.data[1];
                            return;
                        }
                    }
                    System.Threading.Thread.Sleep(1);
                }
            } while (++ctrl < 5);
            input1 = 0;
            input2 = 0;
        }

        /// <summary>
        /// Requests on 0x207. Bytes 0 to 3 and 4 to 7 each fill a FrequencyFloat, and its float
        /// field is returned. Both are 0 when no reply arrives.
        /// </summary>
        public void GetFrequencyValueFrequency(out float input1, out float input2)//GET FREQUENCY
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage rxmsg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool rxok, sent;
            int count = 0;
            int ctrl = 0;

            msg.id = 0x207;
            msg.data[0] = 0;
            msg.length = 1;
            do
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
                for (int j = 0; j < 500; j++)
                {
                    rxok = canTemp.GetMessage(out rxmsg, 1000);
                    if (rxok)
                    {
                        if (rxmsg.id == 0x207)
                        {
                            FrequencyFloat f;
                            f.f = 11;
                            f.Byte1 = rxmsg.data[0];
                            f.Byte2 = rxmsg.data[1];
                            f.Byte3 = rxmsg.data[2];
                            f.Byte4 = rxmsg.data[3];
                            FrequencyFloat f2;
                            f2.f = 22;
                            f2.Byte1 = rxmsg.data[4];
                            f2.Byte2 = rxmsg.data[5];
                            f2.Byte3 = rxmsg.data[6];
                            f2.Byte4 = rxmsg.data[7];
                            input1 = f.f;
                            input2 = f2.f;
                            return;
                        }
                    }
                    System.Threading.Thread.Sleep(1);
                }
            } while (++ctrl < 5);
            input1 = 0;
            input2 = 0;
            return;
        }

        // Set mode for inputs or outputs
        // 0 = disabled input
        // 1 = digital input 0-12 V
        // 2 = digital input 0-24 V
        // 3 = 4-20 mA input
        // 4 = 0-20 mA input
        // 5 = NTC10 input
        // 6 = NTC1k8 input
        // 7 = NTC 0-32 V output
        public void SetAnalogMode(int input, int mode)
        {
            StdCanMessage msg = new StdCanMessage();
            bool sent;
            int count = 0;
            if (input < 1 || input > 8)
                return;
            if (mode < 0 || mode > 7)
                return;

            msg.id = 0x102;
            msg.data[0] = (byte)input;
            msg.data[1] = (byte)mode;
            msg.length = 2;
            for (int j = 0; j < 5; j++)
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
            }
        }

        // Set mode for inputs or outputs
        // 0 = disabled
        // 1 = digital input 0-12 V (nominal value=10V)
        // 2 = digital input 0-24 V (nominal value=22V)
        // 3 = open collector output (nominal value=22V)
        public void SetDigitalMode(int input, int mode)
        {
            StdCanMessage msg = new StdCanMessage();
            bool sent;
            int count = 0;

            if (input < 1 || input > 4)
                return;
            if (mode < 0 || mode > 3)
                return;

            msg.id = 0x204;
            msg.data[0] = (byte)input;
            msg.data[1] = (byte)mode;
            msg.length = 2;
            for (int j = 0; j < 5; j++)
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
            }
        }

        // Set mode for inputs or outputs
        // 0 = disabled
        // 1 = frequency 0-32V
        // 2 = frequency 0-64V (only frequency 2)
        // 3 = PWM
        public void SetFrequencyMode(int input, int mode)
        {
            StdCanMessage msg = new StdCanMessage();
            bool sent;
            int count = 0;
            if (input < 1 || input > 2)
                return;
            if (mode < 0 || mode > 3)
                return;

            msg.id = 0x208;
            msg.data[0] = (byte)input;
            msg.data[1] = (byte)mode;
            msg.length = 2;
            for (int j = 0; j < 5; j++)
            {
                do
                {
                    sent = can.SendMessage(msg);
                    count++;
                    if (!sent) { Thread.Sleep(1); }
                } while (!sent && count < 100);
            }
        }

        ////////////////////////////////
        // additional methods
        ////////////////////////////////


        /// <summary>
        /// Disposable
        /// </summary>
        private CanDriverInterface CanTemp
        {
            // Reuses one temporary interface. If the property has not been read for more than 2000
            // ms, the old interface is released and a new one is created. Every read restarts the
            // idle stopwatch.
            get
            {
                long ms = ElapsedMillisecondsSinceCanTempUse;
                if (m_canTemp == null)
                {
                    m_canTemp = can.CreateTemporaryInterface();
                }
                else if (ms > 2000)
                {
                    TerminateCanTemp();
                    m_canTemp = can.CreateTemporaryInterface();
                }

                RestartCanTempStopwatch();
                return m_canTemp;
            }
        }

        /// <summary>
        /// Releases the temporary interface if one exists; the next CanTemp read creates a new one.
        /// </summary>
        public void TerminateCanTemp()
        {
            if (m_canTemp != null)
            {
                can.DisconnectTemporaryInterface(m_canTemp);
                m_canTemp = null;
            }
        }

        /// <summary>
        /// Keeps the temporary interface when the driver reports use within 1500 ms or CanTemp was
        /// read within 2000 ms; otherwise releases it.
        /// </summary>
        public void RefreshCanTempConnection()
        {
            CanDriverInterface driver = can;

            CanDriverInterface canTempLocal = m_canTemp;
            if (null == canTempLocal)
            {
                return;
            }

            bool wasInUse = driver.HasTemporaryInterfaceBeenInUseSince(canTempLocal, 1500);

            long ms = ElapsedMillisecondsSinceCanTempUse;

            bool keepTempAlive = (wasInUse || ms < 2000);
            if (!keepTempAlive)
            {
                TerminateCanTemp();
            }
        }

        private void RestartCanTempStopwatch()
        {
            Stopwatch sw = CanTempSw;
            sw.Stop();
            sw.Reset();
            sw.Start();
        }

        private long ElapsedMillisecondsSinceCanTempUse
        {
            get
            {
                Stopwatch sw = CanTempSw;
                return sw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Created and started on first use, so the first idle reading measures time since then.
        /// </summary>
        private Stopwatch CanTempSw
        {
            get
            {
                if (m_canTempSw == null)
                {
                    m_canTempSw = new Stopwatch();
                    m_canTempSw.Start();
                }
                return m_canTempSw;
            }
        }

        private CanDriverInterface m_canTemp = null;

        private Stopwatch m_canTempSw = null;

        /// <summary>
        /// Sends the reference value on msgId five times through the temporary interface, high byte
        /// first in bytes 0 and 1. After 1 second it reads eight 16-bit values from the 0x300 and
        /// 0x301 frames. Success needs both frames and every value within ±0.3%: for 10000, 9970 to
        /// 10030 pass. Tries up to 10 rounds; a failed last send returns false at once.
        /// </summary>
        private bool CalibrateVoltage(Int16 msgId, UInt16 refval)
        {
            StdCanMessage msg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent = false;
            int count = 0;
            int count2 = 0;
            bool withinTolerance = false;
            int n = 0;
            while (!withinTolerance && n < 10)
            {
                count = 0;
                count2 = 0;
                msg.id = msgId;
                msg.data[0] = (byte)(refval / 256);
                msg.data[1] = (byte)(refval & 0xFF);
                msg.data[2] = 0;
                msg.length = 3;
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = canTemp.SendMessage(msg);
                        count2++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count2 < 100);
                }
                if (!sent)
                    return false;
                Thread.Sleep(1000);

                StdCanMessage m1, m2;
                GetMessageIX(out m1, out m2);
                ushort[] values = new ushort[8];
                if (m1 != null)
                {
                    values[0] = (ushort)(m1.data[1] + m1.data[0] * 256);
                    values[1] = (ushort)(m1.data[3] + m1.data[2] * 256);
                    values[2] = (ushort)(m1.data[5] + m1.data[4] * 256);
                    values[3] = (ushort)(m1.data[7] + m1.data[6] * 256);
                }
                if (m2 != null)
                {
                    values[4] = (ushort)(m2.data[1] + m2.data[0] * 256);
                    values[5] = (ushort)(m2.data[3] + m2.data[2] * 256);
                    values[6] = (ushort)(m2.data[5] + m2.data[4] * 256);
                    values[7] = (ushort)(m2.data[7] + m2.data[6] * 256);
                }
                if (m1 != null && m2 != null)
                {
                    withinTolerance = true;
                    for (int i = 0; i < 8; i++)
                    {
                        // Tolerance is judged only when both frames arrived; otherwise the round
                        // counts as a miss.
                        if (values[i] > refval * 1.003 || values[i] < refval * 0.997)
                        {
                            withinTolerance = false;
                        }
                    }
                }
                ++n;
            }
            return withinTolerance;
        }

        /// <summary>
        /// Voltage calibration through id 0x106.
        /// </summary>
        public bool Calibrate10V(UInt16 refval)
        {
            return CalibrateVoltage(0x106, refval);
        }

        /// <summary>
        /// Voltage calibration through id 0x107.
        /// </summary>
        public bool Calibrate32V(UInt16 refval)
        {
            return CalibrateVoltage(0x107, refval);
        }

        /// <summary>
        /// Like CalibrateVoltage, on id 0x108 with the input number in byte 2, but only the chosen
        /// input's value is checked. Input 6 reads m2 bytes 2 and 3. One frame is enough to judge;
        /// a missing frame leaves its four values at 0.
        /// </summary>
        public bool CalibrateCurr(UInt16 refval, int input)
        {
            StdCanMessage msg = new StdCanMessage();
            CanDriverInterface canTemp = CanTemp;
            bool sent = false;
            int count =0;
            int count2 = 0;
            bool withinTolerance = false;
            int n = 0;

            if (input < 1 || input > 8)
                return false;

            while (!withinTolerance && n < 10)
            {
                count = 0;
                count2 = 0;
                msg.id = 0x108;
                msg.data[0] = (byte)(refval / 256);
                msg.data[1] = (byte)(refval & 0xFF);
                msg.data[2] = (byte)input;
                msg.length = 3;
                for (int j = 0; j < 5; j++)
                {
                    do
                    {
                        sent = canTemp.SendMessage(msg);
                        count2++;
                        if (!sent) { Thread.Sleep(1); }
                    } while (!sent && count2 < 100);
                }
                if (!sent)
                    return false;
                Thread.Sleep(1000);
                StdCanMessage m1, m2;
                GetMessageIX(out m1, out m2);
                ushort[] values = new ushort[8];
                if (m1 != null)
                {
                    values[0] = (ushort)(m1.data[1] + m1.data[0] * 256);
                    values[1] = (ushort)(m1.data[3] + m1.data[2] * 256);
                    values[2] = (ushort)(m1.data[5] + m1.data[4] * 256);
                    values[3] = (ushort)(m1.data[7] + m1.data[6] * 256);
                }
                if (m2 != null)
                {
                    values[4] = (ushort)(m2.data[1] + m2.data[0] * 256);
                    values[5] = (ushort)(m2.data[3] + m2.data[2] * 256);
                    values[6] = (ushort)(m2.data[5] + m2.data[4] * 256);
                    values[7] = (ushort)(m2.data[7] + m2.data[6] * 256);
                }
                if (m1 != null || m2 != null)
                {
                    withinTolerance = true;
                    if (values[input - 1] > refval * 1.003 || values[input - 1] < refval * 0.997)
                    {
                        withinTolerance = false;
                    }
                }
                ++n;
            }
            return withinTolerance;
        }

        /// <summary>
        /// Interval for Sync in ms, read on every pass, so changes apply at once.
        /// </summary>
        private int m_syncTime = 0;

        /// <summary>
        /// Interval 0 stops a running Sync thread and waits for it. A non-zero interval updates
        /// m_syncTime and starts a new Sync thread.
        /// </summary>
        public void GenerateSync(int sleep)
        {
            m_syncTime = sleep;
            if (syncrunning && sleep == 0)
            {
                syncrunning = false;
                syncThread.Join();
                return;

            }
            syncThread = new Thread(Sync);
            syncrunning = true;
            syncThread.Start();
        }

        /// <summary>
        /// Sends an empty frame on id 0x80 every m_syncTime ms until syncrunning is cleared. At
        /// interval 0 nothing is sent and Sleep(0) only yields.
        /// </summary>
        public void Sync()
        {
            while (syncrunning)
            {
                if (m_syncTime > 0)
                {
                    StdCanMessage msg = new StdCanMessage();
                    msg.id = 0x80;
                    msg.length = 0;
                    can.SendMessage(msg);
                }
                System.Threading.Thread.Sleep(m_syncTime);
            }
        }

        /// <summary>
        /// Running CRC for BlockTransfer; setCrc resets it and calculateCrc adds one byte at a
        /// time.
        /// </summary>
        private ushort crc = 0;

        /// <summary>
        /// The common table-free byte update for CRC-16 with polynomial 0x1021. It swaps the bytes,
        /// folds in the data byte, then XORs shifted copies by 4, 12 and 5 bits.
        /// </summary>
        public void calculateCrc(byte ser_data)
        {
            crc = (ushort)(((crc >> 8) & 0xFF) | (crc << 8));
            crc ^= ser_data;
            crc ^= (ushort)(((crc & 0xFF) >> 4) & 0xFF);
            // unchecked allows the shift by 12 to drop the high bits when cast to ushort.
            unchecked { crc ^= (ushort)(crc << 8 << 4); }
            crc ^= (ushort)(((crc & 0xFF) << 4) << 1);
        }

        public void setCrc(ushort value)
        {
            crc = value;
        }

        /// <summary>
        /// Passes the reset to the driver and does not change any state in this class.
        /// </summary>
        public void RestartCAN()
        {
            can.Reset();
        }

        #endregion //LocalFunctions

        #region Power moder functions

        //
        // Goto BOOT for Ix CAN
        //
        public void GotoBootForIxCANopen(uint id)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = (Int16)(0x600 + id);
            msg.length = 8;
            msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE;
            msg.data[1] = 0x51;
            msg.data[2] = 0x1f;
            msg.data[3] = 0x01;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            SendMsg(msg);
        }

        /// <summary>
        /// Sends the same payload as SendCANopenJumpToTestCan to 0x600 plus the unmasked id.
        /// </summary>
        public void SwitchToTestCan(uint id)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = (Int16)(0x600 + id);
            msg.length = 8;
            msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE;
            msg.data[1] = 0x07;
            msg.data[2] = 0x30;
            msg.data[3] = 0x00;
            msg.data[4] = 0x36;
            msg.data[5] = 0x15;
            msg.data[6] = 0x00;
            msg.data[7] = 0x00;
            SendMsg(msg);
        }

        /// <summary>
        /// Writes 1 to 0x1F51 sub 1, the counterpart of GotoBootForIxCANopen.
        /// </summary>
        public void JumpFromBootToApp(uint id)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.id = (Int16)(0x600 + id);
            msg.length = 8;
            msg.data[0] = SdoConstants.SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE;
            msg.data[1] = 0x51;
            msg.data[2] = 0x1f;
            msg.data[3] = 0x01;
            msg.data[4] = 0x01;
            msg.data[5] = 0x00;
            msg.data[6] = 0x00;
            msg.data[7] = 0x00;
            SendMsg(msg);
        }

        #endregion //Power mode functions

        public delegate void Emcy(int id, long code, long register, long userdefined);
        /// <summary>
        /// BlockTransfer calls this once per data byte in send order.
        /// </summary>
        public delegate byte GetMoreData();
        public delegate void LoadTestFinished();
        /// <summary>
        /// BlockTransfer aborts before sending data when this returns false.
        /// </summary>
        public delegate bool StartBlockTransfer();
        public delegate void UpdateNMTState(int id, int state);
        public delegate void UpdateProgress(uint progress);

        /// <summary>
        /// Results of the SDO methods. WRONGACK means a block acknowledge named a different
        /// sequence number than the last one sent.
        /// </summary>
        public enum SENDRESULT
        {
            RESULT_OK = 0,
            RESULT_TIMEOUT = 1,
            RESULT_ABORT = 2,
            RESULT_NOCAN = 3,
            RESULT_INVALID = 4,
            RESULT_WRONGACK = 5,
        }
    }
}
