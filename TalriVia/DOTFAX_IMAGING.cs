/*
 * Converts a list of TIFF, JPEG or EMF inputs into TIFF, JPEG or PDF output pages, optionally
 * adding a header to each page, and translates between page descriptions and fax capability flags.
 * The static init step must run before any conversion: it hooks assembly resolution, loads the
 * LEADTOOLS assemblies from a folder chosen by process bitness, and then starts the codecs.
 * convert_images builds a throwaway instance whose fields carry the current page's unmanaged DIB,
 * its page description and any open PDF or TIFF writer. Each page is loaded, passed through
 * process_page (resize, colour depth, prepended header, mosaic) and then written by compress_page.
 * count_pages_and_get_actions fills the page counts that the separate-header pass reads, and
 * returns the action flags that convert_images takes.
 */
using anImageLib;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;
using Leadtools.ImageProcessing.Effects;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TalriVia
{
    public class DOTFAX_IMAGING : IDisposable
    {
        /// <summary>
        /// Folder holding the LEADTOOLS assemblies, set once by init_with_extra_assemblies to a
        /// subfolder of FB_PATH.fb_utils_dir_name: "Leadtools\x64" in a 64-bit process (IntPtr.Size
        /// 8), "LeadTools\Win32" otherwise.
        /// </summary>
        static string leadtools_dir = string.Empty;

        /// <summary>
        /// File names loaded from leadtools_dir on every first init. A file that fails to load
        /// raises no error here, because each load's exception is swallowed.
        /// </summary>
        static string[] leadtools_assembly_names = new string[] 
        {
            "Leadtools.dll",
            "Leadtools.Codecs.dll",
            "Leadtools.ImageProcessing.Effects.dll"
        };

        /// <summary>
        /// XANI.image_load_file returns this code when asked for a page past the end, and the page
        /// loop in _convert_images ends that input on it instead of throwing.
        /// </summary>
        const int XANI_ERROR_NO_MORE_PAGES = 480000000;

        /// <summary>
        /// Runs last in init_with_extra_assemblies, after the assembly resolver is hooked and the
        /// LEADTOOLS assemblies are loaded, so these first uses of LEADTOOLS types can bind to
        /// them.
        /// </summary>
        static void init_leadtools()
        {
            RasterCodecs.Startup();
            RasterSupport.Unlock(RasterSupportType.Document, "LEADTOOLS_UNLOCK_KEY");
        }

        /// <summary>
        /// Set at the start of the first init, before any work, so later calls do nothing even if
        /// that first init threw part way through.
        /// </summary>
        static bool initialized = false;

        /// <summary>
        /// Answers a failed assembly bind by returning an already-loaded assembly whose full name
        /// matches, ignoring case. This lets references to the LEADTOOLS assemblies bind to the
        /// copies that LoadFrom took from leadtools_dir when normal probing cannot find them.
        /// Returning null lets the runtime report the load failure as usual.
        /// </summary>
        private static Assembly current_domain_AssemblyResolve(
            object sender,
            ResolveEventArgs args
        )
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // string.Compare with ignoreCase true returns 0 for names equal apart from case.
                if (0 == string.Compare(assembly.FullName, args.Name, true))
                    return assembly;
            }

            return null;
        }

        /// <summary>
        /// Loads the standard LEADTOOLS assemblies and then any extra file names given, each
        /// combined with leadtools_dir, and starts LEADTOOLS. Only the first call in a process has
        /// any effect, so extra names passed on a later call are not loaded.
        /// </summary>
        public static void init_with_extra_assemblies(
            params string[] additional_leadtools_dlls_to_load
        )
        {
            if (!initialized)
            {
                initialized = true;

                // Set our assembly directory, and hook AssemblyResolve, so
                // we can look here for the leadtools.dll's we need ...

                leadtools_dir = Path.Combine(
                    FB_PATH.fb_utils_dir_name,
                    IntPtr.Size > 4 ? @"Leadtools\x64" : @"LeadTools\Win32"
                );

                // The resolver is attached before the LoadFrom calls, so it is in place for every
                // bind that happens after them.
                AppDomain app_domain = AppDomain.CurrentDomain;                
                app_domain.AssemblyResolve +=
                    new ResolveEventHandler(
                        current_domain_AssemblyResolve
                    );
                
                foreach (string assembly_name in leadtools_assembly_names)
                {
                    // Each load is tried on its own, so one missing or bad file does not stop the
                    // rest from loading.
                    try
                    {
                        Assembly.LoadFrom(
                            Path.Combine(
                                leadtools_dir,
                                assembly_name
                            )
                        );
                    }
                    catch (Exception)
                    {
                    }
                }

                // init passes an empty array; the null check covers a caller that explicitly
                // passes null for the params array.
                if (additional_leadtools_dlls_to_load != null)
                {
                    foreach (string assembly_name in additional_leadtools_dlls_to_load)
                    {                        
                        try
                        {
                            Assembly.LoadFrom(
                                Path.Combine(
                                    leadtools_dir,
                                    assembly_name 
                                )
                            );
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                init_leadtools();
            }
        }

        /// <summary>
        /// Same as init_with_extra_assemblies with no extra assemblies.
        /// </summary>
        public static void init()
        {
            init_with_extra_assemblies();
        }

        /// <summary>
        /// Header generator taken from output.page_header, or a new default one, in
        /// _convert_images. It stays unset when output.no_page_header is true, and both header
        /// paths check the related flags first.
        /// </summary>
        private DOTFAX_IMAGING_PAGE_HEADER page_header;
        /// <summary>
        /// Description of the image now held in dib_ptr. Loading, resizing, colour depth change and
        /// header insertion update it, and compress_page reads its size, resolution and compression
        /// from it.
        /// </summary>
        private DOTFAX_IMAGING_PAGE page;

        /// <summary>
        /// Unmanaged DIB owned by this instance. Each replacement frees the previous handle first,
        /// and _dispose frees the last one, including on the finaliser path.
        /// </summary>
        IntPtr dib_ptr = IntPtr.Zero;

        private bool disposed = false;
        /// <summary>
        /// Writers stay open across pages so that several pages go into one file. compress_page
        /// closes them after each page when new_file_per_page is set, and _dispose closes any still
        /// open.
        /// </summary>
        private FB_PDF_FAX_WRITER pdf_fax_writer = null;
        private TIFF_FILE_WRITER tiff_file_writer = null;
        /// <summary>
        /// File name returned by the callback for the first page of a multi-page output, reused for
        /// later pages so the callback is asked only once per file. init_convert_output resets it
        /// to null.
        /// </summary>
        private string multi_page_file_name = null;

        /// <summary>
        /// Copy of the action flags for the current run, read by process_page to decide whether to
        /// prepend a header.
        /// </summary>
        private DOTFAX_IMAGING_ACTIONS actions;
        /// <summary>
        /// These flags record which output fields were 0 when the run began. process_page fills
        /// those fields from each page, and the finally block in _convert_images sets them back to
        /// 0, so the caller's object is unchanged in those fields.
        /// </summary>
        private bool output_width_zero;
        private bool output_x_dpi_zero;
        private bool output_y_dpi_zero;
        private bool output_bits_per_pixel_zero;
        
        /// <summary>
        /// Sum of rows the LEADTOOLS loader reported through LoadImage events for the current JPEG
        /// load. It is reset before each load and compared with the image height to find undecoded
        /// rows.
        /// </summary>
        private int jpeg_line_count;

        //
        // IDispose Pattern.
        //

        private void _dispose(bool explicit_disposing)
        {
            // A repeated Dispose, or the finaliser after Dispose, does nothing.
            if (disposed)
                return;

            // The managed writers are closed only on an explicit Dispose. On the finaliser path
            // they may already have been finalised, but the unmanaged DIB is still freed below.
            if (explicit_disposing)
            {
                if (pdf_fax_writer != null)
                {
                    pdf_fax_writer.Dispose();
                    pdf_fax_writer = null;
                }
                if (tiff_file_writer != null)
                {
                    tiff_file_writer.close();
                    tiff_file_writer = null;
                }
            }

            if (dib_ptr != IntPtr.Zero)
            {
                XANI.image_dib_free(dib_ptr);
                dib_ptr = IntPtr.Zero;
            }

            disposed = true;
        }

        public void Dispose()
        {
            _dispose(true);
            // The DIB is already freed, so the finaliser has nothing left to do for this object.
            GC.SuppressFinalize(this);
        }

        ~DOTFAX_IMAGING()
        {
            _dispose(false);
        }

        /// <summary>
        /// Wraps a XANI status code as the extended error number of an FB_ERROR of the given class
        /// and passes it to FB_EXCEPTION.throw_fb_exception. The cast to UInt32 makes a negative
        /// code appear as a large unsigned value.
        /// </summary>
        internal static void throw_xani_error(
            DOTFAX_MSG_CLASS error_number,
            int extended_error_number
        )
        {
            FB_ERROR error = new FB_ERROR(error_number);
            error.extended_error_number = (UInt32)extended_error_number;
            FB_EXCEPTION.throw_fb_exception(error);
        }

        //
        // Internal methods...
        //

        private double calc_x_to_y_resolution_ratio(
            Int32 x_resolution,
            Int32 y_resolution
        )
        {
            // Returns x resolution divided by y resolution. When the larger-over-smaller ratio is
            // within 5% above a whole number, it is snapped down to that whole number. Examples:
            // 200/98 gives 2.04, floor 2, 2/2.04 = 0.98, so 2. 300/200 gives 1.5, 1/1.5 = 0.67, so
            // 1.5 stays. 196/100 gives 1.96, 1/1.96 = 0.51, so 1.96 stays, because only rounding
            // down is done. For 100x200 the ratio 2 is inverted to 0.5. A zero resolution yields
            // infinity or NaN instead of an error.
            double r;

            if (x_resolution > y_resolution)
                r = (double) x_resolution / (double)y_resolution;
            else
                r = (double) y_resolution / (double) x_resolution;

            double ir = Math.Floor(r);

            double ct = ir / r;

            if (ct >= 0.95)
                r = ir;

            // The larger-over-smaller ratio is inverted back when y is the larger one, so the
            // result is always x over y.
            if (x_resolution < y_resolution)
                r = 1.0 / r;

            return (r);
        }

        // If the output size is 0, then set it to the input size or 0, depending ...
        private void get_output_sizes(
            DOTFAX_IMAGING_PAGE input,
            DOTFAX_IMAGING_OUTPUT output,
            out Int32 output_width,
            out Int32 output_height,
            out Int32 x_dpi,
            out Int32 y_dpi
        )
        {
            // Width comes from the output, or from the input when the output asks for 0. If both
            // are 0, every value returned is 0, and check_and_resize takes that to mean "leave the
            // image as it is".
            if ((output_width = output.width) == 0)
            {
                if ((output_width = input.width) == 0)
                {
                    output_width = output_height = x_dpi = y_dpi = 0;
                    return;
                }
            }

            // Each resolution axis falls back to the input's value on its own when the output
            // gives 0.
            if ((x_dpi = output.x_dpi) == 0)
                x_dpi = input.x_dpi;
            if ((y_dpi = output.y_dpi) == 0)
                y_dpi = input.y_dpi;

            // The height scales with the width and is corrected for changes in aspect ratio.
            // Example: input 1728x2200 at 200x200 written at width 1728 and 200x100 gives ratios 1
            // and 2, so height = 2200 * (1728/1728) * (1/2) = 1100.
            double input_x_to_y_ratio = calc_x_to_y_resolution_ratio(input.x_dpi, input.y_dpi);
            double output_x_to_y_ratio = calc_x_to_y_resolution_ratio(x_dpi, y_dpi);

            // For any rotation other than 0 or 180, the requested width is used as the height, and
            // the width is scaled from the input's width against its height, since a rotated page
            // swaps its axes.
            if ((input.rotation_angle != 0) && (input.rotation_angle != 180))
            {
                output_height = output_width;
                output_width =
                    (Int32)(input.width *
                    ((double)output_width / (double)input.height) /
                    (input_x_to_y_ratio / output_x_to_y_ratio));
            }
            else
            {
                output_height =
                    (Int32)(input.height *
                    ((double)output_width / (double)input.width) *
                    (input_x_to_y_ratio / output_x_to_y_ratio));
            }

            // The Int32 casts truncate, so a very small scale factor can produce 0. That case
            // throws instead of producing an empty image.
            if (output_width == 0)
                FB_EXCEPTION.throw_fb_exception("Image width is 0");
            if (output_height == 0)
                FB_EXCEPTION.throw_fb_exception("Image height is 0");
        }

        private void load_emf(
            MemoryStream ms,
            DOTFAX_IMAGING_INPUT input,
            DOTFAX_IMAGING_OUTPUT output
        )
        {
            // Renders the EMF held in ms into a bitmap at the computed output size and stores it
            // as the instance's DIB. The page starts at 24 bpp and 200x200 dpi, with its size
            // taken from the header record's szlDevice.
            BinaryReader br = new BinaryReader(ms);
            EmfPlusRecordType record_type;
            byte[] record_data;

            EMRHEADER h;

            page = new DOTFAX_IMAGING_PAGE(
                DOTFAX_IMAGING_COMPRESSION_TYPE.UNKNOWN,
                24,
                0,
                0,
                200,
                200);

            page.rotation_angle = input.rotation_angle;            

            // The first record is read and decoded as the EMRHEADER that supplies the device size.
            DOTFAX_IMAGING_EMF.read_emf_record(br, out record_type, out record_data);
            h = (EMRHEADER) INTEROP_UTIL.copy_byte_array_to_structure(
                record_data,
                0,
                typeof(EMRHEADER)
            );

            page.width = h.szlDevice.cx;
            page.height = h.szlDevice.cy;

            // Reading the header moved the stream forward. It is rewound so that
            // remove_anti_alias_from_emf and the Metafile read from the start.
            ms.Position = 0;

            Int32 x_dpi;
            Int32 y_dpi;

            // The header size is replaced by the output size in place. The page keeps the 200x200
            // dpi it was created with.
            get_output_sizes(
                page,
                output,
                out page.width,
                out page.height,
                out x_dpi,
                out y_dpi
            );

            // For bilevel output, the stream passes through remove_anti_alias_from_emf and is
            // rewound again before GDI+ reads it.
            if (output.bits_per_pixel == 1)
            {
                DOTFAX_IMAGING_EMF.remove_anti_alias_from_emf(ms);
                ms.Seek(0, SeekOrigin.Begin);
            }

            Metafile metafile = new Metafile(ms);

            Bitmap bmp = new Bitmap(page.width, page.height);

            Graphics graphics = Graphics.FromImage(bmp);

            // The bitmap is filled white first, so areas the metafile does not draw come out white
            // instead of transparent.
            graphics.FillRectangle(
                new SolidBrush(Color.White),
                0,
                0,
                page.width,
                page.height
            );

            // The metafile is stretched to the full output rectangle, so its content is scaled to
            // the computed width and height.
            graphics.DrawImage(metafile, 0, 0, page.width, page.height);

            int error;
            IntPtr hbitmap = IntPtr.Zero;

            try
            {
                // GetHbitmap creates a GDI bitmap that the garbage collector does not release. The
                // finally block deletes it whether or not the XANI load succeeds.
                hbitmap = bmp.GetHbitmap();
                // On success, dib_ptr receives a new DIB. _convert_images has already freed and
                // cleared the previous one before this call.
                if (0 != (error = XANI.image_load_hbitmap(
                    hbitmap,
                    ref dib_ptr
                )))
                {
                    throw_xani_error(
                        DOTFAX_MSG_CLASS.ERR_IMAGE_DECODE_EMF_FILE_ERROR,
                        error
                    );
                }
            }
            finally
            {
                if (hbitmap != IntPtr.Zero)
                    DOTFAX_IMAGING_INTEROP.DeleteObject(hbitmap);
            }
        }

        private void check_and_resize(
            DOTFAX_IMAGING_PAGE input,
            DOTFAX_IMAGING_OUTPUT output,
            ref IntPtr dib_ptr
        )
        {
            // Resizes the DIB passed by ref to the size that get_output_sizes computes. Nothing
            // happens when that size is unknown (0) or already matches the input. On a resize, the
            // new size and resolution are written to the page field whichever description was
            // passed in. For the header call in process_page, page's size is then overwritten from
            // the combined DIB.
            int error;
            IntPtr new_dib_ptr = IntPtr.Zero;
            Int32 output_width;
            Int32 output_height;
            Int32 x_dpi;
            Int32 y_dpi;

            get_output_sizes(
                input, 
                output, 
                out output_width, 
                out output_height, 
                out x_dpi, 
                out y_dpi
            );

            if (output_width == 0 || output_height == 0)
                return;

            if (output_width != input.width || output_height != input.height)
            {
                // The resize keeps the input's bit depth; depth changes are done separately in
                // process_page.
                if (0 != (error = XANI.image_resize(
                    dib_ptr,
                    ref new_dib_ptr,
                    output_width,
                    output_height,
                    input.bits_per_pixel
                )))
                {
                    throw_xani_error(
                        DOTFAX_MSG_CLASS.ERR_IMAGE_RESIZE_ERROR,
                        error
                    );
                }

                page.width = output_width;
                page.height = output_height;
                page.x_dpi = x_dpi;
                page.y_dpi = y_dpi;

                // The old DIB is freed only after the resize succeeds. The ref parameter then
                // takes the new handle, so the caller's variable (the dib_ptr field or
                // page_header_dib_ptr) owns it.
                XANI.image_dib_free(dib_ptr);
                dib_ptr = new_dib_ptr;
            }
        }

        private void process_page(
            DOTFAX_IMAGING_OUTPUT output
        )
        {
            // Transforms the current DIB in this order: resize, colour depth, optional prepended
            // header, optional mosaic. Each step that makes a new DIB frees the old one and moves
            // the handle into dib_ptr.
            int error;

            IntPtr page_header_dib_ptr = IntPtr.Zero;
            IntPtr new_dib_ptr = IntPtr.Zero;

            try
            {
                // Output fields the caller left at 0 take the current page's values, so those
                // dimensions cause no change. Example: output width 0 and page width 1728 make
                // output.width 1728, so no horizontal resize. These values are set again for each
                // page.
                if (output_width_zero)
                    output.width = page.width;
                if (output_x_dpi_zero)
                    output.x_dpi = page.x_dpi;
                if (output_y_dpi_zero)
                    output.y_dpi = page.y_dpi;
                if (output_bits_per_pixel_zero)
                    output.bits_per_pixel = page.bits_per_pixel;

                check_and_resize(
                    page,
                    output,
                    ref dib_ptr
                );

                // Colour depth conversion runs when the depth differs, or when a grayscale palette
                // is requested even at the same depth. The palette and dither enums are passed to
                // XANI as their names.
                if (page.bits_per_pixel != output.bits_per_pixel ||
                    output.palete_option == DOTFAX_IMAGING_PALETE_OPTION.GRAYSCALE)
                {
                    if (0 != (error = XANI.image_color_depth(
                        dib_ptr,
                        ref new_dib_ptr,
                        output.bits_per_pixel,
                        output.palete_option.ToString(),
                        output.dither_method.ToString()
                    )))
                    {
                        throw_xani_error(
                            DOTFAX_MSG_CLASS.ERR_IMAGE_COLOR_DEPTH_ERROR,
                            error
                        );
                    }

                    XANI.image_dib_free(dib_ptr);
                    dib_ptr = new_dib_ptr;
                    new_dib_ptr = IntPtr.Zero;
                    page.bits_per_pixel = output.bits_per_pixel;
                }

                // Inserts the header dib ptr before the original.

                if ((!output.no_page_header &&
                    (this.actions & DOTFAX_IMAGING_ACTIONS.CONVERT_WITH_PREPENDED_PAGE_HEADERS_MASK) != 0))
                {
                    // The header is drawn for the output's page number and date, in bilevel form
                    // when the output is 1 bpp. It is then resized with the same output settings
                    // so that its width matches the page before XANI joins them.
                    DOTFAX_IMAGING_PAGE header_page;

                    page_header_dib_ptr = page_header.create_page_header(
                        output,
                        output.page_number,
                        output.header_date_time,
                        output.bits_per_pixel == 1,
                        out header_page
                    );

                    check_and_resize(
                        header_page,
                        output,
                        ref page_header_dib_ptr
                    );

                    if (0 != (error = XANI.image_header_add(
                        dib_ptr,
                        page_header_dib_ptr,
                        ref new_dib_ptr
                    )))
                    {
                        throw_xani_error(
                            DOTFAX_MSG_CLASS.ERR_IMAGE_PAGE_HEADER_ADD_ERROR,
                            error
                        );
                    }

                    XANI.image_dib_free(dib_ptr);
                    dib_ptr = new_dib_ptr;
                    new_dib_ptr = IntPtr.Zero;

                    // The combined DIB's size is read back into page. Its resolution is rewritten
                    // from page's dpi as pixels per metre (200 dpi * 39.37 = 7874) directly into
                    // the XBMI structure at the start of dib_ptr.
                    XBMI bmi = new XBMI();

                    XANI.image_dib_info(
                        dib_ptr,
                        ref bmi
                    );

                    page.width = bmi.biWidth;
                    page.height = bmi.biHeight;
                    bmi.biXPelsPerMeter = (int)(page.x_dpi * 39.37007874);
                    bmi.biYPelsPerMeter = (int)(page.y_dpi * 39.37007874);
                    Marshal.StructureToPtr(bmi, dib_ptr, false);
                }

                if (output.scramble)
                {
                    // The DIB is rebuilt from a 32-pixel mosaic of the image. dib_ptr is replaced
                    // with the LEADTOOLS copy, and the earlier buffer is freed here.
                    RasterImage leadtools_image = RasterImage.FromDib(dib_ptr);
                    MosaicCommand mosaic_command = new MosaicCommand();
                    mosaic_command.Dimension = 32;
                    mosaic_command.Run(leadtools_image);
                    new_dib_ptr = leadtools_image.ToDib(RasterConvertToDibType.BitmapInfoHeader);
                    leadtools_image.Dispose();
                    XANI.image_dib_free(dib_ptr);
                    dib_ptr = new_dib_ptr;
                    new_dib_ptr = IntPtr.Zero;
                }
            }
            finally
            {
                // The header DIB is freed here whether or not the join succeeded, since
                // image_header_add produces a separate combined DIB.
                if (page_header_dib_ptr != IntPtr.Zero)
                {
                    XANI.image_dib_free(page_header_dib_ptr);
                    page_header_dib_ptr = IntPtr.Zero;
                }
            }
        }

        private void compress_page(
            DOTFAX_IMAGING_OUTPUT output,
            DOTFAX_IMAGING_GET_OUTPUT_FILE_NAME_CALLBACK get_output_file_name_callback,
            bool doing_header
        )
        {
            // Writes the current DIB as one page to a PDF, a TIFF or a JPEG file. If the output's
            // compression is NONE, the page's own compression is used instead; after a load that
            // is UNKNOWN.
            int error;
            string output_file_name;
            DOTFAX_IMAGING_COMPRESSION_TYPE compression = output.compression_type;

            if (compression == DOTFAX_IMAGING_COMPRESSION_TYPE.NONE)
                compression = page.compression_type;

            // With a callback, a multi-page output asks for its name once and caches it, while
            // new_file_per_page asks on every page. Without a callback, output.file_name is used
            // directly.
            if (get_output_file_name_callback != null)
            {
                if (multi_page_file_name != null)
                    output_file_name = multi_page_file_name;
                else
                {
                    output_file_name = get_output_file_name_callback(
                        output.page_number,
                        page,
                        doing_header
                    );
                    if (!output.new_file_per_page)
                        multi_page_file_name = output_file_name;

                    // The target is deleted before its first write: on every page when writing a
                    // file per page, and on output page 1 otherwise unless appending. Delete
                    // errors are ignored.
                    if (output.new_file_per_page || (
                        !output.append_to_existing_output &&
                        output.page_number == 1))
                    {
                        try
                        {
                            File.Delete(output_file_name);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            else
                output_file_name = output.file_name;

            // PDF path: XANI encodes the DIB into raw compressed data in memory, and the
            // FB_PDF_FAX_WRITER wraps it as a page.
            if (output.file_type == DOTFAX_IMAGING_FILE_TYPE.PDF)
            {
                IntPtr compressed_dib_ptr = IntPtr.Zero;
                string compression_string = string.Empty;
                FB_PDF_FAX_COMPRESSION pdf_fax_compression = FB_PDF_FAX_COMPRESSION.MH;

                try
                {
                    // Maps the compression to XANI's name for it and to the PDF writer's type. Any
                    // other compression leaves an empty name and the MH type.
                    switch (compression)
                    {
                        case DOTFAX_IMAGING_COMPRESSION_TYPE.MH:
                            compression_string = "G31D";
                            pdf_fax_compression = FB_PDF_FAX_COMPRESSION.MH;
                            break;
                        case DOTFAX_IMAGING_COMPRESSION_TYPE.MR:
                            compression_string = "G32D";
                            pdf_fax_compression = FB_PDF_FAX_COMPRESSION.MR;
                            break;
                        case DOTFAX_IMAGING_COMPRESSION_TYPE.MMR:
                            compression_string = "G4";
                            pdf_fax_compression = FB_PDF_FAX_COMPRESSION.MMR;
                            break;
                        case DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG:
                            compression_string = "JPEG";
                            pdf_fax_compression = FB_PDF_FAX_COMPRESSION.JPEG;
                            break;
                        default:
                            break;
                    }

                    if (0 != (error = anImageLib.XANI.image_save_mem_raw(
                        dib_ptr,
                        ref compressed_dib_ptr,
                        compression_string,
                        output.jpeg_luminance,
                        output.jpeg_chrominance
                    )))
                    {
                        throw_xani_error(
                            DOTFAX_MSG_CLASS.ERR_IMAGE_SAVE_MEMORY_ERROR,
                            error
                        );
                    }

                    // In this branch the page records the output's own compression, not the
                    // fallback chosen above.
                    page.compression_type = output.compression_type;

                    // XANI's memory block is copied into a managed array so that it can be parsed
                    // as a stream; the block itself is freed in the finally below.
                    byte[] compressed_bytes = new byte[
                        XANI.image_mem_size(compressed_dib_ptr)
                    ];

                    Marshal.Copy(
                        compressed_dib_ptr,
                        compressed_bytes,
                        0,
                        compressed_bytes.Length
                    );

                    // The PDF writer is created for the first PDF page and reused, so its file
                    // name is fixed by that first page.
                    if (pdf_fax_writer == null)
                        pdf_fax_writer = new FB_PDF_FAX_WRITER(output_file_name);

                    pdf_fax_writer.start_page(
                        pdf_fax_compression,
                        page.width
                    );

                    // JPEG data goes into the page stream unchanged. Other data is read back as a
                    // TIFF from memory, and the first page's image bytes are passed through
                    // TIFF_FILE.reverse_byte_table, 1024 bytes at a time, before they are written.
                    if (output.compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG)
                        pdf_fax_writer.pdf_writer.stream.Write(compressed_bytes, 0, compressed_bytes.Length);
                    else
                    {
                        TIFF_FILE_READER reader = new TIFF_FILE_READER();

                        try
                        {
                            byte[] buffer = new byte[1024];
                            int count;
                            int index;

                            reader.open(new MemoryStream(compressed_bytes));
                            reader.next_read_page();

                            while ((count = reader.read_image_data(buffer, 0, buffer.Length)) > 0)
                            {
                                for (index = 0; index < count; index++)
                                    buffer[index] = TIFF_FILE.reverse_byte_table[buffer[index]];
                                pdf_fax_writer.pdf_writer.stream.Write(buffer, 0, count);
                            }
                        }
                        finally
                        {
                            reader.close();
                        }
                    }

                    // The page's size and resolution are supplied when the page is closed, after
                    // its image data.
                    pdf_fax_writer.end_page(
                        page.width,
                        page.height,
                        page.x_dpi,
                        page.y_dpi
                    );
                    // With one file per page, the writer is disposed here, so the next page
                    // creates a new one under its own file name.
                    if (output.new_file_per_page)
                    {
                        pdf_fax_writer.Dispose();
                        pdf_fax_writer = null;
                    }
                }
                finally
                {
                    if (compressed_dib_ptr != IntPtr.Zero)
                        anImageLib.XANI.image_mem_free(compressed_dib_ptr);
                }
            }
            else
            {
                // For non-PDF output the format starts as plain "TIF" and is refined below.
                string format;
                switch (compression)
                {
                    default:
                        format = "TIF";
                        break;
                }

                // JPEG_CIELAB411 output is encoded by LEADTOOLS as TifJpeg422 into memory, with
                // the configured quality factor. Those bytes become the image data of a page in
                // this class's own TIFF writer, tagged JPEG_CIELAB411. This branch writes TIFF
                // whatever non-PDF file type is set.
                if (compression == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG_CIELAB411)
                {
                    RasterCodecs codecs = new RasterCodecs();
                    RasterImage img = RasterImage.FromDib(dib_ptr);
                    MemoryStream ms = new MemoryStream();
                    codecs.Options.Jpeg.Save.QualityFactor = output.leadtools_quality_factor;                    
                    codecs.Save(img, ms, RasterImageFormat.TifJpeg422, output.bits_per_pixel);

                    // The TIFF writer is created on the first such page and reused. It appends to
                    // an existing file when append_to_existing_output is set, and otherwise
                    // creates the file.
                    if (tiff_file_writer == null)
                    {
                        tiff_file_writer = new TIFF_FILE_WRITER();
                        if (output.append_to_existing_output)
                            tiff_file_writer.open_append(output_file_name);
                        else
                            tiff_file_writer.create(output_file_name);
                    }

                    // The page is described by the current width, output bit depth and resolution,
                    // plus two fixed text strings.
                    TIFF_PAGE output_page = new TIFF_PAGE(
                        TIFF_UTIL_COMPRESSION.JPEG_CIELAB411,
                        (UInt32) page.width,
                        (UInt32) output.bits_per_pixel,
                        (UInt32) page.x_dpi,
                        (UInt32) page.y_dpi,
                        "TalriVia",
                        "Copyright (c) 2013 TalriVia Inc."
                    );

                    tiff_file_writer.start_write_page(output_page);
                    // GetBuffer returns the stream's internal array, which can be longer than the
                    // data, so ms.Length bounds the write.
                    tiff_file_writer.write_image_data(ms.GetBuffer(), 0, (int) ms.Length);
                    // The height is only given when the page is closed, after its data.
                    tiff_file_writer.end_write_page((UInt32) page.height);

                    if (output.new_file_per_page)
                    {
                        tiff_file_writer.close();
                        tiff_file_writer = null;
                    }
                }
                else
                {
                    // JPEG files use "JPEG". TIFF files pick a fax or JPEG TIFF format from the
                    // compression, and any other compression keeps plain "TIF". Every other file
                    // type throws.
                    if (output.file_type == DOTFAX_IMAGING_FILE_TYPE.JPEG)
                        format = "JPEG";
                    else if (output.file_type == DOTFAX_IMAGING_FILE_TYPE.TIFF)
                    {
                        switch (compression)
                        {
                            case DOTFAX_IMAGING_COMPRESSION_TYPE.MH:
                                format = "TIFG31D";
                                break;
                            case DOTFAX_IMAGING_COMPRESSION_TYPE.MR:
                                format = "TIFG32D";
                                break;
                            case DOTFAX_IMAGING_COMPRESSION_TYPE.MMR:
                                format = "TIFG4";
                                break;
                            case DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG:
                                format = "TIFJ7";
                                break;

                        }
                    }
                    else
                        FB_EXCEPTION.throw_fb_exception(
                            DOTFAX_MSG_CLASS.ERR_IMAGE_INVALID_OUTPUT_FILE_TYPE
                        );

                    // The append argument is fixed at 1, so pages accumulate in the same file.
                    // Starting a fresh file relies on the deletes in init_convert_output and
                    // above.
                    if (0 != (error = XANI.image_save_file_ex(
                        dib_ptr,
                        output_file_name,
                        format,
                        1, // Append
                        output.jpeg_luminance,
                        output.jpeg_chrominance,
                        page.x_dpi,
                        page.y_dpi
                    )))
                    {
                        throw_xani_error(
                            DOTFAX_MSG_CLASS.ERR_IMAGE_SAVE_ERROR,
                            error
                        );
                    }
                }

                // The page records the compression actually chosen, including the fallback from
                // the page itself.
                page.compression_type = compression;
            }
        }

        private void init_convert_output(
            DOTFAX_IMAGING_OUTPUT output,
            DOTFAX_IMAGING_GET_OUTPUT_FILE_NAME_CALLBACK get_output_file_name_callback
        )
        {
            // Clears the cached name so the callback is asked again. A fixed single output file is
            // deleted up front when not appending; with a callback, compress_page does the delete
            // instead.
            multi_page_file_name = null;

            if (!output.append_to_existing_output &&
                !string.IsNullOrEmpty(output.file_name) &&
                !output.new_file_per_page &&
                get_output_file_name_callback == null)
            {
                try
                {
                    File.Delete(output.file_name);
                }
                catch
                {
                }
            }
        }

        void codecs_LoadImage(object sender, CodecsLoadImageEventArgs e)
        {
            // Adds the rows reported by each LoadImage event of the current JPEG load.
            jpeg_line_count += e.Lines;
        }

        private int _convert_images(
            DOTFAX_IMAGING_ACTIONS actions,
            DOTFAX_IMAGING_INPUT[] inputs,
            DOTFAX_IMAGING_OUTPUT output,
            DOTFAX_IMAGING_GET_OUTPUT_FILE_NAME_CALLBACK get_output_file_name_callback
        )
        {
            // Runs up to two passes. The conversion pass runs when the convert or prepended-header
            // flag is set. The separate-header pass runs when its flag is set and writes one
            // header page per output page. output.page_number is both the first page to write
            // (1-based) and the running page counter. Input pages before it are loaded or counted
            // and then skipped.
            int error;
            
            // Counts input pages across all inputs, from 1. Example: with output.page_number 3,
            // input pages 1 and 2 are skipped. Page 3 is written, and then both counters are 4, so
            // every later page is written.
            int input_page_number = 1;
            int pages_to_convert = 0;
            int pages_converted = 0;
            
            TIFF_FILE_READER tiff_reader = null;
            RasterImage leadtools_image = null;

            // These flags let process_page fill zero fields for each page and the finally block
            // put the zeros back.
            output_width_zero = (output.width == 0);
            output_x_dpi_zero = (output.x_dpi == 0);
            output_y_dpi_zero = (output.y_dpi == 0);
            output_bits_per_pixel_zero = (output.bits_per_pixel == 0);

            this.actions = actions;

            if (output.file_type == DOTFAX_IMAGING_FILE_TYPE.NONE)
                output.file_type = DOTFAX_IMAGING_FILE_TYPE.TIFF;

            if (!output.no_page_header)
            {
                if ((page_header = output.page_header) == null)
                    page_header = new DOTFAX_IMAGING_PAGE_HEADER();
            }

            if (output.page_number == 0)
                output.page_number = 1;

            // Keeps the starting page number so that the separate-header pass can restart
            // numbering from it.
            pages_to_convert = output.page_number;

            RasterCodecs codecs;

            try
            {
                if (0 != (actions &
                    (DOTFAX_IMAGING_ACTIONS.CONVERT_INPUT_MASK |
                    DOTFAX_IMAGING_ACTIONS.CONVERT_WITH_PREPENDED_PAGE_HEADERS_MASK)
                    ))
                {
                    init_convert_output(output, get_output_file_name_callback);

                    foreach (DOTFAX_IMAGING_INPUT input in inputs)
                    {
                        Int32 page_number = 0;
                        bool bail = false;

                        // A TIFF reader belongs to one input file, so it is closed before the next
                        // input begins.
                        if (tiff_reader != null)
                        {
                            tiff_reader.close();
                            tiff_reader = null;
                        }

                        // Reads the pages of one input. bail ends the loop after a single-page
                        // input (an EMF, or a JPEG that is not inside a TIFF). break leaves the
                        // loop when the file has no more pages.
                        do
                        {
                            // The previous page's DIB is freed before the next load replaces the
                            // handle.
                            if (dib_ptr != IntPtr.Zero)
                            {
                                XANI.image_dib_free(dib_ptr);
                                dib_ptr = IntPtr.Zero;
                            }

                            if (input.file_type == DOTFAX_IMAGING_FILE_TYPE.EMF)
                            {
                                // An EMF counts as one input page. If it comes before the start
                                // page, break skips the whole file.
                                if (input_page_number++ < output.page_number)
                                    break;

                                byte[] b = File.ReadAllBytes(input.file_name);
                                // The stream is created writable because load_emf passes it to
                                // remove_anti_alias_from_emf for bilevel output.
                                load_emf(new MemoryStream(b, true), input, output);
                                bail = true;
                                break;
                            }
                            else
                            {
                                // JPEG_CIELAB411 input is decoded by LEADTOOLS with a fresh codecs
                                // object for each page. LoadCorrupted lets damaged data load, and
                                // the LoadImage handler counts the rows that were actually
                                // decoded.
                                if (input.compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG_CIELAB411)
                                {
                                    codecs = new RasterCodecs();
                                    jpeg_line_count = 0;
                                    codecs.Options.Load.LoadCorrupted = true;
                                    codecs.LoadImage += new EventHandler<CodecsLoadImageEventArgs>(codecs_LoadImage);

                                    if (input.file_type == DOTFAX_IMAGING_FILE_TYPE.TIFF)
                                    {
                                        // The TIFF reader is opened on this input's first page and
                                        // then kept, so each next_read_page call moves forward
                                        // through the same file.
                                        if (tiff_reader == null)
                                        {
                                            tiff_reader = new TIFF_FILE_READER();
                                            tiff_reader.open(input.file_name);
                                        }

                                        if (!tiff_reader.next_read_page())
                                            break;

                                        // continue jumps to the loop test, where bail is still
                                        // false, so the next page is read without decoding this
                                        // one.
                                        if (input_page_number++ < output.page_number)
                                            continue;

                                        // The page's whole image data is read into memory and
                                        // loaded by LEADTOOLS as a standalone image.
                                        byte[] ba = new byte[tiff_reader.page.image_byte_count];
                                        tiff_reader.read_image_data(ba, 0, ba.Length);
                                        MemoryStream ms = new MemoryStream(ba);
                                        leadtools_image = codecs.Load(ms);
                                    }
                                    else
                                    {
                                        // A JPEG that is not inside a TIFF is one page, so the
                                        // loop ends after it.
                                        if (input_page_number++ < output.page_number)
                                            break;

                                        leadtools_image = codecs.Load(input.file_name);
                                        bail = true;
                                    }

                                    // When fewer rows were decoded than the image height, the rows
                                    // below are set to white through a region fill. Example:
                                    // height 2200 with 1800 rows decoded fills a rectangle from
                                    // row 1800 that is 400 rows tall.
                                    if (leadtools_image.Height != jpeg_line_count)
                                    {
                                        System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(
                                            0,
                                            jpeg_line_count,
                                            leadtools_image.Width,
                                            leadtools_image.Height - jpeg_line_count
                                        );
                                        leadtools_image.AddRectangleToRegion(
                                            null,
                                            rectangle,
                                            RasterRegionCombineMode.Set
                                        );
                                        FillCommand fill_command = new FillCommand(
                                            new RasterColor(Color.White)
                                        );
                                        fill_command.Run(leadtools_image);
                                        leadtools_image.MakeRegionEmpty();
                                    }

                                    // The LEADTOOLS image is converted to a DIB that dib_ptr takes
                                    // over. The image and codecs are then disposed, and the image
                                    // field is cleared so the finally block does not dispose it
                                    // again.
                                    dib_ptr = leadtools_image.ToDib(RasterConvertToDibType.BitmapInfoHeader);
                                    leadtools_image.Dispose();
                                    leadtools_image = null;
                                    codecs.Dispose();
                                }
                                else
                                {
                                    // Other inputs are loaded by XANI. page_number is this input's
                                    // 0-based page index, passed before it is incremented.
                                    if (0 != (error = XANI.image_load_file(
                                        input.file_name,
                                        page_number++,
                                        ref dib_ptr
                                    )))
                                    {
                                        // Running past the last page ends this input normally; any
                                        // other error throws.
                                        if (error == XANI_ERROR_NO_MORE_PAGES)
                                            break;

                                        throw_xani_error(
                                            DOTFAX_MSG_CLASS.ERR_IMAGE_LOAD_ERROR,
                                            error
                                        );

                                        break;
                                    }
                                    // Here the page is skipped only after it has been loaded, and
                                    // its DIB is freed at the top of the next round.
                                    if (input_page_number++ < output.page_number)
                                        continue;
                                }
                            }

                            // The page description is rebuilt from the DIB header. Pixels per
                            // metre become dpi by multiplying by 0.0254 and rounding: 7874 gives
                            // 199.99, which rounds to 200. A value of 0 gives dpi 0, which the
                            // page constructor replaces with the other axis's value, or with 200.
                            XBMI dib_info = new XBMI();

                            XANI.image_dib_info(
                                dib_ptr,
                                ref dib_info
                            );

                            page = new DOTFAX_IMAGING_PAGE(
                                DOTFAX_IMAGING_COMPRESSION_TYPE.UNKNOWN,
                                dib_info.biBitCount,
                                dib_info.biWidth,
                                dib_info.biHeight,
                                (int) (Math.Floor((dib_info.biXPelsPerMeter * 254.0 / 10000.0) + 0.5)),
                                (int)(Math.Floor((dib_info.biYPelsPerMeter * 254.0 / 10000.0) + 0.5))
                            );

                            process_page(
                                output
                            );

                            compress_page(
                                output,
                                get_output_file_name_callback,
                                false
                            );

                            // The output page number is advanced for every page written, so it
                            // continues across inputs and feeds the header and file name callback.
                            output.page_number++;
                            pages_converted++;

                            // Reaching max_pages_to_convert (0 means no limit) leaves the page
                            // loop; the same test after the loop then leaves the input loop.
                            if (output.max_pages_to_convert != 0 &&
                                pages_converted >= output.max_pages_to_convert)
                            {
                                break;
                            }
                        }
                        while (!bail);

                        if (output.max_pages_to_convert != 0 &&
                            pages_converted >= output.max_pages_to_convert)
                        {
                            break;
                        }
                    }
                }

                // The TIFF writer is closed after the conversion pass. The PDF writer stays open
                // until Dispose.
                if (tiff_file_writer != null)
                {
                    tiff_file_writer.close();
                    tiff_file_writer = null;
                }

                // Separate-header pass: numbering restarts at the start page, and one header page
                // is built for each page up to output.page_count, subject to max_pages_to_convert.
                // doing_header true is passed to the name callback for these pages.
                if ((actions & DOTFAX_IMAGING_ACTIONS.CREATE_SEPARATE_PAGE_HEADERS_MASK) != 0)
                {
                    // The cached file name is reset here, so the callback is asked again for the
                    // header output.
                    init_convert_output(output, get_output_file_name_callback);

                    pages_converted = 0;

                    output.page_number = pages_to_convert;

                    while ((output.max_pages_to_convert == 0 ||
                        pages_converted < output.max_pages_to_convert) &&
                        output.page_number <= output.page_count)
                    {
                        // Zero output fields get fixed defaults for header pages: width 1728,
                        // 200x200 dpi, 1 bpp. Fields that were 0 at the start are set back to 0 in
                        // the finally block.
                        if (output.width == 0)
                            output.width = 1728;
                        if (output.x_dpi == 0)
                            output.x_dpi = 200;
                        if (output.y_dpi == 0)
                            output.y_dpi = 200;
                        if (output.bits_per_pixel == 0)
                            output.bits_per_pixel = 1;

                        if (dib_ptr != IntPtr.Zero)
                        {
                            XANI.image_dib_free(dib_ptr);
                            dib_ptr = IntPtr.Zero;
                        }

                        // The header DIB becomes the current DIB, and its description replaces
                        // page, so compress_page writes the header with its own size.
                        dib_ptr = page_header.create_page_header(
                            output,
                            output.page_number,
                            output.header_date_time,
                            output.bits_per_pixel == 1,
                            out page
                        );

                        check_and_resize(
                            page,
                            output,
                            ref dib_ptr
                        );

                        compress_page(
                            output,
                            get_output_file_name_callback,
                            true
                        );

                        pages_converted++;
                        output.page_number++;
                    }
                }
            }
            finally
            {
                // Cleans up what an exception may have left open and restores the output fields
                // that were 0 when the run began.
                if (leadtools_image != null)
                    leadtools_image.Dispose();
                if (tiff_reader != null)
                    tiff_reader.close();
                if (output_width_zero)
                    output.width = 0;
                if (output_x_dpi_zero)
                    output.x_dpi = 0;
                if (output_y_dpi_zero)
                    output.y_dpi = 0;
                if (output_bits_per_pixel_zero)
                    output.bits_per_pixel = 0;
            }

            // When the header pass runs, this is the number of header pages written, because the
            // counter is reset for that pass.
            return pages_converted;
        }

        public static int convert_images(
            DOTFAX_IMAGING_ACTIONS actions,
            DOTFAX_IMAGING_INPUT[] inputs,
            DOTFAX_IMAGING_OUTPUT output,
            DOTFAX_IMAGING_GET_OUTPUT_FILE_NAME_CALLBACK get_output_file_name_callback
        )
        {
            // Each call uses its own instance, so the DIB, page state and writers are not shared
            // between calls. Dispose closes any writer still open and frees the last DIB, even if
            // conversion throws.
            DOTFAX_IMAGING instance = new DOTFAX_IMAGING();
            int pages_converted = 0;

            try
            {
                pages_converted = instance._convert_images(
                    actions,
                    inputs,
                    output,
                    get_output_file_name_callback
                );
            }
            finally
            {
                instance.Dispose();
            }

            return pages_converted;
        }

        private static bool
        conversion_required(
            DOTFAX_IMAGING_INPUT input,
            DOTFAX_IMAGING_OUTPUT output
        )
        {
            // Reports whether a page needs conversion. It does when bit depth or width differs,
            // either dpi differs by more than 5, JPEG would become non-JPEG, compression is NONE,
            // the input is an EMF, or the page is split into several strips. Example: input
            // 204x196 against output 200x200 differs by 4 on each axis, so dpi alone does not
            // require it.
            if (output.bits_per_pixel != input.bits_per_pixel ||
                output.width != input.width ||
                Math.Abs(output.x_dpi - input.x_dpi) > 5 ||
                Math.Abs(output.y_dpi - input.y_dpi) > 5 ||
                (input.compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG && output.compression_type != DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG) ||
                input.compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.NONE ||
                input.file_type == DOTFAX_IMAGING_FILE_TYPE.EMF ||
                (input.rows_per_strip != 0 && input.rows_per_strip != input.height))
            {
                return true;
            }

            return false;
        }

        public static DOTFAX_IMAGING_ACTIONS
        count_pages_and_get_actions(
            DOTFAX_IMAGING_INPUT[] inputs,
            DOTFAX_IMAGING_OUTPUT output
        )
        {
            // Chooses the header mode and decides whether inputs need converting, counting pages
            // as it goes. Output that is colour or greyscale (more than 1 bpp), or PDF, gets
            // headers prepended inside each page. Bilevel TIFF or JPEG output gets separate header
            // pages. Scrambling forces conversion.
            DOTFAX_IMAGING_ACTIONS actions = (DOTFAX_IMAGING_ACTIONS) 0;

            // Only the output count is reset here; each input's page_count is added to from its
            // current value.
            output.page_count = 0;
            if (!output.no_page_header)
            {
                if (output.bits_per_pixel > 1 || output.file_type == DOTFAX_IMAGING_FILE_TYPE.PDF)
                    actions |= DOTFAX_IMAGING_ACTIONS.CONVERT_WITH_PREPENDED_PAGE_HEADERS_MASK;
                else
                    actions |= DOTFAX_IMAGING_ACTIONS.CREATE_SEPARATE_PAGE_HEADERS_MASK;
            }
            if (output.scramble)
                actions |= DOTFAX_IMAGING_ACTIONS.CONVERT_INPUT_MASK;

            foreach (DOTFAX_IMAGING_INPUT input in inputs)
            {
                // An EMF counts as one page and is always converted, since it has to be rendered.
                if (input.file_type == DOTFAX_IMAGING_FILE_TYPE.EMF)
                {
                    output.page_count++;
                    input.page_count = 1;
                    actions |= DOTFAX_IMAGING_ACTIONS.CONVERT_INPUT_MASK;
                }
                else
                {
                    TIFF_FILE_READER tiff_file_reader = new TIFF_FILE_READER();

                    try
                    {
                        tiff_file_reader.open(input.file_name);

                        Int32 page_number = 0;

                        while (tiff_file_reader.next_read_page())
                        {
                            page_number++;
                            output.page_count++;
                            input.page_count++;

                            // Each TIFF page is described from its tags for the conversion test.
                            // The page constructor replaces a missing dpi with the other axis's
                            // value, or with 200.
                            DOTFAX_IMAGING_INPUT page_input = new DOTFAX_IMAGING_INPUT(
                                null,
                                DOTFAX_IMAGING_FILE_TYPE.TIFF,
                                DOTFAX_IMAGING_COMPRESSION_TYPE.UNKNOWN,
                                (int)tiff_file_reader.page.bits_per_pixel,
                                (int)tiff_file_reader.page.width,
                                (int)tiff_file_reader.page.length,
                                (int)tiff_file_reader.page.dpi_x,
                                (int)tiff_file_reader.page.dpi_y
                            );

                            // rows_per_strip comes from the first ROWS_PER_STRIP entry's
                            // value_offset field; if there is no such entry, it stays 0.
                            foreach (TIFF_IFD_ENTRY ce in tiff_file_reader.page.ifd_entry_list)
                            {
                                if (ce.tag == TIFF_UTIL_TAG.ROWS_PER_STRIP)
                                {
                                    page_input.rows_per_strip = (int)ce.value_offset;
                                    break;
                                }
                            }

                            // Only the three fax encodings are mapped. Any other compression stays
                            // UNKNOWN.
                            switch (tiff_file_reader.page.compression)
                            {
                                case TIFF_UTIL_COMPRESSION.MH:
                                    page_input.compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MH;
                                    break;
                                case TIFF_UTIL_COMPRESSION.MR:
                                    page_input.compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MR;
                                    break;
                                case TIFF_UTIL_COMPRESSION.MMR:
                                    page_input.compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MMR;
                                    break;
                                default:
                                    break;

                            }                            

                            if (conversion_required(page_input, output))
                                actions |= DOTFAX_IMAGING_ACTIONS.CONVERT_INPUT_MASK;
                        }
                    }
                    catch
                    {
                        // If opening or reading fails, one more page is counted for the input, on
                        // top of any counted before the failure, and conversion is forced.
                        output.page_count++;
                        input.page_count++;
                        actions |= DOTFAX_IMAGING_ACTIONS.CONVERT_INPUT_MASK;
                    }
                    finally
                    {
                        tiff_file_reader.close();
                    }
                }
            }

            return actions;
        }

        public static void
        get_dotfax_imaging_from_fax_image_types(
            FAX_IMAGE_TYPES image_types,
            out DOTFAX_IMAGING_COMPRESSION_TYPE compression_type,
            out int width,
            out int x_dpi,
            out int y_dpi,
            out int bits_per_pixel
        )
        {
            // Starts from width 1728, 200x200 dpi and 1 bpp. The compression is the first flag
            // found in this order: JPEG, JBIG, MMR, MR, MH. Example: MMR with 200X200 gives MMR,
            // 1728, 200x200, 1 bpp.
            width = 1728;
            x_dpi = 200;
            y_dpi = 200;
            bits_per_pixel = 1;

            // JPEG gives 24 bpp when the colour format flag is set, and 8 bpp otherwise.
            if ((image_types & FAX_IMAGE_TYPES.SND_IF_JPEG_ENC) != 0)
            {
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG_CIELAB411;
                if ((image_types & FAX_IMAGE_TYPES.SND_IF_LATIN_COLOR_FORMAT) != 0)
                    bits_per_pixel = 24;
                else
                    bits_per_pixel = 8;
            }
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_JBIG_ENC) != 0)
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.JBIG;
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_MMR_ENC) != 0)
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MMR;
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_MR_ENC) != 0)
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MR;
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_T4_1D_ENC) != 0)
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.MH;
            else
                compression_type = DOTFAX_IMAGING_COMPRESSION_TYPE.UNKNOWN;

            // The 600X600 flag gives 2592 wide at 300x300, and the 800X800 flag gives 3456 wide at
            // 400x400. The 400X400 flag raises only y to 400. Without any of these flags or
            // 200X200, y drops to 100.
            if ((image_types & FAX_IMAGE_TYPES.SND_IF_600X600_RES) != 0)
            {
                width = 2592;
                x_dpi = 300;
                y_dpi = 300;
            }
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_800X800_RES) != 0)
            {
                width = 3456;
                x_dpi = 400;
                y_dpi = 400;
            }
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_400X400_RES) != 0)
                y_dpi = 400;
            else if ((image_types & FAX_IMAGE_TYPES.SND_IF_200X200_RES) == 0)
                y_dpi = 100;
        }
        
        public static FAX_IMAGE_TYPES
        get_fax_image_types_from_dotfax_imaging(
            DOTFAX_IMAGING_COMPRESSION_TYPE compression_type,
            int width,
            int x_dpi,
            int y_dpi,
            int bits_per_pixel
        )
        {
            // Reverse of the mapping above, driven by the x/y dpi ratio. Examples: 200x100 gives
            // 2.0, the R8 flag. 200x400 gives 0.5, the 400X400 flag. 200x200 gives the 200X200
            // flag. 300x200 gives 1.5 and throws. y_dpi 0 gives an infinite ratio, and both 0 give
            // NaN; both throw.
            FAX_IMAGE_TYPES image_types = (FAX_IMAGE_TYPES) 0;

            float aspect_ratio = (float)x_dpi / (float)y_dpi;

            // A compression other than the ones listed (UNKNOWN, NONE) adds no encoding flag.
            if (compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG ||
                compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG_CIELAB411)
            {
                image_types = FAX_IMAGE_TYPES.SND_IF_JPEG_ENC;
                if (bits_per_pixel > 8)
                    image_types |= FAX_IMAGE_TYPES.SND_IF_LATIN_COLOR_FORMAT;
            }
            else if (compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.JBIG)
                image_types = FAX_IMAGE_TYPES.SND_IF_JBIG_ENC;
            else if (compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.MMR)
                image_types = FAX_IMAGE_TYPES.SND_IF_MMR_ENC;
            else if (compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.MR)
                image_types = FAX_IMAGE_TYPES.SND_IF_MR_ENC;
            else if (compression_type == DOTFAX_IMAGING_COMPRESSION_TYPE.MH)
                image_types = FAX_IMAGE_TYPES.SND_IF_T4_1D_ENC;

            // The two wide page widths are checked first and must be close to square. Any other
            // width is classified only by its ratio.
            if (width == 3456)
            {
                if (aspect_ratio < 0.9 || aspect_ratio > 1.1)
                    FB_EXCEPTION.throw_fb_exception(
                        DOTFAX_MSG_CLASS.ERR_TIFF_UTIL_INVALID_COMPRESSION_ARGUMENT
                    );
                image_types |= FAX_IMAGE_TYPES.SND_IF_800X800_RES;
            }
            else if (width == 2592)
            {
                if (aspect_ratio < 0.9 || aspect_ratio > 1.1)
                    FB_EXCEPTION.throw_fb_exception(
                        DOTFAX_MSG_CLASS.ERR_TIFF_UTIL_INVALID_COMPRESSION_ARGUMENT
                    );
                image_types |= FAX_IMAGE_TYPES.SND_IF_600X600_RES;
            }
            else if (aspect_ratio > 0.4 && aspect_ratio < 0.6)
                image_types |= FAX_IMAGE_TYPES.SND_IF_400X400_RES;
            else if (aspect_ratio > 1.9)
            {
                if (aspect_ratio > 2.1)
                    FB_EXCEPTION.throw_fb_exception(
                        DOTFAX_MSG_CLASS.ERR_TIFF_UTIL_INVALID_COMPRESSION_ARGUMENT
                    );
                image_types |= FAX_IMAGE_TYPES.SND_IF_R8_RES;
            }
            else if (aspect_ratio > 0.9 && aspect_ratio < 1.1)
                image_types |= FAX_IMAGE_TYPES.SND_IF_200X200_RES;
            else
                FB_EXCEPTION.throw_fb_exception(
                    DOTFAX_MSG_CLASS.ERR_TIFF_UTIL_INVALID_COMPRESSION_ARGUMENT
                );

            return image_types;
        }

        public static FAX_IMAGE_TYPES
        get_fax_image_types_from_dotfax_imaging_page(
            DOTFAX_IMAGING_PAGE page
        )
        {
            // Classifies an imaging page by its own compression, width, resolution and bit depth.
            return get_fax_image_types_from_dotfax_imaging(
                page.compression_type,
                page.width,
                page.x_dpi,
                page.y_dpi,
                page.bits_per_pixel
            );
        }

        public static FAX_IMAGE_TYPES
        get_fax_image_types_from_tiff_page(
            TIFF_PAGE tiff_page
        )
        {
            DOTFAX_IMAGING_COMPRESSION_TYPE compression;

            // Maps the TIFF compression to the imaging enum. Any compression without a match
            // becomes UNKNOWN and adds no encoding flag.
            switch (tiff_page.compression)
            {
                case TIFF_UTIL_COMPRESSION.MMR:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.MMR;
                    break;
                case TIFF_UTIL_COMPRESSION.MR:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.MR;
                    break;
                case TIFF_UTIL_COMPRESSION.MH:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.MH;
                    break;
                case TIFF_UTIL_COMPRESSION.JPEG:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG;
                    break;
                case TIFF_UTIL_COMPRESSION.JPEG_CIELAB411:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.JPEG_CIELAB411;
                    break;
                default:
                    compression = DOTFAX_IMAGING_COMPRESSION_TYPE.UNKNOWN;
                    break;
            }

            return get_fax_image_types_from_dotfax_imaging(
                compression,
                (int)tiff_page.width,
                (int)tiff_page.dpi_x,
                (int)tiff_page.dpi_y,
                tiff_page.bits_per_pixel
            );
        }

        public static string get_ocr_text_from_page(
            string file_name,
            int page_number,
            int x,
            int y,
            int width,
            int height
        )
        {
            // OCRs a rectangle of one page of an image file and returns the text. page_number is
            // 1-based and is passed to XANI as 0-based.
            int error;
            IntPtr page_dib_ptr = IntPtr.Zero;
            // The builder's capacity, 4096, is passed as the maximum text length XANI may write.
            StringBuilder sb = new StringBuilder(4096);

            try
            {
                if (0 != (error = XANI.image_load_file(
                    file_name,
                    page_number - 1,
                    ref page_dib_ptr
                )))
                {
                    throw_xani_error(
                        DOTFAX_MSG_CLASS.ERR_IMAGE_LOAD_ERROR,
                        error
                    );
                }

                // The zone is given by inclusive corners. Example: x 100 with width 50 covers
                // columns 100 to 149.
                if (0 != (error = XANI.image_ocr_zone(
                    page_dib_ptr,
                    x,
                    y,
                    x + width - 1,
                    y + height - 1,
                    sb,
                    sb.Capacity
                )))
                {
                    throw_xani_error(
                        DOTFAX_MSG_CLASS.ERR_IMAGE_OCR_ERROR,
                        error
                    );
                }
            }
            finally
            {
                // The page DIB is freed whether the load or the OCR throws.
                if (page_dib_ptr != IntPtr.Zero)
                {
                    XANI.image_dib_free(page_dib_ptr);
                    page_dib_ptr = IntPtr.Zero;
                }
            }

            return sb.ToString();
        }
    }
}
