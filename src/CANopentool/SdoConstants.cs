namespace CANopentool
{
    /// <summary>
    /// SDO command bytes (byte 0 of an SDO frame) as CiA 301 gives them.
    /// </summary>
    internal static class SdoConstants
    {
        /// <summary>
        /// Expedited download request with the size indicated: 0x23 | (4 - n) &lt;&lt; 2 for n
        /// data bytes.
        /// </summary>
        public const byte SDO_COMMAND_INITIATE_DOWNLOAD_4BYTE = 0x23;
        public const byte SDO_COMMAND_INITIATE_DOWNLOAD_3BYTE = 0x27;
        public const byte SDO_COMMAND_INITIATE_DOWNLOAD_2BYTE = 0x2B;
        public const byte SDO_COMMAND_INITIATE_DOWNLOAD_1BYTE = 0x2F;

        /// <summary>
        /// Expedited upload reply with the size indicated: 0x43 | (4 - n) &lt;&lt; 2.
        /// </summary>
        public const byte SDO_REPLY_4BYTE_READ = 0x43;
        public const byte SDO_REPLY_3BYTE_READ = 0x47;
        public const byte SDO_REPLY_2BYTE_READ = 0x4B;
        public const byte SDO_REPLY_1BYTE_READ = 0x4F;

        /// <summary>
        /// Initiate upload request.
        /// </summary>
        public const byte SDO_SEGMENTED_UPLO_INIT = 0x40;

        /// <summary>
        /// Initiate download response.
        /// </summary>
        public const byte SDO_REPLY_OK = 0x60;

        /// <summary>
        /// Abort transfer; bytes 4 to 7 hold the abort code.
        /// </summary>
        public const byte SDO_REPLY_ERROR_ABORT = 0x80;
    }
}
