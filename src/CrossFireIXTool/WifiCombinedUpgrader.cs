/*
 * Runs a two-phase WiFi module upgrade over one shared CANopen handler: firmware first, then Lua
 * files. UploadAll sends the firmware baud value, switches the module to programming mode and
 * calls the firmware uploader. Unless the device check failed, it then sends the Lua baud value,
 * switches to normal mode and uploads the Lua files. The progress properties forward to whichever
 * handler the current phase names in m_state.
 */
using System;

namespace CrossFireIXTool
{
    class WifiCombinedUpgrader
    {
        private const string State_Init = "INIT";
        private const string State_Firmware = "FIRMWARE";
        private const string State_Lua = "LUA";

        private CANopentool.CanOpenHandler m_canOpenHandler;
        private WifiUpgrader m_wifiUpgrader;
        private WifiLuaHandler m_luaHandler;

        private ushort m_baudFirmware;
        private ushort m_baudLua;

        /// <summary>
        /// Stays INIT until UploadAll; afterwards it selects which handler State, BytesSent and
        /// BytesReceived read from.
        /// </summary>
        private string m_state;

        public WifiCombinedUpgrader( CANopentool.CanOpenHandler canOpenHandler, ushort baudFirmware, ushort baudLua )
        {
            m_canOpenHandler = canOpenHandler;
            m_wifiUpgrader = new WifiUpgrader(canOpenHandler);
            m_luaHandler = new WifiLuaHandler(canOpenHandler);
            m_baudFirmware = baudFirmware;
            m_baudLua = baudLua;
            m_state = State_Init;
        }

        /// <summary>
        /// Before any upload this returns "INIT"; afterwards it returns the active handler's own
        /// state string.
        /// </summary>
        public string State
        {
            get
            {
                if (m_state == State_Firmware)
                {
                    return m_wifiUpgrader.State;
                }
                else if (m_state == State_Lua)
                {
                    return m_luaHandler.State;
                }
                else
                {
                    return m_state;
                }
            }
        }

        /// <summary>
        /// Reports 0 before UploadAll. After a phase change it reports the new handler's count, so
        /// it does not add up both phases.
        /// </summary>
        public int BytesSent
        {
            get
            {
                if (m_state == State_Firmware)
                {
                    return m_wifiUpgrader.BytesSent;
                }
                else if (m_state == State_Lua)
                {
                    return m_luaHandler.BytesSent;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int BytesReceived
        {
            get
            {
                if (m_state == State_Firmware)
                {
                    return m_wifiUpgrader.BytesReceived;
                }
                else if (m_state == State_Lua)
                {
                    return m_luaHandler.BytesReceived;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Stops both handlers whatever the current phase, including one that never started.
        /// </summary>
        public void Stop()
        {
            m_wifiUpgrader.Stop();
            m_luaHandler.Stop();
        }

        /// <summary>
        /// "programming" maps to 3 and "normal" to 2. Any other string throws before a message is
        /// sent. The reset-like message sequence and its pauses always end with that mode value.
        /// </summary>
        private void SetWifiModuleMode( string mode )
        {
            ushort cmd;
            if ( mode == "programming" )
            {
                cmd = 3;
            }
            else if ( mode == "normal" )
            {
                cmd = 2;
            }
            else
            {
                throw new Exception( "Invalid WiFi mode: " + mode + ", expected \"programming\" or \"normal\" mode" );
            }
            System.Threading.Thread.Sleep( 100 );
            m_canOpenHandler.SendMessageBoot( 4352, 0 );
            m_canOpenHandler.SendMessageBoot( 4352, 2 );

            System.Threading.Thread.Sleep( 50 );
            m_canOpenHandler.SendMessageBoot( 4352, 1 );
            System.Threading.Thread.Sleep( 50 );

            m_canOpenHandler.SendMessageBoot( 4352, 0 );
            m_canOpenHandler.SendMessageBoot( 4352, cmd );
            System.Threading.Thread.Sleep( 50 );
        }

        public void UploadAll( string firmwareFilepath, string[] luaFilapaths )
        {
            // Set before the upload starts, so progress queries made during the transfer read the
            // firmware handler.
            m_state = State_Firmware;

            // Start with firmware.
            m_canOpenHandler.SendMessageBoot( 4354, m_baudFirmware );
            // The firmware baud value is sent before the mode switch.
            SetWifiModuleMode("programming");
            m_wifiUpgrader.FlashUploadThread( firmwareFilepath );
            // Only a failed device check skips the Lua phase. Any other firmware end state still
            // goes on to the Lua upload.
            if ( m_wifiUpgrader.State != WifiUpgradeConstants.EspStateToString((byte)WifiUpgradeConstants.WifiProcessState.STATE_DEVICE_CHECK_FAILED) )
            {
                // Lua files are sent after the firmware so firmware upgrade over uart is not interfered with lua data from previous transfers.
                m_state = State_Lua;
                // Sends the Lua baud value, then puts the module back in normal mode before the
                // files are sent.
                m_canOpenHandler.SendMessageBoot( 4354, m_baudLua );
                SetWifiModuleMode("normal");
                m_luaHandler.UploadFiles( luaFilapaths );
            }
        }
    }
}
