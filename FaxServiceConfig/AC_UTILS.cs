using System;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// What the AudioCodes gateway check leaves for the save of a new product key.
    /// </summary>
    static class AC_UTILS
    {
        /// <summary>
        /// The gateway check's outcome: error is 0, or 1 when no gateway could be read; serial is
        /// the read gateway's serial number.
        /// </summary>
        public struct SHOW_ERROR
        {
            public int error;
            public string serial;

            public SHOW_ERROR(int error)
            {
                this.error = error;
                this.serial = string.Empty;
            }

            public void copy_from(ACUserControl ac_uc)
            {
                if (ac_uc.contacted_gateway == null)
                    error = 1;
                else if (ac_uc.contacted_gateway.ac_board != null)
                    serial = ac_uc.contacted_gateway.ac_board.serial_number_str;
            }
        }

        /// <summary>
        /// Shows the error the gateway check left, if any; false then stops the save. It hands
        /// back no product key: license_key is always null, and the key entered stays the one saved.
        /// </summary>
        public static bool show_error(ref SHOW_ERROR show_error, out string license_key)
        {
            license_key = null;
            if (show_error.error != 0)
            {
                Program.show_error("The gateway could not be read, so the new product key was not saved.");
                return false;
            }
            return true;
        }
    }
}
