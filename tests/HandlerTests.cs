/*
 * Tests the handler's command-line jobs and its SDO transfers against the module from CanStandIns.
 * Most tests put the shared handler into a CAN mode through StartCommandLine, either in the
 * application at 250 or with the unit first switched to test CAN by StartOnTestCan. They then call
 * a private operation through reflection and compare what the module holds. Other tests start the
 * built program under mono and check its exit code and output. xUnit makes a new instance for each
 * test, so each test gets a fresh handler and temp directory, and Dispose undoes the test's
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CanStandIns;
using Xunit;

namespace CANopentool.Tests
{
    /// <summary>
    /// The command-line jobs run through the handler's own methods on the stand-in module (the
    /// exit codes in a child process of the program), then the SDO rules they rest on.
    /// </summary>
    public class HandlerTests : IDisposable
    {
        private CanOpenHandler m_handler = new CanOpenHandler();
        private string m_dir = Path.Combine(Path.GetTempPath(), "HandlerTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These three static settings are saved at construction so that Dispose can put them back,
        /// since StartCommandLine changes all of them.
        /// </summary>
        private bool m_testCanMode = CommandLineOperations.TestCanModeForCmdLineOp;
        private bool m_traceWiFi = CanOpenHandler.TraceWiFiLoadStatus;
        private bool m_msgLogging = MessageConsoleLog.IsMsgLoggingOn;
        /// <summary>
        /// Set only by StartOnTestCan; it tells Dispose that the unit must be sent back to its
        /// application.
        /// </summary>
        private bool m_unitOnTestCan;

        public HandlerTests()
        {
            Directory.CreateDirectory(this.m_dir);
        }

        public void Dispose()
        {
            if (this.m_unitOnTestCan)
            {
                // Back to the application, at the unit's stored rate.
                this.m_handler.SendTestCanRestartWithResetAndBootVisit();
                // Gives the unit time to restart before the handler is closed.
                Thread.Sleep(300);
            }
            this.m_handler.Close();
            CommandLineOperations.TestCanModeForCmdLineOp = this.m_testCanMode;
            CanOpenHandler.TraceWiFiLoadStatus = this.m_traceWiFi;
            MessageConsoleLog.IsMsgLoggingOn = this.m_msgLogging;
            // Recursive delete, so the files a test wrote go with the directory.
            Directory.Delete(this.m_dir, true);
        }

        /// <summary>
        /// What PerformOperationsIfAny and ExecuteCommandLineCommands do before the operation, in
        /// the option's CAN mode.
        /// </summary>
        private void StartCommandLine(bool testCanMode)
        {
            MessageConsoleLog.IsMsgLoggingOn = false;
            CanOpenHandler.TraceWiFiLoadStatus = false;
            CommandLineOperations.TestCanModeForCmdLineOp = testCanMode;
            this.m_handler.ReInitCAN();
            // Each call adds one more subscription, so the test-CAN tests, which call this twice,
            // end up with the reporter attached twice.
            this.m_handler.m_updateProgress += this.m_handler.UpdateProgressImp;
            // Lets the handler's receive thread start before the first request is sent.
            Thread.Sleep(200);
        }

        /// <summary>
        /// The unit on test CAN, where the command line's test-CAN options expect it: switched
        /// over from its application at 250, then the handler follows at 1000.
        /// </summary>
        private void StartOnTestCan()
        {
            this.StartInApplication();
            // The jump is sent while the handler still talks at 250; the handler moves to test CAN
            // only after the unit has had time to switch.
            this.m_handler.SendCANopenJumpToTestCan();
            Thread.Sleep(300);
            // Set before the handler is re-initialised, so Dispose sends the unit back even if a
            // later step throws.
            this.m_unitOnTestCan = true;
            this.StartCommandLine(true);
        }

        private bool RunOperation(string method, params object[] args)
        {
            // Finds only private instance methods. If the name is wrong this returns null and
            // Invoke throws; any exception from the operation arrives wrapped in
            // TargetInvocationException. The cast requires the operation to return bool.
            MethodInfo operation = typeof(CanOpenHandler).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)operation.Invoke(this.m_handler, args);
        }

        private string MakeFile(string name, byte[] content)
        {
            string path = Path.Combine(this.m_dir, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        private static byte[] RandomBytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            // A fixed seed gives the same bytes on every run, so a failure can be repeated.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// The built program where the build put it (the runner may load a shadow copy).
        /// </summary>
        private static string ProgramPath
        {
            get
            {
                // CodeBase is the build location rather than a shadow copy; LocalPath turns its
                // file URI into a path.
                return new Uri(typeof(CanOpenHandler).Assembly.CodeBase).LocalPath;
            }
        }

        /// <summary>
        /// Runs the built program with the arguments, as from a shell; returns its exit code.
        /// </summary>
        private int RunProgram(out string output, params string[] args)
        {
            string exe = ProgramPath;
            // Arguments are joined with spaces, so a single argument like "app app.bin" reaches
            // the program as two words.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Relative file names such as app.bin resolve inside the test's temp directory, where
            // MakeFile puts them.
            start.WorkingDirectory = this.m_dir;
            using (Process process = Process.Start(start))
            {
                // Output is read before waiting, so a child that fills the pipe cannot block
                // forever.
                System.Threading.Tasks.Task<string> read = process.StandardOutput.ReadToEndAsync();
                // After 60 seconds the child is killed and the assertion below fails the test.
                bool ended = process.WaitForExit(60000);
                if (!ended)
                {
                    process.Kill();
                }
                Assert.True(ended, "the program did not end");
                output = read.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void ProgramApp_ImageArrivesWholeInApplicationSlot()
        {
            byte[] image = RandomBytes(3000, 1);
            string file = this.MakeFile("app.bin", image);
            this.StartCommandLine(false);

            // The 1u argument selects the application slot, which ProgramData(1) reads back.
            Assert.True(this.RunOperation("UpdateApplication_CmdLine", file, 1u));
            Assert.Equal(image, IoModule.ProgramData(1));
        }

        [Fact]
        public void ProgramBootT_ImageArrivesWholeInBootloaderSlotOverTestCan()
        {
            byte[] image = RandomBytes(1001, 2);
            string file = this.MakeFile("boot.bin", image);
            this.StartOnTestCan();

            Assert.True(this.RunOperation("UpdateApplication_CmdLine", file, 2u));
            Assert.Equal(image, IoModule.ProgramData(2));
        }

        [Fact]
        public void ProgramWifiFirmware_FlashHoldsImage()
        {
            byte[] image = RandomBytes(2500, 3);
            string file = this.MakeFile("wifi.bin", image);
            this.StartOnTestCan();

            Assert.True(this.RunOperation("UpgradeWifiFirmware_CmdLine", file, 6));
            Assert.Equal(image, IoModule.WifiFlash(0, image.Length));
        }

        [Fact]
        public void ProgramWifiLuaScripts_ScriptsArriveInModuleFiles()
        {
            string[] scripts = { "print(\"a\")\n", "x = 1\nprint(x)\n" + new string('-', 400) + "\n", "-- c\n" };
            string[] names = { "a.lua", "b.lua", "c.lua" };
            string[] paths = new string[3];
            for (int i = 0; i < 3; i++)
            {
                paths[i] = this.MakeFile(names[i], System.Text.Encoding.ASCII.GetBytes(scripts[i]));
            }
            this.StartOnTestCan();

            Assert.True(this.RunOperation("UpgradeWifiLuaApplication_CmdLine", paths[0], paths[1], paths[2], 5));
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(scripts[i], System.Text.Encoding.ASCII.GetString(IoModule.WifiFile(names[i])));
            }
        }

        [Fact]
        public void GetMac_PrintsMacWritesFileAndExitsZero()
        {
            // The program writes this file beside itself, so deleting it first proves that the
            // file checked below comes from this run.
            string macFile = Path.Combine(Path.GetDirectoryName(ProgramPath), "IX_MAC.txt");
            File.Delete(macFile);
            string output;

            // getmac runs on test CAN: the program's own stand-in unit starts there.
            Environment.SetEnvironmentVariable("IOMODULE_TEST_CAN", "1");
            try
            {
                Assert.Equal(0, this.RunProgram(out output, "getmac"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("IOMODULE_TEST_CAN", null);
            }
            Assert.Contains(IoModule.WifiMac, output);
            Assert.Equal(IoModule.WifiMac, File.ReadAllText(macFile));
            File.Delete(macFile);
        }

        [Fact]
        public void ProgramAppWithoutCommandWord_ExitsZero()
        {
            this.MakeFile("app.bin", RandomBytes(100, 5));
            string output;

            // The whole string is one argument here, but RunProgram's join makes it the two words
            // app and app.bin.
            Assert.Equal(0, this.RunProgram(out output, "app app.bin"));
        }

        [Theory]
        [InlineData("program app missing.bin")]
        [InlineData("program wififirmware wifi.bin fast")]
        public void BadArgument_ExitsWithCodeTwo(string arguments)
        {
            // wifi.bin exists, so the second case can fail only on its extra word; missing.bin is
            // never created, so the first case fails on the file.
            this.MakeFile("wifi.bin", new byte[] { 1 });
            string output;

            Assert.Equal(2, this.RunProgram(out output, arguments));
        }

        /// <summary>
        /// The module back in its application, where the objects used below exist.
        /// </summary>
        private void StartInApplication()
        {
            this.StartCommandLine(false);
            this.m_handler.SendTestCanRestartWithResetAndBootVisit();
            Thread.Sleep(300);
        }

        [Fact]
        public void Sdo_DownloadThenExpeditedAndSegmentedUpload()
        {
            this.StartInApplication();
            // Each row holds index, size in bytes and value, covering 1, 2 and 4 byte objects.
            uint[,] objects = { { 0x2039, 1, 0xA5 }, { 0x2012, 2, 0xBEEF }, { 0x1006, 4, 0x12345678 } };
            for (int i = 0; i < objects.GetLength(0); i++)
            {
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.WriteData(objects[i, 0], 0, 1, objects[i, 1], objects[i, 2]));
                uint size = 0;
                string text;
                uint value;
                // size goes in as 0 and comes back holding the byte count the upload reported,
                // which must match the written size.
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.RequestData(objects[i, 0], 0, 1, ref size, out text, out value));
                Assert.Equal(objects[i, 2], value);
                Assert.Equal(objects[i, 1], size);
            }

            uint nameSize = 0;
            string name;
            // Object 0x1008 is nine characters long; trailing nulls are trimmed before the text is
            // compared.
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.RequestData(0x1008, 0, 1, ref nameSize, out name));
            Assert.Equal("IO MODULE", name.TrimEnd('\0'));
            Assert.Equal(9u, nameSize);
            // Puts 0x1006 back to 0 after the test wrote to it.
            this.m_handler.WriteData(0x1006, 0, 1, 4, 0);
        }

        [Fact]
        public void Sdo_AbortEndsUploadAndBlockDownload()
        {
            this.StartInApplication();
            uint size = 0;
            string text;

            // Index 0x5555 is not in the module, so the upload is ended with an abort rather than
            // a timeout.
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_ABORT, this.m_handler.RequestData(0x5555, 0, 1, ref size, out text));
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_ABORT, this.m_handler.BlockTransfer(0x1F50, 1, 1, 10, () => 0, () => true));
        }
    }
}
