// Stand-in for the SimTecc SimCAN library (Maximatecc.SimTecc): only the members the tool calls.
// Its networks CAN1 and CAN2 are the in-process virtual bus; CanReceive waits up to its timeout and
// CanShutDown closes every open network, as the real library does. The caller gives the library no
// bit rate (a network takes it from SimCAN's own configuration): the networks run at 250 kbit/s.
using System.Collections.Generic;
using CanStandIns;

namespace Maximatecc.SimTecc
{
    public enum FrameType
    {
        Cc2_0 = 0,
    }

    public class CanMsg
    {
        public long id;
        public byte[] data = new byte[8];
        public bool rmr;
    }

    public static class SimCan
    {
        private static Dictionary<int, AdapterLine> m_lines = new Dictionary<int, AdapterLine>();
        private static int m_nextHandle = 1;
        private static bool m_initialized;

        public static void CanInit()
        {
            lock (m_lines)
            {
                m_initialized = true;
            }
        }

        /// <summary>
        /// Opens a network by name and returns its handle, or 0 for an unknown name or while the
        /// library is not initialized (before CanInit, after CanShutDown).
        /// </summary>
        public static int CanOpen(string netName)
        {
            if (netName != "CAN1" && netName != "CAN2" || !m_initialized)
            {
                return 0;
            }
            AdapterLine line = new AdapterLine();
            line.Active = true;
            line.Start();
            lock (m_lines)
            {
                int handle = m_nextHandle++;
                m_lines[handle] = line;
                return handle;
            }
        }

        public static int CanShutDown()
        {
            lock (m_lines)
            {
                foreach (AdapterLine line in m_lines.Values)
                {
                    line.Stop();
                }
                m_lines.Clear();
                m_initialized = false;
            }
            return 1;
        }

        private static AdapterLine Line(int hInterface)
        {
            lock (m_lines)
            {
                AdapterLine line;
                return m_lines.TryGetValue(hInterface, out line) ? line : null;
            }
        }

        /// <summary>
        /// Sends one frame; returns nonzero on success.
        /// </summary>
        public static int CanSend(int hInterface, ref CanMsg msg, uint dataLength, int flags)
        {
            AdapterLine line = Line(hInterface);
            if (line == null || msg == null || dataLength > 8)
            {
                return 0;
            }
            VirtualFrame frame = new VirtualFrame();
            frame.Id = (uint)msg.id;
            frame.Length = (byte)dataLength;
            frame.Rtr = msg.rmr;
            for (int i = 0; i < dataLength; i++)
            {
                frame.Data[i] = msg.data[i];
            }
            return line.Send(frame) ? 1 : 0;
        }

        /// <summary>
        /// Waits up to timeoutMs for a frame; returns 0 when none arrived.
        /// </summary>
        public static int CanReceive(int hInterface, ref CanMsg msg, ref uint dataLength, object selector,
            FrameType frameType, ref uint rtr, uint timeoutMs)
        {
            AdapterLine line = Line(hInterface);
            VirtualFrame frame;
            if (line == null || !line.Receive(out frame, (int)timeoutMs))
            {
                return 0;
            }
            if (msg == null)
            {
                msg = new CanMsg();
            }
            msg.id = frame.Id;
            for (int i = 0; i < 8; i++)
            {
                msg.data[i] = frame.Data[i];
            }
            dataLength = frame.Length;
            rtr = frame.Rtr ? 1u : 0u;
            return 1;
        }
    }
}
