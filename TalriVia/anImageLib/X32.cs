/*
 * Native entry points of the anImageLib32 library: error decoding, page counting, DIB and memory
 * block allocation, loading from a file, memory or an HBITMAP, transforms, saving and zone OCR.
 * Each entry returns an int, and results come back through ref IntPtr handles or a StringBuilder.
 * With default DllImport settings, strings are marshalled as ANSI and the platform's default
 * calling convention is used.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace anImageLib
{
    /// <summary>
    /// Static declarations only. Every method is extern and bound to anImageLib32.dll when it is
    /// first called.
    /// </summary>
    public class X32
    {
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_error_decode(int nErrorExtended);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_page_count_file(String sFile);

        /// <summary>
        /// Fills the caller's XBMI with the header information of the DIB handle.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_dib_info(IntPtr hDIB, ref XBMI xBMI);

        /// <summary>
        /// The new DIB handle comes back through the ref argument, which is the pattern for every
        /// call that produces an image or memory block.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_dib_alloc
        (int nWidth, int nHeight, int nBPP, ref IntPtr hOutDIB);

        /// <summary>
        /// DIB handles are released here, and memory blocks with ani_image_mem_free; the two are
        /// separate functions.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_dib_free(IntPtr hOutDIB);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_dib_size(IntPtr hOutDIB);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_mem_alloc(int nBytes, ref IntPtr hMEM);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_mem_free(IntPtr hMEM);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_mem_size(IntPtr hMEM);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_load_hbitmap(IntPtr pInHBITPAM, ref IntPtr hOutDIB);

        /// <summary>
        /// Loads the page at the 0-based index from an image held in a memory block.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_load_mem(IntPtr hInMEM, int nInPageIndex, ref IntPtr hOutDIB);

        /// <summary>
        /// Decodes raw compressed image data when the layout normally held in TIFF tags is supplied
        /// separately. That layout is the compression name, size, resolution, orientation, rows and
        /// byte counts per strip, and colour map, each array with its item count. The Int32 arrays
        /// are marshalled as pointers to their elements.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_load_mem_raw
        (IntPtr hInImageData, ref IntPtr hOutDIB,
         String sCompression, int nWidth, int nHeight, int nResX, int nResY,
         Int32 nOrientation, Int32 nRowsPerStrip, Int32[] pStripByteCounts, Int32 nStripByteCountItems,
         Int32[] pColorMap, Int32 nColorMapItems);

        /// <summary>
        /// nInPageIndex is 0-based, matching how DOTFAX_IMAGING walks pages from 0.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_load_file(String sInFile, int nInPageIndex, ref IntPtr hOutDIB);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_resize
        (IntPtr hInDIB, ref IntPtr hOutDIB, int nOutWidth, int nOutHeight, int nOutBPP);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_crop
        (IntPtr hInDIB, ref IntPtr hOutDIB, int nOutWidth, int nOutHeight);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_pad
        (IntPtr hInDIB, ref IntPtr hOutDIB, int nOutWidth, int nOutHeight);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_grayscale(IntPtr hInDIB, ref IntPtr hOutDIB);

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_rotate(IntPtr hInDIB, ref IntPtr hOutDIB, double nAngle);

        /// <summary>
        /// The palette option and dither method are passed by name as strings, not as numbers.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_color_depth
        (IntPtr hInDIB, ref IntPtr hOutDIB, int nBPP, string sPaletteOption, string sDitherMethod);

        /// <summary>
        /// Joins a header DIB and an image DIB into a new output DIB; both inputs stay with the
        /// caller.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_header_add(IntPtr hInImageDIB, IntPtr hInHeaderDIB, ref IntPtr hOutDIB);

        /// <summary>
        /// The mem variant takes a file format name, while mem_raw takes a compression name and
        /// produces the raw encoded image data.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_save_mem
        (IntPtr hInDIB, ref IntPtr hOutMEM, String sOutImageFormat,
            int nJLF, // JPEG luminance factor
            int nJCF); // JPEG chrominance factor

        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_save_mem_raw
        (IntPtr hInDIB, ref IntPtr hOutImageData, String sOutCompression,
            int nJLF, // JPEG luminance factor
            int nJCF); // JPEG chrominance factor
        
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_save_file
        (IntPtr hInDIB, String sOutFile, String sOutImageFormat, int nOutPageAppend,
            int nJLF, // JPEG luminance factor
            int nJCF); // JPEG chrominance factor

        /// <summary>
        /// Same as ani_image_save_file, with the x and y resolution added for the written page.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_save_file_ex
        (IntPtr hInDIB, string sOutFile, string sOutImageFormat, int nOutPageAppend,
         int nJLF, // JPEG luminance factor
         int nJCF, // JPEG chrominance factor
         int nResX, int nResY);

        /// <summary>
        /// The zone is given by two corner points, and nZoneTextLen limits how many characters are
        /// written into sZoneText.
        /// </summary>
        [DllImport("anImageLib32.dll")]
        public static extern int ani_image_ocr_zone
        (IntPtr hDIB, int nZoneX1, int nZoneY1, int nZoneX2, int nZoneY2, StringBuilder sZoneText, int nZoneTextLen);
    }
}
