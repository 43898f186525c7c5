/*
 * Declares the form's static feature switches, a small item type that turns baud-rate text into a
 * number, and private enums and a delegate for use elsewhere in the form. The switches are static
 * initial values, so every form instance shares them. BauderateItem lists are looked up either by
 * position, with a fallback rate, or by rate, giving back a position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using CrossFireIXTool.Properties;

namespace CANopentool
{
    public partial class AppWinIx3 : System.Windows.Forms.Form 
        , System.Windows.Forms.IMessageFilter
    {
        #region OtherFields
        static bool UseReInitForRestartClick = true;
        static bool SendBroadcastResetWhenStartingUseBootupAuto = true;
        static bool AutoVersionForStartReadOn = false;
        static bool TraceDeviceBootup = false;
        static bool AvoidReadingVersionsAsConfirmationThatAppIsRunning = true;
        static bool UseToggleColor = false;
        static bool UseDeviceIdDebug = false;          
        static int? HexDigitCount = 2;          
        static int ToUIntNImpl = 1;          
        static bool GetMessagesForAWhileOn = false;          
        static bool TraceKeyPressWhenInactive = false;
        static bool TestCanTemporaryOnOfEnabled = false;          
        static bool UseQuestionForUpgradeFileProtectionDisabel = true;          
        static bool UpgradeFileProtectionDisabeled = false;          
        static bool KeepUpgradeFileProtectionDisabeled = false;          
        static bool StripZeros = false;          
        static bool UseFileContentValidation = false;          
        static bool UseGetVersionFromFileContentWhenUpgrading = true;          
        static bool SwitchToTestCanBaudrateForSwUpdate = false;
        static string ToolName = "IxTool";
        /// <summary>
        /// Pairs the display text of a baud-rate choice with its parsed number; text that is not a
        /// plain integer gets -1, so it can be told apart from numeric entries.
        /// </summary>
        class BauderateItem
        {
            public string Text;
            public int Baudrate;
            public BauderateItem (string text)
            {
                Text = text;
                int number;
                // Example: "500" gives Baudrate 500, while "500k" or "Auto" fails TryParse and
                // gives -1.
                if (int.TryParse(text, out number))
                {
                    Baudrate = number;
                }
                else
                {
                    Baudrate = -1;
                }
            } // ctor
            override public string ToString ()
            {
                // Produces, for example, "S=250, BR=250", or "S=Auto, BR=-1" for non-numeric text.
                return String.Format("S={0}, BR={1}", Text, Baudrate);
            } // ToString
            /// <summary>
            /// Falls back to 1000 whenever the index is outside the list or the list is null, e.g.
            /// index 3 on a three-item list; an item whose text was not numeric still returns its
            /// -1.
            /// </summary>
            public static int GetBaudrate (IList<BauderateItem> items, int index)
            {
                BauderateItem item = GetBaudrateItem(items, index);
                if (item == null) return 1000; // default value
                return item.Baudrate;
            } // GetBaudrate
            /// <summary>
            /// Bounds-checks instead of throwing: a null list counts as empty, so any index gives
            /// null, as do negative indexes and indexes at or past Count.
            /// </summary>
            public static BauderateItem GetBaudrateItem (IList<BauderateItem> items, int index)
            {
                int itemCount = (items == null) ? 0 : items.Count;
                int maxIterations = itemCount - 1;
                if (index < 0) return null;
                if (index >= itemCount) return null;
                return items[index];
            } // GetBaudrateItem

            /// <summary>
            /// Linear search returning the first position whose rate matches, or -1 when none does
            /// or the list is null; with duplicate rates only the earliest index is found.
            /// </summary>
            public static int GetIndex (IList<BauderateItem> items, int baudrate)
            {
                int itemCount = (items == null) ? 0 : items.Count;
                for (int index = 0; index < itemCount; index++)
                {
                    BauderateItem item = items[index];
                    if (item.Baudrate == baudrate)
                    {
                        return index;
                    }
                } // for (int index = 0; index < itemCount; index++)
                return -1;
            } // GetIndex
        } // class BauderateItem

        #endregion OtherFields
        #region PrivateEnum
        /// <summary>
        /// Every member here and in the enums below has an explicit number, so casts to and from
        /// int keep their meaning if members are reordered.
        /// </summary>
        private enum InputMode
        {
            Off = 0,
            Voltage_0_5V = 1,
            Voltage_0_10V = 2,
            Voltage_0_32V = 3,
            Current_4_20mA = 4,
            Digital = 5,
            Encoder = 6,
            Frequency = 7,
        }

        private enum NumberStatus
        {
            HexadecimalNoX = 0,
            HexadecimalWithX = 1,
            Decimal = 2,
            NoNumber = 3,
        } // NumberStatus

        private enum OutputMode
        {
            OFF = 0,
            PWM = 1,
            PWMi = 2,
            Digital = 3,
        }

        private enum SwUpgrade
        {
            Undef = 0,
            App = 1,
            Boot = 2,
        }
        private enum SwUpgradeResult
        {
            OK = 0,
            TransferFailed = 1,
            TransferOk = 2,
            BinFileNotOk = 3,
        }

        /// <summary>
        /// Matches any parameterless method that returns nothing.
        /// </summary>
        private delegate void VoidAction();
        #endregion PrivateEnum
    } // class AppWinIx3 : Form, IMessageFilter
} // namespace CANopentool
