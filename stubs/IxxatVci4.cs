// Stand-in for the Ixxat VCI4 .NET API (Ixxat.Vci4, Ixxat.Vci4.Bal, Ixxat.Vci4.Bal.Can): only the
// members the tool calls. It presents one adapter whose CAN line is the in-process virtual bus.
using System;
using System.Collections;
using System.Collections.Generic;
using CanStandIns;

namespace Ixxat.Vci4
{
    using Ixxat.Vci4.Bal;
    using Ixxat.Vci4.Bal.Can;

    public static class VciServer
    {
        private static IVciServer m_server = new StandInVciServer();

        public static IVciServer Instance()
        {
            return m_server;
        }
    }

    public interface IVciServer
    {
        IMessageFactory MsgFactory { get; }
        IVciDeviceManager DeviceManager { get; }
        IVciDriverManager DriverManager { get; }
    }

    public interface IMessageFactory
    {
        object CreateMsg(Type msgType);
    }

    public interface IVciDeviceManager : IDisposable
    {
        IVciDeviceList GetDeviceList();
    }

    public interface IVciDriverManager
    {
    }

    public interface IVciDeviceList : IEnumerable, IDisposable
    {
    }

    public interface IVciDevice
    {
        IBalObject OpenBusAccessLayer();
    }

    internal class StandInVciServer : IVciServer, IMessageFactory, IVciDeviceManager, IVciDriverManager
    {
        public IMessageFactory MsgFactory { get { return this; } }
        public IVciDeviceManager DeviceManager { get { return this; } }
        public IVciDriverManager DriverManager { get { return this; } }

        public object CreateMsg(Type msgType)
        {
            return msgType == typeof(ICanMessage) ? new StandInCanMessage() : null;
        }

        public IVciDeviceList GetDeviceList()
        {
            return new StandInDeviceList();
        }

        public void Dispose()
        {
        }
    }

    internal class StandInDeviceList : IVciDeviceList
    {
        public IEnumerator GetEnumerator()
        {
            // Each enumeration yields exactly one new device, whatever hardware is present; the
            // real device list enumerates the adapters actually installed.
            return new List<IVciDevice> { new StandInDevice() }.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    internal class StandInDevice : IVciDevice
    {
        public IBalObject OpenBusAccessLayer()
        {
            return new StandInBal();
        }
    }
}

namespace Ixxat.Vci4.Bal
{
    using Ixxat.Vci4.Bal.Can;

    public interface IBalObject : IDisposable
    {
        object OpenSocket(byte portNo, Type socketType);
    }

    /// <summary>
    /// The bus access layer of the one adapter: its control and its channel share one line.
    /// </summary>
    internal class StandInBal : IBalObject
    {
        private AdapterLine m_line;

        public object OpenSocket(byte portNo, Type socketType)
        {
            if (portNo != 0)
            {
                return null;
            }
            if (this.m_line == null)
            {
                this.m_line = new AdapterLine();
            }
            if (socketType == typeof(ICanControl))
            {
                return new StandInCanControl(this.m_line);
            }
            if (socketType == typeof(ICanChannel))
            {
                return new StandInCanChannel(this.m_line);
            }
            return null;
        }

        public void Dispose()
        {
        }
    }
}

namespace Ixxat.Vci4.Bal.Can
{
    [Flags]
    public enum CanOperatingModes
    {
        Standard = 1,
        ErrFrame = 4,
    }

    public enum CanFilter
    {
        Std = 1,
        Ext = 2,
    }

    public enum CanMsgFrameType
    {
        Data = 0,
        Info = 1,
        Error = 2,
        Status = 3,
    }

    public enum CanMsgInfoValue
    {
        Start = 1,
        Stop = 2,
        Reset = 3,
    }

    public struct CanBitrate
    {
        public CanBitrate(byte btr0, byte btr1)
        {
            this.Btr0 = btr0;
            this.Btr1 = btr1;
        }

        public byte Btr0 { get; private set; }
        public byte Btr1 { get; private set; }

        public static CanBitrate Cia10KBit { get { return new CanBitrate(0x31, 0x1C); } }
        public static CanBitrate Cia20KBit { get { return new CanBitrate(0x18, 0x1C); } }
        public static CanBitrate Cia50KBit { get { return new CanBitrate(0x09, 0x1C); } }
        public static CanBitrate Cia125KBit { get { return new CanBitrate(0x03, 0x1C); } }
        public static CanBitrate Cia250KBit { get { return new CanBitrate(0x01, 0x1C); } }
        public static CanBitrate Cia500KBit { get { return new CanBitrate(0x00, 0x1C); } }
        public static CanBitrate Cia800KBit { get { return new CanBitrate(0x00, 0x16); } }
        public static CanBitrate Cia1000KBit { get { return new CanBitrate(0x00, 0x14); } }
    }

