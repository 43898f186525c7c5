/*
 * Builds diagnostic request frames for a fixed list of DiagnosticReqCmd values and decodes the
 * replies into a DiagnosticReqInfo. GetCommands builds the command order on its first call and
 * caches it. CreateTxIxRequests turns that order into one single-byte frame per command.
 * WriteRequestResult takes a sent frame with its reply and stores the reply's 32-bit value in the
 * field named by the sent command byte. The caller must pair each reply with the request that
 * produced it, because the command is read only from the sent frame.
 */
using System;
using System.Collections.Generic;

namespace CANopentool
{
    static class DiagnosticReqCmdHelper
    {
        /// <summary>
        /// When false, GetCommands puts five chosen commands ahead of the rest; when true, the list
        /// follows the enum's numeric order.
        /// </summary>
        private static bool IsCommandsInNumberOrder = false;

        /// <summary>
        /// Cached result of GetCommands. It is built on the first call and the same instance is
        /// returned to every caller, so a change one caller makes shows up in later frame lists and
        /// reports.
        /// </summary>
        private static List<DiagnosticReqCmd> m_commands;
        public static List<DiagnosticReqCmd> GetCommands()
        {
            if (m_commands == null)
            {
                m_commands = new List<DiagnosticReqCmd>();
                // Enum.GetValues yields the values sorted by number, from 0 (LastShutDownReason)
                // to 14 (OverCurrentOccurrenceCounter).
                DiagnosticReqCmd[] values = (DiagnosticReqCmd[])Enum.GetValues(typeof(DiagnosticReqCmd));
                if (!IsCommandsInNumberOrder)
                {
                    // put the favorites first
                    m_commands.Add(DiagnosticReqCmd.NumPowerCycles);
                    m_commands.Add(DiagnosticReqCmd.NumRunningMinutes);
                    m_commands.Add(DiagnosticReqCmd.MinTemp);
                    m_commands.Add(DiagnosticReqCmd.MaxTemp);
                    m_commands.Add(DiagnosticReqCmd.OverCurrentOccurrenceCounter);
                }
                // The loop skips LastShutDownReason and anything already added. With the
                // favourites on, the result is NumPowerCycles, NumRunningMinutes, MinTemp,
                // MaxTemp, OverCurrentOccurrenceCounter, then TempInterval_1_05 through
                // TempInterval_9_13: 14 commands.
                foreach (DiagnosticReqCmd idCmd in values)
                {
                    switch (idCmd)
                    {
                        case DiagnosticReqCmd.LastShutDownReason: continue; // remove because uninteresting

                        default:
                            {
                                // get rid of duplicates
                                bool isPresent = false;
                                // A linear search is enough because the list never reaches 15
                                // entries.
                                foreach (DiagnosticReqCmd cmd in m_commands)
                                {
                                    if (cmd == idCmd)
                                    {
                                        isPresent = true;
                                        break;
                                    }
                                }
                                if (!isPresent)
                                {
                                    m_commands.Add(idCmd);
                                }
                                break;
                            }
                    }
                }
            }
            return m_commands;
        }

        /// <summary>
        /// Builds one request frame whose payload is the single byte holding the command's enum
        /// value, e.g. MinTemp sends data[0] = 4.
        /// </summary>
        public static StdCanMessage CreateTxIxRequest(DiagnosticReqCmd cmd)
        {
            byte command = (byte)cmd;
            var result = new StdCanMessage();
            // The sum is 0x559, so every request built here goes out on that one identifier.
            result.id = 0x0000 + 0x500 + 0x059;
            result.length = 1;
            result.data = new byte[1];
            result.data[0] = command;
            return result;
        }

        /// <summary>
        /// Builds one frame per GetCommands entry, in the same order, so LastShutDownReason is
        /// never requested through this method.
        /// </summary>
        public static List<StdCanMessage> CreateTxIxRequests()
        {
            var result = new List<StdCanMessage>();
            var commands = GetCommands();
            StdCanMessage frame;
            foreach (DiagnosticReqCmd cmd in commands)
            {
                frame = CreateTxIxRequest(cmd);
                result.Add(frame);
            }
            return result;
        }

        /// <summary>
        /// Returns without touching info if either frame is null or has no data, or if the reply
        /// carries fewer than 4 bytes.
        /// </summary>
        public static void WriteRequestResult(DiagnosticReqInfo info, StdCanMessage txReqCmd, StdCanMessage rxReqResult)
        {
            if (txReqCmd == null) return;
            if (txReqCmd.data == null) return;
            if (txReqCmd.data.Length < 1) return;
            // The command comes from the sent frame, not the reply, so a reply matched to the
            // wrong request lands in the wrong field.
            byte idCmd = txReqCmd.data[0];

            if (txReqCmd.data.Length < 1) return;

            if (rxReqResult == null) return;
            if (rxReqResult.data == null) return;
            if (rxReqResult.data.Length < 4) return;
            uint item0 = (uint)rxReqResult.data[0];
            uint item1 = (uint)rxReqResult.data[1];
            uint item2 = (uint)rxReqResult.data[2];
            uint item3 = (uint)rxReqResult.data[3];
            // Bytes are read big-endian: reply bytes 00 00 01 2C give 300. Bytes after the fourth
            // are ignored.
            uint value = (item0 << 24) | (item1 << 16) | (item2 << 8) | item3;

            // 14 is OverCurrentOccurrenceCounter, the highest DiagnosticReqCmd value; larger bytes
            // name no command and are dropped.
            if (idCmd > 14) return;
            DiagnosticReqCmd cmdId = (DiagnosticReqCmd)idCmd;
            switch (cmdId)
            {
                // A reply for command 0 is stored here even though CreateTxIxRequests never asks
                // for it.
                case DiagnosticReqCmd.LastShutDownReason:
                    {
                        info.LastShutDownReason =  value;
                        break;
                    }
                case DiagnosticReqCmd.NumPowerCycles:
                    {
                        info.NumPowerCycles = value;
                        break;
                    }
                case DiagnosticReqCmd.NumRunningMinutes:
                    {
                        info.NumRunningMinutes = value;
                        break;
                    }
                // Temperatures are stored raw; the 55 offset is removed later by
                // DiagnosticReqInfo.GetValue.
                case DiagnosticReqCmd.MaxTemp:
                    {
                        info.MaxTemp = value;
                        break;
                    }
                case DiagnosticReqCmd.MinTemp:
                    {
                        info.MinTemp = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_1_05:
                    {
                        info.TempInterval_1_05 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_2_06:
                    {
                        info.TempInterval_2_06 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_3_07:
                    {
                        info.TempInterval_3_07 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_4_08:
                    {
                        info.TempInterval_4_08 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_5_09:
                    {
                        info.TempInterval_5_09 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_6_10:
                    {
                        info.TempInterval_6_10 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_7_11:
                    {
                        info.TempInterval_7_11 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_8_12:
                    {
                        info.TempInterval_8_12 = value;
                        break;
                    }
                case DiagnosticReqCmd.TempInterval_9_13:
                    {
                        info.TempInterval_9_13 = value;
                        break;
                    }
                case DiagnosticReqCmd.OverCurrentOccurrenceCounter:
                    {
                        info.OverCurrentOccurrenceCounter = value;
                        break;
                    }
                default: break;
            }
        }
    }
}
