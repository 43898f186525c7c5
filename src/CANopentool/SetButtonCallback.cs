/*
 * Callback signature that takes a button and whether a download is ongoing.
 */
using System.Windows.Forms;

namespace CANopentool
{
    internal delegate void SetButtonCallback(Button button, bool downloadOngoing);
}
