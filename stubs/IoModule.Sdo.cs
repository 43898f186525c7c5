// Stand-in for the I/O module's object dictionary and SDO server (requests on 0x600+id, replies on
// 0x580+id): expedited and segmented upload, expedited and segmented download, block download with
// CRC (into 0x1F50 sub 1 application, sub 2 bootloader, sub 3 the WiFi chip's serial line), abort
// for what the dictionary does not hold. A written value is what a later read returns; a few
// objects act when written (0x1F51 program control, 0x2027 restart, 0x3007 test-CAN switch).
using System;
using System.Collections.Generic;
using System.Text;

namespace CanStandIns
{
    /// <summary>
    /// Computes an object's value on a read.
    /// </summary>
    internal delegate byte[] OdEntryRead();

    /// <summary>
    /// Acts on a value written to an object; returns an abort code, or 0 to store it.
    /// </summary>
    internal delegate uint OdEntryWritten(byte[] value);

    /// <summary>
    /// One object of the dictionary.
    /// </summary>
    internal class OdEntry
    {
        public ushort Index;
        public byte Sub;

        /// <summary>
        /// 1, 2 or 4 bytes; 0 for a string or a domain, whose length varies.
        /// </summary>
        public int Size;
        public bool IsString;
        public bool ReadOnly;
        public bool WriteOnly;
        public bool InApplication = true;
        public bool InBootloader;
        public byte[] Value;

        /// <summary>
        /// Computes the value on a read while nothing was written.
        /// </summary>
        public OdEntryRead Read;

        /// <summary>
        /// Acts on a written value; returns an abort code, or 0 to store it.
        /// </summary>
        public OdEntryWritten Written;
    }

    internal partial class IoModuleDevice
    {
        private const uint AppVersion = 0x02030007;
        private const uint BootVersion = 0x01060002;
        private const int BlockSize = 127;
        private const int SdoIdleTimeoutMs = 1000;

        private const uint AbortToggle = 0x05030000;
        private const uint AbortCommand = 0x05040001;
        private const uint AbortCrc = 0x05040004;
        private const uint AbortWriteOnly = 0x06010001;
        private const uint AbortReadOnly = 0x06010002;
        private const uint AbortNoObject = 0x06020000;
        private const uint AbortLength = 0x06070010;
        private const uint AbortNoSub = 0x06090011;
        private const uint AbortRange = 0x06090030;
        private const uint AbortNoData = 0x08000024;

        private enum SdoState
        {
            Idle,
            Upload,
            Download,
            BlockSegments,
            BlockEnd,
        }

        private Dictionary<uint, OdEntry> m_od = new Dictionary<uint, OdEntry>();
        private List<byte> m_transfer = new List<byte>();
        private SdoState m_sdoState;
        private OdEntry m_sdoEntry;
        private long m_sdoLastFrame;
        private int m_sdoToggle;
        private int m_uploadPos;
        private int m_transferSize;
        private bool m_blockCrc;
        private int m_blockSeq;
        private bool m_blockSeqError;
        private bool m_blockLast;

        private void ResetSdo()
        {
            this.m_sdoState = SdoState.Idle;
            this.m_transfer.Clear();
        }

        private void HandleSdo(VirtualFrame frame)
        {
            byte[] d = frame.Data;
            byte cmd = d[0];
            if (this.Now - this.m_sdoLastFrame > SdoIdleTimeoutMs)
            {
                this.ResetSdo();
            }
            this.m_sdoLastFrame = this.Now;
            switch (this.m_sdoState)
            {
                case SdoState.BlockSegments:
                    if (!this.IsRepeatedBlockInitiate(d))
                    {
                        this.OnBlockSegment(d);
                        return;
                    }
                    break;
                case SdoState.BlockEnd:
                    if ((cmd & 0xE3) == 0xC1)
                    {
                        this.OnBlockEnd(d);
                        return;
                    }
                    break;
                case SdoState.Upload:
                    if ((cmd & 0xEF) == 0x60)
                    {
                        this.OnUploadSegment(cmd);
                        return;
                    }
                    break;
                case SdoState.Download:
                    if ((cmd & 0xE0) == 0x00)
                    {
                        this.OnDownloadSegment(d);
                        return;
                    }
                    break;
            }
            this.ResetSdo();
            // Command 5, the block upload that CANopen defines for a client, is not served by this
            // stub: it falls to the default branch and gets the command-specifier abort.
            switch (cmd >> 5)
            {
                case 1:
                    this.OnDownloadInitiate(d);
                    break;
                case 2:
                    this.OnUploadInitiate(d);
                    break;
                case 4:
                    // The client aborts: nothing to answer.
                    break;
                case 6:
                    if ((cmd & 0x01) == 0)
                    {
                        this.OnBlockDownloadInitiate(d);
                    }
                    else
                    {
                        this.Abort(d, AbortCommand);
                    }
                    break;
                default:
                    this.Abort(d, AbortCommand);
                    break;
            }
        }

