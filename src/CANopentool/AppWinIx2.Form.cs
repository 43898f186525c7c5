/*
 * Routes user actions on a CANopen tool form to canOpenHandler and shows the results in the form's
 * labels and text boxes. Node ids come from three masked text boxes: the current device, and the
 * first and last ids of a scan. NumberParse and its siblings read that text as decimal, x-prefixed
 * hex or unprefixed hex, clamp it to 1..127, and write it back in the same style through
 * UpdateTextBoxInvoke. Test-CAN mode switches the device, moves the bus to the BAUDRATE_1000_K
 * rate and confirms the switch by reading the app version, with retries; StopTestCan_Base later
 * restores the earlier rate. PreFilterMessage maps Ctrl and Shift key shortcuts to CAN commands
 * while the form is the active window.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;


using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;

using System.Data.OleDb;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Runtime.ExceptionServices;


namespace CANopentool
{
    public partial class AppWinIx2 : Form, IMessageFilter
    {
        /// <summary>
        /// BeginInvoke queues DeviceBootupActionUi onto the form's UI thread and returns without
        /// waiting, so the caller's thread never touches controls directly.
        /// </summary>
        private void OnDeviceBootupAction(Int32 deviceId)
        {
            this.BeginInvoke(this.DeviceBootupActionUi, deviceId);
        }

        private void InitDeviceBootupAction()
        {
            // Assigns DeviceBootupAction as the handler's bootup callback.
            this.canOpenHandler.DeviceBootupAction = DeviceBootupAction;
        }

        /// <summary>
        /// Queues m_updateTextBox with the box and text on the UI thread and returns at once, so
        /// code that reads tb.Text right after this call still sees the old text; the node-id
        /// parsers use it to rewrite boxes.
        /// </summary>
        private void UpdateTextBoxInvoke(TextBoxBase tb, String value)
        {
            this.BeginInvoke(this.m_updateTextBox, tb, value);
        }

        /// <summary>
        /// Direct assignment to Text, so it must run on the thread that owns tb.
        /// </summary>
        private void UpdateTextBoxExecute(TextBoxBase tb, String value)
        {
            tb.Text = value;
        }


        private void NodeIdTextBoxKeyDown(KeyEventArgs e)
        {
            var keyCode = e.KeyCode;
            var keyData = e.KeyData;
            switch (keyCode)
            {
                // Enter in a node-id box schedules a version refresh through DelayedUpdateVersion
                // with 200 as its delay argument; other keys are left alone.
                case Keys.Enter:
                    this.DelayedUpdateVersion(200);
                    break;
            }
        }


        private void BaudrateSelectedIndexChanged()
        {
            // Puts a placeholder in the status label before ReInitCAN reopens the bus at the newly
            // selected rate.
            this.CanStatusLabelText = "...";
            this.ReInitCAN();
        }


        /// <summary>
        /// Proxy for label1; the setter turns null into an empty string and writes through
        /// SetLabelText instead of setting Text directly.
        /// </summary>
        private String CanStatusLabelText
        {
            get
            {
                return this.label1.Text;
            }
            set
            {
                var s = value;
                if (s == null)
                    s = String.Empty;
                SetLabelText(this.label1, s);
            }
        }


        private void TestCanModeCheckedChanged()
        {
            // IsTestCanOn holds the new checked state, so checking enters test-CAN mode and
            // unchecking leaves it.
            if (IsTestCanOn)
                StartTestCan();
            else
                StopTestCan();
        }

        private void StartTestCan()
        {
            // Shows the wait cursor while the blocking switch and its retries run, then restores
            // whatever cursor was set before.
            var currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            this.StartTestCan_Base();
            this.Cursor = currentCursor;
        }

        private void StopTestCan()
        {
            var currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            this.StopTestCan_Base();
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Application.DoEvents first processes queued window messages, so label changes and
        /// BeginInvoke work queued earlier run and paint; then the UI thread blocks for the given
        /// milliseconds. Other event handlers can run re-entrantly inside DoEvents.
        /// </summary>
        private static void SleepSome(int millisecondsTimeout)
        {
            Application.DoEvents();
            Thread.Sleep(millisecondsTimeout);
        }

        private void GotoBootForIxCANopen()
        {
            // In test-CAN mode no boot request is sent; otherwise it goes to the current node id
            // and is followed by a 100 ms pause.
            if (IsTestCanOn)
            {
            }
            else
            {
                var deviceId = this.DeviceIdCANopen;
                this.canOpenHandler.GotoBootForIxCANopen(deviceId);
                SleepSome(100);
            }
        }

        private void JumpFromBootToApp()
        {
            var deviceId = this.DeviceIdCANopen;
            this.canOpenHandler.JumpFromBootToApp(deviceId);
        }

        private void PerformMasterCommand(CANopenMasterCmd masterCmd)
        {
            var deviceId = this.DeviceIdCANopen;
            // Holding Shift sends the command to node id 0, which in CANopen NMT addresses every
            // node at once; otherwise only the node in the device-id box is targeted.
            if (AppWinIx2.ShiftDown)
                deviceId = 0;
            this.canOpenHandler.PerformMasterCommand(deviceId, masterCmd);
        }

        private void PerformTestCommunication()
        {
            var deviceId = this.DeviceIdCANopen;
            this.canOpenHandler.PerformTestCommunication(deviceId);
        }

        /// <summary>
        /// stay is passed through unchanged; Ctrl+F7 passes false, while Ctrl+F6 uses the default
        /// true.
        /// </summary>
        private void JumpFromAppToBoot(bool stay = true)
        {
            var deviceId = this.DeviceIdCANopen;
            canOpenHandler.JumpFromAppToBoot(deviceId, stay);
        }

        /// <summary>
        /// Switches the device to test CAN, reopens the bus at BAUDRATE_1000_K and confirms by
        /// reading the app version. The loop runs at most six rounds, because i goes 1..6 before i
        /// &lt;= 5 fails. Each round tries once with ReInitCAN; if the read returns "Error", it
        /// goes back to the old rate, resends the switch and tries RestartCAN. On success the CAN
        /// and id controls are locked; after six failures the label shows FAILED! and test mode is
        /// turned off.
        /// </summary>
        private void StartTestCan_Base()
        {
            String msgString = null;
            var canBaudrateNow = CanBaudrate;
            // The rate in use before the switch is saved in m_preTestCanBaudrate so
            // StopTestCan_Base can restore it.
            m_preTestCanBaudrate = canBaudrateNow;
            var deviceId = this.DeviceIdCANopen;

            var done = false;
            var i = 0;
            while (!done && i <= 5)
            {
                ++i;

                // The switch request goes out at the current rate, before the local interface
                // moves to BAUDRATE_1000_K; the 600 ms pause separates the two steps.
                this.canOpenHandler.SwitchToTestCan(deviceId);
                SleepSome(600);
                CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;
                this.ReInitCAN();
                // When this flag is set, the method returns right after the first reinit without a
                // version check, so neither the control locking nor the FAILED handling below
                // runs.
                if (AvoidReadingVersionsAsConfirmationThatAppIsRunning)
                    return;

                String appVersion;
                if (! AvoidReadingVersionsAsConfirmationThatAppIsRunning)
                {
                    appVersion = this.canOpenHandler.getAppVersion();
                    // getAppVersion reports failure with the literal string "Error"; any other
                    // text counts as an answer from the test app. A failed first round shows
                    // "retrying1" in the status label.
                    if (!appVersion.Equals("Error"))
                        done = true;
                    else
                        CanStatusLabelText = "retrying" + i;
                    SleepSome(100);
                }
                else
                    done = true;

                if (!done)
                {
                    // Second try within the same round: go back to the rate in use before the
                    // switch, resend the switch request, then move to BAUDRATE_1000_K again. A
                    // reinit exception is caught and only shown on the label, so the round
                    // continues.
                    CanBaudrate = canBaudrateNow;
                    try
                    {
                        this.ReInitCAN();
                    }
                    catch (System.Exception ees)
                    {
                        msgString = ees.ToString();
                        CanStatusLabelText = "CAN init failed";
                    }

                    this.canOpenHandler.SwitchToTestCan(deviceId);

                    // 2nd try of all this, with restart of CAN
                    CanBaudrate = CommandLineOperations.BAUDRATE_1000_K;

                    try
                    {
                        // This path reopens the interface through the handler's RestartCAN instead
                        // of ReInitCAN; its exceptions are likewise only reported on the label.
                        this.canOpenHandler.RestartCAN();
                    }
                    catch (System.Exception ees)
                    {
                        msgString = ees.ToString();
                        CanStatusLabelText = "CAN init failed";
                    }

                    appVersion = this.canOpenHandler.getAppVersion();
                    if (!appVersion.Equals("Error"))
                        done = true;
                    else
                        CanStatusLabelText = "retrying" + i;
                    SleepSome(100);
                }
            }

            if (done)
            {
                // Success locks the driver, baud rate, test-CAN switch, device id and reset
                // controls so they cannot change while test mode is active, then schedules a
                // version refresh.
                this.CanDriverSelectedEnabled = false;
                this.CanBaudrateSelectedEnabled = false;
                this.IsTestCanOnEnabled = false;
                this.IsDeviceIdEnabled = false;
                this.IsResetCanEnabled = false;
                this.DelayedUpdateVersion();
            }
            else
            {
                // After six failed rounds the status shows FAILED! and SetTestCanOffDelayed turns
                // test mode off.
                CanStatusLabelText = "FAILED!";
                SetTestCanOffDelayed();
            }
        }

        private void StopTestCan_Base()
        {
            // The handler's restart-with-reset request is sent while the interface is still at the
            // test rate; only then is the local interface moved back.
            this.canOpenHandler.SendTestCanRestartWithResetAndBootVisit();
            // A reinit is needed only when the pre-test rate differs from BAUDRATE_1000_K; if test
            // mode started at that rate, the interface is already there.
            if (m_preTestCanBaudrate != CommandLineOperations.BAUDRATE_1000_K)
            {
                CanBaudrate = m_preTestCanBaudrate;
                this.ReInitCAN();
            }
            // Reads the versions immediately, with no delay, to show what runs after the restart.
            this.UpdateVersionNow();
        }


        private void NodeIdTextBoxMaskInputRejected(MaskInputRejectedEventArgs e)
        {
        }

        /// <summary>
        /// Wraps GetIxVersion_Base in a wait cursor and passes its result through unchanged.
        /// </summary>
        private bool GetIxVersion()
        {
            var currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            bool res = this.GetIxVersion_Base();
            this.Cursor = currentCursor;
            return res;
        }


        private bool GetIxVersion_Base()
        {
            // Outside test-CAN mode the result is whatever GetIxVersionInfo returns; in test mode
            // the read is not checked and true is returned.
            if (! this.IsTestCanOn)
            {
                return this.GetIxVersionFromCANopenApp();
            }

            GetIxVersionFromTestCanApp();
            return true;
        }

        private bool GetIxVersionFromCANopenApp()
        {
            var deviceId = DeviceIdCANopen;
            String appVersion;
            String blVersion;
            bool rv;
            // The labels are filled whether or not rv reports success, using whatever strings the
            // handler placed in the out parameters.
            rv = this.canOpenHandler.GetIxVersionInfo(deviceId, out appVersion, out blVersion);
            var s1 = string.Format("Application version: {0}", appVersion);
            var s2 = string.Format("Bootloader version: {0}", blVersion);
            SetLabelVersion(s1);
            SetLabelBootloaderVersion(s2);
            // Flipping the label colours marks each refresh on screen even when the version text
            // itself is unchanged.
            ToggleColor(this.labelVersion);
            ToggleColor(this.labelBLversion);
            return rv;
        }

        private void GetIxVersionFromTestCanApp()
        {
            String appVersion;
            String blVersion;
            // The test-CAN variant reads without a node id, and its outcome is not returned.
            canOpenHandler.GetIxVersionInfoFromTestCan(out appVersion, out blVersion);
            var s1 = string.Format("Application version: {0}", appVersion);
            var s2 = string.Format("Bootloader version: {0}", blVersion);
            SetLabelVersion(s1);
            SetLabelBootloaderVersion(s2);
            ToggleColor(this.labelVersion);
            ToggleColor(this.labelBLversion);
            return;
        }

        /// <summary>
        /// Does nothing when called off the UI thread or when UseToggleColor is off; otherwise a
        /// red label becomes black, any other colour becomes red, and the label is repainted.
        /// </summary>
        private static void ToggleColor(Label label)
        {
            if (label.InvokeRequired)
                return;
            if (!UseToggleColor)
                return;
            label.ForeColor = label.ForeColor == Color.Red ? Color.Black : Color.Red;
            label.Invalidate();
        }

        /// <summary>
        /// One shared KeyPress filter guards all three id boxes (current device, scan first, scan
        /// last); the debug TextChanged hook is added only when UseDeviceIdDebug is set.
        /// </summary>
        private void InitDeviceIdCharacterControl()
        {
            maskedTextBox4.KeyPress += this.KeyPressDownDeviceId;
            maskedTextBox8.KeyPress += this.KeyPressDownDeviceId;
            maskedTextBox9.KeyPress += this.KeyPressDownDeviceId;
            if (!UseDeviceIdDebug)
                return;

            maskedTextBox4.TextChanged += DeviceIdDebugTextChanged;
            maskedTextBox8.TextChanged += DeviceIdDebugTextChanged;
            maskedTextBox9.TextChanged += DeviceIdDebugTextChanged;
        }

        /// <summary>
        /// Created on first access and cached in m_keyPressDownDeviceId, so every box gets the same
        /// delegate instance.
        /// </summary>
        private KeyPressEventHandler KeyPressDownDeviceId
        {
            get
            {
                if (m_keyPressDownDeviceId == null)
                    m_keyPressDownDeviceId = new KeyPressEventHandler(KeyPressDeviceIdImpl);
                return m_keyPressDownDeviceId;
            }
        }

        /// <summary>
        /// Same lazy caching as KeyPressDownDeviceId, stored in m_deviceIdDebugTextChanged.
        /// </summary>
        private EventHandler DeviceIdDebugTextChanged
        {
            get
            {
                if (m_deviceIdDebugTextChanged == null)
                    m_deviceIdDebugTextChanged = new EventHandler(DeviceIdDebugTextChangedImpl);
                return m_deviceIdDebugTextChanged;
            }
        }


        /// <summary>
        /// Caps a node-id box at four characters unless text is selected, and accepts decimal
        /// digits, x or X, and the hex letters a-f and A-F; any other key is rejected by setting
        /// Handled.
        /// </summary>
        private void KeyPressDeviceIdImpl(Object sender, KeyPressEventArgs e)
        {
            var textBox = sender as TextBoxBase;
            // Backspace (char 8) is let through before the length cap, so a full box can still be
            // shortened.
            if (e.KeyChar == 8)
                return;

            var textLength = textBox.TextLength;
            // With a selection the typed key replaces it, so the cap applies only when nothing is
            // selected. None of the early returns below clears Handled once it is set here, so a
            // full box rejects a digit or x as well: typing '1' into "0x7F" is refused.
            if (textBox.SelectionLength == 0)
            {
                if (textLength >= 4)
                    e.Handled = true;
            }
            var keyChar = e.KeyChar;
            switch (keyChar)
            {
                case 'x':
                case 'X':
                    return;
                case (char)8:
                    return;
            }

            if (char.IsDigit(keyChar))
            {
                // Decimal digits 0..9 always OK, and overrides the rest of this method
                return;
            }

            // Characters that reach this point pass only if they are hex letters: 'b' is kept,
            // while 'G' or '-' is rejected.
            bool validDigit = IsHexDigit(keyChar);
            if (!validDigit)
            {
                e.Handled = true;
            }
        }


        /// <summary>
        /// Reads both node-id parsers and discards the values; reading DeviceIdCANopen can queue a
        /// rewrite of an out-of-range value, which raises TextChanged once more when applied.
        /// </summary>
        private void DeviceIdDebugTextChangedImpl(Object sender, EventArgs e)
        {
            var id1 = this.DeviceIdCANopen;
            var id2 = this.DeviceIdCANopenInt;
        }

        /// <summary>
        /// Node id that starts a scan, read from maskedTextBox8. With UseInitialImplForNodeScanIds
        /// the text is parsed directly: a lowercase "0x" prefix selects Convert.ToInt32 with base
        /// 16, anything else uint.Parse, and any exception yields 1, with no clamping and no
        /// rewrite. Otherwise GetCANopenNodeIdValueFromTextBox clamps the value to 1..127 and may
        /// rewrite the box.
        /// </summary>
        private uint DeviceIdFirstCANopenNodeScan
        {
            get
            {
                if (UseInitialImplForNodeScanIds)
                {
                    #region  code

                    uint nodeIdValue;
                    String msgString = null;
                    try
                    {
                        // "0x1A" gives 26 and "26" gives 26, but "1A" makes uint.Parse throw, so 1
                        // is returned.
                        if (maskedTextBox8.Text.StartsWith("0x"))
                            nodeIdValue = (uint) Convert.ToInt32(maskedTextBox8.Text, 16);
                        else
                            nodeIdValue = uint.Parse(maskedTextBox8.Text);
                    }
                    catch (System.Exception ees)
                    {
                        msgString = ees.ToString();
                        nodeIdValue = 1;
                    }
                    return nodeIdValue;
                    #endregion
                }

                var tb1 = DeviceIdFirstCANopenNodeScanTb;
                const uint defaultIfFail = 1;
                uint nodeIdValue2;
                GetCANopenNodeIdValueFromTextBox(tb1, defaultIfFail, out nodeIdValue2);
                return nodeIdValue2;
            }
        }

        private TextBoxBase DeviceIdFirstCANopenNodeScanTb
        {
            get
            {
                return this.maskedTextBox8;
            }
        }

        /// <summary>
        /// Style of the box's text (decimal, prefixed hex, unprefixed hex), or NoNumber when it
        /// does not parse.
        /// </summary>
        private NumberStatus DeviceIdFirstCANopenNodeScanNs
        {
            get
            {
                return GetNumberStatus(DeviceIdFirstCANopenNodeScanTb);
            }
        }

        private String DeviceIdFirstCANopenNodeScanText
        {
            get
            {
                // Formats the clamped value in the box's own style: "0x90" becomes "0x7F" when
                // HexDigitCount is null, and "200" becomes "127".
                return ToString(this.DeviceIdFirstCANopenNodeScan, this.DeviceIdFirstCANopenNodeScanNs);
            }
        }

        /// <summary>
        /// Rewrites the box with its current value, either in its existing style or in the style ns
        /// forces; for example ns = Decimal turns "0x10" into "16". The write is queued, so it
        /// lands after this method returns.
        /// </summary>
        private void DeviceIdFirstCANopenNodeScan_Update(NumberStatus? ns = null)
        {
            var s1 = (!ns.HasValue) ? this.DeviceIdFirstCANopenNodeScanText : ToString(this.DeviceIdFirstCANopenNodeScan, ns.Value);
            UpdateTextBoxInvoke(DeviceIdFirstCANopenNodeScanTb, s1);
        }

        /// <summary>
        /// Same as DeviceIdFirstCANopenNodeScan but for the last id of the scan range, held in
        /// maskedTextBox9.
        /// </summary>
        private uint DeviceIdLastCANopenNodeScan
        {
            get
            {
                if (UseInitialImplForNodeScanIds)
                {
                    uint nodeIdValue;
                    String msgString = null;
                    try
                    {
                        if (maskedTextBox9.Text.StartsWith("0x"))
                            nodeIdValue = (uint) Convert.ToInt32(maskedTextBox9.Text, 16);
                        else
                            nodeIdValue = uint.Parse(maskedTextBox9.Text);
                    }
                    catch (System.Exception ees)
                    {
                        msgString = ees.ToString();
                        nodeIdValue = 1;
                    }
                    return nodeIdValue;
                }
                var tb1 = DeviceIdLastCANopenNodeScanTb;
                const uint defaultIfFail = 1;
                uint nodeIdValue2;
                GetCANopenNodeIdValueFromTextBox(tb1, defaultIfFail, out nodeIdValue2);
                return nodeIdValue2;
            }
        }

        private TextBoxBase DeviceIdLastCANopenNodeScanTb
        {
            get
            {
                return this.maskedTextBox9;
            }
        }

        private NumberStatus DeviceIdLastCANopenNodeScanNs
        {
            get
            {
                return GetNumberStatus(DeviceIdLastCANopenNodeScanTb);
            }
        }

        private String DeviceIdLastCANopenNodeScanText
        {
            get
            {
                return ToString(this.DeviceIdLastCANopenNodeScan, this.DeviceIdLastCANopenNodeScanNs);
            }
        }

        /// <summary>
        /// Counterpart of DeviceIdFirstCANopenNodeScan_Update for the last-id box.
        /// </summary>
        private void DeviceIdLastCANopenNodeScan_Update(NumberStatus? ns = null)
        {
            var s1 = (!ns.HasValue) ? this.DeviceIdLastCANopenNodeScanText : ToString(this.DeviceIdLastCANopenNodeScan, ns.Value);
            UpdateTextBoxInvoke(DeviceIdLastCANopenNodeScanTb, s1);
        }


        /// <summary>
        /// Node id used by most commands, read from maskedTextBox4; it is clamped to 1..127, and
        /// empty or unparsable text gives 1.
        /// </summary>
        private uint DeviceIdCANopen
        {
            get
            {
                var tb1 = DeviceIdCANopenTb;
                const uint defaultIfFail = 1;
                uint nodeIdValue;
                GetCANopenNodeIdValueFromTextBox(tb1, defaultIfFail, out nodeIdValue);
                return nodeIdValue;
            }
            set
            {
                // Ids below 10 are written in decimal, larger ones as "0x" plus at least two
                // upper-case hex digits: 5 gives "5", 10 gives "0x0A", 127 gives "0x7F". This sets
                // Text directly rather than through UpdateTextBoxInvoke, so it must run on the UI
                // thread.
                this.DeviceIdCANopenTb.Text = (value < 10) ? value.ToString() : string.Format("0x{0}", value.ToString("X").PadLeft(2, '0'));
            }

        }

        private TextBoxBase DeviceIdCANopenTb
        {
            get
            {
                return this.maskedTextBox4;
            }
        }

        private NumberStatus DeviceIdCANopenNs
        {
            get
            {
                return GetNumberStatus(DeviceIdCANopenTb);
            }
        }

        private String DeviceIdCANopenText
        {
            get
            {
                return ToString(this.DeviceIdCANopen, this.DeviceIdCANopenNs);
            }
        }

        /// <summary>
        /// Signed reading of the same box through ToIntN, without the 1..127 clamp or any rewrite;
        /// 1 is returned for empty or unparsable text. "0x90" therefore gives 144 here but 127 from
        /// DeviceIdCANopen.
        /// </summary>
        private int DeviceIdCANopenInt
        {
            get
            {
                const int defaultIfFail = 1;
                var textContent = this.maskedTextBox4.Text;
                String message;
                if (string.IsNullOrEmpty(textContent))
                {
                    return defaultIfFail;
                }

                var nodeId = ToIntN(textContent);
                var rv = (nodeId == null) ? defaultIfFail : nodeId.Value;
                if (nodeId == null)
                {
                    return defaultIfFail;
                }

                return rv;
            }
        }

        /// <summary>
        /// Writes the value in decimal, whatever style the box currently uses.
        /// </summary>
        private void UpdateTextBoxValue(TextBoxBase tb, uint value)
        {
            UpdateTextBoxInvoke(tb, value.ToString());
        }

        /// <summary>
        /// True when exactly one of the two statuses is hex, with or without x. Decimal with
        /// HexadecimalWithX gives true, HexadecimalNoX with HexadecimalWithX gives false, and
        /// NoNumber counts as non-hex.
        /// </summary>
        private bool HasBothHexAndDec(NumberStatus ns1, NumberStatus ns2)
        {
            var isHex1 = ns1 == NumberStatus.HexadecimalWithX || ns1 == NumberStatus.HexadecimalNoX;
            var isHex2 = ns2 == NumberStatus.HexadecimalWithX || ns2 == NumberStatus.HexadecimalNoX;
            if ((isHex1 && !isHex2) || (!isHex1 && isHex2))
                return true;
            return false;
        }

        /// <summary>
        /// Reads a node id from tb and keeps it in the CANopen range 1..127. Empty text returns
        /// defaultIfFail and leaves the box alone. Unparsable text also returns the default, and
        /// writes it into the box as decimal. 0 becomes 1 and values over 127 become 127, rewritten
        /// in the box's own style: "0x90" gives 144, then 127, and the box shows "0x7F". The
        /// rewrite is queued through BeginInvoke, so the box still holds the old text when this
        /// returns.
        /// </summary>
        private void GetCANopenNodeIdValueFromTextBox(TextBoxBase tb, uint defaultIfFail, out uint nodeIdValue)
        {
            var textContent = tb.Text;
            nodeIdValue = defaultIfFail;
            String message;
            if (string.IsNullOrEmpty(textContent))
            {
                nodeIdValue = defaultIfFail;
                return;
            }
            // ns is taken from the original text, so a clamped value keeps its decimal or hex
            // style.
            var ns = GetNumberStatus(tb);
            var nodeId = ToUIntN(textContent);
            var nid = (nodeId == null) ? 1 : nodeId.Value;
            if (nodeId == null)
            {
                nodeIdValue = defaultIfFail;
                this.UpdateTextBoxInvoke(tb, defaultIfFail.ToString());
                return;
            }
            if (nid == 0)
            {
                nid = 1;
                message = ToString(nid, ns);
                this.UpdateTextBoxInvoke(tb, message);
            }
            else if (nid > 127)
            {
                nid = 127;
                message = ToString(nid, ns);
                this.UpdateTextBoxInvoke(tb, message);
            }
            nodeIdValue = nid;
        }


        /// <summary>
        /// Parses a signed int. Text after the first x or X is hex; text with no x but some a-f
        /// letter is hex as a whole; anything else is decimal. "0x1F", "1F" and "31" all give 31,
        /// "-5" gives -5, "0x" gives null. Characters before the x are ignored, so "5x10" gives 16.
        /// </summary>
        public static int? ToIntN(String s)
        {
            var s2 = s;
            if (s == null)
                s2 = String.Empty;
            var lastIndex = s2.Length - 1;
            // The case-insensitive search finds either x or X; -1 means there is no prefix.
            var xIndex = s2.IndexOf("x", 0, StringComparison.InvariantCultureIgnoreCase);
            int value;
            if (xIndex == -1)
            {
                if (AppWinIx2.HasHexLetter(s))
                {
                    if (!int.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value))
                        return null;
                    return value;
                }
            }
            if (xIndex != -1)
            {
                if (xIndex == lastIndex) // in this case, the 'x' is the last character, which invalidates the number
                    return null;

                {
                    var startIndex = xIndex + 1;
                    // count runs from just after the x to the end: for "0x1F", xIndex is 1 and
                    // lastIndex 3, so startIndex 2 and count 2 give "1F".
                    var count = 1 + lastIndex - startIndex;
                    s2 = s2.Substring(startIndex, count);
                }

                if (!int.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value))
                    return null;
            }
            else
            {
                if (!int.TryParse(s2, out value))
                    return null;
            }
            return value;
        }

        /// <summary>
        /// Formats a built-in integer type as decimal or as "0x" hex, depending on ns. Both hex
        /// statuses give the prefix; every other status, NoNumber included, gives decimal. Values
        /// are widened to ulong first, so in the default unchecked context a negative value becomes
        /// its 64-bit two's-complement form, and a non-integer object gives 0.
        /// </summary>
        private static String ToString(Object number, NumberStatus ns)
        {
            var numberValue = 0UL;
            if (number is uint)
                numberValue = (uint)number;
            else if (number is int)
                numberValue = (ulong)(int)number;
            else if (number is long)
                numberValue = (ulong)(long)number;
            else if (number is ulong)
                numberValue = (ulong)number;
            else if (number is ushort)
                numberValue = (ushort)number;
            else if (number is short)
                numberValue = (ulong)(short)number;
            else if (number is byte)
                numberValue = (byte)number;
            else if (number is sbyte)
                numberValue = (ulong)(sbyte)number;
            switch (ns)
            {
                case NumberStatus.HexadecimalNoX:
                case NumberStatus.HexadecimalWithX:
                    {
                        var s = numberValue.ToString("X");
                        // A non-null HexDigitCount pads with leading zeros: with 4, 127 gives
                        // "0x007F"; with null it gives "0x7F".
                        if (HexDigitCount != null)
                            s = s.PadLeft(HexDigitCount.Value, '0');
                        return String.Format("0x{0}", s);
                    }
                default:
                    {
                        return numberValue.ToString();
                    }
            }
        }

        private static NumberStatus GetNumberStatus(TextBoxBase tb)
        {
            return GetNumberStatus(tb == null ? null : tb.Text);
        }

        /// <summary>
        /// Any parse failure is reported as NoNumber. "0xZZ" gives NoNumber, "0x1F"
        /// HexadecimalWithX, "1F" HexadecimalNoX and "31" Decimal.
        /// </summary>
        private static NumberStatus GetNumberStatus(String s)
        {
            uint value;
            NumberStatus numberStatus;
            var rv = NumberParse(s, out numberStatus, out value);
            if (!rv)
            {
                if (numberStatus != NumberStatus.NoNumber)
                    numberStatus = NumberStatus.NoNumber;
            }
            return numberStatus;
        }

        /// <summary>
        /// ToUIntNImpl picks the parser. 0 uses ToUIntNDirect, and any other value uses NumberParse
        /// through ToUInt. The numeric results follow the same rules.
        /// </summary>
        public static uint? ToUIntN(String s)
        {
            var ns = NumberStatus.NoNumber;
            switch (ToUIntNImpl)
            {
                case 0: return ToUIntNDirect(s);
                case 1: break;
            }
            // Every ToUIntNImpl value other than 0 reaches this line; ns receives the detected
            // style but is not used afterwards.
            return AppWinIx2.ToUInt(s, out ns);
        }

        /// <summary>
        /// Thin wrapper over NumberParse that maps failure to null and passes the detected style
        /// out.
        /// </summary>
        private static uint? ToUInt(String s, out NumberStatus numberStatus)
        {
            numberStatus = NumberStatus.NoNumber;
            var s2 = s;
            if (s == null)
                s2 = String.Empty;
            uint value;
            var rv = NumberParse(s2, out numberStatus, out value);
            if (!rv)
                return null;
            return value;
        }

        /// <summary>
        /// Same format rules as ToIntN but unsigned, so a leading minus sign fails; values up to
        /// 4294967295 decimal or 0xFFFFFFFF are accepted, and larger ones return null.
        /// </summary>
        public static uint? ToUIntNDirect(String s)
        {
            var s2 = s;
            if (s == null)
                s2 = String.Empty;
            var lastIndex = s2.Length - 1;
            var xIndex = s2.IndexOf("x", 0, StringComparison.InvariantCultureIgnoreCase);
            uint value;
            if (xIndex == -1)
            {
                if (HasHexLetter(s))
                {
                    if (!uint.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value))
                        return null;
                    return value;
                }
            }
            if (xIndex != -1)
            {
                if (xIndex == lastIndex) // in this case, the 'x' is the last character, which invalidates the number
                    return null;

                {
                    var startIndex = xIndex + 1;
                    var count = 1 + lastIndex - startIndex;
                    s2 = s2.Substring(startIndex, count);
                }

                if (!uint.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value))
                    return null;
            }
            else
            {
                if (!uint.TryParse(s2, out value))
                    return null;
            }
            return value;
        }

        /// <summary>
        /// Accepts only the hex forms, text with an x or containing a hex letter; plain digits
        /// fail. "12" gives false, while "C" gives 12 and "0x12" gives 18.
        /// </summary>
        public static bool HexParse(String s, out uint value)
        {
            var parseDecimal = false;
            NumberStatus numberStatus;
            return AppWinIx2.NumberParse(s, parseDecimal, out numberStatus, out value);
        }

        private static bool NumberParse(String s, out NumberStatus numberStatus, out uint value)
        {
            var parseDecimal = true;
            return AppWinIx2.NumberParse(s, parseDecimal, out numberStatus, out value);
        }

        /// <summary>
        /// Core parser behind GetNumberStatus, ToUInt and HexParse. Text with no x is first checked
        /// for a-f letters and, if it has any, read entirely as hex. Text with an x is read as hex
        /// from the character after the first x. Only after both, and only when parseDecimal is
        /// set, is plain decimal tried. When false is returned, numberStatus stays NoNumber and
        /// value stays 0.
        /// </summary>
        private static bool NumberParse(String s, bool parseDecimal, out NumberStatus numberStatus, out uint value)
        {
            numberStatus = NumberStatus.NoNumber;
            value = 0;
            var s2 = s;
            if (s == null)
                s2 = String.Empty;
            var lastIndex = s2.Length - 1;
            var xIndex = s2.IndexOf("x", 0, StringComparison.InvariantCultureIgnoreCase);
            if (xIndex == -1)
            {
                if (HasHexLetter(s))
                {
                    uint value3;
                    if (!uint.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value3))
                        return false;
                    numberStatus = NumberStatus.HexadecimalNoX;
                    value = value3;
                    return true;
                }
            }
            if (xIndex != -1)
            {
                // Covers "0x" and also "12x".
                if (xIndex == lastIndex) // in this case, the 'x' is the last character, which invalidates the number
                {
                    return false;
                }

                {
                    var startIndex = xIndex + 1;
                    var count = 1 + lastIndex - startIndex;
                    s2 = s2.Substring(startIndex, count);
                }

                uint value2;
                // uint.TryParse with HexNumber allows leading and trailing white space but no
                // second prefix or sign, so "0x0x1" and "0x-1" both fail.
                if (!uint.TryParse(s2, System.Globalization.NumberStyles.HexNumber, null, out value2))
                    return false;
                numberStatus = NumberStatus.HexadecimalWithX;
                value = value2;
                return true;
            }
            else
            {
                if (!parseDecimal)
                    return false;
                uint value2;
                if (uint.TryParse(s2, out value2))
                {
                    numberStatus = NumberStatus.Decimal;
                    value = value2;
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Null or empty text has no hex letter and so goes to the decimal path, where it then
        /// fails to parse.
        /// </summary>
        private static bool HasHexLetter(String s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            foreach (var ch in s)
            {
                if (AppWinIx2.IsHexLetter(ch))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the letters a-f and A-F count here. Digits are deliberately left out, because
        /// HasHexLetter uses this to tell unprefixed hex from decimal.
        /// </summary>
        private static bool IsHexLetter(char ch)
        {
            if (ch >= 'a' && ch <= 'f')
                return true;
            if (ch >= 'A' && ch <= 'F')
                return true;
            return false;
        }

        /// <summary>
        /// Used by the key filter: digits are checked with char.IsDigit and letters with
        /// IsHexLetter.
        /// </summary>
        private static bool IsHexDigit(char ch)
        {
            if (char.IsDigit(ch))
                return true;
            if (IsHexLetter(ch))
                return true;
            return false;
        }

        /// <summary>
        /// Starts QueryAllMessagesForAWhile on the default task scheduler and returns at once,
        /// neither waiting for the task nor observing its exceptions. Nothing happens unless
        /// GetMessagesForAWhileOn is set; Ctrl+M calls this with 8000.
        /// </summary>
        private void GetMessagesForAWhile(long milliSeconds = 5000)
        {
            if (!GetMessagesForAWhileOn)
                return;

            
            var t = new Task(
            delegate
            {
                QueryAllMessagesForAWhile(milliSeconds);
            }
            );

            t.Start();
        }

        /// <summary>
        /// Handle is read only after IsHandleCreated, because reading Form.Handle would otherwise
        /// create the window handle. True only when GetActiveWindow returns this form's handle, so
        /// any other active window, including another form, gives false.
        /// </summary>
        private bool IsThisWinActive
        {
            get
            {
                if (!this.IsHandleCreated)
                    return false;
                var ownHandle = this.Handle;
                var activeHandle = AppWinIx2.GetActiveWindow();
                if (activeHandle == ownHandle)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Any one of the three checks counts as Ctrl held; ShiftDown tests Shift the same way.
        /// </summary>
        private static bool CtrlDown
        {
            get
            {
                if ((ModifierKeys & Keys.Control) != 0)
                    return true;
                if ((ModifierKeys & Keys.LControlKey) != 0)
                    return true;
                if ((ModifierKeys & Keys.RControlKey) != 0)
                    return true;
                return false;
            }
        }

        private static bool ShiftDown
        {
            get
            {
                if ((ModifierKeys & Keys.Shift) != 0)
                    return true;
                if ((ModifierKeys & Keys.RShiftKey) != 0)
                    return true;
                if ((ModifierKeys & Keys.LShiftKey) != 0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Debugger.IsAttached gates the Ctrl+F4 and Ctrl+Home shortcuts.
        /// </summary>
        private static bool IsInDbg
        {
            get
            {
                return Debugger.IsAttached;
            }
        }

        /// <summary>
        /// Keyboard shortcuts handled as a message filter. Only WM_KEYDOWN (0x0100) is examined,
        /// and only while this form is the active window. The return value is always false, so
        /// every key still reaches the focused control after its shortcut has run.
        /// </summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            const int KeyDownMsg = 0x0100;
            if (m.Msg != KeyDownMsg)
                return false;

            var lParam = m.LParam;
            var wParam = m.WParam;
            // WParam of a key-down carries only the virtual-key code, so keyData has no modifier
            // bits; Ctrl and Shift are read from CtrlDown and ShiftDown instead. D5 and D7 below
            // are the top-row number keys.
            var keyData = (Keys)(int)wParam;

            bool windowIsActive = this.IsThisWinActive;
            if (!windowIsActive)
            {
                if (TraceKeyPressWhenInactive)
                    Console.WriteLine("Key press when window not active Key:{0}", keyData);
                return false;
            }

            // Most shortcuts act only with Ctrl held, and some do something else with Shift; when
            // both are held Ctrl wins because it is tested first. Cases that only break have no
            // shortcut.
            switch (keyData)
            {
                case Keys.A:
                    if (AppWinIx2.CtrlDown)
                    {
                        this.canOpenHandler.SendCANopenJumpToApp(DeviceIdCANopen);
                        this.DelayedUpdateVersion();
                    }
                    break;
                case Keys.B:
                    if (AppWinIx2.CtrlDown)
                    {
                        this.canOpenHandler.SendCANopenJumpToBoot(DeviceIdCANopen);
                        this.DelayedUpdateVersion();
                    }
                    break;
                case Keys.C:
                    break;
                case Keys.D:
                    if (AppWinIx2.CtrlDown)
                        ReadIxDiagInfo();
                    else if (AppWinIx2.ShiftDown)
                        this.canOpenHandler.UpgradeIxSwTest();
                    break;
                case Keys.E:
                    break;
                case Keys.F:
                    if (AppWinIx2.CtrlDown)
                        MessageConsoleLog.IsHfMsgLoggingOn = !MessageConsoleLog.IsHfMsgLoggingOn;
                    break;
                case Keys.G:
                    break;
                case Keys.H:
                    break;
                case Keys.I:
                    if (AppWinIx2.CtrlDown)
                        this.ToggleIgnition();
                    break;
                case Keys.J:
                    break;
                case Keys.L:
                    if (AppWinIx2.CtrlDown)
                        MessageConsoleLog.IsMsgLoggingOn = !MessageConsoleLog.IsMsgLoggingOn;
                    break;
                case Keys.M:
                    if (AppWinIx2.CtrlDown)
                        GetMessagesForAWhile(8000);
                    break;
                case Keys.N:
                    break;
                case Keys.O:
                    // Ctrl with O, P, R, S or X sends an NMT command through PerformMasterCommand;
                    // holding Shift as well makes it address node 0.
                    if (AppWinIx2.CtrlDown)
                        this.PerformMasterCommand(CANopenMasterCmd.EnterOperational);
                    break;
                case Keys.P:
                    if (AppWinIx2.CtrlDown)
                        this.PerformMasterCommand(CANopenMasterCmd.EnterPreOperational);
                    break;
                case Keys.Q:
                    break;
                case Keys.R:
                    if (AppWinIx2.CtrlDown)
                        this.PerformMasterCommand(CANopenMasterCmd.ResetNode);
                    break;
                case Keys.S:
                    if (AppWinIx2.CtrlDown)
                        this.PerformMasterCommand(CANopenMasterCmd.EnterStop);
                    else if (AppWinIx2.ShiftDown)
                        this.SendSync();
                    break;
                case Keys.T:
                    if (AppWinIx2.CtrlDown)
                        this.PerformTestCommunication();
                    else if (AppWinIx2.ShiftDown)
                        this.PerformTestCommunication();
                    break;
                case Keys.U:
                    break;
                case Keys.V:
                    break;
                case Keys.W:
                    break;
                case Keys.X:
                    if (AppWinIx2.CtrlDown)
                        this.PerformMasterCommand(CANopenMasterCmd.ResetCommunication);
                    break;
                case Keys.F4:
                    // Only inside a debugger: Ctrl+F4 reloads version info from file and rewrites
                    // the node-scan range.
                    if (AppWinIx2.IsInDbg)
                        if (AppWinIx2.CtrlDown)
                        {
                            this.GetVersionInfoFromFile();
                            this.RewriteNodeScanRange();
                        }
                    break;
                case Keys.F5:
                    // F5, F6 and F7 without Ctrl just read versions now; with Ctrl they jump
                    // first, and Ctrl+F7 passes stay = false and schedules the refresh with 1400
                    // instead of the default.
                    if (AppWinIx2.CtrlDown)
                    {
                        this.JumpFromBootToApp();
                        DelayedUpdateVersion();
                    }
                    else
                        UpdateVersionNow();
                    break;
                case Keys.F6:
                    if (AppWinIx2.CtrlDown)
                    {
                        this.JumpFromAppToBoot();
                        DelayedUpdateVersion();
                    }
                    else
                        UpdateVersionNow();
                    break;
                case Keys.F7:
                    if (AppWinIx2.CtrlDown)
                    {
                        bool stay = false;
                        this.JumpFromAppToBoot(stay);
                        DelayedUpdateVersion(1400);
                    }
                    else
                        UpdateVersionNow();
                    break;
                case Keys.Home:
                    // Ctrl+Home needs an attached debugger; Shift+Home does not.
                    if (IsInDbg && AppWinIx2.CtrlDown)
                        this.ReadAllSdos();
                    else if (AppWinIx2.ShiftDown)
                        this.ReadAllPdoSettings();
                    break;
                case Keys.D5:
                    // Ctrl+5 sends the test-CAN jump to boot, which takes no node id; Shift+5
                    // sends the CANopen jump to test CAN to the current node.
                    if (AppWinIx2.CtrlDown)
                        this.canOpenHandler.SendTestCanJumpToBoot();
                    else if (AppWinIx2.ShiftDown)
                        this.canOpenHandler.SendCANopenJumpToTestCan(this.DeviceIdCANopen);
                    break;
                case Keys.D6:
                    break;
                case Keys.D7:
                // Ctrl with the top-row 7 or with K reads versions at once.
                case Keys.K:
                    if (AppWinIx2.CtrlDown)
                        UpdateVersionNow();
                    break;
            }
            return false;
        }
    }
}