    public interface ICanMessage
    {
        uint TimeStamp { get; set; }
        uint Identifier { get; set; }
        CanMsgFrameType FrameType { get; set; }
        bool SelfReceptionRequest { get; set; }
        bool ExtendedFrameFormat { get; set; }
        byte DataLength { get; set; }
        bool RemoteTransmissionRequest { get; set; }
        byte this[int index] { get; set; }
    }

    public interface ICanControl : IDisposable
    {
        void InitLine(CanOperatingModes mode, CanBitrate bitrate);
        void SetAccFilter(CanFilter select, uint code, uint mask);
        void StartLine();
        void StopLine();
        void ResetLine();
    }

    public interface ICanChannel : IDisposable
    {
        void Initialize(ushort rxFifoSize, ushort txFifoSize, bool exclusive);
        void Activate();
        void Deactivate();
        ICanMessageReader GetMessageReader();
        ICanMessageWriter GetMessageWriter();
    }

    public interface ICanMessageReader : IDisposable
    {
        bool ReadMessage(out ICanMessage msg);
    }

    public interface ICanMessageWriter : IDisposable
    {
        bool SendMessage(ICanMessage msg);
    }

    internal class StandInCanMessage : ICanMessage
    {
        private byte[] m_data = new byte[8];

        public uint TimeStamp { get; set; }
        public uint Identifier { get; set; }
        public CanMsgFrameType FrameType { get; set; }
        public bool SelfReceptionRequest { get; set; }
        public bool ExtendedFrameFormat { get; set; }
        public byte DataLength { get; set; }
        public bool RemoteTransmissionRequest { get; set; }

        public byte this[int index]
        {
            get { return this.m_data[index]; }
            set { this.m_data[index] = value; }
        }
    }

    internal class StandInCanControl : AdapterControl, ICanControl
    {
        public StandInCanControl(AdapterLine line)
            : base(line)
        {
        }

        /// <summary>
        /// The operating mode is ignored here, so error-frame reporting is never switched on; the
        /// real InitLine applies both the mode and the bit timing.
        /// </summary>
        public void InitLine(CanOperatingModes mode, CanBitrate bitrate)
        {
            this.Line.Stop();
            this.Line.SetBitTiming(bitrate.Btr0, bitrate.Btr1);
        }

        /// <summary>
        /// Empty body: the filter selector, code and mask are ignored, unlike the real API, which
        /// sets the controller's acceptance filter.
        /// </summary>
        public void SetAccFilter(CanFilter select, uint code, uint mask)
        {
        }
    }

    internal class StandInCanChannel : AdapterChannel, ICanChannel, ICanMessageReader, ICanMessageWriter
    {
        public StandInCanChannel(AdapterLine line)
            : base(line)
        {
        }

        public ICanMessageReader GetMessageReader()
        {
            return this;
        }

        public ICanMessageWriter GetMessageWriter()
        {
            return this;
        }

        public bool ReadMessage(out ICanMessage msg)
        {
            msg = null;
            VirtualFrame frame;
            if (!this.Line.Receive(out frame, 0))
            {
                return false;
            }
            // Every message read here is a data frame, and TimeStamp and ExtendedFrameFormat keep
            // their defaults. The real reader can also deliver info, error and status messages,
            // and it stamps each one.
            StandInCanMessage received = new StandInCanMessage();
            received.Identifier = frame.Id;
            received.FrameType = CanMsgFrameType.Data;
            received.DataLength = frame.Length;
            received.RemoteTransmissionRequest = frame.Rtr;
            for (int i = 0; i < 8; i++)
            {
                received[i] = frame.Data[i];
            }
            msg = received;
            return true;
        }

        public bool SendMessage(ICanMessage msg)
        {
            VirtualFrame frame = new VirtualFrame();
            frame.Id = msg.Identifier;
            frame.Length = msg.DataLength;
            frame.Rtr = msg.RemoteTransmissionRequest;
            for (int i = 0; i < 8 && i < msg.DataLength; i++)
            {
                frame.Data[i] = msg[i];
            }
            return this.Line.Send(frame);
        }
    }
}
