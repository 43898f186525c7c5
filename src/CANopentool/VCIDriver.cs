/*
 * Drives one CAN channel through the VCI3 API, with standard frames only. Init opens the first
 * device the manager lists and opens the control and channel sockets for the given net. It then
 * sets the bit rate and an accept-all filter and starts the line. SendMessage and GetMessage move
 * frames between StdCanMessage and the API's CanMessage and update the global counters. Received
 * data frames are also copied to any temporary interfaces. Close stops and disposes what Init
 * opened, and Reset restarts the line with the rate Init chose.
 */
using ErrorOutNamespace;
using Ixxat.Vci3;
using Ixxat.Vci3.Bal;
using Ixxat.Vci3.Bal.Can;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CANopentool
{
    class VCIDriver : CanDriverInterface
    {
        #region IXXAT drivers


        /// <summary>
        /// Queue sizes given to channel.Initialize in Init and InitExtended.
        /// </summary>
        static ushort RxBufferSize = 64;
        static ushort TxBufferSize = 256;

        IVciDeviceManager deviceManager;

        IVciDeviceList deviceList;
        System.Collections.IEnumerator deviceEnum;
        IVciDevice device;
        IBalObject bal;
        ICanControl control;
        ICanChannel channel;
        ICanMessageReader reader;
        ICanMessageWriter writer;
        /// <summary>
        /// A single transmit buffer, created in Init and refilled by each SendMessage call.
        /// SendMessage fails until Init has run, because writer is still null then.
        /// </summary>
        CanMessage msg;
        /// <summary>
        /// Updated by Init and used by Reset. It stays at 250 kbit if Reset runs before Init sets
        /// it.
        /// </summary>
        CanBitrate lineBitrate = CanBitrate.Cia250KBit;

        /// <summary>
        /// Holds temporary interfaces that receive copies of data frames returned by GetMessage.
        /// </summary>
        private ShortSessionCollection m_shortSessionCollection = new ShortSessionCollection();

        public CanDriverInterface CreateTemporaryInterface()
        {
            return m_shortSessionCollection.Add(this);
        }
        public void DisconnectTemporaryInterface(CanDriverInterface temporaryInterface)
        {
            m_shortSessionCollection.Remove(temporaryInterface);
        }

        public void AddRxId(uint canRxId)
        {
            // Not used by this class. (not relevant for driver)
        }
        public bool HasTemporaryInterfaceBeenInUseSince(CanDriverInterface temporaryInterface, uint millisecondTimeInterval)
        {
            return m_shortSessionCollection.HasTemporaryInterfaceBeenInUseSince(temporaryInterface, millisecondTimeInterval);
        }
        /// <summary>
        /// baudRate is in kbit/s, and net is 1-based. Any failure reports the error, calls Close to
        /// release whatever was opened, and returns false.
        /// </summary>
        public bool Init(int baudRate, uint net)
        {
            msg = new CanMessage();

            try
            {
                //Initialize CAN unit in acceptance filter shared mode and init controller baud rate
                deviceManager = VciServer.GetDeviceManager();

                deviceList = deviceManager.GetDeviceList();

                deviceEnum = deviceList.GetEnumerator();
                deviceEnum.MoveNext();
                // Takes the first device the list enumerates. The result of MoveNext is not
                // checked, so an empty list leads to a failure caught below.
                device = deviceEnum.Current as IVciDevice;

                bal = device.OpenBusAccessLayer();
                if (bal != null)
                {
                    //create a message reader/writer for can channel 0 and activate CAN chip
                    control = bal.OpenSocket((byte)(net - 1), typeof(ICanControl)) as ICanControl;
                    channel = bal.OpenSocket((byte)(net - 1), typeof(ICanChannel)) as ICanChannel;

                    if ((channel != null) && (control != null))
                    {
                        // The channel is initialized and activated before the line is started, and
                        // the reader and writer come from the activated channel.
                        channel.Initialize(RxBufferSize, TxBufferSize, false);
                        channel.Activate();
                        reader = channel.GetMessageReader();
                        writer = channel.GetMessageWriter();

                        // Unlisted rates, for example 300, fall back to 125 kbit.
                        CanBitrate canBitrate = CanBitrate.Cia125KBit;


                        switch (baudRate)
                        {
                            case 10:
                                canBitrate = CanBitrate.Cia10KBit;
                                break;
                            case 20:
                                canBitrate = CanBitrate.Cia20KBit;
                                break;
                            case 100:
                                canBitrate = CanBitrate._100KBit;
                                break;
                            case 50:
                                canBitrate = CanBitrate.Cia50KBit;
                                break;
                            case 125:
                                canBitrate = CanBitrate.Cia125KBit;
                                break;
                            case 250:
                                canBitrate = CanBitrate.Cia250KBit;
                                break;
                            case 400:
                                // 400 kbit is built from two explicit bit-timing register values,
                                // unlike the other rates.
                                canBitrate = new CanBitrate(1, 0x16);
                                break;
                            case 500:
                                canBitrate = CanBitrate.Cia500KBit;
                                break;
                            case 800:
                                canBitrate = CanBitrate.Cia800KBit;
                                break;
                            case 1000:
                                canBitrate = CanBitrate.Cia1000KBit;
                                break;
                        }
                        // Saved so Reset can re-initialize the line at the same rate.
                        lineBitrate = canBitrate;

                        // Initializes the line in standard mode with the error-frame mode flag set
                        // alongside it.
                        control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, canBitrate);

                        //Initialize CAN unit in acceptance filter shared mode

                        control.SetAccFilter(CanFilter.Std, (uint)CanAccCode.All, (uint)CanAccMask.All);

                        // The accept-all code and mask pass every standard-id frame. Starting the
                        // line comes last, after the filter is set.
                        control.StartLine();    //this Starts the CAN communication
                    }
                    else
                    {
                        string errorText = "VCI3Driver FAILED CHANNEL CONTROL SECTION";
                        ErrorOut.ReportErrorCanInitError(errorText);
                        Close();
                        return false;
                    }


                }
                else
                {
                    string errorText = "VCI3Driver FAILED BUS_ACCESS_LAYER";
                    ErrorOut.ReportErrorCanInitError(errorText);
                    Close();
                    return false;
                }


            }
            catch (Exception ex)
            {
                // Any exception during opening is printed to the console and reported, then Close
                // releases partial state.
                string exceptionMsg = ex.ToString();


                string errorMsg = String.Format("VCI3Driver EXCEPTION: {0}", exceptionMsg);
                System.Console.WriteLine(errorMsg);

                ErrorOut.ReportErrorCanInitError(errorMsg);

                Close();
                return false;
            }

            return true;

        }//End Init

        /// <summary>
        /// Returns false if any step throws. The fields after the failing step then keep their
        /// values.
        /// </summary>
        public bool Close()
        {
            try
            {

                // The channel is deactivated and the line stopped before the objects are disposed.
                if (channel != null)
                    channel.Deactivate();

                if (control != null)
                    control.StopLine();

                //---dispose all objects
                DisposeVciObject(deviceManager);
                DisposeVciObject(deviceList);
                DisposeVciObject(deviceEnum);
                DisposeVciObject(bal);  //Objects of type IBalObject must be disposed one by one.
                DisposeVciObject(control);
                DisposeVciObject(channel);
                DisposeVciObject(reader);
                DisposeVciObject(writer);

                // The fields are cleared so that later SendMessage and GetMessage calls see a null
                // writer or reader and return false.
                deviceManager = null;
                deviceList = null;
                deviceEnum = null;
                bal = null;
                control = null;
                channel = null;
                reader = null;
                writer = null;

            }
            catch (Exception)
            {
                return false;
            }


            return true;

        }

        /// <summary>
        /// Copies the id, length, rtr flag and data bytes into the shared msg and sends it as a
        /// standard data frame. A data array shorter than length throws inside the try and returns
        /// false.
        /// </summary>
        public bool SendMessage(StdCanMessage message)
        {


            try
            {
                if (writer == null)
                {
                    return false;
                }

                // The extended-frame and self-reception flags are cleared on every send because
                // msg is reused between calls.
                msg.TimeStamp = 0;
                msg.Identifier = (uint)message.id;
                msg.FrameType = CanMsgFrameType.Data;
                msg.SelfReceptionRequest = false;
                msg.ExtendedFrameFormat = false;
                // The byte cast keeps the low 8 bits, so a length above 255 wraps.
                msg.DataLength = (byte)message.length;
                msg.RemoteTransmissionRequest = message.rtr;
                
                

                for (short i = 0; i < msg.DataLength; i++)
                {
                    msg.set_Data(i, message.data[i]);
                }

                // TxCount grows only when the writer accepts the frame.
                bool isOk = writer.SendMessage(msg);
                if (isOk)
                {
                    Globals.TxCount++;
                }
                return isOk;

            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Resets the line at the rate Init used. control must not be null here,
        /// because it is called without a check.
        /// </summary>
        public void Reset()
        {
            control.ResetLine();
            // Re-applies the mode, the rate and the accept-all filter, since the line is reset
            // before it is started again.
            control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, lineBitrate);
            control.SetAccFilter(CanFilter.Std, (uint)CanAccCode.All, (uint)CanAccMask.All);
            control.StartLine();    //this Starts the CAN communication

        }

        /// <summary>
        /// Returns true only for a data frame. message is always a new object, even when false is
        /// returned. timeout is not passed to the reader.
        /// </summary>
        public bool GetMessage(out StdCanMessage message, uint timeout)
        {
            // This static check runs before every read, so reading starts the shared receive
            // handling whenever it has not started yet.
            if (!ShortSessionCollection.HasSharingRxBeenStarted)
            {
                ShortSessionCollection.ProcessSharingRxNotBeenStarted();
            }
            CanMessage canMsg;
        

            canMsg = new CanMessage();
            message = new StdCanMessage();

            if (reader == null)
                return false;

            // Returns false when the reader has no frame to give.
            if (!reader.ReadMessage(out canMsg))
                return false;

            // Frames that are not data frames are consumed and reported as no message. The switch
            // reads their first data byte but does not act on it.
            if (canMsg.FrameType != CanMsgFrameType.Data)
            {
                switch ((CanMsgInfoValue)canMsg.get_Data(0))
                {
                    case CanMsgInfoValue.Start:
                        break;
                    case CanMsgInfoValue.Stop:
                        break;
                    case CanMsgInfoValue.Reset:
                        break;

                    default:
                        break;
                }
                return false;
            }
            else
            {

                // Only standard ids are accepted by the filter, so an 11-bit id fits the short.
                message.id = (short)canMsg.Identifier;
                // Limited to 8 bytes. message.data is written directly, so StdCanMessage must
                // allocate at least 8 bytes.
                if (canMsg.DataLength > 8)
                    message.length = 8;
                else
                    message.length = canMsg.DataLength;
                // Bytes are written into message.data in place, up to the clamped length.
                for (short i = 0; i < message.length; i++)
                    message.data[i] = canMsg.get_Data((int)i);

                // Counted only for data frames, before the copy to temporary interfaces.
                Globals.RxCount++;

                #region - R e g i s t e r   m s g   f o r   t e m p o r a r y   l o g g i n g   -
                if (m_shortSessionCollection.HaveAnyShortSessions)
                {
                    m_shortSessionCollection.ForwardRxMsgToShortSessions(message);
                }
                #endregion - R e g i s t e r   m s g   f o r   t e m p o r a r y   l o g g i n g   -

                return true;
            }



        }
        /// <summary>
        /// Disposes objects that implement IDisposable and ignores null and others.
        /// </summary>
        static void DisposeVciObject(object obj)
        {
            if (obj != null)
            {
                IDisposable disp = obj as IDisposable;

                if (disp != null)
                {
                    disp.Dispose();
                    // Only the local copy is cleared. Close clears the fields.
                    obj = null;
                }
            }
        }//End DisposeVciObject

        /// <summary>
        /// Resets and restarts the line without re-applying the bit rate or the filter, unlike
        /// Reset.
        /// </summary>
        void RestartLine()
        {
            control.ResetLine();
            control.StartLine();
        }

        #region Not used methods (will work with general parameterized code
        /// <summary>
        /// Follows the same steps as Init, but a baudRate of 100 is not listed and so runs at 125
        /// kbit, lineBitrate is not updated, and failures are not reported or printed.
        /// </summary>
        public bool InitExtended(int baudRate, uint net)
        {

            msg = new CanMessage();

            try
            {
                //Initialize CAN unit in acceptance filter shared mode and init controller baud rate
                deviceManager = VciServer.GetDeviceManager();

                deviceList = deviceManager.GetDeviceList();

                deviceEnum = deviceList.GetEnumerator();
                deviceEnum.MoveNext();
                device = deviceEnum.Current as IVciDevice;

                bal = device.OpenBusAccessLayer();
                if (bal != null)
                {
                    //create a message reader/writer for can channel and activate CAN chip
                    control = bal.OpenSocket((byte)(net - 1), typeof(ICanControl)) as ICanControl;
                    channel = bal.OpenSocket((byte)(net - 1), typeof(ICanChannel)) as ICanChannel;

                    if ((channel != null) && (control != null))
                    {
                        channel.Initialize(RxBufferSize, TxBufferSize, false);
                        channel.Activate();
                        reader = channel.GetMessageReader();
                        writer = channel.GetMessageWriter();

                        CanBitrate canBitrate = CanBitrate.Cia125KBit;

                

                        switch (baudRate)
                        {
                            case 10:
                                canBitrate = CanBitrate.Cia10KBit;
                                break;
                            case 20:
                                canBitrate = CanBitrate.Cia20KBit;
                                break;

                            case 50:
                                canBitrate = CanBitrate.Cia50KBit;
                                break;
                            case 125:
                                canBitrate = CanBitrate.Cia125KBit;
                                break;
                            case 250:
                                canBitrate = CanBitrate.Cia250KBit;
                                break;
                            case 400:
                                canBitrate = new CanBitrate(1, 0x16);
                                break;
                            case 500:
                                canBitrate = CanBitrate.Cia500KBit;
                                break;
                            case 800:
                                canBitrate = CanBitrate.Cia800KBit;
                                break;
                            case 1000:
                                canBitrate = CanBitrate.Cia1000KBit;
                                break;
                        }

                        control.InitLine(CanOperatingModes.Standard | CanOperatingModes.ErrFrame, canBitrate);

                        //Initialize CAN unit in acceptance filter shared mode

                        control.SetAccFilter(CanFilter.Std, (uint)CanAccCode.All, (uint)CanAccMask.All);

                        control.StartLine();    //this Starts the CAN communication
                    }
                    else
                    {
                        // Closes partially opened objects and returns false without reporting an
                        // error.
                        Close();
                        return false;
                    }

                }
                else
                {

                    Close();
                    return false;
                }


            }
            catch (Exception ex)
            {
                // The exception text is built and then discarded, so the failure only shows as the
                // false result.
                ex.ToString();

                Close();
                return false;
            }

            return true;

        }//End Init

        #endregion
        #endregion
    }
}
