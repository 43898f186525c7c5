/*
 * Declares static start-up settings for the main window, shared by every instance of the class,
 * plus two nested types: a holder that pairs a UDP client with an endpoint, and a fixed-layout
 * record of measurement values.
 */
using System;
using System.Windows.Forms;
using Ixxat.Vci4;
using Ixxat.Vci4.Bal;
using Ixxat.Vci4.Bal.Can;
using System.Net.Sockets;
using System.Net;

namespace CANopentool
{
    /// <summary>
    /// The main window of the Ixxat CANopen tool.
    /// </summary>
    public partial class AppWinIx1 : Form, IMessageFilter
    {
        static int default_baudrate = 1000;
        static bool TraceFlag017 = false;
        static bool TraceWiFiLoadStatus = true;
        static bool RefreshBootAndAppVersionsOnlyOnF5 = true;
        static bool VisitBootToReadBootVersion = true;
        /// <summary>
        /// Static, so one count is shared by all windows of this class; it starts at zero.
        /// </summary>
        static int cancounter = 0;

        /// <summary>
        /// Bundles a UDP client with an endpoint so both can be passed around as one object.
        /// </summary>
        public class UdpState
        {
            public IPEndPoint e;
            public UdpClient u;
        }

        /// <summary>
        /// Datastructure used for udp transport of measurement results.
        /// </summary>
        [Serializable]
        public struct WifiMeasureData
        {
            public UInt16       header;
            public UInt16       datalen;
            /// <summary>
            /// Eight 16-bit measurement words follow the header and length fields.
            /// </summary>
            public UInt16       data1;
            public UInt16       data2;
            public UInt16       data3;
            public UInt16       data4;
            public UInt16       data5;
            public UInt16       data6;
            public UInt16       data7;
            public UInt16       data8;
            public char         digin;
            public char         ocstatus;
            public char         endMarker;
        }
    }
}
