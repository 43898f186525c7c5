/*
 * Stores diagnostic counters read from a device over CAN and prints them as a text report. It also
 * parses text such as "0x559 01 02" into standard CAN messages and declares the enums, delegates
 * and driver interface used elsewhere. DiagnosticReqCmdHelper.GetCommands builds the ordered
 * command list once and caches it in a static field. CreateTxIxRequests turns each command into a
 * one-byte request frame. After each reply, WriteRequestResult decodes a 32-bit value into the
 * matching DiagnosticReqInfo field. DiagnosticReqInfo.ToString then builds the report rows in that
 * same cached command order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CANopentool
{
    /// <summary>
    /// Holds one raw uint per DiagnosticReqCmd, filled only through WriteRequestResult. Fields that
    /// no reply has set stay at zero, so they are reported as 0, or as -55 for the two temperatures
    /// because of the offset in GetValue.
    /// </summary>
    internal class DiagnosticReqInfo
    {
        /// <summary>
        /// Stored when a reply for command 0 arrives, but GetCommands skips this command, so it is
        /// neither requested by CreateTxIxRequests nor shown in the report.
        /// </summary>
        public uint LastShutDownReason;
        public uint NumPowerCycles;
        /// <summary>
        /// Serves as the base for the interval percentages and for the power-cycles-per-week figure
        /// in GetAsStrs; zero disables both.
        /// </summary>
        public uint NumRunningMinutes;
        // Stored with an offset of 55: max_temp - 55
        public uint MaxTemp;
        // Stored with an offset of 55: min_temp - 55
        public uint MinTemp;
        /// <summary>
        /// GetAsStrs reports each interval as minutes and as a share of NumRunningMinutes; the band
        /// each one covers is given by its label in GetNamePrefered.
        /// </summary>
        public uint TempInterval_1_05;
        public uint TempInterval_2_06;
        public uint TempInterval_3_07;
        public uint TempInterval_4_08;
        public uint TempInterval_5_09;
        public uint TempInterval_6_10;
        public uint TempInterval_7_11;
        public uint TempInterval_8_12;
        public uint TempInterval_9_13;
        /// <summary>
        /// Printed as a bare number with no unit or derived figure.
        /// </summary>
        public uint OverCurrentOccurrenceCounter;

        /// <summary>
        /// Rebuilds the whole report on every call, so a report reflects the field values at the
        /// moment it is printed.
        /// </summary>
        public override string ToString()
        {
            return AsStr;
        }

        public string AsStr
        {
            get
            {
                return GetAsStr();
            }
        }

        public static bool TraceOn = false;

        /// <summary>
        /// Widens to long so the 55 offset on the temperatures can go negative: raw MaxTemp 80
        /// gives 25, raw 0 gives -55. Every other command is returned unchanged.
        /// </summary>
        public long GetValue(DiagnosticReqCmd idCmd)
        {
            var rawValue = GetValueBase(idCmd);
            switch (idCmd)
            {
            case DiagnosticReqCmd.MaxTemp:
            case DiagnosticReqCmd.MinTemp:
            {
                var nValue = (long) rawValue;
                nValue = nValue - 55;
                return nValue;
            }
            default:
                return rawValue;
            }
        }

        /// <summary>
        /// Plain field lookup by command; any value outside the enum's named members yields 0.
        /// </summary>
        public uint GetValueBase(DiagnosticReqCmd idCmd)
        {
            switch (idCmd)
            {
                case DiagnosticReqCmd.LastShutDownReason:
                    return LastShutDownReason;
                case DiagnosticReqCmd.NumPowerCycles:
                    return NumPowerCycles;
                case DiagnosticReqCmd.NumRunningMinutes:
                    return NumRunningMinutes;
                case DiagnosticReqCmd.MaxTemp:
                    return MaxTemp;
                case DiagnosticReqCmd.MinTemp:
                    return MinTemp;
                case DiagnosticReqCmd.TempInterval_1_05:
                    return TempInterval_1_05;
                case DiagnosticReqCmd.TempInterval_2_06:
                    return TempInterval_2_06;
                case DiagnosticReqCmd.TempInterval_3_07:
                    return TempInterval_3_07;
                case DiagnosticReqCmd.TempInterval_4_08:
                    return TempInterval_4_08;
                case DiagnosticReqCmd.TempInterval_5_09:
                    return TempInterval_5_09;
                case DiagnosticReqCmd.TempInterval_6_10:
                    return TempInterval_6_10;
                case DiagnosticReqCmd.TempInterval_7_11:
                    return TempInterval_7_11;
                case DiagnosticReqCmd.TempInterval_8_12:
                    return TempInterval_8_12;
                case DiagnosticReqCmd.TempInterval_9_13:
                    return TempInterval_9_13;
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter:
                    return OverCurrentOccurrenceCounter;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Falls back to the enum name right-aligned to 24 characters so that its " = " separator
        /// lines up with the space-padded preferred labels; PadLeft never shortens a longer name.
        /// </summary>
        private static string GetName(DiagnosticReqCmd idCmd)
        {
            string name = idCmd.ToString();
            string namePrefered = GetNamePrefered(idCmd);
            if (namePrefered == null)
            {
                namePrefered = name.PadLeft(24);
            }
            return namePrefered;
        }

        /// <summary>
        /// Returns null for values outside the named members, which triggers the fallback in
        /// GetName. GetAsStr searches the output for "TI1", so changing that tag removes the blank
        /// line before the interval block.
        /// </summary>
        private static string GetNamePrefered(DiagnosticReqCmd idCmd)
        {
            switch (idCmd)
            {
                case DiagnosticReqCmd.LastShutDownReason:
                    return "          ShutDownReason"; 
                case DiagnosticReqCmd.NumPowerCycles:
                    return "            PowerOnCount";
                case DiagnosticReqCmd.NumRunningMinutes:
                    return "             TimeRunning";
                case DiagnosticReqCmd.MaxTemp:
                    return "                    Tmax";
                case DiagnosticReqCmd.MinTemp:
                    return "                    Tmin";
                case DiagnosticReqCmd.TempInterval_1_05:
                    return "  [-55 ≤ T ≤ -30 °C] TI1";
                case DiagnosticReqCmd.TempInterval_2_06:
                    return "  [-29 ≤ T ≤ -1  °C] TI2";
                case DiagnosticReqCmd.TempInterval_3_07:
                    return "  [  0 ≤ T ≤ 39  °C] TI3";
                case DiagnosticReqCmd.TempInterval_4_08:
                    return "  [ 40 ≤ T ≤ 59  °C] TI4";
                case DiagnosticReqCmd.TempInterval_5_09:
                    return "  [ 60 ≤ T ≤ 79  °C] TI5";
                case DiagnosticReqCmd.TempInterval_6_10:
                    return "  [ 80 ≤ T ≤ 99  °C] TI6";
                case DiagnosticReqCmd.TempInterval_7_11:
                    return "  [100 ≤ T ≤ 109 °C] TI7";
                case DiagnosticReqCmd.TempInterval_8_12:
                    return "  [110 ≤ T ≤ 119 °C] TI8";
                case DiagnosticReqCmd.TempInterval_9_13:
                    return "  [120 ≤ T ≤ 125 °C] TI9";
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter:
                    return  "   OverCurrentOccurrence";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a two-column table of label and value text, one row per command in GetCommands
        /// order. Running minutes are converted to weeks for the power-cycle rate. For example,
        /// 20160 minutes is 336 hours, which is 14 days or 2 weeks, so 700 power cycles print as
        /// "700 = 350 per running week".
        /// </summary>
        private List<List<string>> GetAsStrs()
        {
            var rows = new List<List<string>>();

            var cmds = DiagnosticReqCmdHelper.GetCommands();
            var lTimeRunning = GetValue(DiagnosticReqCmd.NumRunningMinutes);
            var timeRunningMinutes = (double) lTimeRunning;
            var timeSpanForTimeRunning = TimeSpan.FromMinutes(timeRunningMinutes);
            var timeInHours = timeSpanForTimeRunning.TotalHours;

            // perDay and perWeek are zero when no running minutes are recorded, which the perWeek
            // > 0 test below relies on.
            var perDay = timeInHours/24.0;
            var perWeek = perDay/7.0;

            foreach (var cmd in cmds)
            {
                var name = GetName(cmd);
                var iValue = GetValue(cmd);
                double value = iValue;
                var strValue = iValue.ToString();
                switch (cmd)
                {
                    case DiagnosticReqCmd.NumPowerCycles:
                        // Skips the rate entirely when running time is zero, avoiding a division
                        // by zero; "F0" rounds to a whole number.
                        if (perWeek > 0)
                        {
                            var perWeekX = value/perWeek;
                            var strPerWeek = perWeekX.ToString("F0");
                            var extrPerWeek = string.Format(" = {0} per running week", strPerWeek);
                            strValue += extrPerWeek;
                        }
                        break;
                    case DiagnosticReqCmd.NumRunningMinutes:
                    case DiagnosticReqCmd.TempInterval_1_05:
                    case DiagnosticReqCmd.TempInterval_2_06:
                    case DiagnosticReqCmd.TempInterval_3_07:
                    case DiagnosticReqCmd.TempInterval_4_08:
                    case DiagnosticReqCmd.TempInterval_5_09:
                    case DiagnosticReqCmd.TempInterval_6_10:
                    case DiagnosticReqCmd.TempInterval_7_11:
                    case DiagnosticReqCmd.TempInterval_8_12:
                    case DiagnosticReqCmd.TempInterval_9_13:
                    {
                        // Zero values are left as a bare "0" with no unit, percentage or
                        // breakdown.
                        if (iValue > 0)
                        {
                            // Worked example: an interval of 3000 minutes out of 12000 running
                            // minutes gives 25.0. "F1" may format with a comma in some cultures,
                            // so Replace forces a dot.
                            var percentage = timeRunningMinutes > 0 ? (100.0*value)/timeRunningMinutes : 0.0;
                            var strPct = percentage.ToString("F1").Replace(',', '.');
                            // "100.0 %" would be seven characters, so exactly 100 gets the shorter
                            // "100 %". Other values are padded to six characters, so "5.0 %"
                            // aligns with "25.0 %". The running-time row itself always gives 100
                            // when it is positive.
                            var strPctx = (percentage == 100) ? "100 %" : string.Format("{0} %", strPct).PadRight(6);

                            var isRunningMinutes = (cmd == DiagnosticReqCmd.NumRunningMinutes);
                            // Interval rows read like "25.0 % = 3000 minutes", while the
                            // running-time row only gets the unit, since its share of itself
                            // carries no information.
                            if (!isRunningMinutes)
                            {
                                strValue = strPctx + " = " + strValue + " minutes";
                            }
                            else
                            {
                                strValue += " minutes";
                            }

                            // Breakdown example: 3000 minutes is 50 hours, which gives "[days=2,
                            // hours=2, minutes=0]". Values under one hour get no breakdown.
                            var timeSpan = TimeSpan.FromMinutes(value);
                            var days = timeSpan.Days;
                            var hours = timeSpan.Hours;
                            var minutes = timeSpan.Minutes;
                            if (days > 0)
                            {
                                var strD = string.Format("[days={0}, hours={1}, minutes={2}]", days, hours, minutes);
                                strValue = strValue + " = " + strD;
                            }
                            else if (hours > 0)
                            {
                                var strD = String.Format("[hours={0}, minutes={1}]", hours, minutes);
                                strValue = strValue + " = " + strD;
                            }
                        }
                        break;
                    }
                    case DiagnosticReqCmd.MaxTemp:
                    case DiagnosticReqCmd.MinTemp:
                        // The value here already has the 55 offset removed by GetValue.
                        strValue += " °C";
                        break;
                }

                var asStr = new List<string>();
                asStr.Add(name);
                asStr.Add(strValue);
                rows.Add(asStr);
            }
            return rows;
        }

        /// <summary>
        /// Joins the rows as "label = value" lines ending in CRLF and inserts an extra blank line
        /// before the first temperature-interval row. A null or short row prints empty strings
        /// rather than failing.
        /// </summary>
        private string GetAsStr()
        {
            var res = GetAsStrs();

            var sb = new StringBuilder();
            foreach (var items in res)
            {
                var count = (items == null) ? 0 : items.Count;
                var s0 = (count > 0) ? items[0] : string.Empty;
                var s1 = (count > 1) ? items[1] : string.Empty;
                // Special code for LineFeed before this item: "TI1"
                if (s0.IndexOf("TI1") != -1)
                {
                    sb.Append("\r\n");
                }
                // Generic code
                sb.Append(s0);
                sb.Append(" = ");
                sb.Append(s1);
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
    }

    internal static class DiagnosticReqCmdHelper
    {
        /// <summary>
        /// While this is false, the first five commands are placed in a fixed order and the rest
        /// follow in enum order. The result is NumPowerCycles, NumRunningMinutes, MinTemp, MaxTemp,
        /// OverCurrentOccurrenceCounter, then TI1 to TI9.
        /// </summary>
        private static bool IsCommandsInNumberOrder = false;
        /// <summary>
        /// Built on the first call and then returned as the same list instance every time. Anything
        /// that changes this list alters all later requests and reports.
        /// </summary>
        private static List<DiagnosticReqCmd> m_commands;

        public static List<DiagnosticReqCmd> GetCommands()
        {
            if (m_commands == null)
            {
                m_commands = new List<DiagnosticReqCmd>();
                // Enum.GetValues returns the members in ascending value order, which sets the
                // order of everything not placed explicitly above.
                var allCmds = (DiagnosticReqCmd[]) Enum.GetValues(typeof (DiagnosticReqCmd));

                if (!IsCommandsInNumberOrder)
                {
                    m_commands.Add(DiagnosticReqCmd.NumPowerCycles);
                    m_commands.Add(DiagnosticReqCmd.NumRunningMinutes);
                    m_commands.Add(DiagnosticReqCmd.MinTemp);
                    m_commands.Add(DiagnosticReqCmd.MaxTemp);
                    m_commands.Add(DiagnosticReqCmd.OverCurrentOccurrenceCounter);
                }

                // Complement the lists of commands by adding all commands that lacks here yet.
                foreach (var cmd in allCmds)
                {
                    // Excluding this command keeps it out of both the request list and the report,
                    // while WriteRequestResult can still store its value.
                    var yetIgnored = (cmd == DiagnosticReqCmd.LastShutDownReason);
                    if (yetIgnored)
                    {
                        continue; // not used in the application yet.
                    }

                    // A linear scan is enough here, since the enum has fifteen members.
                    var exists = false;
                    foreach (var yetCmd in m_commands)
                    {
                        if (yetCmd == cmd)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (exists)
                    {
                        continue;
                    }
                    m_commands.Add(cmd);
                }
            }
            return m_commands;
        }

        /// <summary>
        /// Puts the command number in the single data byte of a frame on 11-bit id 0x559; for
        /// example, MaxTemp becomes data {0x03}.
        /// </summary>
        public static StdCanMessage CreateTxIxRequest(DiagnosticReqCmd cmd)
        {
            var byteCmd = (byte) cmd;
            var canMessageForCmd = new StdCanMessage();
            canMessageForCmd.id = 0x559;
            canMessageForCmd.length = 1;
            canMessageForCmd.data = new byte[1];
            canMessageForCmd.data[0] = byteCmd;
            return canMessageForCmd;
        }

        /// <summary>
        /// Produces one request per entry of GetCommands, in the same order, which is fourteen
        /// messages with the current enum.
        /// </summary>
        public static List<StdCanMessage> CreateTxIxRequests()
        {
            var allCommands = new List<StdCanMessage>();
            var cmds = GetCommands();
            foreach (var cmd in cmds)
            {
                var reqCmd = CreateTxIxRequest(cmd);
                allCommands.Add(reqCmd);
            }
            return allCommands;
        }

        /// <summary>
        /// Takes the command from the first byte of the sent request rather than from the reply, so
        /// each reply must be paired with the request that caused it. Any null or too-short message
        /// makes it return without changing info. info itself is not checked, so it must be
        /// non-null.
        /// </summary>
        public static void WriteRequestResult(DiagnosticReqInfo info, StdCanMessage txReqCmd, StdCanMessage rxReqResult)
        {
            if (txReqCmd == null)
                return;

            if (txReqCmd.data == null)
                return;

            if (txReqCmd.data.Length < 1)
                return;

            var cmd = txReqCmd.data[0];

            if (txReqCmd.data.Length < 1)
                return;

            if (rxReqResult == null)
                return;

            if (rxReqResult.data == null)
                return;

            if (rxReqResult.data.Length < 4)
                return;

            uint v0 = rxReqResult.data[0];
            uint v1 = rxReqResult.data[1];
            uint v2 = rxReqResult.data[2];
            uint v3 = rxReqResult.data[3];

            // Reads the first four reply bytes as big-endian: 00 00 01 2C gives 300. Any bytes
            // after the fourth are ignored.
            var value = (v0 << 24) | (v1 << 16) | (v2 << 8) | v3;

            // Rejects request bytes above the highest command, so only values 0 to 14 reach the
            // enum cast below.
            if (cmd > (byte) DiagnosticReqCmd.OverCurrentOccurrenceCounter) 
                return;

            switch ((DiagnosticReqCmd) cmd)
            {
                case DiagnosticReqCmd.LastShutDownReason:
                    info.LastShutDownReason = value;
                    break;
                case DiagnosticReqCmd.NumPowerCycles:
                    info.NumPowerCycles = value;
                    break;
                case DiagnosticReqCmd.NumRunningMinutes:
                    info.NumRunningMinutes = value;
                    break;
                case DiagnosticReqCmd.MaxTemp:
                    info.MaxTemp = value;
                    break;
                case DiagnosticReqCmd.MinTemp:
                    info.MinTemp = value;
                    break;
                case DiagnosticReqCmd.TempInterval_1_05:
                    info.TempInterval_1_05 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_2_06:
                    info.TempInterval_2_06 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_3_07:
                    info.TempInterval_3_07 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_4_08:
                    info.TempInterval_4_08 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_5_09:
                    info.TempInterval_5_09 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_6_10:
                    info.TempInterval_6_10 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_7_11:
                    info.TempInterval_7_11 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_8_12:
                    info.TempInterval_8_12 = value;
                    break;
                case DiagnosticReqCmd.TempInterval_9_13:
                    info.TempInterval_9_13 = value;
                    break;
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter:
                    info.OverCurrentOccurrenceCounter = value;
                    break;
            }
        }
         
    }

    public static class MessageParser
    {
        /// <summary>
        /// Never returns null. An unparsable id becomes 0, and missing or unparsable data becomes
        /// an empty array with length 0.
        /// </summary>
        public static StdCanMessage ToStdCanMessage(string msgAsStr)
        {
            short idForMsg;
            byte[] dataForMsg;
            ParseMsgData(msgAsStr, out idForMsg, out dataForMsg);

            return new StdCanMessage() { id = idForMsg, data = dataForMsg, length = (short)dataForMsg.Length };
        }

        /// <summary>
        /// Splits at the first space into an id token and a data part, both read as hex. For
        /// example, "0x559 01 02" gives id 0x559 and data {0x01, 0x02}.
        /// </summary>
        private static void ParseMsgData(string msgAsStr, 
            out short idForMsg, 
            out byte[] dataForMsg)
        {
            idForMsg = 0;
            dataForMsg = null;
            var parts = SplitAtFirstSpace(msgAsStr);

            var strIdForMsg = parts.Count > 0 ? parts[0] : string.Empty;
            var strDataForMsg = parts.Count > 1 ? parts[1] : string.Empty;

            var parsedId = ToInt(strIdForMsg);
            if (parsedId != null)
            {
                idForMsg = parsedId.Value;
            }
            dataForMsg = FromHexStrToData(strDataForMsg);
            if (dataForMsg == null)
            {
                dataForMsg = new byte[0];
            }

            // Some validations...
            var hasEffectOn11bit = ((idForMsg & ~2047) != 0);
            // Keeps only the low 11 bits (2047 = 0x7FF) so the id fits a standard frame. For
            // example, 0x1559 becomes 0x559, and "FFFF", which parses as -1, becomes 0x7FF.
            if (hasEffectOn11bit)
            {
                idForMsg = (short)(idForMsg & 2047);
            }
        }


        /// <summary>
        /// Drops everything up to and including the first 'x' or 'X', so "0x559", "x559" and "559"
        /// all parse as hex 0x559. Returns null when nothing is left or when the value needs more
        /// than four hex digits.
        /// </summary>
        private static short? ToInt(string s)
        {
            var idxOfX = s.IndexOf("x", StringComparison.InvariantCultureIgnoreCase);
            if (idxOfX != -1)
            {
                var idx = idxOfX + 1;
                var n = s.Length - 1;
                // l works out to s.Length - idx, the count of characters after the x; it is zero
                // when the x is the last character.
                var l = (1 + (n - idx));
                var s1 = (l <= 0) ? string.Empty : s.Substring(idx, l);

                s = s1;
            }
            short intValue;
            if (!short.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out intValue))
            {
                return null;
            }
            return intValue;
        }
        /// <summary>
        /// Ignores every character that is not a hex digit, so spaces, commas or dashes can
        /// separate bytes. Digits are paired as they appear, even across separators, so "1 2" gives
        /// 0x12. A final unpaired digit is dropped.
        /// </summary>
        private static byte[] FromHexStrToData(string s)
        {
            var reslist = new List<byte>();
            var count = (s == null) ? 0 : s.Length;
            var sb = new StringBuilder();
            for (var i = 0; i < count; i++)
            {
                var c = s[i];
                var upper = char.ToUpper(c);
                var isHex = (char.IsDigit(upper) || (upper >= 'A' && upper <= 'F'));
                if (!isHex)
                {
                    continue;
                }

                sb.Append(upper);
                if (sb.Length != 2)
                {
                    continue;
                }

                var str = sb.ToString();
                sb.Clear();
                byte b;
                if (byte.TryParse(str, System.Globalization.NumberStyles.HexNumber, null, out b))
                {
                    reslist.Add(b);
                }
            }

            // Keeps only the first eight bytes, the limit for a standard CAN data field.
            if (reslist.Count > 8)
            {
                // Message lengths (in data area) can be 1-8 byte.
                while (reslist.Count > 8)
                {
                    reslist.RemoveAt(reslist.Count - 1);
                }
            }
            return reslist.ToArray();
        }

        /// <summary>
        /// Returns no parts for null or whitespace input, one part when there is no space, and
        /// otherwise two parts. The second part is empty when the space is the last character. Only
        /// the space character splits, and a leading space makes the first part empty, which ToInt
        /// then rejects.
        /// </summary>
        private static IList<string> SplitAtFirstSpace(string msgAsStr)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(msgAsStr))
            {
                return result;
            }

            var idx = msgAsStr.IndexOf(' ');
            if (idx == -1)
            {
                result.Add(msgAsStr);
                return result;
            }

            var idx1 = idx + 1;
            var n = msgAsStr.Length - 1;
            var l = (1 + (n - idx1));
            var rest = (l <= 0) ? string.Empty : msgAsStr.Substring(idx1, l);

            var first = msgAsStr.Substring(0, idx);

            result.Add(first);
            result.Add(rest);

            return result;
        }
    }

    enum IxNodeIdBaudrateCommitStatus
    {
        FirstCommunicationInitiative,
        ReConnectCommunicationInitiative,
        ReConnectStarts,
        ReConnectReady,
        ChangingSettingsInApp,
        ChangeNodeIdInApp,
        Error,
        OkChangedSettingsInApp,
        OkWrittenChangeToUnit,
        OkReady,
    }

    /// <summary>
    /// Overlays four bytes on the storage of one float, so a float can be assembled from received
    /// bytes or split into bytes. Byte1 is the lowest-address byte, which is the least significant
    /// byte of the IEEE 754 pattern on little-endian machines.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct FrequencyFloat
    {
        [FieldOffset(0)]
        public byte Byte1;
        [FieldOffset(1)]
        public byte Byte2;
        [FieldOffset(2)]
        public byte Byte3;
        [FieldOffset(3)]
        public byte Byte4;
        [FieldOffset(0)]
        public float f;
    }

    public delegate void DeviceBootupAction(int deviceId);

    public delegate void Finished();

    public delegate void FirmwareUpgradeFinished();

    public enum NumberStatus { HexadecimalNoX, HexadecimalWithX, Decimal, NoNumber}

    public delegate void AnAction();

    public delegate void ClearLoadTest();

    public delegate void DiagRequestAliveAction();

    public delegate void DiagRequestReadyAction(string value);

    public delegate bool IsOkValueUInt(uint value);



    public enum CanDriverSelected
    { IxxatVci3, IxxatVci4, SimCan }

    public interface CanDriverInterface
    { 
        CanDriverInterface CreateTemporaryInterface();
        void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface);
        bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval);
        void AddRxId(uint canRxId);
        bool Init(int Baudrate, uint net);
        bool Close();
        bool SendMessage(StdCanMessage msg);
        bool GetMessage(
           out StdCanMessage msg, uint timeout);
        void Reset();
    }


    enum CommandLineOperation
    {
        Undefined,
        None,
        ProgramApplication,
        ProgramBootloader,
        ProgramWififirmware,
        ProgramWifiluascripts,
        GetMac
    }

    enum IxIcmName
    {
        Undefined,
        DataStructureRevision,
        ArticleNumberPCB,
        SerialNumberPCB,
        RevisionPCB,
        SerialNumberOfUnit,
        ManufacturingDate,
        ProductRevision,
        ProductArticleNumber,
        WifiMacAddress,
        CountAnalogInputs,
        CountDigitalInputs,
        CountFrequencyInputs,
        CountAnalogOutputs,
        SizeOfFlashMemory,
        CountCanInterfaces,
        ReservedForAdditionalFields 
    }

    /// <summary>
    /// These numbers are sent as the request byte and checked in WriteRequestResult against
    /// OverCurrentOccurrenceCounter. A new command with a higher value would be rejected there
    /// unless that check changes, and GetValueBase and GetNamePrefered would also need cases for
    /// it.
    /// </summary>
    enum DiagnosticReqCmd
    {
        LastShutDownReason = 0,
        NumPowerCycles = 1,
        NumRunningMinutes = 2,
        MaxTemp = 3,
        MinTemp = 4,
        TempInterval_1_05 = 5,
        TempInterval_2_06 = 6,
        TempInterval_3_07 = 7,
        TempInterval_4_08 = 8,
        TempInterval_5_09 = 9,
        TempInterval_6_10 = 10,
        TempInterval_7_11 = 11,
        TempInterval_8_12 = 12,
        TempInterval_9_13 = 13,
        OverCurrentOccurrenceCounter = 14,
    };

    /// <summary>
    /// These values are the CANopen NMT command specifiers sent by a master to change a node's
    /// state.
    /// </summary>
    public enum CANopenMasterCmd
    {
        // Start of remote node.
        EnterOperational = 1, 
        // Stop remote node.
        EnterStop = 2, 
        // Put remote node in pre-operational mode.
        EnterPreOperational = 128, // 0x80
        // Reset node.
        ResetNode = 129, // 0x81
        // Reset communication, i.e. communication parameters are set to power
        // on values.
        ResetCommunication = 130 // 0x82
    }
}
