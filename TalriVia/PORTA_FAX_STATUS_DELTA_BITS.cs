/*
 * Bit flags, one per status item, that combine with OR into a uint change mask; bits 0 to 11 are
 * used.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum PORTA_FAX_STATUS_DELTA_BITS : uint
    {
        PROTOCOL_STATE_DELTA_MASK = 0x00000001,
        BAUD_RATE_DELTA_MASK = 0x00000002,
        PAGE_NUMBER_DELTA_MASK = 0x00000004,
        CONNECT_SECONDS_DELTA_MASK = 0x00000008,
        DIAL_SECONDS_DELTA_MASK = 0x00000010,
        CURRENT_IMAGE_TYPE_DELTA_MASK = 0x00000020,
        CURRENT_TRANSFER_TYPE_DELTA_MASK = 0x00000040,
        ERROR_COUNT_DELTA_MASK = 0x00000080,
        MODE_DELTA_MASK = 0x00000100,
        ERROR_CODE_DELTA_MASK = 0x00000200,
        CURRENT_AUDIO_TYPE_DELTA_MASK = 0x00000400,
        IMAGE_PAGE_BYTES_SENT_DELTA_MASK = 0x00000800,

        // The DotFax session's names.
        SPEED_DELTA_MASK = BAUD_RATE_DELTA_MASK,
        /// <summary>
        /// These aliases share values with earlier members and add no bits, so testing a mask with
        /// either name gives the same result, for example SPEED_DELTA_MASK is 0x2.
        /// </summary>
        ERROR_CODES_DELTA_MASK = ERROR_CODE_DELTA_MASK,
        LAYER_ERROR_COUNTS_DELTA_MASK = ERROR_COUNT_DELTA_MASK,
        PORTA_FAX_STATUS_MODE_DELTA_MASK = MODE_DELTA_MASK,
    }
}
