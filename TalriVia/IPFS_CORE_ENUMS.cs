using System;               // Flags

namespace TalriVia
{
    /// <summary>
    /// As flags these combine, so DynamicLogin | AccountCreated is 0x10001.
    /// </summary>
    [Flags]
    internal enum IPFS_ENROLL_ACTION : uint
    {   // only some of these need to exist on the server even though
        // all are used on the CLIENT
        None =                      0x0000,
        DynamicLogin =              0x0001,
        AutoEnroll =                0x0002,
        /// <summary>
        /// The server-only bits sit in the upper half, apart from the bits shared with the client.
        /// </summary>
        AccountCreated =            0x10000,    // valid on server only
        AccountLogin =              0x20000,    // valid on server only
    }

    public enum IPFS_CLIENT_TYPE
    {   // this must match DT_MP200Q_SERVER_STATUS.client_type in DT_MP200Q.h (dtlib)
        /// <summary>
        /// -1 is outside the native range of codes and marks a model not yet known.
        /// </summary>
        Unknown = -1,
        MP202B = 0,
        MP202B_D = 1,
        MP264B = 2,
        LEXMARK = 3,
        FV_G201N4 = 4,
        MP202R = 5,
        RN_QX300 = 6,
        CLIENT = 7,
        NR_HX402G = 8,
    }

    public enum IPFS_RECEIVE_STATE
    {
        /// <summary>
        /// Zero defers to the account; the other values override it either way.
        /// </summary>
        AccountDefault = 0,
        EnableReceive,      // overriding account
        DisableReceive,     // overriding account

        // The names DOTFAX_NET_COMMUNICATOR gives these:
        on = EnableReceive,
        off = DisableReceive,
    }

    /// <summary>
    /// These bits combine, so JBIG | COLOR | RES_300_300 is 0x15.
    /// </summary>
    [Flags]
    public enum IPFS_Q_CAPABILITIES : int
    {   // this must match DT_MP200Q_CAPABILITIES in DT_MP200Q.h (dtlib)
        JBIG = 0x0001,
        JPEG = 0x0002,
        COLOR = 0x0004,

        RES_200_400 = 0x0008,       // 200 x 400 dpi
        RES_300_300 = 0x0010,       // 300 x 300 dpi
        RES_400_400 = 0x0020,       // 400 x 400 dpi

        WIDTH_255MM = 0x0040,       // size = letter
        WIDTH_303MM = 0x0080,       // size = legal / full
    }
}
