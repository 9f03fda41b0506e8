/*
 * Numeric board type codes, kept in an int-based enum so a raw int code can be cast to it and
 * back.
 */
namespace TalriVia
{
    public enum acTBoardType : int
    {
        /// <summary>
        /// The numbering has gaps: 1, 4 to 19, 21, 27 and 28 have no member. Casting such a code
        /// still succeeds but yields an unnamed value. Unknown is 0, which is also the value of a
        /// default acTBoardType.
        /// </summary>
        Unknown = 0,
        MediaPack_108 = 2,
        MediaPack_124 = 3,
        TrunkPack_1600 = 20,
        TPM1100 = 22,
        TrunkPack_260_IpMedia = 23,
        TrunkPack_1610 = 24,
        MediaPack_104 = 25,
        MediaPack_102 = 26,
        TrunkPack_1610_SB = 29,
        TrunkPack_1610_IpMedia = 30,
        TrunkPack_Mediant2000 = 31,
        TrunkPack_Stretto2000 = 32,
        TrunkPack_IPMServer2000 = 33,
        TrunkPack_2810 = 34,
        TrunkPack_260_UN_IpMedia = 35,
        TrunkPack_260_IpMedia_30Ch = 36,
        TrunkPack_260_IpMedia_60Ch = 37,
        TrunkPack_260_IpMedia_120Ch = 38,
        TrunkPack_260RT_IpMedia_30Ch = 39,
        TrunkPack_260RT_IpMedia_60Ch = 40,
        TrunkPack_260RT_IpMedia_120Ch = 41,
        TrunkPack_260 = 42,
        TrunkPack_260_UN = 43,
        TPM1100_PCM = 44,
        TrunkPack_6310_SDH = 45,
        TPM6300 = 46,
        Mediant1000 = 47,
        IPMedia3000 = 48,
        Mediant3000 = 49,
        Stretto3000 = 50,
        TrunkPack_6310_IpMedia = 51,
        TrunkPack_6310_SB = 52,
        ATP_1610 = 53,
        ATP_260 = 54,
        ATP_260_UN = 55,
        MediaPack_118 = 56,
        MediaPack_114 = 57,
        MediaPack_112 = 58,
        TrunkPack_6310_DS3 = 59,
        Mediant3000_DS3 = 60,
        IPmedia3000_DS3 = 61,
        TrunkPack_6310_DS3_IpMedia = 62,
        TrunkPack_8410 = 63,
        TrunkPack_8410_IpMedia = 64
    }
}
