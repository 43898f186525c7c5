using System.Windows.Forms;

namespace CANopentool
{
    public partial class AppWinIx3
    {
        /// <summary>
        /// This window has no keyboard shortcuts: no message is filtered out.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            return false;
        }
    }
}
