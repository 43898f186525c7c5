using System;

namespace CANopentool
{
    /// <summary>
    /// What the main window hands on to the views and to the handler: the node id shown in the
    /// window, its CanOpenHandler, and the callback that takes results such as an auto boot-up.
    /// </summary>
    internal static class CommandRequestSource
    {
        public static uint IdInUi { get; set; }

        public static CanOpenHandler CANopenHandler { get; set; }

        public static Action<object> AppResultCallback { get; set; }
    }
}
