/*
 * Callback signature that takes a label and the text to give it.
 */
using System.Windows.Forms;

namespace CANopentool
{
    internal delegate void SetLabelTextCallback(Label label, string text);
}
