namespace CANopentool
{
    /// <summary>
    /// Emergency error codes (the low 16 bits of an EMCY frame or of an 0x1003 error field) of the
    /// communication group 0x81xx and the protocol group 0x82xx, as CiA 301 gives them.
    /// </summary>
    internal static class EmergencyErrorCodes
    {
        public const ushort EMCYERRC_NO_ERROR = 0x0000;
        public const ushort EMCYERRC_BUSOFF_OCCURED = 0x8100;
        public const ushort EMCYERRC_CAN_OVERRUN = 0x8110;
        public const ushort EMCYERRC_CAN_IN_ERROR_PASSIVE_MODE = 0x8120;
        public const ushort EMCYERRC_LIFEGUARD_ERROR_OR_HEARTBEAT_ERROR = 0x8130;
        public const ushort EMCYERRC_RECOVERED_FROM_BUSOFF = 0x8140;
        public const ushort EMCYERRC_TRANSMIT_COBID_COLLISION = 0x8150;
        public const ushort EMCYERRC_PDO_NOT_PROCESSED_DUE_TO_LENGTH_ERROR = 0x8210;
        public const ushort EMCYERRC_PDO_LENGTH_EXCEEDED = 0x8220;
    }
}
