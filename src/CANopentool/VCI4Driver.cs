/*
 * Adapts the VCI CAN library to the program's CanDriverInterface: Init opens the first attached
 * device, a bus access layer and a controller and channel pair on the chosen net, and keeps their
 * reader and writer in fields. SendMessage and GetMessage work only through those fields,
 * returning false until Init succeeds or after Close clears them. Init records its baud rate and
 * net in EnvironmentSettings first, which Reset uses to replay the whole Close-then-Init sequence.
 * The server connection and message factory are static and created lazily, so all driver instances
 * share them. Received frames are also copied to any temporary sessions held in the session
 * collection.
 */
using System;
using System.Collections;
using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;
using CANopentool;
using ErrorOutNamespace;

namespace CANopentool
{
    class VCI4Driver : CanDriverInterface
    {
        /// <summary>
        /// Receive and transmit FIFO sizes passed to channel.Initialize in Init.
        /// </summary>
        private static ushort RxBufferSize = 64;
        private static ushort TxBufferSize = 256;
        private IVciDeviceManager deviceManager = null;
        private IVciDriverManager driverManager = null;
        private IVciDeviceList deviceList = null;
        private IEnumerator deviceEnum = null;
        private IVciDevice device = null;
        private IBalObject bal = null;
        private ICanControl control = null;
        private ICanChannel channel = null;					
        private ICanMessageReader reader = null;			
        private ICanMessageWriter writer = null;	
        /// <summary>
        /// Single outgoing message object, created in Init and refilled by every SendMessage call.
        /// </summary>
        ICanMessage msg;
        /// <summary>
        /// Holds the temporary interfaces handed out by CreateTemporaryInterface; GetMessage copies
        /// each received frame into them.
        /// </summary>
        private ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();


        /// <summary>
        /// Provides access to IVciServer object including initialization.
        /// </summary>
        private static IVciServer m_vciServerConnection = null;
        /// <summary>
        /// Created on first read and then reused; Close disposes the device objects but never
        /// touches this connection.
        /// </summary>
        private static IVciServer VciServerConnection
        {
            get
            {
                if (m_vciServerConnection == null)
                {
                    string workingDirectory = System.IO.Directory.GetCurrentDirectory();
                    m_vciServerConnection = VciServer.Instance();
                }
                return m_vciServerConnection;
            } // getter
        } // VciServerConnection

        /// <summary>
        /// Provides access to IMessageFactory object.
        /// </summary>
        private static IMessageFactory m_messageFactory = null;
        /// <summary>
        /// Taken from the server connection on first read, so the first use also creates that
        /// connection.
        /// </summary>
        private static IMessageFactory MessageFactory
        {
            get
            {
                if (m_messageFactory == null)
                {
                    m_messageFactory = VciServerConnection.MsgFactory;
                }
                return m_messageFactory;
            } // getter
        } // MessageFactory
        /// <summary>
        /// Asks the factory for an ICanMessage; the as cast gives null rather than throwing if the
        /// factory returns another type.
        /// </summary>
        public static ICanMessage CreateMessage()
        {
            IMessageFactory factory = MessageFactory;
            // Create a new message by passing the type of the message to the message factory.
            object obj = factory.CreateMsg(typeof(ICanMessage));
            return obj as ICanMessage;
        } // CreateMessage


        public VCI4Driver()
        {
        }

        /// <summary>
        /// Disposes obj only when it implements IDisposable; null and non-disposable objects are
        /// passed over. Callers clear their own field references afterwards, as Close does in its
        /// finally block.
        /// </summary>
        private static void DisposeVciObject(object obj)
        {
            if (null != obj)
            {
                IDisposable disposable = obj as IDisposable;
                if (null != disposable)
                {
                    disposable.Dispose();
                    obj = null;
                }
            }
        } // DisposeVciObject



        #region ICanDriver overrides
        /// <summary>
        /// Registers a new short session on this driver and returns it as the interface the caller
        /// uses; each one is released through DisconnectTemporaryInterface.
        /// </summary>
        public CanDriverInterface CreateTemporaryInterface()
        {
            return m_shortSessionCollection.Add(this);
        } // CreateTemporaryInterface


        public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
        {
            m_shortSessionCollection.Remove(temporaryInterface);
        } // DisconnectTemporaryInterface


        public void AddRxId(uint canRxId)
        {
        }

