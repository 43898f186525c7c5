/*
 * Holds one device's raw 32-bit diagnostic counters and renders them as an aligned text report.
 * DiagnosticReqCmdHelper.WriteRequestResult fills the public fields, and GetValue reads a field by
 * command, converting temperatures to degrees Celsius. ToString runs GetAsStr, which asks
 * GetAsStrs for a name and text pair per command, in DiagnosticReqCmdHelper.GetCommands order, and
 * joins them into lines. The report is rebuilt on every call, so it reflects the current field
 * values. Percentages and the power-cycle average in the report are measured against
 * NumRunningMinutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CANopentool
{
    class DiagnosticReqInfo
    {
        public static bool TraceOn = false;

        /// <summary>
        /// Raw reply values. Each stays 0 until a reply for its command is stored, so 0 also means
        /// not yet read. MaxTemp and MinTemp hold degrees Celsius plus 55, which GetValue removes.
        /// </summary>
        public uint LastShutDownReason = 0;
        public uint NumPowerCycles = 0;
        public uint NumRunningMinutes = 0;
        public uint MaxTemp = 0;
        public uint MinTemp = 0;
        public uint TempInterval_1_05 = 0;
        public uint TempInterval_2_06 = 0;
        public uint TempInterval_3_07 = 0;
        public uint TempInterval_4_08 = 0;
        public uint TempInterval_5_09 = 0;
        public uint TempInterval_6_10 = 0;
        public uint TempInterval_7_11 = 0;
        public uint TempInterval_8_12 = 0;
        public uint TempInterval_9_13 = 0;
        public uint OverCurrentOccurrenceCounter = 0;

        public override string ToString()
        {
            return AsStr;
        }

        /// <summary>
        /// Computed on each read, not cached.
        /// </summary>
        public string AsStr
        {
            get
            {
                string result = this.GetAsStr();
                return result;
            }
        }

        /// <summary>
        /// Widens to Int64 so a temperature can go below zero: raw MaxTemp 80 gives 25, and raw 0
        /// gives -55. Every other command returns its raw value unchanged.
        /// </summary>
        public Int64 GetValue(DiagnosticReqCmd idCmd)
        {
            uint value = this.GetValueBase(idCmd);
            switch(idCmd)
            {
                case DiagnosticReqCmd.MaxTemp:
                case DiagnosticReqCmd.MinTemp:
                    {
                        Int64 result = value;
                        result -= 55;
                        return result;
                    }
                default:
                    {
                        return value;
                    }
            }
        }

        /// <summary>
        /// Maps a command to its field; a value outside the listed cases yields 0.
        /// </summary>
        public uint GetValueBase(DiagnosticReqCmd idCmd)
        {
            switch (idCmd)
            {
                case DiagnosticReqCmd.LastShutDownReason: return this.LastShutDownReason;
                case DiagnosticReqCmd.NumPowerCycles: return this.NumPowerCycles;
                case DiagnosticReqCmd.NumRunningMinutes: return this.NumRunningMinutes;
                case DiagnosticReqCmd.MaxTemp: return this.MaxTemp;
                case DiagnosticReqCmd.MinTemp: return this.MinTemp;
                case DiagnosticReqCmd.TempInterval_1_05: return this.TempInterval_1_05;
                case DiagnosticReqCmd.TempInterval_2_06: return this.TempInterval_2_06;
                case DiagnosticReqCmd.TempInterval_3_07: return this.TempInterval_3_07;
                case DiagnosticReqCmd.TempInterval_4_08: return this.TempInterval_4_08;
                case DiagnosticReqCmd.TempInterval_5_09: return this.TempInterval_5_09;
                case DiagnosticReqCmd.TempInterval_6_10: return this.TempInterval_6_10;
                case DiagnosticReqCmd.TempInterval_7_11: return this.TempInterval_7_11;
                case DiagnosticReqCmd.TempInterval_8_12: return this.TempInterval_8_12;
                case DiagnosticReqCmd.TempInterval_9_13: return this.TempInterval_9_13;
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter: return this.OverCurrentOccurrenceCounter;
                default: return 0;
            }
        }

        /// <summary>
        /// Uses the fixed label when there is one, otherwise the enum name right-aligned to 24
        /// characters. Every named enum value has a label, so the fallback is reached only for
        /// out-of-range casts.
        /// </summary>
        private static string GetName(DiagnosticReqCmd idCmd)
        {
            string result = idCmd.ToString();
            string sNamePrefered = DiagnosticReqInfo.GetNamePrefered(idCmd);
            if (sNamePrefered == null)
                sNamePrefered = result.PadLeft(24);
            return sNamePrefered;
        }

        /// <summary>
        /// Labels are right-aligned like the 24-wide fallback so the " = " separators in GetAsStr
        /// line up in one column. The TI labels show the temperature band each interval counter
        /// covers, and null means no label.
        /// </summary>
        private static string GetNamePrefered(DiagnosticReqCmd idCmd)
        {
            switch(idCmd)
            {
                case DiagnosticReqCmd.LastShutDownReason: return "          ShutDownReason";
                case DiagnosticReqCmd.NumPowerCycles: return "            PowerOnCount";
                case DiagnosticReqCmd.NumRunningMinutes: return "             TimeRunning";
                case DiagnosticReqCmd.MaxTemp: return "                    Tmax";
                case DiagnosticReqCmd.MinTemp: return "                    Tmin";
                case DiagnosticReqCmd.TempInterval_1_05: return "  [-55 ≤ T ≤ -30 °C] TI1";
                case DiagnosticReqCmd.TempInterval_2_06: return "  [-29 ≤ T ≤ -1  °C] TI2";
                case DiagnosticReqCmd.TempInterval_3_07: return "  [  0 ≤ T ≤ 39  °C] TI3";
                case DiagnosticReqCmd.TempInterval_4_08: return "  [ 40 ≤ T ≤ 59  °C] TI4";
                case DiagnosticReqCmd.TempInterval_5_09: return "  [ 60 ≤ T ≤ 79  °C] TI5";
                case DiagnosticReqCmd.TempInterval_6_10: return "  [ 80 ≤ T ≤ 99  °C] TI6";
                case DiagnosticReqCmd.TempInterval_7_11: return "  [100 ≤ T ≤ 109 °C] TI7";
                case DiagnosticReqCmd.TempInterval_8_12: return "  [110 ≤ T ≤ 119 °C] TI8";
                case DiagnosticReqCmd.TempInterval_9_13: return "  [120 ≤ T ≤ 125 °C] TI9";
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter: return "   OverCurrentOccurrence";
                default: return null;
            }
        }

        /// <summary>
        /// Returns a two-element list of name and text per command. LastShutDownReason is absent
        /// because GetCommands leaves it out.
        /// </summary>
        private List<List<string>> GetAsStrs()
        {
            // Output format: [Name][HumanReadableValue]

            var result = new List<List<string>>();

            var commands = DiagnosticReqCmdHelper.GetCommands();

            // Running time is converted to weeks once, up front, for the power-cycle average:
            // 20160 minutes is 336 hours, 14 days, 2 weeks.
            Int64 long_numRunningMinutes = this.GetValue(DiagnosticReqCmd.NumRunningMinutes);
            double double_numRunningMinutes = long_numRunningMinutes;
            TimeSpan numRunningMinutes = TimeSpan.FromMinutes(double_numRunningMinutes);
            double numRunningHours = numRunningMinutes.TotalHours;
            double numRunningDays = 0.041666666666666666 * numRunningHours; // 1/24 days per hour
            double numRunningWeeks = (1/7.0)*numRunningDays;

            foreach (DiagnosticReqCmd idCmd in commands)
            {
                string name = DiagnosticReqInfo.GetName(idCmd);
                Int64 value = this.GetValue(idCmd);
                double double_value = value;
                string sHumanValue = value.ToString();
                switch (idCmd)
                {
                    case DiagnosticReqCmd.NumPowerCycles:
                        {
                            // No average is added when running time is zero, which avoids a
                            // division by zero. F0 rounds to a whole number, e.g. 50 cycles over 2
                            // weeks appends " = 25 per running week".
                            if (numRunningWeeks > 0)
                            {
                                double avg = double_value/numRunningWeeks;
                                string str_avg = avg.ToString("F0");
                                string sAlsoAvg = string.Format(" = {0} per running week", str_avg);
                                sHumanValue += sAlsoAvg;
                            }
                            break;
                        }
                    // These counters are in minutes. NumRunningMinutes shares this branch to get
                    // the day and hour breakdown but not the percentage prefix.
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
                            // A zero counter keeps its bare text "0".
                            if (value > 0)
                            {
                                // Share of total running time: 5040 of 20160 minutes gives 25.0.
                                // When NumRunningMinutes is 0 the share is 0 rather than a
                                // division by zero.
                                double time_percentage = double_numRunningMinutes > 0 ? 100*double_value/double_numRunningMinutes : 0;
                                // Replacing the comma gives a dot as the decimal separator even
                                // under cultures that format with a comma.
                                string value_percentage = time_percentage.ToString("F1").Replace(',', '.');
                                // Exactly 100 shows as "100 %"; other values are padded to 6
                                // characters, so "25.0 %" and "5.0 % " take the same width.
                                string sPercentageTimeSpent = time_percentage == 100 ? "100 %" : string.Format("{0} %", value_percentage).PadRight(6);
                                
                                if (idCmd != DiagnosticReqCmd.NumRunningMinutes)
                                    sHumanValue = sPercentageTimeSpent + " = " + sHumanValue + " minutes";
                                else
                                    sHumanValue += " minutes";

                                // number of days, if any
                                TimeSpan tValue = TimeSpan.FromMinutes(double_value);
                                // Breaks the counter itself into days, hours and minutes. 5040
                                // minutes gives days 3, hours 12, minutes 0, so the line reads
                                // "25.0 % = 5040 minutes = [days=3, hours=12, minutes=0]". Below
                                // 60 minutes no bracket is added.
                                int numDays = tValue.Days;
                                int numHours = tValue.Hours;
                                int numMinutes = tValue.Minutes;
                                if (numDays > 0)
                                {
                                    string s = string.Format("[days={0}, hours={1}, minutes={2}]", numDays, numHours, numMinutes);
                                    sHumanValue = sHumanValue + " = " + s;
                                }
                                else if (numHours > 0)
                                {
                                    string s = string.Format("[hours={0}, minutes={1}]", numHours, numMinutes);
                                    sHumanValue = sHumanValue + " = " + s;
                                }
                            }
                            break;
                        }
                    case DiagnosticReqCmd.MaxTemp:
                    case DiagnosticReqCmd.MinTemp:
                        {
                            // GetValue has already removed the 55 offset, so this is the Celsius
                            // value.
                            sHumanValue += " °C";
                            break;
                        }
                    default: break;
                }

                var info = new List<string>();
                info.Add(name);
                info.Add(sHumanValue);

                result.Add(info);
            }

            return result;
        }

        /// <summary>
        /// Joins rows as "name = value" with CRLF line endings; a null or short row prints empty
        /// parts instead of throwing.
        /// </summary>
        private string GetAsStr()
        {
            var list = this.GetAsStrs();
            var sb = new StringBuilder();
            int count;
            string name, value;
            foreach (var item in list)
            {
                count = item == null ? 0 : item.Count;
                name = count > 0 ? item[0] : string.Empty;
                value = count > 1 ? item[1] : string.Empty;
                // Inserts a blank line before the first temperature-interval row, whose label
                // contains "TI1", to set that block apart.
                if (name.IndexOf("TI1") != -1)
                {
                    sb.Append("\r\n");
                }
                sb.Append(name);
                sb.Append(" = ");
                sb.Append(value);
                sb.Append("\r\n");
            }
            string result = sb.ToString();
            return result;
        }
    }
}