        private void SendSdo(byte cmd, ushort index, byte sub, byte[] value, int offset, int count)
        {
            byte[] data = new byte[8];
            data[0] = cmd;
            data[1] = (byte)index;
            data[2] = (byte)(index >> 8);
            data[3] = sub;
            if (value != null)
            {
                Array.Copy(value, offset, data, 4, count);
            }
            this.Send(0x580u + this.NodeId, data);
        }

        private void Abort(byte[] request, uint code)
        {
            this.ResetSdo();
            this.SendSdo(0x80, (ushort)(request[1] | (request[2] << 8)), request[3], BitConverter.GetBytes(code), 0, 4);
        }

        /// <summary>
        /// The entry a request names, or the abort code that answers it.
        /// </summary>
        private OdEntry Lookup(byte[] request, out uint abortCode)
        {
            ushort index = (ushort)(request[1] | (request[2] << 8));
            OdEntry entry;
            abortCode = 0;
            if (this.m_od.TryGetValue(Key(index, request[3]), out entry) && this.IsInProgram(entry))
            {
                return entry;
            }
            abortCode = this.m_od.TryGetValue(Key(index, 0), out entry) && this.IsInProgram(entry) ? AbortNoSub : AbortNoObject;
            return null;
        }

        private bool IsInProgram(OdEntry entry)
        {
            return this.m_firmware == Firmware.Bootloader ? entry.InBootloader : entry.InApplication;
        }

        private void OnUploadInitiate(byte[] d)
        {
            uint abortCode;
            OdEntry entry = this.Lookup(d, out abortCode);
            if (entry != null && entry.WriteOnly)
            {
                abortCode = AbortWriteOnly;
            }
            byte[] value = abortCode == 0 ? this.ValueOf(entry) : null;
            if (abortCode == 0 && value == null)
            {
                abortCode = AbortNoData;
            }
            if (abortCode != 0)
            {
                this.Abort(d, abortCode);
                return;
            }
            int n = value.Length;
            if (!entry.IsString && (n == 1 || n == 2 || n == 4))
            {
                this.SendSdo((byte)(0x43 | ((4 - n) << 2)), entry.Index, entry.Sub, value, 0, n);
                return;
            }
            this.m_sdoState = SdoState.Upload;
            this.m_sdoEntry = entry;
            this.m_transfer.AddRange(value);
            this.m_uploadPos = 0;
            this.m_sdoToggle = 0;
            this.SendSdo(0x41, entry.Index, entry.Sub, BitConverter.GetBytes(n), 0, 4);
        }

        private void OnUploadSegment(byte cmd)
        {
            int toggle = (cmd >> 4) & 1;
            if (toggle != this.m_sdoToggle)
            {
                this.Abort(new byte[] { cmd, (byte)this.m_sdoEntry.Index, (byte)(this.m_sdoEntry.Index >> 8), this.m_sdoEntry.Sub }, AbortToggle);
                return;
            }
            int n = Math.Min(7, this.m_transfer.Count - this.m_uploadPos);
            bool last = this.m_uploadPos + n >= this.m_transfer.Count;
            byte[] data = new byte[8];
            data[0] = (byte)((toggle << 4) | ((7 - n) << 1) | (last ? 1 : 0));
            this.m_transfer.CopyTo(this.m_uploadPos, data, 1, n);
            this.m_uploadPos += n;
            this.m_sdoToggle ^= 1;
            this.Send(0x580u + this.NodeId, data);
            if (last)
            {
                this.ResetSdo();
            }
        }

