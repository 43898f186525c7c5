using System;
using System.IO;
using System.Reflection;
using System.Threading;
using CanStandIns;
using Xunit;

namespace CANopentool.Tests
{
    public class DriverTests
    {
        private static uint Node
        {
            get
            {
                return (uint)IoModule.NodeId;
            }
        }

        /// <summary>
        /// The driver named in the settings file next to the program is the one ReInitCAN opens
        /// (again after a reopen), and an SDO write and read go through it to the module (the
        /// node id pin mask, there in the application and in the bootloader; put back after).
        /// </summary>
        [Theory]
        [InlineData("vci4", typeof(VCI4Driver), 4u)]
        [InlineData("vci3", typeof(VCIDriver), 3u)]
        [InlineData("sim", typeof(SimCanDriver), 9u)]
        public void DriverChosenInSettingsFileTalksToModule(string setting, Type driverType, uint value)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverSettings.txt");
            string fileBefore = File.Exists(file) ? File.ReadAllText(file) : null;
            File.WriteAllText(file, "AppConsole=0\r\nCanDriver=" + setting + "\r\n");
            ForgetSettings();
            CanOpenHandler handler = new CanOpenHandler();
            bool testCanMode = CommandLineOperations.TestCanModeForCmdLineOp;
            try
            {
                // At the unit's 250, as the command line's options without test CAN set it.
                CommandLineOperations.TestCanModeForCmdLineOp = false;
                handler.ReInitCAN();
                handler.ReInitCAN();

                Assert.IsType(driverType, handler.CanDriverInterface);
                uint? before = handler.GetSdoValue(0x2031, 0, Node);
                CanOpenHandler.SENDRESULT written = handler.WriteData(0x2031, 0, Node, 1, value);
                uint? after = handler.GetSdoValue(0x2031, 0, Node);
                handler.WriteData(0x2031, 0, Node, 1, before ?? 0);

                Assert.NotNull(before);
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, written);
                Assert.Equal(value, after);
            }
            finally
            {
                handler.Close();
                CommandLineOperations.TestCanModeForCmdLineOp = testCanMode;
                if (fileBefore == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, fileBefore);
                }
                ForgetSettings();
            }
        }

        /// <summary>
        /// VCI4Driver.Reset repeats the Init recorded last: the line is back at 500, where a
        /// request reaches a port at that rate and the unit, at 250, does not answer.
        /// </summary>
        [Fact]
        public void Vci4ResetRepeatsLastInit()
        {
            CanOpenHandler handler = new CanOpenHandler();
            try
            {
                Assert.True(handler.Init(new VCI4Driver(), 500, 1));
                int baudRate;
                uint net;
                Assert.True(EnvironmentSettings.GetMostRecentCanInit(out baudRate, out net));
                Assert.Equal(500, baudRate);
                Assert.Equal(1u, net);

                AssertRestartStaysAt500(handler);
                Assert.True(EnvironmentSettings.WasMostRecentCanInitOk);
            }
            finally
            {
                handler.Close();
            }
        }

        /// <summary>
        /// VCIDriver.Reset inits the line again at the rate Init used: after Restart CAN a request
        /// still reaches a port at 500.
        /// </summary>
        [Fact]
        public void Vci3ResetKeepsTheRateOfInit()
        {
            CanOpenHandler handler = new CanOpenHandler();
            try
            {
                Assert.True(handler.Init(new VCIDriver(), 500, 1));
                AssertRestartStaysAt500(handler);
            }
            finally
            {
                handler.Close();
            }
        }

        /// <summary>
        /// After Restart CAN, a request reaches a port at 500 and the unit, at 250, does not answer.
        /// </summary>
        private static void AssertRestartStaysAt500(CanOpenHandler handler)
        {
            using (VirtualPort bus = VirtualCanBus.Attach())
            {
                bus.BitRate = 500;
                handler.RestartCAN();
                // As the program does after a CAN init, give the handler's receive thread time to start.
                Thread.Sleep(200);

                Assert.Null(handler.GetSdoValue(0x1000, 0, Node));
                VirtualFrame frame;
                Assert.True(bus.Receive(out frame, 0));
                Assert.Equal(0x600u + Node, frame.Id);
            }
        }

        /// <summary>
        /// SimCanDriver sends the one-byte diagnostics requests on 0x559, and the answers make the
        /// report; Init on a net other than 1 or 2 fails, and a short session times its waits and
        /// its use from its last read, not from when it was made.
        /// </summary>
        [Fact]
        public void SimCanSendsShortDiagnosticsRequests()
        {
            CanOpenHandler handler = new CanOpenHandler();
            SimCanDriver driver = new SimCanDriver();
            try
            {
                Assert.False(driver.Init(250, 3));
                Assert.True(handler.Init(driver, 250, 1));
                Thread.Sleep(200);
                string report = null;
                using (ManualResetEvent ready = new ManualResetEvent(false))
                {
                    handler.ReadIxDiagInfo(text =>
                    {
                        report = text;
                        ready.Set();
                    }, () => { });
                    Assert.True(ready.WaitOne(5000));
                }
                Assert.Contains("PowerOnCount", report);

                // A session a while old still waits its whole timeout and counts as in use after.
                CanDriverInterface session = driver.CreateTemporaryInterface();
                session.AddRxId(0x7FF);
                Thread.Sleep(1500);
                StdCanMessage frame;
                System.Diagnostics.Stopwatch waited = System.Diagnostics.Stopwatch.StartNew();
                Assert.False(session.GetMessage(out frame, 400));
                Assert.InRange(waited.ElapsedMilliseconds, 400, 1000);
                Assert.True(driver.HasTemporaryInterfaceBeenInUseSince(session, 1000));
                driver.DisconnectTemporaryInterface(session);
            }
            finally
            {
                handler.Close();
            }
        }

        /// <summary>
        /// EnvironmentSettings reads the file once and keeps what it found; this makes it read again.
        /// </summary>
        private static void ForgetSettings()
        {
            foreach (string field in new string[] { "m_settingsDictionary", "m_canDriverSelected", "m_useAppConsole" })
            {
                typeof(EnvironmentSettings).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
