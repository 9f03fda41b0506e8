/*
 * Bit flags for the kind of transfer, combined with OR in an int.
 */
using System;

namespace TalriVia
{
    [Flags]
    public enum TRANSFER_TYPES : int
    {
        FAX_TRANSFER_TYPE_MASK = 0x00000001,
        FAX_ECM_TRANSFER_TYPE_MASK = 0x00000002,
        V34_TRANSFER_TYPE_MASK = 0x00000004,
        SNIFFER_TRANSFER_TYPE_MASK = 0x00000008,
        TIFF_TRANSFER_TYPE_MASK = 0x00000010,
        PLAINTIFF_TRANSFER_TYPE_MASK = 0x00000020,

        // The DotFax layer's names; the engine's fax transfer is T.38.
        TRANSFER_T38 = FAX_TRANSFER_TYPE_MASK,
        /// <summary>
        /// These aliases reuse existing bits, so TRANSFER_TIFF | TRANSFER_T38 equals
        /// TIFF_TRANSFER_TYPE_MASK | FAX_TRANSFER_TYPE_MASK, value 0x11.
        /// </summary>
        TRANSFER_TIFF = TIFF_TRANSFER_TYPE_MASK,
        TRANSFER_PLAINTIFF = PLAINTIFF_TRANSFER_TYPE_MASK,
        TRANSFER_SNIFFER_MODE = SNIFFER_TRANSFER_TYPE_MASK,
    }
}
