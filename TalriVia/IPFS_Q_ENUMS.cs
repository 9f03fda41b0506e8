/*
 * Defines the numeric codes used with queue packets: packet kinds, message kinds, fax format
 * flags, document kind, container kinds and status transfer kinds. Packet classes hold some of
 * these as raw uint fields, so the numbers themselves must stay fixed.
 */
using System;               // Flags

namespace TalriVia
{
    // these must match corresponding sections in DT_MP200Q.h (dtlib)
    internal enum IPFS_Q_PACKET_TYPE : uint
    {
        BEGIN_DOC = 1,
        NEXT_PAGE = 2,
        END_DOC = 3,
        CHANGE_DOC = 4,
        ACK = 5,
        STATUS = 6,
        CONTAINER = 7,

        /// <summary>
        /// END has all 32 bits set, so it stays apart from the small sequential codes above.
        /// </summary>
        END = 0xffffffff,
    }

    public enum IPFS_Q_MSG_TYPE : uint
    {
        FAX = 1,
        SUCCESS_NOTIFICATION = 2,
        FAILURE_NOTIFICATION = 3,
    }

    [Flags]
    public enum IPFS_Q_FAX : uint
    {
        G31D = 0x00000001,
        G32D = 0x00000002,
        G4 = 0x00000004,
        JBIG = 0x00000008,
        JPEG = 0x00000010,
        COLOR = 0x00000020,
        BPP8 = 0x00000040,
        BPP24 = 0x00000080,
        COARSE = 0x00000100,
        FINE = 0x00000200,
        DPI_200H_400V = 0x00000400,
        DPI_300H_300V = 0x00000800,
        DPI_400H_400V = 0x00001000,
        WIDTH_255MM = 0x00002000,       // size = letter
        WIDTH_303MM = 0x00004000,       // size = legal / full

    }

    public enum IPFS_Q_DOC_TYPE : uint
    {
        FAX = 1,
    }

    internal enum IPFS_Q_CONTAINER_TYPE : uint
    {
        T30_CSI = 1,
        T30_TSI = 2,

        /// <summary>
        /// IPFS_Q_CONTAINER_PACKET.dump treats a container_type with this top bit set as a T30
        /// frame number in the low bits, not as one of the codes above.
        /// </summary>
        T30_MASK = 0x80000000,
    }

    internal enum IPFS_Q_STATUS_TXFER_TYPE : uint
    {
        PAGES = 1,
    }
}