        /// <summary>
        /// Answered entirely by the session collection for the given interface and an interval in
        /// milliseconds.
        /// </summary>
        public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
        {
            return m_shortSessionCollection.HasTemporaryInterfaceBeenInUseSince(
                temporaryInterface, millisecondTimeInterval);
        } // HasTemporaryInterfaceBeenInUseSince
        /// <summary>
        /// Returns true only after the line has been started; every failure path, including an
        /// exception, reports the error, calls Close to release whatever was already opened, and
        /// stores false in WasMostRecentCanInitOk.
        /// </summary>
        public bool Init(int baudRate, uint net)
        {
            try
            {
                // Recorded before anything can fail, so Reset can replay these values even after a
                // failed Init.
                EnvironmentSettings.SetMostRecentCanInit(baudRate, net);


                // Prepare message object
                msg = CreateMessage();

                IVciServer vciServerConnection = VciServerConnection;

                // Obtain device manager instance
                deviceManager = vciServerConnection.DeviceManager;

                driverManager = vciServerConnection.DriverManager;

                // Obtain device list from device manager
                deviceList = deviceManager.GetDeviceList();

                // Obtain device enumerator from device list
                deviceEnum = deviceList.GetEnumerator();
                // Move enumerator to the first device
                deviceEnum.MoveNext();
                // Obtain current device from enumerator
                device = deviceEnum.Current as IVciDevice;

                // Open bus access layer
                bal = device.OpenBusAccessLayer();

                // With no attached device the enumerator yields no usable device and the calls
                // above throw into the catch block; this branch covers a bus access layer that
                // opens as null.
                if (null != bal)
                {
                    // Open can controller
                    control = bal.OpenSocket((byte)(net - 1), typeof(ICanControl)) as ICanControl;

                    // Open can channel
                    channel = bal.OpenSocket((byte)(net - 1), typeof(ICanChannel)) as ICanChannel;

                    // Sockets are numbered from zero while net counts from one, so net 1 opens
                    // socket 0 through the (byte)(net - 1) casts. The line is started only when
                    // both the controller and the channel opened.
                    if ((null != channel) && (null != control))
                    { 
                        // The reader and writer are taken from the channel only after it is
                        // activated; SendMessage and GetMessage treat their presence as the sign
                        // that Init got this far.
                        channel.Initialize(RxBufferSize, TxBufferSize, false);
                        channel.Activate();

                        // Open message reader instance.
                        reader = channel.GetMessageReader();

                        // Open message writer instance.
                        writer = channel.GetMessageWriter();

                        // baudRate is in kbit/s; a value the switch does not list, such as 300,
                        // keeps this 125 kbit/s default instead of failing.
                        CanBitrate canBitrate = CanBitrate.Cia125KBit;
                        switch (baudRate)
                        {
                            case   10: canBitrate = CanBitrate.Cia10KBit; break;
                            case   20: canBitrate = CanBitrate.Cia20KBit; break;
                            case   50: canBitrate = CanBitrate.Cia50KBit; break;
                            // 100 and 400 kbit/s are built from explicit timing values instead of
                            // a predefined constant.
                            case  100: canBitrate = new CanBitrate(4, 28); break;
                            case  125: canBitrate = CanBitrate.Cia125KBit; break;
                            case  250: canBitrate = CanBitrate.Cia250KBit; break;
                            case  400: canBitrate = new CanBitrate(1, 22); break;
                            case  500: canBitrate = CanBitrate.Cia500KBit; break;
                            case  800: canBitrate = CanBitrate.Cia800KBit; break;
                            case 1000: canBitrate = CanBitrate.Cia1000KBit; break;
                        }



                        // Standard mode with error frames enabled; such frames reach GetMessage,
                        // which drops any frame that is not of type 0.
                        control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, canBitrate);

                        // The acceptance filter for standard identifiers is set before StartLine,
                        // so it is in place when reception begins.
                        control.SetAccFilter(CanFilter.Std, 0x00000000, 0x00000000); 

                        control.StartLine();
                    }
                    else
                    {
                        string bulkInfo = "VCI4Driver FAILED CHANNEL CONTROL SECTION";
                        ErrorOut.ReportErrorCanInitError(bulkInfo);
                        // Close releases the objects already opened, such as the bus access layer,
                        // before false is returned.
                        Close();
                        EnvironmentSettings.WasMostRecentCanInitOk = false;
                        return false;
                    }
                }
                else
                {
                    string bulkInfo = "VCI4Driver FAILED BUS_ACCESS_LAYER";
                    ErrorOut.ReportErrorCanInitError(bulkInfo);
                    Close();
                    EnvironmentSettings.WasMostRecentCanInitOk = false;
                    return false;
                }
            }
            catch (Exception exc)
            {
                // Exceptions, for example from a missing device, go to the console and to the
                // error report, then are handled like the other failures.
                string excText = exc.ToString();
                string console = string.Format("VCI4Driver EXCEPTION: {0}", excText);
                Console.WriteLine(console);
                ErrorOut.ReportErrorCanInitError(console);
                Close();
                EnvironmentSettings.WasMostRecentCanInitOk = false;
                return false;
            }
            EnvironmentSettings.WasMostRecentCanInitOk = true;
            return true;
        } // Init

        /// <summary>
        /// Stops traffic first, channel before line, then disposes each opened object. If any step
        /// throws, the rest are skipped and false is returned, but the finally block still clears
        /// the fields, so a later Init starts from nothing and SendMessage and GetMessage return
        /// false meanwhile.
        /// </summary>
        public bool Close()
        {
            try
            {
                if (channel != null)
                {
                    channel.Deactivate();
                }
                if (control != null)
                {
                    control.StopLine();
                }
                DisposeVciObject(deviceManager);
                DisposeVciObject(deviceList);
                DisposeVciObject(deviceEnum);
                DisposeVciObject(bal);
                DisposeVciObject(control);
                DisposeVciObject(channel);
                DisposeVciObject(reader);
                DisposeVciObject(writer);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                deviceManager = null;
                deviceList = null;
                deviceEnum = null;
                bal = null;
                control = null;
                channel = null;
                reader = null;
                writer = null;
            }
            return true;
        } // Close

