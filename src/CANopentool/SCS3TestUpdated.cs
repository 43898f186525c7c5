/*
 * Callback signature that reports six unsigned counters for an SCS3 test update.
 */
namespace CANopentool
{
    public delegate void SCS3TestUpdated(uint frames, uint dataerrors, uint cycleerrors, uint counter, uint timediff, uint idErrors);
}
