/*
 * Callback signature that takes a combo box and the index to select.
 */
using System.Windows.Forms;

namespace CANopentool
{
    internal delegate void SetComboIndexCallback(ComboBox box, int selectedIndex);
}
