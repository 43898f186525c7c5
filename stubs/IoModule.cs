// Stand-in for the CAN I/O module (a device). It joins the virtual bus when the first adapter port
// opens and answers what the tool sends, computing every answer from the request and from its own
// state, which it keeps in memory for the life of the process (a driver may close and reopen):
// its CANopen application and bootloader (NMT, boot-up, node guarding, heartbeat), its test-CAN
// application, the module frames (0x555 go to boot, 0x100 boot commands, 0x559 diagnostics, 0x104
// versions, FRAM on 0x219/0x21A) and the WiFi chip behind object 0x1F50 sub 3. The SDO server and
// object dictionary are in IoModule.Sdo.cs, the WiFi chip in IoModule.Wifi.cs and its Lua console in
// IoModule.Lua.cs. The module is node 1 unless the environment variable IOMODULE_NODE_ID names
// another. Its CAN runs at the rate stored in object 0x2011 (250 kbit/s at first), at 1000 kbit/s
// in test CAN. With IOMODULE_TEST_CAN=1 it starts in its test-CAN program, as on a production rig.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace CanStandIns
{
    /// <summary>
    /// The module on the bus, and what a test of the program may check on the device's side.
    /// </summary>
    public static class IoModule
    {
        private static object m_lock = new object();
        private static IoModuleDevice m_device;

        public static void EnsureStarted()
        {
            lock (m_lock)
            {
                if (m_device == null)
                {
                    byte nodeId;
                    string setting = Environment.GetEnvironmentVariable("IOMODULE_NODE_ID");
                    if (!byte.TryParse(setting, out nodeId) || nodeId < 1 || nodeId > 127)
                    {
                        nodeId = 1;
                    }
                    m_device = new IoModuleDevice(nodeId, Environment.GetEnvironmentVariable("IOMODULE_TEST_CAN") == "1");
                    m_device.Start();
                    // The unit's WiFi side is powered with it.
                    WifiMonitorSender.Start();
                }
            }
        }

        private static IoModuleDevice Device
        {
            get
            {
                EnsureStarted();
                return m_device;
            }
        }

        /// <summary>
        /// The node id the module answers on now.
        /// </summary>
        public static int NodeId
        {
            get
            {
                lock (Device.Sync)
                {
                    return Device.NodeId;
                }
            }
        }

        /// <summary>
        /// The bytes last downloaded into object 0x1F50 sub 1 (application) or sub 2 (bootloader);
        /// null before any.
        /// </summary>
        public static byte[] ProgramData(int subIndex)
        {
            lock (Device.Sync)
            {
                byte[] data;
                return Device.ProgramData.TryGetValue(subIndex, out data) ? (byte[])data.Clone() : null;
            }
        }

        /// <summary>
        /// length bytes of the WiFi chip's flash from address on.
        /// </summary>
        public static byte[] WifiFlash(int address, int length)
        {
            lock (Device.Sync)
            {
                byte[] part = new byte[length];
                Array.Copy(Device.Wifi.Flash, address, part, 0, length);
                return part;
            }
        }

        /// <summary>
        /// A file in the WiFi chip's file system; null if there is none of that name.
        /// </summary>
        public static byte[] WifiFile(string name)
        {
            lock (Device.Sync)
            {
                List<byte> file;
                return Device.Wifi.Files.TryGetValue(name, out file) ? file.ToArray() : null;
            }
        }

        /// <summary>
        /// The MAC of the WiFi chip's access point, as XX:XX:XX:XX:XX:XX.
        /// </summary>
        public static string WifiMac
        {
            get
            {
                lock (Device.Sync)
                {
                    return Device.Wifi.AccessPointMac.ToUpperInvariant();
                }
            }
        }
    }

    /// <summary>
    /// Which program the module's controller runs.
    /// </summary>
    internal enum Firmware
    {
        Application,
        Bootloader,
        TestCan,
    }

    internal partial class IoModuleDevice
    {
        private const byte NmtBootUp = 0x00;
        private const byte NmtStopped = 0x04;
        private const byte NmtOperational = 0x05;
        private const byte NmtPreOperational = 0x7F;

        /// <summary>
        /// How long the controller is deaf while it restarts, before its boot-up frame.
        /// </summary>
        private const int RestartMs = 50;
        private const int TestCanValuesIntervalMs = 100;
        private const int FramSize = 16 * 1024 / 2;
        private const int TestCanBitRate = 1000;

        /// <summary>
        /// The bit rates in kbit/s of the indexes object 0x2011 stores.
        /// </summary>
        private static int[] BitRates = { 1000, 800, 500, 250, 125, 100, 50, 20, 10 };

        internal object Sync = new object();
        internal WifiChip Wifi = new WifiChip();
        internal Dictionary<int, byte[]> ProgramData = new Dictionary<int, byte[]>();

        private VirtualPort m_port;
        private Stopwatch m_clock = Stopwatch.StartNew();
        private byte m_pinNodeId;
        private byte[] m_fram = new byte[FramSize];
        private int[] m_temperatures = { 25, 27, 24 };
        private ushort[] m_analogIn = new ushort[14];
        private byte[] m_analogModes = new byte[8];
        private byte[] m_digitalModes = new byte[4];
        private byte[] m_frequencyModes = new byte[2];
        private Firmware m_firmware = Firmware.Application;
        private byte m_nmtState = NmtPreOperational;
        private long m_restartAt = -1;
        private Firmware m_restartInto;
        private bool m_restartSendsBootUp;
        private long m_nextHeartbeat;
        private long m_nextTestCanValues;
        private bool m_guardToggle;
        private uint m_restartCount = 1;
        private uint m_lastShutdownReason;
        private bool m_onTestCanBus;

        public IoModuleDevice(byte nodeId, bool onTestCan)
        {
            this.m_pinNodeId = nodeId;
            this.NodeId = nodeId;
            this.m_port = VirtualCanBus.AttachModule();
            this.BuildObjectDictionary();
            if (onTestCan)
            {
                this.m_firmware = Firmware.TestCan;
            }
            this.TakeBitRate();
        }

        internal byte NodeId { get; private set; }

        private long Now
        {
            get
            {
                return this.m_clock.ElapsedMilliseconds;
            }
        }

        public void Start()
        {
            Thread thread = new Thread(this.Run);
            thread.IsBackground = true;
            thread.Name = "IoModule";
            thread.Start();
        }

        private void Run()
        {
            while (true)
            {
                VirtualFrame frame;
                bool received = this.m_port.Receive(out frame, 5);
                lock (this.Sync)
                {
                    if (received)
                    {
                        this.Handle(frame);
                    }
                    this.RunTimers();
                }
            }
        }

        private void Send(uint id, params byte[] data)
        {
            VirtualFrame frame = new VirtualFrame();
            frame.Id = id;
            frame.Length = (byte)data.Length;
            Array.Copy(data, frame.Data, data.Length);
            this.m_port.Send(frame);
        }

        private void Handle(VirtualFrame frame)
        {
            if (this.m_restartAt >= 0)
            {
                return;
            }
            if (frame.Id == 0x555 && !frame.Rtr)
            {
                // 0x555 [AD BC] restarts through the bootloader into the application; any other
                // 0x555 frame sends the controller to its bootloader, and the WiFi chip resets.
                bool bootVisit = frame.Length == 2 && frame.Data[0] == 0xAD && frame.Data[1] == 0xBC;
                this.Restart(bootVisit ? Firmware.Application : Firmware.Bootloader, true, 2);
                return;
            }
            if (this.m_firmware == Firmware.TestCan)
            {
                this.HandleTestCan(frame);
                return;
            }
            if (frame.Id == 0x700u + this.NodeId && frame.Rtr)
            {
                // Node guarding: the state with a toggle bit that alternates per answer.
                this.Send(frame.Id, (byte)((this.m_guardToggle ? 0x80 : 0x00) | this.m_nmtState));
                this.m_guardToggle = !this.m_guardToggle;
                return;
            }
            if (frame.Rtr)
            {
                return;
            }
            if (frame.Id == 0)
            {
                this.HandleNmt(frame);
            }
            else if (frame.Id == 0x600u + this.NodeId)
            {
                if (this.m_nmtState != NmtStopped)
                {
                    this.HandleSdo(frame);
                }
            }
            else if (this.m_firmware == Firmware.Bootloader)
            {
                if (frame.Id == 0x100)
                {
                    this.HandleBootCommand(frame);
                }
            }
            else
            {
                this.HandleModuleFrame(frame);
            }
        }

        /// <summary>
        /// The controller restarts into a program; RestartMs later it hears again and, in a
        /// CANopen program, sends its boot-up frame. The WiFi chip resets when the bootloader
        /// starts. A restart of the whole controller counts as a power cycle in the diagnostics.
        /// </summary>
        private void Restart(Firmware into, bool wholeController, uint reason)
        {
            this.m_restartAt = this.Now + RestartMs;
            this.m_restartInto = into;
            this.m_restartSendsBootUp = into != Firmware.TestCan;
            this.ResetSdo();
            if (wholeController)
            {
                this.m_restartCount++;
                this.m_lastShutdownReason = reason;
                if (into == Firmware.Bootloader)
                {
                    this.Wifi.Reset();
                }
            }
        }

        private void RunTimers()
        {
            long now = this.Now;
            if (this.m_restartAt >= 0)
            {
                if (now < this.m_restartAt)
                {
                    return;
                }
                this.m_restartAt = -1;
                this.m_firmware = this.m_restartInto;
                this.NodeId = this.ConfiguredNodeId();
                this.TakeBitRate();
                this.m_nmtState = NmtPreOperational;
                this.m_guardToggle = false;
                if (this.m_restartSendsBootUp)
                {
                    this.Send(0x700u + this.NodeId, NmtBootUp);
                }
                this.m_nextHeartbeat = now;
                this.m_nextTestCanValues = now;
            }
            if (this.m_firmware == Firmware.TestCan)
            {
                if (now >= this.m_nextTestCanValues)
                {
                    // The test-CAN program sends the analog readings of inputs 1-4 and 5-8,
                    // big-endian.
                    this.Send(0x300, this.BigEndianValues(0));
                    this.Send(0x301, this.BigEndianValues(4));
                    this.m_nextTestCanValues = now + TestCanValuesIntervalMs;
                }
                return;
            }
            uint heartbeatMs = this.ReadUInt(0x1017, 0);
            if (heartbeatMs > 0 && now >= this.m_nextHeartbeat)
            {
                this.Send(0x700u + this.NodeId, this.m_nmtState);
                this.m_nextHeartbeat = now + heartbeatMs;
            }
        }

        /// <summary>
        /// The rate the controller starts its CAN at: test CAN's in the test-CAN program and in a
        /// bootloader started from there (an upgrade over test CAN), else the stored rate (0x2011),
        /// so a written rate takes effect with the next restart.
        /// </summary>
        private void TakeBitRate()
        {
            if (this.m_firmware != Firmware.Bootloader)
            {
                this.m_onTestCanBus = this.m_firmware == Firmware.TestCan;
            }
            this.m_port.BitRate = this.m_onTestCanBus ? TestCanBitRate : BitRates[this.ReadUInt(0x2011, 0)];
        }

        private byte[] BigEndianValues(int first)
        {
            byte[] data = new byte[8];
            for (int i = 0; i < 4; i++)
            {
                data[2 * i] = (byte)(this.m_analogIn[first + i] >> 8);
                data[2 * i + 1] = (byte)this.m_analogIn[first + i];
            }
            return data;
        }

        /// <summary>
        /// NMT: data[0] is the command, data[1] the node (0 for all).
        /// </summary>
        private void HandleNmt(VirtualFrame frame)
        {
            if (frame.Length < 2 || (frame.Data[1] != 0 && frame.Data[1] != this.NodeId))
            {
                return;
            }
            switch (frame.Data[0])
            {
                case 0x01:
                    this.m_nmtState = NmtOperational;
                    break;
                case 0x02:
                    this.m_nmtState = NmtStopped;
                    break;
                case 0x80:
                    this.m_nmtState = NmtPreOperational;
                    break;
                case 0x81:
                    // Reset node: the controller restarts, and its bootloader starts the application.
                    this.Restart(Firmware.Application, true, 1);
                    break;
                case 0x82:
                    this.Restart(this.m_firmware, false, 0);
                    break;
            }
        }

        /// <summary>
        /// 0x100 [A0, index low, index high, value]: the bootloader's commands for the WiFi chip.
        /// </summary>
        private void HandleBootCommand(VirtualFrame frame)
        {
            if (frame.Length < 4 || frame.Data[0] != 0xA0)
            {
                return;
            }
            ushort index = (ushort)(frame.Data[1] | (frame.Data[2] << 8));
            this.Wifi.Control(index, frame.Data[3]);
        }

        /// <summary>
        /// Frames the application and the test-CAN program both answer: diagnostics on 0x559 and
        /// FRAM read/write on 0x219/0x21A.
        /// </summary>
        private void HandleModuleFrame(VirtualFrame frame)
        {
            switch (frame.Id)
            {
                case 0x559:
                    if (frame.Length >= 1 && frame.Data[0] <= 14)
                    {
                        uint value = this.DiagnosticValue(frame.Data[0]);
                        this.Send(0x559, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
                    }
                    break;
                case 0x219:
                    this.ReadFram(frame);
                    break;
                case 0x21A:
                    this.WriteFram(frame);
                    break;
            }
        }

        /// <summary>
        /// The diagnostics counters: restarts, running minutes, temperatures stored with an offset
        /// of 55, minutes per temperature band (all in the band of the present temperature).
        /// </summary>
        private uint DiagnosticValue(byte command)
        {
            uint minutes = (uint)(this.Now / 60000);
            int max = Math.Max(this.m_temperatures[0], Math.Max(this.m_temperatures[1], this.m_temperatures[2]));
            int min = Math.Min(this.m_temperatures[0], Math.Min(this.m_temperatures[1], this.m_temperatures[2]));
            int[] bandLowest = { -55, -29, 0, 40, 60, 80, 100, 110, 120 };
            switch (command)
            {
                case 0:
                    return this.m_lastShutdownReason;
                case 1:
                    return this.m_restartCount;
                case 2:
                    return minutes;
                case 3:
                    return (uint)(max + 55);
                case 4:
                    return (uint)(min + 55);
                case 14:
                    return 0;
                default:
                    int band = command - 5;
                    bool inBand = this.m_temperatures[0] >= bandLowest[band] && (band == 8 || this.m_temperatures[0] < bandLowest[band + 1]);
                    return inBand ? minutes : 0;
            }
        }

        /// <summary>
        /// 0x219 [address big-endian]: 0x219 [01, seven bytes from that address]; 00 for an address
        /// outside the memory.
        /// </summary>
        private void ReadFram(VirtualFrame frame)
        {
            int address = (frame.Data[0] << 8) | frame.Data[1];
            byte[] reply = new byte[8];
            if (frame.Length >= 2 && address < FramSize)
            {
                reply[0] = 0x01;
                for (int i = 0; i < 7 && address + i < FramSize; i++)
                {
                    reply[1 + i] = this.m_fram[address + i];
                }
            }
            this.Send(0x219, reply);
        }

        /// <summary>
        /// 0x21A [address big-endian, count up to 5, bytes]: written, answered 0x21A [01 ...]; 00
        /// when the request does not fit.
        /// </summary>
        private void WriteFram(VirtualFrame frame)
        {
            int address = (frame.Data[0] << 8) | frame.Data[1];
            int count = frame.Data[2];
            byte[] reply = new byte[8];
            if (frame.Length >= 3 + count && count <= 5 && address + count <= FramSize)
            {
                Array.Copy(frame.Data, 3, this.m_fram, address, count);
                reply[0] = 0x01;
            }
            this.Send(0x21A, reply);
        }

        /// <summary>
        /// The test-CAN program: versions, temperatures, input modes and values, calibration, and
        /// the frames the application also answers. 0x555 leaves it (see Handle).
        /// </summary>
        private void HandleTestCan(VirtualFrame frame)
        {
            byte[] d = frame.Data;
            int reference = (d[0] << 8) | d[1];
            switch (frame.Id)
            {
                case 0x104:
                    // Each version major first.
                    byte[] versions = new byte[8];
                    for (int i = 0; i < 4; i++)
                    {
                        versions[i] = (byte)(AppVersion >> (24 - 8 * i));
                        versions[4 + i] = (byte)(BootVersion >> (24 - 8 * i));
                    }
                    this.Send(0x104, versions);
                    break;
                case 0x103:
                    byte[] temps = new byte[8];
                    for (int i = 0; i < 3; i++)
                    {
                        temps[2 * i] = (byte)((this.m_temperatures[i] + 56) >> 8);
                        temps[2 * i + 1] = (byte)(this.m_temperatures[i] + 56);
                    }
                    this.Send(0x103, temps);
                    break;
                case 0x102:
                    SetMode(this.m_analogModes, frame, 7);
                    break;
                case 0x10B:
                    this.Send(0x10B, this.m_analogModes);
                    break;
                case 0x204:
                    SetMode(this.m_digitalModes, frame, 3);
                    break;
                case 0x205:
                    this.Send(0x205, this.m_digitalModes);
                    break;
                case 0x208:
                    SetMode(this.m_frequencyModes, frame, 3);
                    break;
                case 0x209:
                    this.Send(0x209, this.m_frequencyModes);
                    break;
                case 0x203:
                    // A digital input reads high above half its mode's nominal voltage (10 V, 22 V).
                    byte[] levels = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        int nominal = this.m_digitalModes[i] == 1 ? 10000 : this.m_digitalModes[i] == 2 ? 22000 : 0;
                        levels[i] = (byte)(nominal > 0 && this.m_analogIn[i] * 2 > nominal ? 1 : 0);
                    }
                    this.Send(0x203, levels);
                    break;
                case 0x206:
                    // No pulses reach the frequency inputs: no edges counted, 0 Hz.
                    this.Send(0x206, 0, 0);
                    break;
                case 0x207:
                    this.Send(0x207, new byte[8]);
                    break;
                case 0x106:
                case 0x107:
                    // Calibration with the reference applied to inputs 1-8: they read it after.
                    if (frame.Length >= 2)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            this.m_analogIn[i] = (ushort)reference;
                        }
                    }
                    break;
                case 0x108:
                    if (frame.Length >= 3 && d[2] >= 1 && d[2] <= 8)
                    {
                        this.m_analogIn[d[2] - 1] = (ushort)reference;
                    }
                    break;
                default:
                    this.HandleModuleFrame(frame);
                    break;
            }
        }

        /// <summary>
        /// [input counted from 1, mode]: a mode above highest or an unknown input is ignored.
        /// </summary>
        private static void SetMode(byte[] modes, VirtualFrame frame, int highest)
        {
            int input = frame.Data[0];
            if (frame.Length >= 2 && input >= 1 && input <= modes.Length && frame.Data[1] <= highest)
            {
                modes[input - 1] = frame.Data[1];
            }
        }
    }
}
