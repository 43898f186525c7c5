/*
 * Groups static switches and small helper types used by the AppWinIx2 form: flag and selector
 * fields, three enums, a baudrate list item, a UDP state holder and a serializable measurement
 * record. BauderateItem pairs display text with a parsed baudrate and offers static lookups that
 * accept null lists and out-of-range indexes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CANopentool
{
	public partial class AppWinIx2 : Form, IMessageFilter
	{
        static bool UseReInitForRestartClick = true;
        static bool AutoVersionForStartReadOn = false;
        static bool TraceDeviceBootup = false;
        static bool AvoidReadingVersionsAsConfirmationThatAppIsRunning = true;
        static bool UseToggleColor = false;
        static bool UseDeviceIdDebug = false;
        static bool UseInitialImplForNodeScanIds = false;
        /// <summary>
        /// Nullable, so it can also hold no value at all.
        /// </summary>
        static int? HexDigitCount = 2;
        static int ToUIntNImpl = 1;
        static bool GetMessagesForAWhileOn = false;
        static bool TraceKeyPressWhenInactive = false;
        static bool TestCanTemporaryOnOfEnabled = false;
        static int NodeScanExecuteImpl = 2;
        static bool UseNodeScanCanInitCheck = false;
        static bool UseQuestionForUpgradeFileProtectionDisabel = true;
        static bool UpgradeFileProtectionDisabeled = false;
        static bool KeepUpgradeFileProtectionDisabeled = false;
        static bool StripZeros = false;
        static bool UseFileContentValidation = false;
        static bool UseGetVersionFromFileContentWhenUpgrading = true;
        static bool SwitchToTestCanBaudrateForSwUpdate = false;

        enum NumberStatus
        {
            HexadecimalNoX,
            HexadecimalWithX,
            Decimal,
            NoNumber
        }

        enum SwUpgrade
        {
            Undef,
            App,
            Boot
        }

        enum SwUpgradeResult
        {
            OK,
            TransferFailed,
            TransferOk,
            BinFileNotOk
        }

        delegate void VoidAction();
		
		/// <summary>
		/// Keeps the list text and its numeric baudrate together so that lookups by index or by
		/// rate use the same list.
		/// </summary>
		class BauderateItem
        {
            public string Text;
            public int Baudrate;

            /// <summary>
            /// Text that is not an integer, such as "Auto", stores -1 as the baudrate.
            /// </summary>
            public BauderateItem(string text)
            {
                Text = text;
                int val;
                if (int.TryParse(text, out val))
                {
                    Baudrate = val;
                }
                else
                {
                    Baudrate = -1;
                }
            }

            public override string ToString()
            {
                // For example, text "500" gives "S=500, BR=500".
                return string.Format("S={0}, BR={1}", Text, Baudrate);
            }

            /// <summary>
            /// Falls back to 1000 when the index is out of range or the list is null.
            /// </summary>
            public static int GetBaudrate(IList<BauderateItem> items, int index)
            {
                BauderateItem item = GetBaudrateItem(items, index);
                if (item == null)
                {
                    return 1000;
                }
                return item.Baudrate;
            }

            public static BauderateItem GetBaudrateItem(IList<BauderateItem> items, int index)
            {
                // A null list is treated as empty, so every index returns null.
                int count = items == null ? 0 : items.Count;
                if (index < 0)
                {
                    return null;
                }
                if (!(index < count))
                {
                    return null;
                }

                return items[index];
            }

            /// <summary>
            /// Returns the first matching index, so duplicates resolve to the earliest one; -1 when
            /// none match or the list is null.
            /// </summary>
            public static int GetIndex(IList<BauderateItem> items, int baudrate)
            {
                int count = items == null ? 0 : items.Count;
                for(int i = 0; i < count; i++)
                {
                    BauderateItem item = items[i];
                    if (item.Baudrate == baudrate)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        // State object for receiving data from remote host.
        public class UdpState
        {
            public UdpState(){}
            public System.Net.IPEndPoint e;
            public System.Net.Sockets.UdpClient u;
        }

        /// <summary>
        /// Ten ushort fields followed by three char fields; each C# char is a 16-bit UTF-16 unit,
        /// not a byte.
        /// </summary>
        [Serializable]
        public struct WifiMeasureData
        {
            public ushort header;
            public ushort datalen;
            public ushort data1;
            public ushort data2;
            public ushort data3;
            public ushort data4;
            public ushort data5;
            public ushort data6;
            public ushort data7;
            public ushort data8;
            public char digin;
            public char ocstatus;
            public char endMarker;
        }
	}
}
