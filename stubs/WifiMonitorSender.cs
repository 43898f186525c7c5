// Stand-in for the device side of the WiFi current monitor (the WiFi I/O unit measuring its eight
// input currents): powered with the I/O module stand-in, it sends a measurement datagram every
// 100 ms by UDP to 127.0.0.1:7777, in the layout the tool reads (AppWinIx2.ByteArrayToWifiMeasureData).
using System;
using System.Net.Sockets;
using System.Threading;

namespace CanStandIns
{
    public static class WifiMonitorSender
    {
        public const int Port = 7777;
        public const ushort Header = 0xEEC1;
        public const int FrameLength = 23;

        /// <summary>
        /// Above this current (uA) an input reads as digital high; above OverCurrent its
        /// open-collector status bit is set.
        /// </summary>
        public const int DigitalThreshold = 1000;
        public const int OverCurrent = 20000;

        private static object m_lock = new object();
        private static ushort[] m_inputCurrents = new ushort[8];
        private static Thread m_thread;
        private static int m_sequence;

        /// <summary>
        /// Powers the unit: from then on it sends a measurement every 100 ms.
        /// </summary>
        public static void Start()
        {
            lock (m_lock)
            {
                if (m_thread == null)
                {
                    m_thread = new Thread(Run);
                    m_thread.IsBackground = true;
                    m_thread.Start();
                }
            }
        }

        /// <summary>
        /// The current flowing into one input (1-8), in uA.
        /// </summary>
        public static void SetInputCurrent(int input, ushort microAmps)
        {
            lock (m_lock)
            {
                m_inputCurrents[input - 1] = microAmps;
            }
        }

        /// <summary>
        /// One measurement: each input's current with a ripple of up to 4 uA that follows the
        /// sequence number, the digital inputs and the open-collector status as bit masks over the
        /// inputs, all little-endian.
        /// </summary>
        private static byte[] BuildFrame(int sequence)
        {
            byte[] frame = new byte[FrameLength];
            PutUInt16(frame, 0, Header);
            PutUInt16(frame, 2, FrameLength);
            int digin = 0;
            int ocstatus = 0;
            lock (m_lock)
            {
                for (int i = 0; i < 8; i++)
                {
                    int current = Math.Min(ushort.MaxValue, m_inputCurrents[i] + (sequence + i) % 5);
                    PutUInt16(frame, 4 + 2 * i, (ushort)current);
                    if (current > DigitalThreshold)
                    {
                        digin |= 1 << i;
                    }
                    if (current > OverCurrent)
                    {
                        ocstatus |= 1 << i;
                    }
                }
            }
            frame[20] = (byte)digin;
            frame[21] = (byte)ocstatus;
            frame[22] = 0x0A;
            return frame;
        }

        private static void PutUInt16(byte[] frame, int offset, ushort value)
        {
            frame[offset] = (byte)(value & 0xFF);
            frame[offset + 1] = (byte)(value >> 8);
        }

        private static void Run()
        {
            using (UdpClient client = new UdpClient())
            {
                while (true)
                {
                    Thread.Sleep(100);
                    byte[] frame = BuildFrame(m_sequence++);
                    client.Send(frame, frame.Length, "127.0.0.1", Port);
                }
            }
        }
    }
}
