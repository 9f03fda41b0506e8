/*
 * Status mode bits packed into a byte, plus a static class that gives two of the flags second
 * names.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum PORTA_FAX_STATUS_MODES : byte
    {
        SENDING_MODE_MASK = 0x01,
        RECEIVING_MODE_MASK = 0x02,
        LOW_LEVEL_PROTOCOL_FINISHED_MODE_MASK = 0x04,
        HIGH_LEVEL_PROTOCOL_FINISHED_MODE_MASK = 0x08,
    }

    /// <summary>
    /// The DotFax session's names for the status mode bits.
    /// </summary>
    public static class PORTA_FAX_STATUS_MODE
    {
        /// <summary>
        /// Const aliases of enum members; constants are compiled into the code that uses them, so
        /// changing the enum values means rebuilding that code too.
        /// </summary>
        public const PORTA_FAX_STATUS_MODES PORTA_FAX_LOW_LEVEL_PROTOCOL_FINISHED_MASK = PORTA_FAX_STATUS_MODES.LOW_LEVEL_PROTOCOL_FINISHED_MODE_MASK;
        public const PORTA_FAX_STATUS_MODES PORTA_FAX_HIGH_LEVEL_PROTOCOL_FINISHED_MASK = PORTA_FAX_STATUS_MODES.HIGH_LEVEL_PROTOCOL_FINISHED_MODE_MASK;
    }
}
