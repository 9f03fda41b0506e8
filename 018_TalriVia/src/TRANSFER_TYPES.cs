using System;

namespace TalriVia
{
    [Flags]
    public enum TRANSFER_TYPES : uint
    {
        /// <summary>
        /// Combined as a mask to list more than one supported transfer type.
        /// </summary>
        FAX_TRANSFER_TYPE_MASK = 0x00000001,
        FAX_ECM_TRANSFER_TYPE_MASK = 0x00000002,
        V34_TRANSFER_TYPE_MASK = 0x00000004,
        SNIFFER_TRANSFER_TYPE_MASK = 0x00000008,
    }
}
