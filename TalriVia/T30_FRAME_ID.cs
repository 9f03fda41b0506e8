/*
 * Byte codes that tell T.30 fax control frames apart.
 */
namespace TalriVia
{
    public enum T30_FRAME_ID : byte
    {
        /// <summary>
        /// Several codes differ only in the low bit: DIS is 0x80 and DTC 0x81, CSI 0x40 and CIG
        /// 0x41, NSF 0x20 and NSC 0x21.
        /// </summary>
        DIS = 0x80,
        CSI = 0x40,
        NSF = 0x20,
        DTC = 0x81,
        CIG = 0x41,
        NSC = 0x21,
        PWD_POLL = 0xc1,
        SEP = 0xa1,
        DCS = 0x82,
        TSI = 0x42,
        NSS = 0x22,
        SUB = 0xc2,
        // The DotFax session's name for the subaddress frame.
        CSA = SUB,
        PWD = 0xa2,
        CTC = 0x12,
        /// <summary>
        /// TCF is 0x00, the enum's default value, so an unset T30_FRAME_ID reads as TCF.
        /// </summary>
        TCF = 0x00,
        CFR = 0x84,
        FTT = 0x44,
        CTR = 0xc4,
        MPS = 0x4e,
        EOM = 0x8e,
        EOP = 0x2e,
        PRI_MPS = 0x5e,
        PRI_EOM = 0x9e,
        PRI_EOP = 0x3e,
        PPS = 0xbe,
        EOR = 0xce,
        RR = 0x6e,
        MCF = 0x8c,
        RTP = 0xcc,
        RTN = 0x4c,
        PIP = 0xac,
        PIN = 0x2c,
        PPR = 0xbc,
        RNR = 0xec,
        ERR = 0x1c,
        FDM = 0xfc,
        CRP = 0x1a,
        DCN = 0xfa,
    }
}
