/*
 * Drives a CAN adapter through the IXXAT VCI 4 API behind CanDriverInterface, turning
 * StdCanMessage values into VCI messages and back. Init must run first: it builds the reusable
 * send message, opens the first device's bus access layer, control and channel on the chosen net,
 * picks a bitrate and starts the line. Until then, or after Close, the null writer and reader make
 * SendMessage and GetMessage return false. The VCI server and message factory are static and
 * created on first use. Each received data frame counts towards Globals.RxCount and is copied to
 * any temporary interfaces kept in the ShortSessionCollection.
 */
using System;
using System.Collections;

// Reference VCI 4 API (to utilized IXXAT Device via USB)
using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;

using ErrorOutNamespace;

namespace CANopentool
{
    internal class VCI4Driver : CanDriverInterface
    {
        /// <summary>
        /// Both sizes are passed unchanged to channel.Initialize in Init, so they apply to every
        /// channel this driver opens.
        /// </summary>
        private static UInt16 RxBufferSize = 64;  // board buffer size
        private static UInt16 TxBufferSize = 256;

        // VCI object members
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
        /// Created once in Init and overwritten field by field on each SendMessage, so sends share
        /// this single object instead of allocating one each time.
        /// </summary>
        private ICanMessage msg = null;

        /// <summary>
        /// Holds the temporary interfaces handed out by CreateTemporaryInterface; each instance of
        /// this driver has its own collection.
        /// </summary>
        private ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();

        private static IVciServer m_vciServerConnection;
        private static IMessageFactory m_messageFactory;

        //-------------------------------------------------------------------------------------
        private static IVciServer VciServerConnection
            {
                // Because the backing field is static, the server object is created on the first
                // call from any instance and then shared by all of them.
                get
                {
                    if (m_vciServerConnection == null)
                    {
                        // The current directory is left unchanged; VciServer.Instance()
                        // does not need it to be set.
                        string s = System.IO.Directory.GetCurrentDirectory();

                        // Acquire VCI server object.
                        m_vciServerConnection = VciServer.Instance();
                    }

                    return m_vciServerConnection;
                }
            }

            //-------------------------------------------------------------------------------------
            private static IMessageFactory MessageFactory
            {
                get
                {
                    // Reading VciServerConnection here means the first message request also
                    // creates the server connection if no earlier call did.
                    if (m_messageFactory == null)
                    {
                        // Set up factory to create new messages.
                        m_messageFactory = VciServerConnection.MsgFactory;
                    }

                    return m_messageFactory;
                }
            }

            //-------------------------------------------------------------------------------------
            public static ICanMessage CreateMessage()
            {
                // Create new CAN message object.
                IMessageFactory mf = MessageFactory;
                object o = mf.CreateMsg(typeof(ICanMessage));
                // The as-cast yields null rather than throwing if the factory returns an object
                // that is not an ICanMessage.
                ICanMessage canMessage = o as ICanMessage;

                return canMessage;
            }

            /// <summary>
            /// The returned object is a ShortSessionCanInterface wrapping this driver; it receives
            /// copies of received frames only while it stays in the collection, so callers pass it
            /// to DisconnectTemporaryInterface when done.
            /// </summary>
            public CanDriverInterface CreateTemporaryInterface()
            {
                // For now, just refer back to self, and keep track of short session in 
                // ShortSessionCollection object.
                CanDriverInterface temporaryInterface = this.m_shortSessionCollection.Add(this);
                return temporaryInterface;
            }

            public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
            {
                // Interfaces that are null, of another type or not in the collection are ignored,
                // so calling this twice does no harm.
                this.m_shortSessionCollection.Remove(temporaryInterface);                
            }
            /// <summary>
            /// No per-ID list is kept by this driver; reception is governed only by the acceptance
            /// filter set in Init or Reset.
            /// </summary>
            public void AddRxId(UInt32 canRxId)
            {
                // Nothing to do:
            }

            public bool HasTemporaryInterfaceBeenInUseSince(
                                        CanDriverInterface temporaryInterface, 
                                        UInt32 /* UINT32 */ millisecondTimeInterval)
            {
                // The result is true only if the interface came from this collection, is still
                // registered, and its elapsed time since last use is at most the interval; for
                // example, an interval of 500 with an elapsed time of 600 gives false.
                bool retPassFail = this.m_shortSessionCollection.
                                            HasTemporaryInterfaceBeenInUseSince(
                                                        temporaryInterface, 
                                                        millisecondTimeInterval);
                return retPassFail;
            }

