using System;

namespace TalriVia
{
    [Flags]
    public enum PORTA_FAX_STATUS_MODES : byte
    {
        /// <summary>
        /// Byte flags; both bits can be set at once.
        /// </summary>
        SENDING_MODE_MASK = 0x01,
        RECEIVING_MODE_MASK = 0x02,
    }
}
