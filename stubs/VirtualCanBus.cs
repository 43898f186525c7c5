// Stand-in for the CAN line behind the adapters: one in-process virtual bus that every
// stand-in adapter (Ixxat VCI3, Ixxat VCI4, SimTecc SimCAN) and the stand-in I/O module share.
// A frame a port sends reaches every other port at the same bit rate, never the sender itself.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CanStandIns
{
    /// <summary>
    /// One classic CAN frame on the virtual bus.
    /// </summary>
    public class VirtualFrame
    {
        public uint Id;
        public byte Length;
        public bool Rtr;
        public byte[] Data = new byte[8];

        public VirtualFrame Copy()
        {
            VirtualFrame copy = new VirtualFrame();
            copy.Id = this.Id;
            copy.Length = this.Length;
            copy.Rtr = this.Rtr;
            Array.Copy(this.Data, copy.Data, 8);
            return copy;
        }
    }

    /// <summary>
    /// One participant of the virtual bus with its own receive queue.
    /// </summary>
    public class VirtualPort : IDisposable
    {
        /// <summary>
        /// A receive FIFO that nobody reads (a channel opened again without a close) drops what
        /// comes beyond this many frames, as a full adapter FIFO does.
        /// </summary>
        private const int FifoLimit = 100000;
        private Queue<VirtualFrame> m_rx = new Queue<VirtualFrame>();

        /// <summary>
        /// The port's bit rate in kbit/s: it hears only the ports at the same rate.
        /// </summary>
        public int BitRate = 250;

        public void Send(VirtualFrame frame)
        {
            VirtualCanBus.Deliver(this, frame);
        }

        internal void Enqueue(VirtualFrame frame)
        {
            lock (this.m_rx)
            {
                if (this.m_rx.Count >= FifoLimit)
                {
                    return;
                }
                this.m_rx.Enqueue(frame.Copy());
                Monitor.PulseAll(this.m_rx);
            }
        }

        /// <summary>
        /// Takes the oldest received frame; waits up to timeoutMs for one (0: does not wait).
        /// </summary>
        public bool Receive(out VirtualFrame frame, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (this.m_rx)
            {
                while (this.m_rx.Count == 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        frame = null;
                        return false;
                    }
                    Monitor.Wait(this.m_rx, left);
                }
                frame = this.m_rx.Dequeue();
                return true;
            }
        }

        public void Dispose()
        {
            VirtualCanBus.Detach(this);
        }
    }

    /// <summary>
    /// The bus itself. The stand-in I/O module joins it when the first adapter port opens.
    /// </summary>
    public static class VirtualCanBus
    {
        private static List<VirtualPort> m_ports = new List<VirtualPort>();

        public static VirtualPort Attach()
        {
            VirtualPort port = new VirtualPort();
            lock (m_ports)
            {
                m_ports.Add(port);
            }
            IoModule.EnsureStarted();
            return port;
        }

        internal static VirtualPort AttachModule()
        {
            VirtualPort port = new VirtualPort();
            lock (m_ports)
            {
                m_ports.Add(port);
            }
            return port;
        }

        internal static void Detach(VirtualPort port)
        {
            lock (m_ports)
            {
                m_ports.Remove(port);
            }
        }

        internal static void Deliver(VirtualPort sender, VirtualFrame frame)
        {
            VirtualPort[] ports;
            lock (m_ports)
            {
                ports = m_ports.ToArray();
            }
            foreach (VirtualPort port in ports)
            {
                if (port != sender && port.BitRate == sender.BitRate)
                {
                    port.Enqueue(frame);
                }
            }
        }
    }
}

namespace CanStandIns
{
    /// <summary>
    /// The CAN line of one stand-in adapter: frames pass only while the line is started and its
    /// channel is active.
    /// </summary>
    public class AdapterLine
    {
        private VirtualPort m_port;
        private int m_bitRate = 250;

        public bool Started { get; private set; }
        public bool Active { get; set; }

        /// <summary>
        /// Sets the line's bit rate from the bus timing registers of the adapter's SJA1000-type
        /// controller at 16 MHz: BTR0 holds the prescaler, BTR1 the two time segments. It takes
        /// effect when the line starts. A line that is never set (a SimCAN network, whose rate the
        /// library's own configuration holds) runs at 250 kbit/s.
        /// </summary>
        public void SetBitTiming(byte btr0, byte btr1)
        {
            int prescaler = 2 * ((btr0 & 0x3F) + 1);
            int quanta = 1 + ((btr1 & 0x0F) + 1) + (((btr1 >> 4) & 0x07) + 1);
            this.m_bitRate = 16000 / (prescaler * quanta);
        }

        public void Start()
        {
            if (this.m_port == null)
            {
                this.m_port = VirtualCanBus.Attach();
            }
            this.m_port.BitRate = this.m_bitRate;
            this.Started = true;
        }

        /// <summary>
        /// Leaves the bus: what is sent while the line is stopped is not received.
        /// </summary>
        public void Stop()
        {
            this.Started = false;
            if (this.m_port != null)
            {
                this.m_port.Dispose();
                this.m_port = null;
            }
        }

        public bool Send(VirtualFrame frame)
        {
            VirtualPort port = this.m_port;
            if (port == null || !this.Started || !this.Active)
            {
                return false;
            }
            port.Send(frame);
            return true;
        }

        public bool Receive(out VirtualFrame frame, int timeoutMs)
        {
            frame = null;
            VirtualPort port = this.m_port;
            if (port == null || !this.Started || !this.Active)
            {
                return false;
            }
            return port.Receive(out frame, timeoutMs);
        }
    }

    /// <summary>
    /// The control socket of a stand-in adapter: starts and stops its line. The vendor stand-ins add
    /// the members whose types are their own.
    /// </summary>
    public class AdapterControl : IDisposable
    {
        protected AdapterLine Line;

        public AdapterControl(AdapterLine line)
        {
            this.Line = line;
        }

        public void StartLine()
        {
            this.Line.Start();
        }

        public void StopLine()
        {
            this.Line.Stop();
        }

        public void ResetLine()
        {
            this.Line.Stop();
        }

        public void Dispose()
        {
            this.Line.Stop();
        }
    }

    /// <summary>
    /// The message channel of a stand-in adapter: frames pass while it is active.
    /// </summary>
    public class AdapterChannel : IDisposable
    {
        protected AdapterLine Line;

        public AdapterChannel(AdapterLine line)
        {
            this.Line = line;
        }

        public void Initialize(ushort rxFifoSize, ushort txFifoSize, bool exclusive)
        {
        }

        public void Activate()
        {
            this.Line.Active = true;
        }

        public void Deactivate()
        {
            this.Line.Active = false;
        }

        public void Dispose()
        {
            this.Line.Active = false;
        }
    }
}