        /// <summary>
        /// Opens the first available device on the given net (1-based) at the given baud rate (kBit/s).
        /// </summary>
        public bool Init(int baudRate, UInt32 net)
        {
            try
            {
                // Create new CAN message object.
                msg = CreateMessage();
    
                // Create IXXAT API object hierarchy objects.
                IVciServer vciServer = VciServerConnection;
                deviceManager   = vciServer.DeviceManager; 
                driverManager   = vciServer.DriverManager; 

                deviceList      = deviceManager.GetDeviceList(); 
                deviceEnum      = deviceList.GetEnumerator(); 
                // Open first available Verdor's device (first device).
                deviceEnum.MoveNext(); 
                // MoveNext's result is not checked, so with no devices the next lines fail with an
                // exception, which the catch below reports before closing.
                device          = deviceEnum.Current as IVciDevice;
                bal = device.OpenBusAccessLayer(); 
      
                // Open CAN control and CAN channel.
                if (bal != null)
                {                    
                    // The net number is 1-based, so net 1 opens socket 0; in the default unchecked
                    // context net 0 wraps to socket 255.
                    control = bal.OpenSocket((byte)(net-1), typeof(ICanControl)) as ICanControl;
                    channel = bal.OpenSocket((byte)(net-1), typeof(ICanChannel)) as ICanChannel;

                    if ((channel != null) && (control != null))
                    {
                        // The channel is activated before the line is started below, so frames can
                        // be buffered as soon as StartLine runs.
                        channel.Initialize(RxBufferSize, TxBufferSize, false);                    
                        channel.Activate();

                        reader = channel.GetMessageReader();
                        writer = channel.GetMessageWriter();

                        // Any baud rate not listed in the switch, such as 300, keeps this 125 kBit
                        // default instead of failing.
                        CanBitrate canBitRate = CanBitrate.Cia125KBit;
                        // Override defaults with user-interface choice:
                        switch (baudRate)
                        {
                            case 10:
                                canBitRate = CanBitrate.Cia10KBit;
                                break;
                            case 20:
                                canBitRate = CanBitrate.Cia20KBit;
                                break;
                            case 50:
                                canBitRate = CanBitrate.Cia50KBit;
                                break;
                            case 100:
                                // 100 and 400 kBit have no predefined constant in the cases used
                                // here, so an explicit pair of timing register values is given
                                // instead.
                                canBitRate = new CanBitrate(0x04, 0x1c);                            
                                break;
                            case 125:
                                canBitRate = CanBitrate.Cia125KBit;
                                break;
                            case 250:
                                canBitRate = CanBitrate.Cia250KBit;
                                break;
                            case 400:
                                canBitRate = new CanBitrate(0x01, 0x16);                            
                                break;
                            case 500:
                                canBitRate = CanBitrate.Cia500KBit;
                                break;
                            case 800:
                                canBitRate = CanBitrate.Cia800KBit;
                                break;
                            case 1000:
                                canBitRate = CanBitrate.Cia1000KBit;
                                break;
                        }

                        control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, 
                                         canBitRate);
                        // Acceptance filter for standard frames: code 0, mask 0.
                        control.SetAccFilter(CanFilter.Std, 0, 0);

                        // And begin execution of the program:
                        control.StartLine();
                    }
                    else
                    {
                        string err = @"VCI4Driver FAILED CHANNEL CONTROL SECTION";
                        // Next statement will trigger  a popup:
                        ErrorOut.ReportErrorCanInitError(err);

                        // Close releases whatever was opened before the failure and nulls the
                        // fields, leaving the driver in the same state as before Init.
                        this.Close();
                        return false;
                    }
                }
                else
                {
                    string err = @"VCI4Driver FAILED BUS_ACCESS_LAYER";
                    // Next statement will trigger  a popup:
                    ErrorOut.ReportErrorCanInitError(err);

                    this.Close();
                    return false;
                }
                
           }
           catch (Exception e)
           {
                string msgText = e.ToString();
                string s = string.Format(@"VCI4Driver EXCEPTION: {0}", msgText);
                System.Console.WriteLine(s);

                string error = s;
                // Next statement will trigger  a popup:
                ErrorOut.ReportErrorCanInitError(error);

                // Exceptions from any step, including a missing device, end up here, so Init
                // itself never throws; it reports the error and returns false.
                this.Close();
                return false;
           }

           return true;
        }

