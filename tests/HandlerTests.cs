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
        private readonly CanOpenHandler m_handler = new CanOpenHandler();
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), "HandlerTests" + Guid.NewGuid().ToString("N"));
        private readonly bool m_testCanMode = CommandLineOperations.TestCanModeForCmdLineOp;
        private readonly bool m_traceWiFi = CanOpenHandler.TraceWiFiLoadStatus;
        private readonly bool m_msgLogging = MessageConsoleLog.IsMsgLoggingOn;

        public HandlerTests()
        {
            Directory.CreateDirectory(this.m_dir);
        }

        public void Dispose()
        {
            this.m_handler.Close();
            CommandLineOperations.TestCanModeForCmdLineOp = this.m_testCanMode;
            CanOpenHandler.TraceWiFiLoadStatus = this.m_traceWiFi;
            MessageConsoleLog.IsMsgLoggingOn = this.m_msgLogging;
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
            this.m_handler.m_updateProgress += this.m_handler.UpdateProgressImp;
            Thread.Sleep(200);
        }

        private bool RunOperation(string method, params object[] args)
        {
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
                return new Uri(typeof(CanOpenHandler).Assembly.CodeBase).LocalPath;
            }
        }

        /// <summary>
        /// Runs the built program with the arguments, as from a shell; returns its exit code.
        /// </summary>
        private int RunProgram(out string output, params string[] args)
        {
            string exe = ProgramPath;
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.WorkingDirectory = this.m_dir;
            using (Process process = Process.Start(start))
            {
                System.Threading.Tasks.Task<string> read = process.StandardOutput.ReadToEndAsync();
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

            Assert.True(this.RunOperation("UpdateApplication_CmdLine", file, 1u));
            Assert.Equal(image, IoModule.ProgramData(1));
        }

        [Fact]
        public void ProgramBootT_ImageArrivesWholeInBootloaderSlotOverTestCan()
        {
            byte[] image = RandomBytes(1001, 2);
            string file = this.MakeFile("boot.bin", image);
            this.StartCommandLine(true);

            Assert.True(this.RunOperation("UpdateApplication_CmdLine", file, 2u));
            Assert.Equal(image, IoModule.ProgramData(2));
        }

        [Fact]
        public void ProgramWifiFirmware_FlashHoldsImage()
        {
            byte[] image = RandomBytes(2500, 3);
            string file = this.MakeFile("wifi.bin", image);
            this.StartCommandLine(true);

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
            this.StartCommandLine(true);

            Assert.True(this.RunOperation("UpgradeWifiLuaApplication_CmdLine", paths[0], paths[1], paths[2], 5));
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(scripts[i], System.Text.Encoding.ASCII.GetString(IoModule.WifiFile(names[i])));
            }
        }

        [Fact]
        public void GetMac_PrintsMacWritesFileAndExitsZero()
        {
            string macFile = Path.Combine(Path.GetDirectoryName(ProgramPath), "IX_MAC.txt");
            File.Delete(macFile);
            string output;

            Assert.Equal(0, this.RunProgram(out output, "getmac"));
            Assert.Contains(IoModule.WifiMac, output);
            Assert.Equal(IoModule.WifiMac, File.ReadAllText(macFile));
            File.Delete(macFile);
        }

        [Fact]
        public void ProgramAppWithoutCommandWord_ExitsZero()
        {
            this.MakeFile("app.bin", RandomBytes(100, 5));
            string output;

            Assert.Equal(0, this.RunProgram(out output, "app app.bin"));
        }

        [Theory]
        [InlineData("program app missing.bin")]
        [InlineData("program wififirmware wifi.bin fast")]
        public void BadArgument_ExitsWithCodeTwo(string arguments)
        {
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
            uint[,] objects = { { 0x2039, 1, 0xA5 }, { 0x2012, 2, 0xBEEF }, { 0x1006, 4, 0x12345678 } };
            for (int i = 0; i < objects.GetLength(0); i++)
            {
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.WriteData(objects[i, 0], 0, 1, objects[i, 1], objects[i, 2]));
                uint size = 0;
                string text;
                uint value;
                Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.RequestData(objects[i, 0], 0, 1, ref size, out text, out value));
                Assert.Equal(objects[i, 2], value);
                Assert.Equal(objects[i, 1], size);
            }

            uint nameSize = 0;
            string name;
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, this.m_handler.RequestData(0x1008, 0, 1, ref nameSize, out name));
            Assert.Equal("IO MODULE", name.TrimEnd('\0'));
            Assert.Equal(9u, nameSize);
            this.m_handler.WriteData(0x1006, 0, 1, 4, 0);
        }

        [Fact]
        public void Sdo_AbortEndsUploadAndBlockDownload()
        {
            this.StartInApplication();
            uint size = 0;
            string text;

            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_ABORT, this.m_handler.RequestData(0x5555, 0, 1, ref size, out text));
            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_ABORT, this.m_handler.BlockTransfer(0x1F50, 1, 1, 10, () => 0, () => true));
        }

        /// <summary>
        /// A block-download server on node 5 that gives another block size in each confirmation.
        /// </summary>
        [Fact]
        public void BlockTransfer_UsesBlockSizeOfEachConfirmation()
        {
            this.StartCommandLine(false);
            byte[] image = RandomBytes(200, 4);
            List<byte> received = new List<byte>();
            byte[] sizes = { 10, 3, 7, 127, 127 };
            int block = 0;
            int segments = 0;
            bool ended = false;
            VirtualPort server = VirtualCanBus.Attach();
            Thread serverThread = new Thread(() =>
            {
                VirtualFrame frame;
                while (!ended && server.Receive(out frame, 3000))
                {
                    if (frame.Id != 0x605)
                    {
                        continue;
                    }
                    VirtualFrame reply = new VirtualFrame { Id = 0x585, Length = 8 };
                    if (frame.Data[0] == 0xC6)
                    {
                        reply.Data = new byte[] { 0xA0, frame.Data[1], frame.Data[2], frame.Data[3], sizes[0], 0, 0, 0 };
                    }
                    else if ((frame.Data[0] & 0xE3) == 0xC1)
                    {
                        received.RemoveRange(received.Count - ((frame.Data[0] >> 2) & 7), (frame.Data[0] >> 2) & 7);
                        reply.Data = new byte[] { 0xA1, 0, 0, 0, 0, 0, 0, 0 };
                        ended = true;
                    }
                    else
                    {
                        received.AddRange(frame.Data.Skip(1));
                        segments++;
                        if (segments < sizes[block] && (frame.Data[0] & 0x80) == 0)
                        {
                            continue;
                        }
                        block++;
                        reply.Data = new byte[] { 0xA2, (byte)segments, sizes[block], 0, 0, 0, 0, 0 };
                        segments = 0;
                    }
                    server.Send(reply);
                }
            });
            serverThread.Start();
            int next = 0;

            CanOpenHandler.SENDRESULT result = this.m_handler.BlockTransfer(0x1F50, 1, 5, (uint)image.Length, () => image[next++], () => true);
            serverThread.Join();
            server.Dispose();

            Assert.Equal(CanOpenHandler.SENDRESULT.RESULT_OK, result);
            Assert.Equal(image, received.ToArray());
        }
    }
}