        private void OnDownloadInitiate(byte[] d)
        {
            uint abortCode;
            OdEntry entry = this.Lookup(d, out abortCode);
            if (abortCode != 0)
            {
                this.Abort(d, abortCode);
                return;
            }
            bool expedited = (d[0] & 0x02) != 0;
            bool sized = (d[0] & 0x01) != 0;
            if (expedited)
            {
                int n = sized ? 4 - ((d[0] >> 2) & 3) : (entry.Size > 0 ? entry.Size : 4);
                byte[] value = new byte[n];
                Array.Copy(d, 4, value, 0, n);
                abortCode = this.Write(entry, value);
                if (abortCode != 0)
                {
                    this.Abort(d, abortCode);
                    return;
                }
                this.SendSdo(0x60, entry.Index, entry.Sub, null, 0, 0);
                return;
            }
            this.m_sdoState = SdoState.Download;
            this.m_sdoEntry = entry;
            this.m_transferSize = sized ? BitConverter.ToInt32(d, 4) : -1;
            this.m_sdoToggle = 0;
            this.SendSdo(0x60, entry.Index, entry.Sub, null, 0, 0);
        }

        private void OnDownloadSegment(byte[] d)
        {
            OdEntry entry = this.m_sdoEntry;
            byte[] names = { d[0], (byte)entry.Index, (byte)(entry.Index >> 8), entry.Sub };
            int toggle = (d[0] >> 4) & 1;
            if (toggle != this.m_sdoToggle)
            {
                this.Abort(names, AbortToggle);
                return;
            }
            this.m_sdoToggle ^= 1;
            int n = 7 - ((d[0] >> 1) & 7);
            for (int i = 0; i < n; i++)
            {
                this.m_transfer.Add(d[1 + i]);
            }
            if ((d[0] & 0x01) != 0)
            {
                uint abortCode = this.m_transferSize >= 0 && this.m_transferSize != this.m_transfer.Count
                    ? AbortLength
                    : this.Write(entry, this.m_transfer.ToArray());
                if (abortCode != 0)
                {
                    this.Abort(names, abortCode);
                    return;
                }
                this.ResetSdo();
            }
            this.Send(0x580u + this.NodeId, (byte)(0x20 | (toggle << 4)), 0, 0, 0, 0, 0, 0, 0);
        }

        private void OnBlockDownloadInitiate(byte[] d)
        {
            uint abortCode;
            OdEntry entry = this.Lookup(d, out abortCode);
            if (entry != null && entry.ReadOnly)
            {
                abortCode = AbortReadOnly;
            }
            bool sized = (d[0] & 0x02) != 0;
            int size = BitConverter.ToInt32(d, 4);
            if (abortCode == 0 && sized && entry.Size > 0 && size != entry.Size)
            {
                abortCode = AbortLength;
            }
            if (abortCode != 0)
            {
                this.Abort(d, abortCode);
                return;
            }
            this.m_sdoState = SdoState.BlockSegments;
            this.m_sdoEntry = entry;
            this.m_transferSize = sized ? size : -1;
            this.m_blockCrc = (d[0] & 0x04) != 0;
            this.m_blockSeq = 0;
            this.m_blockSeqError = false;
            this.m_blockLast = false;
            // The CRC is used when the client asks for it.
            this.SendSdo((byte)(this.m_blockCrc ? 0xA4 : 0xA0), entry.Index, entry.Sub, new byte[] { BlockSize }, 0, 1);
        }

        /// <summary>
        /// An initiate for the same object while segments are expected: the client gave up the
        /// transfer and starts again.
        /// </summary>
        private bool IsRepeatedBlockInitiate(byte[] d)
        {
            OdEntry entry = this.m_sdoEntry;
            bool initiateForm = (d[0] & 0xF9) == 0xC0 && (d[0] & 0x7F) != this.m_blockSeq + 1;
            return initiateForm && d[1] == (byte)entry.Index && d[2] == (byte)(entry.Index >> 8) && d[3] == entry.Sub;
        }

