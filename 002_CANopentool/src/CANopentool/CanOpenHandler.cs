/*
 * Drives a device over CAN from a PC. It opens a CAN driver and runs a background supervision
 * thread that reads frames and routes them. It offers request/reply helpers for a test protocol
 * (port modes, readings, versions, calibration, FRAM memory access), CANopen SDO transfers
 * (expedited, segmented and block), and command-line firmware, Wi-Fi firmware and Lua-script
 * uploads. Replies reach callers in two ways: the supervision thread enqueues frames whose id
 * equals waitForID into m_receiveQueue under thislock, or a caller reads directly from a temporary
 * driver interface (CanTemp, or one made per FRAM transfer). Init must succeed before most calls,
 * because it sets canInitialized and starts the thread that creates m_receiveQueue. The SDO
 * routines share the running and timeout flags with a System.Timers.Timer callback, so only one
 * such transfer should be active at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using SimCANCSAPI;
using CrossFireIXTool;
namespace CANopentool
{
    class CanOpenHandler
    {

        /// <summary>
        /// Mirrors DiagnosticReqInfo.TraceOn, which also gates the console line printed when a
        /// diagnostic request chain completes.
        /// </summary>
        public static bool TraceReadIxDiagInfo { get { return DiagnosticReqInfo.TraceOn; } }
        /// <summary>
        /// When true, SetLabelText9 prints each Wi-Fi load status transition to the console.
        /// </summary>
        public static bool TraceWiFiLoadStatus = true;
        /// <summary>
        /// Gates the console echo of SetLabelText1, SetLabelText12 and SetLabelText13; those
        /// methods do nothing else.
        /// </summary>
        private static bool TraceOn01 = false;
        /// <summary>
        /// Read by Init: when true, the driver is handed to MessageConsoleLog and its
        /// CanLogInterface is used in place of the driver.
        /// </summary>
        public static bool UseCanLogInterface = false;
        /// <summary>
        /// 2049 is above 2047, the largest 11-bit CAN identifier. While waitForID holds this value,
        /// the supervision thread matches no standard frame and enqueues nothing.
        /// </summary>
        private const uint INVALID_ID = 2049;
        /// <summary>
        /// Request template for reading FRAM. ReadOneFramPack fills its first two data bytes with
        /// the address and accepts a reply only on the same id 0x219.
        /// </summary>
        private StdCanMessage m_framTxReadMessage = (StdCanMessage)"0x219 | 00 00 00 00 00 00 00 00";
        /// <summary>
        /// Request template for writing FRAM. WriteOneFramPack fills all eight data bytes and
        /// accepts the acknowledge only on the same id 0x21A.
        /// </summary>
        private StdCanMessage m_framTxWriteMessage = (StdCanMessage)"0x21A | 00 00 00 00 00 00 00 00";
        /// <summary>
        /// Backing value for IcmFramStartAddr, assigned 1280 on first use.
        /// </summary>
        private static uint? m_icmFramStartAddr = null;
        /// <summary>
        /// Set by RequestInfoThreaded for the duration of one request and cleared afterwards;
        /// SendRequestInfoResult does nothing while it is null.
        /// </summary>
        private Action<object> m_requestInfoResultCallback = null;
        private Action<int> m_requestInfoProgressCallback = null;
        /// <summary>
        /// Last whole percentage passed to the progress callback. It is reset per request so a new
        /// transfer reports from the start, and it is compared so each value is reported once.
        /// </summary>
        private int m_percentTransferedReported = 0;
        /// <summary>
        /// Shared by ReadOneFramPack, WriteOneFramPack and ReadTestCanFrequencyUntilYouGetBlue;
        /// each restarts it right before its receive loop to time the wait for one reply.
        /// </summary>
        private Stopwatch m_framRxStopwatch = null;
        private static byte? m_zeroByte = null;

        /// <summary>
        /// The driver chosen by Init, or its logging wrapper. Every send and the supervision thread
        /// use it, and temporary receive interfaces are created from it.
        /// </summary>
        private CanDriverInterface can;
        private bool loadTestRunning;
        private bool supervisionRunning;
        private bool blockserverrunning;
        /// <summary>
        /// Set by OnTimedEvent when an SDO timer fires; RequestData turns it into RESULT_TIMEOUT.
        /// </summary>
        private bool timeout;
        /// <summary>
        /// Segment toggle for segmented SDO upload in RequestData; it starts false for each
        /// request.
        /// </summary>
        private bool toggleBit;
        private bool canInitialized;
        /// <summary>
        /// Running block-transfer checksum, seeded by setCrc and updated one byte at a time by
        /// calculateCrc.
        /// </summary>
        private ushort crc;
        /// <summary>
        /// Length of the file last checked; BlockTransfer is given this value as the transfer size.
        /// </summary>
        private long filesize;
        /// <summary>
        /// Path of the Wi-Fi firmware image, handed to CanWifiUpgraderThread through this field.
        /// </summary>
        private string textBox6_Text;

        /// <summary>
        /// Reaches Init as the baud rate argument through m_baudRate; UpdateApplication_CmdLine
        /// resets m_baudRate to this value before reinitialising CAN.
        /// </summary>
        static int default_baudrate = 1000;
        /// <summary>
        /// RequestInfo is executed in a different thread
        /// </summary>
        /// <param name="command"></param>
        /// <param name="resultCallback"></param>
        /// <param name="progressCallback"></param>
        public void RequestInfo(RequestForInfoCommand command, object commandData, Action<object> resultCallback, Action<int> progressCallback)
        {
            // The task is started right away and not awaited, so the result and progress callbacks
            // run on a thread-pool thread, not on the caller's thread.
            Task task = new Task(() => RequestInfoThreaded(command, commandData, resultCallback, progressCallback));
            task.Start();
        }

        private void RequestInfoThreaded(RequestForInfoCommand command, object commandData, Action<object> resultCallback, Action<int> progressCallback)
        {
            // The callbacks are kept in fields because the FRAM routines report through
            // SendRequestInfoResult and SendRequestInfoProgress. A second request started before
            // this one ends would overwrite them.
            m_requestInfoResultCallback = resultCallback;
            m_requestInfoProgressCallback = progressCallback;
            m_percentTransferedReported = 0;
            // Commands other than the two ICM cases fall through and produce no callback at all.
            switch (command)
            {
                case RequestForInfoCommand.IcmDataRead:
                    ReadIxFramIcmData();
                    break;
                case RequestForInfoCommand.IcmDataWrite:
                    WriteIxFramIcmData(commandData);
                    break;
            }
            // Clearing the callbacks keeps later FRAM calls made outside a request, such as the
            // test routines, from reporting to a caller whose request has finished.
            m_requestInfoResultCallback = null;
            m_requestInfoProgressCallback = null;
        }

        /// <summary>
        /// Fixed FRAM address where the ICM values block begins. The diagnostic ranges tested in
        /// ReadWriteIxFramDiagUnUsedParts end at 1279, one byte before it.
        /// </summary>
        private static uint IcmFramStartAddr
        {
            get
            {
                if (m_icmFramStartAddr == null)
                {
                    m_icmFramStartAddr = 1280;
                }
                return m_icmFramStartAddr.Value;
            }
        }

        private void WriteIxFramIcmData(object commandData)
        {

            // The as cast already yields null for a null or wrongly typed argument. Either case
            // reports the framed error text as the result and writes nothing.
            IxIcmValues ixIcmValues = commandData == null ? null : commandData as IxIcmValues;
            if (ixIcmValues == null)
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════════╗ \r\n ║ ERROR Wrong format IX ICM data ║ \r\n ╚════════════════════════════════╝ \r\n");
                return;
            }

            uint startAddr = IcmFramStartAddr;
            // The bytes are written exactly as TransferValues returns them, starting at
            // IcmFramStartAddr; their count sets how many five-byte packs WriteFramMemory sends.
            byte[] icmDataRead = ixIcmValues.TransferValues;
            // On failure WriteFramMemory has already sent an error text as the result, so only
            // success is reported here, by echoing the same values object.
            bool success = WriteFramMemory(startAddr, icmDataRead);
            if (success)
            {
                SendRequestInfoResult(ixIcmValues);      
            }
        }

        private void ReadIxFramIcmData()
        {
            // A default IxIcmValues is created only to learn how many bytes the ICM block
            // occupies.
            IxIcmValues ixIcmValues = new IxIcmValues();
            uint startAddr = IcmFramStartAddr;
            // ToArray gives a separate buffer of that length for ReadFramMemory to fill. It is
            // assigned back to TransferValues only if every pack arrived.
            byte[] icmDataRead = ixIcmValues.TransferValues.ToArray();
            // A failed read sends its own error text through SendRequestInfoResult, so nothing
            // more is reported here on failure.
            bool success = ReadFramMemory(startAddr, icmDataRead);
            if (success)
            {
                ixIcmValues.TransferValues = icmDataRead;
                SendRequestInfoResult(ixIcmValues);
            }
        }

        /// <summary>
        /// Forwards a percentage to the active request's progress callback on the request worker
        /// thread; it does nothing outside a request.
        /// </summary>
        private void SendRequestInfoProgress(int percentProgress)
        {
            if (m_requestInfoProgressCallback != null)
            {
                m_requestInfoProgressCallback(percentProgress);
            }
        }

        /// <summary>
        /// Forwards a result object or error text to the active request's callback; it does nothing
        /// outside a request.
        /// </summary>
        private void SendRequestInfoResult(object requestInfoResult)
        {
            if (m_requestInfoResultCallback != null)
            {
                m_requestInfoResultCallback(requestInfoResult);
            }
        }
         
        /// <summary>
        /// Reads addresses 0 to 8191, 8192 bytes, into a buffer that is then discarded, so only the
        /// console and any progress output show the outcome.
        /// </summary>
        private void ReadWholeFramMemoryFromIxUsingTestCanProtocol()
        {
            uint startAddr = 0;
            uint size = 8192;
            ReadFramMemoryFromIxUsingTestCanProtocol(startAddr, size);
        }

        /// <summary>
        /// Polls the 0x207 frequency reading through its own temporary interface about every 800 ms
        /// and prints each channel whenever its value changes. The loop ends only on a failed send
        /// or a missing reply.
        /// </summary>
        private void ReadTestCanFrequencyUntilYouGetBlue()
        {
            CanDriverInterface can1 = can;
            CanDriverInterface canDevice = can1.CreateTemporaryInterface();
            // Only 0x207 is added as a receive id, so this temporary interface is set up to
            // deliver just the replies to this request.
            canDevice.AddRxId(0x207);

            float? FreqChannel1 = null;
            float? FreqChannel2 = null;
            StdCanMessage TX_msg = (StdCanMessage)"0x207 | 00 00 00 00 00 00 00 00";
            Stopwatch sw = FramRxStopwatch;
            int count = 0;
            while(true)
            {
                bool txSuccess = canDevice.SendMessage(TX_msg);
                long rxCount = Globals.RxCount;
                byte[] data = null;
                if (txSuccess)
                {
                    uint timeout = 400;
                    data = null;
                    sw.Restart();
                    bool success;
                    // Each GetMessage waits up to 400 ms, and no new read starts once 1400 ms have
                    // passed, so a missing reply takes roughly 1400 to 1800 ms to be noticed.
                    do
                    {
                        StdCanMessage canMsg;
                        success = canDevice.GetMessage(out canMsg, timeout);
                        rxCount = Globals.RxCount;    
                        if (success)
                        {
                            count++;
                            // A frame with another id counts as no reply, and the loop keeps
                            // waiting.
                            if (canMsg.id == 0x207)
                            {
                                int DataLen = canMsg.DataLen;
                                data = canMsg.data;
                            }
                            else
                            {
                                success = false;
                            }
                        }
                        if (success)
                        {
                            break;
                        }
                    }
                    while ((  (sw.ElapsedMilliseconds <= 1400) && !success    ));
                }
                else
                {
                    Console.WriteLine("FAIL TX ReadTestCanFrequencyUntilYouGetBlue()");
                    return;
                }

                if (data != null)
                {
                    uint FreqChannel1_word32 = ToUInt(data, 0);
                    uint FreqChannel2_word32 = ToUInt(data, 4);
                    uint? word32_1 = FreqChannel1_word32;
                    uint? word32_2 = FreqChannel2_word32;
                    // Both channels come from the same reply: bytes 0 to 3 for the first, bytes 4
                    // to 7 for the second.
                    float valueFloat_1 = ToFloat(data, 0);
                    float valueFloat_2 = ToFloat(data, 4);

                    // The null test makes the first reading of each channel always print; after
                    // that only a changed value prints.
                    if (valueFloat_1 != FreqChannel1 || FreqChannel1 == null)
                    {
                        Console.WriteLine("FreqChannel1={0} Hz", valueFloat_1);
                        FreqChannel1 = valueFloat_1;
                    }
                    if (valueFloat_2 != FreqChannel2 || FreqChannel2 == null)
                    {
                        Console.WriteLine("FreqChannel2={0} Hz", valueFloat_2);
                        FreqChannel2 = valueFloat_2;
                    }
                    
                }
                else
                {
                    Console.WriteLine("FAIL RX ReadTestCanFrequencyUntilYouGetBlue()");
                    return;
                }
                // Pause between polls, so each cycle takes at least 800 ms plus the time the reply
                // took.
                System.Threading.Thread.Sleep(800);
                
                
            }
            
        }

        /// <summary>
        /// Reads four bytes as a big-endian unsigned value: bytes 12 34 56 78 at startByteIndex
        /// give 0x12345678. Returns 0 for a null or short array, a negative index, or an index
        /// whose four bytes would run past the end, so a real zero and an error look alike.
        /// </summary>
        private static uint ToUInt(byte[] data, int startByteIndex)
        {
            int total = data == null ? 0 : data.Length;
            if ((total < 4))
            {
                return 0;
            }
            if ((startByteIndex < 0))
            {
                return 0;
            }

            // stop_limit is the index of the fourth byte. With an 8-byte array, start 4 gives 7
            // and passes, while start 5 gives 8 and returns 0.
            int end = total - 1;
            int stop_limit = startByteIndex + 3;
            if ((stop_limit > end))
            {
                return 0;
            }

            UInt32 b0 = data[startByteIndex];
            UInt32 b1 = data[startByteIndex + 1];
            UInt32 b2 = data[startByteIndex + 2];
            UInt32 b3 = data[startByteIndex + 3];

            // Holding the bytes as UInt32 keeps the shifts and the OR in unsigned arithmetic, so a
            // top byte of 0x80 or more does not turn the result negative on the way.
            uint value = (uint)(b0 << 24 | b1 << 16 | b2 << 8 | b3);

            return value;
        }

        /// <summary>
        /// Follows the same bounds rules as ToUInt, returning 0 in each case. The float is obtained
        /// through FrequencyFloat from the four bytes in array order, the same way
        /// GetFrequencyValueFrequency decodes reply frames.
        /// </summary>
        private static float ToFloat(byte[] data, int startByteIndex)
        {
            int total = data == null ? 0 : data.Length;
            if ((total < 4))
            {
                return 0;
            }
            if ((startByteIndex < 0))
            {
                return 0;
            }

            int end = total - 1;
            int stop_limit = startByteIndex + 3;
            if ((stop_limit > end))
            {
                return 0;
            }

            byte b0 = data[startByteIndex];
            byte b1 = data[startByteIndex+1];
            byte b2 = data[startByteIndex+2];
            byte b3 = data[startByteIndex+3];

            FrequencyFloat FreqConverter = new FrequencyFloat
            {
                f = 11, Byte1 = b0, Byte2 = b1, Byte3 = b2, Byte4 = b3
            };

            float value = FreqConverter.f;

            return value;
        }
        
        /// <summary>
        /// Tests the last 12 FRAM bytes. With endAddr 8191 and size 12, startAddr = 8191 - 11 =
        /// 8180, so addresses 8180 to 8191 are read, overwritten with a pattern and read back.
        /// </summary>
        private void ReadWriteFramTheEndUsingTestCanProtocol()
        {
            uint endAddr = 8191;
            uint size = 12;
            uint startAddr = endAddr - (size - 1);
            ReadWriteFramTheEndUsingTestCanProtocol(startAddr, size);
        }

        /// <summary>
        /// Both properties return the shared template fields. The pack routines set the template's
        /// data bytes before every send, so each send carries the values set for it.
        /// </summary>
        private StdCanMessage FramTxReadMessage { get { return m_framTxReadMessage; } }
        private StdCanMessage FramTxWriteMessage { get { return m_framTxWriteMessage; } }

        /// <summary>
        /// Created and started on first use; each FRAM pack call and the frequency poll restart it
        /// before waiting.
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
        /// Reads up to seven FRAM bytes at startAddr with one request and one reply; dst receives
        /// reply bytes 1 to 7. It returns false on a send failure, on no 0x219 reply within the
        /// wait, on a reply that is not eight bytes, or on a status byte other than 1. readCount is
        /// cleared only in the status case.
        /// </summary>
        private bool ReadOneFramPack(CanDriverInterface canDevice, uint startAddr, ref byte[] dst, ref uint readCount)
        {
            if (dst == null)
            {
                // A null buffer is replaced so the copy below always has seven slots.
                dst = new byte[7];
            }
            
            StdCanMessage canMsgTX = FramTxReadMessage;
            byte[] canDataBytes = canMsgTX.data;
            // The address goes big-endian into the first two bytes: 1280 (0x0500) becomes
            // data[0]=0x05, data[1]=0x00. Only 16 bits are sent, so addresses above 65535 wrap.
            canDataBytes[1] = (byte)(0xFF & startAddr);
            canDataBytes[0] = (byte)(0xFF & (startAddr >> 8));

            int rxMessagesReadCount = 0;
            bool txSuccess = canDevice.SendMessage(canMsgTX);
            long rxCount = Globals.RxCount;

            byte[] data = null;
            int DataLen = 0;
            if (txSuccess)
            {
                uint timeout = 400;
                StdCanMessage canMsgRX;
                bool messageRxSuccees;


                Stopwatch sw = FramRxStopwatch;
                sw.Restart();
                // The condition reduces to this: keep waiting while no 0x219 reply has arrived and
                // at most 1400 ms have passed. The extra OR never changes the result, because the
                // left side already requires no success.
                do
                {
                    messageRxSuccees = canDevice.GetMessage(out canMsgRX, timeout);
                    rxCount = Globals.RxCount;    
                    if (messageRxSuccees)
                    {
                        rxMessagesReadCount++;
                        // Frames with any other id are discarded, so a stray frame does not end
                        // the wait.
                        if (canMsgRX.id != 0x219)
                        {
                            messageRxSuccees = false;
                        }
                    }
                } while ( (!messageRxSuccees) && ( ( sw.ElapsedMilliseconds <= 1400 ) || messageRxSuccees )  );

                if (!messageRxSuccees)
                {
                    return false;
                }

                data = canMsgRX.data;
                DataLen = canMsgRX.DataLen;

                // A reply must carry all eight bytes: a status byte plus seven data bytes.
                if (DataLen != 8)
                {
                    messageRxSuccees = false;
                    data = null;
                }
            }

            if (data == null)
            {
                return false;
            }
            
            int receivedValue0 = data[0];

            // A status byte of 1 marks a correct reply. The seven data bytes are copied even when
            // it is not 1, so after a false return dst may hold the refused reply's bytes.
            bool correctResult = (receivedValue0 == 1);

            dst[0] = data[1];
            dst[1] = data[2];
            dst[2] = data[3];
            dst[3] = data[4];
            dst[4] = data[5];
            dst[5] = data[6];
            dst[6] = data[7];
            if (!correctResult)
            {
                Console.WriteLine("ReadOneFramPack() NOT CORRECT TestCan() Reply");
                readCount = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Filler for the unused data bytes of a write request, fixed at 0 on first use.
        /// </summary>
        private static byte ZeroByte
        {
            get 
            {
                if (m_zeroByte == null)
                {
                    m_zeroByte = 0;
                }
                return m_zeroByte.Value;
            }
        }

        /// <summary>
        /// Writes up to five bytes at startAddr in one request and waits for the 0x21A acknowledge;
        /// a writeCount above 5 is cut to 5. It returns false on a send failure, no acknowledge, a
        /// short reply, or a status byte other than 1.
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
            
            StdCanMessage canMsgTX = FramTxWriteMessage;
            byte[] canDataBytes = canMsgTX.data;
            canDataBytes[1] = (byte)(0xFF & startAddr);
            // Request layout: bytes 0 and 1 hold the address big-endian, byte 2 the count, and
            // bytes 3 to 7 the data. With writeCount 2, bytes 3 and 4 carry src[0] and src[1] and
            // bytes 5 to 7 are zero.
            canDataBytes[0] = (byte)(0xFF & (startAddr >> 8));
            canDataBytes[2] = (byte)writeCount;
            canDataBytes[3] = ( writeCount > 0) ? src[0] : ZeroByte;
            canDataBytes[4] = ( writeCount > 1) ? src[1] : ZeroByte;
            canDataBytes[5] = ( writeCount > 2) ? src[2] : ZeroByte;
            canDataBytes[6] = ( writeCount > 3) ? src[3] : ZeroByte;
            canDataBytes[7] = ( writeCount > 4) ? src[4] : ZeroByte;

            int rxMessagesReadCount = 0;
            bool txSuccess = canDevice.SendMessage(canMsgTX);
            long rxCount = Globals.RxCount;
            byte[] data = null;
            int DataLen = 0;
            if (txSuccess)
            {
                uint timeout = 400;
                StdCanMessage canMsgRX;
                bool messageRxSuccees;


                Stopwatch sw = FramRxStopwatch;
                sw.Restart();
                // Same wait rule as ReadOneFramPack: up to 400 ms per GetMessage, no new read
                // after 1400 ms, and other ids ignored.
                do
                {
                    messageRxSuccees = canDevice.GetMessage(out canMsgRX, timeout);
                     
                    rxCount = Globals.RxCount;    
    
                    if (messageRxSuccees)
                    {
                        rxMessagesReadCount++;
                        if (canMsgRX.id != 0x21a)
                        {
                            messageRxSuccees = false;
                        }
                    }
                } while ((!messageRxSuccees) && ((sw.ElapsedMilliseconds <= 1400) || messageRxSuccees));

                if (!messageRxSuccees)
                {
                    return false;
                }

                data = canMsgRX.data;
                DataLen = canMsgRX.DataLen;

                if (DataLen != 8)
                {
                    messageRxSuccees = false;
                    data = null;
                }
            }

            if (data == null)
            {
                return false;
            }

            int receivedValue0 = data[0];

            // A status byte of 1 is the device's acceptance. Anything else clears writeCount and
            // fails the whole transfer in WriteFramMemory.
            bool correctResult = (receivedValue0 == 1);

            if (!correctResult)
            {
                Console.WriteLine("ReadOneFramPack() NOT CORRECT TestCan() Reply");
                writeCount = 0;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads size bytes from startAddr into a local buffer. The data is not returned, so only
        /// the console line and any request callbacks show the outcome.
        /// </summary>
        private void ReadFramMemoryFromIxUsingTestCanProtocol(uint startAddr, uint size)
        {
            byte[] receiveBuffer = new byte[size];
            ReadFramMemory(startAddr, receiveBuffer);
        }
        

        /// <summary>
        /// Write test for two 60-byte FRAM areas, 1092 to 1151 and 1220 to 1279. It reads both,
        /// writes a 60-digit pattern to each, reads them back, and prints a failure line if any
        /// compared string differs from the pattern. A failed read or write ends the test without
        /// output.
        /// </summary>
        private void ReadWriteIxFramDiagUnUsedParts()
        {
            // Sixty characters, matching the 60-byte size of each inclusive range read below.
            string allSame60 = "123456789012345678901234567890123456789012345678901234567890";
            
            string strRead_OverConfiguration13_1092 = ReadFramMemoryString(1092, 1151);
            string strRead_StoredDiagnostic_1220 = ReadFramMemoryString(1220, 1279);

            bool fineRead_OverConfiguration13_1092 = strRead_OverConfiguration13_1092 != null;
            bool fineRead_StoredDiagnostic_1220  = strRead_StoredDiagnostic_1220 != null;
   
            if (!fineRead_OverConfiguration13_1092 || !fineRead_StoredDiagnostic_1220)
            {
                return;
            }
            
            bool fineWrite_OverConfiguration13_1092 = WriteFramMemoryString(1092, allSame60);
            bool fineWrite_StoredDiagnostic_1220 = WriteFramMemoryString(1220, allSame60);

            if (!fineWrite_OverConfiguration13_1092 || !fineWrite_StoredDiagnostic_1220)
            {
                return;
            }
            
            
            string strCheck_OverConfiguration13_1092 = ReadFramMemoryString(1092, 1151);
            string strCheck_StoredDiagnostic_1220 = ReadFramMemoryString(1220, 1279);

            bool fineCheck_OverConfiguration13_1092 = strCheck_OverConfiguration13_1092 != null;
            bool fineCheck_StoredDiagnostic_1220 = strCheck_StoredDiagnostic_1220 != null;
   
            if (!fineCheck_OverConfiguration13_1092 || !fineCheck_StoredDiagnostic_1220)
            {
                return;
            }
  
            int errorCount = 0;
            // The two reads taken before the write are compared too, so the failure line also
            // appears whenever either area held something other than the pattern before the test.
            List<string> strCompareValues = new List<string>() 
            { 
                strRead_OverConfiguration13_1092, 
                strRead_StoredDiagnostic_1220,
                strCheck_OverConfiguration13_1092,
                strCheck_StoredDiagnostic_1220
            };

            foreach (string cmpVal in strCompareValues)
            {
                if (allSame60 != cmpVal)
                {
                    errorCount++;
                }
            }

            if (errorCount > 0)
            {
                Console.WriteLine("TestFailed ReadWriteIxFramDiagUnUsedParts()");
            }
        }

        /// <summary>
        /// Reads startAddr to startAddr + size - 1, writes a countdown digit pattern over it, and
        /// reads it back; size 0 returns at once. Nothing is reported, and each step returns early
        /// when it fails.
        /// </summary>
        private void ReadWriteFramTheEndUsingTestCanProtocol(uint startAddr, uint size)
        {
            if (size == 0)
            {
 
                return;
            }
            // Inclusive end: startAddr 8180 with size 12 gives 8191.
            uint endAddr = startAddr + (size - 1);

            string dataStrOrig = ReadFramMemoryString(startAddr, endAddr);

            bool success;

            bool areSame;

            if (dataStrOrig != null)
            {
                areSame = dataStrOrig != null ? (dataStrOrig.Length == size) : false;
            }
            else
            {
                return;
            }

            uint i;
            char[] charBuffer = new char[size];
            // Each character is '0' + (size - i) % 9. For size 12 the counts run from 12 down to 1
            // and give "321087654321"; a count of 9 yields '0'.
            for (i = 0; i < size; i++)
            {
                uint val = (size - 1 - i);
                uint val1 = val + 1;
                charBuffer[i] = (char)('0' + (val1 % 9));
            }
            string dataStrTest = new String(charBuffer);
            // WriteFramMemoryString converts the text with IxIcmValues.ToBytes and sends it in
            // five-byte packs to consecutive addresses.
            success = WriteFramMemoryString(startAddr, dataStrTest);
            if (!success)
            {
                return;
            }
            string dataStrCheck = ReadFramMemoryString(startAddr, endAddr);
            bool areSame1;

            if (dataStrCheck != null)
            {
                areSame1 = dataStrCheck != null ? (dataStrCheck.Length == size) : false;
            }
            else
            {
                return;
            }

            return;
        }

        /// <summary>
        /// Reads the inclusive range and turns the bytes into text with IxIcmValues.ToStr from
        /// offset 0. Null means the range was reversed or a pack failed.
        /// </summary>
        private string ReadFramMemoryString(uint startAddr, uint endAddr)
        {
            byte[] frameBuffer = ReadFramMemory(startAddr, endAddr);
            if (frameBuffer == null)
            {
                return null;
            }
            string result = IxIcmValues.ToStr(frameBuffer, 0);
            return result;
        }

        /// <summary>
        /// Returns false for a null or empty string, for a conversion that yields no bytes, or when
        /// any pack write fails. The bytes go to consecutive addresses starting at startAddr.
        /// </summary>
        private bool WriteFramMemoryString(uint startAddr, string str)
        {


            int totalOrig = str == null ? 0 : str.Length;
            if (totalOrig == 0)
            {
                return false;
            }
            byte[] src = IxIcmValues.ToBytes(str, 0);

            int totalSrc = src == null ? 0 : src.Length;
            if (totalSrc == 0)
            {
                return false;
            }
            uint endAddr = (uint)totalSrc;

            bool success = WriteFramMemory(startAddr, src);
            if (!success)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The range is inclusive: 1092 to 1151 gives size 60. A startAddr above endAddr returns
        /// null, and equal values read one byte.
        /// </summary>
        private byte[] ReadFramMemory(uint startAddr, uint endAddr)
        {
            uint size = 0;
            if (startAddr > endAddr)
            {
                return null;
            }
            size = 1 + (endAddr - startAddr);
            byte[] dstArea = new byte[size];
            bool success = ReadFramMemory(startAddr, dstArea);
            if (!success)
            {
                return null;
            }
            return dstArea;
        }

        /// <summary>
        /// Fills dstArea from FRAM starting at startAddr, seven bytes per request, over a temporary
        /// interface that receives only 0x219. It stops at the first failed pack. On failure it
        /// also sends an error text as the request result, choosing the text by whether any pack
        /// arrived.
        /// </summary>
        private bool ReadFramMemory(uint startAddr, byte[] dstArea)
        {
            uint size = dstArea == null ? 0 : (uint)dstArea.Length;

            CanDriverInterface can1 = can;
            CanDriverInterface canDevice = can1.CreateTemporaryInterface();
            canDevice.AddRxId(0x219);

            // The pack count is size / 7 rounded up. Size 20 gives 2 full packs plus 6 left over,
            // so 3 packs, and the last one copies 6 bytes.
            uint expectedFramPacksReadMess = size / 7;
            uint restFramBytesToRead = size % 7;
            if (restFramBytesToRead != 0)
            {
                expectedFramPacksReadMess++;
            }

            uint currReadStartAddr = 0;

            byte[] currFramPackBuffer = new byte[7];

            uint bufferIndex;

            uint successfullyReadPacks = 0;
            uint currWriteCount;
            uint FramWriteFails = 0;
            uint failedWTIteration = 0;
            // For a null or empty dstArea the pack count is 0, the loop does not run, and 0 == 0
            // counts as success. lastFramPackIndex then wraps to the largest uint but is never
            // compared.
            uint lastFramPackIndex = expectedFramPacksReadMess - 1;
            // Each pack adds 100 / pack count percent. With 3 packs the running total of 33.3,
            // 66.7 and 100 rounds to 33, 67 and 100, and a value is reported only when it differs
            // from the last one reported.
            double progressNormalized = 100.0 / expectedFramPacksReadMess;
            double progressDone = 0;
            for (uint f = 0; f < expectedFramPacksReadMess; f++)
            {
                uint currRxStartAddr = startAddr + currReadStartAddr;
                bool isLast = lastFramPackIndex == f;
                if (isLast)
                {
                    if (restFramBytesToRead != 0)
                    {
                        // Despite its name, currWriteCount here is the number of bytes to copy out
                        // of the pack. The request itself always asks for a full pack at the
                        // current address.
                        currWriteCount = restFramBytesToRead;
                    }
                    else
                    {
                        currWriteCount = 7;
                    }
                }
                else
                {
                    currWriteCount = 7;
                }
                bool success = ReadOneFramPack(canDevice, currRxStartAddr, ref currFramPackBuffer, ref currWriteCount);

                if (!success)
                {
                    // Stopping at the first failure means no later addresses are requested; the
                    // buffer keeps what earlier packs filled.
                    FramWriteFails++;
                    break;
                }
                progressDone += progressNormalized;
                int valueProgress = (int)(progressDone + 0.5);
                if (m_percentTransferedReported != valueProgress)
                {
                    m_percentTransferedReported = valueProgress;
                    SendRequestInfoProgress(m_percentTransferedReported);
                }
                successfullyReadPacks++;

                for (bufferIndex = 0; bufferIndex < currWriteCount; bufferIndex++)
                {
                    uint accumulatedArrayIndex = currReadStartAddr + bufferIndex;
                    // Pack offsets are multiples of 7 and the last pack copies only the remainder,
                    // so this bound is a guard. The else branch prints a warning instead of
                    // writing past the buffer.
                    if (accumulatedArrayIndex < size)
                    {
                        dstArea[accumulatedArrayIndex] = currFramPackBuffer[bufferIndex];
                    }
                    else
                    {
                        failedWTIteration++;
                        string error = "NOT EXPECTED ReadOneFramPack()";
                        Console.WriteLine(error);
                    }
                }

                currReadStartAddr += 7;
            }
            bool success1 = successfullyReadPacks == expectedFramPacksReadMess;
            // The temporary interface is released before any result text is sent, on success and
            // on failure alike.
            can1.DisconnectTemporaryInterface(canDevice);
            if (success1)
            {
                Console.WriteLine("FRAM READ OK!");
                return true;
            }

            // Zero packs read selects the "no information" text; a partial read selects the
            // transfer-failed text.
            if (successfullyReadPacks == 0)
            {
                SendRequestInfoResult("\r\n ╔═══════════════════════════════╗ \r\n ║ ERROR No information received ║ \r\n ╚═══════════════════════════════╝ \r\n");
            }
            else
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════════╗ \r\n ║ ERROR ICM-value transfer from  ║ \r\n ║ IX-unit failed.                ║ \r\n ╚════════════════════════════════╝ \r\n");
            }


            Console.WriteLine("FRAM READ  NOT OK!");
            return false;
        }

        /// <summary>
        /// Counterpart of ReadFramMemory for writing: five bytes per request over a temporary
        /// interface that receives only 0x21A. It stops at the first refused pack and uses the same
        /// progress rounding and the same choice between two error texts.
        /// </summary>
        private bool WriteFramMemory(uint startAddr, byte[] srcArea)
        {
            uint size = srcArea == null ? 0 : (uint)srcArea.Length;

            CanDriverInterface can1 = can;
            CanDriverInterface canDevice = can1.CreateTemporaryInterface();
            canDevice.AddRxId(0x21a);

            // Size 12 gives 2 full packs and 2 left over, so 3 packs at offsets 0, 5 and 10
            // carrying 5, 5 and 2 bytes.
            uint expectedFramPacksWriteMess = size / 5;
            uint restFramBytesToWrite = size % 5;
            if (restFramBytesToWrite != 0)
            {
                expectedFramPacksWriteMess++;
            }
            uint currFramWriteStartAddr = 0;

            byte[] currFramPackBuffer = new byte[5];

            uint bufferIndex;

            uint successfullyWritedPacks = 0;

            uint FramWriteFails = 0;
            uint currWriteCount;
            uint failedWTIteration = 0;
            uint lastFramPackIndex = expectedFramPacksWriteMess - 1;
            double progressNormalized = 100.0 / expectedFramPacksWriteMess;
            double progressDone = 0;
            for (uint f = 0; f < expectedFramPacksWriteMess; f++)
            {
                uint currTxStartAddr = startAddr + currFramWriteStartAddr;
                bool isLast = lastFramPackIndex == f;
                if (isLast)
                {
                    if (restFramBytesToWrite != 0)
                    {
                        currWriteCount = restFramBytesToWrite;
                    }
                    else
                    {
                        currWriteCount = 5;
                    }
                }
                else
                {
                    currWriteCount = 5;
                }

                // The pack buffer is reused, so when the last pack carries fewer than five bytes
                // its tail still holds earlier data. WriteOneFramPack sends zeros for positions at
                // or beyond writeCount in their place.
                for (bufferIndex = 0; bufferIndex < currWriteCount; bufferIndex++)
                {
                    uint accumulatedArrayIndex = currFramWriteStartAddr + bufferIndex;
                    if (accumulatedArrayIndex < size)
                    {
                        currFramPackBuffer[bufferIndex] = srcArea[accumulatedArrayIndex];
                    }
                    else
                    {
                        failedWTIteration++;
                        string error = "NOT EXPECTED WriteOneFramPack()";
                        Console.WriteLine(error);
                    }
                }

                // currWriteCount is passed by ref. WriteOneFramPack may cap it at 5, or set it to
                // 0 on a refused reply, which ends the loop through the failure branch.
                bool success = WriteOneFramPack(canDevice, currTxStartAddr, ref currFramPackBuffer, ref currWriteCount);

                if (!success)
                {
                    FramWriteFails++;
                    break;
                }
                progressDone += progressNormalized;
                int valueProgress = (int)(progressDone + 0.5);
                if (m_percentTransferedReported != valueProgress)
                {
                    m_percentTransferedReported = valueProgress;
                    SendRequestInfoProgress(m_percentTransferedReported);
                }
                successfullyWritedPacks++;

                currFramWriteStartAddr += 5;
            }
            bool success1 = successfullyWritedPacks == expectedFramPacksWriteMess;
            can1.DisconnectTemporaryInterface(canDevice);

            if (success1)
            {
                Console.WriteLine("FRAM WRITE OK!");
                return true;
            }

            if (successfullyWritedPacks == 0)
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════╗ \r\n ║ ERROR No information sent  ║ \r\n ╚════════════════════════════╝ \r\n");
            }
            else
            {
                SendRequestInfoResult("\r\n ╔════════════════════════════════╗ \r\n ║ ERROR ICM-value transfer to    ║ \r\n ║ IX-unit failed.                ║ \r\n ╚════════════════════════════════╝ \r\n");
            }

            Console.WriteLine("FRAM WRITE  NOT OK!");

            return false;
        }

        /// <summary>
        /// Returns this instance; calls made through it act on the same object.
        /// </summary>
        CanOpenHandler canOpenHandler { get { return this; } }

        /// <summary>
        /// Runs the operation chosen on the command line, if any. CAN is reinitialised first, then
        /// the operation runs, and most branches end by calling Environment_Exit. Returns false
        /// without touching CAN when no operation was given.
        /// </summary>
        public bool ExecuteCommandLineCommands()
        {
            if (CommandLineOperations.AnyCommandLineOperation == false)
            {
                return false;
            }
            ReInitCAN();
            PerformTestCanCommandLineOperations();
            return true;
        }

        /// <summary>
        /// Empty progress handler, attached so that BlockTransfer has a non-null m_updateProgress
        /// to call.
        /// </summary>
        public void UpdateProgressImp(uint progress)
        {
        }

        /// <summary>
        /// Polled every 40 ms by PerformTestCanCommandLineOperations; nothing resets it to false.
        /// </summary>
        private bool m_commandLineOpeartionReady = false;
        private void PerformTestCanCommandLineOperations()
        {
            // BlockTransfer invokes m_updateProgress directly, which throws on a null delegate, so
            // a handler must be attached before an application or bootloader upload. Each call
            // adds one more subscription.
            canOpenHandler.m_updateProgress += new CanOpenHandler.UpdateProgress(UpdateProgressImp);
            string exceptionText = null;
            try
            {
                // Exceptions raised while parsing arguments, such as Convert.ToInt32 on a
                // non-numeric baud argument, land in the catch below.
                PerformTestCanCommandLineOperations_Base();

            }
            catch(Exception ex)
            {
                exceptionText = ex.ToString();
                Console.WriteLine("PerformTestCanCommandLineOperations() Exception:\r\n{0}", exceptionText);
                m_commandLineOpeartionReady = true;
            }
            // The GetMac branch and an exception set the ready flag. Every other path is expected
            // to exit the process before reaching here.
            while (!m_commandLineOpeartionReady)
            {
                System.Threading.Thread.Sleep(40);
            }
        }

        /// <summary>
        /// Forwards to CommandLineOperations.GetArg with the given argument array.
        /// </summary>
        private static string GetArg(int index, string[] arguments = null)
        {
            return CommandLineOperations.GetArg(index, arguments);
        }

        /// <summary>
        /// Picks the operation from CommandLineOperations and maps its outcome to an exit code. The
        /// codes are 0 for success, 1 for a failed operation, 2 for a file argument that is missing
        /// or of the wrong kind, and 3 for an exception while preparing the GetMac request.
        /// </summary>
        private void PerformTestCanCommandLineOperations_Base()
        {
            CommandLineOperation commandLineOperationCurrent = CommandLineOperations.CurrentCommandLineOperation;

            switch (commandLineOperationCurrent)
            {
                case CommandLineOperation.Undefined:
                case CommandLineOperation.None:
                    return;
            }

            // GetCommandLineArgs puts the executable path at index 0, so index 3 is the third
            // argument after it.
            string[] args = System.Environment.GetCommandLineArgs();
            
            string path1 = GetArg(3, args);
            
            // The extension comparison is case-sensitive, so a file ending in .BIN is rejected
            // with exit code 2.
            bool path1Okay = System.IO.File.Exists(path1) && System.IO.Path.GetExtension(path1).Equals(".bin");
            
            switch (commandLineOperationCurrent)
            {
                case CommandLineOperation.ProgramApplication:
                    if (path1Okay)
                    {
                        // Slot 1 becomes the SDO sub-index of the program transfer; the bootloader
                        // branch below uses slot 2.
                        bool success = UpdateApplication_CmdLine(path1, 1);
                        if (success)
                        {
                            Environment_Exit(0);
                        }
                        else
                        {
                            Environment_Exit(1);
                        }
                    }
                    else
                    {
                        Environment_Exit(2);
                    }
                    break;

                case CommandLineOperation.ProgramBootloader:
                    if (path1Okay)
                    {
                        bool success = UpdateApplication_CmdLine(path1, 2);
                        if (success)
                        {
                            Environment_Exit(0);
                        }
                        else
                        {
                            Environment_Exit(1);
                        }
                    }
                    else
                    {
                        Environment_Exit(2);
                    }
                    break;
                
                case CommandLineOperation.ProgramWififirmware:
                    // Without a fifth argument the Wi-Fi baud parameter is 6. A given value is
                    // capped at 6 but has no lower bound.
                    int baudrateDefault = 6;
                    if (args.Length == 5)
                    {
                        int current = Convert.ToInt32(args[4]);
                        baudrateDefault = current > 6 ? 6 : current;
                    }
                    
                    if (path1Okay)
                    {
                        if (UpgradeWifiFirmware_CmdLine(path1, baudrateDefault))
                        {
                            Environment_Exit(0);
                        }
                        else
                        {
                            Environment_Exit(1);
                        }
                    }
                    else
                    {
                        Environment_Exit(2);
                    }
                    break;
                
                case CommandLineOperation.ProgramWifiluascripts:

                    // path2 to path4 are arguments 3, 4 and 5; all three must exist and end in
                    // .lua.
                    string path2 = GetArg(3, args);
                    string path3 = GetArg(4, args);
                    string path4 = GetArg(5, args);
                    if (System.IO.File.Exists(path2) && System.IO.Path.GetExtension(path2).Equals(".lua")
                        && System.IO.File.Exists(path3) && System.IO.Path.GetExtension(path3).Equals(".lua")
                        && System.IO.File.Exists(path4) && System.IO.Path.GetExtension(path4).Equals(".lua"))
                    {
                        // The baud parameter defaults to 5 here and, as in the firmware branch, is
                        // capped at 6 when argument 6 is given.
                        int blpar = 5;
                        if (args.Length >= 7)
                        {
                            int current = Convert.ToInt32(args[6]);
                            blpar = current > 6 ? 6 : current;
                        }
                        if (UpgradeWifiLuaApplication_CmdLine(path2, path3, path4, blpar))
                        {
                            Environment_Exit(0);
                        }
                        else
                        {
                            Environment_Exit(1);
                        }
                    }
                    else
                    {
                        Environment_Exit(2);
                    }
                    break;
                
                case CommandLineOperation.GetMac:
                    try
                    {
                        
                        // Same preparation as the Wi-Fi uploads: a 0x555 frame, CAN
                        // reinitialisation, a boot frame with sub-index 5, then normal module
                        // mode. Any exception in these steps exits with code 3.
                        canOpenHandler.SendRawMessage(0x555);
                        Thread.Sleep(100);
                        ReInitCAN();
                        Thread.Sleep(100);
                        canOpenHandler.SendMessageBoot(4354, 5);
                        SetWifiModuleMode("normal");
                    }
                    catch (Exception ex)
                    {
                        string exceptionText = ex.ToString();
                        Environment_Exit(3);
                    }

                    // A handler made by an earlier Lua upload is reused; otherwise one is created
                    // without script files.
                    if (CanWifiLuaHandler == null)
                    {
                        CanWifiLuaHandler = new WifiLuaHandler(canOpenHandler);
                    }

                    string macUpperCasesWithColonSeparators = CanWifiLuaHandler.GetMAC();

                    Console.WriteLine(macUpperCasesWithColonSeparators);

                    // CodeBase is a file URI, so the folder is rebuilt as a Uri and LocalPath
                    // turns it back into an ordinary path before the file is written.
                    string appFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

                    string macStorageFilePath = appFolder + "\\IX_MAC.txt";

                    Uri macStorageUri = new Uri(macStorageFilePath);

                    string macStorageFilePathTranslated = macStorageUri.LocalPath;

                    System.IO.File.WriteAllText(macStorageFilePathTranslated, macUpperCasesWithColonSeparators);

                    // The MAC text is written to the file before this check, so even a result
                    // containing FAILED is stored.
                    if (macUpperCasesWithColonSeparators.Contains("FAILED"))
                    {
                        Environment_Exit(1);
                    }
                    else if (String.IsNullOrEmpty(macUpperCasesWithColonSeparators))
                    {
                        Environment_Exit(2);
                    }
                    else
                    {
                        Environment_Exit(0);
                    }
                    // Reached only if Environment_Exit returns; setting the flag releases the wait
                    // loop in PerformTestCanCommandLineOperations.
                    m_commandLineOpeartionReady = true;
                    break;
            }
        }

        /// <summary>
        /// Every exit goes through CommandLineOperations.Exit with the code chosen by the caller.
        /// </summary>
        private static void Environment_Exit(int exitCode)
        {
            CommandLineOperations.Exit(exitCode);
        }

        private static CanDriverSelected CanDriverSelected { get { return EnvironmentSettings.CanDriverSelected; } }

        /// <summary>
        /// Maps the configured driver to the string that ReInitCAN_Base tests; anything else falls
        /// back to "VCI3".
        /// </summary>
        private static string CanComboStr
        {
            get
            {
                switch (CanDriverSelected)
                {
                    case CanDriverSelected.IxxatVci3:
                        return "VCI3";
                    case CanDriverSelected.IxxatVci4:
                        return "VCI4";
                    case CanDriverSelected.SimCan:
                        return "SimCan";
                }
                return "VCI3";
            }
        }

        /// <summary>
        /// Sets the driver string from the environment setting, then closes and reopens CAN.
        /// Exceptions are printed and swallowed, so callers continue either way.
        /// </summary>
        public void ReInitCAN()
        {
            comboBox1_Text = CanComboStr;
            try
            {
                ReInitCAN_Base();
            }
            catch( Exception ex )
            {
                string exceptionText = ex.ToString();
                string exceptionText2 = string.Format("ReInitCAN() Exception => {0}", exceptionText);
                Console.WriteLine(exceptionText2);
            }
        }

        private void ReInitCAN_Base()
        {
            try
            {
                bool success = true;
                // Close runs first, so the old supervision thread and driver are shut down before
                // a new one is opened.
                canOpenHandler.Close();
                if (comboBox1_Text == "VCI3")
                {
                    success = canOpenHandler.Init(new VCIDriver(), m_baudRate, m_net);
                }
                else if (comboBox1_Text == "VCI4")
                {
                    success = canOpenHandler.Init(new VCI4Driver(), m_baudRate, m_net);
                }
                else if (comboBox1_Text == "SimCan")
                {
                    success = canOpenHandler.Init(new SimCanDriver(), m_baudRate, m_net);
                }

                if (!success)
                {
                    SetLabelText1("CAN init failed");
                }
                else
                {
                    SetLabelText1("CAN init OK");
                }
            }
            catch (Exception ex)
            {
                string exceptionText = ex.ToString();
                Console.WriteLine("ReInitCAN_Base() exception=>\r\n{0}", exceptionText);
                SetLabelText1("CAN init Failed");
            }
        }

        /// <summary>
        /// Opens the driver with the given baud rate and net. On success it marks CAN as ready,
        /// clears waitForID and starts the supervision thread, which creates m_receiveQueue. On
        /// failure no thread starts and canInitialized keeps its previous value.
        /// </summary>
        public  bool Init(CanDriverInterface driver, int baudRate, uint net)
        {
            if (UseCanLogInterface)
            {
                MessageConsoleLog.CanInterface = driver;
                can = MessageConsoleLog.CanLogInterface; 
            }
            else
            {
                can = driver;
            }


            bool success = can.Init(baudRate, net);
            if ( success )
            {
                canInitialized = true;
                // Starting with the invalid id keeps the new supervision thread from queueing
                // anything until a request sets its own id.
                waitForID = INVALID_ID;
                supervisionRunning = true;
                supervisionThread = new Thread(new ThreadStart(this.Supervision));
                supervisionThread.Start();
            }
            return success;
        }

        public bool IsInitialized()
        {
               return canInitialized;
        }

        /// <summary>
        /// Stops each running worker thread by clearing its flag and joining it, then closes the
        /// driver, so no thread is still reading when the driver closes. Joining the supervision
        /// thread can take up to its 1000 ms receive timeout.
        /// </summary>
        public void Close()
        {
            if( supervisionRunning )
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

            if (canInitialized)
            {
                can.Close();
                canInitialized = false;
            }
        }

 



        /// <summary>
        /// Sends a two-byte frame on id 0, the CANopen NMT id: byte 0 holds the command and byte 1
        /// the node. Does nothing before Init.
        /// </summary>
        public void SendNMTMessage(uint type, uint id)
        {
            if (!canInitialized)
            {
                return;
            }

            StdCanMessage canMessage = new StdCanMessage();
            canMessage.id = 0x0;
            canMessage.data[0] = (byte)type;
            canMessage.data[1] = (byte)id;
            canMessage.length = 2;     
            can.SendMessage(canMessage);
        }

        /// <summary>
        /// Sends an eight-byte frame with the given id and data[0] set to 0. The command-line flows
        /// send it with 0x555 just before reinitialising CAN.
        /// </summary>
        public void SendRawMessage(short id)
        {
            if (!canInitialized)
            {
                return;
            }

            StdCanMessage canMessage = new StdCanMessage();
            canMessage.id = id;
            canMessage.data[0] = 0;
            canMessage.length = 0x08;
            can.SendMessage(canMessage);
        }

        public void SendIXMessage(StdCanMessage msg)
        {
            if (!canInitialized)
            {
                return;
            }

            can.SendMessage(msg);
        }

        /// <summary>
        /// Sends an eight-byte frame on id 0x100: byte 0 is 0xA0, bytes 1 and 2 carry the index low
        /// byte first, and byte 3 the sub-index. For 4354 (0x1102) that gives data[1]=0x02 and
        /// data[2]=0x11.
        /// </summary>
        public void SendMessageBoot(ushort index, ushort subIndex)
        {
            if (!canInitialized)
            {
                return;
            }

            StdCanMessage canMessage = new StdCanMessage();
            canMessage.id = 0x100;
            canMessage.length = 0x08;
            canMessage.data[0] = 0xA0;
            canMessage.data[1] = (byte)(index % 256);
            canMessage.data[2] = (byte)(index / 256);
            canMessage.data[3] = (byte)(subIndex);
            can.SendMessage(canMessage);
        }        

        /// <summary>
        /// Delegate types for the block transfer data source and start hook, and for the events the
        /// supervision and load-test threads raise.
        /// </summary>
        public delegate byte GetMoreData();
        public delegate bool StartBlockTransfer();
        public delegate void LoadTestFinished();
        public delegate void UpdateNMTState(int id, int state);
        public delegate void Emcy(int id, long code, long register, long userdefined);
        public delegate void UpdateProgress(uint progress);
        public UpdateNMTState NmtStateCallback { get; set; }
        public Emcy EmcyCallback { get; set; }
        public LoadTestFinished LoadTestFinishedCallback { get; set; }
        /// <summary>
        /// Called by BlockTransfer with a percentage. There is no null check, so a handler must be
        /// attached before BlockTransfer runs.
        /// </summary>
        public UpdateProgress m_updateProgress;
        private Thread supervisionThread;
        private Thread loadTestThread;
        private Thread blockServerThread;
        /// <summary>
        /// Set by the Wi-Fi worker threads while an upload runs and polled by the monitor threads;
        /// volatile makes each change visible across threads.
        /// </summary>
        public volatile bool serrunning;
        /// <summary>
        /// The id the supervision thread copies into m_receiveQueue. Request routines set it before
        /// sending and reset it to INVALID_ID when done.
        /// </summary>
        public uint waitForID = INVALID_ID;
        /// <summary>
        /// Created by Supervision when that thread starts, so it exists only after a successful
        /// Init.
        /// </summary>
        private Queue<StdCanMessage> m_receiveQueue;
        /// <summary>
        /// Period in milliseconds used by Sync; at 0, Sync sends nothing and loops without a real
        /// pause.
        /// </summary>
        private int m_syncTime = 0;
        private bool syncrunning = false;

        public Thread syncThread;
        /// <summary>
        /// Output file writer used only by BlockTransferUpload, which recreates it on each call.
        /// </summary>
        private StreamWriter sw;
        /// <summary>
        /// Command line execution logics
        /// </summary>

        private bool m_cmdline_fw_upgrade_result;

        /// <summary>
        /// Counts consecutive false assignments to cmdline_fw_upgrade_result; a true assignment
        /// resets it.
        /// </summary>
        private int m_cmdline_fw_upgrade_result_false_count = 0;

        /// <summary>
        /// Result flag shared between the command-line upload methods and their worker threads. The
        /// setter counts repeated false values. Trace lines print only when TraceBpDebug is on, and
        /// the error line only from the second false in a row.
        /// </summary>
        bool cmdline_fw_upgrade_result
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
                    m_cmdline_fw_upgrade_result_false_count++;
                    if (m_cmdline_fw_upgrade_result_false_count > 1)
                    {
                        if (TraceBpDebug)
                        {
                            Console.WriteLine("BP Error cmdline");
                        }
                    }
                }
                else
                {
                    m_cmdline_fw_upgrade_result_false_count = 0;
                    if (TraceBpDebug)
                    {
                        Console.WriteLine("BP OK cmdline");
                    }

                }
            }
        }

        private static bool TraceBpDebug = false;

        /// <summary>
        /// Formats the first size bytes as lowercase hex without zero padding: {0x0A, 0xFF} with
        /// size 2 gives "hex[] { a, ff } ". The comma test uses the array length, so when size is
        /// smaller than the array a trailing ", " follows the last byte.
        /// </summary>
        public string PrintBytes(byte[] byteArray, int size)
        {
            StringBuilder hex = new StringBuilder("hex[] { ");

            for (int i = 0; i < size; i++)
            {
                byte b = byteArray[i];
                hex.Append(Convert.ToString(b, 16));
                if (i < byteArray.Length - 1)
                    hex.Append(", ");
            }

            hex.Append(" } ");
            return hex.ToString();
        }

        /// <summary>
        /// Appends a label and the hex dump of the bytes to a fixed log file as one line.
        /// </summary>
        private void log(string str, byte[] bytes, int size)
        {
            System.IO.File.AppendAllText(@"C:\Temp\IXTool2.txt", str + PrintBytes(bytes, size) + "\r\n");
        }


        /// <summary>
        /// Start hook for BlockTransfer from the command line. The file is already open by then, so
        /// it only returns true.
        /// </summary>
        private bool StartBlockTransferEx()
        {
            return true;
        }

        private FileStream fs_ex;

        private BinaryReader br_ex;

        /// <summary>
        /// Data source for BlockTransfer: returns the next byte of the file opened in
        /// FirmwareUpgradeThread_CmdLine. BlockTransfer asks for size bytes, and size is set from
        /// the file length, so each call takes one byte of the file in order.
        /// </summary>
        private Byte GetBlockTransferDataEx()
        {
            Byte myByte = 0;
            myByte = br_ex.ReadByte();
            return myByte;
        }

        /// <summary>
        /// Uploads a .bin file to node 1 through an SDO block transfer, with the given slot as
        /// sub-index, on a separate thread. The caller waits at most two minutes; if the thread has
        /// not finished by then, the false set before it started is returned.
        /// </summary>
        private bool UpdateApplication_CmdLine(string filename, uint slot)
        {
            uint id = 1;

            // An empty path, an empty file or uninitialised CAN each return false after a message
            // box, which blocks until it is dismissed.
            if (filename == "")
            {
                System.Windows.Forms.MessageBox.Show("No file selected", "FirmwareUpgrade");
                return false;
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
            this.filesize = fi.Length;

            if (this.filesize == 0)
            {
                System.Windows.Forms.MessageBox.Show("Empty file", "FirmwareUpgrade");
                return false;
            }

            // m_baudRate is reset to 1000 so that ReInitCAN below reopens CAN at that rate.
            m_baudRate = default_baudrate; 

            if (canOpenHandler.IsInitialized() == false)
            {
                System.Windows.Forms.MessageBox.Show("CAN not initialized!");
                return false;
            }
            
            cmdline_fw_upgrade_result = false;

            // The 0x555 frame, the two 100 ms pauses and the CAN reinitialisation all complete
            // before the transfer thread starts.
            canOpenHandler.SendRawMessage(0x555);
            Thread.Sleep(100);
            ReInitCAN();
            Thread.Sleep(100);

            // A dedicated thread does the transfer so that Join can bound the wait.
            var task = new Thread(()=>FirmwareUpgradeThread_CmdLine(filename, slot, id));
            task.Start();
            task.Join(new TimeSpan(0, 2, 0));

            return cmdline_fw_upgrade_result;
        }

        /// <summary>
        /// Uploads Wi-Fi firmware. It prepares CAN and the module mode, runs one thread doing the
        /// upload and one polling its progress, and returns the result the monitor thread sets.
        /// </summary>
        bool UpgradeWifiFirmware_CmdLine(string filename, int baudrate)
        {
            cmdline_fw_upgrade_result = false;
            if (filename == "")
            {
                System.Windows.Forms.MessageBox.Show("No file selected", "FirmwareUpgrade");
                return false;
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(filename);
            this.filesize = fi.Length;
            if (this.filesize == 0)
            {
                System.Windows.Forms.MessageBox.Show("Empty file", "FirmwareUpgrade");
                return false;
            }

            if (canOpenHandler.IsInitialized() == false)
            {
                System.Windows.Forms.MessageBox.Show("CAN not initialized!");
                return false;
            }

            // The allowed time in minutes is (6 - baudrate) + 3: a parameter of 6 gives 3 minutes,
            // 5 gives 4, and 0 gives 9. Each of the two joins below may wait this long.
            TimeSpan expectedMaxDuration = new TimeSpan(0, (6 - baudrate) + 3, 0);

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING FIRMWARE UPLOAD\r\n");

            CanWifiUpgrader = new WifiUpgrader(canOpenHandler);
            canOpenHandler.SendRawMessage(0x555);
            Thread.Sleep(100);
            ReInitCAN();
            Thread.Sleep(100);
            
            // The boot frame's sub-index carries the baud parameter passed to this method.
            canOpenHandler.SendMessageBoot(4354, (ushort)baudrate);
            SetWifiModuleMode("programming");
            // The worker thread reads the file path from this field.
            textBox6_Text = filename;
            // Resetting the counter and the flag here makes this upload's result start from false.
            m_cmdline_fw_upgrade_result_false_count = 0;
            cmdline_fw_upgrade_result = false;
            CanWifiUpgraderMonitor = new Thread(new ThreadStart(CanWifiUpgraderThread));
            CanWifiUpgraderMonitor.Start();
            // The worker sets serrunning when it starts, and this pause gives it time to do so. A
            // monitor that finds serrunning false at once would end immediately and record
            // whatever state is current.
            Thread.Sleep(100);
            CanWifiUpgraderBytesMonitor = new Thread(new ThreadStart(CanWifiUpgraderBytesMonitorThread));
            CanWifiUpgraderBytesMonitor.Start();

            // The monitor is joined first because it is the thread that sets
            // cmdline_fw_upgrade_result, after the worker clears serrunning.
            CanWifiUpgraderBytesMonitor.Join(expectedMaxDuration);
            CanWifiUpgraderMonitor.Join(expectedMaxDuration);
            return cmdline_fw_upgrade_result;
        }


        /// <summary>
        /// Status output stubs: SetLabelText1, SetLabelText12 and SetLabelText13 only echo to the
        /// console when TraceOn01 is set.
        /// </summary>
        void SetLabelText1(string text)
        {
            if (TraceOn01)
            {
                Console.WriteLine("TR:{0}", text);
            }

        }
        void SetLabelText12(string text)
        {
            if (TraceOn01)
            {
                Console.WriteLine("TR:{0}", text);
            }

        }
        void SetLabelText13(string text)
        {
            if (TraceOn01)
            {
                Console.WriteLine("TR:{0}", text);
            }

        }
        /// <summary>
        /// Last status text seen by SetLabelText9; it is null until first use and then starts from
        /// "Status: IDLE".
        /// </summary>
        string m_wifiLoadStatus = null;
        /// <summary>
        /// Prints the old and new status only when the text changes, so the monitor loop's repeated
        /// calls every 10 ms produce one line per transition.
        /// </summary>
        void SetLabelText9(string text)
        {
            if (m_wifiLoadStatus == null)
            {
                m_wifiLoadStatus = "Status: IDLE";
            }
            bool differ = m_wifiLoadStatus != text;
            if (differ)
            {
                if( TraceWiFiLoadStatus )
                {
                    Console.WriteLine("WiFiLoadStatus: {0}             => {1}", m_wifiLoadStatus, text);
                }
                m_wifiLoadStatus = text;
            }
        }

        /// <summary>
        /// Empty hook called around uploads.
        /// </summary>
        void SetButtonsWifiDownloading(bool downloadOngoing)
        {
        }

        


        /// <summary>
        /// Uploads three Lua scripts to the Wi-Fi module. It checks each file, prepares CAN with
        /// the module in normal mode, then runs an upload thread and a monitor thread, waiting at
        /// most one minute for each, and returns the monitor's result. An exception during these
        /// steps shows a message box and returns false.
        /// </summary>
        private bool UpgradeWifiLuaApplication_CmdLine(string path1, string path2, string path3, int baudrate)
        {
            if (!CheckFile(path1, "Wifi LUA Application Upgrade"))
            {
                return false;
            }
            if (!CheckFile(path2, "Wifi LUA Application Upgrade"))
            {
                return false;
            }
            if (!CheckFile(path3, "Wifi LUA Application Upgrade"))
            {
                return false;
            }
            if (canOpenHandler.IsInitialized() == false)
            {
                return false;
            }

            SetButtonsWifiDownloading(true);
            SetLabelText12("");
            SetLabelText13("");
            SetLabelText9("Status: PREPARING UPLOAD OF LUA SCRIPTS\r\n");

            // The handler receives the three paths in argument order.
            CanWifiLuaHandler = new WifiLuaHandler(canOpenHandler, new string[]{path1, path2, path3});
            
            try
            {
                canOpenHandler.SendRawMessage(0x555);
                Thread.Sleep(100);
                ReInitCAN();
                Thread.Sleep(100);
                canOpenHandler.SendMessageBoot(4354, (ushort)baudrate);
                SetWifiModuleMode("normal");

                cmdline_fw_upgrade_result = false;
                CanWifiLuaMonitor = new Thread(new ThreadStart(CanWifiLuaThread));
                CanWifiLuaMonitor.Start();
                Thread.Sleep(100);
                CanWifiLuaBytesMonitor = new Thread(new ThreadStart(CanWifiLuaBytesMonitorThread));
                CanWifiLuaBytesMonitor.Start();

                TimeSpan expectedMaxDuration = new TimeSpan(0, 1, 0);
                // The monitor is joined first, as in the firmware upgrade, so the result flag is
                // set before returning.
                CanWifiLuaBytesMonitor.Join(expectedMaxDuration);
                CanWifiLuaMonitor.Join(expectedMaxDuration);
                return cmdline_fw_upgrade_result;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                return false;
            }
        }

        /// <summary>
        /// Puts the Wi-Fi module into a mode by sending a fixed sequence of boot frames with index
        /// 4352, using sub-indexes 0, 2, 1, 0 and then the mode value, with short pauses between
        /// them. The mode value is 3 for programming and 2 for normal; any other mode string throws
        /// before anything is sent.
        /// </summary>
        private void SetWifiModuleMode(string mode)
        {
            ushort modeval;

            if (mode == "programming")
            {
                modeval = 3;
            }
            else if (mode == "normal")
            {
                modeval = 2;
            }
            else
            {
                throw new Exception("Invalid WiFi mode: " + mode + ", expected \"programming\" or \"normal\" mode");
            }

            System.Threading.Thread.Sleep(100);
            canOpenHandler.SendMessageBoot(4352, 0);
            canOpenHandler.SendMessageBoot(4352, 2);
             
            System.Threading.Thread.Sleep(50);
            canOpenHandler.SendMessageBoot(4352, 1);

            System.Threading.Thread.Sleep(50);
            canOpenHandler.SendMessageBoot(4352, 0);
            canOpenHandler.SendMessageBoot(4352, modeval);
            System.Threading.Thread.Sleep(50);
        }

        /// <summary>
        /// Returns false with a message box for an empty path, a zero-length file, or any error
        /// while reading the file's size; a missing file makes FileInfo.Length throw, and the catch
        /// reports it. Also stores the size in filesize.
        /// </summary>
        private bool CheckFile(string filePath, string caption)
        {
            if (filePath == "")
            {
                System.Windows.Forms.MessageBox.Show("No file selected", caption);
                return false;
            }

            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(filePath);
                this.filesize = fi.Length;
                if (this.filesize == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Empty file", caption);
                    return false;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("File check failed: " + ex.Message, caption);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the file, runs the block transfer to object 0x1F50 with the slot as sub-index, and
        /// stores the outcome in cmdline_fw_upgrade_result. The reader and stream are closed once
        /// the transfer returns without throwing.
        /// </summary>
        private void FirmwareUpgradeThread_CmdLine(string fileName, uint slot, uint id)
        {
            fs_ex = System.IO.File.OpenRead(fileName);
            br_ex = new BinaryReader(fs_ex);
            SENDRESULT retval = canOpenHandler.BlockTransfer(0x1F50, slot, id, (uint)this.filesize, this.GetBlockTransferDataEx, this.StartBlockTransferEx);
            if (retval != SENDRESULT.RESULT_OK)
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

        WifiUpgrader CanWifiUpgrader;
        WifiLuaHandler CanWifiLuaHandler;
        public Thread CanWifiUpgraderMonitor;
        public Thread CanWifiUpgraderBytesMonitor;
        public Thread CanWifiLuaMonitor;
        public Thread CanWifiLuaBytesMonitor;
        /// <summary>
        /// Runs the firmware upload on its own thread and clears serrunning when FlashUploadThread
        /// returns or throws, which ends the monitor loop.
        /// </summary>
        private void CanWifiUpgraderThread()
        {
            try
            {
                serrunning = true;
                CanWifiUpgrader.FlashUploadThread(textBox6_Text);
                serrunning = false;
            }
            catch (Exception ex)
            {
                serrunning = false;
                System.Windows.Forms.MessageBox.Show("Exception:" + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Polls the upgrader every 10 ms while serrunning is set and passes its counters and state
        /// to the status output. Afterwards the result is true only if the state equals "FINISHED".
        /// </summary>
        private void CanWifiUpgraderBytesMonitorThread()
        {
            SetButtonsWifiDownloading(true);
            while(serrunning)            
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    SetLabelText12("Bytes sent: " + CanWifiUpgrader.BytesSent);
                    SetLabelText13("received: "+ CanWifiUpgrader.BytesReceived);
                    SetLabelText9("Status: "+CanWifiUpgrader.State + "\r\n");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }
            SetButtonsWifiDownloading(false);
            SetLabelText9("Status: " + CanWifiUpgrader.State + "\r\n");
            if( CanWifiUpgrader.State.Equals("FINISHED") )
            {
                cmdline_fw_upgrade_result = true;
            }
            else
            {
                cmdline_fw_upgrade_result = false;
            }
        }

        /// <summary>
        /// Lua counterpart of CanWifiUpgraderThread: serrunning stays true for the duration of
        /// UploadFiles.
        /// </summary>
        private void CanWifiLuaThread()
        {
            try
            {
                serrunning = true;
                CanWifiLuaHandler.UploadFiles();
                serrunning = false;
            }
            catch (Exception ex)
            {
                serrunning = false;
                System.Windows.Forms.MessageBox.Show("Exception:" + ex.Message + "\r\n");
            }
        }
        /// <summary>
        /// Same polling and result rule as CanWifiUpgraderBytesMonitorThread, read from the Lua
        /// handler.
        /// </summary>
        private void CanWifiLuaBytesMonitorThread()
        {
            SetButtonsWifiDownloading(true);
            while (serrunning)
            {
                try
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                    SetLabelText12("Bytes sent: " + CanWifiLuaHandler.BytesSent);
                    SetLabelText13("received: " + CanWifiLuaHandler.BytesReceived);
                    SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("Exception:" + ex.ToString() + "\r\n");
                }
            }
            SetButtonsWifiDownloading(false);
            SetLabelText9("Status: " + CanWifiLuaHandler.State + "\r\n");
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
        /// Logs a string by converting each character to one byte with code page 28591 (ISO-8859-1)
        /// and appending its hex dump to a fixed file.
        /// </summary>
        private void logstr(string str, string data)
        {
            byte[] bytes = Encoding.GetEncoding(28591).GetBytes(data);
            System.IO.File.AppendAllText(@"C:\Temp\IXTool.txt", str + PrintBytes(bytes, bytes.Length) + "\r\n");
        }

        /// <summary>
        /// Driver name set from CanComboStr and tested in ReInitCAN_Base.
        /// </summary>
        private string comboBox1_Text = string.Empty;
        /// <summary>
        /// Net number passed to the driver's Init.
        /// </summary>
        private uint m_net = 0x01;
        private int m_baudRate = default_baudrate;
        /// <summary>
        /// Cleared by OnTimedEvent or by a routine that has finished; the SDO wait loops run while
        /// it is true.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// Guards m_receiveQueue and waitForID between the supervision thread and the SDO routines.
        /// </summary>
        private object thislock = new object();

        /// <summary>
        /// Collects one 0x300 and one 0x301 frame from CanTemp. Up to 1000 reads are made and each
        /// can wait 1000 ms, so the call can block for a long time if the frames never come. A
        /// later frame with the same id replaces an earlier one, and an out value left null means
        /// that frame was not seen.
        /// </summary>
        public void GetMessageIX(out StdCanMessage msg1, out StdCanMessage msg2)
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            bool rxSuccess;
            bool gotResponseMsg;
            gotResponseMsg = false;
            bool gotAdditionalMsg;
            gotAdditionalMsg = false;
            msg1 = null;
            msg2 = null;

            for (int k = 0; k < 1000; k++)
            {
                rxSuccess = can3.GetMessage(out canMessage, 1000);
                if (rxSuccess)
                {
                    if (canMessage.id == 0x300)
                    {
                        msg1 = canMessage;
                        gotResponseMsg = true;
                    }
                    else if (canMessage.id == 0x301)
                    {
                        msg2 = canMessage;
                        gotAdditionalMsg = true;
                    }
                }

                if (gotResponseMsg)
                {
                    if (gotAdditionalMsg)
                    {
                        break;
                    }
                }

                System.Threading.Thread.Sleep(1);
            }
        }


        /// <summary>
        /// Asks for the analog port modes with 0x10B and returns the byte for the 1-based input, so
        /// inputs 1 to 8 read data[0] to data[7]. It returns 0 for an input out of range or when no
        /// reply comes. It tries up to five rounds, each sending the request and then trying up to
        /// 500 reads.
        /// </summary>
        public int GetAnalogMode(int input)
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            bool txSuccess;
            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (input < 1 || input > 8)
            {
                return 0;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x10B;
            canMessage.data[0] = (byte)input;
            canMessage.length = 1;

            // Retry pattern shared by the getters below. Each round sends the request, retrying a
            // failed send every 1 ms, then reads replies. portConfRetries is not reset per round,
            // so after 100 failed sends each later round tries only once.
            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                // Replies are read from CanTemp, while the request went out on can; frames with
                // other ids are skipped.
                for (int k = 0; k < 500; k++)
                {
                    StdCanMessage canMessage2;
                    txSuccess = can3.GetMessage(out canMessage2, 1000);
                    if (txSuccess && canMessage2.id == 0x10B)
                    {
                        return (int)canMessage2.data[input - 1];
                    }

                    Thread.Sleep(1);
                }
            }
            return 0;
        }

        /// <summary>
        /// Same exchange on 0x205 for inputs 1 to 4. The request carries 0, and the reply byte for
        /// the input is chosen here.
        /// </summary>
        public int GetDigitalMode(int input)
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (input < 1 || input > 4)
            {
                return 0;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x205;
            canMessage.data[0] = 0x00; //input is obsolete
            canMessage.length = 1;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;

                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    StdCanMessage canMessage2;
                    txSuccess = can3.GetMessage(out canMessage2, 1000);
                    if (txSuccess && canMessage2.id == 0x205)
                    {
                        return canMessage2.data[input - 1];
                    }

                    Thread.Sleep(1);
                }
            }

            return 0;
        }

        /// <summary>
        /// Sends request 0x230 for outputs 1 to 8 with the same retry pattern and returns
        /// data[output - 1] of the first reply it accepts, or 0.
        /// </summary>
        public int GetOutputMode(int output)
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (output < 1 || output > 8)
            {
                return 0;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x230;
            canMessage.data[0] = 0x00; //output is obsolete
            canMessage.length = 1;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;
                
                do 
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    StdCanMessage canMessage2;
                    txSuccess = can3.GetMessage(out canMessage2, 1000);
                    if (txSuccess && canMessage2.id == 0x205)
                    {
                        return (int)canMessage2.data[output - 1];
                    }

                    Thread.Sleep(1);
                }
            }

            return 0;
        }



        /// <summary>
        /// Same exchange on 0x209 for inputs 1 and 2; here the request is eight bytes long.
        /// </summary>
        public int GetFrequencyMode(int input)
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (input < 1 || input > 2)
            {
                return 0;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x209;
            canMessage.data[0] = 0x00; //input is obsolete
            canMessage.length = 8;
            
            while( portConfTimeout < 5 )
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;

                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    StdCanMessage canMessage2;
                    txSuccess = can3.GetMessage(out canMessage2, 1000);
                    if (txSuccess && canMessage2.id == 0x209)
                    {
                        return (int)canMessage2.data[input - 1];
                    }

                    Thread.Sleep(1);
                }
            }

            return 0;
        }

        public string getBlVersion()
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            string version = null;

            canMessage = new StdCanMessage();
            canMessage.id = 0x104;
            canMessage.data[0] = 0;
            canMessage.length = 1;
            can.SendMessage(canMessage);
            bool success;
            StdCanMessage response;
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while(stopWatch.ElapsedMilliseconds < 2000 )
            {
                success = can3.GetMessage(out response, 1000);
                
                if (success )
                {
                    if (response.id == 0x104)
                    {
                        version = "v" + response.data[4] + "." + response.data[5] + "." + response.data[6] + "." + response.data[7];
                    }
                    
                }

                if (version != null)
                {
                    break;
                }
            } 

            if (version == null)
            {
                version = "Error";
            }
            return (version);
        }

        /// <summary>
        /// Same exchange as getBlVersion, but the application version comes from bytes 0 to 3.
        /// </summary>
        public string getAppVersion()
        {
            StdCanMessage canMessage;
            CanDriverInterface can3 = CanTemp;
            string version = null;

            canMessage = new StdCanMessage();
            canMessage.id = 0x104;
            canMessage.data[0] = 0;
            canMessage.length = 1;
            can.SendMessage(canMessage);
            bool success;
            StdCanMessage response;
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds < 2000)
            {
                success = can3.GetMessage(out response, 1000);

                if (success)
                {
                    if (response.id == 0x104)
                    {
                        version = "v" + response.data[0] + "." + response.data[1] + "." + response.data[2] + "." + response.data[3];
                    }

                }

                if (version != null)
                {
                    break;
                }
            } 
            if (version == null)
            {
                version = "Error";
            }
            return version;
        }

        /// <summary>
        /// Only temps[0] is filled: the 0x103 reply's first two bytes, big-endian, minus 56, so
        /// 0x00 0x50 gives 80 - 56 = 24. With no reply temps[0] stays -255, and the other entries
        /// are always 0.
        /// </summary>
        public int[] GetTemps()
        {
            int[] temps = new int[3] { -255, 0, 0 };
            StdCanMessage canMessage;
            StdCanMessage response;
            CanDriverInterface can3 = CanTemp;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            canMessage = new StdCanMessage();
            canMessage.id = 0x103;
            canMessage.data[0] = 0;
            canMessage.length = 1;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    txSuccess = can3.GetMessage(out response, 1000);
                    if (txSuccess && response.id == 0x103)
                    {
                        temps[0] = (int)(response.data[1] + response.data[0] * 256);
                        temps[0] = temps[0] - 56;
                        return temps;
                    }

                    Thread.Sleep(1);
                }
            }
            return temps;
        }

        /// <summary>
        /// Reads the four digital inputs with 0x203; here up to 15 rounds are tried instead of 5.
        /// All four outputs are 0 if no reply arrives.
        /// </summary>
        public void GetDigitalValue(out int input1, out int input2, out int input3, out int input4)
        {
            CanDriverInterface can2 = CanTemp;
            StdCanMessage canMessage;
            StdCanMessage response;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            canMessage = new StdCanMessage();
            canMessage.id = 0x203;
            canMessage.data[0] = 0;
            canMessage.length = 1;

            while (portConfTimeout < 15)
            {
                portConfTimeout++;
                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    txSuccess = can2.GetMessage(out response, 1000);
                    if (txSuccess && response.id == 0x203)
                    {
                        input1 = (int)(response.data[0]);
                        input2 = (int)(response.data[1]);
                        input3 = (int)(response.data[2]);
                        input4 = (int)(response.data[3]);
                        return;
                    }
                    Thread.Sleep(1);
                }
            }

            input1 = 0;
            input2 = 0;
            input3 = 0;
            input4 = 0;
        }

        /// <summary>
        /// Reads two frequency-input bytes with 0x206; both are 0 if no reply arrives.
        /// </summary>
        public void GetFrequencyValueDigital(out int input1, out int input2)
        {
            CanDriverInterface can2 = CanTemp;
            StdCanMessage canMessage;
            StdCanMessage response;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            canMessage = new StdCanMessage();
            canMessage.id = 0x206;
            canMessage.data[0] = 0;
            canMessage.length = 1;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 500; k++)
                {
                    txSuccess = can2.GetMessage(out response, 1000);
                    if (txSuccess && response.id == 0x206)
                    {
                        input1 = (int)(response.data[0]);
                        input2 = (int)(response.data[1]);
                        return;
                    }
                    Thread.Sleep(1);
                }
            }

            input1 = 0;
            input2 = 0;
        }

        /// <summary>
        /// Reads both frequency channels as floats from a 0x207 reply. The temporary interface is
        /// dropped first so a fresh one is made. Each read waits up to 2000 ms, and at most 100
        /// reads follow each send; with no reply the outputs are 0.1 and 0.2.
        /// </summary>
        public void GetFrequencyValueFrequency(out float input1, out float input2)
        {
            TerminateCanTemp( );
            CanDriverInterface can2 = CanTemp;
            StdCanMessage canMessage;
            StdCanMessage response;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            canMessage = new StdCanMessage();
            canMessage.id = 0x207;
            canMessage.data[0] = 0;
            canMessage.length = 1;


            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    // m_receiveQueue serves the supervision thread's filter and is emptied before
                    // each send; the reply itself is read from CanTemp.
                    m_receiveQueue.Clear();
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));

                for (int k = 0; k < 100; k++)
                {
                    txSuccess = can2.GetMessage(out response, 2000);
                    if (txSuccess && response.id == 0x207)
                    {
                        // Bytes 0 to 3 build the first float and bytes 4 to 7 the second, each
                        // through FrequencyFloat's byte fields in reply order, as ToFloat does.
                        FrequencyFloat value1, value2;

                        value1.f = 11;
                        value1.Byte1 = response.data[0];
                        value1.Byte2 = response.data[1];
                        value1.Byte3 = response.data[2];
                        value1.Byte4 = response.data[3];

                        value2.f = 22;
                        value2.Byte1 = response.data[4];
                        value2.Byte2 = response.data[5];
                        value2.Byte3 = response.data[6];
                        value2.Byte4 = response.data[7];

                        input1 = value1.f;
                        input2 = value2.f;

                        return;
                    }

                    Thread.Sleep(1);
                }
            }


            input1 = (float)0.1;
            input2 = (float)0.2;
        }

        /// <summary>
        /// Sends 0x102 with the input (1 to 8) and the mode (0 to 2); out-of-range values return
        /// without sending. The outer loop sends the frame five times when sends succeed, and no
        /// reply is awaited.
        /// </summary>
        public void SetAnalogMode(int input, int mode)
        {
            StdCanMessage canMessage;
            bool txSuccess;
            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (input < 1 || input > 8)
            {
                return;
            }

            if (mode < 0 || mode > 2)
            {
                return;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x102;
            canMessage.data[0] = (byte)input;
            canMessage.data[1] = (byte)mode;
            canMessage.length = 2;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                }
                while (!txSuccess && (portConfRetries < 100));
            }

            return;
        }

        /// <summary>
        /// Same as SetAnalogMode, on 0x204 with inputs 1 to 4 and modes 0 to 3.
        /// </summary>
        public void SetDigitalMode(int input, int mode)
        {
            StdCanMessage canMessage;
            bool txSuccess;
            int portConfRetries = 0;
            int portConfTimeout = 0;

            if (input < 1 || input > 4)
            {
                return;
            }

            if (mode < 0 || mode > 3)
            {
                return;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x204;
            canMessage.data[0] = (byte)input;
            canMessage.data[1] = (byte)mode;
            canMessage.length = 2;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                } while (!txSuccess && (portConfRetries < 100));
            }

            return;
        }

        /// <summary>
        /// Same as SetAnalogMode, on 0x208 with inputs 1 and 2 and modes 0 to 3.
        /// </summary>
        public void SetFrequencyMode(int input, int mode)
        {
            StdCanMessage canMessage;
            bool txSuccess;

            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (input < 1 || input > 2)
            {
                return;
            }

            if (mode < 0 || mode > 3)
            {
                return;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x208;
            canMessage.data[0] = (byte)input;
            canMessage.data[1] = (byte)mode;
            canMessage.length = 2;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                } while (!txSuccess && (portConfRetries < 100));
            }

            return;
        }

        /// <summary>
        /// Configures one output in steps spaced 100 ms apart: mode on 0x231, frequency on 0x23A,
        /// duty cycle on 0x238, then the digital level on 0x233 for mode 3, or current on 0x23C and
        /// dither on 0x23E for mode 1. Each frame is sent five times. False means a bad argument or
        /// a step whose last send failed.
        /// </summary>
        public bool SetOutputMode(int output, int mode, int freqHz, int dutycycle12bit, int current_mA, int dither_frequency, int dither_ampl_mA, bool DO)
        {
            StdCanMessage canMessage;
            bool txSuccess = false;
            int portConfRetries = 0;
            int portConfTimeout = 0;
            if (output < 1 || output > 8)
            {
                return false;
            }

            if (mode < 0 || mode > 3)
            {
                return false;
            }

            canMessage = new StdCanMessage();
            canMessage.id = 0x231;
            // The device expects a 0-based output number, so output 1 is sent as 0.
            canMessage.data[0] = (byte)(output - 1);
            canMessage.data[1] = (byte)mode;
            canMessage.length = 2;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;
                
                do
                {
                    
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                } while (!txSuccess && (portConfRetries < 100));
            }

            // txSuccess here reflects only the last send of the five rounds.
            if (!txSuccess)
            {
                return false;
            }

            Thread.Sleep(100);

            canMessage.id = 0x23A;
            canMessage.data[0] = (byte)(output-1);
            // 16-bit values go high byte first: freqHz 1000 gives 3 and 232, since 3 * 256 + 232 =
            // 1000. Values above 65535 lose their upper bits.
            canMessage.data[1] = (byte)(freqHz / 256);
            canMessage.data[2] = (byte) (freqHz & 255);
            canMessage.length = 3;
            portConfRetries = 0;
            portConfTimeout = 0;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;

                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                } 
                while (!txSuccess && (portConfRetries < 100));
            }

            if (!txSuccess)
            {
                return false;
            }

            Thread.Sleep(100);

            canMessage.id = 0x238;
            canMessage.data[0] = (byte)(output - 1);
            canMessage.data[1] = (byte)(dutycycle12bit / 256);
            canMessage.data[2] = (byte)(dutycycle12bit & 255);
            canMessage.length = 3;
            portConfRetries = 0;
            portConfTimeout = 0;

            while (portConfTimeout < 5)
            {
                portConfTimeout++;


                do
                {
                    txSuccess = can.SendMessage(canMessage);
                    portConfRetries++;
                    if (!txSuccess)
                    {
                        Thread.Sleep(1);
                    }
                } 
                while (!txSuccess && (portConfRetries < 100));
            }


            if (!txSuccess)
            {
                return false;
            }

            Thread.Sleep(100);

            if (mode == 3) //digital mode
            {
                canMessage.id = 0x233;
                canMessage.data[0] = (byte)(output - 1);
                canMessage.data[1] = (byte)(DO ? 1 : 0);
                canMessage.length = 2;
                portConfRetries = 0;
                portConfTimeout = 0;
                while (portConfTimeout < 5)
                {
                    portConfTimeout++;

                    do
                    {
                        txSuccess = can.SendMessage(canMessage);
                        portConfRetries++;
                        if (!txSuccess)
                        {
                            Thread.Sleep(1);
                        }
                    }
                    while (!txSuccess && (portConfRetries < 100));
                }

                if (!txSuccess)
                {
                    return false;
                }
            }
            

            Thread.Sleep(100);

            if (mode == 1) // ampere
            {
                canMessage.id = 0x23C;
                canMessage.data[0] = (byte)(output - 1);
                canMessage.data[1] = (byte)(current_mA / 256);
                canMessage.data[2] = (byte)(current_mA & 255);
                canMessage.length = 3;
                portConfRetries = 0;
                portConfTimeout = 0;
                
                while (portConfTimeout < 5)
                {
                    portConfTimeout++;

                    do
                    {
                        txSuccess = can.SendMessage(canMessage);
                        portConfRetries++;
                        if (!txSuccess)
                        {
                            Thread.Sleep(1);
                        }
                    } while (!txSuccess && (portConfRetries < 100));
                }

                if (!txSuccess)
                {
                    return false;
                }

                Thread.Sleep(100);

                canMessage.id = 0x23E;
                canMessage.data[0] = (byte)(output - 1);
                canMessage.data[1] = (byte)(dither_frequency / 256);
                canMessage.data[2] = (byte)(dither_frequency & 255);
                // The dither frame holds the output, then frequency and amplitude, each high byte
                // first, five bytes in all.
                canMessage.data[3] = (byte)(dither_ampl_mA / 256);
                canMessage.data[4] = (byte)(dither_ampl_mA & 255);
                canMessage.length = 5;
                
                portConfRetries = 0;
                portConfTimeout = 0;

                while (portConfTimeout < 5)
                {
                    portConfTimeout++;

                    do
                    {
                        txSuccess = can.SendMessage(canMessage);
                        portConfRetries++;
                        if (!txSuccess)
                        {
                            Thread.Sleep(1);
                        }
                    } 
                    while (!txSuccess && (portConfRetries < 100));
                }

                if (!txSuccess)
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Shared temporary receive interface for the request/reply helpers; CanTemp creates and
        /// renews it.
        /// </summary>
        private CanDriverInterface m_canTemp = null;

        /// <summary>
        /// Returns the temporary interface, creating one if none exists or replacing it if more
        /// than 2000 ms passed since the last use, then restarts the use stopwatch. The elapsed
        /// time is read before the restart, so each access measures the gap since the previous one.
        /// </summary>
        private CanDriverInterface CanTemp
        {
            get
            {
                long msElaspedSinceCanTempUse = ElapsedMillisecondsSinceCanTempUse;
                if (m_canTemp == null)
                {
                    m_canTemp = can.CreateTemporaryInterface();
                }
                else if (msElaspedSinceCanTempUse > 2000)
                {
                    TerminateCanTemp();
                    m_canTemp = can.CreateTemporaryInterface();
                }

                RestartCanTempStopwatch();
                return m_canTemp;
            }
        }

        /// <summary>
        /// Disconnects and forgets the temporary interface; the next CanTemp access creates a new
        /// one.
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
        /// Drops the temporary interface only if the driver reports no use within the last 1500 ms
        /// and CanTemp was not accessed within the last 2000 ms. With no interface it does nothing.
        /// </summary>
        public void RefreshCanTempConnection()
        {
            CanDriverInterface canGeneral = this.can;
            CanDriverInterface canDevice = m_canTemp;
            if (canDevice == null)
            {
                return;
            }
            bool hasBeenInUse = canGeneral.HasTemporaryInterfaceBeenInUseSince(canDevice, 1500);
            long msElaspedSinceCanTempUse = ElapsedMillisecondsSinceCanTempUse;
            bool isCommunicationActive = msElaspedSinceCanTempUse < 2000;
            if ((!hasBeenInUse) && (!isCommunicationActive))
            {
                TerminateCanTemp();
            }
        }

        /// <summary>
        /// Stop, Reset and Start together restart the stopwatch from zero.
        /// </summary>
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
                return CanTempSw.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// Created and started on first use, so the first CanTemp call sees a small elapsed time.
        /// </summary>
        private Stopwatch m_canTempSw = null;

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

        /// <summary>
        /// Sends a calibration command with the reference value big-endian in bytes 0 and 1 and
        /// byte 2 zero. It then collects eight channel readings from 0x300 (channels 1 to 4) and
        /// 0x301 (channels 5 to 8), and passes only if every channel lies within plus or minus 0.3
        /// percent of refval.
        /// </summary>
        private bool CalibrateVoltage(short msgId, ushort refval)
        {
            StdCanMessage canMessage = new StdCanMessage();
            bool txSuccess = false;
            bool calVoltages;

            StdCanMessage response;
            ushort[] values = new ushort[8];

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Reset();
            stopWatch.Start();

            m_receiveQueue.Clear();
            // The supervision thread queues only frames matching waitForID, so 0x300 is expected
            // first, and the id is switched to 0x301 once it arrives.
            waitForID = 0x300;
            canMessage.id = msgId;
            canMessage.data[0] = (byte)(refval / 256);
            canMessage.data[1] = (byte)(refval & 255);
            canMessage.data[2] = 0x00;
            canMessage.length = 3;
            txSuccess = can.SendMessage(canMessage);
            
            if (!txSuccess)
            {
                return false;
            }
            
            stopWatch.Reset();
            stopWatch.Start();
            
            // The loop runs the full 2000 ms even after both frames arrive. Later frames overwrite
            // earlier values, and a channel never received stays 0 and fails the check.
            while (stopWatch.ElapsedMilliseconds < 2000)
            {
                if (m_receiveQueue.Count > 0)
                {
                    response = m_receiveQueue.Dequeue();
                    if (response.id == 0x300)
                    {
                        values[0] = (ushort)(response.data[1] + response.data[0] * 256);
                        values[1] = (ushort)(response.data[3] + response.data[2] * 256);
                        values[2] = (ushort)(response.data[5] + response.data[4] * 256);
                        values[3] = (ushort)(response.data[7] + response.data[6] * 256);
                        waitForID = 0x301;

                    }
                    else if (response.id == 0x301)
                    {
                        values[4] = (ushort)(response.data[1] + response.data[0] * 256);
                        values[5] = (ushort)(response.data[3] + response.data[2] * 256);
                        values[6] = (ushort)(response.data[5] + response.data[4] * 256);
                        values[7] = (ushort)(response.data[7] + response.data[6] * 256);
                    }
                }

                Thread.Sleep(1);
            }

            calVoltages = true;
            waitForID = INVALID_ID;

            for (int k = 0; k < 8; k++)
            {
                // For refval 10000 the accepted window is 9970 to 10030.
                double limitHigh = refval * 1.003;
                double limitLow = refval * 0.997;
                double value = values[k];
                if ( value > limitHigh || value < limitLow )
                {
                    calVoltages = false;
                }
            }
            
            return calVoltages;
        }


        /// <summary>
        /// Voltage calibration with command 0x106, checked by CalibrateVoltage.
        /// </summary>
        public bool Calibrate10V(ushort refval)
        {
            return CalibrateVoltage(0x106, refval);
        }

        /// <summary>
        /// Voltage calibration with command 0x107, checked by CalibrateVoltage.
        /// </summary>
        public bool Calibrate32V(ushort refval)
        {
            return CalibrateVoltage(0x107, refval);
        }

        /// <summary>
        /// Like CalibrateVoltage, but on 0x108 with the input number in byte 2 and a 1000 ms
        /// collection window. Only the reading of that input (1 to 8) is checked against the plus
        /// or minus 0.3 percent window.
        /// </summary>
        public bool CalibrateCurr(ushort refval, int input)
        {
            StdCanMessage canMessage = new StdCanMessage();
            bool txSuccess = false;
            bool calCurr;

            StdCanMessage response;
            ushort[] values = new ushort[8];

            Stopwatch stopWatch = new Stopwatch();
            if (input < 1 || input > 8)
            {
                return false;
            }

            stopWatch.Reset();
            stopWatch.Start();

            m_receiveQueue.Clear();
            waitForID = 0x300;
            canMessage.id = 0x108;
            canMessage.data[0] = (byte)(refval / 256);
            canMessage.data[1] = (byte)(refval & 255);
            canMessage.data[2] = (byte)input;
            canMessage.length = 3;

            txSuccess = can.SendMessage(canMessage);
            if (!txSuccess)
            {
                return false;
            }

            stopWatch.Reset();
            stopWatch.Start();

            while (stopWatch.ElapsedMilliseconds < 1000)
            {
                if (m_receiveQueue.Count > 0)
                {
                    response = m_receiveQueue.Dequeue();
                    if (response.id == 0x300)
                    {
                        values[0] = (ushort)(response.data[1] + response.data[0] * 256);
                        values[1] = (ushort)(response.data[3] + response.data[2] * 256);
                        values[2] = (ushort)(response.data[5] + response.data[4] * 256);
                        values[3] = (ushort)(response.data[7] + response.data[6] * 256);
                        waitForID = 0x301;

                    }
                    else if (response.id == 0x301)
                    {
                        values[4] = (ushort)(response.data[1] + response.data[0] * 256);
                        values[5] = (ushort)(response.data[3] + response.data[2] * 256);
                        values[6] = (ushort)(response.data[5] + response.data[4] * 256);
                        values[7] = (ushort)(response.data[7] + response.data[6] * 256);
                    }
                }

                Thread.Sleep(1);
            }

            calCurr = true;
            waitForID = INVALID_ID;

            double limitHigh = refval * 1.003;
            double limitLow = refval * 0.997;
            double cmpValue = values[input - 1];
            if (cmpValue > limitHigh || cmpValue < limitLow)
            {
                calCurr = false;
            }
            
            return calCurr;
        }

        /// <summary>
        /// A sleep of 0 while sync is running stops and joins the thread. Any other call stores the
        /// period and starts a new Sync thread.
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
            syncThread = new Thread(new ThreadStart(this.Sync));
            syncrunning = true;
            syncThread.Start(); 
        }
        /// <summary>
        /// Sends an empty 0x080 frame, the CANopen SYNC id, every m_syncTime ms until syncrunning
        /// is cleared. With a period of 0 it loops without sending or pausing.
        /// </summary>
        public void Sync()
        {
            while (syncrunning)
            {
                if (m_syncTime > 0)
                {
                    StdCanMessage msg = new StdCanMessage();
                    msg.id = 0x080;
                    msg.length = 0;
                    can.SendMessage(msg);
                }
                Thread.Sleep(m_syncTime);
            }
        }

        /// <summary>
        /// Updates the 16-bit running checksum in crc with one byte, using byte-wise shifts and
        /// XORs. BlockTransfer seeds it with setCrc(0) and feeds it every data byte in send order.
        /// </summary>
        public void calculateCrc(byte ser_data)
        {
            crc = (ushort)(((ushort)(crc >> 8)) | (crc << 8));
            crc ^= ser_data;
            crc ^= (ushort)(((ushort)(crc & 0xff)) >> 4);
            crc ^= (ushort)((crc << 8) << 4);
            crc ^= (ushort)(((crc & 0xff) << 4) << 1);
        }

        public void setCrc(ushort value)
        {
            crc = value;
        }

        /// <summary>
        /// Asks the driver to reset; CAN stays marked as initialised.
        /// </summary>
        public void RestartCAN()
        {
            can.Reset();
        }

        /// <summary>
        /// Reads one frame from the temporary interface, waiting up to 1000 ms; false means nothing
        /// arrived.
        /// </summary>
        public bool GetMessageIX(out StdCanMessage msg)
        {
            CanDriverInterface canIX = CanTemp;
            return canIX.GetMessage(out msg, 1000);
        }

        /// <summary>
        /// Sends a one-byte request for config page 1 to 4 and points waitForID at the id whose
        /// reply should be queued: 1 is 0x10B, 2 is 0x205, 3 is 0x209 and 4 is 0x104. Values above
        /// 4 send nothing.
        /// </summary>
        public void RequestPortConfig(ushort input)
        {
            if (input > 4)
            {
                return;
            }
            StdCanMessage msg = new StdCanMessage();
            if (input == 1)
            {
                msg.id = 0x10B;
                waitForID = 0x10B;
            }
            else if (input == 2)
            {
                msg.id = 0x205; 
                waitForID = 0x205;
            }
            else if (input == 3)
            {
                msg.id = 0x209;
                waitForID = 0x209;
            }
            else if (input == 4)
            {
                msg.id = 0x104;
                waitForID = 0x104;
            }
            msg.data[0] = (byte)input;
            msg.length = 1;

            this.SendIXMessage(msg);
        }

        /// <summary>
        /// Sends nothing. It waits up to 1000 ms for a 0x300 frame and then a 0x301 frame through
        /// the receive queue, each holding four big-endian 16-bit readings. Returns true only when
        /// 0x301 arrived.
        /// </summary>
        public bool RequestIXAnalogStatus(out int[] analog)
        {
            Stopwatch stopWatch = new Stopwatch();
            analog = new int[8] { 0, 0, 0, 0, 0, 0, 0, 0 }; 

            waitForID = 0x300;
            m_receiveQueue.Clear();
            bool res = false;
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds < 1000 && res == false)
            {
                if( m_receiveQueue.Count > 0)    
                {
                    StdCanMessage msg = m_receiveQueue.Dequeue();
                    if (msg.id == 0x300)
                    {
                        analog[0] = (int)(msg.data[1] + msg.data[0] * 256);
                        analog[1] = (int)(msg.data[3] + msg.data[2] * 256);
                        analog[2] = (int)(msg.data[5] + msg.data[4] * 256);
                        analog[3] = (int)(msg.data[7] + msg.data[6] * 256);
                        waitForID = 0x301;
                    }
                    if (msg.id == 0x301)
                    {
                        analog[4] = (int)(msg.data[1] + msg.data[0] * 256);
                        analog[5] = (int)(msg.data[3] + msg.data[2] * 256);
                        analog[6] = (int)(msg.data[5] + msg.data[4] * 256);
                        analog[7] = (int)(msg.data[7] + msg.data[6] * 256);
                        res = true;
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(10);    
                }
            }
            return res;
        }

        /// <summary>
        /// Two-step exchange through the receive queue. The 0x203 reply gives four digital states
        /// and triggers a 0x103 request, whose reply gives temps[0] as a big-endian value minus 56.
        /// Both steps share one 1000 ms budget, and the method returns true only when the
        /// temperature arrived.
        /// </summary>
        public bool RequestIXStatus(out ushort[] digitalStatus, out int[] temps)
        {
            Stopwatch stopWatch = new Stopwatch();
            StdCanMessage txMessage = new StdCanMessage();
            digitalStatus = new ushort[4] { 0, 0, 0, 0 };
            temps = new int[4] { 0, 0, 0, 0 };

            txMessage.id = 0x203;
            txMessage.data[0] = 0;
            txMessage.length = 1;
            waitForID = 0x203;
            m_receiveQueue.Clear();
            this.SendIXMessage(txMessage);
            bool res = false;
            stopWatch.Start();
            while(stopWatch.ElapsedMilliseconds < 1000 && res == false)
            {
                if(m_receiveQueue.Count > 0)
                {
                    StdCanMessage msg = m_receiveQueue.Dequeue();
                    if(msg.id == 0x203 )
                    {
                        digitalStatus[0] = (ushort)msg.data[0];
                        digitalStatus[1] = (ushort)msg.data[1];
                        digitalStatus[2] = (ushort)msg.data[2];
                        digitalStatus[3] = (ushort)msg.data[3];
                        // The same frame is reused with only the id changed, so the 0x103 request
                        // also carries data[0] = 0 and length 1.
                        waitForID = 0x103;
                        txMessage.id = 0x103;
                        this.SendIXMessage(txMessage);
                    }
                    if (msg.id == 0x103 && res == false)
                    {
                        temps[0] = 0;
                        temps[1] = 0;
                        temps[2] = 0;
                        temps[0] = (int)(msg.data[1] + msg.data[0] * 256);
                        temps[0] -= 56;
                        res = true;
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
            return res;
        }

        /// <summary>
        /// Walks the configuration pages in order: analog modes (state 1, reply 0x10B), digital
        /// modes (state 2, reply 0x205), then versions (state 4, reply 0x104), which ends with
        /// true. A step with no reply for 1000 ms is requested again, and the sixth such timeout
        /// over the whole call returns false.
        /// </summary>
        public bool RequestIXConfig(out ushort[] analogMode, out ushort[] digitalMode, out ushort[] frequencyMode, out string appVersion, out string bootVersion)
        {
            StdCanMessage txMessage;
            ushort state = 1;
            appVersion = "";
            bootVersion = "";
            analogMode = new ushort[8] { 0, 0, 0, 0, 0, 0, 0, 0 };
            digitalMode = new ushort[4] { 0, 0, 0, 0 };
            frequencyMode = new ushort[2] { 0, 0 };
            int error = 0;

            Stopwatch stopWatch = new Stopwatch();

            this.RequestPortConfig(state);
            stopWatch.Start();
            while (true)
            {
                if (stopWatch.ElapsedMilliseconds > 1000)
                {
                    this.RequestPortConfig(state);
                    stopWatch.Reset();
                    stopWatch.Start();
                    error++;
                    if (error > 5)
                    {
                        return false;
                    }
                }

                if (m_receiveQueue.Count > 0)
                {
                    txMessage = m_receiveQueue.Dequeue();
                    if (txMessage.id == 0x104)
                    {
                        // The app version comes from bytes 0 to 3 and the boot version from bytes
                        // 4 to 7, each written as decimal numbers joined by dots.
                        appVersion = "v" + txMessage.data[0] + "." + txMessage.data[1] + "." + txMessage.data[2] + "." + txMessage.data[3];
                        bootVersion = "v" + txMessage.data[4] + "." + txMessage.data[5] + "." + txMessage.data[6] + "." + txMessage.data[7];
                        return true;
                    }
                    else if ((txMessage.id == 0x10B) && (state == 1))
                    {
                        analogMode[0] = txMessage.data[0];
                        analogMode[1] = txMessage.data[1];
                        analogMode[2] = txMessage.data[2];
                        analogMode[3] = txMessage.data[3];
                        analogMode[4] = txMessage.data[4];
                        analogMode[5] = txMessage.data[5];
                        analogMode[6] = txMessage.data[6];
                        analogMode[7] = txMessage.data[7];
                        state++;
                        this.RequestPortConfig(state);
                        stopWatch.Reset();
                        stopWatch.Start();
                    }
                    else if ((txMessage.id == 0x205) && (state == 2))
                    {
                        digitalMode[0] = txMessage.data[0];
                        digitalMode[1] = txMessage.data[1];
                        digitalMode[2] = txMessage.data[2];
                        digitalMode[3] = txMessage.data[3];
                        state++;
                        // State 3 is stepped over, so the version request follows the digital
                        // modes directly.
                        if (state == 3)
                        {
                            state = 4;
                        }
                        this.RequestPortConfig(state);
                        stopWatch.Reset();
                        stopWatch.Start();
                    }
                    else if (txMessage.id == 0x209)
                    {
                        if (state == 3)
                        {
                            frequencyMode[0] = txMessage.data[0];
                            frequencyMode[1] = txMessage.data[1];
                            state++;
                            this.RequestPortConfig(state);
                            stopWatch.Reset();
                            stopWatch.Start();
                        }
                    }
                }
                else
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Sends the jump-to-app frame, waits 600 ms, sends the 0x555 frame and waits for a 0x701
        /// frame. It then reads object 0x100A from node 1, sends the jump-to-app frame again and
        /// waits 400 ms. The result always starts with "v", so a failed read gives "v?".
        /// </summary>
        public string ReadVersionFromBootAndGoBackToApp()
        {
            SendCANopenJumpToApp();
            Thread.Sleep(600);
            SendTestCanJumpToBoot();
            uint id = 0x1;
            string version = ReadSwVersionString(id);
            version = "v" + version;
            SendCANopenJumpToApp();
            Thread.Sleep(400);
            
            return version;

        }

        

        public void TestReadVersionFromBootAndGoBackToApp()
        {
            string version = ReadVersionFromBootAndGoBackToApp();
            Console.WriteLine("Read version of BOOT: {0}", version );
        }

        /// <summary>
        /// Reads CANopen object 0x100A, sub-index 0, from the given node by SDO upload. Returns "?"
        /// before Init or on any failure; otherwise returns the text cut at its first zero
        /// character.
        /// </summary>
        public string ReadSwVersionString(uint id = 1)
        {
            if (!canInitialized)
            {
                return "?";
            }
            uint index = 0x100A;
            uint subIndex = 0;
            uint size = 0;
            string resultString = string.Empty;
            uint intValue = 0;
            SENDRESULT result = RequestData(index, subIndex, id, ref size, out resultString, out intValue);
            string version = "?";
            if( result == SENDRESULT.RESULT_OK )
            {
                resultString = TrimZeroTerminator(resultString);
                version = ( ( resultString == null ) ? "?" : string.Format("{0}", resultString) );
            }
            return version;
        }

        /// <summary>
        /// Cuts the string at its first '\0', so "1.2" followed by zero characters gives "1.2". A
        /// string without one, and null, come back unchanged.
        /// </summary>
        public static string TrimZeroTerminator(string resultString)
        {
            if (resultString != null)
            {


                int indexOfZeroCharacter = resultString.IndexOf('\0');
                int cutOffIndex = indexOfZeroCharacter == -1 ? resultString.Length : (indexOfZeroCharacter < resultString.Length) ? indexOfZeroCharacter : resultString.Length;
                resultString = resultString.Substring(0, cutOffIndex);
            }
            return resultString;
        }

        /// <summary>
        /// Called on the supervision thread under thislock for each 0x559 frame. It records the
        /// reply against the request that caused it, then sends the next pending request. When none
        /// is left it clears the chain state and calls the ready action with the collected info's
        /// text. Frames that arrive with no chain active are ignored.
        /// </summary>
        void HandleRxDiagInfo(StdCanMessage rxMsg)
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

            StdCanMessage canMsgTx = GetPendingDiagRequest();

            if (canMsgTx != null)
            {
                if (m_aliveDiagRequestAction != null)
                {
                    m_aliveDiagRequestAction();
                }
                can.SendMessage(canMsgTx);
            }
            else
            {
                string refer = m_pendingDiagInfo.ToString();
                m_pendingDiagInfo = null;
                m_pendingDiagRequests = null;
                m_aliveDiagRequestAction = null;
                if (m_readyDiagRequestAction != null)
                {
                    m_readyDiagRequestAction(refer);
                    m_readyDiagRequestAction = null;
                }
                if (DiagnosticReqInfo.TraceOn)
                {
                    Console.WriteLine("DiagRequest Received");
                }
            }
        }

        List<StdCanMessage> m_pendingDiagRequests = null;
        DiagnosticReqInfo m_pendingDiagInfo = null;

        
        /// <summary>
        /// Takes the first queued request, remembers it as the one awaiting a reply, and removes
        /// it. An empty list is set to null so the chain reads as finished.
        /// </summary>
        StdCanMessage GetPendingDiagRequest()
        {
            if (m_pendingDiagRequests == null)
            {
                return null;
            }
            if (m_pendingDiagRequests.Count == 0)
            {
                m_pendingDiagRequests = null;
                return null;
            }

            StdCanMessage gotMsg = m_pendingDiagRequests[0];
            m_pendingTxReqCmd = gotMsg;
            m_pendingDiagRequests.RemoveAt(0);
            return m_pendingTxReqCmd;
        }

        
        

        /// <summary>
        /// Starts a chain of diagnostic requests built by DiagnosticReqCmdHelper and sends the
        /// first; HandleRxDiagInfo sends the rest, one reply at a time. A call made while a chain
        /// has been pending for less than 1500 ms is ignored; after that, a new chain replaces the
        /// old one.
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
            StdCanMessage canMsgTx = GetPendingDiagRequest();
            can.SendMessage(canMsgTx);

        }

        /// <summary>
        /// The request whose reply is expected next; HandleRxDiagInfo pairs each 0x559 frame with
        /// it.
        /// </summary>
        StdCanMessage m_pendingTxReqCmd = null;
        DiagRequestReadyAction m_readyDiagRequestAction = null;
        DiagRequestAliveAction m_aliveDiagRequestAction = null;
        Stopwatch m_diagRequestStopWatchPending = null;

        /// <summary>
        /// Sends an empty 0x555 frame and waits up to 900 ms for a 0x701 frame on the temporary
        /// interface; the wait result is not used.
        /// </summary>
        public void SendTestCanJumpToBoot()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage.id = 0x555;
            canMessage.length = 0x00;
            can.SendMessage(canMessage);
            WaitForMessage( 0x701 , 900 );
        }

        /// <summary>
        /// Reads from CanTemp in slices of a quarter of the timeout until a frame with the id
        /// arrives or time runs out, so for 900 ms each read waits at most 225 ms. Frames with
        /// other ids are consumed and dropped. A slice that starts just before the deadline can
        /// stretch the wait by up to one slice.
        /// </summary>
        private bool WaitForMessage(short id, uint timeout)
        {
            CanDriverInterface realCanInterface = this.CanTemp;
            long remaining_time = timeout;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            uint timeoutDevider = timeout / 4;
            StdCanMessage msg = new StdCanMessage();
            bool success;
            long ElapsedMillisec;
            do
            {
                success = realCanInterface.GetMessage(out msg, timeoutDevider);
                ElapsedMillisec = stopWatch.ElapsedMilliseconds;
                if (success)
                {
                    if (msg.id == id)
                    {
                        return true;
                    }
                }
            } while (ElapsedMillisec <= remaining_time);
            return false;
        }

        /// <summary>
        /// These senders put one fixed frame for id 0x601 on the bus and return without waiting for
        /// an answer.
        /// </summary>
        public void SendCANopenJumpToTestCan()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage = (StdCanMessage)"0x601 | 2B 07 30 00 36 15 00 00 |";
            can.SendMessage(canMessage);
        }

        public void SendCANopenJumpToBoot()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage = (StdCanMessage)"0x601 | 2F 51 1F 01 00 00 00 00 |";
            can.SendMessage(canMessage);
        }

        public void SendCANopenJumpToApp()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage = (StdCanMessage)"0x601 | 2F 51 1F 01 01 00 00 00 |";
            can.SendMessage(canMessage);
        }

        public void SendCANopenSetBaud1000()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage = (StdCanMessage)"0x601 | 2F 11 20 00 00 00 00 00 |";
            can.SendMessage(canMessage);
            System.Threading.Thread.Sleep(400);
        }

        /// <summary>
        /// Sends the same frame as SendCANopenSetBaud1000, waits 400 ms, then sends a second fixed
        /// frame, in that order.
        /// </summary>
        public void SendCANopenSetBaud1000AndRebootIx()
        {
            StdCanMessage canMessage = new StdCanMessage();
            canMessage = (StdCanMessage)"0x601 | 2F 11 20 00 00 00 00 00 |";
            StdCanMessage canMessage2 = new StdCanMessage();
            canMessage2 = (StdCanMessage)"0x601 | 2B 27 20 00 34 12 00 00 |";
            can.SendMessage(canMessage);
            System.Threading.Thread.Sleep(400);
            can.SendMessage(canMessage2);
        }

        /// <summary>
        /// Parameters handed to the load-test thread as one object.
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
        /// Outcome codes of the SDO routines: NOCAN before Init, TIMEOUT when the timer fired,
        /// ABORT on an abort frame, an unexpected reply or a refused start, INVALID for an
        /// unsupported size, and WRONGACK when a block acknowledge names the wrong sequence number.
        /// </summary>
        public enum SENDRESULT
        {
            RESULT_OK,
            RESULT_TIMEOUT,
            RESULT_ABORT,
            RESULT_NOCAN,
            RESULT_INVALID,
            RESULT_WRONGACK
        } ;

        /// <summary>
        /// States of BlockTransferServer: waiting for an initiate, receiving a block, and expecting
        /// the end frame.
        /// </summary>
        public enum downloadstate
        {
            WAITFORDOWNLOAD,
            DOWNLOADING,
            LASTMESSAGE
        } ;

        #region Drawing from Canopentool
        /// <summary>
        /// Client side of a CANopen SDO block upload from the given node. It sends the initiate
        /// with block size 127, reads the size from the reply, starts the upload, receives blocks
        /// of numbered frames and acknowledges each, then waits for the end frame. Received bytes
        /// are written as characters to a fixed output file. Each wait is bounded by a 6 s timer
        /// acting through running.
        /// </summary>
        public SENDRESULT BlockTransferUpload(uint index, uint subIndex, uint id, uint size, GetMoreData reader, StartBlockTransfer start)
        {
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage response = new StdCanMessage();
            uint bytes;
            int x;

            uint local_last_segment_len;

            //maximum nr of bytes that is stored in dynamic ram memory
            uint dram_mem = 0x7f;
            System.Timers.Timer timer;
            uint expectedbytes = 0;
            bool done = false;
            int re = 0;
            // The writer is closed on every return path after the initiate frame is sent.
            sw = new StreamWriter("c:\\tmp.xml");

            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }
            msg.id = (short)(0x600 + id);
            msg.length = 8;
            msg.data[0] = 0xA0;
            msg.data[1] = (byte)(index % 256);
            msg.data[2] = (byte)(index / 256);
            msg.data[3] = (byte)subIndex;
            // Byte 4 offers 127 frames per block, the most a 7-bit sequence number allows.
            msg.data[4] = (byte)dram_mem;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            // 0x580 + id is the node's SDO reply id, so only the node's answers reach the queue.
            waitForID = 0x580 + id;
            m_receiveQueue.Clear();

            can.SendMessage(msg);
            timer = new System.Timers.Timer();
            timer.Interval = 6000; //6 sec timeout
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            running = true;
            timeout = false;

            re = 1;
            while (re == 1 && running)
            {
                if (m_receiveQueue.Count > 0)
                {
                    response = m_receiveQueue.Dequeue();

                    // A reply of 0xC2 carries the size the node will send, in bytes 4 to 7, least
                    // significant first. A reply of 0xC6 carries the size in the same bytes and
                    // also announces CRC support.
                    if (response.data[0] == 0xC2 && response.data[1] == index % 256 && response.data[2] == index / 256 && response.data[3] == subIndex)
                    {
                        // Example: bytes 4 to 7 of E8 03 00 00 give 1000 bytes.
                        expectedbytes = response.data[4] + ((uint)response.data[5] << 8) + ((uint)response.data[6] << 16) + ((uint)response.data[7] << 24);
                        re = 0;
                    }

                    if (response.data[0] == 0xC6 && response.data[1] == index % 256 && response.data[2] == index / 256 && response.data[3] == subIndex)
                    {
                        expectedbytes = response.data[4] + ((uint)response.data[5] << 8) + ((uint)response.data[6] << 16) + ((uint)response.data[7] << 24);
                        re = 0;
                    }

                    // 0x80 is an SDO abort, meaning the node refused the upload.
                    if (response.data[0] == 0x80)
                    {
                        waitForID = INVALID_ID;
                        timer.Stop();
                        timer.Dispose();
                        sw.Close();
                        return SENDRESULT.RESULT_ABORT;
                    }
                }
                Thread.Sleep(1);

            }

            if (!running)
            {
                waitForID = INVALID_ID;
                timer.Stop();
                timer.Dispose();
                sw.Close();
                return SENDRESULT.RESULT_TIMEOUT;
            }

            // nr of segments
            x = (int)((expectedbytes + 7 * (dram_mem) - 1) / (7 * (dram_mem)));
            // remaining bytes in incomplete segment
            local_last_segment_len = (expectedbytes - 1) % 7 + 1;
            // Worked numbers for the counts above: 1000 bytes with 127-frame blocks of 7 bytes
            // (889 bytes) give x = (1000 + 888) / 889 = 2 blocks and a last frame of (999 % 7) + 1
            // = 5 bytes. 0xA3 then tells the node to start sending.
            msg.data[0] = 0xA3;
            msg.data[1] = 0;
            msg.data[2] = 0;
            msg.data[3] = 0;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            can.SendMessage(msg);

            for (int i = 0; i < x && running; i++)
            {
                bytes = 1;
                // bytes is the next expected sequence number. A frame with another number is
                // dropped without advancing, and a block ends after 127 frames or after a frame
                // with the 0x80 last-frame bit.
                while (bytes <= dram_mem && done == false && running)
                {
                    bool gotlock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(thislock, ref gotlock);
                        if (m_receiveQueue.Count > 0)
                        {
                            response = m_receiveQueue.Dequeue();
                            // Each received frame re-arms the 6 s timeout, so only a silent gap
                            // ends the upload.
                            timer.Interval = 6000; //6 sec timeout

                            timer.Start();
                            if ((response.data[0] & 0x80) == 0x80) //last segment (eom)
                            {
                                done = true;
                            }
                            if ((response.data[0] & 0x7f) == bytes)
                            {
                                // last message and last segment may have only partial data
                                int j;
                                if (done)
                                {
                                    // Only the final frame of the whole upload is cut to
                                    // local_last_segment_len; every other frame writes all 7
                                    // bytes.
                                    j = (int)local_last_segment_len;
                                }
                                else
                                {
                                    j = 7;
                                }

                                for (int k = 1; k <= j; k++)
                                {
                                    // Each byte is written as one char, so with the writer's
                                    // default UTF-8 encoding, values above 127 take two bytes in
                                    // the file.
                                    sw.Write((char)response.data[k]);
                                }
                                bytes++;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                        }


                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (gotlock) System.Threading.Monitor.Exit(thislock);
                    }

                }
                if ( !running )
                {
                    waitForID = INVALID_ID;
                    timer.Stop();
                    timer.Dispose();
                    sw.Close();
                    return SENDRESULT.RESULT_TIMEOUT;

                }

                // Block acknowledge: byte 1 holds the last sequence number received in order, and
                // byte 2 the block size offered for the next block.
                msg.data[0] = 0xA2;
                msg.data[1] = (byte)(bytes - 1);
                msg.data[2] = 127;
                msg.data[3] = 0;
                msg.data[4] = 0;
                msg.data[5] = 0;
                msg.data[6] = 0;
                msg.data[7] = 0;
                can.SendMessage(msg);
            }

            sw.Close();
            re = 1;
            while (re == 1 && running)
            {
                if (m_receiveQueue.Count > 0)
                {
                    response = m_receiveQueue.Dequeue();

                    if ((response.data[0] & 0xE5) == 0xC1)
                    {
                        re = 0;
                    }

                    if (response.data[0] == 0x80)
                    {
                        waitForID = INVALID_ID;
                        timer.Stop();
                        timer.Dispose();
                        return SENDRESULT.RESULT_ABORT;
                    }
                }
                Thread.Sleep(1);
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
        /// Client side of a CANopen SDO block download to the given node. It sends the initiate
        /// with the size and CRC support, reads the block size the node accepts, sends the data
        /// from reader in blocks of numbered frames, and checks each block acknowledge. Finally it
        /// sends the end frame with the CRC and waits for confirmation. start is called once before
        /// the first data byte, and a false return aborts.
        /// </summary>
        public SENDRESULT BlockTransfer(uint index, uint subIndex, uint id, uint size, GetMoreData reader, StartBlockTransfer start)
        {
            uint i;
            uint j;
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage response = new StdCanMessage();
            int re = 0;
            int r;
            int c;
            int x;

            uint local_last_segment_len;

            uint dram_mem = 0;
            System.Timers.Timer timer;

            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }
            msg.id = (short)(0x600 + id);
            msg.length = 8;
            // 0xC6 asks for a block download with CRC support and the size given in bytes 4 to 7,
            // least significant byte first.
            msg.data[0] = 0xC6;
            msg.data[1] = (byte)(index % 256);
            msg.data[2] = (byte)(index / 256);
            msg.data[3] = (byte)subIndex;
            msg.data[4] = (byte)(size & 0xff);
            msg.data[5] = (byte)((size >> 8) & 0xff);
            msg.data[6] = (byte)((size >> 16) & 0xff);
            msg.data[7] = (byte)((size >> 24) & 0xff);
            waitForID = 0x580 + id;
            m_receiveQueue.Clear();

            can.SendMessage(msg);
            timer = new System.Timers.Timer();
            timer.Interval = 5000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            running = true;
            timeout = false;

            re = 1;
            bool crcacknowledged = false;
            // Reports 0 percent before the node has answered.
            m_updateProgress(0);
            while (re == 1 && running)
            {
                bool gotlock = false;
                try
                {
                    System.Threading.Monitor.Enter(thislock, ref gotlock);
                    {
                        if (m_receiveQueue.Count > 0)
                        {
                            // Data[4] holds the block size accepted by the node
                            response = m_receiveQueue.Dequeue();
                            if (response.data[0] == 0xA4 && response.data[1] == (index % 256) && response.data[2] == (index / 256) && response.data[3] == subIndex)
                            {
                                // A 0xA4 reply means the node will check the CRC, so the end frame
                                // carries it.
                                dram_mem = response.data[4];
                                crcacknowledged = true;
                                re = 0;
                            }

                            // If response.data[0] == 0xA0 then CRC is not supported by slave
                            if (response.data[0] == 0xA0 && response.data[1] == (index % 256) && response.data[2] == (index / 256) && response.data[3] == subIndex)
                            {
                                dram_mem = response.data[4];
                                crcacknowledged = false;
                                re = 0;
                            }

                            if (response.data[0] == 0x80)
                            {
                                waitForID = INVALID_ID;
                                timer.Stop();
                                timer.Dispose();
                                return SENDRESULT.RESULT_ABORT;
                            }

                        }
                    }
                }
                finally
                {
                    // Ensure that the lock is released.
                    if (gotlock) System.Threading.Monitor.Exit(thislock);
                }
                Thread.Sleep(1);
            }

            if (!running)
            {
                waitForID = INVALID_ID;
                timer.Stop();
                timer.Dispose();
                return SENDRESULT.RESULT_TIMEOUT;
            }
            // The timer is stopped while data is sent, so sending a block has no time limit; it is
            // re-armed for each acknowledge wait.
            timer.Stop();

            // nr of segments
            x = (int)((size + 7 * dram_mem - 1) / (7 * dram_mem));
            // complete data frames
            c = (int)((size + 6) / 7);
            // data frames in the last segment
            r = ((c - 1) % (int)dram_mem) + 1;
            // remaining bytes in the last data frame
            local_last_segment_len = (size - 1) % 7 + 1;

            // Worked numbers: 100 bytes with a block size of 127 give x = (100 + 888) / 889 = 1
            // block, c = 106 / 7 = 15 frames, r = (14 % 127) + 1 = 15 frames in the last block,
            // and a last frame of (99 % 7) + 1 = 2 bytes; 14 full frames plus one of 2 bytes make
            // 100. The CRC is reset here so it covers exactly this transfer's bytes.
            setCrc(0);
            if (!start())
            {
                timer.Dispose();
                return SENDRESULT.RESULT_ABORT;
            }

            for (i = 1; i <= x; i++)
            {
                // Progress for block i of x is i * 100 / x, reported before that block is sent.
                m_updateProgress((uint)((i * 100) / x));
                for (j = 1; j <= dram_mem; j++)
                {
                    // The last frame of the transfer sets bit 7 of the sequence byte. It carries
                    // only local_last_segment_len data bytes, and the rest of the frame keeps
                    // bytes from the previous frame.
                    if (i == x && j == r)
                    {
                        msg.data[0] = (byte)(j + 128);
                        for (int k = 1; k <= local_last_segment_len; k++)
                        {
                            msg.data[k] = (byte)reader();
                            calculateCrc(msg.data[k]);
                        }
                        // j is advanced before the break so that, just as a full block ends with j
                        // = dram_mem + 1, the acknowledge check below compares against j - 1, the
                        // last sequence number sent.
                        j++;
                        can.SendMessage(msg);
                        break;
                    }
                    else
                    {
                        msg.data[0] = (byte)j;
                        for (int k = 1; k <= 7; k++)
                        {
                            msg.data[k] = (byte)reader();
                            calculateCrc(msg.data[k]);
                        }
                    }
                    can.SendMessage(msg);
                }

                //wait for ack
                re = 1;
                timer.Interval = 5000;
                timer.Start();
                while (re == 1 && running)
                {
                    bool gotlock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(thislock, ref gotlock);

                        if (m_receiveQueue.Count > 0)
                        {
                            response = m_receiveQueue.Dequeue();
                            if (response.data[0] == 0xA2)
                            {
                                // The node must report the last sequence number sent; any other
                                // value fails with WRONGACK. Any reply other than 0xA2 ends the
                                // transfer as an abort.
                                if (response.data[1] != j - 1)
                                {
                                    waitForID = INVALID_ID;
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_WRONGACK;
                                }
                                re = 0;
                            }
                            else
                            {
                                if (response.data[0] == 0x80)
                                {
                                    waitForID = INVALID_ID;
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_ABORT;
                                }
                                else
                                {
                                    timer.Stop();
                                    timer.Dispose();
                                    return SENDRESULT.RESULT_ABORT;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Ensure that the lock is released.
                        if (gotlock) System.Threading.Monitor.Exit(thislock);
                    }
                    Thread.Sleep(1);
                }

                if (!running)
                {
                    waitForID = INVALID_ID;
                    timer.Stop();
                    timer.Dispose();
                    return SENDRESULT.RESULT_TIMEOUT;
                }

            }

            // End frame: 193 is 0xC1, and bits 2 to 4 hold the number of unused bytes in the last
            // frame. With 2 bytes used, 7 - 2 = 5, giving 193 + 20 = 213 (0xD5).
            msg.data[0] = (byte)(193 + ((7 - local_last_segment_len) << 2));
            if (crcacknowledged)
            {
                // The CRC goes low byte first; without CRC support the field is sent as zero.
                msg.data[1] = (byte)(crc & 255);
                msg.data[2] = (byte)(crc >> 8);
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
            re = 1;
            while (re == 1 && running)
            {
                bool gotlock = false;
                try
                {
                    System.Threading.Monitor.Enter(thislock, ref gotlock);
                    {
                        if (m_receiveQueue.Count > 0)
                        {

                            response = m_receiveQueue.Dequeue();

                            // 0xA1 confirms the end of the download.
                            if (response.data[0] == 0xA1)
                            {
                                re = 0;
                            }

                            if (response.data[0] == 0x80)
                            {
                                waitForID = INVALID_ID;
                                timer.Stop();
                                timer.Dispose();
                                return SENDRESULT.RESULT_ABORT;
                            }
                        }
                    }
                }
                finally
                {
                    // Ensure that the lock is released.
                    if (gotlock) System.Threading.Monitor.Exit(thislock);
                }
                Thread.Sleep(1);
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
        /// Returns 0 on every call.
        /// </summary>
        public byte GetBlockTransferData()
        {
            byte data = 0;
            return data;
        }
        #endregion

        /// <summary>
        /// Server side of a CANopen SDO block download for node myid, run on its own thread. It
        /// listens on 0x600 + id, answers an initiate with a block size of 5, and acknowledges
        /// every full block and the last block. On the end frame it compares the counted bytes with
        /// the announced size, answering 0xA1 on a match and an abort otherwise.
        /// </summary>
        public void BlockTransferServer(object myid)
        {
            ulong expectedbytes = 0;
            uint crpos = 0;
            int lastpacksize;
            // Frames per block offered to the client; the client numbers the frames 1 to 5 in each
            // block.
            uint UnitPacketCount = 5;
            uint packcounter = 1;
            StdCanMessage msg = new StdCanMessage();
            StdCanMessage response = new StdCanMessage();
            uint id = (uint)myid;
            downloadstate state = downloadstate.WAITFORDOWNLOAD;
            msg.id = (short)(0x580 + id);
            msg.length = 8;

            if (!canInitialized)
            {
                return;
            }
            bool gotlock = false;
            try
            {
                System.Threading.Monitor.Enter(thislock, ref gotlock);
                m_receiveQueue.Clear();
                // Requests to this node arrive on 0x600 + id. Clearing the queue and setting the
                // filter under the lock keeps the supervision thread from adding a frame between
                // the two steps.
                waitForID = 0x600 + id;
            }
            finally
            {
                //Ensure that the lock is released.
                if (gotlock) System.Threading.Monitor.Exit(thislock);
            }

            while (blockserverrunning)
            {

                if (m_receiveQueue.Count > 0)
                {

                    gotlock = false;
                    try
                    {
                        System.Threading.Monitor.Enter(thislock, ref gotlock);
                        response = m_receiveQueue.Dequeue();
                    }
                    finally
                    {
                        if (gotlock) System.Threading.Monitor.Exit(thislock);
                    }
                    switch (state)
                    {
                        case downloadstate.WAITFORDOWNLOAD:
                            //Block transfer download initiator
                            if (response.data[0] == 0xC2)
                            {
                                // The announced size comes from bytes 4 to 7, least significant
                                // first. The reply echoes the index and sub-index bytes and offers
                                // UnitPacketCount frames per block.
                                expectedbytes = (ulong)(response.data[4] + (response.data[5] << 8) + (response.data[6] << 16) + (response.data[7] << 24));
                                msg.data[0] = 0xA0;
                                msg.data[1] = response.data[1];
                                msg.data[2] = response.data[2];
                                msg.data[3] = response.data[3];
                                msg.data[4] = (byte)UnitPacketCount;
                                msg.data[5] = 0;
                                msg.data[6] = 0;
                                msg.data[7] = 0;
                                can.SendMessage(msg);
                                packcounter = 1;
                                crpos = 0;
                                state = downloadstate.DOWNLOADING;
                            }
                            else
                            {
                                SendAbortMessage(id);
                            }
                            break;
                        case downloadstate.DOWNLOADING:
                            // Each frame that arrives in order adds 7 to crpos, and the unused
                            // bytes of the last frame are subtracted at the end. A frame out of
                            // sequence causes an abort and a return to waiting.
                            if ((response.data[0] & 0x7f) == packcounter)
                            {
                                crpos = crpos + 7;
                                if ((response.data[0] & 0x80) != 0) // if its the last packet in the segment
                                {
                                    state = downloadstate.LASTMESSAGE;
                                    msg.data[0] = 0xA2;
                                    msg.data[1] = (byte)packcounter;
                                    msg.data[2] = (byte)UnitPacketCount;
                                    msg.data[3] = 0;
                                    msg.data[4] = 0;
                                    msg.data[5] = 0;
                                    msg.data[6] = 0;
                                    msg.data[7] = 0;
                                    can.SendMessage(msg);
                                    break;
                                }
                                if (packcounter == UnitPacketCount)
                                {
                                    // After frame 5 the block is acknowledged and the counter
                                    // wraps: it is set to 0 here and raised to 1 below, ready for
                                    // the next block's first frame.
                                    packcounter = 0;
                                    msg.data[0] = 0xA2;
                                    msg.data[1] = (byte)UnitPacketCount;
                                    msg.data[2] = (byte)UnitPacketCount;
                                    msg.data[3] = 0;
                                    msg.data[4] = 0;
                                    msg.data[5] = 0;
                                    msg.data[6] = 0;
                                    msg.data[7] = 0;
                                    can.SendMessage(msg);
                                }
                                packcounter = packcounter + 1;
                            }
                            else
                            {
                                SendAbortMessage(id);
                                state = downloadstate.WAITFORDOWNLOAD;
                            }

                            break;
                        case downloadstate.LASTMESSAGE:
                            //End initiator block transfer
                            if ((response.data[0] & 0xE3) == 0xC1)
                            {
                                // Example: 12 bytes arrive as two frames, making crpos 14. The end
                                // frame 0xC9 has (0xC9 & 0x1C) >> 2 = 2 unused bytes, so crpos
                                // becomes 12 and matches the announced size.
                                lastpacksize = (int)((response.data[0] & 0x1c) >> 2);
                                crpos = crpos - (uint)lastpacksize;
                                //verification of packet integrity
                                if (crpos == expectedbytes)
                                {
                                    //ack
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
                        default:
                            break;
                    }
                }

                // The 10 ms pause runs after every pass, so at most about 100 frames per second
                // are taken from the queue.
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Sends an abort frame (0x80, all other bytes zero) on 0x600 + id.
        /// </summary>
        public void SendAbortMessage(uint id)
        {
            StdCanMessage msg = new StdCanMessage();
            msg.length = 8;
            msg.id = (short)(0x600 + id);
            msg.data[0] = 0x80;
            msg.data[1] = 0;
            msg.data[2] = 0;
            msg.data[3] = 0;
            msg.data[4] = 0;
            msg.data[5] = 0;
            msg.data[6] = 0;
            msg.data[7] = 0;
            can.SendMessage(msg);
        }


        /// <summary>
        /// Expedited SDO write of 1, 2 or 4 bytes to the given node, value least significant byte
        /// first, waiting up to 2 s for the answer. Size 8 sends a 0xC2 frame carrying the number 8
        /// and no data instead. Other sizes return RESULT_INVALID without sending.
        /// </summary>
        public SENDRESULT WriteData(uint index, uint subIndex, uint id, uint size, uint data)
        {
            StdCanMessage canMsgTx = new StdCanMessage();
            StdCanMessage canMsgRx = new StdCanMessage();

            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }

            switch (size)
            {
                case 1:
                    // 0x2F, 0x2B and 0x23 are the CANopen expedited download commands for 1, 2 and
                    // 4 bytes.
                    canMsgTx.data[0] = 0x2F;
                    canMsgTx.data[4] = (byte)(data & 0xff);
                    break;
                case 2:
                    canMsgTx.data[0] = 0x2B;
                    canMsgTx.data[4] = (byte)(data & 0xff);
                    canMsgTx.data[5] = (byte)((data >> 8) & 0xff);
                    break;
                case 4:
                    canMsgTx.data[0] = 0x23;
                    canMsgTx.data[4] = (byte)(data & 0xff);
                    canMsgTx.data[5] = (byte)((data >> 8) & 0xff);
                    canMsgTx.data[6] = (byte)((data >> 16) & 0xff);
                    canMsgTx.data[7] = (byte)((data >> 24) & 0xff);
                    break;
                case 8:
                    canMsgTx.data[0] = 0xC2;
                    canMsgTx.data[4] = (byte)(size % 256);
                    canMsgTx.data[5] = (byte)(size / 256);
                    canMsgTx.data[6] = (byte)(0);
                    canMsgTx.data[7] = (byte)(0);
                    break;
                default:
                    return SENDRESULT.RESULT_INVALID;

            }
            canMsgTx.id = (short)(0x600 + id);


            canMsgTx.data[1] = (byte)(index % 256);
            canMsgTx.data[2] = (byte)(index / 256);
            canMsgTx.data[3] = (byte)subIndex;
            canMsgTx.length = 8;
            bool gotlock = false;
            try
            {
                System.Threading.Monitor.Enter(thislock, ref gotlock);
                {
                    // The filter is set and the queue emptied under the lock before sending, so
                    // only answers to this request are seen.
                    waitForID = 0x580 + id;
                    m_receiveQueue.Clear();
                }
            }
            finally
            {
                //Ensure that the lock is released.
                if (gotlock) System.Threading.Monitor.Exit(thislock);
            }
            can.SendMessage(canMsgTx);

            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            running = true;
            timeout = false;
            while (running)
            {
                bool lockg = false;

                try
                {
                    System.Threading.Monitor.Enter(thislock, ref lockg);
                    if (m_receiveQueue.Count > 0)
                    {
                        canMsgRx = m_receiveQueue.Dequeue();
                        if (canMsgRx.data[0] == 0x80)
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_ABORT;
                        }
                        // 0x60 with a matching index and sub-index confirms the write; 0xA0 with
                        // matching fields is also taken as success.
                        if (canMsgRx.data[0] == 0x60 && canMsgRx.data[1] == canMsgTx.data[1] && canMsgRx.data[2] == canMsgTx.data[2] && canMsgRx.data[3] == canMsgTx.data[3])
                        {
                            waitForID = INVALID_ID;
                            timer.Stop();
                            timer.Dispose();
                            return SENDRESULT.RESULT_OK;
                        }
                        if (canMsgRx.data[0] == 0xA0 && canMsgRx.data[1] == canMsgTx.data[1] && canMsgRx.data[2] == canMsgTx.data[2] && canMsgRx.data[3] == canMsgTx.data[3])
                        {
                            timer.Stop();
                            timer.Dispose();
                            waitForID = INVALID_ID;
                            return SENDRESULT.RESULT_OK;
                        }
                    }
                }
                finally
                {
                    // Ensure that the lock is released.
                    if (lockg) System.Threading.Monitor.Exit(thislock);
                }
                System.Threading.Thread.Sleep(1);
            }
            timer.Stop();
            timer.Dispose();
            waitForID = INVALID_ID;
            return SENDRESULT.RESULT_TIMEOUT;
        }

        /// <summary>
        /// Overloads that supply the unused out values and forward to the full RequestData.
        /// </summary>
        public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString)
        {
            byte[] bytes;
            return RequestData(index, subIndex, id, ref size, out resultString, out bytes);
        }

        public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString, out uint intValue)
        {
            byte[] bytes;
            intValue = 0;
            SENDRESULT retVal = RequestData(index, subIndex, id, ref size, out resultString, out bytes, out intValue);
            return retVal;
        }

        public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString, out byte[] bytes)
        {
            uint retValDummy;
            SENDRESULT retVal = RequestData(index, subIndex, id, ref size, out resultString, out bytes, out retValDummy);
            return retVal;
        }

        

        /// <summary>
        /// SDO upload from the given node. An expedited answer has 1, 2 or 4 bytes in bytes 4 to 7,
        /// returned as hex text, as bytes and as intValue. A segmented answer has 7-byte segments
        /// appended as characters to resultString. size returns the byte count. The whole exchange
        /// must finish within the 2 s timer, which is not re-armed per segment.
        /// </summary>
        public SENDRESULT RequestData(uint index, uint subIndex, uint id, ref uint size, out string resultString, out byte[] bytes, out uint intValue)
        {

            intValue = 0;
            System.Timers.Timer timer;
            bool segmentedTransfer = false;
            bool msgAvail = false;
            resultString = "";
            // bytes always has four entries, so callers read only the first size of them for
            // expedited answers; segmented answers leave it zeroed.
            bytes = new byte[4];
            if (!canInitialized)
            {
                return SENDRESULT.RESULT_NOCAN;
            }
            SENDRESULT retVal = SENDRESULT.RESULT_OK;

            StdCanMessage canMsgTx = new StdCanMessage();
            StdCanMessage canMsgRx = new StdCanMessage();

            // Cob-ID = 600h + node-id
            canMsgTx.id = (short)(0x600 + id);
            canMsgTx.data[0] = 0x40;
            canMsgTx.data[1] = (byte)(index % 256);
            canMsgTx.data[2] = (byte)(index / 256);
            canMsgTx.data[3] = (byte)subIndex;
            canMsgTx.data[4] = 0;
            canMsgTx.data[5] = 0;
            canMsgTx.data[6] = 0;
            canMsgTx.data[7] = 0;
            canMsgTx.length = 8;

            StringBuilder builder = new StringBuilder();
            bool gotlock = false;
            try
            {
                System.Threading.Monitor.Enter(thislock, ref gotlock);
                {

                    m_receiveQueue.Clear();
                    waitForID = 0x580 + id;
                }
            }
            finally
            {
                //Ensure that the lock is released.
                if (gotlock) System.Threading.Monitor.Exit(thislock);
            }

            // With index 0 no request is sent: the routine only listens, and copies the index and
            // sub-index of the first received frame into the template so the matching tests below
            // compare against them.
            if (index != 0)
            {
                can.SendMessage(canMsgTx);
            }
            timer = new System.Timers.Timer();
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimedEvent);
            running = true;
            timeout = false;
            toggleBit = false;
            // size is output only; the value passed in is discarded.
            size = 0;

            while (running)
            {
                msgAvail = false;

                bool gotlock3 = false;
                try
                {
                    System.Threading.Monitor.Enter(thislock, ref gotlock3);
                    if (m_receiveQueue.Count > 0)
                    {
                        canMsgRx = m_receiveQueue.Dequeue();
                        msgAvail = true;
                        if (index == 0)
                        {
                            canMsgTx.data[1] = canMsgRx.data[1];
                            canMsgTx.data[2] = canMsgRx.data[2];
                            canMsgTx.data[3] = canMsgRx.data[3];
                        }
                    }
                }
                finally
                {
                    // Ensure that the lock is released.
                    if (gotlock3)
                        System.Threading.Monitor.Exit(thislock);
                }

                if (msgAvail)
                {
                    if (segmentedTransfer)
                    {
                        {
                            char[] responseData = new char[7];
                            // Segment header: bit 0 marks the final segment, and bits 1 to 3 count
                            // the unused bytes. A 10-byte answer arrives as 7 bytes then 3 (n =
                            // 4), so size becomes 10, while resultString receives all 14
                            // characters, including the 4 unused ones.
                            uint c = (canMsgRx.data[0] & 1u);
                            uint n = (uint)((canMsgRx.data[0] >> 1) & 0x7);
                            size = size + (7 - n);
                            responseData[0] = (char)canMsgRx.data[1];
                            responseData[1] = (char)canMsgRx.data[2];
                            responseData[2] = (char)canMsgRx.data[3];
                            responseData[3] = (char)canMsgRx.data[4];
                            responseData[4] = (char)canMsgRx.data[5];
                            responseData[5] = (char)canMsgRx.data[6];
                            responseData[6] = (char)canMsgRx.data[7];
                            builder.Append(responseData);
                            if (c == 1)
                            {
                                running = false;
                                break;
                            }
                            // Further segment requests alternate between 0x60 and 0x70. The first
                            // one, sent after the 0x41 answer, used 0x60, so the toggle turns true
                            // for the second.
                            toggleBit = ! toggleBit;
                            if (toggleBit)
                            {
                                canMsgTx.data[0] = 0x70;
                            }
                            else
                            {
                                canMsgTx.data[0] = 0x60;
                            }
                            canMsgTx.data[1] = 0;
                            canMsgTx.data[2] = 0;
                            canMsgTx.data[3] = 0;
                            canMsgTx.data[4] = 0;
                            canMsgTx.data[5] = 0;
                            canMsgTx.data[6] = 0;
                            canMsgTx.data[7] = 0;
                            canMsgTx.length = 8;

                            can.SendMessage(canMsgTx);
                        }
                    }
                    else
                    {
                        {
                            // An abort ends the upload with the text "Error - SDO abort received"
                            // in resultString.
                            if (canMsgRx.data[0] == 0x80)
                            {
                                builder.Append("Error - SDO abort received");
                                size = 0;
                                retVal = SENDRESULT.RESULT_ABORT;
                                running = false;
                            }

                            // 0x4F, 0x4B and 0x43 are expedited answers holding 1, 2 and 4 bytes,
                            // and each counts only if it echoes the requested index and sub-index.
                            // For 0x43 with data E8 03 00 00, intValue is 1000 and the text is
                            // "0x3e8".
                            if (canMsgRx.data[0] == 0x4f)
                            {
                                if (canMsgRx.data[1] == canMsgTx.data[1])
                                {
                                    if (canMsgRx.data[2] == canMsgTx.data[2])
                                    {
                                        if (canMsgRx.data[3] == canMsgTx.data[3])
                                        {
                                            uint dataInt = canMsgRx.data[4];
                                            builder.Append("0x" + Convert.ToString((long)dataInt, 16));
                                            size = 1;
                                            bytes[0] = canMsgRx.data[4];
                                            intValue = dataInt;
                                            running = false;
                                        }
                                    }
                                }
                            }


                            if (canMsgRx.data[0] == 0x4b)
                            {

                                if (canMsgRx.data[1] == canMsgTx.data[1])
                                {
                                    if (canMsgRx.data[2] == canMsgTx.data[2])
                                    {
                                        if (canMsgRx.data[3] == canMsgTx.data[3])
                                        {
                                            uint dataInt1;
                                            dataInt1 = canMsgRx.data[4] + ((uint)canMsgRx.data[5] << 8);
                                            builder.Append("0x" + Convert.ToString((long)dataInt1, 16));
                                            size = 2;
                                            bytes[0] = canMsgRx.data[4];
                                            bytes[1] = canMsgRx.data[5];
                                            intValue = dataInt1;
                                            running = false;
                                        }
                                    }
                                }
                            }

                            if (canMsgRx.data[0] == 0x43)
                            {
                                if (canMsgRx.data[1] == canMsgTx.data[1])
                                {
                                    if (canMsgRx.data[2] == canMsgTx.data[2])
                                    {
                                        if (canMsgRx.data[3] == canMsgTx.data[3])
                                        {
                                            uint dataInt2;
                                            dataInt2 = canMsgRx.data[4] + ((uint)canMsgRx.data[5] << 8) + ((uint)canMsgRx.data[6] << 16) + ((uint)canMsgRx.data[7] << 24);
                                            builder.Append("0x" + Convert.ToString((long)dataInt2, 16));
                                            size = 4;
                                            bytes[0] = canMsgRx.data[4];
                                            bytes[1] = canMsgRx.data[5];
                                            bytes[2] = canMsgRx.data[6];
                                            bytes[3] = canMsgRx.data[7];
                                            intValue = dataInt2;
                                            running = false;
                                        }
                                    }
                                }
                            }

                            // 0x41 starts a segmented answer. The announced size in bytes 4 to 7
                            // is not used, and the first segment is requested with 0x60.
                            if (canMsgRx.data[0] == 0x41)
                            {
                                if (canMsgRx.data[1] == canMsgTx.data[1])
                                {
                                    if (canMsgRx.data[2] == canMsgTx.data[2])
                                    {
                                        if (canMsgRx.data[3] == canMsgTx.data[3])
                                        {
                                            canMsgTx.data[0] = 0x60;
                                            canMsgTx.data[1] = 0;
                                            canMsgTx.data[2] = 0;
                                            canMsgTx.data[3] = 0;
                                            canMsgTx.data[4] = 0;
                                            canMsgTx.data[5] = 0;
                                            canMsgTx.data[6] = 0;
                                            canMsgTx.data[7] = 0;
                                            canMsgTx.length = 8;

                                            can.SendMessage(canMsgTx);
                                            segmentedTransfer = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if(running)
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            // The filter is reset on every exit, and a fired timer overrides the result with
            // RESULT_TIMEOUT.
            waitForID = INVALID_ID;
            if (timeout)
            {
                retVal = SENDRESULT.RESULT_TIMEOUT;
            }
            timer.Stop();
            timer.Dispose();
            resultString = builder.ToString();
            return retVal;
        }


        // Specify what you want to happen when the Elapsed event is raised.
        private void OnTimedEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread when any SDO timer elapses and stops whichever SDO loop
            // is waiting. The timer repeats until stopped, so it keeps clearing running until it
            // is disposed.
            running = false;
            timeout = true;
        }

        /// <summary>
        /// Starts BlockTransferServer on a new thread for node id; returns false before Init.
        /// </summary>
        public bool StartBlockTransferServer(uint id)
        {
            if (!canInitialized)
            {
                return false;
            }
            blockserverrunning = true;
            blockServerThread = new Thread(new ParameterizedThreadStart(this.BlockTransferServer));
            blockServerThread.Start(id);
            return true;
        }

        public void StopBlockTransferServer()
        {
            if (blockserverrunning)
            {
                blockserverrunning = false;
                blockServerThread.Join();
            }
        }

        /// <summary>
        /// Starts LoadTest on its own thread; returns false before Init.
        /// </summary>
        public bool StartLoadTest(List<uint> cobids, uint messages, uint id, uint sleep, uint datasize)
        {
            LoadTestInfo info = new LoadTestInfo();
            info.id = id;
            info.messages = messages;
            info.cobidlist = cobids;
            info.sleep = sleep;
            info.datasize = datasize;
            if (!canInitialized)
            {
                return false;
            }
            loadTestRunning = true;
            loadTestThread = new Thread(new ParameterizedThreadStart(this.LoadTest));
            loadTestThread.Start(info);
            return true;
        }

        public void StopLoadTest()
        {
            if (loadTestRunning)
            {
                loadTestRunning = false;
                loadTestThread.Join();
            }
        }

        /// <summary>
        /// Floods the bus: each round sends one frame to every COB-ID in the list, then sleeps.
        /// Bytes 0 and 1 carry a 16-bit counter, high byte first, that rises per frame and wraps
        /// after 65535. A message count of 0 means run until StopLoadTest. A failed send is retried
        /// every 1 ms until it succeeds or the test stops, and LoadTestFinishedCallback is called
        /// at the end on this thread.
        /// </summary>
        public void LoadTest(object data)
        {
            ushort count = 0;
            uint maxmessages = ((LoadTestInfo)data).messages;
            uint id = ((LoadTestInfo)data).id;
            uint sleep = ((LoadTestInfo)data).sleep;
            uint size = ((LoadTestInfo)data).datasize;
            List<uint> cobids = ((LoadTestInfo)data).cobidlist;
            StdCanMessage canmsg = new StdCanMessage();
            canmsg.data[0] = 0;
            canmsg.data[1] = 0;
            canmsg.data[2] = 0;
            canmsg.data[3] = 0;
            canmsg.data[4] = 0;
            canmsg.data[5] = 0;
            canmsg.data[6] = 0;
            canmsg.data[7] = 0;
            // datasize sets the frame length; only the first two bytes change between frames.
            canmsg.length = (short)size;

            for (int i = 0; ((i < maxmessages) || (maxmessages == 0)) && loadTestRunning; i++)
            {
                for (int c = 0; c < cobids.Count; c++)
                {
                    canmsg.data[0] = (byte)(count / 256);
                    canmsg.data[1] = (byte)(count % 256);
                    count++;
                    canmsg.id = (short)cobids[c];
                    bool retval;
                    do
                    {

                        retval = can.SendMessage(canmsg);
                        if (!retval)
                        {
                            Thread.Sleep(1); // wait and retry
                        }
                    } while (!retval && loadTestRunning);
                }
                Thread.Sleep((int)sleep);

            }
            loadTestRunning = false;
            if (LoadTestFinishedCallback != null)
            {
                LoadTestFinishedCallback();
            }
        }

        /// <summary>
        /// Receive loop of the supervision thread. It reads each frame from the driver with a 1000
        /// ms wait, reports heartbeat ids 0x701 to 0x77F to NmtStateCallback with the node id and
        /// state byte, and reports ids 0x81 to 0xFE to EmcyCallback. It passes 0x559 frames to
        /// HandleRxDiagInfo and queues frames whose id equals waitForID. All callbacks run on this
        /// thread.
        /// </summary>
        public void Supervision()
        {
            StdCanMessage msg = new StdCanMessage();
            // The queue is created here, so every user of m_receiveQueue depends on this thread
            // having started.
            m_receiveQueue = new Queue<StdCanMessage>();
            while (supervisionRunning)
            {
                for (int i = 0; i < 100 && supervisionRunning; i++)
                {
                    if (can.GetMessage(out msg, 1000))
                    {
                        if (msg.id > 0x700 && msg.id <= 0x77F && NmtStateCallback != null)
                        {
                            NmtStateCallback(msg.id - 0x700, msg.data[0]);
                        }

                        if (msg.id > 0x80 && msg.id < 0xFF && EmcyCallback != null)
                        {
                            // The error code is read from bytes 0 and 1, high byte first, the
                            // register from byte 2, and the user value from bytes 3 to 6, high
                            // byte first; byte 7 is not used.
                            long code = msg.data[1] + ((long)msg.data[0] << 8);
                            long register = (long)msg.data[2];
                            long userdefined = (msg.data[3] << 24) + (msg.data[4] << 16) + (msg.data[5] << 8) + msg.data[6];
                            EmcyCallback((int)(msg.id - 0x80), code, register, userdefined);
                        }


                        bool gotlock = false;
                        try
                        {
                            System.Threading.Monitor.Enter(thislock, ref gotlock);
                            {
                                // Diagnostic replies are handled under the lock as well, so
                                // HandleRxDiagInfo does not overlap a routine that is changing the
                                // queue or filter.
                                if (msg.id == 0x559)
                                {
                                    HandleRxDiagInfo(msg);
                                }

                                // waitForID is read under the same lock that WriteData,
                                // RequestData and the block server hold when they set it.
                                if (msg.id == (int)waitForID)
                                {
                                    m_receiveQueue.Enqueue(msg);
                                }
                            }
                        }
                        finally
                        {
                            if (gotlock) System.Threading.Monitor.Exit(thislock);
                        }
                    }
                }
                // A 1 ms pause follows each batch of 100 receive attempts. supervisionRunning is
                // checked before every attempt, so Close waits at most about one receive timeout.
                Thread.Sleep(1);
            }
        }
    }

}
