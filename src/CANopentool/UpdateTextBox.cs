using System.Windows.Forms;

namespace CANopentool
{
    /// <summary>
    /// Signature for rewriting the text of a text box.
    /// </summary>
    public delegate void UpdateTextBox(TextBoxBase textBox, string text);
}
