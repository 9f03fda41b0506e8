using System;

namespace TalriVia
{
    [Flags]
    public enum IMAGE_TYPES : uint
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
    }
}
