/*
 * Runs the IX device tabs of a Windows Forms window: UDP packet monitoring and a power-cycling
 * receive test, CAN-based limit setup, a diagnostic request guarded by a timeout timer, and
 * firmware and script file selection. The two UDP loops bind port 7777 for one asynchronous
 * receive at a time. They then poll the shared messageReceived flag, which their callbacks set,
 * for up to one second before closing the client, and both repeat while serrunning is true. The
 * power test switches a supply on and off through commands written to a serial port. Designer
 * event handlers only forward to the page methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;

namespace CANopentool
{
    public partial class AppWinIx1 : System.Windows.Forms.Form, System.Windows.Forms.IMessageFilter
    {
        /// <summary>
        /// Completes the receive started by WifiMonitor and decodes the datagram. If the packet
        /// passes the length and header check, it stores eight readings in a 100-slot ring buffer
        /// and shows each reading with its spread over that buffer. It writes messageReceived so
        /// the polling loop in WifiMonitor can stop waiting early.
        /// </summary>
        public void ReceiveCallbackMon(IAsyncResult ar)
        {
            try
            {
                UdpClient u = ((UdpState)(ar.AsyncState)).u;
                IPEndPoint e = ((UdpState)(ar.AsyncState)).e;

                // EndReceive replaces only the local e with the sender's endpoint; the UdpState
                // object handed in keeps its original endpoint.
                Byte[] receiveBytes = u.EndReceive(ar, ref e);
                WifiMeasureData wmd = ByteArrayToWifiMeasureData(receiveBytes);

                // All three must hold: the decoded length field is 23, the header field is 0xef01,
                // and the raw datagram has at least 23 bytes; anything else clears the flag and
                // shows "Corrupted data".
                if (wmd.datalen == 23 && wmd.header == 0xef01 && receiveBytes.Length >= 23)
                {
                    this.messageReceived = true;
                    // A zero reading on input 1 is stored and displayed as 1, so that input's
                    // buffer row never receives a zero from a packet.
                    if (wmd.data1 == 0) wmd.data1 = 1;
                    this.samples[0, this.sampleCnt] = wmd.data1;
                    this.samples[1, this.sampleCnt] = wmd.data2;
                    this.samples[2, this.sampleCnt] = wmd.data3;
                    this.samples[3, this.sampleCnt] = wmd.data4;
                    this.samples[4, this.sampleCnt] = wmd.data5;
                    this.samples[5, this.sampleCnt] = wmd.data6;
                    this.samples[6, this.sampleCnt] = wmd.data7;
                    this.samples[7, this.sampleCnt] = wmd.data8;
                    // Row index is the input number (0-7), column is the ring slot, and sampleCnt
                    // is the slot the next packet will fill.
                    this.sampleCnt++;
                    // Wraps from 99 to 0, so the buffer keeps the latest 100 packets; the 101st
                    // packet overwrites slot 0.
                    if (this.sampleCnt > 99) this.sampleCnt = 0;

                    // Each packet rescans all 100 slots for every input, including slots not yet
                    // written since the monitor started, rather than tracking only filled ones.
                    for (int curInput = 0; curInput < 8; curInput++)
                    {
                        this.sampleMax[curInput] = 0;
                        // Starting the minimum at 50000000 and the maximum at 0 lets the first
                        // slot scanned replace both.
                        this.sampleMin[curInput] = 50000000;
                        for (int i = 0; i < 100; i++)
                        {
                            if (this.samples[curInput, i] > this.sampleMax[curInput]) this.sampleMax[curInput] = this.samples[curInput, i];
                            if (this.samples[curInput, i] < this.sampleMin[curInput]) this.sampleMin[curInput] = this.samples[curInput, i];
                        }
                    }

                    // The reported spread is max minus min over the buffer; for example, if input
                    // 3's slots hold readings between 1000 and 1040, "max dev" shows 40.
                    String text = "Header: " + wmd.header + ", len: " + wmd.datalen + "\r\n";
                    text += "Input1: " + wmd.data1 + "uA (max dev / 100 samples: " + (this.sampleMax[0] - this.sampleMin[0]) + " uA\r\n";
                    text += "Input2: " + wmd.data2 + "uA (max dev / 100 samples: " + (this.sampleMax[1] - this.sampleMin[1]) + " uA\r\n";
                    text += "Input3: " + wmd.data3 + "uA (max dev / 100 samples: " + (this.sampleMax[2] - this.sampleMin[2]) + " uA\r\n";
                    text += "Input4: " + wmd.data4 + "uA (max dev / 100 samples: " + (this.sampleMax[3] - this.sampleMin[3]) + " uA\r\n";
                    text += "Input5: " + wmd.data5 + "uA (max dev / 100 samples: " + (this.sampleMax[4] - this.sampleMin[4]) + " uA\r\n";
                    text += "Input6: " + wmd.data6 + "uA (max dev / 100 samples: " + (this.sampleMax[5] - this.sampleMin[5]) + " uA\r\n";
                    text += "Input7: " + wmd.data7 + "uA (max dev / 100 samples: " + (this.sampleMax[6] - this.sampleMin[6]) + " uA\r\n";
                    text += "Input8: " + wmd.data8 + "uA (max dev / 100 samples: " + (this.sampleMax[7] - this.sampleMin[7]) + " uA\r\n";
                    text += "Digin: " + (int)wmd.digin + "\r\n";
                    text += "OC Status: " + (int)wmd.ocstatus + "\r\n";
                    SetRichTextBoxText(richTextBox3, text);
                }
                else
                {
                    this.messageReceived = false;
                    SetRichTextBoxText(richTextBox3, "Corrupted data");
                }
            }
            catch (ObjectDisposedException)
            {
                this.messageReceived = false;
                SetRichTextBoxText(richTextBox3, "Timeout");
            }
            catch (Exception ex)
            {
                this.messageReceived = false;
                SetRichTextBoxText(richTextBox3, ex.ToString());
            }
        }

        /// <summary>
        /// Repeats until serrunning is false. Each pass binds a new UdpClient to local port 7777,
        /// starts one asynchronous receive handled by ReceiveCallbackMon, and waits up to ten 100
        /// ms sleeps for messageReceived before closing the client. A pass therefore processes at
        /// most one datagram. If creating the client throws, for example because the port is
        /// already bound, "No data" is shown, the exception goes to the console and the loop tries
        /// again at once.
        /// </summary>
        private void WifiMonitor()
        {
            IPEndPoint e = new IPEndPoint(IPAddress.Broadcast, 0);
            UdpClient u = null;

            while (serrunning)
            {
                try
                {
                    u = new UdpClient(7777);
                    UdpState s = new UdpState();
                    s.e = e;
                    s.u = u;
                    // Cleared before BeginReceive so a flag left true by the previous pass cannot
                    // end this wait before the new callback runs.
                    this.messageReceived = false;
                    u.BeginReceive(new AsyncCallback(ReceiveCallbackMon), s);
                    for (int i = 0; i < 10; i++)
                    {
                        if (this.messageReceived) break;
                        Thread.Sleep(100);
                    }
                    // Closing here ends a still-pending receive through ObjectDisposedException in
                    // the callback and releases port 7777 so the next pass can bind it again.
                    u.Close();
                }
                catch (Exception socketException)
                {
                    SetRichTextBoxText(richTextBox3, "No data");
                    String str_Except = socketException.ToString();
                    Console.WriteLine("Exception Ops :\r\n{0}", str_Except);
                }
            }
            if (u != null)
            {
                u.Close();
            }
            SetRichTextBoxText(richTextBox3, "Monitoring Stopped");
        }

        /// <summary>
        /// Completion handler for WifiTest's receives: it only sets messageReceived, true when the
        /// decoded length is 23 and the header is 0xef01. It has no raw-length check and no
        /// display, and it logs exceptions other than ObjectDisposedException to the console.
        /// </summary>
        public void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                UdpClient u = ((UdpState)(ar.AsyncState)).u;
                IPEndPoint e = ((UdpState)(ar.AsyncState)).e;

                Byte[] receiveBytes = u.EndReceive(ar, ref e);
                WifiMeasureData wmd = ByteArrayToWifiMeasureData(receiveBytes);

                if (wmd.datalen == 23 && wmd.header == 0xef01)
                {
                    this.messageReceived = true;
                }
                else
                {
                    this.messageReceived = false;
                }
            }
            catch (ObjectDisposedException)
            {
                this.messageReceived = false;
            }
            catch (Exception ex)
            {
                this.messageReceived = false;
                String str_Except = ex.ToString();
                Console.WriteLine("Exception Ops :\r\n{0}", str_Except);
            }
        }

        /// <summary>
        /// Loops a power-cycle test until serrunning is false. Each cycle switches the supply on
        /// and waits up to maxtime one-second receive windows for a valid packet. It then opens one
        /// more one-second window and counts the cycle as passed if a packet arrives there,
        /// switches the supply off, and pauses pausetime seconds. Pass and fail totals go to
        /// label19 and label20. The serial port is opened once before the loop and closed after it.
        /// </summary>
        private void WifiTest()
        {
            int fails = 0;
            int succ = 0;
            IPEndPoint e = new IPEndPoint(IPAddress.Broadcast, 0);

            SetLabelText(label19, "Tests ok: ");
            SetLabelText(label20, "Tests failed: ");

            UdpClient u;

            // Defaults used when the text boxes don't parse; a failure in either box resets all
            // three values, so a valid maxtime is dropped if pausetime fails to parse.
            int maxtime = 120;
            int type = 0; // 0=BK, 1=KEITHLEY, 2=SIGLENT
            int pausetime = 60;

            try
            {
                maxtime = Convert.ToInt32(textBox12.Text);
                pausetime = Convert.ToInt32(textBox13.Text);
                // SelectedIndex is -1 when nothing is selected; that value keeps 2400 baud in
                // InitializeComPort and matches no case in PSOn or PSOff, so no command is
                // written.
                type = comboBox20.SelectedIndex;
            }
            catch (Exception)
            {
                maxtime = 120;
                pausetime = 60;
                type = 0; // BK
            }

            SerialPort comPort = InitializeComPort(textBox5.Text, type);
            if (comPort == null)
            {
                // When the port can't be opened, the run flag is left false, matching the state
                // after a normal stop.
                this.serrunning = false;
                return;
            }

            while (this.serrunning)
            {
                Thread.Sleep(100);
                //Power On PS
                SetRichTextBoxText(richTextBox3, "Power on");
                PSOn(comPort, type);
                SetRichTextBoxText(richTextBox3, "Power on, waiting for data (max " + maxtime + "s)");

                // Each iteration is one receive window of about one second, so maxtime counts
                // seconds. The loop ends at the first valid packet or on stop; if no packet comes
                // in maxtime windows, control still reaches the verification window below.
                for (int i = 0; i < maxtime; i++)
                {
                    if (!this.serrunning) break;
                    try
                    {
                        u = new UdpClient(7777);
                        this.messageReceived = false;
                        UdpState s = new UdpState();
                        s.e = e;
                        s.u = u;
                        u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
                        for (int j = 0; j < 10; j++)
                        {
                            if (this.messageReceived) break;
                            Thread.Sleep(100);
                        }
                        u.Close();
                        if (this.messageReceived) break;
                    }
                    catch (Exception socketException)
                    {
                        Console.WriteLine(socketException.ToString());
                    }
                }


                // Stopping during the warm-up loop skips both the verification and the PSOff call
                // inside this block, and goes straight to the pause loop.
                if (this.serrunning)
                {
                    String text;
                    try
                    {
                        // The verification is a separate receive after the warm-up one, so the
                        // device must send another valid packet within this second for the cycle
                        // to pass.
                        u = new UdpClient(7777);
                        this.messageReceived = false;
                        text = "";
                        UdpState s = new UdpState();
                        s.e = e;
                        s.u = u;
                        u.BeginReceive(new AsyncCallback(ReceiveCallback), s);

                        int j = 0;
                        for (j = 0; j < 10; j++)
                        {
                            if (this.messageReceived) break;
                            Thread.Sleep(100);
                        }
                        // j stays below 10 only when the loop broke on messageReceived; a packet
                        // seen after 300 ms leaves j at 3 and counts as a pass.
                        if (j < 10)
                        {
                            text = "Data received ok!\r\n";
                            succ++;
                            SetLabelText(label19, "Tests ok: " + succ);
                        }
                        else
                        {
                            text = "Failed to receive data\r\n";
                            fails++;
                            SetLabelText(label20, "Tests failed: " + fails);
                        }
                        SetRichTextBoxText(richTextBox3, text);
                        u.Close();

                    }
                    catch (Exception socketException)
                    {
                        Console.WriteLine(socketException.ToString());
                    }

                    //Power off PS
                    PSOff(comPort, type);

                }
                // Sleeping one second at a time means a stop request ends the pause within about a
                // second instead of after the whole pausetime.
                for (int i = 0; i < pausetime; i++)
                {
                    Thread.Sleep(1000);
                    if (!this.serrunning) break;
                }



            }//while(this.serrunning)

            if (comPort != null)
            {
                comPort.Close();
            }
            SetRichTextBoxText(richTextBox3, "Test Stopped");
        }

        /// <summary>
        /// Opens the named port at 8 data bits, no parity, one stop bit, no handshake and 500 ms
        /// timeouts. The baud rate then depends on type: 2400 for 0, 19200 for 1, and 9600 for 2,
        /// which also gets XON/XOFF and 1500 ms timeouts. Any other type keeps 2400. The method
        /// waits 500 ms after Open before returning. On failure it shows the exception in a message
        /// box and returns null, and WifiTest stops when it gets null.
        /// </summary>
        private SerialPort InitializeComPort(string comPort, int type)
        {
            SerialPort newPort = new SerialPort();
            newPort.PortName = comPort;
            newPort.BaudRate = 2400;
            newPort.Parity = Parity.None;
            newPort.DataBits = 8;
            newPort.StopBits = StopBits.One;
            newPort.Handshake = Handshake.None;
            newPort.ReadTimeout = 500;
            newPort.WriteTimeout = 500;
            if (type == 0)
            {
                //BK
                newPort.BaudRate = 2400;
            }
            else if (type == 1)
            {
                //Keithley
                newPort.BaudRate = 19200;
            }
            else if (type == 2)
            {
                //Siglent
                newPort.Handshake = Handshake.XOnXOff;
                newPort.BaudRate = 9600;
                newPort.ReadTimeout = 1500;
                newPort.WriteTimeout = 1500;
            }
            try
            {
                newPort.Open();
                Thread.Sleep(500);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Opening Serial port FAILED:" + ex.ToString());
                return null;
            }
            return newPort;
        }

        /// <summary>
        /// Writes the output-on command for the supply type, ending in a carriage return for type 0
        /// and a newline for types 1 and 2. It then sleeps 500 ms in every case, including an
        /// unmatched type where nothing is written.
        /// </summary>
        private void PSOn(SerialPort comPort, int type)
        {
            switch (type)
            {
                case 0:
                    // SerialPort.Write can throw TimeoutException once the port's write timeout
                    // passes; nothing in this method catches it.
                    comPort.Write("KOE\r");
                    break;

                case 1:
                    comPort.Write("OP1 1 \n");
                    break;

                case 2:
                    comPort.Write("OP 1 \n");
                    break;
            }
            Thread.Sleep(500);
        }

        /// <summary>
        /// Counterpart of PSOn with the output-off command for each type, the same terminators and
        /// the same 500 ms sleep.
        /// </summary>
        private void PSOff(SerialPort comPort, int type)
        {
            switch (type)
            {
                case 0:
                    comPort.Write("KOD\r");
                    break;

                case 1:
                    comPort.Write("OP1 0 \n");
                    break;

                case 2:
                    comPort.Write("OP 0 \n");
                    break;
            }
            Thread.Sleep(500);
        }

        #region EMC Test

        /// <summary>
        /// Enabling cancellation is what lets the configure click call CancelAsync, which throws
        /// InvalidOperationException otherwise. The EMC tab page is then removed from tabControl1,
        /// so it is not shown among the tabs.
        /// </summary>
        private void IX_EmcTestPage_Init()
        {
            backgroundWorker3.WorkerSupportsCancellation = true;
            tabControl1.TabPages.Remove(tabPageEMC);
        }

        private void IX_EmcTestPage_OnCloseCleanup()
        {
        }

        private void IX_EmcTestPage_EmcTestStartTestClick()
        {

        }

        private void IX_EmcTestPage_EmcTestResetStatusClick()
        {

        }

        private void IX_EmcTestPage_DoBackgroundWorker2Work(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// Acts as a toggle: a click while backgroundWorker3 is busy only requests cancellation and
        /// returns, and a click while it is idle starts it. RunWorkerAsync on a busy worker would
        /// throw, which the early return avoids.
        /// </summary>
        private void IX_EmcTestPage_EmcTestConfigureClick()
        {
            if (backgroundWorker3.IsBusy == true)
            {
                backgroundWorker3.CancelAsync();
                return;
            }

            this.backgroundWorker3.RunWorkerAsync();
        }

        private void SwitchToOBRENIX_EmcTest()
        {
           
        }

        private void SwitchTo_70_EmcTest()
        {
            
        }

        /// <summary>
        /// Polls the CAN handler up to 100 times with 100 ms sleeps, about ten seconds, for a frame
        /// with ID 0x300 and one with ID 0x301. Each frame carries four 16-bit values for column 2
        /// of grid rows 0-3 and 4-7. Once both frames have arrived, columns 3 and 4 receive 98% and
        /// 102% of each value. The sleeps run on the thread that handles the button click.
        /// </summary>
        private void IX_EmcTestPage_EmcTestAutosetAnalogLimitClick()
        {
            Boolean recv1 = false;
            Boolean recv2 = false;
            button31.Text = "Getting data";
            int timeout = 0;
            // The loop ends when both frames have arrived or the wait runs out, and the cast on
            // lines 466-482 needs column 2 of every row to hold an int.
            while (!(recv1 && recv2) && timeout < 100)
            {
                Thread.Sleep(100);
                timeout++;
                StdCanMessage message = null, message2 = null;
                try
                {
                    // Each call can supply a message in both out slots; an exception is treated as
                    // no message for this round, and the loop keeps polling.
                    canOpenHandler.GetMessageIX(out message, out message2);
                }
                catch (Exception)
                {
                    message = null;
                    message2 = null;
                }

                if (message != null)
                {
                    // Counts every non-null first-slot message, whatever its ID.
                    cancounter++;

                    if (message.id == 0x300)
                    {
                        // Byte 0 is the high byte and byte 1 the low byte; for example, bytes 0x01
                        // and 0xF4 give 1*256 + 244 = 500. The sum is an int, so the cell holds a
                        // boxed int.
                        dataGridView2.Rows[0].Cells[2].Value = message.data[1] + message.data[0] * 256;
                        dataGridView2.Rows[1].Cells[2].Value = message.data[3] + message.data[2] * 256;
                        dataGridView2.Rows[2].Cells[2].Value = message.data[5] + message.data[4] * 256;
                        dataGridView2.Rows[3].Cells[2].Value = message.data[7] + message.data[6] * 256;
                        recv1 = true;
                    }
                }

                // The second slot is checked on its own, so the two frames may arrive in one poll
                // or in different polls, and a repeated ID overwrites the earlier values.
                if (message2 != null)
                {
                    if (message2.id == 0x301)
                    {
                        dataGridView2.Rows[4].Cells[2].Value = message2.data[1] + message2.data[0] * 256;

                        dataGridView2.Rows[5].Cells[2].Value = message2.data[3] + message2.data[2] * 256;
                        dataGridView2.Rows[6].Cells[2].Value = message2.data[5] + message2.data[4] * 256;
                        dataGridView2.Rows[7].Cells[2].Value = message2.data[7] + message2.data[6] * 256;
                        recv2 = true;
                    }
                }
            }
            // On timeout the limit columns keep their old values, though column 2 may already hold
            // values from the frame that did arrive.
            if (!(recv1 && recv2))
            {
                button31.Text = "Failed to get data";
                return;
            }

            // Example: a reading of 333 gives 333 * 0.98 = 326.34, stored as 326 because the int
            // cast truncates; column 4 gets 333 * 1.02 = 339.66, stored as 339.
            dataGridView2.Rows[0].Cells[3].Value = (int)((int)dataGridView2.Rows[0].Cells[2].Value * 0.98f);
            dataGridView2.Rows[1].Cells[3].Value = (int)((int)dataGridView2.Rows[1].Cells[2].Value * 0.98f);
            dataGridView2.Rows[2].Cells[3].Value = (int)((int)dataGridView2.Rows[2].Cells[2].Value * 0.98f);
            dataGridView2.Rows[3].Cells[3].Value = (int)((int)dataGridView2.Rows[3].Cells[2].Value * 0.98f);
            dataGridView2.Rows[4].Cells[3].Value = (int)((int)dataGridView2.Rows[4].Cells[2].Value * 0.98f);
            dataGridView2.Rows[5].Cells[3].Value = (int)((int)dataGridView2.Rows[5].Cells[2].Value * 0.98f);
            dataGridView2.Rows[6].Cells[3].Value = (int)((int)dataGridView2.Rows[6].Cells[2].Value * 0.98f);
            dataGridView2.Rows[7].Cells[3].Value = (int)((int)dataGridView2.Rows[7].Cells[2].Value * 0.98f);

            dataGridView2.Rows[0].Cells[4].Value = (int)((int)dataGridView2.Rows[0].Cells[2].Value * 1.02f);
            dataGridView2.Rows[1].Cells[4].Value = (int)((int)dataGridView2.Rows[1].Cells[2].Value * 1.02f);
            dataGridView2.Rows[2].Cells[4].Value = (int)((int)dataGridView2.Rows[2].Cells[2].Value * 1.02f);
            dataGridView2.Rows[3].Cells[4].Value = (int)((int)dataGridView2.Rows[3].Cells[2].Value * 1.02f);
            dataGridView2.Rows[4].Cells[4].Value = (int)((int)dataGridView2.Rows[4].Cells[2].Value * 1.02f);
            dataGridView2.Rows[5].Cells[4].Value = (int)((int)dataGridView2.Rows[5].Cells[2].Value * 1.02f);
            dataGridView2.Rows[6].Cells[4].Value = (int)((int)dataGridView2.Rows[6].Cells[2].Value * 1.02f);
            dataGridView2.Rows[7].Cells[4].Value = (int)((int)dataGridView2.Rows[7].Cells[2].Value * 1.02f);

            button31.Text = "Autoset analog limit";
        }

        private void IX_EmcTestPage_EmcTestStartWifiTestClick()
        {

        }

        private void IX_EmcTestPage_DoBackgroundWorker3Work(object sender, DoWorkEventArgs e)
        {

        }

        /// <summary>
        /// Index 1 or 2 runs the matching switch method and then disables the combo box, so the
        /// type can be chosen only once. Index 0 or -1 does nothing and leaves the box enabled.
        /// </summary>
        private void IX_EmcTestPage_EmcIxTypeComboBoxSelectedIndexChanged()
        {
            if (comboBox21.SelectedIndex == 1)
            {
                SwitchToOBRENIX_EmcTest();
                comboBox21.Enabled = false;
            }
            else if (comboBox21.SelectedIndex == 2)
            {
                SwitchTo_70_EmcTest();
                comboBox21.Enabled = false;
            }
        }
        #endregion

        #region Info Page

        private void IX_InfoPage_Init()
        {

        }

        /// <summary>
        /// Creates the delegate on first access and caches it in the field, so every later access
        /// returns the same instance.
        /// </summary>
        private DiagRequestReadyAction DiagRequestReadyAction
        {
            get
            {
                if (m_diagRequestReadyAction == null)
                {
                    m_diagRequestReadyAction = new DiagRequestReadyAction(OnDiagRequestReadyAction);
                }
                return m_diagRequestReadyAction;
            }

        }

        /// <summary>
        /// The cached delegate that OnDiagRequestReadyAction posts to the UI thread with the result
        /// text.
        /// </summary>
        private DiagRequestReadyAction DiagRequestReadyActionUi
        {
            get
            {
                if (m_diagRequestReadyActionUi == null)
                {
                    m_diagRequestReadyActionUi = new DiagRequestReadyAction(OnDiagRequestReadyActionUi);
                }
                return m_diagRequestReadyActionUi;
            }

        }

        /// <summary>
        /// Passed to the CAN handler as the alive callback in ReadIxDiagInfo; cached in the same
        /// lazy way.
        /// </summary>
        private DiagRequestAliveAction DiagRequestAliveAction
        {
            get
            {
                if (m_diagRequestAliveAction == null)
                {
                    m_diagRequestAliveAction = new DiagRequestAliveAction(OnDiagRequestAliveAction);
                }
                return m_diagRequestAliveAction;
            }

        }

        /// <summary>
        /// The delegate OnDiagRequestAliveAction posts through BeginInvoke so the timer start also
        /// runs on the UI thread.
        /// </summary>
        private DiagRequestAliveAction DiagRequestAliveActionUi
        {
            get
            {
                if (m_diagRequestAliveActionUi == null)
                {
                    m_diagRequestAliveActionUi = new DiagRequestAliveAction(OnDiagRequestAliveActionUi);
                }
                return m_diagRequestAliveActionUi;
            }

        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke and starts the timeout timer, creating a new
        /// one if a ready result or timeout has already killed it.
        /// </summary>
        private void OnDiagRequestAliveActionUi()
        {
            if (DiagnosticReqInfo.TraceOn)
            {
                Console.WriteLine("OnDiagRequestAliveActionUi()");
            }
            StartDiagRequsetTimeoutTimer();

        }

        /// <summary>
        /// The CAN handler may call this from another thread, which InvokeRequired detects. On the
        /// UI thread the timer is started directly. In both cases the UI version is also posted, so
        /// on the UI thread the start runs once now and again when the posted call runs.
        /// </summary>
        private void OnDiagRequestAliveAction()
        {
            if (DiagnosticReqInfo.TraceOn)
            {
                Console.WriteLine("OnDiagRequestAliveAction()");
            }
            if (!InvokeRequired) StartDiagRequsetTimeoutTimer();
            BeginInvoke(DiagRequestAliveActionUi);
        }

        /// <summary>
        /// Stops the timer at once when already on the UI thread, and always posts the result to
        /// OnDiagRequestReadyActionUi, whose own kill simply returns if the timer is already gone.
        /// </summary>
        private void OnDiagRequestReadyAction(String diagRes)
        {
            if (DiagnosticReqInfo.TraceOn)
            {
                Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
            }
            if (!InvokeRequired) KillDiagRequsetTimeoutTimer();
            BeginInvoke(DiagRequestReadyActionUi, diagRes);
        }


        /// <summary>
        /// A Forms timer raises Tick on the UI thread, here after one second of running without a
        /// ready result. Killing the timer first keeps it from firing again, and a ready result
        /// that arrives afterwards finds no timer to stop.
        /// </summary>
        private void OnDiagRequestTimeoutTimer_Tick(Object sender, EventArgs e)
        {
            if (DiagnosticReqInfo.TraceOn)
            {
                Console.WriteLine("OnDiagRequestTimeoutTimer_Tick()");
            }
            KillDiagRequsetTimeoutTimer();
            var diagRes = "TIMEOUT   \r\nRequest reading IX diagnostic data";
            DiagResultShowForm.ShowIt(diagRes);
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvoke; kills the timer, which returns early if the
        /// timer is already gone, then shows the handler's result text.
        /// </summary>
        private void OnDiagRequestReadyActionUi(String diagRes)
        {
            if (DiagnosticReqInfo.TraceOn)
            {
                Console.WriteLine("OnDiagRequestReadyAction() {0}", diagRes);
            }
            KillDiagRequsetTimeoutTimer();
            DiagResultShowForm.ShowIt(diagRes);
        }

        /// <summary>
        /// Caching the handler lets each new timer subscribe the same delegate instance.
        /// </summary>
        private System.EventHandler DiagRequsetTimeoutTimerHandler
        {
            get
            {
                if (m_diagRequsetTimeoutTimerHandler == null)
                {
                    m_diagRequsetTimeoutTimerHandler = new System.EventHandler(OnDiagRequestTimeoutTimer_Tick);
                }
                return m_diagRequsetTimeoutTimerHandler;
            }
        }

        /// <summary>
        /// Creates a one-second timer on first use or after a kill, subscribing the cached tick
        /// handler, then starts it.
        /// </summary>
        private void StartDiagRequsetTimeoutTimer()
        {
            if (m_diagRequsetTimeoutTimer == null)
            {
                var timer = new System.Windows.Forms.Timer();
                var timerTick = 1000; // ms
                timer.Interval = timerTick;
                timer.Tick += DiagRequsetTimeoutTimerHandler;
                m_diagRequsetTimeoutTimer = timer;
            }
            m_diagRequsetTimeoutTimer.Start();
        }

        /// <summary>
        /// Stops, disposes and forgets the timer, so the next start builds a fresh one; with no
        /// timer it just returns.
        /// </summary>
        private void KillDiagRequsetTimeoutTimer()
        {
            if (m_diagRequsetTimeoutTimer == null)
            {
                return;
            }
            m_diagRequsetTimeoutTimer.Stop();
            m_diagRequsetTimeoutTimer.Dispose();
            m_diagRequsetTimeoutTimer = null;
        }

        /// <summary>
        /// The timeout starts before the request is issued, so a request whose callbacks never come
        /// still ends with the timeout message after one second.
        /// </summary>
        private void ReadIxDiagInfo()
        {
            StartDiagRequsetTimeoutTimer();
            canOpenHandler.ReadIxDiagInfo(DiagRequestReadyAction, DiagRequestAliveAction);
        }

        private void ReadIxIcmInfo()
        {
            InfoRequestViewWin.ShowIt(RequestForInfoCommand.IcmDataRead);
        }

        private void IX_InfoPage_ButtonDiagnosticsClick()
        {
            ReadIxDiagInfo();
        }

        private void IX_InfoPage_InfoPictureBoxClick()
        {
            ReadIxDiagInfo();
        }

        private void IX_InfoPage_ButtonIcmInfoClick()
        {
            ReadIxIcmInfo();
        }
        #endregion

        #region Calibration Page tab

        /// <summary>
        /// Designer event handlers in this and the following regions only forward to page methods
        /// named after the action, so renaming a control means changing only the wiring here.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            IX_CalibrationPage_Calibration_0_10V_Click();
        }

        private void button4_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_CurrentCalibrationInputs_1_4_ToDo_Click();
        }

        private void button5_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_CurrentCalibrationInputs_5_8_ToDo_Click();
        }

        private void button6_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_CurrentCalibrationInputs_1_8_Click();
        }

        private void button7_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_Calibration_0_32V_Click();
        }

        private void button8_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_CalibrationSetAnalogModeClick();
        }

        private void button9_Click_1(object sender, EventArgs e)
        {
            IX_CalibrationPage_CalibrationSetDigitalModeClick();
        }

        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            IX_CalibrationPage_CalibrationTextBoxTextChanged();
        }

        #endregion

        #region WiFi tab

        private void button10_Click(object sender, EventArgs e)
        {
            WiFiMonitorClick();
        }

        private void button11_Click(object sender, EventArgs e)
        {
            WiFiTestPage_StartWifiTestClick();
        }

        private void button12_Click(object sender, EventArgs e)
        {
            WiFiTestPage_WiFiStopClick();
        }

        private void button25_Click(object sender, EventArgs e)
        {
            WiFiTestPage_GetMacAddressClick();
        }

        private void button26_Click(object sender, EventArgs e)
        {
            WiFiTestPage_FormatWiFiModuleClick();
        }

        #endregion

        #region Update tab

        private void button13_Click_1(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_WiFiCancel();
        }

        private void button14_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_ChooseWiFiFirmware();
        }

        private void button15_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_Choose_LUA_File01();
        }

        private void button16_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_Choose_LUA_File02();
        }

        private void button17_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_Choose_LUA_File03();
        }

        private void button18_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_UpdateBootSwClick();
        }

        private void button19_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_Update_LUA_Click();
        }

        private void button20_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_WiFiUpdateAllClick();
        }

        private void button21_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_UpdateApplicationSwClick();
        }

        private void button22_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_UpgradeWifiFirmwareClick();
        }

        private void button23_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_ChooseApplicationBinaryClick();
        }

        private void button24_Click(object sender, EventArgs e)
        {
            IX_SwUpgradeObrenixPage_ChooseBootBinaryClick();
        }

        #endregion

        #region Status tab

        private void button1_Click(object sender, EventArgs e)
        {
            IX_StatusPage_RefreshModeClick();
        }

        private void button30_Click(object sender, EventArgs e)
        {
            IX_StatusPage_MonitoringStartStopClick();
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            IX_StatusPage_SetAnalogInputFromComboBox(sender as System.Windows.Forms.ComboBox);
        }

        private void comboBox10_SelectedIndexChanged(object sender, EventArgs e)
        {
            IX_StatusPage_SetDigitalInputFromComboBox(sender as System.Windows.Forms.ComboBox);
        }

        private void comboBox18_SelectedIndexChanged(object sender, EventArgs e)
        {
            IX_StatusPage_SetFrequencyInputFromComboBox(sender as System.Windows.Forms.ComboBox);
        }

        /// <summary>
        /// DoWork runs on a worker thread, so the page method it forwards to runs there as well.
        /// </summary>
        private void backgroundWorker4_DoWork(object sender, DoWorkEventArgs e)
        {
            IX_StatusPage_DoBackgroundWorker4Work(sender, e);
        }

        #endregion

        #region EMC tab

        private void button27_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestResetStatusClick();
        }

        private void button28_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestStartTestClick();
        }

        private void button29_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestConfigureClick();
        }

        private void button31_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestAutosetAnalogLimitClick();
        }

        private void button32_Click(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcTestStartWifiTestClick();
        }

        private void comboBox21_SelectedIndexChanged(object sender, EventArgs e)
        {
            IX_EmcTestPage_EmcIxTypeComboBoxSelectedIndexChanged();
        }

        private void backgroundWorker3_DoWork(object sender, DoWorkEventArgs e)
        {
            IX_EmcTestPage_DoBackgroundWorker3Work(sender, e);
        }

        private void backgroundWorker2_DoWork(object sender, DoWorkEventArgs e)
        {
            IX_EmcTestPage_DoBackgroundWorker2Work(sender, e);
        }

        #endregion

        #region Info tab

        private void buttonDiagnostics_Click(object sender, EventArgs e)
        {
            IX_InfoPage_ButtonDiagnosticsClick();
        }

        private void buttonIcmInfo_Click(object sender, EventArgs e)
        {
            IX_InfoPage_ButtonIcmInfoClick();
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            IX_InfoPage_InfoPictureBoxClick();
        }

        #endregion

        #region Top area

        private void button69_Click_1(object sender, EventArgs e)
        {
            RestartCanClick();
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            CanDriverSelectedIndexChanged();
        }

        #endregion

        private void AppWinIx1_FormClosing(object sender, FormClosingEventArgs e)
        {
            AppClosing();
        }

        private void AppWinIx1_Load(object sender, EventArgs e)
        {
            AppLoad();
        }

        /// <summary>
        /// Shows the dialog filtered to .binary and .bin files and checks the chosen file name
        /// against fileNameRegex. It then reads the whole file and builds a dotted version from the
        /// four bytes at IX_BIN_VERSION_OFFSET, highest address first. The path and version boxes
        /// are written only after the version is built. A name that fails the pattern shows a
        /// message box and leaves both boxes unchanged.
        /// </summary>
        private void IX_FOTAPage_ChooseBinaryClick(System.Windows.Forms.FileDialog fileDialog, System.Windows.Forms.TextBox filePath, System.Windows.Forms.TextBox fileVersion, string fileNameRegex, string fileVersionRegex)
        {
            fileDialog.Filter = "bin files (*.binary,*.bin)|*.binary;*.bin";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                Regex binaryExpr = new Regex(fileNameRegex);
                if (binaryExpr.IsMatch(Path.GetFileName(fileDialog.FileName)))
                {
                    Match verMatch = Regex.Match(Path.GetFileName(fileDialog.FileName), fileVersionRegex);
                    // The file must hold at least IX_BIN_VERSION_OFFSET + 4 bytes; a shorter file
                    // throws IndexOutOfRangeException on the next line, which this method doesn't
                    // catch.
                    byte[] binSamples = File.ReadAllBytes(fileDialog.FileName);
                    String version = binSamples[IX_BIN_VERSION_OFFSET + 3].ToString() + "." + binSamples[IX_BIN_VERSION_OFFSET + 2].ToString() + "." + binSamples[IX_BIN_VERSION_OFFSET + 1].ToString() + "." + binSamples[IX_BIN_VERSION_OFFSET + 0].ToString();
                    filePath.Text = fileDialog.FileName;
                    fileVersion.Text = version;
                }
                else
                {
                    MessageBox.Show("IX firmware file name has wrong format!");
                    Console.WriteLine("IX firmware file name has wrong format!");
                }
            }
        }

       
        /// <summary>
        /// Accepts only a file whose name equals fileName exactly, using an ordinal, case-sensitive
        /// string compare. The version is copied from textBox23 only when textBox18 is non-empty
        /// and names a path in the same directory as the chosen script. Otherwise the version box
        /// is cleared.
        /// </summary>
        private void IX_FOTAPage_ChooseLuaClick(System.Windows.Forms.FileDialog fileDialog, string fileName, System.Windows.Forms.TextBox filePath, System.Windows.Forms.TextBox fileVersion)
        {
            fileDialog.Filter = "LUA files (*.lua)|*.lua";
            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                if (Path.GetFileName(fileDialog.FileName) == fileName)
                {
                    filePath.Text = fileDialog.FileName;
                    // Example: textBox18 holding C:\fw\app.binary and a chosen C:\fw\a.lua share
                    // the directory C:\fw, so textBox23's text is copied.
                    if (!string.IsNullOrEmpty(this.textBox18.Text) && Path.GetDirectoryName(fileDialog.FileName) == Path.GetDirectoryName(this.textBox18.Text))
                    {
                        fileVersion.Text = this.textBox23.Text;
                    }
                    else
                    {
                        fileVersion.Text = string.Empty;
                    }
                }
                else
                {
                    MessageBox.Show("Wrong LUA file selected!");
                    Console.WriteLine("Wrong LUA file selected!");
                }
            }
        }

        /// <summary>
        /// The version pattern goes in as fileVersionRegex, but the version shown always comes from
        /// the file's bytes.
        /// </summary>
        private void button2_Click_1(object sender, EventArgs e)
        {
            string appExpr = "^*.binary$";
            string appVerExpr = "^*.binary$";

            IX_FOTAPage_ChooseBinaryClick(this.ixApp_fileDialog, this.textBox14, this.textBox20, appExpr, appVerExpr);
        }

        private void button33_Click(object sender, EventArgs e)
        {
            string bootExpr = "^*.bin$";
            string bootVerExpr = "^*.bin$";

            IX_FOTAPage_ChooseBinaryClick(this.ixBoot_fileDialog, this.textBox15, this.textBox21, bootExpr, bootVerExpr);
        }

        /// <summary>
        /// The chosen name must match a fixed pattern; only the path is stored in textBox19, and no
        /// version is read from this file.
        /// </summary>
        private void button38_Click(object sender, EventArgs e)
        {
            wifi_fileDialog.Filter = "bin files (*.bin)|*.bin";
            if (wifi_fileDialog.ShowDialog() == DialogResult.OK)
            {
                Regex binaryExpr = new Regex("^*.ino.nodemcu.bin$");
                if (binaryExpr.IsMatch(Path.GetFileName(wifi_fileDialog.FileName)))
                {
                    textBox19.Text = wifi_fileDialog.FileName;
                }
                else
                {
                    MessageBox.Show("NodeMCU firmware file name has wrong format!");
                    Console.WriteLine("NodeMCU firmware file name has wrong format!");
                }
            }
        }
    }
}
