// Stand-in for the WiFi chip of the I/O module, behind object 0x1F50 sub 3: its serial line to the
// module's controller (what is written to the object goes to the chip, reads take what the chip
// sent), its mode and reset lines (boot commands 0x1100 mode, 0x1101 reset, 0x1102 baud index), its
// ROM loader in programming mode (SLIP frames C0 .. C0 with DB DC / DB DD escapes; SYNC 0x08,
// FLASH_BEGIN 0x02, FLASH_DATA 0x03 with the XOR checksum seeded 0xEF, FLASH_END 0x04, WRITE_REG
// 0x09, READ_REG 0x0A, each answered 01 op len val status error), its flash and, in normal mode,
// the Lua console of IoModule.Lua.cs with the chip's file system.
using System;
using System.Collections.Generic;

namespace CanStandIns
{
    internal class WifiChip
    {
        /// <summary>
        /// What the controller buffers from the chip; more is lost.
        /// </summary>
        private const int OutputLimit = 4096;
        private const int FlashSize = 4 * 1024 * 1024;

        private enum Running
        {
            Nothing,
            RomLoader,
            Lua,
        }

        internal Dictionary<string, List<byte>> Files = new Dictionary<string, List<byte>>();
        private Queue<byte> m_output = new Queue<byte>();
        private byte[] m_stationMac = { 0x18, 0xFE, 0x34, 0xA1, 0xB2, 0xC3 };
        private Dictionary<uint, uint> m_registers = new Dictionary<uint, uint>();
        private List<byte> m_frame = new List<byte>();
        private byte[] m_flash;
        private byte m_mode;
        private byte m_baudIndex;
        private Running m_running;
        private LuaConsole m_lua;
        private bool m_inFrame;
        private bool m_escaped;
        private bool m_synced;
        private bool m_flashing;
        private uint m_flashOffset;
        private uint m_flashBlocks;
        private uint m_flashBlockSize;

        internal byte[] Flash
        {
            get
            {
                if (this.m_flash == null)
                {
                    this.m_flash = new byte[FlashSize];
                    for (int i = 0; i < FlashSize; i++)
                    {
                        this.m_flash[i] = 0xFF;
                    }
                }
                return this.m_flash;
            }
        }

        /// <summary>
        /// The access point's MAC: the station's with the locally administered bit set.
        /// </summary>
        internal string AccessPointMac
        {
            get
            {
                byte[] mac = (byte[])this.m_stationMac.Clone();
                mac[0] |= 0x02;
                return BitConverter.ToString(mac).Replace('-', ':').ToLowerInvariant();
            }
        }

        /// <summary>
        /// The controller's bootloader starts: it holds the chip in reset.
        /// </summary>
        public void Reset()
        {
            this.m_mode = 0;
            this.m_output.Clear();
            this.Boot();
        }

        /// <summary>
        /// 0x1100: 0 holds the chip in reset, 1 resets it into its present mode, 2 starts it in
        /// normal mode, 3 in programming mode. 0x1101 resets it. 0x1102 sets the serial baud index.
        /// The controller drops what it buffered from the chip when it resets the chip.
        /// </summary>
        public void Control(ushort index, byte value)
        {
            switch (index)
            {
                case 0x1100:
                    if (value != 1)
                    {
                        this.m_mode = value;
                    }
                    this.m_output.Clear();
                    this.Boot();
                    break;
                case 0x1101:
                    this.m_output.Clear();
                    this.Boot();
                    break;
                case 0x1102:
                    this.m_baudIndex = value;
                    break;
            }
        }

        private void Boot()
        {
            this.m_frame.Clear();
            this.m_inFrame = false;
            this.m_escaped = false;
            this.m_synced = false;
            this.m_flashing = false;
            this.m_lua = null;
            this.m_running = this.m_mode == 2 ? Running.Lua : this.m_mode == 3 ? Running.RomLoader : Running.Nothing;
            if (this.m_running == Running.Lua)
            {
                this.m_lua = new LuaConsole(this);
            }
        }

