/*
 * Callback signature that passes an id, code, error register and user-defined value.
 */
namespace CANopentool
{
    public delegate void UpdateEmcy(int id, long code, long errorregister, long userdefined);
}
