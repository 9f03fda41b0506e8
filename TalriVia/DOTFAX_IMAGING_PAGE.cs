/*
 * Plain data classes that describe a page (compression, bit depth, size, resolution, strip
 * layout), an input file with its page count, and the settings of a conversion run. DOTFAX_IMAGING
 * reads and writes their public fields directly; the run settings also act as the running page
 * counter.
 */
namespace TalriVia
{
    using System;
    using Leadtools.Codecs;
    using Leadtools.ImageProcessing;
    using anImageLib;

    [Serializable]
    public class DOTFAX_IMAGING_PAGE
    {
        public DOTFAX_IMAGING_COMPRESSION_TYPE compression_type;
        public int     bits_per_pixel;
        public int     height;
        public int     width;
        public int     x_dpi;
        public int     y_dpi;
        /// <summary>
        /// rotation_angle is compared only against 0 and 180 in get_output_sizes; any other angle
        /// swaps width and height.
        /// </summary>
        public int     orientation = 1;
        public float   rotation_angle = 0;
        /// <summary>
        /// Set from the ROWS_PER_STRIP tag during page counting. A value other than 0 that differs
        /// from height marks a page as needing conversion.
        /// </summary>
        public int     rows_per_strip;
        public int[]   strip_byte_counts = null;
        public int[]   color_map = null;

        public DOTFAX_IMAGING_PAGE() { }

        public DOTFAX_IMAGING_PAGE
        (
            DOTFAX_IMAGING_COMPRESSION_TYPE compression_type,
            int bits_per_pixel, int width, int height, int x_dpi, int y_dpi
        )
        {
            this.compression_type = compression_type;
            this.bits_per_pixel = bits_per_pixel;
            this.width = width;
            this.height = height;

            // A missing resolution axis copies the other one, and both missing become 200.
            // Examples: (0, 100) becomes 100x100; (0, 0) becomes 200x200.
            if (0 == x_dpi || 0 == y_dpi)
            {
                if (0 != x_dpi) y_dpi = x_dpi;
                else if (0 != y_dpi) x_dpi = y_dpi;
                else x_dpi = y_dpi = 200;
            }
            this.x_dpi = x_dpi;
            this.y_dpi = y_dpi;
        }
    } // DOTFAX_IMAGING_PAGE

    [Serializable]
    public class DOTFAX_IMAGING_INPUT : DOTFAX_IMAGING_PAGE
    {
        public DOTFAX_IMAGING_FILE_TYPE file_type;
        public string file_name = String.Empty;
        /// <summary>
        /// Added to by count_pages_and_get_actions for each TIFF page read, or set to 1 for an EMF.
        /// </summary>
        public int page_count;

        public DOTFAX_IMAGING_INPUT() { }

        public DOTFAX_IMAGING_INPUT
        (
            string file_name, DOTFAX_IMAGING_FILE_TYPE file_type, DOTFAX_IMAGING_COMPRESSION_TYPE compression_type, 
            int bits_per_pixel, int width, int height, int x_dpi, int y_dpi
        )
            : base(compression_type, bits_per_pixel, width, height, x_dpi, y_dpi)
        {
                this.file_name = file_name;
                this.file_type = file_type;
        }
    } // DOTFAX_IMAGING_INPUT 

    public class DOTFAX_IMAGING_OUTPUT : DOTFAX_IMAGING_PAGE
    {
        public DOTFAX_IMAGING_FILE_TYPE file_type;
        public String   file_name = String.Empty;
        public bool     new_file_per_page;
        public bool     append_to_existing_output;
        /// <summary>
        /// page_count is filled by page counting and bounds the separate-header pass. page_number
        /// is the first page to write and then the running counter, with 0 treated as 1.
        /// max_pages_to_convert of 0 means no limit.
        /// </summary>
        public int      page_count;
        public int      page_number;
        public int      max_pages_to_convert;
        public String   from_str = String.Empty;
        public String   to_str = String.Empty;
        public String   dial_number_str = String.Empty;
        /// <summary>
        /// Set when the object is constructed, so headers show that time unless the caller changes
        /// it.
        /// </summary>
        public DateTime header_date_time = DateTime.Now;
        public DOTFAX_IMAGING_PAGE_HEADER page_header;
        /// <summary>
        /// When true, no header object is set up and neither header path runs.
        /// </summary>
        public bool     no_page_header;
        public DOTFAX_IMAGING_PALETE_OPTION palete_option;
        public int      jpeg_luminance = 48;    // jpeg quality factor, higher number means less (worse) quality
        public int      jpeg_chrominance = 60;   // jpeg quality factor, higher number means less (worse) quality
        public int      leadtools_quality_factor = 2; // 1 to 254 (default 2, lower number means better quality but bigger file)
        /// <summary>
        /// Turns on the 32-pixel mosaic step in process_page and forces input conversion.
        /// </summary>
        public bool     scramble;
        public DOTFAX_IMAGING_DITHER_METHOD dither_method = DOTFAX_IMAGING_DITHER_METHOD.FLOYD;

        public DOTFAX_IMAGING_OUTPUT() { }

        public DOTFAX_IMAGING_OUTPUT
        (
            string file_name, DOTFAX_IMAGING_FILE_TYPE file_type, DOTFAX_IMAGING_COMPRESSION_TYPE compression_type,
            int bits_per_pixel, int width, int height, int x_dpi, int y_dpi
        )
            : base(compression_type, bits_per_pixel, width, height, x_dpi, y_dpi)
        {
            this.file_name = file_name;
            this.file_type = file_type;
        }
    } // DOTFAX_IMAGING_OUTPUT
}
