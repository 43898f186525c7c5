/*
 * Flashes a firmware file to a WiFi module over CANopen, one request and one reply at a time.
 * FlashUploadThread resets state, runs DeviceSync (Connect retrying Sync), then FlashUpload, which
 * sends a begin command and then numbered 1024-byte blocks. Each command goes Command →
 * WritePacket → WriteBytes (SLIP framing plus CAN block transfer with retries), then ReadPacket →
 * ReadBytes (reads object 0x1F50 subindex 3 and unframes the result), polling until a reply
 * arrives. Stop sets a flag that CheckStop turns into an exception before each write and poll.
 * EspState, BytesSent and BytesReceived carry progress for other callers to read.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using Ixxat.Vci4;
using Ixxat.Vci4.Bal.Can;
using CANopentool;
using System.Threading;

namespace CrossFireIXTool
{
    /// <summary>
    /// Holds one upgrade session: the CAN handler, the stop flag, progress counters and the reader
    /// that feeds block transfers. Init resets all of these except the handler and reader, so an
    /// instance can be run again.
    /// </summary>
    class WifiUpgrader
    {

        // Debug logging to file
        private const bool DEBUG = true;

        /// <summary>
        /// Renders the first size bytes as lowercase hex without leading zeros. size must not
        /// exceed byteArray.Length or indexing throws. Example: {0xC0, 0x01} with size 2 gives
        /// "hex[] { c0, 1 } ".
        /// </summary>
        public string PrintBytes(byte[] byteArray, int size)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder("hex[] { ");
            for (int i = 0; i < size; i++)
            {
                byte b = byteArray[i];
                hex.Append(Convert.ToString(b, 16));
                if (i < byteArray.Length - 1)
                {
                    hex.Append(", ");
                }
            }
            hex.Append(" } ");
            return hex.ToString();
        }

        /// <summary>
        /// Appends one line ending in CRLF to IXTool_WifiUpload.txt in the temp folder. The file is
        /// opened and closed on each call and keeps growing across runs.
        /// </summary>
        private void log(String str) 
        {
            if (!DEBUG) return; // No logging
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "IXTool_WifiUpload.txt"), str + "\r\n");
        }

        /// <summary>
        /// Same log file as above, with the bytes rendered by PrintBytes after the text.
        /// </summary>
        private void log(String str, byte[] bytes, int size)
        {
            if (!DEBUG) return; // No logging
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "IXTool_WifiUpload.txt"),  str + PrintBytes(bytes, size) + "\r\n");
        }

        /// <summary>
        /// Gates frame-level logging in ReadBytes and WriteBytes. While it is false, only the
        /// higher-level steps are logged.
        /// </summary>
        private bool LOGREADWRITE = false;


        /// <summary>
        /// Init runs here and again at the start of FlashUploadThread, so a stop request left over
        /// from an earlier run does not carry into the next one.
        /// </summary>
        public WifiUpgrader(CanOpenHandler canOpenHandler) 
        {
            this.canOpenHandler = canOpenHandler;
            Init();
        }

        private void Init() 
        {
            m_stop = false;
            BytesSent = 0;
            BytesReceived = 0;
            EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_NOT_STARTED;
        }

        /// <summary>
        /// Text form of EspState, produced by WifiUpgradeConstants, for callers that watch
        /// progress.
        /// </summary>
        public String State 
        {
            get { 
                return WifiUpgradeConstants.EspStateToString(EspState);
            }
        }

        /// <summary>
        /// Stored as a raw byte; every assignment in this class casts a WifiProcessState value.
        /// </summary>
        public Byte EspState 
        {
            get { 
                return m_espState; 
            }
            set { m_espState = value; }
        }

        /// <summary>
        /// Counts SLIP-escaped bytes handed to block transfers, including every retried attempt, so
        /// it can exceed the file size.
        /// </summary>
        public int BytesSent
        {
            get { return m_bytesSent; }
            set { m_bytesSent = value; }
        }

        /// <summary>
        /// Counts raw bytes read back before unescaping, delimiters included.
        /// </summary>
        public int BytesReceived
        {
            get { return m_bytesReceived; }
            set { m_bytesReceived = value; }
        }

        /// <summary>
        /// Only sets a flag. The running upgrade reacts at its next CheckStop, which comes before
        /// each command write and each poll, so a transfer already under way completes first.
        /// </summary>
        public void Stop()
        {
            m_stop = true;
        }

        /// <summary>
        /// Throws with a fixed message that IfStopThrowStop recognises, and first sets
        /// STATE_STOPPED so the state shows why the run ended.
        /// </summary>
        private void CheckStop() 
        {
            if (m_stop) {
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_STOPPED;
                throw new Exception("WiFi upgrade was signaled to stop!");
            }
        }

        /// <summary>
        /// Rethrows the stop exception unchanged, so its message stays recognisable instead of
        /// being wrapped. FlashUpload, FlashUploadBegin, ReadReg and WriteReg call this first in
        /// their catch blocks.
        /// </summary>
        private void IfStopThrowStop(Exception e) 
        { 
            if ("WiFi upgrade was signaled to stop!" == e.Message) {
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_STOPPED;
                throw e;
            }
        }

        /// <summary>
        /// Start callback for BlockTransfer. It needs no setup because WriteBytes has already
        /// queued the frame in binReader.
        /// </summary>
        private bool StartBlockTransferEx()
        {
            return true;
        }

        /// <summary>
        /// GetMoreData callback: BlockTransfer pulls the escaped frame one byte at a time from
        /// binReader. WriteBytes opens that reader on a fresh stream before each attempt.
        /// </summary>
        private byte GetBlockTransferDataEx()
        {
            return binReader.ReadByte();
        }

        /// <summary>
        /// SLIP framing: each 0xC0 becomes 0xDB 0xDC, each 0xDB becomes 0xDB 0xDD, and the result
        /// is wrapped in 0xC0 at both ends. j counts the escape bytes added so far, keeping the
        /// output index i + j aligned. temp is sized for the worst case, where every byte is
        /// escaped. Example: {0x01, 0xC0} gives {0xC0, 0x01, 0xDB, 0xDC, 0xC0}.
        /// </summary>
        private byte[] SlipEscapeBytes(byte[] bytes)
        {
            Int32 j = 0;
            byte[] temp = new byte[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte b = bytes[i];
                if (b == 0xC0)
                {
                    temp[i + j] = 0xDB;
                    ++j;
                    temp[i + j] = 0xDC;
                }
                else if (b == 0xDB)
                {
                    temp[i + j] = 0xDB;
                    ++j;
                    temp[i + j] = 0xDD;
                }
                else
                {
                    temp[i + j] = b;
                }
            }
            // Length is the input length plus j escape bytes plus the two delimiters.
            byte[] retval = new byte[bytes.Length + j + 2];
            retval[0] = 0xC0;
            retval[retval.Length - 1] = 0xC0;
            System.Array.Copy(temp, 0, retval, 1, bytes.Length + j);
            return retval;
        }

        /// <summary>
        /// Reverses SlipEscapeBytes. It checks both 0xC0 delimiters, then walks the bytes between
        /// them; j counts escape bytes seen so far, and each output byte lands at i-1-j. An empty
        /// read is returned unchanged, and ReadPacket treats that as no reply yet.
        /// </summary>
        private byte[] SlipUnescapeBytes(byte[] bytes)
        {
            if (bytes.Length == 0)
            {
                return bytes;
            }
            if (bytes[0] != 0xC0)
            {          
                throw new Exception("Invalid start of packet: " + Convert.ToString(bytes[0], 16) + ", expected 0xC0");
            }
            if (bytes[bytes.Length - 1] != 0xC0)
            {   
                throw new Exception("Invalid end of packet: " + Convert.ToString(bytes[bytes.Length - 1], 16) + ", expected 0xC0");
            }            
            byte[] temp = new byte[bytes.Length];
            UInt32 j = 0;
            Boolean bFlagged = false;

            for (uint i = 1; i < bytes.Length - 1; ++i)
            {
                byte b = bytes[i];
                // A 0xDB only sets the flag. The byte after it decides the value, and anything
                // other than 0xDC or 0xDD throws.
                if (b == 0xDB)
                {
                    bFlagged = true;
                    ++j;
                }
                else if (bFlagged)
                {
                    if (b == 0xDC)
                    {
                        temp[i-1-j] = 0xC0;                        
                    }
                    else if (b == 0xDD)
                    {
                        temp[i-1-j] = 0xDB;
                    }
                    else
                    {
                        throw new Exception("Invalid SLIP escaping on read byte: " + Convert.ToString(b, 16));
                    }
                    bFlagged = false;
                }
                else
                {
                    temp[i-1-j] = b;
                }
            }

            byte[] retval = new byte[temp.Length - j];

            // The count copied is the decoded length: input length minus the two delimiters and
            // the j escape bytes. Example: {C0, 01, DB, DC, C0} gives j = 1 and copies 2 bytes,
            // 0x01 and 0xC0.
            System.Array.Copy(temp, 0, retval, 0, temp.Length - j - 2);
            return retval;
        }

        /// <summary>
        /// Requests object 0x1F50 subindex 3 on node 1 again and again, appending each chunk, and
        /// stops at the first result other than RESULT_OK. Whatever was gathered up to then is
        /// unescaped and returned; that ending result raises no error. The buffer is fixed at 4
        /// KiB, so a reply longer than that makes Array.Copy throw.
        /// </summary>
        public byte[] ReadBytes()
        {
            uint allocBufferSize = 4 * 1024;
            uint receivedTotal = 0;
            byte[] temp = new byte[allocBufferSize];

            uint nodeId = 1;
            uint receivedDataCount = 0;

            string strError;
            byte[] data;

            // res is a shared field. Seeding it with OK makes the loop run at least once.
            res = CanOpenHandler.SENDRESULT.RESULT_OK;

            while (res == CanOpenHandler.SENDRESULT.RESULT_OK)  {

                res = canOpenHandler.RequestData(0x1F50, 3, nodeId, ref receivedDataCount, out strError, out data);
                if (res == CanOpenHandler.SENDRESULT.RESULT_OK) {
                    // receivedDataCount, passed by ref to RequestData, is used as this chunk's
                    // length.
                    System.Array.Copy(data, 0, temp, receivedTotal, receivedDataCount);
                    receivedTotal += receivedDataCount;
                    BytesReceived += (int) receivedDataCount;
                }
            }

            byte[] byteBuffer = new byte[receivedTotal];

            System.Array.Copy(temp, 0, byteBuffer, 0, receivedTotal);

            if (LOGREADWRITE) {
                log("ReadBytes:", byteBuffer, byteBuffer.Length);
            }

            return SlipUnescapeBytes(byteBuffer);
        }

        /// <summary>
        /// Escapes the packet once, then runs block transfers to 0x1F50 subindex 3 on node 1 until
        /// one returns RESULT_OK. After the tenth failed attempt it throws.
        /// </summary>
        public void WriteBytes(byte[] bytes)
        {          
            byte[] escapedBytes = SlipEscapeBytes(bytes);

            uint nodeId = 1;

            uint writeCount = 0;

            // set the maximum numer of retries before declaring a write error
            uint WRITE_RETRY_COUNT_MAX = 10; 
            
            res = CanOpenHandler.SENDRESULT.RESULT_INVALID;

            while (res != CanOpenHandler.SENDRESULT.RESULT_OK) {

                // Each attempt needs a new stream and reader, because the previous attempt read
                // and closed its own.
                Stream stream = new MemoryStream(escapedBytes);
                // Open Binary Read to internal stream for CAN open to call GetMoreData
                binReader = new BinaryReader(stream);

                if (LOGREADWRITE) {
                    log("WriteBytes:", escapedBytes, escapedBytes.Length);
                }

                res = canOpenHandler.BlockTransfer(0x1F50, 
                    3, 
                    nodeId, (uint) escapedBytes.Length, 
                    new CanOpenHandler.GetMoreData(GetBlockTransferDataEx),
                    new CanOpenHandler.StartBlockTransfer(StartBlockTransferEx));

                // Counted whether or not the attempt succeeded.
                BytesSent += escapedBytes.Length;

                binReader.Close();

                if (res != CanOpenHandler.SENDRESULT.RESULT_OK) {
                    writeCount++;
                    if (writeCount == WRITE_RETRY_COUNT_MAX) 
                    {
                        throw new System.Exception("CAN Block Transfer failed!");
                    }
                }
            }
        }

        /// <summary>
        /// XOR of all bytes, seeded with 0xEF. The result always fits in one byte even though it is
        /// returned as UInt32. Empty input gives 0xEF; {0x01, 0x02} gives 0xEF ^ 0x01 ^ 0x02 =
        /// 0xEC.
        /// </summary>
        public static UInt32 Checksum(byte[] data)
        {
            UInt32 state = 0xEF;
            foreach (byte b in data)
            {
                state = state ^ b;
            }
            return state;
        }

        /// <summary>
        /// Parses a decoded reply. Byte 0 must be 0x01 and byte 1 must echo the op (an opSent of
        /// 0xFF accepts any op). Bytes 2-3 hold a little-endian size, bytes 4-7 a little-endian
        /// value returned through val, and byte 8 a status that must be zero, with byte 9 as the
        /// failure code. An empty read returns an empty array with val 0, so Command keeps polling.
        /// </summary>
        private byte[] ReadPacket(byte opSent, out uint val)
        {
            byte[] data = ReadBytes();

            if (data.Length == 0) {
                val = 0;
                return data;
            }

            byte response = data[0];

            if (response != 0x01)
            {
                throw new Exception("Invalid response read: " + Convert.ToString(response, 16) + ", expected 0x01");
            }

            byte opRecv = data[1];

            if (opSent != 0xFF && opSent != opRecv)
            {
                throw new Exception("Unexpected OP code in response: " + Convert.ToString(opRecv, 16) + ", expected " + Convert.ToString(opSent, 16));
            }
            
            // Example: data[2] = 0x02 and data[3] = 0x00 give respSize 2.
            uint respSize = (uint)data[2];
            respSize |= (uint)data[3] << 8;

            val = (uint)data[4];
            val |= (uint)data[5] << 8;
            val |= (uint)data[6] << 16;
            val |= (uint)data[7] << 24;

            if (data[8] != 0)
            {
                throw new Exception("Read status: failure (" + Convert.ToString(data[8], 16) + "). Failure code: " + Convert.ToString(data[9], 16));
            }

            byte[] rdata = new byte[respSize];
            // The copy starts at offset 8, the status byte, and takes respSize bytes.
            Array.Copy(data, 8, rdata, 0, respSize);
            return rdata;
        }

        /// <summary>
        /// Builds the request. Byte 0 is 0x00, byte 1 the op, bytes 2-3 the payload length
        /// little-endian (a length above 65535 loses its high bits), bytes 4-7 the checksum
        /// little-endian, then the payload. Example: a 1040-byte flash-block payload puts 0x10,
        /// 0x04 in bytes 2-3.
        /// </summary>
        private void WritePacket(byte op, byte[] data, uint chk)
        {
            uint headerLength = 8; // fixed header is 8 bytes
            byte[] packetBytes = new byte[headerLength + data.Length];
            packetBytes[0] = 0x00;
            packetBytes[1] = op;
            packetBytes[2] = (byte)data.Length;
            packetBytes[3] = (byte)(data.Length >> 8);
            packetBytes[4] = (byte)chk;
            packetBytes[5] = (byte)(chk >> 8);
            packetBytes[6] = (byte)(chk >> 16);
            packetBytes[7] = (byte)(chk >> 24);
            Array.Copy(data, 0, packetBytes, headerLength, data.Length);
            WriteBytes(packetBytes);
        }

        /// <summary>
        /// Sends one request and waits for its reply: one immediate read, then up to 1000 further
        /// reads 20 ms apart, roughly 20 seconds in all, each preceded by CheckStop. It throws once
        /// pollsLeft reaches zero.
        /// </summary>
        public byte[] Command(byte op, byte[] data, uint chk, out uint val)
        {
            uint pollsLeft = 1000;
            CheckStop();
            WritePacket(op, data, chk);
            byte[] retValue = ReadPacket(op, out val);
            while (retValue.Length == 0 && pollsLeft != 0)
            {
                CheckStop();
                Thread.Sleep(20);
                retValue = ReadPacket(op, out val);
                pollsLeft--;
            }

            if (pollsLeft == 0) 
            {
                throw new Exception("Command() " + Convert.ToString(op, 16) + "timed out!");
            }

            return retValue;

        }

        /// <summary>
        /// Sends op 0x08 with the fixed ESP_SYNC_DATA payload and checksum 0. Any well-formed reply
        /// with a matching op counts as success.
        /// </summary>
        public void Sync()
        {
            uint val;
            Command(0x08, WifiUpgradeConstants.ESP_SYNC_DATA, 0, out val);
        }

        /// <summary>
        /// Retries Sync until one succeeds. A do-while with a post-decrement from 50 gives 51
        /// attempts. Only the last failure's message is kept and thrown. A stop request is also
        /// caught here, so it ends the loop only after every remaining attempt has thrown.
        /// </summary>
        public void Connect()
        {
            String errmsg = String.Empty;
            uint retry_count = 50;
            log("Connect(): maxRetries " + retry_count);
            do
            {
                try
                {
                    Sync();
                    log("Connect(): Sync OK");
                    return;
                }
                catch (Exception e)
                {
                    errmsg = e.Message + "\n\r";
                }
            }
            while (retry_count-- > 0);
            log("Connect(): Sync failed: " + errmsg);
            throw new Exception(errmsg);
        }

        /// <summary>
        /// Turns Connect's outcome into STATE_DEVICE_CHECK_OK or STATE_DEVICE_CHECK_FAILED, then
        /// rethrows the failure to the caller.
        /// </summary>
        public void DeviceSync()
        {
            try
            {
                log("DeviceSync()");
                Connect();
                log("DeviceSync() OK");
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_DEVICE_CHECK_OK;
            }
            catch (Exception e)
            {
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_DEVICE_CHECK_FAILED;
                log("DeviceSync() Failed: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Reads the whole file, sends the begin command sized to it, then sends 1024-byte blocks
        /// numbered from 0, padding the last one with 0xFF. Each phase wraps its failure with its
        /// own message and state. A stop request passes through both phases unchanged.
        /// </summary>
        public void FlashUpload(String filepath, uint address)
        {
            byte[] data = File.ReadAllBytes(filepath);
            try
            {
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_FIRMWARE_BEGIN;
                FlashUploadBegin((uint) data.Length, address);
            }
            catch (Exception e)
            {
                IfStopThrowStop(e);
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_FIRMWARE_BEGIN_FAIL;
                throw new Exception("Flash download begin (erase) failed: " + e.Message);
            }
            try
            {
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_FIRMWARE_BLOCK;

                // Block loop
                uint i=0;
                byte[] block;

                // The loop stops before the final block, even when the length is an exact multiple
                // of 1024, so the final block is always sent below. Example: 2500 bytes sends
                // blocks 0 and 1 here, then block 2 with 452 bytes plus 572 bytes of 0xFF. An
                // empty file still sends one all-0xFF block 0.
                while ((i + 1) * 1024 < (uint) data.Length)
                {
                    block = new byte[1024];
                    Array.Copy(data, (i * 1024), block, 0, 1024);
                    FlashUploadBlock(i, block);
                    i += 1;
                }

                // Last block
                byte[] lastBlock = new byte[1024];
                uint rem = (uint)data.Length - (i * 1024);

                Array.Copy(data, (i * 1024), lastBlock, 0, rem);
                for (uint j = rem; j < 1024; j++)
                {
                    lastBlock[j] = 0xFF;
                }
                FlashUploadBlock(i, lastBlock);
            }
            catch (Exception e)
            {
                IfStopThrowStop(e);
                EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_FIRMWARE_BLOCK_FAIL;
                throw new Exception("Flash download block failed: " + e.Message);
            }

            EspState = (byte)WifiUpgradeConstants.WifiProcessState.STATE_FIRMWARE_DONE;
        }

        /// <summary>
        /// Works out the erase size and sends op 0x02 with a 16-byte payload. In order, all
        /// little-endian: erase size, block count, block size 1024 (00 04 00 00 in bytes 8-11), and
        /// the flash offset.
        /// </summary>
        public void FlashUploadBegin(uint size, uint offset)
        {
            uint sectorSize = 4096;
            uint blockSectors = 16;
            uint offsetSector = offset / sectorSize;

            log("FlashUploadBegin size: " + size);
            log("FlashUploadBegin address (offset): " + offset);
            log("FlashUploadBegin sector size: " + sectorSize);
            log("FlashUploadBegin sectors/block: " + blockSectors);
            log("FlashUploadBegin first sector index: " + offsetSector);

            uint numSectors;

            if ((size % sectorSize) == 0)
            {
                numSectors = size / sectorSize;
            }
            else
            {
                numSectors = (size / sectorSize) + 1;
            }
            log("FlashUploadBegin total sector count: " + numSectors);
            // Sectors from the offset's sector up to the next 16-sector boundary.
            uint maxHeadSectors = blockSectors - (offsetSector % blockSectors);
            log("FlashUploadBegin max head sector count: " + maxHeadSectors);
            uint headSectors;
            if (maxHeadSectors < numSectors)
            {
                headSectors = maxHeadSectors;
            }
            else
            {
                headSectors = numSectors;
            }
            log("FlashUploadBegin head sector count: " + headSectors);

            uint adjustedSectors;
            // Example with offset 0 and 20 sectors: headSectors is 16, and 20 is not above 32, so
            // adjustedSectors is (20 + 1) / 2 = 10 and erase_size is 40960. With 40 sectors, 40 >
            // 32 gives 40 - 16 = 24.
            if (numSectors > 2 * headSectors)
            {

                adjustedSectors = numSectors - headSectors;
            }
            else
            {
                adjustedSectors = (numSectors + 1) / 2;
            }
            log("FlashUploadBegin adjusted sector count: " + adjustedSectors);

            uint erase_size = adjustedSectors * sectorSize;
            // Rounds up to whole 1024-byte blocks, which matches the number FlashUpload sends for
            // any non-empty file.
            uint fw_blocks = (size + 1024 - 1) / 1024;
            log("FlashUploadBegin * erase size: " + erase_size);
            log("FlashUploadBegin * transmitting packets: " + fw_blocks);
            log("FlashUploadBegin * ESP_FLASH_BLOCK: " + Convert.ToString(1024, 16));

            byte[] packet = new byte[16];
            packet[0] = (byte)(erase_size);
            packet[1] = (byte)(erase_size >> 8);
            packet[2] = (byte)(erase_size >> 16);
            packet[3] = (byte)(erase_size >> 24);
            packet[4] = (byte)fw_blocks;
            packet[5] = (byte)(fw_blocks >> 8);
            packet[6] = (byte)(fw_blocks >> 16);
            packet[7] = (byte)(fw_blocks >> 24);
            packet[8] = 0x00;
            packet[9] = 0x04;
            packet[10] = 0x00;
            packet[11] = 0x00;
            packet[12] = (byte)(offset);
            packet[13] = (byte)(offset >> 8);
            packet[14] = (byte)(offset >> 16);
            packet[15] = (byte)(offset >> 24);

            try
            {
                uint val;
                byte[] reply = Command(0x02, packet, 0, out val);
            }
            catch (Exception e)
            {
                IfStopThrowStop(e);
                throw new Exception("Failed to transmit Flash Download Begin packet: " + e.Message);
            }


        }

        /// <summary>
        /// Sends op 0x03 with a 16-byte prefix (block length, block index, eight zero bytes)
        /// followed by the block. The header checksum covers only the block bytes, not the prefix.
        /// </summary>
        public void FlashUploadBlock(uint index, byte[] block)
        {
            log("FlashUploadBlock index: " + index);
            log("FlashUploadBlock block length: " + block.Length);

            byte[] data = new byte[16 + block.Length];
            data[0] = (byte)block.Length;
            data[1] = (byte)(block.Length >> 8);
            data[2] = (byte)(block.Length >> 16);
            data[3] = (byte)(block.Length >> 24);
            data[4] = (byte)(index);
            data[5] = (byte)(index >> 8);
            data[6] = (byte)(index >> 16);
            data[7] = (byte)(index >> 24);
            for (int i = 8; i < 16; i++)
            {
                data[i] = 0;
            }
            Array.Copy(block, 0, data, 16, block.Length);
            uint val;
            uint chk = WifiUpgrader.Checksum(block);

            Command(0x03, data, chk, out val);
        }

        /// <summary>
        /// Sends op 0x04 with ESP_FLASH_END_REBOOT or ESP_FLASH_END_RUN as the payload and 0 in the
        /// header checksum field.
        /// </summary>
        public void FlashUploadFinish(bool reboot)
        {
            log("FlashUploadFinish reboot: " + reboot);
            byte[] data = new byte[4];
            if (reboot)
            {
                data = WifiUpgradeConstants.ESP_FLASH_END_REBOOT;
            }
            else
            {
                data = WifiUpgradeConstants.ESP_FLASH_END_RUN;
            }
            uint val;
            uint chk = WifiUpgrader.Checksum(data);
            Command(0x04, data, 0, out val);
        }

        /// <summary>
        /// Runs the whole upgrade at flash address 0. Exceptions from the run, a stop included, are
        /// caught and logged, so the outcome shows only in EspState and the log file.
        /// </summary>
        public void FlashUploadThread(String filepath)
        {
            try
            {
                log("FlashUploadThread: Enter");
                Init();
                DeviceSync();
                FlashUpload(filepath, 0);
                log("FlashUploadThread: Finished");
            }
            catch (System.Exception e)
            {
                log("FlashUploadThread: Stopped! (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Sends op 0x0A with the address little-endian. The register value comes back in the
        /// reply's value field through val, not in the payload.
        /// </summary>
        public uint ReadReg(uint address)
        {
            byte[] addressData = new byte[4];
            addressData[0] = (byte)address;
            addressData[1] = (byte)(address >> 8);
            addressData[2] = (byte)(address >> 16);
            addressData[3] = (byte)(address >> 24);
            try
            {
                uint readData = 0;
                byte[] b = Command(0x0A, addressData, 0, out readData);
                return readData;
            }
            catch (Exception e)
            {
                IfStopThrowStop(e);
                throw new Exception("Failed to read target memory: " + e.Message);
            }
        }


        /// <summary>
        /// Sends op 0x09 with address, value, mask and delay as four little-endian words, in that
        /// order. Only success or failure matters; the reply's contents are discarded.
        /// </summary>
        public void WriteReg(uint address, uint value, uint mask, uint delay)
        {
            byte[] data = new byte[16];

            data[0] = (byte)address;
            data[1] = (byte)(address >> 8);
            data[2] = (byte)(address >> 16);
            data[3] = (byte)(address >> 24);

            data[4] = (byte)value;
            data[5] = (byte)(value >> 8);
            data[6] = (byte)(value >> 16);
            data[7] = (byte)(value >> 24);

            data[8] = (byte)mask;
            data[9] = (byte)(mask >> 8);
            data[10] = (byte)(mask >> 16);
            data[11] = (byte)(mask >> 24);
            
            data[12] = (byte)delay;
            data[13] = (byte)(delay >> 8);
            data[14] = (byte)(delay >> 16);
            data[15] = (byte)(delay >> 24);

            try
            {
                uint readData = 0;
                byte[] b = Command(0x09, data, 0, out readData);
            }
            catch (Exception e)
            {
                IfStopThrowStop(e);
                throw new Exception("Failed to write target memory: " + e.Message);
            }
        }

        /// <summary>
        /// Set by Stop and cleared only by Init, so after a stop every Command throws until Init
        /// runs again.
        /// </summary>
        private bool m_stop;
        private CANopentool.CanOpenHandler canOpenHandler;
        /// <summary>
        /// Last CAN result, which ReadBytes and WriteBytes both use as their loop condition; each
        /// seeds it before its loop.
        /// </summary>
        private CANopentool.CanOpenHandler.SENDRESULT res;

        /// <summary>
        /// Reader over the current escaped frame. WriteBytes creates it and GetBlockTransferDataEx
        /// consumes it during BlockTransfer.
        /// </summary>
        private BinaryReader binReader;

        private byte m_espState;

        private int m_bytesSent;
        private int m_bytesReceived;
    }
}
