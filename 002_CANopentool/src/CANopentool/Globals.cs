/*
 * Holds process-wide counts of CAN frames the driver sent and received successfully.
 */
using ErrorOutNamespace;

namespace CANopentool
{
    class Globals
    {
        public static long TxCount = 0;
        public static long RxCount = 0;
    }
}
