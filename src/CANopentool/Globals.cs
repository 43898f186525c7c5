/*
 * Process-wide transmit and receive counters, starting at zero.
 */
namespace CANopentool
{
    class Globals
    {
        public static long TxCount = 0;
        public static long RxCount = 0;
    }
}
