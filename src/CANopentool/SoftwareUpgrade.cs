namespace CANopentool
{
    /// <summary>
    /// The firmware upgrade of the I/O module.
    /// </summary>
    public static class SoftwareUpgrade
    {
        /// <summary>
        /// Which image an upgrade writes: the application, the bootloader, or both.
        /// </summary>
        public enum UpgradeStream
        {
            Undef,
            App,
            Boot,
            Both
        }
    }
}

namespace CANopentool.Properties
{
    // ResourceFileHelper names this namespace; the project's resources sit under CrossFireIXTool.Properties.
}
