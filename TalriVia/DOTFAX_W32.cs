using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// The native page converter (dotfax_w32.dll): reads a page, and optionally a header merged
    /// onto it, through the inputs' read callbacks and writes it recoded to out_image_types
    /// through write_image.
    /// </summary>
    public static class DOTFAX_W32
    {
        [DllImport( "dotfax_w32.dll" )]
        public static extern uint convert( IntPtr convert_progress_ptr, uint image_width_pixels, FAX_IMAGE_TYPES out_image_types, WRITE_IMAGE_DELEGATE write_image, IntPtr header_convert_input_ptr, IntPtr page_convert_input_ptr );
    }

    [StructLayout( LayoutKind.Sequential )]
    public struct CVT_CONVERT_INPUT
    {
        public FAX_IMAGE_TYPES image_types;
        public READ_IMAGE_DELEGATE read_image;
        public bool duplicate_lines;
        public uint strip_line_count;

        public CVT_CONVERT_INPUT( FAX_IMAGE_TYPES image_types, READ_IMAGE_DELEGATE read_image, bool duplicate_lines, uint strip_line_count )
        {
            this.image_types = image_types;
            this.read_image = read_image;
            this.duplicate_lines = duplicate_lines;
            this.strip_line_count = strip_line_count;
        }
    }

    [StructLayout( LayoutKind.Sequential )]
    public struct CVT_CONVERT_PROGRESS
    {
        public uint status;
        public uint extended_error;
        public uint output_line_count;
        public uint error_count;
    }

    public static class FAX_COMM_UTIL
    {
        /// <summary>
        /// Pels per line of the page width the types name (215 mm when none is named), and the dpi
        /// of their resolution: 200 x 100 standard, 200 x 200 fine, 200 x 400, 300 x 300 and
        /// 400 x 400, where the pel count grows with the horizontal dpi.
        /// </summary>
        public static int get_image_width_pixels_and_dpi_from_image_types( FAX_IMAGE_TYPES image_types, ref int x_dpi, ref int y_dpi )
        {
            // Pels of a line at 200 dpi (T.4: 1728 along 215 mm, 2048 along 255 mm, 2432 along
            // 303 mm).
            int width_pixels = 1728;

            if ( ( image_types & FAX_IMAGE_TYPES.WIDTH_303_MM_IMAGE_TYPE_MASK ) != 0 )
                width_pixels = 2432;
            else if ( ( image_types & FAX_IMAGE_TYPES.WIDTH_255_MM_IMAGE_TYPE_MASK ) != 0 )
                width_pixels = 2048;
            else if ( ( image_types & FAX_IMAGE_TYPES.WIDTH_86_MM_IMAGE_TYPE_MASK ) != 0 )
                width_pixels = 688;

            x_dpi = 200;
            y_dpi = 100;
            if ( ( image_types & FAX_IMAGE_TYPES.DPI_400H_400V_IMAGE_TYPE_MASK ) != 0 )
                x_dpi = y_dpi = 400;
            else if ( ( image_types & FAX_IMAGE_TYPES.DPI_300H_300V_IMAGE_TYPE_MASK ) != 0 )
                x_dpi = y_dpi = 300;
            else if ( ( image_types & FAX_IMAGE_TYPES.DPI_200H_400V_IMAGE_TYPE_MASK ) != 0 )
                y_dpi = 400;
            else if ( ( image_types & FAX_IMAGE_TYPES.FINE_IMAGE_TYPE_MASK ) != 0 )
                y_dpi = 200;

            return width_pixels * x_dpi / 200;
        }
    }
}