        public bool Close()
        {
	        // Deterministically call IDisposable::Dispose() on the known subset of
	        // managed VCI .NET objects.
	        try 
	        {
                // The channel is deactivated and the line stopped before any object is disposed,
                // so traffic ends before the objects that carry it are released.
                if (channel != null)
                    channel.Deactivate();

                if (control != null)
                    control.StopLine();

		        DisposeVciObject(deviceManager);
		        DisposeVciObject(deviceList);
		        DisposeVciObject(deviceEnum);
		        DisposeVciObject(bal);
		        DisposeVciObject(control);
		        DisposeVciObject(channel);
                DisposeVciObject(reader);
                DisposeVciObject(writer);
            }
	        catch(Exception)
	        {
		        // An exception from any Dispose call makes Close return false, yet the finally
		        // block still nulls every field.
		        return false;
	        }
	        finally
	        {
                // Nulling these fields is what makes later SendMessage and GetMessage calls return
                // false instead of using disposed objects.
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
        }

        public bool SendMessage(StdCanMessage message)
        {
            if (writer==null)
                return false;

            try
            {
                msg.TimeStamp = 0;
                // Only standard-format data frames are sent; remote requests are taken from
                // message.rtr rather than changing the frame type.
                msg.Identifier = (UInt32) message.id;
                msg.FrameType = CanMsgFrameType.Data;
                msg.SelfReceptionRequest = false;
                msg.ExtendedFrameFormat = false;
                msg.DataLength = (byte)message.length;
                msg.RemoteTransmissionRequest = message.rtr;
                // The loop trusts message.length; if data holds fewer bytes, the index exception
                // is caught below and the send returns false.
                for (short i=0; i < msg.DataLength; ++i)
                {
                    msg[i] = message.data[i];
                }

                bool ret = writer.SendMessage(msg);
                if (ret)
                {
                    // The global transmit counter grows only when the writer accepts the message.
                    ++Globals.TxCount;
                }
                return ret;
            }
            catch (Exception)
            {
                return false;
            }
        }


        //-------------------------------------------------------------------------------------
        public void Reset()
        {
            // This reinitializes at 250 kBit with an extended-frame acceptance filter, regardless
            // of the bitrate and filter chosen in Init.
            control.ResetLine(); // Reset CAN line
            // Reinit to default settings:
            control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, 
                                CanBitrate.Cia250KBit);

            CanFilter canFilter = CanFilter.Ext;
            control.SetAccFilter(canFilter, 0, 0);

            control.StartLine(); // Start CAN line
        }
        //-------------------------------------------------------------------------------------
        public bool GetMessage(out StdCanMessage agtMessage, UInt32 timeout)
        {
            // The first call sets the static sharing flag unless BlockSharingRxBeenStarted is set;
            // until the flag is true, forwarding to short sessions returns without doing anything.
            if (!ShortSessionCollection.HasSharingRxBeenStarted)
            {
                ShortSessionCollection.ProcessSharingRxNotBeenStarted();
            }

            ICanMessage cmsg = CreateMessage();

            agtMessage = new StdCanMessage();

            // Cannot read from an uninitialized message buffer:
            if (reader == null)
                return false;

            // A false result means no message was waiting; agtMessage is then returned as a fresh,
            // empty StdCanMessage.
            if (!reader.ReadMessage(out cmsg)) 
                return false;
            // Non-data frames carry status information in their first byte; every case is
            // currently just consumed, and the caller sees false as if nothing had arrived.
            if (cmsg.FrameType != CanMsgFrameType.Data)
            {
                // Received Message is not a CAN data frame!
                CanMsgInfoValue type = (CanMsgInfoValue)(cmsg[0]);

                switch (type)
                {
                    case CanMsgInfoValue.Start:
                        {
                            break;
                        }
                    case CanMsgInfoValue.Stop:
                        {
                            break;
                        }
                    case CanMsgInfoValue.Reset:
                        {
                            break;
                        }
                    default:
                        break;
                }
                return false;
            }
            agtMessage.id = (Int16) (cmsg.Identifier);

            // VCI 4 messages may report more than 8 bytes, so the copy is capped at 8; a 12-byte
            // frame yields length 8 and its last four bytes are dropped.
            if (cmsg.DataLength > 8)  // VCI4 msg get bigger than 8 bytes - <= 64
                agtMessage.length = (Int16) 8;  // Block larger messages from outside world.
            else
                agtMessage.length = (Int16)cmsg.DataLength;

            for (Int16 i = 0; i < agtMessage.length; i++)
            {
                agtMessage.data[i] = cmsg[i];
            }

            // The receive counter grows only for data frames, after the early returns above.
            ++Globals.RxCount;

            if (m_shortSessionCollection.HaveAnyShortSessions)
            {
                // Each registered short session gets the same message pushed to its queue, after
                // the main caller's copy is filled in.
                m_shortSessionCollection.ForwardRxMsgToShortSessions(agtMessage);
            }

            return true;
        }

        //-------------------------------------------------------------------------------------
        private static void DisposeVciObject(object obj)
        {
            if (obj != null)
            {
                // Objects that do not implement IDisposable are skipped without error.
                IDisposable iface = obj as IDisposable;
                if (iface != null)
                {
                    iface.Dispose();
                    obj = null;
                }
            }
        }
        //---------------------------------------------------------------------------------------
        private void RestartLine()
        {
            // Unlike Reset, this does not call InitLine or SetAccFilter between resetting and
            // starting the line.
            control.ResetLine(); // Reset CAN line

            control.StartLine(); // Start CAN line
        }
    } // class VCI4Driver
}
