using System;

namespace TalriVia
{
    public enum DOTFAX_IMAGING_FILE_TYPE
    {
        UNKNOWN = 0,
        TIFF,
        PDF,
        EMF,
        JPEG
    }

    public enum DOTFAX_IMAGING_COMPRESSION_TYPE
    {
        UNKNOWN = 0,
        MH,
        MR,
        MMR,
        JPEG,
        JBIG,
        JPEG_CIELAB411
    }

    public enum DOTFAX_IMAGING_DITHER_METHOD
    {
        NONE = 0,
        FLOYD,
        CUSTOM,
        TEXT,
        PHOTO,
        AB1,
        AB2
    }

    public enum DOTFAX_IMAGING_PALETE_OPTION
    {
        /// <summary>
        /// MONO modes use FIXED; COLOR and GRAY8 use the optimized palette.
        /// </summary>
        OPTIMIZED = 0, /* MONO modes will use FIXED, COLOR and GRAY8 will use the new optimized technique.  */
        FIXED,
        GRAYSCALE  /* Produces a grayscale palette that has 16 or 256 equally-spaced gray shades.
                          For 8-bit color images, it only fills the second half of the palette. */
    }

	/// <summary>
	/// Flag values are powers of two so the actions can be combined with bitwise OR.
	/// </summary>
	[Flags]
	public enum DOTFAX_IMAGING_ACTIONS
	{
        CONVERT_INPUT_MASK                      = 0x0001,
        CONVERT_WITH_PREPENDED_PAGE_HEADERS_MASK = 0x0002,
        CREATE_SEPARATE_PAGE_HEADERS_MASK       = 0x0004
    }

    /// <summary>
    /// Returns the output file name for a page; doing_header tells whether the name is for a
    /// separate page header.
    /// </summary>
    public delegate string DOTFAX_IMAGING_GET_OUTPUT_FILE_NAME_CALLBACK(int  page_number, DOTFAX_IMAGING_PAGE page, bool doing_header);
}