        /// <summary>
        /// Segments carry seq 1..BlockSize, bit 7 on the last of the transfer. A block is
        /// acknowledged with the last seq received in order; what comes out of order is dropped.
        /// </summary>
        private void OnBlockSegment(byte[] d)
        {
            if (d[0] == 0x80)
            {
                this.ResetSdo();
                return;
            }
            int seq = d[0] & 0x7F;
            bool last = (d[0] & 0x80) != 0;
            if (!this.m_blockSeqError && seq == this.m_blockSeq + 1)
            {
                for (int i = 1; i < 8; i++)
                {
                    this.m_transfer.Add(d[i]);
                }
                this.m_blockSeq = seq;
                this.m_blockLast = last;
            }
            else
            {
                this.m_blockSeqError = true;
            }
            if (last || seq == BlockSize)
            {
                this.Send(0x580u + this.NodeId, 0xA2, (byte)this.m_blockSeq, BlockSize, 0, 0, 0, 0, 0);
                this.m_sdoState = this.m_blockLast ? SdoState.BlockEnd : SdoState.BlockSegments;
                this.m_blockSeq = 0;
                this.m_blockSeqError = false;
            }
        }

        /// <summary>
        /// The end frame: bits 2..4 give the unused bytes of the last segment, data[1..2] the CRC.
        /// </summary>
        private void OnBlockEnd(byte[] d)
        {
            OdEntry entry = this.m_sdoEntry;
            byte[] names = { d[0], (byte)entry.Index, (byte)(entry.Index >> 8), entry.Sub };
            int length = this.m_transfer.Count - ((d[0] >> 2) & 7);
            uint abortCode = 0;
            if (length < 0 || (this.m_transferSize >= 0 && length != this.m_transferSize))
            {
                abortCode = AbortLength;
            }
            else if (this.m_blockCrc && Crc16(this.m_transfer, length) != (d[1] | (d[2] << 8)))
            {
                abortCode = AbortCrc;
            }
            else
            {
                abortCode = this.Write(entry, this.m_transfer.GetRange(0, length).ToArray());
            }
            if (abortCode != 0)
            {
                this.Abort(names, abortCode);
                return;
            }
            this.ResetSdo();
            this.Send(0x580u + this.NodeId, 0xA1, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// CRC-16-CCITT (polynomial 0x1021, seed 0), as the SDO block transfer uses it.
        /// </summary>
        private static int Crc16(List<byte> data, int length)
        {
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i] << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
                }
            }
            return crc;
        }

        private uint Write(OdEntry entry, byte[] value)
        {
            if (entry.ReadOnly)
            {
                return AbortReadOnly;
            }
            if (entry.Size > 0 && value.Length != entry.Size)
            {
                return AbortLength;
            }
            uint abortCode = entry.Written == null ? 0 : entry.Written(value);
            // An object that computes its value and acts when written keeps nothing.
            if (abortCode == 0 && (entry.Read == null || entry.Written == null))
            {
                entry.Value = value;
            }
            return abortCode;
        }

        private byte[] ValueOf(OdEntry entry)
        {
            return entry.Value != null ? entry.Value : (entry.Read == null ? null : entry.Read());
        }

