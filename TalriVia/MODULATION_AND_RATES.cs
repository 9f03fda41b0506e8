/*
 * Bit flags, one per modulation and bit rate, so any set of rates fits in one uint made by OR-ing
 * members together.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum MODULATION_AND_RATES : uint
    {
        V21_300_MASK = 0x00000001,
        /// <summary>
        /// The two V34 CC bits sit below the V.27 bits, so bit order follows no single rate order
        /// across families.
        /// </summary>
        V34_1200_CC_MASK = 0x00000002,
        V34_2400_CC_MASK = 0x00000004,
        V27_2400_MASK = 0x00000008,
        V27_4800_MASK = 0x00000010,
        V29_7200_MASK = 0x00000020,
        V29_9600_MASK = 0x00000040,
        V17_7200_MASK = 0x00000080,
        V17_9600_MASK = 0x00000100,
        V17_12000_MASK = 0x00000200,
        V17_14400_MASK = 0x00000400,
        /// <summary>
        /// The V.34 data rates step by 2400 from 2400 to 33600, fourteen rates on consecutive bits
        /// 0x800 through 0x1000000.
        /// </summary>
        V34_2400_MASK = 0x00000800,
        V34_4800_MASK = 0x00001000,
        V34_7200_MASK = 0x00002000,
        V34_9600_MASK = 0x00004000,
        V34_12000_MASK = 0x00008000,
        V34_14400_MASK = 0x00010000,
        V34_16800_MASK = 0x00020000,
        V34_19200_MASK = 0x00040000,
        V34_21600_MASK = 0x00080000,
        V34_24000_MASK = 0x00100000,
        V34_26400_MASK = 0x00200000,
        V34_28800_MASK = 0x00400000,
        V34_31200_MASK = 0x00800000,
        V34_33600_MASK = 0x01000000,
    }
}
