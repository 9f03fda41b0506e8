using System;

namespace TalriVia
{
    [Flags]
    public enum IMAGE_TYPES : int
    {
        /// <summary>
        /// Encoding, resolution and width bits share one mask, so a single value can describe a
        /// full image format.
        /// </summary>
        HUFFMAN_IMAGE_TYPE_MASK = 0x00000001,
        TWO_D_HUFFMAN_IMAGE_TYPE_MASK = 0x00000002,
        T6_IMAGE_TYPE_MASK = 0x00000004,
        COARSE_IMAGE_TYPE_MASK = 0x00000008,
        FINE_IMAGE_TYPE_MASK = 0x00000010,
        JPEG_IMAGE_TYPE_MASK = 0x00000020,
        JBIG_IMAGE_TYPE_MASK = 0x00000040,
        COLOR_IMAGE_TYPE_MASK = 0x00000080,
        DPI_200H_400V_IMAGE_TYPE_MASK = 0x00000100,
        DPI_300H_300V_IMAGE_TYPE_MASK = 0x00000200,
        DPI_400H_400V_IMAGE_TYPE_MASK = 0x00000400,
        WIDTH_255_MM_IMAGE_TYPE_MASK = 0x00000800,
        WIDTH_303_MM_IMAGE_TYPE_MASK = 0x00001000,
        TWO_D_K2_IMAGE_TYPE_MASK = 0x00002000,
        TWO_D_K4_IMAGE_TYPE_MASK = 0x00004000,
        RAW_IMAGE_TYPE_MASK = 0x00008000,

        /// <summary>
        /// Host image types: the T.4-coded pages, of standard width, the host hands the engine or
        /// takes from it, in the page size and resolution named.
        /// </summary>
        IMAGE_US_LETTER = 0x00010000,
        IMAGE_US_LEGAL = 0x00020000,
        IMAGE_A4 = 0x00040000,
        IMAGE_US_LETTER_VERT_RES = 0x00080000,
        IMAGE_US_LEGAL_VERT_RES = 0x00100000,
        IMAGE_A4_VERT_RES = 0x00200000,
        IMAGE_US_LETTER_HI_VERT_RES = 0x00400000,
        IMAGE_US_LEGAL_HI_VERT_RES = 0x00800000,
        IMAGE_A4_HI_VERT_RES = 0x01000000,
        IMAGE_US_LETTER_MONO = 0x02000000,
        IMAGE_US_LEGAL_MONO = 0x04000000,
        IMAGE_A4_MONO = 0x08000000,
        IMAGE_COLOR = 0x10000000,

        // The connection test's names for the codings it allows.
        AT_1D = HUFFMAN_IMAGE_TYPE_MASK,
        AT_2D = TWO_D_HUFFMAN_IMAGE_TYPE_MASK,
        AT_1D_2D = AT_1D | AT_2D,
        AT_2D_2 = TWO_D_K2_IMAGE_TYPE_MASK,
        AT_2D_4 = TWO_D_K4_IMAGE_TYPE_MASK,
        AT_RAW_200_100 = RAW_IMAGE_TYPE_MASK | COARSE_IMAGE_TYPE_MASK,
    }

    /// <summary>
    /// The DotFax session's names for the coding bits.
    /// </summary>
    public static class PORTA_FAX_IMAGE_TYPES
    {
        public const IMAGE_TYPES PORTA_FAX_IMAGE_TYPE_T4_1D_MASK = IMAGE_TYPES.HUFFMAN_IMAGE_TYPE_MASK;
        public const IMAGE_TYPES PORTA_FAX_IMAGE_TYPE_T4_2D_MASK = IMAGE_TYPES.TWO_D_HUFFMAN_IMAGE_TYPE_MASK;
        public const IMAGE_TYPES PORTA_FAX_IMAGE_TYPE_T6_MASK = IMAGE_TYPES.T6_IMAGE_TYPE_MASK;
    }
}