        private uint ReadUInt(ushort index, byte sub)
        {
            byte[] value = this.ValueOf(this.m_od[Key(index, sub)]);
            uint result = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                result = (result << 8) | value[i];
            }
            return result;
        }

        private static uint Key(ushort index, byte sub)
        {
            return ((uint)index << 8) | sub;
        }

        private static byte[] Bytes(uint value, int size)
        {
            byte[] bytes = new byte[size];
            for (int i = 0; i < size; i++)
            {
                bytes[i] = (byte)(value >> (8 * i));
            }
            return bytes;
        }

        private static uint ToUInt(byte[] value)
        {
            uint result = 0;
            for (int i = value.Length - 1; i >= 0; i--)
            {
                result = (result << 8) | value[i];
            }
            return result;
        }

        private static string VersionText(uint version)
        {
            return string.Format("{0}.{1}.{2}.{3}", version >> 24, (version >> 16) & 0xFF, (version >> 8) & 0xFF, version & 0xFF);
        }

        /// <summary>
        /// The node id a restart takes: 0x2010, or the id of the pins when it holds 0.
        /// </summary>
        private byte ConfiguredNodeId()
        {
            uint stored = this.ReadUInt(0x2010, 0);
            return stored == 0 ? this.m_pinNodeId : (byte)stored;
        }

        private OdEntry Add(ushort index, byte sub, int size, uint value, bool readOnly = false)
        {
            OdEntry entry = new OdEntry();
            entry.Index = index;
            entry.Sub = sub;
            entry.Size = size;
            entry.ReadOnly = readOnly;
            entry.Value = size > 0 ? Bytes(value, size) : null;
            this.m_od[Key(index, sub)] = entry;
            return entry;
        }

        private OdEntry AddComputed(ushort index, byte sub, int size, OdEntryRead read)
        {
            OdEntry entry = this.Add(index, sub, size, 0, true);
            entry.Value = null;
            entry.Read = read;
            return entry;
        }

        private OdEntry AddString(ushort index, string application, string bootloader)
        {
            OdEntry entry = this.AddComputed(index, 0, 0, () => Encoding.ASCII.GetBytes(this.m_firmware == Firmware.Bootloader ? bootloader : application));
            entry.IsString = true;
            entry.InBootloader = true;
            return entry;
        }

        /// <summary>
        /// An array: sub 0 holds the count, subs 1..count the elements.
        /// </summary>
        private void AddArray(ushort index, int count, int size, uint value, bool readOnly = false)
        {
            this.Add(index, 0, 1, (uint)count, true);
            for (int sub = 1; sub <= count; sub++)
            {
                this.Add(index, (byte)sub, size, value, readOnly);
            }
        }

        private void AddPdo(ushort communication, ushort mapping, uint cobId, uint[] mapped, bool transmit)
        {
            this.Add(communication, 0, 1, transmit ? 5u : 2u, true);
            OdEntry cob = this.Add(communication, 1, 4, 0);
            cob.Value = null;
            cob.Read = () => Bytes(cobId == 0 ? 0x80000000 : cobId + this.NodeId, 4);
            this.Add(communication, 2, 1, transmit ? 0xFEu : 0xFFu);
            if (transmit)
            {
                this.Add(communication, 3, 2, 0);
                this.Add(communication, 5, 2, 0);
            }
            // The mapping count and entries take any value at any time in this stub. CiA 301
            // allows mapping entries to change only while sub 0 is 0, and a device checks that
            // each mapped object exists and can be mapped.
            this.Add(mapping, 0, 1, (uint)mapped.Length);
            for (int sub = 1; sub <= 8; sub++)
            {
                this.Add(mapping, (byte)sub, 4, sub <= mapped.Length ? mapped[sub - 1] : 0);
            }
        }

        private void BuildObjectDictionary()
        {
            // Communication objects.
            this.Add(0x1000, 0, 4, 0x000F0191, true).InBootloader = true;
            this.Add(0x1001, 0, 1, 0, true).InBootloader = true;
            this.Add(0x1003, 0, 1, 0).Written = v => v[0] == 0 ? 0 : AbortRange;
            for (byte sub = 1; sub <= 5; sub++)
            {
                this.Add(0x1003, sub, 4, 0, true);
            }
            this.Add(0x1005, 0, 4, 0x80);
            this.Add(0x1006, 0, 4, 0);
            this.AddString(0x1008, "IO MODULE", "IO MODULE BOOT");
            this.AddString(0x100A, VersionText(AppVersion), VersionText(BootVersion));
            this.Add(0x100C, 0, 2, 0);
            this.Add(0x100D, 0, 1, 0);
            // Any 4-byte value written to these subs is stored, and a later read returns it. This
            // differs from CiA 301 in two ways. There, reads of 0x1010 and 0x1011 report what
            // saving and restoring the device supports. There, only the "save" or "load" signature
            // is accepted, and any other value is refused with an abort.
            this.AddArray(0x1010, 4, 4, 1);
            this.AddArray(0x1011, 4, 4, 1);
            this.AddComputed(0x1014, 0, 4, () => Bytes(0x80u + this.NodeId, 4));
            this.AddArray(0x1016, 1, 4, 0);
            this.Add(0x1017, 0, 2, 0).InBootloader = true;
            this.Add(0x1018, 0, 1, 3, true).InBootloader = true;
            this.Add(0x1018, 1, 4, 0x00000A5A, true).InBootloader = true;
            this.Add(0x1018, 2, 4, 0x00001401, true).InBootloader = true;
            this.Add(0x1018, 3, 4, AppVersion >> 16, true).InBootloader = true;
            this.Add(0x1200, 0, 1, 2, true);
            this.AddComputed(0x1200, 1, 4, () => Bytes(0x600u + this.NodeId, 4));
            this.AddComputed(0x1200, 2, 4, () => Bytes(0x580u + this.NodeId, 4));

            // PDOs: digital outputs and analog outputs in, digital and analog inputs out.
            this.AddPdo(0x1400, 0x1600, 0x200, new uint[] { 0x62000108, 0x62000208 }, false);
            this.AddPdo(0x1401, 0x1601, 0x300, new uint[] { 0x64110110, 0x64110210, 0x64110310, 0x64110410 }, false);
            this.AddPdo(0x1402, 0x1602, 0x400, new uint[] { 0x64110510, 0x64110610, 0x64110710, 0x64110810 }, false);
            this.AddPdo(0x1403, 0x1603, 0x500, new uint[0], false);
            this.AddPdo(0x1800, 0x1A00, 0x180, new uint[] { 0x60000108, 0x60000208 }, true);
            this.AddPdo(0x1801, 0x1A01, 0x280, new uint[] { 0x64010110, 0x64010210, 0x64010310, 0x64010410 }, true);
            this.AddPdo(0x1802, 0x1A02, 0x380, new uint[] { 0x64010510, 0x64010610, 0x64010710, 0x64010810 }, true);
            this.AddPdo(0x1803, 0x1A03, 0x480, new uint[] { 0x64010910, 0x64010A10, 0x64010B10, 0x64010C10 }, true);
            this.AddPdo(0x1804, 0x1A04, 0, new uint[] { 0x64010D10, 0x64010E10 }, true);
            this.AddPdo(0x1805, 0x1A05, 0, new uint[0], true);
            this.AddPdo(0x1806, 0x1A06, 0, new uint[0], true);

            // Program download and control: 0x1F50 only in the bootloader.
            this.Add(0x1F50, 0, 1, 3, true).InBootloader = true;
            for (byte sub = 1; sub <= 2; sub++)
            {
                int slot = sub;
                OdEntry program = this.Add(0x1F50, sub, 0, 0);
                program.WriteOnly = true;
                program.Written = v =>
                {
                    this.ProgramData[slot] = v;
                    return 0;
                };
            }
            OdEntry wifi = this.AddComputed(0x1F50, 3, 0, () => this.Wifi.TakeOutput());
            wifi.ReadOnly = false;
            wifi.Written = v =>
            {
                this.Wifi.Input(v);
                return 0;
            };
            foreach (OdEntry entry in new OdEntry[] { wifi, this.m_od[Key(0x1F50, 1)], this.m_od[Key(0x1F50, 2)] })
            {
                entry.InApplication = false;
                entry.InBootloader = true;
            }
            this.m_od[Key(0x1F50, 0)].InApplication = false;
            this.Add(0x1F51, 0, 1, 1, true).InBootloader = true;
            OdEntry control = this.AddComputed(0x1F51, 1, 1, () => new byte[] { (byte)(this.m_firmware == Firmware.Bootloader ? 0 : 1) });
            control.ReadOnly = false;
            control.InBootloader = true;
            control.Written = v =>
            {
                // 0 stops the application (the bootloader stays), 1 starts it.
                if (v[0] > 1)
                {
                    // CiA 302 also defines 2 (reset program) and 3 (clear program) for this
                    // object. This stub refuses both with the range abort.
                    return AbortRange;
                }
                Firmware into = v[0] == 0 ? Firmware.Bootloader : Firmware.Application;
                if (into != this.m_firmware)
                {
                    this.Restart(into, true, 2);
                }
                return 0;
            };

            // Manufacturer objects: inputs, outputs and their regulators.
            this.AddArray(0x2000, 14, 1, 0);
            this.AddArray(0x2001, 14, 1, 0);
            this.AddArray(0x2002, 8, 1, 0);
            this.AddArray(0x2003, 8, 2, 200);
            this.AddArray(0x2004, 8, 2, 100);
            this.AddArray(0x2005, 8, 2, 0);
            this.AddArray(0x2006, 8, 2, 100);
            this.AddArray(0x2007, 8, 1, 10);
            this.AddArray(0x2008, 8, 2, 0);
            this.AddArray(0x2009, 8, 1, 0);
            this.AddArray(0x200A, 8, 1, 0);
            OdEntry nodeId = this.Add(0x2010, 0, 1, this.m_pinNodeId);
            nodeId.InBootloader = true;
            nodeId.Written = v => v[0] <= 127 ? 0 : AbortRange;
            OdEntry baudrate = this.Add(0x2011, 0, 1, 3);
            baudrate.InBootloader = true;
            baudrate.Written = v => v[0] <= 8 ? 0 : AbortRange;
            this.Add(0x2012, 0, 2, 0);
            this.AddComputed(0x2015, 0, 1, () => new byte[] { this.m_pinNodeId });
            this.Add(0x2016, 0, 1, 8, true);
            for (byte sub = 1; sub <= 8; sub++)
            {
                byte output = sub;
                // The current follows the set value on an output in current-regulated PWM mode.
                this.AddComputed(0x2016, sub, 2, () => this.ReadUInt(0x2002, output) == 2 ? Bytes(this.ReadUInt(0x6411, output), 2) : new byte[2]);
            }
            this.Add(0x2017, 0, 2, 0, true);
            this.Add(0x201A, 0, 1, 4, true);
            uint[] voltages = { 24000, 10000, 5000, 3300 };
            for (byte sub = 1; sub <= 4; sub++)
            {
                this.Add(0x201A, sub, 2, voltages[sub - 1], true);
            }
            this.AddArray(0x201B, 8, 1, 0, true);
            this.Add(0x201D, 0, 1, 1, true);
            this.AddComputed(0x201D, 1, 1, () => new byte[] { (byte)this.m_temperatures[0] });
            OdEntry restart = this.AddComputed(0x2027, 0, 2, () => new byte[2]);
            restart.ReadOnly = false;
            restart.InBootloader = true;
            restart.Written = v =>
            {
                // 0x1234 restarts the controller, which then takes the stored node id and baud rate.
                if (ToUInt(v) == 0x1234)
                {
                    this.Restart(Firmware.Application, true, 2);
                }
                return 0;
            };
            this.AddComputed(0x2028, 0, 1, () => new byte[1]).ReadOnly = false;
            this.Add(0x2030, 0, 1, 2, true).InBootloader = true;
            this.Add(0x2030, 1, 4, BootVersion, true).InBootloader = true;
            this.Add(0x2030, 2, 4, AppVersion, true).InBootloader = true;
            this.Add(0x2031, 0, 1, 0).InBootloader = true;
            this.Add(0x2032, 0, 1, 0);
            this.AddArray(0x2033, 14, 2, 1);
            this.AddArray(0x2036, 8, 1, 4);
            this.AddArray(0x2037, 8, 1, 10);
            this.Add(0x2038, 0, 2, 1000);
            this.Add(0x2039, 0, 1, 0);
            this.Add(0x3004, 0, 1, 0);
            OdEntry testCan = this.AddComputed(0x3007, 0, 2, () => new byte[2]);
            testCan.ReadOnly = false;
            testCan.Written = v =>
            {
                // 0x1536 switches to the test-CAN program.
                if (ToUInt(v) == 0x1536)
                {
                    this.Restart(Firmware.TestCan, true, 2);
                }
                return 0;
            };

            // Device profile: digital inputs and outputs, analog inputs and outputs.
            this.AddArray(0x6000, 2, 1, 0, true);
            this.AddArray(0x6200, 2, 1, 0);
            this.Add(0x6401, 0, 1, 14, true);
            for (byte sub = 1; sub <= 14; sub++)
            {
                int input = sub - 1;
                this.AddComputed(0x6401, sub, 2, () => Bytes(this.m_analogIn[input], 2));
            }
            this.AddArray(0x6411, 8, 2, 0);
        }
    }
}
