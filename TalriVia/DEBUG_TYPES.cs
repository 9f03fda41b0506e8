/*
 * Bit flags that select which kinds of debug output are on; each member has its own bit, so
 * categories combine with bitwise OR.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum DEBUG_TYPES : uint
    {
        SIP_DEBUG_TYPE_MASK = 0x00000001,
        API_DEBUG_TYPE_MASK = 0x00000002,
        T30_DEBUG_TYPE_MASK = 0x00000004,
        T38_DEBUG_TYPE_MASK = 0x00000008,
        T38_ERROR_RECOVERY_DEBUG_TYPE_MASK = 0x00000010,
        T38_DATA_DEBUG_TYPE_MASK = 0x00000020,
        T38_IMAGE_DEBUG_TYPE_MASK = 0x00000040,
        T38_IMAGE_DATA_DEBUG_TYPE_MASK = 0x00000080,
        T38_PKT_DEBUG_TYPE_MASK = 0x00000100,
        AUDIO_DEBUG_TYPE_MASK = 0x00000200,
        CALL_PROGRESS_DEBUG_TYPE_MASK = 0x00000400,
        HOST_DEBUG_TYPE_MASK = 0x00000800,
        /// <summary>
        /// The top bit stands apart from the category bits, and bits 12 to 30 are unassigned.
        /// </summary>
        OVERFLOW_INDICATOR_DEBUG_TYPE_MASK = 0x80000000,
    }
}
