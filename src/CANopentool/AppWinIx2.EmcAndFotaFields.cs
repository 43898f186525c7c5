using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;

namespace CANopentool
{
    /// <summary>
    /// The main window of the Ixxat CANopen tool.
    /// </summary>
    public partial class AppWinIx2 : Form, IMessageFilter
    {
        /// <summary>
        /// The CAN baud rate in kbit/s used at start-up.
        /// </summary>
        static int default_baudrate = CommandLineOperations.BAUDRATE_1000_K;
        static bool TraceWiFiLoadStatus = true;
        static bool RefreshBootAndAppVersionsOnlyOnF5 = true;
        static bool VisitBootToReadBootVersion = true;
        static int cancounter = 0;
        /// <summary>
        /// Where an IX image keeps its version as a little-endian word (major version in the
        /// highest byte), read by the FOTA page.
        /// </summary>
        const int IX_BIN_VERSION_OFFSET = 0x100;
    }
}
