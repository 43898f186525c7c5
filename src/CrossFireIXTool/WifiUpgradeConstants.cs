using System;

namespace CrossFireIXTool
{
    /// <summary>
    /// The states of a WiFi firmware upgrade (WifiUpgrader.EspState) and the command data of the
    /// ESP serial ROM loader that WifiUpgrader sends through object 0x1F50 sub 3.
    /// </summary>
    static class WifiUpgradeConstants
    {
        /// <summary>
        /// The steps of an upgrade are numbered from 0; the states that end an upgrade without
        /// success are numbered from 10, and all failures read as the same text.
        /// </summary>
        public enum WifiProcessState : byte
        {
            STATE_NOT_STARTED = 0,
            STATE_DEVICE_CHECK_OK = 1,
            STATE_FIRMWARE_BEGIN = 2,
            STATE_FIRMWARE_BLOCK = 3,
            STATE_FIRMWARE_DONE = 4,
            STATE_STOPPED = 10,
            STATE_DEVICE_CHECK_FAILED = 11,
            STATE_FIRMWARE_BEGIN_FAIL = 12,
            STATE_FIRMWARE_BLOCK_FAIL = 13
        }

        /// <summary>
        /// The text shown for a state; a finished upgrade reads "FINISHED", any failure "FAILED".
        /// </summary>
        public static string EspStateToString(byte state)
        {
            switch ((WifiProcessState)state)
            {
                case WifiProcessState.STATE_NOT_STARTED:
                    return "CONNECTING";
                case WifiProcessState.STATE_DEVICE_CHECK_OK:
                    return "DEVICE CHECK OK";
                case WifiProcessState.STATE_FIRMWARE_BEGIN:
                    return "ERASING FLASH";
                case WifiProcessState.STATE_FIRMWARE_BLOCK:
                    return "WRITING FLASH";
                case WifiProcessState.STATE_FIRMWARE_DONE:
                    return "FINISHED";
                case WifiProcessState.STATE_STOPPED:
                    return "STOPPED";
                case WifiProcessState.STATE_DEVICE_CHECK_FAILED:
                case WifiProcessState.STATE_FIRMWARE_BEGIN_FAIL:
                case WifiProcessState.STATE_FIRMWARE_BLOCK_FAIL:
                    return "FAILED";
                default:
                    return "UNKNOWN (" + state + ")";
            }
        }

        /// <summary>
        /// SYNC (0x08) data: 0x07 0x07 0x12 0x20 followed by 32 bytes of 0x55.
        /// </summary>
        public static byte[] ESP_SYNC_DATA = new byte[]
        {
            0x07, 0x07, 0x12, 0x20,
            0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
            0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
            0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55,
            0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55, 0x55
        };

        /// <summary>
        /// FLASH_END (0x04) data: a 32-bit little-endian flag, 0 to reboot, 1 to run the user code.
        /// </summary>
        public static byte[] ESP_FLASH_END_REBOOT = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        public static byte[] ESP_FLASH_END_RUN = new byte[] { 0x01, 0x00, 0x00, 0x00 };
    }
}
