using System.Windows.Forms;

namespace CANopentool
{
    public static class ConformanceTestWin
    {
        static public bool IsLoggingActive = false;

        /// <summary>
        /// The body is empty, so calls have no effect.
        /// </summary>
        static public void LogMessageToWindow(StdCanMessage msg, bool isTx)
        {
        }
    }
}
