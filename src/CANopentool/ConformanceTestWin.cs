using System.Windows.Forms;

namespace CANopentool
{
    public static class ConformanceTestWin
    {
        static public bool IsLoggingActive = false;

        /// <summary>
        /// The CAN interface in use, as CanOpenHandler hands it on when CAN logging is on.
        /// </summary>
        static public CanDriverInterface CanInterface;

        /// <summary>
        /// The body is empty, so calls have no effect.
        /// </summary>
        static public void LogMessageToWindow(StdCanMessage msg, bool isTx)
        {
        }
    }
}
