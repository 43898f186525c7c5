/*
 * Wraps a real CAN driver so that every frame it sends or receives is also written to the console
 * as one formatted line. The line has a running count, the time since logging started, the time
 * since the previous line, the direction, the length, the id and the data bytes. Callers set the
 * real driver through CanInterface and then use CanLogInterface. Init, Close and Reset pass
 * straight through to the real driver. SendMessage and GetMessage pass through too, then log the
 * frame. The static IsMsgLoggingOn and IsHfMsgLoggingOn switches decide what gets printed, and a
 * filter can hide a fixed set of ids. Received frames are also passed on to any temporary
 * interfaces created on the wrapper.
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
        /// The single logging wrapper. The CanLog property creates it on first access, so every
        /// property here shares one instance.
        /// </summary>
        private static CanDriverInterfaceForLogging m_canLog;

        /// <summary>
        /// Prints the banner and then runs the canned message sequence. That sequence only prints
        /// anything when TestIsOn is true.
        /// </summary>
        public static void StartLoggingCanMessages()
        {
            Console.WriteLine("\r\n\r\n\r\n    =========== CAN MESSAGE LOOGING RX/TX WILL COME IN THIS CONSOLE WINDOW: ===========  \r\n\r\n");
            TestIt();
        }
        /// <summary>
        /// Passes through to the wrapper's static switch. Turning it on also turns on the Hf switch
        /// (see the setter below).
        /// </summary>
        public static bool IsMsgLoggingOn
        {
            get { return CanDriverInterfaceForLogging.IsMsgLoggingOn; }
            set { CanDriverInterfaceForLogging.IsMsgLoggingOn = value; }
        }
        public static bool IsHfMsgLoggingOn
        {
            get { return CanDriverInterfaceForLogging.IsHfMsgLoggingOn; }
            set { CanDriverInterfaceForLogging.IsHfMsgLoggingOn = value; }
        }
        /// <summary>
        /// Stays false unless it is changed in code, so TestIt returns before it touches CanLog.
        /// </summary>
        private static bool TestIsOn = false;
        public static void TestIt()
        {
            if (!TestIsOn) return;
            CanLog.TestIt();
        }

        #region - I N T E R F A C E S -

        /// <summary>
        /// ATTENTION: Actual CAN driver must be setup under RealInterface.
        /// In the logging interface the log version will be returned.
        /// </summary>
        public static CanDriverInterface CanInterface
        {
            // Reading returns the real driver, not the logging wrapper. Assigning here sets the
            // driver that the wrapper forwards every call to.
            get { return CanLog.RealInterface; }
            set { CanLog.RealInterface = value; }
        }
        /// <summary>
        /// ATTENTION: This is the "log CAN interface". CAN log will start when this
        /// interface is used. To get logging started and stopped for a longer test,
        /// then use the log msg methods.
        /// </summary>
        public static CanDriverInterface CanLogInterface
        {
            get { return CanLog; }
        }
        /// <summary>
        /// Creates the wrapper on first access. The wrapper's constructor starts its stopwatch at
        /// that point.
        /// </summary>
        private static CanDriverInterfaceForLogging CanLog
        {
            get
            {
                if (m_canLog == null)
                {
                    m_canLog = new CanDriverInterfaceForLogging();
                }
                return m_canLog;
            }
        }

        /// <summary>
        /// Implements CanDriverInterface by forwarding to RealInterface. It logs only calls that
        /// succeed. Its temporary-interface collection is separate from any the real driver keeps,
        /// so sessions created here only see frames read through this wrapper.
        /// </summary>
        class CanDriverInterfaceForLogging : CanDriverInterface
        {
            /// <summary>
            /// Can be null. Each forwarding call then returns false (or does nothing, for Reset)
            /// without logging.
            /// </summary>
            public CanDriverInterface RealInterface;

            public CanDriverInterfaceForLogging()
            {
                // Started here, but GetLoggingTime restarts it on the first logged message, so
                // time zero is the first message, not construction.
                m_timeSw.Start();
            }
            /// <summary>
            /// Registers a temporary interface with this wrapper. Received frames are copied to it
            /// in GetMessage.
            /// </summary>
            public CanDriverInterface CreateTemporaryInterface()
            {
                CanDriverInterface temporaryInterface = m_shortSessionCollection.Add(this);
                return temporaryInterface;
            }
            public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
            {
                m_shortSessionCollection.Remove(temporaryInterface);
            }
            public void AddRxId(uint canRxId)
            {
                // not in use
            }
            /// <summary>
            /// Asks the session collection whether the given temporary interface has been used
            /// within the given number of milliseconds.
            /// </summary>
            public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
            {
                bool answer = m_shortSessionCollection.HasTemporaryInterfaceBeenInUseSince(temporaryInterface, millisecondTimeInterval);
                return answer;
            }

            /// <summary>
            /// Passes the rate and net number unchanged to the real driver and returns its result.
            /// Nothing is logged.
            /// </summary>
            bool CanDriverInterface.Init(int baudrate, uint net)
            {
                if (RealInterface == null) return false;

                bool isOk = RealInterface.Init(baudrate, net);
                return isOk;
            }

            bool CanDriverInterface.Close()
            {
                if (RealInterface == null) return false;

                bool isOk = RealInterface.Close();
                return isOk;
            }

            /// <summary>
            /// The frame is logged only after the real driver reports success, so failed sends
            /// never appear on the console.
            /// </summary>
            bool CanDriverInterface.SendMessage(StdCanMessage msg)
            {
                if (RealInterface == null) return false;

                bool isOk = RealInterface.SendMessage(msg);
                if (isOk)
                {
                    bool isTx = true;
                    PutMsgToConsoleLog(isTx, msg);
                }
                return isOk;
            }

            bool CanDriverInterface.GetMessage(out StdCanMessage msg, uint timeout)
            {
                if (RealInterface == null)
                {
                    msg = null;
                    return false;
                }

                // When the real driver returns false, msg holds whatever it produced, and the
                // frame is neither logged nor forwarded.
                bool isOk = RealInterface.GetMessage(out msg, timeout); // StdCanMessage msg is here updated with content.

                if (isOk)
                {
                    bool isTx = false;
                    PutMsgToConsoleLog(isTx, msg);

                    // Register message for temporary logging
                    if (m_shortSessionCollection.HaveAnyShortSessions)
                    {
                        m_shortSessionCollection.ForwardRxMsgToShortSessions(msg);
                    }
                }

                return isOk;
            }

            /// <summary>
            /// Sends msg1 as tx three times, 300 ms apart. After each one, the four extra frames go
            /// as rx with growing waits of 10, 20, 30 and 40 ms. For example, "0x101 |  23 10  |"
            /// parses to id 0x101, length 2 and data 23 10. "0x12 " gives id 0x12 with no data. All
            /// of these still pass through the logging switches and the id filter.
            /// </summary>
            public void TestIt()
            {
                // 0x001 |  23 10 10 02 73 61 76 65 |  :: PDO msg
                StdCanMessage msg1 = FromHexNumbers2Msg("0x001 |  23 10 10 02 73 61 76 65 |");
                const int msg1WaitTime = 300;
                string[] extraCandMsgs = new string[] { "0x11 |  |", "0x12 ", "0x101 |  23 10  |", "0x201 |  61 76 65 23 10 10 02 73 |" };
                List<StdCanMessage> extraMsgs = extraCandMsgs.Select(i => FromHexNumbers2Msg(i)).ToList();
                
                for (int runTimes = 0; runTimes < 3; runTimes++)
                {
                    Thread.Sleep(msg1WaitTime);
                    {
                        bool isTx = true;
                        PutMsgToConsoleLog(isTx, msg1);
                    }
                    int nn = 0;
                    foreach (var extraCandMsg in extraMsgs)
                    {
                        nn++;
                        int extraMsgWait = nn * 10;
                        Thread.Sleep(extraMsgWait);
                        {
                            bool isTx = false;
                            PutMsgToConsoleLog(isTx, extraCandMsg);
                        }
                    }
                }
            }
            private void TraceInfoLogged(bool isTx, StdCanMessage msg)
            {
                // ~0x7F clears the low seven bits of the id. This leaves the base of the CANopen
                // function code, for example 0x185 & ~0x7F = 0x180.
                const int antNoBits = ~0x7F;
                int canId = msg.id;
                int msgId = antNoBits & canId;

                if (!isTx)
                {
                    // https://canopennode.github.io/canfestival/canopen_services.html
                    switch (msgId)
                    {
                        case 0x180:  // TRANSMIT_PDO_1
                        case 0x280:  // TRANSMIT_PDO_2
                        case 0x380:  // TRANSMIT_PDO_3
                            break;
                    }
                }
            }

            #region - M s g   B l o c k i n g   F i l t e r -

            /// <summary>
            /// Formatting runs even when the line is not printed. The run number and the delta time
            /// therefore advance for every message, and printed count values can skip numbers when
            /// frames are blocked or logging is off.
            /// </summary>
            private void PutMsgToConsoleLog(bool isTx, StdCanMessage msg)
            {
                // The filter is only checked when logging is on. With logging off, no message
                // prints regardless of id.
                bool isOn = IsMsgLoggingOn;

                if (isOn)
                {
                    bool isBlockedByFilter = IsMessageLoggingBlockedByFilter(isTx, msg);
                    if (isBlockedByFilter)
                    {
                        isOn = false;
                    }
                }

                TraceInfoLogged(isTx, msg);

                string text = ToString(isTx, msg);

                if (isOn)
                {
                    Console.WriteLine(text);
                }
            }
            private static bool? m_isMsgLoggingOn;
            /// <summary>
            /// With no value assigned yet, this reads true, so logging is on by default.
            /// </summary>
            public static bool IsMsgLoggingOn
            {
                get
                {
                    if (!m_isMsgLoggingOn.HasValue) return true;

                    if (m_isMsgLoggingOn.Value) return true;

                    return false;
                }
                set
                {
                    m_isMsgLoggingOn = value;

                    // Switching on also forces the Hf switch on, so every id prints afterwards.
                    // Switching off leaves the Hf switch as it was.
                    if (value)
                    {
                        if (!IsHfMsgLoggingOn)
                        {
                            IsHfMsgLoggingOn = true;
                        }
                    }
                }
            }
            private static bool? m_isHfMsgLoggingOn;
            public static bool IsHfMsgLoggingOn
            {
                get
                {
                    // With no value assigned yet, this reads false, so the filtered ids are hidden
                    // by default.
                    if (!m_isHfMsgLoggingOn.HasValue) return false;

                    if (m_isHfMsgLoggingOn.Value) return true;

                    return false;
                }
                set { m_isHfMsgLoggingOn = value; }
            }
            /// <summary>
            /// Returns true when the id is one of the listed Hf ids and the Hf switch is off. Ids
            /// 0x300 and 0x301 count only when received. The 0x102–0x10B and 0x203–0x205 groups
            /// count in both directions. Example: a received 0x300 with the Hf switch off is
            /// blocked, but a sent 0x300 is printed.
            /// </summary>
            private bool IsMessageLoggingBlockedByFilter(bool isTx, StdCanMessage msg)
            {
                bool blockAnsw = false;

                bool isRx8xF4_8xF6 = !isTx && (msg.id == 0x300 || msg.id == 0x301);

                bool isTx282_283_284_28B = (msg.id == 0x102 || msg.id == 0x103 || msg.id == 0x104 || msg.id == 0x10B);
                bool isTx203_204_205 = (msg.id == 0x203 || msg.id == 0x204 || msg.id == 0x205);
                
                bool isHfMsgId = isTx282_283_284_28B || isTx203_204_205 || isRx8xF4_8xF6;
                if (isHfMsgId && !IsHfMsgLoggingOn)
                {
                    blockAnsw = true;
                }
                return blockAnsw;
            }

            #endregion - M s g   B l o c k i n g   F i l t e r -

            #region - L o g   T i m e -
            /// <summary>
            /// Holds the temporary interfaces that receive copies of frames read through this
            /// wrapper.
            /// </summary>
            private ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();
            private Stopwatch m_timeSw = new Stopwatch();
            /// <summary>
            /// Total time of the previous logged message in microseconds. Null until the first
            /// message, which makes that message's delta 0.
            /// </summary>
            private long? m_microsecondTotTimePrev;
            /// <summary>
            /// Counts logged messages. It doubles as the first-call flag in GetLoggingTime and as
            /// the count column in the output.
            /// </summary>
            private int m_runNumber;

            private static bool UseHmsZero = false;

            /// <summary>
            /// Returns the elapsed microseconds since the first logged message and the gap to the
            /// previous one. Example: previous 1500 µs, now 2750 µs gives a diff of 1250.
            /// </summary>
            private void GetLoggingTime(out long microsecondTotTime, out long diffPerv)
            {
                // microseconds are added to the count
                if (m_runNumber == 0)
                {
                    m_timeSw.Restart();
                }
                // TotalMilliseconds is fractional, so multiplying by 1000 keeps sub-millisecond
                // precision before truncating to whole microseconds.
                microsecondTotTime = (long)(m_timeSw.Elapsed.TotalMilliseconds * 1000);
                m_runNumber++;
                diffPerv = !m_microsecondTotTimePrev.HasValue ? 0 : microsecondTotTime - m_microsecondTotTimePrev.Value;
                m_microsecondTotTimePrev = microsecondTotTime;
            }
            private void GetLoggingTime(out string timeStamp, out string diffTimeStamp)
            {
                long microsecondTotTime;
                long diffTime;
                GetLoggingTime(out microsecondTotTime, out diffTime);
                timeStamp = ToTimeStampStr1(microsecondTotTime);
                diffTimeStamp = ToTimeStampStr1(diffTime);
            }
            /// <summary>
            /// Builds a line such as " 000012 | … | … | rx | 2 | 0x101 | 23 10 … |". A null msg
            /// gives length 0, a blank id and a blank data column.
            /// </summary>
            private string ToString(bool isTx, StdCanMessage msg)
            {
                //           0010 |   0:08:02.5.1 |     0:00:0.0.3 | rx | 8 | 0x00b | 9d ff 20 57 b4 01 28 0d |
                //ci | time-stamp(H,M,S,u,u'0.n) | delay time-cnt | r/t   | n | id    | dataAsHex               |

                string timeStamp, diffTimeStamp;
                GetLoggingTime(out timeStamp, out diffTimeStamp);
                // Zero-padded to six digits. Values above 999999 simply grow wider.
                string rxCntStr = m_runNumber.ToString().PadLeft(6, '0');
                string lenStr = msg == null ? "0" : msg.length.ToString();
                // The id is shown in uppercase hex, padded to at least three digits, e.g. 0x00B.
                string idStr = msg == null ? " " : string.Format("0x{0}", msg.id.ToString("X").PadLeft(3, '0'));
                string rxStr = isTx ? "tx" : "rx";
                string dataStr = ToDataStr(msg);

                string text = string.Format(" {0} | {1} | {2} | {3} | {4} | {5} | {6} |", rxCntStr, timeStamp, diffTimeStamp, rxStr, lenStr, idStr, dataStr);
                return text;
            }

            /// <summary>
            /// Splits microseconds into hours, minutes, seconds, milliseconds and one digit of
            /// hundreds of microseconds. Example: 62,345,678 µs gives uSecondInt 678 (tenth digit
            /// 6), 345 ms, 2 s and 1 min, printed as "    1:02.345.6". With UseHmsZero false, hours
            /// and minutes show as blanks until they are nonzero, so the column keeps a fixed
            /// width.
            /// </summary>
            private static string ToTimeStampStr1(long microsecondTotTime)
            {
                bool hmsIsOn = UseHmsZero;

                long uSecondTot = microsecondTotTime;         // microsecondTotTime = tick * 1000

                long uSecondInt = uSecondTot % 1000;      // microsecondTotTime = compensated by remaning microsecond up to millisecond
                long mSecondTot = uSecondTot / 1000;      // microsecondTotTime = remaining millisecond + (next millisecond)
                long uSecondTenth = uSecondInt / 100;     // microsecondTotTime = tenth of millisecond

                long mSecondInt = mSecondTot % 1000;      // microsecondTotTime = remaining milliseconds up to second
                long secondTot = mSecondTot / 1000;       // microsecondTotTime = next second time
                long secondInt = secondTot % 60;          // secondTot = remaining seconds up to minute
                long minuteTot = secondTot / 60;          // microsecondTotTime = next minutes
                long minuteInt = minuteTot % 60;          // minuteTot = remaining minutes up to hour
                long hourTot = minuteTot / 60;            // microsecondTotTime = next hour

                string hourTotStr = hourTot.ToString().PadLeft(2, '0');
                string minuteIntStr = minuteInt.ToString().PadLeft(2, '0');
                string secondIntStr = secondInt.ToString().PadLeft(2, '0');
                string mSecondIntStr = mSecondInt.ToString().PadLeft(3, '0');
                string uSecondTenthStr = uSecondTenth.ToString().PadLeft(1, '0');

                // Minutes appear once any whole minute has passed, or whenever hours appear.
                bool showHour = hmsIsOn || hourTot > 0;
                bool showMinute = hmsIsOn || showHour || minuteTot > 0;

                string hourStr = showHour ? string.Format("{0}:", hourTotStr) : "".PadRight(3);
                string minuteStr = showMinute ? string.Format("{0}:", minuteIntStr) : "".PadRight(3);
                // Below one minute, seconds are padded with a space instead of a zero. Example:
                // 5,432,100 µs becomes "       5.432.1".
                string secondsStr = !showMinute && secondInt < 10 ? secondInt.ToString().PadLeft(2) : secondIntStr;

                // Without an hour field, a single-digit minute loses its leading zero but keeps
                // the three-character width, e.g. " 1:".
                if (!showHour)
                {
                    if (showMinute && minuteInt < 10)
                    {
                        minuteStr = string.Format("{0}:", minuteInt).PadLeft(3);
                    }
                }
                // With UseHmsZero set, both fields show anyway, so this branch does not run then.
                if (hmsIsOn && !showMinute)
                {
                    secondsStr = secondIntStr;
                }
                StringBuilder text = new StringBuilder();
                {
                    text.Append(hourStr); //hourTot:minuter:s.s.d.c
                    text.Append(minuteStr); //hourTot:minuter:s.s.d.c
                    text.Append(secondsStr); //hourTot:minuter:s.s.d.c
                    text.AppendFormat(".{0}.{1}", mSecondIntStr, uSecondTenthStr); //hourTot:minuter:s.s.d.c
                }
                string answer = text.ToString();
                return answer;
            }

            /// <summary>
            /// Prints up to the smaller of length and the array size, as two-digit hex bytes
            /// separated by spaces. A negative length prints nothing.
            /// </summary>
            private static string ToDataStr(StdCanMessage msg)
            {
                byte[] data = msg == null ? null : msg.data;
                if (data == null)
                {
                    // 23 characters is the width of eight bytes ("XX" times 8 plus 7 spaces), so
                    // rows without data stay aligned.
                    return string.Empty.PadRight(23);
                }
                StringBuilder text = new StringBuilder();

                int antByte = data == null ? 0 : data.Length;
                int len = msg.length;
                if (len < antByte)
                {
                    antByte = len;
                }
                for (int ii = 0; ii < antByte; ii++)
                {
                    if (ii != 0)
                    {
                        text.Append(" ");
                    }
                    byte bt = data[ii];
                    string byteAsHex = bt.ToString("X").PadLeft(2, '0');
                    text.Append(byteAsHex);
                }
                string txt = text.ToString();
                // Shorter data is padded to the same 23-character column. Longer arrays with a
                // length above 8 make the column wider.
                string answer = txt.PadRight(23);
                return answer;
            }
            #endregion - L o g   T i m e -

            /// <summary>
            /// Does nothing when no real driver is set. Otherwise it passes the reset on without
            /// logging.
            /// </summary>
            void CanDriverInterface.Reset()
            {
                if (RealInterface == null) return;

                RealInterface.Reset();
            }
            #region h e x   s t r i n g   t o   m s g

            /// <summary>
            /// Builds a frame from text: the first hex token is the id, and each later token is one
            /// data byte. Example: "0x201 |  61 76 65 23 10 10 02 73 |" gives id 0x201 and length
            /// 8. Removing "0x" first is needed because 'x' would otherwise split "0x001" into two
            /// tokens, 0 and 1.
            /// </summary>
            static StdCanMessage FromHexNumbers2Msg(string msgAsStr)
            {
                // "0x001 ##  23 10 10 02 73 61 76 65  "
                string hexDataAsStr = msgAsStr.Replace("0x", "");
                IList<ulong> hexData = FromHexNumbers(hexDataAsStr);

                int antHexNo = hexData == null ? 0 : hexData.Count;
                // An empty or fully non-hex string gives id 0 and no data.
                int msgLen = antHexNo >= 1 ? antHexNo - 1 : 0;

                ulong canIdUint64 = antHexNo == 0 ? 0ul : hexData[0];
                const ulong canIdMask = 0x7FFul;
                // Keeps only the low 11 bits, the standard CAN id range, so 0x1801 becomes 0x001.
                ulong canId = canIdMask & canIdUint64;

                byte[] data = new byte[msgLen];
                for (int ii = 0; ii < msgLen; ii++)
                {
                    ulong msgByteUint64 = hexData[ii + 1];
                    ulong maxValue = 0xFFul;
                    // A token above 0xFF is clamped to 0xFF instead of being truncated, so 0x123
                    // becomes 0xFF.
                    if (msgByteUint64 > maxValue)
                    {
                        msgByteUint64 = maxValue;
                    }
                    data[ii] = (byte)msgByteUint64;
                }
                short canIdShort = (short)canId;
                short dataLen = (short)data.Length;
                StdCanMessage msg = new StdCanMessage()
                {
                    id = canIdShort,
                    length = dataLen,
                    rtr = false,
                    data = data
                };
                return msg;
            }
            /// <summary>
            /// Splits the string into hex tokens at any character that is not 0–9, a–f or A–F.
            /// Empty tokens, and tokens TryParse rejects (for example more than 16 hex digits), are
            /// dropped.
            /// </summary>
            static IList<ulong> FromHexNumbers(string hexNumbers)
            {
                int len = hexNumbers == null ? 0 : hexNumbers.Length;

                List<ulong> hexNumbersUint64 = new List<ulong>();
                StringBuilder sb = new StringBuilder();

                for (int ii = 0; ii < len; ii++)
                {
                    char chr = hexNumbers[ii];
                    if (char.IsDigit(chr))
                    {
                        sb.Append(chr);
                    }
                    else if (chr >= 'a' && chr <= 'f')
                    {
                        chr = char.ToUpper(chr);
                        sb.Append(chr);
                    }
                    else if (chr >= 'A' && chr <= 'F')
                    {
                        sb.Append(chr);
                    }
                    else
                    {
                        // The separator ends the current token. Repeated separators produce empty
                        // strings, which FromHexStr turns into null.
                        string hexNoStr = sb.ToString();
                        sb.Clear();
                        ulong? hexNoUint64 = FromHexStr(hexNoStr);
                        if (hexNoUint64.HasValue)
                        {
                            hexNumbersUint64.Add(hexNoUint64.Value);
                        }
                    }
                }
                // The last token has no trailing separator, so it is flushed here.
                string hexNo3Str = sb.ToString();
                ulong? hexNo3Uint64 = FromHexStr(hexNo3Str);
                if (hexNo3Uint64.HasValue)
                {
                    hexNumbersUint64.Add(hexNo3Uint64.Value);
                }
                return hexNumbersUint64;
            }
            /// <summary>
            /// Returns null for empty or whitespace text, or for text that does not parse as hex.
            /// HexNumber style rejects a "0x" prefix.
            /// </summary>
            static ulong? FromHexStr(string hexStr)
            {
                if (string.IsNullOrWhiteSpace(hexStr)) return null;

                ulong valueAsUint64;
                {
                    var style = NumberStyles.HexNumber;
                    IFormatProvider provider = null;
                    bool isOk = UInt64.TryParse(hexStr, style, provider, out valueAsUint64);
                    if (!isOk) return null;
                }
                return valueAsUint64;
            }
            #endregion - h e x   s t r i n g   t o   m s g
        }

        #endregion - I N T E R F A C E S -
    }
}
