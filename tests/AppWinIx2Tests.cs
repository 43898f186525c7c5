/*
 * Drives the AppWinIx2 window end to end as a user would and checks what reaches the device on the
 * virtual CAN bus. Each xUnit test opens the window through Ix2Window, which runs the form on its
 * own STA thread with a message loop. The test then clicks buttons, types into fields and sends
 * real key presses through XKeys on the X display. It reads results back from controls, from
 * message boxes and from IoModule's stored program, flash and file data. Every control access goes
 * through Invoke or BeginInvoke on the form's thread. Clicks are posted asynchronously, so the
 * test thread stays free to answer the modal dialogs they open. The window, IoModule,
 * CommandRequestSource, MessageConsoleLog, Console.Out and WifiMonitorSender are shared by all
 * tests, so several tests put back what they change.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CanStandIns;
using Xunit;

namespace CANopentool.Tests
{
    /// <summary>
    /// The jobs of the AppWinIx2 window, each through the window's own controls, on the stand-in
    /// module. Every test leaves the module in its application.
    /// </summary>
    public class AppWinIx2Tests
    {
        private const uint Node = 1;

        // ---- CAN connection, test CAN, node id ----

        [Fact]
        public void OpensCanOnStartRestartAndDriverChange()
        {
            // The constructor has already waited for the first "CAN init OK", so the opening
            // connection is proven before the asserts below.
            using (var w = new Ix2Window())
            {
                Assert.True(w.WaitFor(() => w.Text("label1") == "CAN init OK"));
                // The window's private handler must be the same instance that the static
                // CommandRequestSource hands out to the rest of the program.
                Assert.Same(w.Handler, CommandRequestSource.CANopenHandler);

                // Clearing the label first makes the next wait see a fresh "CAN init OK" from the
                // restart button, not the text left from startup.
                w.SetText("label1", string.Empty);
                w.Click("button69");
                Assert.True(w.WaitFor(() => w.Text("label1") == "CAN init OK"));

                // SimCAN lines never get SetBitTiming, so they stay at 250 kbit/s, the rate the
                // constructor chose. The device therefore still hears them, and the F5 version
                // read must succeed through the new driver.
                w.Ui(() => w.Field<ComboBox>("comboBox1").SelectedIndex = (int)CanDriverSelected.SimCan);
                Assert.True(w.WaitFor(() => w.Text("label1") == "CAN init OK"));
                Assert.IsType<SimCanDriver>(w.Handler.CanDriverInterface);
                w.Key(XKeys.F5);
                Assert.True(w.WaitFor(() => w.Text("labelVersion") == "Application version: 2.3.0.7"));
            }
            // Once the window is closed, the static handler is expected to be released.
            Assert.Null(CommandRequestSource.CANopenHandler);
        }

        [Fact]
        public void NodeIdIsKeptInRangeAndUsedForTheVersions()
        {
            using (var w = new Ix2Window())
            {
                // IdInUi follows the typed text at once, before Return. Return is what clamps the
                // field to 127, the top CANopen node id. The test expects that no version is read
                // at that id.
                w.SetText("maskedTextBox4", "200");
                Assert.Equal(200u, CommandRequestSource.IdInUi);
                w.Key(XKeys.Return, w.Field<Control>("maskedTextBox4"));
                Assert.True(w.WaitFor(() => w.Text("maskedTextBox4") == "127"));
                Assert.True(w.WaitFor(() => w.Text("labelBLversion") == "Bootloader version: ?"));

                // A hex entry is accepted: "0x01" selects node 1, whose bootloader version is then
                // read.
                w.SetText("maskedTextBox4", "0x01");
                w.Key(XKeys.Return, w.Field<Control>("maskedTextBox4"));
                Assert.True(w.WaitFor(() => w.Text("labelBLversion") == "Bootloader version: 1.6.0.2"));
                Assert.Equal(1u, CommandRequestSource.IdInUi);
            }
        }

        [Fact]
        public void TestCanModeMovesDeviceAndAdapterToItsBaudrateAndBack()
        {
            using (var w = new Ix2Window())
            {
                // Test-CAN mode is expected to switch the baud field to 1000, and the version
                // label to show the "v" prefixed form.
                w.SetTestCan(true);
                Assert.Equal("1000", w.Text("comboBox21"));
                w.Key(XKeys.F5);
                Assert.True(w.WaitFor(() => w.Text("labelVersion") == "Application version: v2.3.0.7"));

                // Leaving test-CAN mode brings both the baud field and the plain version text
                // back.
                w.SetTestCan(false);
                Assert.Equal("250", w.Text("comboBox21"));
                Assert.True(w.WaitFor(() => w.Text("labelVersion") == "Application version: 2.3.0.7"));
            }
        }

        // ---- Firmware upgrade over CAN ----

        [Fact]
        public void UpgradesApplicationAndBootloaderFromChosenFiles()
        {
            // The two images differ only in their id text and version, which is how the window
            // tells application from bootloader files.
            string app = WriteImage("app.bin", "CrossFire IX", "2.4.0.1");
            string boot = WriteImage("boot.bin", "CrossFire IX bootloader", "1.7.0.0");
            using (var w = new Ix2Window())
            {
                // The version label is read from the chosen file's text, and the path lands in
                // textBox9.
                w.Choose("button24", "ixBoot_fileDialog", boot);
                Assert.Equal(boot, w.Text("textBox9"));
                Assert.Equal("BOOT 1.7.0.0", w.Text("labelBootVerFromFile"));
                // Region 2 of IoModule must then hold the bootloader file byte for byte.
                w.Click("button18");
                Assert.Equal("Firmware upgrade done", w.Answer());
                Assert.Equal(File.ReadAllBytes(boot), IoModule.ProgramData(2));

                // Choosing an application file clears the bootloader path field.
                w.Choose("button23", "ixApp_fileDialog", app);
                Assert.Equal(string.Empty, w.Text("textBox9"));
                Assert.Equal("APP 2.4.0.1", w.Text("labelAppVerFromFile"));
                w.Click("button21");
                Assert.Equal("Firmware upgrade done", w.Answer());
                Assert.Equal(File.ReadAllBytes(app), IoModule.ProgramData(1));
                // After the application upgrade, the progress bar is expected full and tabPage10
                // enabled again.
                Assert.Equal(100, w.Ui(() => w.Field<ProgressBar>("progressBar1").Value));
                Assert.True(w.Ui(() => w.Field<TabPage>("tabPage10").Enabled));
            }
        }

        [Fact]
        public void UpgradeFileFieldIsChecked()
        {
            string boot = WriteImage("boot.bin", "CrossFire IX bootloader", "1.7.0.0");
            using (var w = new Ix2Window())
            {
                // A snapshot of region 1 proves that the refused upgrades below write nothing.
                byte[] before = IoModule.ProgramData(1);
                w.Click("button21");
                Assert.Equal("No file selected", w.Answer());

                // A path typed into the field is not a chosen file: it is refused and cleared.
                w.SetText("textBox8", boot);
                w.Click("button21");
                Assert.Equal("No file selected", w.Answer());
                Assert.Equal(string.Empty, w.Text("textBox8"));

                // A bootloader image chosen as the application is refused by its id text, and
                // region 1 keeps the snapshot.
                w.Choose("button23", "ixApp_fileDialog", boot);
                w.Click("button21");
                Assert.Equal("The file is not an IX application image", w.Answer());
                Assert.Equal(before, IoModule.ProgramData(1));

                // The same file again asks first; No leaves no file chosen.
                w.Click("button21");
                Assert.Equal("Repeat same upgrade again?", w.Answer(DialogResult.No));
                Assert.Equal("No file selected", w.Answer());

                // The WiFi file fields: empty, and a file with nothing in it.
                w.Click("button22");
                Assert.Equal("No file selected", w.Answer());
                w.SetText("textBox6", WriteFile("empty.bin", new byte[0]));
                w.Click("button22");
                Assert.Equal("Empty file", w.Answer());
                Assert.True(w.Ui(() => w.Field<Button>("button22").Enabled));
            }
        }

        [Fact]
        public void ShiftDUpgradesTheEmbeddedBootloader()
        {
            byte[] embedded;
            // The bootloader shipped as a resource of the tool's assembly is read whole, for
            // comparison with what Shift+D writes.
            using (Stream s = typeof(AppWinIx2).Assembly.GetManifestResourceStream("CrossFireIXTool.Firmware.IX_BOOT_1.5.5.0.bin"))
            {
                embedded = new BinaryReader(s).ReadBytes((int)s.Length);
            }
            using (var w = new Ix2Window())
            {
                w.Key(XKeys.Shift, XKeys.D);
                // ProgramData can be null before anything is written, and ?? keeps SequenceEqual
                // from throwing while the test polls.
                Assert.True(w.WaitFor(() => embedded.SequenceEqual(IoModule.ProgramData(2) ?? new byte[0])));
            }
        }

        // ---- WiFi ----

        [Fact]
        public void UpgradesWifiFirmware()
        {
            // Seeded Random gives the same 5000 bytes on every run, so a mismatch is reproducible.
            byte[] firmware = Bytes(5000, 7);
            string path = WriteFile("fw.bin", firmware);
            using (var w = new Ix2Window())
            {
                w.SetText("textBox6", path);
                w.Click("button22");
                // button22 goes disabled while the upload runs. The FINISHED wait allows two
                // minutes for the transfer.
                Assert.True(w.WaitFor(() => !w.Ui(() => w.Field<Button>("button22").Enabled), 5000));
                Assert.True(w.WaitFor(() => w.Text("label9") == "Status: FINISHED\r\n", 120000));
                // WifiFlash from address 0 over the file's length must equal the file.
                Assert.Equal(firmware, IoModule.WifiFlash(0, firmware.Length));
                Assert.True(w.WaitFor(() => w.Ui(() => w.Field<Button>("button22").Enabled)));
            }
        }

        [Fact]
        public void UploadsLuaScriptsThenFormatsTheModule()
        {
            string[] names = { "init.lua", "network_handler.lua", "wifi_settings.lua" };
            // Each script holds a line naming itself, so the three contents differ and a file sent
            // under the wrong name fails the compare.
            string[] paths = names.Select(n => WriteFile(n, Encoding.ASCII.GetBytes("-- " + n + "\nx = 1\n"))).ToArray();
            using (var w = new Ix2Window())
            {
                w.SetText("textBox7", paths[0]);
                w.SetText("textBox10", paths[1]);
                w.SetText("textBox11", paths[2]);
                w.Click("button19");
                Assert.True(w.WaitFor(() => w.Text("label9") == "Status: FINISHED\r\n", 120000));
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(File.ReadAllBytes(paths[i]), IoModule.WifiFile(names[i]));
                }

                // button26 formats the module, after which the uploaded init.lua is expected gone.
                w.Click("button26");
                Assert.True(w.WaitFor(() => w.Text("richTextBox3").Contains("Format OK"), 90000));
                Assert.Null(IoModule.WifiFile(names[0]));
            }
        }

        [Fact]
        public void UpdatesAllOfTheWifiModule()
        {
            byte[] firmware = Bytes(3000, 11);
            string path = WriteFile("fw.bin", firmware);
            string[] names = { "init.lua", "network_handler.lua", "wifi_settings.lua" };
            string[] lua = names.Select(n => WriteFile(n, Encoding.ASCII.GetBytes("-- all " + n + "\n"))).ToArray();
            using (var w = new Ix2Window())
            {
                w.SetText("textBox6", path);
                w.SetText("textBox7", lua[0]);
                w.SetText("textBox10", lua[1]);
                w.SetText("textBox11", lua[2]);
                w.Click("button20");
                // The whole firmware-plus-scripts update runs before its message box appears,
                // hence the three-minute answer timeout.
                Assert.StartsWith("WiFi update completed successfully!", w.Answer(DialogResult.OK, 180000));
                Assert.Equal(firmware, IoModule.WifiFlash(0, firmware.Length));
                Assert.Equal(File.ReadAllBytes(lua[2]), IoModule.WifiFile(names[2]));
            }
        }

        [Fact]
        public void CancelStopsTheWifiUpgrade()
        {
            // 200000 bytes keep the upload running long enough to cancel it midway.
            string path = WriteFile("big.bin", Bytes(200000, 3));
            using (var w = new Ix2Window())
            {
                w.SetText("textBox6", path);
                w.Click("button22");
                // Waiting for a nonzero byte count makes sure the cancel lands during the
                // transfer, not before it starts.
                Assert.True(w.WaitFor(() => w.Text("label12").StartsWith("Bytes sent: ") && w.Text("label12") != "Bytes sent: 0", 60000));
                // After cancel, the send button comes back, the byte counter is cleared and
                // FINISHED must not appear.
                w.Click("button13");
                Assert.True(w.WaitFor(() => w.Ui(() => w.Field<Button>("button22").Enabled)));
                Assert.True(w.WaitFor(() => w.Text("label12") == string.Empty));
                Assert.NotEqual("Status: FINISHED\r\n", w.Text("label9"));
            }
        }

        [Fact]
        public void GetsTheWifiMac()
        {
            using (var w = new Ix2Window())
            {
                // The log must start with the request line and later contain IoModule's MAC text.
                w.Click("button25");
                Assert.True(w.WaitFor(() => w.Text("richTextBox3").Contains(IoModule.WifiMac), 60000));
                Assert.StartsWith("Get WiFi AP MAC address...", w.Text("richTextBox3"));
            }
        }

        [Fact]
        public void MonitorsTheWifiCurrents()
        {
            // The current is set before the window opens, so the first datagram already carries
            // it. WifiMonitorSender adds (sequence + 2) % 5 to input 3, so it reads 1500 to 1504,
            // and "Input3: 15" matches any of them. 1500 is above the 1000 uA threshold, so bit 2
            // is set and Digin reads 4. The other inputs carry only ripple below 5.
            WifiMonitorSender.SetInputCurrent(3, 1500);
            try
            {
                using (var w = new Ix2Window())
                {
                    w.Click("button10");
                    // Input 1 reading 0 is shown as 1; each reading carries a ripple of up to 4 uA.
                    Assert.True(w.WaitFor(() => w.Text("richTextBox3").Contains("Input3: 15"), 10000));
                    string text = w.Text("richTextBox3");
                    // 61121 is the datagram header 0xEEC1 in decimal, and 23 its frame length.
                    Assert.Contains("Header: 61121, len: 23", text);
                    Assert.Contains("Digin: 4", text);
                    w.Click("button12");
                    Assert.True(w.WaitFor(() => w.Text("richTextBox3") == "Monitoring Stopped", 5000));
                }
            }
            finally
            {
                // Put back in finally so that later tests see input 3 at zero even when this one
                // fails.
                WifiMonitorSender.SetInputCurrent(3, 0);
            }
        }

        [Fact]
        public void PowerCycleTestStopsWhenTheSupplyPortCannotBeOpened()
        {
            using (var w = new Ix2Window())
            {
                // The test expects the port named here to fail to open, and the power-cycle loop
                // flag to stay false.
                w.SetText("textBox5", "COM99");
                w.Click("button11");
                Assert.StartsWith("Opening Serial port FAILED", w.Answer());
                Assert.False(w.Field<bool>("serrunning"));
            }
        }

        // ---- Info, calibration, status, node scan ----

        [Fact]
        public void ShowsDiagnosticsAndIcmInfo()
        {
            using (var w = new Ix2Window())
            {
                // The forms already open are listed, so WaitForForm below matches only the windows
                // the buttons open.
                var before = Application.OpenForms.OfType<Form>().ToList();
                w.Click("buttonDiagnostics");
                Form diag = w.WaitForForm(f => f is DiagResultShowForm, before);
                Assert.Contains("PowerOnCount", w.Ui(() => diag.Controls.OfType<TextBox>().Single().Text));

                w.Click("buttonIcmInfo");
                Form icm = w.WaitForForm(f => f.GetType().Name == "InfoRequestViewWin", before);
                // The info window counts as finished once one of its labels reads "Done".
                Assert.True(w.WaitFor(() => w.Ui(() => icm.Controls.OfType<Label>().Any(l => l.Text == "Done")), 30000));
                // Both windows are closed on the UI thread so that the window's Dispose does not
                // meet them.
                w.Ui(() => { diag.Close(); icm.Close(); });
            }
        }

        [Fact]
        public void CalibratesAndSetsAndReadsInputModesOnTestCan()
        {
            using (var w = new Ix2Window())
            {
                w.SetTestCan(true);
                w.Click("button3");
                Assert.True(w.WaitFor(() => w.Text("richTextBox1").Contains("Calibration 0-10 V: OK"), 30000));

                // Selecting modes 4 and 3 sets them. Clearing both combos to -1 means any value
                // seen after the button1 read must have come back from the device.
                w.Ui(() => w.Field<ComboBox>("comboBox3").SelectedIndex = 4);
                w.Ui(() => w.Field<ComboBox>("comboBox11").SelectedIndex = 3);
                w.Ui(() => { w.Field<ComboBox>("comboBox3").SelectedIndex = -1; w.Field<ComboBox>("comboBox11").SelectedIndex = -1; });
                w.Click("button1");
                Assert.True(w.WaitFor(() => w.Ui(() => w.Field<Button>("button1").Enabled && w.Field<ComboBox>("comboBox3").SelectedIndex == 4), 30000));
                Assert.Equal(3, w.Ui(() => w.Field<ComboBox>("comboBox11").SelectedIndex));
                Assert.Equal(0, w.Ui(() => w.Field<ComboBox>("comboBox2").SelectedIndex));

                // The first click starts monitoring and must show analog input 8 at 10000. The
                // second click stops it and restores the button text.
                w.Click("button2");
                Assert.True(w.WaitFor(() => w.Text("richTextBox2").Contains("Analog input 8: 10000"), 30000));
                w.Click("button2");
                Assert.Equal("Start monitoring", w.Text("button2"));
                // Modes go back to 0 and test-CAN is left, so later tests find the device as
                // before.
                w.Ui(() => w.Field<ComboBox>("comboBox3").SelectedIndex = 0);
                w.Ui(() => w.Field<ComboBox>("comboBox11").SelectedIndex = 0);
                w.SetTestCan(false);
            }
        }

        [Fact]
        public void ScansTheNodesOfTheRange()
        {
            using (var w = new Ix2Window())
            {
                // Range from 1 to hex 2: node 1 gives a row with its version in the third column,
                // and node 2 a "not found" row with an empty version.
                w.SetText("maskedTextBox8", "1");
                w.SetText("maskedTextBox9", "0x02");
                w.Click("NodeScanButton");
                Assert.True(w.WaitFor(() => w.Ui(() => w.Field<Button>("NodeScanButton").Enabled), 30000));
                object[][] rows = w.Ui(() => w.Field<DataGridView>("dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ToArray());
                Assert.Equal(2, rows.Length);
                Assert.Equal("1", rows[0][0]);
                Assert.Equal("2.3.0.7", rows[0][2]);
                Assert.Equal(new object[] { "2", "not found", string.Empty }, rows[1]);
                // When the scan has ended, the abort button is expected disabled again.
                Assert.False(w.Ui(() => w.Field<Button>("NodeScanAbortButton").Enabled));
            }
        }

        // ---- Keyboard shortcuts ----

        [Fact]
        public void KeyboardShortcutsJumpCommandAndToggleLogging()
        {
            using (var w = new Ix2Window())
            {
                // Ctrl+B is expected to send the node to its bootloader and Ctrl+A back to its
                // application.
                w.Key(XKeys.Control, XKeys.B);
                // Read in the bootloader, the versions are marked.
                Assert.True(w.WaitFor(() => w.Text("labelVersion") == "Application version: 2.3.0.7*"));
                w.Key(XKeys.Control, XKeys.A);
                Assert.True(w.WaitFor(() => w.Text("labelVersion") == "Application version: 2.3.0.7"));

                // Stopped, the node answers no SDO; operational again, it does.
                w.Key(XKeys.Control, XKeys.S);
                w.Key(XKeys.F5);
                Assert.True(w.WaitFor(() => w.Text("labelBLversion") == "Bootloader version: ?"));
                w.Key(XKeys.Control, XKeys.O);
                w.Key(XKeys.F5);
                Assert.True(w.WaitFor(() => w.Text("labelBLversion") == "Bootloader version: 1.6.0.2"));

                // Ctrl+L is pressed twice, so logging ends in the state it had before the test.
                bool logging = MessageConsoleLog.IsMsgLoggingOn;
                w.Key(XKeys.Control, XKeys.L);
                Assert.True(w.WaitFor(() => MessageConsoleLog.IsMsgLoggingOn != logging));
                w.Key(XKeys.Control, XKeys.L);
                Assert.True(w.WaitFor(() => MessageConsoleLog.IsMsgLoggingOn == logging));

                // Console.Out is shared by the process, so it is captured through a synchronized
                // writer for output written off the test thread, and restored in finally.
                TextWriter console = Console.Out;
                var output = new StringWriter();
                Console.SetOut(TextWriter.Synchronized(output));
                try
                {
                    w.Key(XKeys.Shift, XKeys.Home);
                    Assert.True(w.WaitFor(() => output.ToString().Contains("END READ ALL SDOS"), 30000));
                }
                finally
                {
                    Console.SetOut(console);
                }
            }
        }

        // ---- FOTA package ----

        [Fact]
        public void GeneratesFotaPackageAndDescription()
        {
            string app = WriteImage("IX_APP.binary", "CrossFire IX", "2.4.0.1");
            string boot = WriteImage("IX_BOOT.bin", "CrossFire IX bootloader", "1.7.0.0");
            // The package is written next to the images. Deleting an old one keeps ReadAllBytes
            // from passing on a file left by an earlier run.
            string package = Path.Combine(Path.GetDirectoryName(app), "update.fwp");
            File.Delete(package);
            using (var w = new Ix2Window())
            {
                w.Choose("buttonFotaChooseApp", "ixApp_fileDialog", app);
                Assert.Equal("2.4.0.1", w.Text("textBox20"));
                w.Choose("button33", "ixBoot_fileDialog", boot);
                Assert.Equal("1.7.0.0", w.Text("textBox21"));

                // Focusing the field and then the button raises the field's Leave and Validating
                // events, as a user tabbing away would. "1.2" must then be refused when the
                // package is generated.
                w.SetText("textBox22", "1.2");
                w.Ui(() => w.Field<TextBox>("textBox22").Focus());
                w.Ui(() => w.Field<Button>("button36").Focus());
                w.Click("button36");
                Assert.StartsWith("Please input correct information", w.Answer());
                w.SetText("textBox22", string.Empty);
                w.Ui(() => w.Field<TextBox>("textBox22").Focus());
                w.Ui(() => w.Field<Button>("button36").Focus());

                // The save dialog opens on this path, so confirming it writes the package to a
                // known place.
                w.Preset("saveFileDialog1", package);
                w.Click("button36");
                Assert.Equal(DialogResult.OK, w.AnswerDialog());
                Assert.Equal("Firmware package 'update.fwp' was generated!", w.Answer());
                byte[] fwp = File.ReadAllBytes(package);
                // The test expects 2 in the second byte of the package.
                Assert.Equal(2, fwp[1]);
                // DESC.json is written beside the package and must carry both chosen versions.
                // With no NodeMCU file given, the test expects 0.0.0.0.
                string desc = File.ReadAllText(Path.Combine(Path.GetDirectoryName(package), "DESC.json"));
                Assert.Contains("\"Application\":\"2.4.0.1\"", desc);
                Assert.Contains("\"Bootloader\":\"1.7.0.0\"", desc);
                Assert.Contains("\"NodeMCU\":\"0.0.0.0\"", desc);
            }
        }

        // ---- Helpers ----

        private static string TempDir()
        {
            // All test files share one folder under the temp path. CreateDirectory does nothing
            // when it exists, and same-named files such as fw.bin are overwritten by later tests.
            string dir = Path.Combine(Path.GetTempPath(), "AppWinIx2Tests");
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(TempDir(), name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// An IX image: the version word at 0x100 and the name and version texts after it.
        /// </summary>
        private static string WriteImage(string name, string idText, string version)
        {
            byte[] data = new byte[600];
            byte[] v = version.Split('.').Select(byte.Parse).Reverse().ToArray();
            Array.Copy(v, 0, data, 0x100, 4);
            // The id text and the version follow at 0x110, each ended by a zero byte, within the
            // 600-byte image.
            byte[] text = Encoding.ASCII.GetBytes(idText + "\0" + version + "\0");
            Array.Copy(text, 0, data, 0x110, text.Length);
            return WriteFile(name, data);
        }
    }

    /// <summary>
    /// What a test reads on the window's thread, and the conditions and forms it waits for.
    /// </summary>
    internal delegate T UiQuery<T>();

    /// <summary>
    /// WaitFor polls a Condition. FormMatch filters Application.OpenForms in WaitForForm.
    /// </summary>
    internal delegate bool Condition();

    internal delegate bool FormMatch(Form form);

    /// <summary>
    /// The window on its own thread with its message loop, as the program runs it; the test acts
    /// on it as a user would and answers its dialogs.
    /// </summary>
    internal class Ix2Window : IDisposable
    {
        /// <summary>
        /// The thread that owns the form and runs its message loop. Dispose joins it after closing
        /// the form.
        /// </summary>
        private Thread m_ui;
        public AppWinIx2 Form;

        public Ix2Window()
        {
            AppWinIx2 form = null;
            var shown = new ManualResetEventSlim();
            // The form is created on the new thread, so that thread owns its handle and every
            // later Invoke runs there.
            this.m_ui = new Thread(() =>
            {
                form = new AppWinIx2();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            // WinForms dialogs need a single-threaded apartment, so this is set before Start.
            this.m_ui.SetApartmentState(ApartmentState.STA);
            this.m_ui.Start();
            Assert.True(shown.Wait(30000));
            // The closure's form is read only after Shown fired, when the thread has assigned it.
            this.Form = form;
            Assert.True(this.WaitFor(() => this.Text("label1") == "CAN init OK"));
            // The window starts at 1000; the user picks the unit's 250.
            this.Ui(() => this.Field<ComboBox>("comboBox21").Text = "250");
            Assert.True(this.WaitFor(() => this.Text("label1") == "CAN init OK"));
        }

        public CanOpenHandler Handler
        {
            get { return this.Field<CanOpenHandler>("canOpenHandler"); }
        }

        public T Field<T>(string name)
        {
            // Reads a private instance field of AppWinIx2 by reflection. A wrong name makes
            // GetField return null and the call throw. Handler and serrunning are read this way
            // from the test thread.
            return (T)typeof(AppWinIx2).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Form);
        }

        public void Ui(Action action)
        {
            // Invoke runs the action on the form's thread and waits for it. An exception inside
            // comes back to the caller.
            this.Form.Invoke(action);
        }

        public T Ui<T>(UiQuery<T> func)
        {
            return (T)this.Form.Invoke(func);
        }

        public string Text(string control)
        {
            return this.Ui(() => this.Field<Control>(control).Text);
        }

        public void SetText(string control, string text)
        {
            this.Ui(() => this.Field<Control>(control).Text = text);
        }

        public bool WaitFor(Condition condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // The condition is checked before any sleep, so an already true condition returns at
            // once. Otherwise it is polled every 50 ms until the deadline.
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Shows the control's page and clicks it; what the click opens is left open.
        /// </summary>
        public void Click(string button)
        {
            this.Ui(() =>
            {
                Control control = this.Field<Control>(button);
                // The control may sit directly on a tab page or inside one container on it.
                // Showing that page matters because PerformClick raises Click only on a control
                // that can be selected, which one on a hidden page cannot.
                TabPage page = control.Parent as TabPage ?? control.Parent.Parent as TabPage;
                if (page != null)
                {
                    this.Field<TabControl>("tabControl1").SelectedTab = page;
                }
            });
            // BeginInvoke only posts the click. A click that opens a modal box would keep Invoke
            // from returning until the box closed, and the test thread must stay free to answer
            // it.
            this.Form.BeginInvoke(new Action(() => this.Field<Button>(button).PerformClick()));
        }

        public void SetTestCan(bool on)
        {
            this.Ui(() => this.Field<CheckBox>("checkBox1").Checked = on);
            // The fixed pause lets the window act on the checkbox, since callers read its effects
            // right after without waiting.
            Thread.Sleep(300);
        }

        public void Preset(string dialog, string fileName)
        {
            // The window's own dialog object keeps this name, so the dialog opens on this file
            // when the window shows it.
            this.Ui(() => this.Field<FileDialog>(dialog).FileName = fileName);
        }

        /// <summary>
        /// The dialog's file is set, the Choose button clicked and the dialog confirmed.
        /// </summary>
        public void Choose(string button, string dialog, string fileName)
        {
            this.Preset(dialog, fileName);
            this.Click(button);
            // Click only posts the press, so AnswerDialog must wait for the dialog to appear
            // before confirming it.
            Assert.Equal(DialogResult.OK, this.AnswerDialog());
        }

        /// <summary>
        /// Confirms the next modal dialog of the window.
        /// </summary>
        public DialogResult AnswerDialog(DialogResult result = DialogResult.OK)
        {
            // Any visible modal form other than a message box is taken as the dialog to answer.
            Form dialog = this.WaitForForm(f => f.Modal && f.GetType().Name != "MessageBoxForm", null);
            dialog.BeginInvoke(new Action(() =>
            {
                // A file dialog takes its file from its Open or Save button.
                Button button = Descendants(dialog).OfType<Button>().FirstOrDefault(b => b.Text == "Open" || b.Text == "Save");
                // OK goes through the Open or Save button, so the dialog takes its file name as
                // from a user. Other results, or a dialog without such a button, just set
                // DialogResult, which closes a modal form.
                if (result == DialogResult.OK && button != null)
                {
                    button.PerformClick();
                }
                else
                {
                    dialog.DialogResult = result;
                }
            }));
            // The result returned is the one requested. The wait only proves the dialog closed.
            Assert.True(this.WaitFor(() => !dialog.Visible));
            return result;
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control control)
        {
            // Depth first: each child comes before its own children.
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// The text of the next message box, which is then answered.
        /// </summary>
        public string Answer(DialogResult result = DialogResult.OK, int timeoutMs = 20000)
        {
            Form box = this.WaitForForm(f => f.GetType().Name == "MessageBoxForm", null, timeoutMs);
            // The box's text is taken from its private field msgbox_text by reflection. The box is
            // then closed on its own thread with the given result, so yes or no questions can be
            // answered too.
            FieldInfo textField = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string text = (string)textField.GetValue(box);
            box.Invoke(new Action(() => box.DialogResult = result));
            Assert.True(this.WaitFor(() => !box.Visible));
            return text;
        }

        public Form WaitForForm(FormMatch match, System.Collections.Generic.List<Form> before, int timeoutMs = 20000)
        {
            Form found = null;
            // OpenForms is copied before it is searched, and the match is kept in found. WaitFor's
            // false result is not checked here, because the NotNull assert below fails a timeout
            // instead.
            this.WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToList().FirstOrDefault(f => f.Visible && match(f) && (before == null || !before.Contains(f)))) != null, timeoutMs);
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// Presses the keys together on the X display, with the window (or the control) focused.
        /// </summary>
        public void Key(params uint[] keysyms)
        {
            // For key chords: all keys go to the window with tabControl1 focused.
            this.Key(keysyms, null);
        }

        public void Key(uint keysym, Control focus)
        {
            // One key to a given control, such as Return into a masked text box.
            this.Key(new uint[] { keysym }, focus);
        }

        private void Key(uint[] keysyms, Control focus)
        {
            // X delivers keys to whichever window has the input focus, so the form's handle gets
            // the X focus. A key is then sent only once WinForms reports this form active.
            IntPtr window = this.Ui(() => this.Form.Handle);
            XKeys.Focus(window);
            this.Ui(() => (focus ?? this.Field<Control>("tabControl1")).Focus());
            Assert.True(this.WaitFor(() => this.Ui(() => System.Windows.Forms.Form.ActiveForm == this.Form)));
            XKeys.Press(keysyms);
            // The pause lets the window handle the key before the test reads its effect.
            Thread.Sleep(200);
        }

        /// <summary>
        /// The module is started in its application again, wherever the test left it.
        /// </summary>
        public void Dispose()
        {
            // The handler is used before Close, because closing the window releases the static
            // handler, as the first test asserts.
            this.Handler.SendTestCanRestartWithResetAndBootVisit();
            Thread.Sleep(300);
            // Modal dialogs left open by a failed test are cancelled first, so Close runs and
            // Application.Run can return.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList().Where(f => f.Modal))
            {
                f.Invoke(new Action(() => f.DialogResult = DialogResult.Cancel));
            }
            this.Ui(() => this.Form.Close());
            // Closing the main form ends Application.Run, and the join waits for the UI thread to
            // finish.
            Assert.True(this.m_ui.Join(30000));
        }
    }

    /// <summary>
    /// Key presses through the X server's test extension, as from a keyboard.
    /// </summary>
    internal static class XKeys
    {
        /// <summary>
        /// These are the X keysyms for left Shift, left Control, Return, Home and F5. Keysyms of
        /// lowercase Latin letters equal their ASCII codes, so 'a' to 's' serve directly.
        /// </summary>
        public const uint Shift = 0xFFE1;
        public const uint Control = 0xFFE3;
        public const uint Return = 0xFF0D;
        public const uint Home = 0xFF50;
        public const uint F5 = 0xFFC2;
        public const uint A = 'a';
        public const uint B = 'b';
        public const uint D = 'd';
        public const uint L = 'l';
        public const uint O = 'o';
        public const uint S = 's';

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);

        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);

        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool isPress, UIntPtr delay);

        [DllImport("libX11.so.6")]
        private static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);

        /// <summary>
        /// One display connection, opened on first use from the DISPLAY environment and kept for
        /// all later calls.
        /// </summary>
        private static IntPtr m_display;

        private static IntPtr Display
        {
            get
            {
                if (m_display == IntPtr.Zero)
                {
                    // A failed open leaves m_display zero, so the next use tries again.
                    m_display = XOpenDisplay(IntPtr.Zero);
                }
                return m_display;
            }
        }

        /// <summary>
        /// The window gets the keyboard, as when the user clicks into it.
        /// </summary>
        public static void Focus(IntPtr window)
        {
            // 2 is Xlib's RevertToParent, and a zero time means CurrentTime. XFlush sends the
            // request at once instead of leaving it buffered.
            XSetInputFocus(Display, window, 2, IntPtr.Zero);
            XFlush(Display);
        }

        public static void Press(uint[] keysyms)
        {
            // Each keysym is mapped to the keycode of the current keyboard layout before any key
            // goes down.
            byte[] codes = keysyms.Select(k => XKeysymToKeycode(Display, (UIntPtr)k)).ToArray();
            foreach (byte code in codes)
            {
                // Keys go down in the order given, so a modifier listed first is held before the
                // letter.
                XTestFakeKeyEvent(Display, code, true, UIntPtr.Zero);
            }
            // The window reads the modifiers when it handles the key, so they are held a while.
            XFlush(Display);
            Thread.Sleep(150);
            // Release runs in reverse, so for Shift+D the d comes up while Shift is still held, as
            // from a real keyboard.
            foreach (byte code in codes.Reverse())
            {
                XTestFakeKeyEvent(Display, code, false, UIntPtr.Zero);
            }
            XFlush(Display);
        }
    }
}