        /// <summary>
        /// Returns false when Init has not succeeded (no writer), when the writer refuses the
        /// frame, or on any exception; Globals.TxCount grows only for frames the writer accepted.
        /// </summary>
        public bool SendMessage(StdCanMessage message)
        {
            if (writer == null)
            {
                return false;
            }
            try
            {
                // The shared msg object is overwritten field by field, so each frame goes out as a
                // standard-format data frame without self reception, whatever was sent before;
                // only the rtr flag comes from the caller.
                msg.TimeStamp = 0;
                msg.Identifier = (uint)message.id;
                msg.FrameType = CanMsgFrameType.Data;
                msg.SelfReceptionRequest = false;
                msg.ExtendedFrameFormat = false;
                msg.DataLength = (byte)message.length;
                msg.RemoteTransmissionRequest = message.rtr;
                // Copies DataLength bytes from message.data, which must hold at least that many.
                for (short i = 0; i < msg.DataLength; ++i)
                    msg[i] = message.data[i];
                bool isSent = writer.SendMessage(msg);
                if (isSent) Globals.TxCount++;
                return isSent;
            }
            catch (Exception)
            {
                return false;
            }
        } // SendMessage


        /// <summary>
        /// When EnvironmentSettings reports stored values from an earlier Init, for example 250 and
        /// net 1, the driver is fully closed and reinitialised with them; otherwise it falls back
        /// to resetting the controller already open.
        /// </summary>
        public void Reset()
        {
            int baudRate;
            uint net;
            bool ok = EnvironmentSettings.GetMostRecentCanInit(out baudRate, out net);
            if (ok)
            {
                Close();
                Init(baudRate, net);
            }
            else
            {
                Reset_OrgImpl();
            }

        } // Reset
        /// <summary>
        /// Resets and restarts the line on the open controller at a fixed 250 kbit/s with the
        /// extended-identifier filter, without reopening the device; control must already be set.
        /// </summary>
        private void Reset_OrgImpl()
        {
            control.ResetLine();
            control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame,
                              CanBitrate.Cia250KBit);
            CanFilter filter = CanFilter.Ext;
            control.SetAccFilter(filter, 0x00000000, 0x00000000);
            control.StartLine();
        } // Reset_OrgImpl

        /// <summary>
        /// Polls the receive FIFO once and returns false straight away when it is empty.
        /// </summary>
        public bool GetMessage(out StdCanMessage message, uint timeout)
        {
            // The shared-receive check runs on every call, before anything is read.
            if (!ShortSessionCollection.HasSharingRxBeenStarted)
            {
                ShortSessionCollection.ProcessSharingRxNotBeenStarted();
            }
            ICanMessage canMessage;
            canMessage = CreateMessage();
            // message is assigned before any early return, so the out parameter is set even when
            // false is returned.
            message = new StdCanMessage();
            if (reader == null)
            {
                return false;
            }
            // Try to read message from receive FIFO...
            if (!reader.ReadMessage(out canMessage))
            {
                return false;
            }
            // Any frame whose FrameType is not 0 is dropped and reported as no message, whatever
            // its first byte holds.
            if (canMessage.FrameType != 0)
            {
                switch (canMessage[0])
                {
                    case 0x01:
                        break;
                    case 0x02:
                        break;
                    case 0x03:
                        break;
                }
                return false;
            }
            //==============================================================
            // Now communicate to upper layer
            //==============================================================
            message.id = (short)canMessage.Identifier;
            // Caps the length to 8 data bytes, so message.data is never overrun.
            if (canMessage.DataLength > 8)
                message.length = 8; // SHOULD NEVER HAPPEN HERE
            else
                message.length = canMessage.DataLength;
            for (short i = 0; i < message.length; ++i)
                message.data[i] = canMessage[i];
            // Only delivered data frames are counted in Globals.RxCount.
            Globals.RxCount++;
            // ++++++++++++++++++++++++++++++
            if (m_shortSessionCollection.HaveAnyShortSessions)
            {
                // Each short session gets the same frame that is returned to this caller, so
                // temporary interfaces see traffic read through the main driver.
                m_shortSessionCollection.ForwardRxMsgToShortSessions(message);
            } 
            // ++++++++++++++++++++++++++++++
            return true;
        } // GetMessage
        #endregion

        /// <summary>
        /// Resets and restarts the controller without calling InitLine, so no bit rate or filter is
        /// set here.
        /// </summary>
        private void RestartLine()
        {
            control.ResetLine();
            control.StartLine();
        }


    } // class VCI4Driver : CanDriverInterface
} // namespace CANopentool
