/*
 * Callback signature that takes a rich text box and a text string.
 */
using System.Windows.Forms;

namespace CANopentool
{
    internal delegate void SetRichTextCallback(RichTextBox richTextBox, string text);
}
