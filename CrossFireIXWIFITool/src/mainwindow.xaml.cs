/*
 * Drives a device from a WPF window in two ways: text commands and a firmware upload over one
 * shared TCP connection, and CAN frames sent and received as UDP datagrams. Connecting starts a
 * background task that replaces tcpClient, connects it, enables the command buttons and polls for
 * incoming text for the TCP log. The command handlers write to that same stream, and each command
 * ends with a single 0xC0 byte. CAN traffic uses a 16-byte packed frame in which every byte before
 * the 0xC0 terminator is below 0x80. Background tasks touch controls only through
 * Dispatcher.BeginInvoke.
 */
using System ;
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets ;
using System.Net ;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32 ;
using System.IO;
using System.Text;

namespace CrossFireIXWIFITool
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Keeps the TCP receive loop running. Set before the task starts, and cleared by the stop
        /// button or by the loop itself when the connection drops.
        /// </summary>
        private bool tcpListenRunning = false;
        /// <summary>
        /// Replaced with a new instance each time the TCP task starts, so handlers must read this
        /// field at click time. Until the first connect it is an unconnected client, so the
        /// Connected checks in the command handlers send nothing.
        /// </summary>
        private TcpClient tcpClient = new TcpClient();
        

        public MainWindow()
        {
            InitializeComponent();
            // Queued work runs after construction finishes. The command buttons stay disabled
            // until the TCP task reports a connection.
            Dispatcher.BeginInvoke(new Action(() => eraseFlashButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => downloadFileButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => rebootAndProgramButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => setTimeButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => getInfoButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => disconnectButton.IsEnabled = false));
            Dispatcher.BeginInvoke(new Action(() => stopMonitoringButton.IsEnabled = false));
        }

        /// <summary>
        /// Sends PROGRAMFLASH, waits one second, then streams the selected file as a single escaped
        /// frame closed by one 0xC0. The sending runs on a pool task so the window stays responsive
        /// during the upload.
        /// </summary>
        private void DownloadFile_Click(object sender, RoutedEventArgs e)
        {

            if (fileNameTextBox.Text == "")
            {
                MessageBox.Show("Please select file");
                return;
            }

            // open file
            FileStream fileStream;
            try
            {
                // The file is opened on the UI thread, so a bad path shows a message box before
                // any command reaches the device.
                fileStream = File.OpenRead(fileNameTextBox.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("could not open file: " + ex.ToString());
                return;
            }

            // The stream is taken from whatever tcpClient holds at click time. The button is
            // enabled only after the TCP task has connected.
            NetworkStream netStream = tcpClient.GetStream();

            // Once started the task owns fileStream and closes it itself; nothing here waits for
            // it.
            Task t = new Task(() => {
                try
                {
                    if (netStream.CanWrite)
                    {
                        // send programflash command
                        string commandStr = "PROGRAMFLASH\r\n";
                        Byte[] commandData = System.Text.Encoding.ASCII.GetBytes(commandStr);
                        // 0xC0 marks the end of a command frame. This is why file bytes equal to
                        // 0xC0 must be escaped below.
                        Byte[] endByte = new Byte[1] { 0xC0 };
                        netStream.Write(commandData, 0, commandStr.Length);
                        netStream.Write(endByte, 0, 1);

                        // delay to give some time for the command to take effect
                        System.Threading.Thread.Sleep(1000);

                        // send the file
                        Int32 bytesRead;
                        Byte[] data = new Byte[128];
                        Byte[] escapedData = new Byte[258];
                        // Each 128-byte chunk is SLIP-style escaped before sending: 0xC0 becomes
                        // 0xDB 0xDC and 0xDB becomes 0xDB 0xDD, so 0xC0 only ever appears as the
                        // frame terminator. The worst case doubles every byte, 128 to 256, which
                        // is why escapedData holds 258.
                        while ((bytesRead = fileStream.Read(data, 0, 128)) > 0)
                        {
                            // Example: a chunk of 01 C0 DB becomes 01 DB DC DB DD, giving
                            // escapedLength 5.
                            int escapedLength = 0;
                            for (int i = 0; i < bytesRead; i++)
                            {
                                if (data[i] == 0xC0)
                                {
                                    escapedData[escapedLength++] = 0xDB;
                                    escapedData[escapedLength++] = 0xDC;
                                }
                                else if (data[i] == 0xDB)
                                {
                                    escapedData[escapedLength++] = 0xDB;
                                    escapedData[escapedLength++] = 0xDD;
                                }
                                else
                                {
                                    escapedData[escapedLength++] = data[i];
                                }
                            }
                            // Chunks are written back to back with no separator, so the device
                            // sees the whole file as one frame until the final 0xC0.
                            netStream.Write(escapedData, 0, escapedLength);
                        }

                        // send end of packet
                        netStream.Write(endByte, 0, 1);

                    }

                }
                catch (Exception ex)
                {
                    // Failures are written only to the console; the user sees no message.
                    Console.WriteLine(ex);
                }
                // Runs whether or not sending failed, because the catch above absorbs every
                // exception.
                fileStream.Close();
            });
            t.Start();
        }

        /// <summary>
        /// Only .fwp files are offered. Cancelling the dialog leaves the current path unchanged.
        /// </summary>
        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "fwp files (*.fwp)|*.fwp";
            if (openFileDialog.ShowDialog() == true)
            {
                fileNameTextBox.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Sends a fixed ERASEFLASH command with its two numeric arguments, then the 0xC0
        /// terminator. Nothing is sent when no connection is up.
        /// </summary>
        private void EraseFlash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tcpClient.Connected)
                {
                    NetworkStream netStream = tcpClient.GetStream();

                    if (netStream.CanWrite)
                    {
                        string commandStr = "ERASEFLASH 0 1572863\r\n";
                        Byte[] commandData = System.Text.Encoding.ASCII.GetBytes(commandStr);
                        Byte[] endByte = new Byte[1] { 0xC0 };
                        // The string length equals the byte count here because ASCII encoding
                        // yields one byte per character.
                        netStream.Write(commandData, 0, commandStr.Length);
                        netStream.Write(endByte, 0, 1);
                    }
                }
            }
            catch (Exception se)
            {
                Console.WriteLine(se);
            }
        }

        /// <summary>
        /// Same framing as the other commands: fixed text, then 0xC0. Any reply arrives through the
        /// TCP receive loop.
        /// </summary>
        private void RebootAndFlash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tcpClient.Connected)
                {
                    NetworkStream netStream = tcpClient.GetStream();

                    if (netStream.CanWrite)
                    {
                        string commandStr = "REBOOTANDFLASH\r\n";
                        Byte[] commandData = System.Text.Encoding.ASCII.GetBytes(commandStr);
                        Byte[] endByte = new Byte[1] { 0xC0 };
                        netStream.Write(commandData, 0, commandStr.Length);
                        netStream.Write(endByte, 0, 1);
                    }
                }
            }
            catch (Exception se)
            {
                Console.WriteLine(se);
            }
        }

        /// <summary>
        /// Controls the UDP receive loop. It is static, so it is shared by every window instance.
        /// </summary>
        static Boolean listenRunning = false;
        /// <summary>
        /// Numbers the logged CAN frames that carry data. Reset when listening starts and when the
        /// CAN log is cleared.
        /// </summary>
        int msgCounter;

        /// <summary>
        /// One CAN frame as decoded or encoded here. Data always has 8 slots, and unused slots stay
        /// zero.
        /// </summary>
        private class CanMsg
        {
            public byte DLC;
            public short StdId;
            public byte RTR;
            public byte[] Data;

            public CanMsg()
            {
                Data = new byte[8];
            }
        }

        /// <summary>
        /// Frame layout: [0] DLC, [1] and [2] the id in 7-bit halves, [3] unused, [4..11] the low 7
        /// bits of each data byte, [12] the high bits of data 0-6, [13] the high bit of data 7,
        /// [14] the checksum, [15] the terminator. Returns false and leaves msg untouched when the
        /// checksum does not match.
        /// </summary>
        private bool DecodeCANMessage(Byte[] buffer, ref CanMsg msg)
        {
            Byte chksum = 0;
            // The sum wraps modulo 256, and only its inverted low 7 bits are compared. Example:
            // bytes summing to 0x105 give chksum 0x05, ~0x05 & 0x7F = 0x7A, so buffer[14] must be
            // 0x7A.
            for (int i = 0; i < 14; i++)
            {
                chksum += buffer[i];
            }
            if ((~chksum & 0x7F) != buffer[14])
            {
                return false;
            }

            msg.DLC = buffer[0];
            // Example: id 0x123 arrives as buffer[1]=0x23 and buffer[2]=0x02, and 0x23 + (2 << 7)
            // = 0x123.
            msg.StdId = (short)(buffer[1] + (buffer[2] << 7));
            // The layout has no RTR field and buffer[3] is not read, so RTR is always 0.
            msg.RTR = 0;
            // Each data byte gets its high bit back from its own bit in buffer[12]. Example:
            // buffer[4]=0x45 with bit 0 of buffer[12] set gives 0x45 + 0x80 = 0xC5.
            msg.Data[0] = (byte)(buffer[4] + ((buffer[12] & 1) << 7));
            msg.Data[1] = (byte)(buffer[5] + ((buffer[12] & 2) << 6));
            msg.Data[2] = (byte)(buffer[6] + ((buffer[12] & 4) << 5));
            msg.Data[3] = (byte)(buffer[7] + ((buffer[12] & 8) << 4));
            msg.Data[4] = (byte)(buffer[8] + ((buffer[12] & 16) << 3));
            msg.Data[5] = (byte)(buffer[9] + ((buffer[12] & 32) << 2));
            msg.Data[6] = (byte)(buffer[10] + ((buffer[12] & 64) << 1));
            msg.Data[7] = (byte)(buffer[11] + ((buffer[13] & 1) << 7));

            return true;
        }

        /// <summary>
        /// Inverse of DecodeCANMessage; buf must hold at least 16 bytes. Splitting every value into
        /// 7-bit pieces keeps bytes 0-14 below 0x80, so they never look like the terminator a
        /// receiver scans for.
        /// </summary>
        private void EncodeCANMessage(CanMsg msg, ref Byte[] buf)
        {
            // DLC is masked to 4 bits. For an 11-bit id, buf[2] is at most 0x0F.
            buf[0] = (byte)(msg.DLC & 0x0F);
            buf[1] = (byte)(msg.StdId & 0x7F);
            buf[2] = (byte)(msg.StdId >> 7);
            buf[3] = 0;
            buf[4] = (byte)(msg.Data[0] & 0x7F);
            buf[5] = (byte)(msg.Data[1] & 0x7F);
            buf[6] = (byte)(msg.Data[2] & 0x7F);
            buf[7] = (byte)(msg.Data[3] & 0x7F);
            buf[8] = (byte)(msg.Data[4] & 0x7F);
            buf[9] = (byte)(msg.Data[5] & 0x7F);
            buf[10] = (byte)(msg.Data[6] & 0x7F);
            buf[11] = (byte)(msg.Data[7] & 0x7F);
            buf[12] = (byte)(
                ((msg.Data[0] >> 7) << 0) |
                ((msg.Data[1] >> 7) << 1) |
                ((msg.Data[2] >> 7) << 2) |
                ((msg.Data[3] >> 7) << 3) |
                ((msg.Data[4] >> 7) << 4) |
                ((msg.Data[5] >> 7) << 5) |
                ((msg.Data[6] >> 7) << 6));    // high bits in bit order
            buf[13] = (byte)(msg.Data[7] >> 7);    // high bit of last data byte
            Byte chksum = 0;
            for (int i = 0; i < 14; i++)
            {
                chksum += buf[i];
            }
            // Uses the same sum and mask as DecodeCANMessage, so a frame built here passes its
            // check.
            buf[14] = (byte)(~chksum & 0x7F);
            buf[15] = 0xC0;
        }

        /// <summary>
        /// Starts a pool task that binds UDP port 8888. It scans each datagram for frame
        /// terminators, decodes the 16 bytes ending at each one, and logs the results until
        /// listenRunning is cleared.
        /// </summary>
        private void StartUDPListener()
        {
            Task t = new Task(() =>
            {

                UdpClient client = new UdpClient(8888);
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, 8888);

                msgCounter = 0;
                try
                {
                    Dispatcher.BeginInvoke(new Action(() => canStatusTextBox.AppendText("UDP Receive Thread Started\n")));
                    Dispatcher.BeginInvoke(new Action(() => canStatusTextBox.AppendText("msg number, id(hex), length : data (hex)\n")));

                    while (listenRunning)
                    {
                        // Receive blocks, so listenRunning is checked again only after a datagram
                        // arrives. This is why the stop handler sends one.
                        Byte[] data = client.Receive(ref endpoint);

                        for (int i = 0; i < data.Length; i++)
                        {
                            // 0xFE and 0xC0 are both treated as frame ends. Requiring i >= 15
                            // guarantees 16 bytes before the marker. Example: a 16-byte frame from
                            // EncodeCANMessage has 0xC0 at index 15 and is copied from index 0.
                            if ((data[i] == 0xFE) || (data[i] == 0xC0))
                            {
                                if (i >= 15)
                                {
                                    Byte[] buffer = new Byte[16];
                                    Array.Copy(data, i - 15, buffer, 0, 16);
                                    CanMsg tempCanMsg = new CanMsg();
                                    if (DecodeCANMessage(buffer,ref tempCanMsg))
                                    {
                                        // Frames with DLC 0 are logged as dummy messages and are
                                        // not counted.
                                        if (tempCanMsg.DLC > 0)
                                        {
                                            msgCounter++;
                                            // Prints the counter right-aligned in 10 columns, the
                                            // id as three hex digits and the DLC in decimal. All 8
                                            // data bytes are printed whatever the DLC is.
                                            string tmp = String.Format("{0,10}, {1:X3}, {2} : {3:X2} {4:X2} {5:X2} {6:X2} {7:X2} {8:X2} {9:X2} {10:X2}\n",
                                                                                    msgCounter,
                                                                                    tempCanMsg.StdId,
                                                                                    tempCanMsg.DLC,
                                                                                    tempCanMsg.Data[0],
                                                                                    tempCanMsg.Data[1],
                                                                                    tempCanMsg.Data[2],
                                                                                    tempCanMsg.Data[3],
                                                                                    tempCanMsg.Data[4],
                                                                                    tempCanMsg.Data[5],
                                                                                    tempCanMsg.Data[6],
                                                                                    tempCanMsg.Data[7]);
                                            // tmp is declared inside the loop, so each queued
                                            // action appends its own line.
                                            this.Dispatcher.BeginInvoke(new Action(() => canStatusTextBox.AppendText(tmp)));
                                        }
                                        else
                                        {
                                            Dispatcher.BeginInvoke(new Action(() => canStatusTextBox.AppendText("Dummy msg received\n")));
                                        }
                                    }
                                }
                            }
                        }
                    };
                    // Reached only when the loop exits because the flag was cleared, not after a
                    // socket error.
                    Dispatcher.BeginInvoke(new Action(() => canStatusTextBox.AppendText("UDP Receive Thread Stopped\n")));
                }
                catch (SocketException se)
                {
                    Console.WriteLine(se);
                }
                finally
                {
                    // Closing releases port 8888 so a later start can bind it again.
                    client.Close();
                }
            });
            t.Start();
        }

        /// <summary>
        /// Reads the address and port on the UI thread. A port that fails to parse throws there, is
        /// logged to the console, and no task starts.
        /// </summary>
        private void StartTCPListener()
        {
            try
            {
                string ipAddress = ipAddressTextBox.Text;
                int port = Int32.Parse(portTextBox.Text);

                Task t = new Task(() =>
                {
                    int available;
                    Byte[] data;
                    try
                    {
                        //---create a TCP/IP client socket---
                        tcpClient = new TcpClient();
                        // Disabling Connect during the attempt prevents a second task from
                        // replacing tcpClient.
                        Dispatcher.BeginInvoke(new Action(() => connectButton.IsEnabled = false));
                        // try to connect
                        Dispatcher.BeginInvoke(new Action(() => tcpStatusTextBox.AppendText("Trying to connect...\n")));
                        // Blocks until connected or failed. A failure skips enabling the buttons
                        // and jumps to the catch, and the shared cleanup below then runs.
                        tcpClient.Connect(ipAddress, port);
                        Dispatcher.BeginInvoke(new Action(() => tcpStatusTextBox.AppendText("Connected OK\n")));

                        // enable UI controls
                        Dispatcher.BeginInvoke(new Action(() => eraseFlashButton.IsEnabled = true));
                        Dispatcher.BeginInvoke(new Action(() => downloadFileButton.IsEnabled = true));
                        Dispatcher.BeginInvoke(new Action(() => rebootAndProgramButton.IsEnabled = true));
                        Dispatcher.BeginInvoke(new Action(() => setTimeButton.IsEnabled = true));
                        Dispatcher.BeginInvoke(new Action(() => getInfoButton.IsEnabled = true));
                        Dispatcher.BeginInvoke(new Action(() => disconnectButton.IsEnabled = true));

                        while (tcpListenRunning)
                        {
                            if (tcpClient.Connected)
                            {
                                // Polls the count of buffered bytes and reads exactly that many.
                                // Sleeping 1 ms when nothing is waiting keeps the loop from
                                // spinning.
                                available = tcpClient.Available;
                                if (available > 0)
                                {
                                    data = new Byte[available];
                                    tcpClient.GetStream().Read(data, 0, available);
                                    string receivedText = System.Text.Encoding.UTF8.GetString(data);
                                    Dispatcher.BeginInvoke(new Action(() => tcpStatusTextBox.AppendText(receivedText)));
                                }
                                else
                                {
                                    Thread.Sleep(1);
                                }
                            }
                            else
                            {
                                // Clearing the flag ends the loop, and the cleanup below then runs
                                // as if Stop had been pressed.
                                tcpListenRunning = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    finally
                    {
                        // Closes the client on every exit path: stop, lost connection or failed
                        // connect.
                        tcpClient.Close();
                    }
                    // This cleanup runs after both a normal stop and a failure, returning the
                    // window to its disconnected state with only Connect enabled.
                    Dispatcher.BeginInvoke(new Action(() => tcpStatusTextBox.AppendText("Disconnect\n")));
                    // disable UI controls
                    Dispatcher.BeginInvoke(new Action(() => eraseFlashButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => downloadFileButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => rebootAndProgramButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => setTimeButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => getInfoButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => disconnectButton.IsEnabled = false));
                    Dispatcher.BeginInvoke(new Action(() => connectButton.IsEnabled = true));

                });
                t.Start();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        private void StartUDPThread_Click(object sender, RoutedEventArgs e)
        {
            // start listener
            listenRunning = true;
            // The flag is set before the task starts, so the receive loop does not exit at once.
            stopMonitoringButton.IsEnabled = true;
            startMonitoringButton.IsEnabled = false;

            StartUDPListener();
        }

        private void StopUDPThread_Click(object sender, RoutedEventArgs e)
        {
            // The flag alone cannot stop a loop blocked in Receive. A zero-length datagram sent to
            // port 8888 wakes it so it can see the flag. It contains no bytes, so nothing is
            // logged for it.
            listenRunning = false;
            Byte[] stopMsg = new Byte[1] { 0x00 };
            try
            {
                using (UdpClient client = new UdpClient(8889))
                {
                    client.Send(stopMsg, 0, "localhost", 8888);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            stopMonitoringButton.IsEnabled = false;
            startMonitoringButton.IsEnabled = true;
        }

        /// <summary>
        /// Parses space-separated hex bytes and the hex id, packs them with EncodeCANMessage and
        /// sends the 16 bytes from local port 8889. Example: "12 AB" with id "123" gives
        /// Data[0]=0x12, Data[1]=0xAB, DLC 2 and StdId 0x123. Any parse failure, such as the empty
        /// token between two adjacent spaces, is shown in a message box.
        /// </summary>
        private void SendCAN_Click(object sender, RoutedEventArgs e)
        {
            Byte[] buffer = new Byte[16];
            CanMsg tmpCanMsg = new CanMsg();

            try
            {
                int i = 0;

                if (canDataTextBox.Text != "")
                {
                    string[] tokens = canDataTextBox.Text.Split(' ');
                    // Data has only 8 slots, so more tokens are rejected before any are parsed.
                    if (tokens.Length > 8)
                    {
                        MessageBox.Show("Max 8 bytes of CAN data is supported");
                        return;
                    }
                    foreach (string s in tokens)
                    {
                        // The value is parsed as an int and cast, so only its low 8 bits are kept:
                        // "1FF" becomes 0xFF.
                        tmpCanMsg.Data[i] = (Byte)Int32.Parse(s, NumberStyles.HexNumber);
                        i++;
                    }
                }

                // The DLC is the number of tokens parsed, or 0 when the data box is empty.
                tmpCanMsg.DLC = (Byte)i;
                tmpCanMsg.StdId = (Int16)Int32.Parse(CANidTextBox.Text, NumberStyles.HexNumber);
                EncodeCANMessage(tmpCanMsg, ref buffer);

                IPAddress addr = IPAddress.Parse(UDPipAddressTextBox.Text);
                int port = Int32.Parse(udpPortTextBox.Text);

                using (UdpClient client = new UdpClient(8889))
                {
                    client.Send(buffer, buffer.Length, addr.ToString(), port);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void CreateTCPThread_Click(object sender, RoutedEventArgs e)
        {
            // Set before the task starts so its receive loop runs.
            tcpListenRunning = true;
            StartTCPListener();
        }

        private void StopTCPThread_Click(object sender, RoutedEventArgs e)
        {
            // Only clears the flag. The receive loop notices on its next pass, then closes the
            // connection and resets the buttons itself.
            tcpListenRunning = false;
        }

        private void ClearTCPLog_Click(object sender, RoutedEventArgs e)
        {
            tcpStatusTextBox.Clear();
        }

        /// <summary>
        /// The device's reply is not read here; it appears in the TCP log through the receive loop.
        /// </summary>
        private void GetInfo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tcpClient.Connected)
                {
                    NetworkStream netStream = tcpClient.GetStream();

                    if (netStream.CanWrite)
                    {
                        string commandStr = "GETINFO\r\n";
                        Byte[] commandData = System.Text.Encoding.ASCII.GetBytes(commandStr);
                        Byte[] endByte = new Byte[1] { 0xC0 };
                        netStream.Write(commandData, 0, commandStr.Length);
                        netStream.Write(endByte, 0, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void SetTime_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (tcpClient.Connected)
                {
                    NetworkStream netStream = tcpClient.GetStream();

                    if (netStream.CanWrite)
                    {
                        // Unlike the other commands, no \r\n is added; the text is followed
                        // directly by the 0xC0 terminator.
                        string commandStr = "SETTIME " + timeTextBox.Text;
                        Byte[] commandData = System.Text.Encoding.ASCII.GetBytes(commandStr);
                        Byte[] endByte = new Byte[1] { 0xC0 };
                        netStream.Write(commandData, 0, commandStr.Length);
                        netStream.Write(endByte, 0, 1);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        private void ClearCANLog_Click(object sender, RoutedEventArgs e)
        {
            canStatusTextBox.Clear();
            // Resetting the counter restarts frame numbering at 1 in the cleared log.
            msgCounter = 0;
        }
    }
}
