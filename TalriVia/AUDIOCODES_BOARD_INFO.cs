using System;

namespace TalriVia
{
    /// <summary>
    /// What a board reports over SNMP: type, name, channels, serial number, ini file version,
    /// SIP gateway name and the custom value kept in sysLocation. An analog board also counts its
    /// FXS and FXO channels.
    /// </summary>
    public class AUDIOCODES_BOARD_INFO
    {
        [Flags]
        public enum acSubType
        {
            Unknown = 0,
            Fxs = 1,
            Fxo = 2
        }

        public acTBoardType board_type;
        public acSubType sub_type;
        public String board_name;
        public Int32 channel_count;
        public UInt32 serial_number;
        public Int32 ini_version;
        public String gateway_name;
        public String custom_value;
        public Int32 fxo_count;
        public Int32 fxs_count;

        public String serial_number_str
        {
            get
            {
                return serial_number.ToString();
            }
        }

        public AUDIOCODES_BOARD_INFO()
        {
        }

        public AUDIOCODES_BOARD_INFO(acTBoardType board_type, acSubType sub_type, String board_name,
            Int32 channel_count, UInt32 serial_number, Int32 ini_version, String gateway_name,
            String custom_value, Int32 fxo_count, Int32 fxs_count)
        {
            this.board_type = board_type;
            this.sub_type = sub_type;
            this.board_name = board_name;
            this.channel_count = channel_count;
            this.serial_number = serial_number;
            this.ini_version = ini_version;
            this.gateway_name = gateway_name;
            this.custom_value = custom_value;
            this.fxo_count = fxo_count;
            this.fxs_count = fxs_count;
        }

        /// <summary>
        /// The MediaPack boards carry analog FXS/FXO lines; the others are digital trunk boards.
        /// </summary>
        public static Boolean is_analog_board(acTBoardType board_type)
        {
            switch (board_type)
            {
                case acTBoardType.MediaPack_102:
                case acTBoardType.MediaPack_104:
                case acTBoardType.MediaPack_108:
                case acTBoardType.MediaPack_112:
                case acTBoardType.MediaPack_114:
                case acTBoardType.MediaPack_118:
                case acTBoardType.MediaPack_124:
                    return true;
            }
            return false;
        }
    }
}
