/*
 * Puts a logging layer between CAN driver users and a real CAN driver. The static
 * MessageConsoleLog exposes one lazily created CanDriverInterfaceForLogging, and its RealInterface
 * must be set through CanInterface before Init, Close, SendMessage or GetMessage can do anything
 * except return false. Each message that is sent or received without error goes through
 * PutMsgToConsoleLog. That method applies the on/off flags and an ID filter, copies the message to
 * the conformance test window when that window is logging, and writes a fixed-width console line
 * with a run counter, timestamps, direction, length, ID and data bytes. Received messages are also
 * forwarded to any temporary short-session interfaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;



namespace CANopentool
{

    public static class MessageConsoleLog
    {
        /// <summary>
        /// These are tests only. Just for trying. 
        /// </summary>
        private static bool TestIsOn = false;




        #region Public methods

        public static void StartLoggingCanMessages()
        {
            Console.WriteLine("\r\n\r\n\r\n    =========== CAN MESSAGE LOOGING RX/TX WILL COME IN THIS CONSOLE WINDOW: ===========  \r\n\r\n");
            TestIt();
        }

        /// <summary>
        /// Forwards to the nested static flag; setting it to true also switches on
        /// hardware-feedback logging through the nested setter.
        /// </summary>
        public static bool IsMsgLoggingOn
        {
            get
            {
                return CanDriverInterfaceForLogging.IsMsgLoggingOn;
            }
            set
            {
                CanDriverInterfaceForLogging.IsMsgLoggingOn = value;
            }
        }

        /// <summary>
        /// Off until set; while off, the IDs listed in IsMessageLoggingBlockedByFilter are kept off
        /// the console.
        /// </summary>
        public static bool IsHfMsgLoggingOn
        {
            get
            {
                return CanDriverInterfaceForLogging.IsHfMsgLoggingOn;
            }
            set
            {
                CanDriverInterfaceForLogging.IsHfMsgLoggingOn = value;
            }
        }


        public static void TestIt()
        {
            // TestIsOn is false as initialized, so the sample log run is skipped.
            if (!TestIsOn)
                return;

            CanLog.TestIt();
        }




        /// <summary>
        /// Get the underlaying ("real") CAN driver interface that is
        /// underlaying the CAN driver interface for console-CAN-message-logging.
        /// 
        /// A CAN driver interface for console-CAN-messasge-logging is providing a layer
        /// between the "real" CAN driver interface and its users.
        /// 
        /// In this wrapper messages to the "real" driver are logging to
        /// the console and then passed on to the underlying ("real") CAN driver.
        /// The messages from "real" underlaying interface are passed here
        /// and then forwarded to the CAN-driver-interface user.
        /// </summary>
        public static CanDriverInterface CanInterface
        {
            get
            {
                return CanLog.RealInterface;
            }
            set
            {
                CanLog.RealInterface = value;
            }
        }

        /// <summary>
        /// Get the CAN driver interface that logs messages to the console.
        /// It is wrapping another "real" CAN driver interface,
        /// and messages from the underlying interface are sent here to this wrapping
        /// interface. In this wrapper messages to the "real" driver are logging to
        /// the console and then passed on to the underlying ("real") CAN driver.
        /// The messages from "real" underlaying interface are passed here
        /// and then forwarded to the CAN-driver-interface user.
        /// 
        /// You must set the "real" interface to the wrapper interface (this class) by
        /// setting property "CanInterface" that is get/set at this level.
        /// </summary>
        public static CanDriverInterface CanLogInterface
        {
            get
            {
                return CanLog;
            }
        }
        #endregion





        #region Properties

        private static CanDriverInterfaceForLogging m_canLog;
        /// <summary>
        /// Creates the wrapper on first use and returns the same instance afterwards, so
        /// CanInterface and CanLogInterface refer to one wrapper that shares one run counter and
        /// stopwatch.
        /// </summary>
        private static CanDriverInterfaceForLogging CanLog
        {
            get
            {
                if (m_canLog == null)
                    m_canLog = new CanDriverInterfaceForLogging();
                return m_canLog;
            }
        }

        #endregion




        #region Help classes
        private class CanDriverInterfaceForLogging : CanDriverInterface
        {
            #region Public members
            /// <summary>
            /// Null until CanInterface is set; each interface method checks for null first,
            /// returning false, or in Reset simply returning.
            /// </summary>
            public CanDriverInterface RealInterface;


            public CanDriverInterfaceForLogging()
            {
                // The stopwatch is restarted at the first logged message, so timestamps count from
                // that message rather than from construction.
                m_timeSw.Start();
            }

            #region Members for handling multiple CAN driver SW dll interface
            /// <summary>
            /// Holds the temporary interfaces; GetMessage forwards each successfully received
            /// message to them.
            /// </summary>
            ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();



            /// <summary>
            /// Create a temporary interface to for instance handle Read By Identifier communication.
            /// 
            /// Each temporary interface must be disconnected through
            /// method DisconnectTemporaryInterface
            /// (to handle resources that it uses)
            /// </summary>
            /// <returns></returns>
            public CanDriverInterface CreateTemporaryInterface()
            {
                // The collection receives this wrapper and returns the new temporary interface,
                // which must later go to DisconnectTemporaryInterface.
                return m_shortSessionCollection.Add(this);
            }


            /// <summary>
            /// A temporary interface to for instance handle Read By Identifier communication
            /// that was returned by CreateTemporaryInterface must be disconnected through
            /// this DisconnectTemporaryInterface
            /// (to handle resources that it uses)
            /// </summary>
            /// <returns></returns>
            public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
            {
                m_shortSessionCollection.Remove(temporaryInterface);
            }




            public void AddRxId(uint canRxId)
            {

            }

            public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
            {
                return m_shortSessionCollection.HasTemporaryInterfaceBeenInUseSince(temporaryInterface, millisecondTimeInterval);
            }

            #endregion


            #endregion


            #region Interface implementation
            bool CanDriverInterface.Init(int baudrate, uint net)
            {
                if (RealInterface == null)
                    return false;
                return RealInterface.Init(baudrate, net);
            }

            bool CanDriverInterface.Close()
            {
                if (RealInterface == null)
                    return false;
                return RealInterface.Close();
            }

            bool CanDriverInterface.SendMessage(StdCanMessage msg)
            {
                if (RealInterface == null)
                    return false;
                // Only messages the real driver accepted are logged; a failed send is neither
                // printed nor counted in the run number.
                bool isOk = RealInterface.SendMessage(msg);
                if (isOk)
                    PutMsgToConsoleLog(isTx:true, msg:msg);

                return isOk;
            }

            bool CanDriverInterface.GetMessage(out StdCanMessage msg, uint timeout)
            {
                if (RealInterface == null)
                {
                    msg = null;
                    return false;
                }
                // The real driver fills msg; on failure the message is returned unlogged and not
                // forwarded.
                bool isOk = RealInterface.GetMessage(out msg, timeout);

                if (isOk)
                {
                    // Logging comes before forwarding, and forwarding to short sessions happens
                    // whatever the console flags or filter decide.
                    PutMsgToConsoleLog(isTx:false, msg:msg);
                    if (m_shortSessionCollection.HaveAnyShortSessions)
                        m_shortSessionCollection.ForwardRxMsgToShortSessions(msg);
                }

                return isOk;
            }
            #endregion







            public void TestIt()
            {
                // Builds sample messages with FromHexNumbers2Msg: one 8-byte tx message and four
                // rx messages, including "0x11 |  |" and "0x12 " with no data bytes.
                StdCanMessage logInfoMsg1 = FromHexNumbers2Msg("0x001 |  23 10 10 02 73 61 76 65 |");
                string[] aMessages = {
                                        "0x11 |  |",
                                        "0x12 ",
                                        "0x101 |  23 10  |",
                                        "0x201 |  61 76 65 23 10 10 02 73 |",
                                      };
                List<StdCanMessage> messages = aMessages.Select(i => FromHexNumbers2Msg(i)).ToList();

                // Three rounds, each with a 300 ms pause and the tx message, then the rx messages
                // after pauses of 10, 20, 30 and 40 ms, so the delta column shows different gaps.
                for (int run = 0; run < 3; run++)
                {
                    int millis = 300;
                    System.Threading.Thread.Sleep(millis);
                    bool isTx = true;
                    StdCanMessage msg1 = logInfoMsg1;
                    PutMsgToConsoleLog(isTx: isTx, msg: msg1);


                    int pos = 0;
                    foreach (var canMsg in messages)
                    {
                        pos++;
                        millis = (pos * 10);
                        System.Threading.Thread.Sleep(millis);

                        isTx = false;
                        msg1 = canMsg;

                        PutMsgToConsoleLog(isTx: isTx, msg: msg1);
                    }
                }
            }


            private void TraceInfoLogged(bool isTx, StdCanMessage msg)
            {
                if (!isTx)
                {
                    uint functionCodeMask = 0xFFFFFF80;
                    uint msgId = (uint)msg.id;
                    uint functionCode = functionCodeMask & msgId;
                    switch (functionCode)
                    {
                        case 0x180:
                        case 0x480:
                            break;
                        case 0x280:
                            break;
                        case 0x380:
                            break;
                    }

                }
            }


            #region Message Logging On/Off functionality

            private static System.Boolean? m_isMsgLoggingOn;
            public static bool IsMsgLoggingOn
            {
                get
                {
                    // Unset means on, so console logging is enabled by default.
                    if (!m_isMsgLoggingOn.HasValue)
                        return true;
                    else if (m_isMsgLoggingOn.Value == true)
                        return true;
                    else
                        return false;
                }
                set
                {
                    m_isMsgLoggingOn = value;
                    // Turning logging on also forces hardware-feedback logging on; turning it off
                    // leaves that flag unchanged.
                    if (value == true)
                    {
                        if(!IsHfMsgLoggingOn)
                            IsHfMsgLoggingOn = true;
                    }
                }
            }




            private static System.Boolean? m_isHfMsgLoggingOn;
            public static bool IsHfMsgLoggingOn
            {
                get
                {
                    if (!m_isHfMsgLoggingOn.HasValue)
                        return false;   // default - do not show Hardware Feedback messages !!!!
                    else if (m_isHfMsgLoggingOn.Value == true)
                        return true;
                    else
                        return false;
                }
                set
                {
                    m_isHfMsgLoggingOn = value;
                }
            }



            /// <summary>
            /// Blocks IDs 0x102–0x104, 0x10B and 0x203–0x205 in either direction, and received
            /// 0x300 and 0x301, whenever hardware-feedback logging is off; e.g. rx 0x301 is then
            /// blocked while tx 0x301 is still printed.
            /// </summary>
            bool IsMessageLoggingBlockedByFilter(bool isTx, StdCanMessage msg)
            {
                bool isLogBlocked = false;

                // Log writing-to/reading-from MsgCounter data
                bool isMsgCounterInformation = !isTx && ((msg.id == 0x300) || (msg.id == 0x301));

                if (
                    (msg.id == 0x102) || (msg.id == 0x103) || (msg.id == 0x104) || (msg.id == 0x10b) ||
                    (msg.id == 0x203) || (msg.id == 0x204) || (msg.id == 0x205) ||
                    isMsgCounterInformation
                    )
                {
                    // These messages are only put out when Hardware Feedback logging is on
                    if (!IsHfMsgLoggingOn)
                        isLogBlocked = true;
                }
                return isLogBlocked;
            }



            #endregion



            void PutMsgToConsoleLog(bool isTx, StdCanMessage msg)
            {
                // The filter is consulted only while logging is on; a blocked message only
                // suppresses the console line.
                bool isLoggingMessages = IsMsgLoggingOn;
                if (isLoggingMessages)
                {
                    bool isLogBlocked = IsMessageLoggingBlockedByFilter(isTx, msg);
                    if(isLogBlocked)
                        isLoggingMessages = false;
                }
                // The conformance test window gets every message passed in here, regardless of the
                // console flags and the filter.
                if (ConformanceTestWin.IsLoggingActive)
                {
                    ConformanceTestWin.LogMessageToWindow(msg, isTx);
                }

                TraceInfoLogged(isTx, msg);
                // The line is built even when it will not be printed, so the run number and the
                // previous-time reference also advance for blocked messages; the next printed
                // line's delta therefore measures from the last message seen, not the last one
                // shown.
                string logStr = ToString(isTx, msg);

                if (isLoggingMessages)
                    Console.WriteLine(logStr);
            }

            /// <summary>
            /// Null until the first timing call, which makes the first delta 0.
            /// </summary>
            private System.Nullable<long> m_microsecondTotTimePrev;
            private void GetLoggingTime(out long microsecondTotTime, out long diffPerv)
            {
                // The first call restarts the stopwatch so the first message is stamped near zero.
                if (m_runNumber == 0)
                    m_timeSw.Restart();

                // Elapsed milliseconds scaled to microseconds and truncated; e.g. 12.3456 ms
                // becomes 12345.
                microsecondTotTime = (long)(m_timeSw.Elapsed.TotalMilliseconds * 1000.0);
                // Incremented before ToString reads it, so the first message shows run number 1.
                m_runNumber++;

                diffPerv = m_microsecondTotTimePrev == null ? 0 : microsecondTotTime - m_microsecondTotTimePrev.Value;
                m_microsecondTotTimePrev = microsecondTotTime;
            }

            private void GetLoggingTime(out string timeStamp, out string diffTimeStamp)
            {
                long microsecondTotTime;
                long diffPrev;
                GetLoggingTime(out microsecondTotTime, out diffPrev);

                timeStamp = ToTimeStampStr(microsecondTotTime);
                diffTimeStamp = ToTimeStampStr(diffPrev);
            }





            string ToString(bool isTx, StdCanMessage msg)
            {
                string timeStamp;
                string diffTimeStamp;
                GetLoggingTime(out timeStamp, out diffTimeStamp);


                // Six digits with leading zeros, e.g. 42 becomes 000042; larger counts grow the
                // field instead of being cut.
                string runNumberStr = m_runNumber.ToString().PadLeft(6, '0');
                string dataByteNumStr = msg == null ? "0" : msg.length.ToString();
                // Hex ID padded to three digits, e.g. id 0x1 prints as 0x001 and 0x181 stays
                // 0x181.
                string canMsgIdStr = msg == null ? " " : $"0x{msg.id.ToString("X").PadLeft(3, '0')}";
                string txOrRxStr = isTx ? "tx" : "rx";

                string dataStr = ToDataStr(msg);

                return $" {runNumberStr} | {timeStamp} | {diffTimeStamp} | {txOrRxStr} | {dataByteNumStr} | {canMsgIdStr} | {dataStr} |";
            }


            /// <summary>
            /// When true, hours and minutes are always printed; as initialized only leading fields
            /// that are nonzero appear.
            /// </summary>
            private static bool UseHmsZero = false;
            /// <summary>
            /// Conver the microsecond time to log style c hh:mm:ss.ddd.c where
            /// hh = hour
            /// mm = minutes
            /// ss = seconds
            /// ddd = milliseconds
            /// c = first decimal of microseconds, where decimals are removed.
            /// </summary>
            /// <param name="microsecondTotTime"></param>
            /// <returns></returns>
            static string ToTimeStampStr(long microsecondTotTime)
            {
                bool useHms = UseHmsZero;

                // Splits the microsecond count; e.g. 65,432,100 µs gives 100 µs (first decimal 1),
                // 432 ms, 5 s, 1 min and 0 h.
                long microSpart = microsecondTotTime % 1000;
                long milliTotTime = microsecondTotTime / 1000;
                long first1decOfMicroS = microSpart / 100;

                long millSpart = milliTotTime % 1000;
                long secTotPart = milliTotTime / 1000;
                long secSpart = secTotPart % 60;
                long minTotPart = secTotPart / 60;
                long minSpart = minTotPart % 60;
                long hourTotPart = minTotPart / 60;

                string hourStr = hourTotPart.ToString().PadLeft(2, '0');
                string minStr = minSpart.ToString().PadLeft(2, '0');
                string secStr = secSpart.ToString().PadLeft(2, '0');
                string millStr = millSpart.ToString().PadLeft(3, '0');
                string first1decOfMicroSStr = first1decOfMicroS.ToString().PadLeft(1, '0');

                // Leading fields start at the first nonzero one, and blanks keep the stamp 14
                // characters wide for times under 100 hours.
                bool useHour = useHms || (hourTotPart > 0);
                bool useMin  = useHms || useHour || (minSpart > 0);

                string hourPadStr = !useHour ? "".PadRight(3) : hourStr + ":";
                string minPadStr = !useMin ? "".PadRight(3) : minStr + ":";
                // Without minutes a single-digit second is space-padded (" 5"); once minutes or
                // hours appear the seconds get two digits ("05").
                string secPadStr =
                    !useMin && (secSpart < 10) ? secSpart.ToString().PadLeft(2, ' ') :
                    (useHour || useMin)    ? secStr :
                    (useHms)    ? secStr :
                    (secSpart < 10) ? " " + secStr :
                    secStr;
                // A single-digit minute without hours is space-padded, so 65,432,100 µs prints as
                // "    1:05.432.1" and 5,432,100 µs as "       5.432.1".
                if ((useHour == false) && (useMin == true) && (minSpart < 10))
                    minPadStr = (minSpart.ToString() + ":").PadLeft(3);
                if (useHms == true && useMin == false)
                    secPadStr = secStr;

                StringBuilder timeStampSb = new StringBuilder();
                timeStampSb.Append(hourPadStr)
                    .Append(minPadStr)
                    .Append(secPadStr)
                    .AppendFormat(".{0}.{1}", millStr, first1decOfMicroSStr);


                return timeStampSb.ToString();
            }






            /// <summary>
            /// Shared by every line this wrapper logs; started in the constructor and restarted at
            /// the first log call.
            /// </summary>
            System.Diagnostics.Stopwatch m_timeSw = new System.Diagnostics.Stopwatch();
            /// <summary>
            /// Counts messages passed to PutMsgToConsoleLog; 0 means nothing logged yet and
            /// triggers the stopwatch restart.
            /// </summary>
            int m_runNumber = 0;




            static string ToDataStr(StdCanMessage msg)
            {
                byte[] data = msg == null ? null : msg.data;
                // Missing data still yields 23 spaces so the closing column separator stays
                // aligned.
                if (data == null)
                    return string.Empty.PadRight(23);

                StringBuilder dataSb = new StringBuilder();

                int dataLength = data == null ? 0 : data.Length;
                // Only the first msg.length bytes are shown, capped at the array size; e.g. an
                // 8-byte array with length 2 prints two bytes, and a negative length prints none.
                int canMsgLength = msg.length;
                if (canMsgLength < dataLength)
                    dataLength = canMsgLength;

                for (int pos = 0; pos < dataLength; pos++)
                {
                    if (pos != 0) dataSb.Append(" ");
                    byte data1 = data[pos];

                    string value = data1.ToString("X").PadLeft(2, '0');

                    dataSb.Append(value);
                }

                // 23 characters fit eight bytes as two hex digits each with single spaces between
                // (8*2+7); more bytes make the field wider.
                return dataSb.ToString().PadRight(23);
            }




            #region Test methods only

            void CanDriverInterface.Reset()
            {
                if (RealInterface == null)
                    return;
                RealInterface.Reset();
            }


            static StdCanMessage FromHexNumbers2Msg(string msgAsStr)
            {
                // Strips every "0x", then parses hex tokens: the first is the ID and the rest are
                // data bytes; e.g. "0x101 |  23 10  |" gives ID 0x101 with data 23 10 and length
                // 2, while "0x12 " gives ID 0x12 with no data.
                string msgNumbersAsStr = msgAsStr.Replace("0x", "");
                IList<UInt64> msgNumbers = FromHexNumbers(msgNumbersAsStr);
                int msgNumbersLng = msgNumbers == null ? 0 : msgNumbers.Count;
                int dataByteLng = msgNumbersLng >= 1 ? msgNumbersLng - 1 : 0;
                UInt64 canMsgIdL = msgNumbersLng == 0 ? 0 : msgNumbers[0];
                // Keeps the low 11 bits, the range of a standard CAN identifier; e.g. 0x801
                // becomes 0x001.
                UInt64 canMsgIdLm = 0x007FF & canMsgIdL;
                Byte[] canMsgData = new Byte[dataByteLng];
                for (int dataBytePos = 0; dataBytePos < dataByteLng; dataBytePos++)
                {
                    UInt64 dataByteL = msgNumbers[dataBytePos + 1];
                    // Tokens above 0xFF are clamped to 0xFF instead of wrapping.
                    if (dataByteL > 0xFF) dataByteL = 0xFF;
                    canMsgData[dataBytePos] = (Byte)dataByteL;
                }


                Int16 canMsgId = (Int16)canMsgIdLm;
                // Length equals the number of data tokens; nothing limits it to eight.
                Int16 canMsgLength = (Int16)canMsgData.Length;
                return new StdCanMessage()
                {
                    id = canMsgId,
                    length = canMsgLength,
                    rtr = false,

                    data = canMsgData,
                };
            }

            /// <summary>
            /// Any character that is not a hex digit ends the current token, so spaces and "|" both
            /// act as separators.
            /// </summary>
            static IList<UInt64> FromHexNumbers(string hexNumbers)
            {
                int hexNumbersLng = hexNumbers == null ? 0 : hexNumbers.Length;
                List<UInt64> values = new List<UInt64>();
                StringBuilder sb = new StringBuilder();

                char ch;
                string valueAsStr;
                UInt64? valueAsUInt64;
                for (int pos = 0; pos < hexNumbersLng; pos++)
                {
                    ch = hexNumbers[pos];
                    if (Char.IsDigit(ch))
                    {
                        sb.Append(ch);
                        continue;
                    }
                    if (ch >= 'a' && ch <= 'f')
                    {
                        // Lowercase letters are upper-cased before buffering; the hex parse would
                        // accept either case.
                        ch = Char.ToUpper(ch);
                        sb.Append(ch);
                        continue;
                    }
                    if (ch >= 'A' && ch <= 'F')
                    {
                        sb.Append(ch);
                        continue;
                    }


                    valueAsStr = sb.ToString();
                    sb.Clear();
                    valueAsUInt64 = FromHexStr(valueAsStr);
                    if (valueAsUInt64 != null)
                        values.Add(valueAsUInt64.Value);

                }

                // The input may end inside a token, so the digits still buffered are parsed after
                // the loop.
                string lastValueAsStr = sb.ToString();
                UInt64? lastValue = FromHexStr(lastValueAsStr);
                if (lastValue != null)
                    values.Add(lastValue.Value);

                return values;
            }

            static UInt64? FromHexStr(string hexStr)
            {
                // Empty tokens from adjacent separators return null and are skipped by the caller.
                if (string.IsNullOrWhiteSpace(hexStr))
                    return null;

                UInt64 valueAsUInt64;
                // Tokens of more than 16 hex digits overflow UInt64, fail TryParse and are
                // dropped.
                if (!UInt64.TryParse(hexStr, NumberStyles.HexNumber, null, out valueAsUInt64))
                    return null;

                return valueAsUInt64;
            }
            #endregion
        }
        #endregion
    }
}