        internal void Output(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                if (this.m_output.Count < OutputLimit)
                {
                    this.m_output.Enqueue(b);
                }
            }
        }

        /// <summary>
        /// What a read of 0x1F50 sub 3 takes: 4, 2 or 1 bytes, as an expedited upload carries them;
        /// null while the chip sent nothing.
        /// </summary>
        public byte[] TakeOutput()
        {
            int count = this.m_output.Count >= 4 ? 4 : this.m_output.Count >= 2 ? 2 : this.m_output.Count;
            if (count == 0)
            {
                return null;
            }
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = this.m_output.Dequeue();
            }
            return bytes;
        }

        /// <summary>
        /// Bytes on the serial line to the chip.
        /// </summary>
        public void Input(byte[] bytes)
        {
            if (this.m_running == Running.Lua)
            {
                this.m_lua.Input(bytes);
            }
            else if (this.m_running == Running.RomLoader)
            {
                foreach (byte b in bytes)
                {
                    this.SlipByte(b);
                }
            }
        }

        private void SlipByte(byte b)
        {
            if (b == 0xC0)
            {
                if (this.m_inFrame && this.m_frame.Count > 0)
                {
                    this.Command(this.m_frame.ToArray());
                    this.m_frame.Clear();
                }
                this.m_inFrame = true;
                this.m_escaped = false;
                return;
            }
            if (!this.m_inFrame)
            {
                return;
            }
            if (this.m_escaped)
            {
                this.m_escaped = false;
                if (b != 0xDC && b != 0xDD)
                {
                    // A broken escape spoils the frame.
                    this.m_inFrame = false;
                    this.m_frame.Clear();
                    return;
                }
                this.m_frame.Add(b == 0xDC ? (byte)0xC0 : (byte)0xDB);
                return;
            }
            if (b == 0xDB)
            {
                this.m_escaped = true;
                return;
            }
            this.m_frame.Add(b);
        }

        /// <summary>
        /// One request: 00 op size(2) checksum(4) data. Until a SYNC got through the loader
        /// answers nothing else.
        /// </summary>
        private void Command(byte[] packet)
        {
            if (packet.Length < 8 || packet[0] != 0x00)
            {
                return;
            }
            byte op = packet[1];
            int size = packet[2] | (packet[3] << 8);
            uint checksum = BitConverter.ToUInt32(packet, 4);
            byte[] data = new byte[packet.Length - 8];
            Array.Copy(packet, 8, data, 0, data.Length);
            if (op != 0x08 && !this.m_synced)
            {
                return;
            }
            if (size != data.Length)
            {
                this.Respond(op, 0, 0x05);
                return;
            }
            switch (op)
            {
                case 0x08:
                    bool syncData = data.Length == 36 && data[0] == 0x07 && data[1] == 0x07 && data[2] == 0x12 && data[3] == 0x20;
                    for (int i = 4; syncData && i < 36; i++)
                    {
                        syncData = data[i] == 0x55;
                    }
                    if (syncData)
                    {
                        this.m_synced = true;
                        this.Respond(op, 0, 0);
                    }
                    break;
                case 0x02:
                    this.FlashBegin(data);
                    break;
                case 0x03:
                    this.FlashData(data, checksum);
                    break;
                case 0x04:
                    this.FlashEnd(data);
                    break;
                case 0x09:
                    if (data.Length != 16)
                    {
                        this.Respond(op, 0, 0x05);
                        break;
                    }
                    uint address = BitConverter.ToUInt32(data, 0);
                    uint mask = BitConverter.ToUInt32(data, 8);
                    this.m_registers[address] = (this.ReadRegister(address) & ~mask) | (BitConverter.ToUInt32(data, 4) & mask);
                    this.Respond(op, 0, 0);
                    break;
                case 0x0A:
                    if (data.Length != 4)
                    {
                        this.Respond(op, 0, 0x05);
                        break;
                    }
                    this.Respond(op, this.ReadRegister(BitConverter.ToUInt32(data, 0)), 0);
                    break;
                default:
                    this.Respond(op, 0, 0x05);
                    break;
            }
        }

        private uint ReadRegister(uint address)
        {
            uint value;
            return this.m_registers.TryGetValue(address, out value) ? value : 0;
        }

        /// <summary>
        /// erase size, block count, block size, offset: the erased range reads 0xFF.
        /// </summary>
        private void FlashBegin(byte[] data)
        {
            if (data.Length != 16)
            {
                this.Respond(0x02, 0, 0x05);
                return;
            }
            uint eraseSize = BitConverter.ToUInt32(data, 0);
            uint blocks = BitConverter.ToUInt32(data, 4);
            uint blockSize = BitConverter.ToUInt32(data, 8);
            uint offset = BitConverter.ToUInt32(data, 12);
            if ((ulong)offset + eraseSize > FlashSize || (ulong)offset + (ulong)blocks * blockSize > FlashSize || blockSize == 0)
            {
                this.Respond(0x02, 0, 0x06);
                return;
            }
            for (uint i = 0; i < eraseSize; i++)
            {
                this.Flash[offset + i] = 0xFF;
            }
            this.m_flashing = true;
            this.m_flashOffset = offset;
            this.m_flashBlocks = blocks;
            this.m_flashBlockSize = blockSize;
            this.Respond(0x02, 0, 0);
        }

        /// <summary>
        /// length, sequence number, 8 zero bytes, then the block, whose XOR checksum seeded with
        /// 0xEF the header carries.
        /// </summary>
        private void FlashData(byte[] data, uint checksum)
        {
            if (data.Length < 16 || BitConverter.ToUInt32(data, 0) != data.Length - 16)
            {
                this.Respond(0x03, 0, 0x05);
                return;
            }
            uint sum = 0xEF;
            for (int i = 16; i < data.Length; i++)
            {
                sum ^= data[i];
            }
            if (sum != checksum)
            {
                this.Respond(0x03, 0, 0x07);
                return;
            }
            uint sequence = BitConverter.ToUInt32(data, 4);
            if (!this.m_flashing || sequence >= this.m_flashBlocks || data.Length - 16 > this.m_flashBlockSize)
            {
                this.Respond(0x03, 0, 0x06);
                return;
            }
            Array.Copy(data, 16, this.Flash, this.m_flashOffset + sequence * this.m_flashBlockSize, data.Length - 16);
            this.Respond(0x03, 0, 0);
        }

        /// <summary>
        /// 0 reboots the chip (into its present mode), 1 runs the flashed program.
        /// </summary>
        private void FlashEnd(byte[] data)
        {
            if (data.Length != 4 || !this.m_flashing)
            {
                this.Respond(0x04, 0, data.Length != 4 ? (byte)0x05 : (byte)0x06);
                return;
            }
            this.Respond(0x04, 0, 0);
            if (BitConverter.ToUInt32(data, 0) != 0)
            {
                this.m_mode = 2;
            }
            this.Boot();
        }

        /// <summary>
        /// 01 op size(2)=2 value(4) status error, SLIP-framed.
        /// </summary>
        private void Respond(byte op, uint value, byte error)
        {
            byte[] packet = { 0x01, op, 2, 0, (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24), (byte)(error == 0 ? 0 : 1), error };
            List<byte> framed = new List<byte> { 0xC0 };
            foreach (byte b in packet)
            {
                if (b == 0xC0 || b == 0xDB)
                {
                    framed.Add(0xDB);
                    framed.Add(b == 0xC0 ? (byte)0xDC : (byte)0xDD);
                }
                else
                {
                    framed.Add(b);
                }
            }
            framed.Add(0xC0);
            this.Output(framed.ToArray());
        }
    }
}
