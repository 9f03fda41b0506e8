/*
 * Runs one fax port's send and receive sessions and passes each page between the application's
 * callbacks and the session, reformatting images through the native converter when the negotiated
 * image type differs from the page's type. Direct and porta-fax ports are driven by their driver,
 * which calls send_fax or receive_fax as a process callback. Net ports, which have neither, run
 * those methods on their own thread, which an AutoResetEvent wakes. start_send or start_receive
 * stores the callbacks and clears fax_all_done. The session loops until still_active reports
 * false, and fax_done then ends it and returns the port to its free list. The mode flags are
 * shared between threads and changed under lock(this).
 */
using System.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /****************************/
    /* INIT OUTPUT CALLBACK ONLY FOR EXE'S! */
    public delegate void DOTFAX_COMMUNICATOR_INIT_OUTPUT_CALLBACK( string str );

    /****************************/
    /* INIT DONE CALLBACK ONLY FOR EXE'S! */
    public delegate void DOTFAX_COMMUNICATOR_INIT_DONE_CALLBACK( FB_ERROR fb_error );

    /* AVAILABLE SEND PORTS CALLBACK */
    public delegate void DOTFAX_COMMUNICATOR_AVAILABLE_SEND_PORTS_CALLBACK();

    /****************************/
    /* START RECEIVE CALLBACK */

    /* starting to receive a fax on a port */
    public delegate bool DOTFAX_COMMUNICATOR_START_RECEIVE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, out Object app_object, out DOTFAX_ACCEPT_RECEIVE accept_receive, out DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done_callback, out DOTFAX_COMMUNICATOR_DEBUG_CALLBACK debug_callback, out DOTFAX_COMMUNICATOR_START_RECEIVE_PAGE_CALLBACK start_receive_page_callback, out DOTFAX_COMMUNICATOR_WRITE_RECEIVE_PAGE_IMAGE_CALLBACK write_receive_page_image_callback );

    /* start receiving a page on a port: fax_image_types = the exact image types of the page */
    public delegate void DOTFAX_COMMUNICATOR_START_RECEIVE_PAGE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, FAX_IMAGE_TYPES fax_image_types );

    /// <summary>
    /// A flags enum, so values combine. process_thread_func acts on CLOSE, RESET, SENDING and
    /// RECEIVING, open and insert_in_capable_list test FAX_IN and FAX_OUT, and fax_done clears
    /// RESET, RECEIVING and SENDING.
    /// </summary>
    [Flags]
    public enum DOTFAX_COMMUNICATOR_PORT_MODE
    {
        CLOSE = 1, /* the port is closing, (so the sending or receiving thread should exit) */
        RESET = 2,  /* an error occurred, or the port is being aborted. Exit the sending or receiving thread.  */
        /// <summary>
        /// FAX_IN and FAX_OUT give the port's direction capability; a FAX_OUT port counts toward
        /// DOTFAX_COMMUNICATOR.available_send_port_count.
        /// </summary>
        FAX_IN = 4,
        FAX_OUT = 8,
        /// <summary>
        /// RECEIVING and SENDING mark pending or running work; process_thread_func checks SENDING
        /// first if both are set.
        /// </summary>
        RECEIVING = 16,
        SENDING = 32
    };

    /// <summary>
    /// Returns false when no page follows. A header_image_types of 0 means the page has no header,
    /// and check_and_send_page then sends the page alone.
    /// </summary>
    public delegate bool DOTFAX_COMMUNICATOR_START_SEND_PAGE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, out FAX_IMAGE_TYPES header_image_types, out FAX_IMAGE_TYPES page_image_types );
    /// <summary>
    /// Fills buffer and returns the number of bytes written to it; 0 ends the header input of the
    /// converter.
    /// </summary>
    public delegate uint DOTFAX_COMMUNICATOR_READ_SEND_HEADER_IMAGE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, byte[] buffer );
    /// <summary>
    /// Fills buffer and returns the byte count; send_page stops reading when it returns 0, and the
    /// converter sees 0 as end of input.
    /// </summary>
    public delegate uint DOTFAX_COMMUNICATOR_READ_SEND_PAGE_IMAGE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, byte[] buffer );
    /// <summary>
    /// Receives session, SHOW and exception text; the callers swallow any exception it throws.
    /// </summary>
    public delegate void DOTFAX_COMMUNICATOR_DEBUG_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port, string debug_str );
    /// <summary>
    /// Called once per session from fax_done, after fax_all_done is set and before the session
    /// closes, so fb_error and the caller id fields are still filled in.
    /// </summary>
    public delegate void DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK( DOTFAX_COMMUNICATOR_PORT dotfax_communicator_port );
    public delegate void DOTFAX_COMMUNICATOR_GLOBAL_DEBUG_CALLBACK( string debug_str );

    /// <summary>
    /// One fax channel. The application reads the public fields from its callbacks, and the
    /// internal fields hold the driver objects, the session and the application callbacks for the
    /// current fax.
    /// </summary>
    public class DOTFAX_COMMUNICATOR_PORT
    {
        //
        // Variables for application to modify.
        //

        // application object allocated at start of incoming session and then freed on fax done callback.
        public Object app_object;
        
        // refer to DOTFAX_COMMUNICATOR_PORT_MODE above.
        public DOTFAX_COMMUNICATOR_PORT_MODE mode;

        // Driver name of the port (e.g. "Brooktrout Technology TR1034+ API" or PortaFax Server).
        public string driver_name;

        // Port name of the port (e.g. "bspi0", "bspi1", "bspi2" for Brooktrout TR1034+ fax boards or "VOIP:203.0.113.4" for Dotfax server ).
        public string port_name;

        // unmanaged port for all ports:
        public DOTFAX_PORT dotfax_port;

        // True for net ports:
        public bool is_net_port;

        // set in call of status changed callback:
        public FB_ERROR fb_error;
        /// <summary>
        /// Always set together with fb_error, from the same error number, and only while fb_error
        /// is null, so the first error recorded in a session is the one kept.
        /// </summary>
        public FB_SEND_ERROR_TYPE send_error_type; 

        // set in call of status changed callback when waiting to send page data:
        public uint audio_read_buffer_count;

        // set in call of status changed callback when waiting to send page data.
        // percent complete of page size.
        public uint page_percent_complete;

        // set in call of read/write page callback:
        public String pre_filtered_received_caller_id;
        /// <summary>
        /// fax_done copies both values from session.filters just before closing the session, so
        /// they stay readable in the fax done callback.
        /// </summary>
        public String pre_filtered_did_received_dial_number;

 
        //
        // Variable for private internal use only.
        //

        internal DOTFAX_DIRECT_PORT direct_port;
        /// <summary>
        /// With direct_port, chooses the driver path in start_send; open treats the port as a net
        /// port when both are null.
        /// </summary>
        internal DOTFAX_PORTA_FAX dotfax_porta_fax;

        /// <summary>
        /// Handed to session.accept_receive when receive_fax answers the call.
        /// </summary>
        internal DOTFAX_ACCEPT_RECEIVE accept_receive;

        /// <summary>
        /// The running session; fax_done closes it and sets it to null, so it is null between
        /// faxes.
        /// </summary>
        internal DOTFAX_SESSION session;

        /// <summary>
        /// Application callbacks for the current fax; start_send replaces them for each send.
        /// </summary>
        internal DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK status_changed_callback;
        internal DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done_callback;
        internal DOTFAX_COMMUNICATOR_DEBUG_CALLBACK debug_callback;
        internal DOTFAX_COMMUNICATOR_START_SEND_PAGE_CALLBACK start_send_page_callback;
        internal DOTFAX_COMMUNICATOR_READ_SEND_HEADER_IMAGE_CALLBACK read_send_header_image_callback;
        internal DOTFAX_COMMUNICATOR_READ_SEND_PAGE_IMAGE_CALLBACK read_send_page_image_callback;
        /// <summary>
        /// Receive page callbacks; receive_fax calls start_receive_page once per page, then the
        /// write callback per chunk and once more with null data to end the page.
        /// </summary>
        internal DOTFAX_COMMUNICATOR_START_RECEIVE_PAGE_CALLBACK start_receive_page_callback;
        internal DOTFAX_COMMUNICATOR_WRITE_RECEIVE_PAGE_IMAGE_CALLBACK write_receive_page_image_callback;
        /// <summary>
        /// One entry per page being sent, holding the bytes written to the session so far.
        /// check_and_send_page adds an entry, send_page and recompress_write_image add to the last
        /// entry, and status_changed_callback_func drops entries from the front as the page count
        /// advances, so entry 0 is the page now on the line.
        /// </summary>
        private List<uint> buffered_page_sizes = new List<uint>();
        /// <summary>
        /// Last answer of start_send_page_callback; once false, the next start of page reports 100
        /// percent for the last page.
        /// </summary>
        private bool more_send_pages = true;

        /// <summary>
        /// Created only for net ports; it runs process_thread_func until close joins it.
        /// </summary>
        private System.Threading.Thread process_thread;
        /// <summary>
        /// Wakes process_thread_func out of WaitOne; start_send, start_receive, abort and close set
        /// it.
        /// </summary>
        internal AutoResetEvent process_thread_event;

        /// <summary>
        /// The free list this port belongs to; the node is created elsewhere and reused, and
        /// node.List being null means the port is not in the list.
        /// </summary>
        internal LinkedList<DOTFAX_COMMUNICATOR_PORT> capable_free_list;
        internal LinkedListNode<DOTFAX_COMMUNICATOR_PORT> capable_free_list_node;

        /// <summary>
        /// Sort key used by insert_in_capable_list.
        /// </summary>
        internal int channel_number;

        /// <summary>
        /// Send request kept for send_fax, which reads sniffer_mode from it and passes it to the
        /// net client for net ports.
        /// </summary>
        private DOTFAX_START_SEND_PORT start_send_port;

        /// <summary>
        /// Reports the exception text through the debug callback and ignores any failure of that
        /// callback. It turns the exception into fb_error and send_error_type only when no error is
        /// recorded yet, so an earlier status error is not overwritten.
        /// </summary>
        private void create_exception_error( Exception e )
        {
            try
            {
                debug_callback( this, e.ToString() );
            }
            catch { }

            if ( fb_error == null )
            {
                fb_error = DOTFAX.get_fb_error_from_exception( e );
                send_error_type = FB_MSG.get_send_error_type( fb_error.error_number );
            }
        }

        /// <summary>
        /// Sends one page in the type negotiated on the line (fax_status.current_image_type). It
        /// throws an FB exception when the page cannot be adapted. Encoded pages go out unchanged.
        /// A page with a header, a width change or a different image format goes through
        /// recompress_send_page, and a matching page goes out unchanged through send_page. Example:
        /// negotiated A4 width with no compression bits, a B4 page, no header and not encoded gives
        /// strip_lines true and recompress_send_page(page, true, 0, 0, false, 0).
        /// </summary>
        private void check_and_send_page( FAX_IMAGE_TYPES header_image_types, FAX_IMAGE_TYPES page_image_types )
        {
            bool strip_lines = false;
            uint add_missing_line_count = 0;

			if ( !still_active() )
				return;

            // Opens the byte counter for this page before any check, so every byte written by
            // send_page or recompress_write_image is counted for this page.
            buffered_page_sizes.Add( 0 );
            // Resolution is never converted: the page's resolution bits must equal the negotiated
            // ones.
            if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_RESOLUTION ) != ( page_image_types & FAX_IMAGE_TYPES.ANY_RESOLUTION ) )
                FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED );

            // reformat page.
            if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_COMPRESSION ) != 0 )
            {
                // When the negotiated type carries compression bits, the page's compression must
                // match them, and no width adaptation is worked out.
                if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_COMPRESSION ) != ( page_image_types & FAX_IMAGE_TYPES.ANY_COMPRESSION ) )
                    FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED );
            }
            else if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_WIDTH_A4 ) != 0 )
            {
                // Negotiated A4: a B4 page sets strip_lines, a page 86 mm wide gets a count of 1,
                // and any other page that is not A4 is rejected. These values become
                // recompress_send_page's duplicate_lines and strip_line_count arguments.
                if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_B4 ) != 0 )
                    strip_lines = true;
                else if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_86_MM ) != 0 )
                    add_missing_line_count = 1;
                else if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_A4 ) == 0 )
                    FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED );
            }
            else
            {
                // Any other negotiated width: an A4 page gets a count of 1, a page 86 mm wide gets
                // 3, and any page that is not B4 is rejected.
                if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_A4 ) != 0 )
                    add_missing_line_count = 1;
                else if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_86_MM ) != 0 )
                    add_missing_line_count = 3;
                else if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_B4 ) == 0 )
                    FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED );
            }

            // An encoded page can only be passed through as it is, so it needs an encoded
            // negotiation and no width change, and any header is ignored.
            if ( ( page_image_types & FAX_IMAGE_TYPES.ANY_ENCODED ) != 0 )
            {
                // if the page is encoded, it can only be sent as an encoded page and no header.
                if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_ENCODED ) == 0 )
                    FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_ENCODING_NOT_ALLOWED );

                if ( strip_lines || add_missing_line_count != 0 )
                    FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED );

                send_page();
                return;
            }

            // A plain page cannot be sent when the line expects encoded data.
            if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_ENCODED ) != 0 )
                FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_ENCODING_NOT_ALLOWED );

            // A header always forces one conversion that writes the header and then the page.
            // Header widths are worked out like the page's, but a header width that matches no
            // case is left as it is and not rejected.
            if ( header_image_types != 0 )
            {
                bool header_strip_lines = false;
                uint header_add_missing_line_count = 0;

                // determine which of the page_ coding, resolution and width have been set by user:
                if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_WIDTH_A4 ) != 0 )
                {
                    if ( ( header_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_B4 ) != 0 )
                        header_strip_lines = true;
                    else if ( ( header_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_86_MM ) != 0 )
                        header_add_missing_line_count = 1;
                }
                else if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_WIDTH_B4 ) != 0 )
                {
                    if ( ( header_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_A4 ) != 0 )
                        header_add_missing_line_count = 1;
                    else if ( ( header_image_types & FAX_IMAGE_TYPES.ANY_WIDTH_86_MM ) != 0 )
                        header_add_missing_line_count = 3;
                }

                recompress_send_page( page_image_types, strip_lines, add_missing_line_count, header_image_types, header_strip_lines, header_add_missing_line_count );
                return;
            }

            // just reformat page to same resolution, compression but different image width.
            if ( strip_lines || add_missing_line_count != 0 )
            {
                recompress_send_page( page_image_types, strip_lines, add_missing_line_count, 0, false, 0 );
                return;
            }

            // if only an image format has been set, bypass recompress when the page already has it.
            if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_IMAGE_FORMAT ) != 0 )
            {
                // Only the image format is left to decide: a different format is converted, and an
                // identical one is streamed unchanged.
                if ( ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.ANY_IMAGE_FORMAT ) != ( page_image_types & FAX_IMAGE_TYPES.ANY_IMAGE_FORMAT ) )
                    recompress_send_page( page_image_types, strip_lines, add_missing_line_count, 0, false, 0 );
                else
                    send_page();
                return;
            }

            // the page image type is not supported. at this moment we are not doing any bitmap to fax conversion.
            FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_TYPE_NOT_ALLOWED );
        }

        // return FALSE if aborting or done.
        internal bool still_active()
        {
            // Checked outside the lock: after fax_done every caller stops at once.
            if ( fax_all_done )
                return false;

            lock ( this )
            {
                // An abort or close sets RESET. The first error then becomes a fixed error number
                // with READ_RETRY, so a session ended this way still reports an error.
                if ( ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.RESET ) != 0 )
                {
                    if ( fb_error == null )
                    {
                        fb_error = DOTFAX.create_fb_error( 311, 0 );
                        send_error_type = FB_SEND_ERROR_TYPE.READ_RETRY;
                    }
                    return false;
                }
            
                // WAITING means the session has ended. Its error code, if not zero, becomes
                // fb_error unless one is already recorded.
                if ( ( session.port.fax_status.mode & FAX_STATUS_MODE.WAITING ) != 0 )
                {
                    if ( session.port.fax_status.error_code != 0 && fb_error == null )
                    {
                        fb_error = DOTFAX.create_fb_error( session.port.fax_status.error_code, session.port.fax_status.extended_error_code );
                        send_error_type = FB_MSG.get_send_error_type( session.port.fax_status.error_code );
                    }
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Streams a page unchanged. It reads the application's data in chunks of up to 4096 bytes
        /// until the callback returns 0, adds each chunk to the current page's byte count and
        /// writes it to the session. Activity is checked after each read, so the chunk read when
        /// the port stops is not written.
        /// </summary>
        private void send_page()
        {
            uint read_count;
            byte[] buffer = new byte [ 4096 ];

            DOTFAX_WRITE dotfax_write;
            
            while ( ( read_count = read_send_page_image_callback( this, buffer ) ) != 0 )
            {
                if ( !still_active() )
                    break;
                if ( buffered_page_sizes.Count > 0 )
                    buffered_page_sizes[ buffered_page_sizes.Count - 1 ] += read_count;
                dotfax_write = new DOTFAX_WRITE( buffer, 0, (int)read_count );
                session.write( dotfax_write );
            }
        }

        /// <summary>
        /// Read callback the converter uses for the header. It returns 0, which the converter takes
        /// as end of input, when the port is no longer active or the application callback throws.
        /// If the callback reports more bytes than buffer_size, Marshal.Copy throws, and that too
        /// yields 0 with the error recorded.
        /// </summary>
        private int recompress_read_header_image( IntPtr buffer_ptr, int buffer_size )
        {
			// return abort status.
			if ( !still_active() )
				return 0;

            try
            {
                int total_read_count;

                byte[] buffer = new byte [ buffer_size ];
                total_read_count = (int)read_send_header_image_callback( this, buffer );

                Marshal.Copy( buffer, 0, buffer_ptr, total_read_count );

                return total_read_count;
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                return 0;
            }
        }

        /// <summary>
        /// Same as recompress_read_header_image but for the page image, through
        /// read_send_page_image_callback.
        /// </summary>
        private int recompress_read_page_image( IntPtr buffer_ptr, int buffer_size )
        {
			// return abort status.
			if ( !still_active() )
				return 0;

			try
			{
                int total_read_count;

                byte[] buffer = new byte[buffer_size];
                total_read_count = (int)read_send_page_image_callback(this, buffer);

                Marshal.Copy(buffer, 0, buffer_ptr, total_read_count);
                return total_read_count;
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                return 0;
            }
        }

        /// <summary>
        /// Write callback the converter uses for its output. It copies buffer_count bytes from
        /// native memory, adds them to the current page's byte count for the progress percentage,
        /// and writes them to the session. It returns the count, or 0 when inactive, when the count
        /// is not positive, or on an exception.
        /// </summary>
        private int recompress_write_image( IntPtr buffer_ptr, int buffer_count )
        {
			// return abort status.
			if ( !still_active() )
				return 0;

            if ( buffer_count <= 0 )
                return 0;
            try
            {
                byte[] buffer = new byte[buffer_count];
                Marshal.Copy(buffer_ptr, buffer, 0, buffer_count);

                if (buffered_page_sizes.Count > 0)
                    buffered_page_sizes[buffered_page_sizes.Count - 1] += (uint)buffer_count;
                DOTFAX_WRITE dotfax_write = new DOTFAX_WRITE(buffer, 0, buffer_count );
                session.write( dotfax_write );
                return buffer_count;
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                return 0;
            }
        }

        /// <summary>
        /// Read callback that feeds received session data to the converter. It fills up to
        /// buffer_size bytes starting at receive_data_index, taking the next chunk from
        /// session.read whenever the current one is used up. It returns the bytes filled, a short
        /// count when the session has no more data, and 0 when the port becomes inactive. Example:
        /// buffer_size 1000 and 600 bytes left copies 600, sets receive_data to null, reads a new
        /// chunk, copies 400 more and returns 1000.
        /// </summary>
        private int sanitize_receive_page_read_image( IntPtr buffer_ptr, int buffer_size )
        {
            try
            {
                // write received data to recompress page.
                int index = 0;
                while ( true )
                {
                    // return abort status.
                    if ( !still_active() )
                        return 0;

                    // Copies from the current chunk into the native buffer at offset index, never
                    // more than the space left in buffer_size.
                    if ( receive_data != null )
                    {
                        // write page to recompressor.
                        int amount_to_write = receive_data.Length - receive_data_index;
                        if ( amount_to_write > buffer_size )
                            amount_to_write = buffer_size;

                        Marshal.Copy(receive_data, receive_data_index, IntPtr.Add(buffer_ptr, index), amount_to_write);
                        // A fully used chunk is set to null so the next pass fetches another one.
                        if ( ( receive_data_index += amount_to_write ) >= receive_data.Length )
                            receive_data = null;

                        index += amount_to_write; 

                        if ( ( buffer_size -= amount_to_write ) <= 0 )
                            break;
                    }
                    else if ( ( receive_data = session.read() ) == null )
                        break;
                    else
                    {
                        // Reading restarts at the front of the newly fetched chunk.
                        receive_data_index = 0;
                        session.wait_and_update_status(); // Read the new data length just obtained.
                    }
                }

                return index;
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                return 0;
            }
        }

        /// <summary>
        /// Write callback of the converter when receiving. It passes each converted block to the
        /// application with zero line counts; the real counts go only with the final null call in
        /// receive_fax.
        /// </summary>
        private int sanitize_receive_page_write_image( IntPtr buffer_ptr, int buffer_count )
        {
            try
            {
                byte[] buffer = new byte[buffer_count];
                Marshal.Copy( buffer_ptr, buffer, 0, buffer_count );

                write_receive_page_image_callback( this, buffer, (uint)buffer_count, 0, 0 );
                return buffer_count;
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                return 0;
            }
        }

        /// <summary>
        /// Runs a received page through the native converter: the session data goes in as the
        /// negotiated type, and the output goes to the application in the same type with BW_ON_RW
        /// replaced by BW_ON_BW. It stores the converter's output line and error counts in
        /// fax_status for the end-of-page call and throws on a converter error. The unmanaged input
        /// and output blocks are freed in finally.
        /// </summary>
        private void sanitize_receive_page()
        {
            IntPtr convert_output_ptr = IntPtr.Zero;
            IntPtr convert_input_ptr = IntPtr.Zero;
            int x_dpi = 0, y_dpi = 0;

            // define callback functions.
            READ_IMAGE_DELEGATE read_image_delegate = new READ_IMAGE_DELEGATE( sanitize_receive_page_read_image );
            WRITE_IMAGE_DELEGATE write_image_delegate = new WRITE_IMAGE_DELEGATE( sanitize_receive_page_write_image );

            try
            {
                // marshal convert input structure data.
                INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure( ref convert_input_ptr, new CVT_CONVERT_INPUT( session.port.fax_status.current_image_type, read_image_delegate, false, 0 ) );

                // allocate the convert progress output.
                INTEROP_UTIL.alloc_unmanaged_data( ref convert_output_ptr, Marshal.SizeOf( typeof( CVT_CONVERT_PROGRESS ) ) );

                // Image width in pixels for the negotiated type; the converter needs it for the
                // line length.
                int image_width_pixels = FAX_COMM_UTIL.get_image_width_pixels_and_dpi_from_image_types( session.port.fax_status.current_image_type, ref x_dpi, ref y_dpi );

                // Input comes through convert_input_ptr and read_image_delegate, and output
                // through write_image_delegate; IntPtr.Zero means no header input.
                DOTFAX_W32.convert( convert_output_ptr, (uint)image_width_pixels,
                    ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.BW_ON_RW ) != 0
                    ? ( session.port.fax_status.current_image_type & ~FAX_IMAGE_TYPES.BW_ON_RW ) | FAX_IMAGE_TYPES.BW_ON_BW
                    : session.port.fax_status.current_image_type,
                    write_image_delegate,
                    IntPtr.Zero,
                    convert_input_ptr
                );

                // convert the output pointer to convert progress.
                CVT_CONVERT_PROGRESS convert_progress = (CVT_CONVERT_PROGRESS)Marshal.PtrToStructure( convert_output_ptr, typeof( CVT_CONVERT_PROGRESS ) );
                // Saved for the final null write in receive_fax, which passes them to the
                // application.
                session.port.fax_status.end_of_page_scan_line_count = convert_progress.output_line_count;
                session.port.fax_status.end_of_page_bad_scan_line_count = convert_progress.error_count;

                // A failed conversion is raised as an FB exception built from the status and
                // extended error of the progress structure.
                if (convert_progress.status != 0)
                    FB_EXCEPTION.throw_fb_exception( DOTFAX.create_fb_error( convert_progress.status, convert_progress.extended_error ) );

                // The native side holds only a function pointer to this delegate, so it must stay
                // reachable until convert has returned.
                GC.KeepAlive(read_image_delegate);
            }
            finally
            {
                INTEROP_UTIL.free_unmanaged_data(ref convert_output_ptr);
                INTEROP_UTIL.free_unmanaged_data_structure(ref convert_input_ptr, typeof(CVT_CONVERT_INPUT));
            }
        }

        /// <summary>
        /// Converts an optional header and then the page into the negotiated type, writing the
        /// output to the session through recompress_write_image. Read callbacks for the header and
        /// page pull data from the application. header_image_types 0 leaves the header input
        /// pointer at IntPtr.Zero, so the converter gets the page only.
        /// </summary>
        private void recompress_send_page( FAX_IMAGE_TYPES page_image_types, bool duplicate_lines, uint strip_line_count, FAX_IMAGE_TYPES header_image_types, bool header_duplicate_lines, uint header_strip_line_count )
        {
            IntPtr convert_output_ptr = IntPtr.Zero;
            IntPtr page_convert_input_ptr = IntPtr.Zero;
            IntPtr header_convert_input_ptr = IntPtr.Zero;
            int x_dpi = 0, y_dpi = 0;

            try
            {
                // define callback functions.
                READ_IMAGE_DELEGATE header_read_image_delegate = null;
                READ_IMAGE_DELEGATE page_read_image_delegate = new READ_IMAGE_DELEGATE( recompress_read_page_image );
                WRITE_IMAGE_DELEGATE write_image_delegate = new WRITE_IMAGE_DELEGATE(recompress_write_image);

                // marshal convert input structure data (read_image and write_image callbacks).
                if ( header_image_types != 0 )
                {
                    header_read_image_delegate = new READ_IMAGE_DELEGATE( recompress_read_header_image );
                    INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref header_convert_input_ptr, new CVT_CONVERT_INPUT(header_image_types, header_read_image_delegate, header_duplicate_lines, header_strip_line_count));
                }
                INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref page_convert_input_ptr, new CVT_CONVERT_INPUT(page_image_types, page_read_image_delegate, duplicate_lines, strip_line_count));

                // allocate the convert progress output.
                INTEROP_UTIL.alloc_unmanaged_data(ref convert_output_ptr, Marshal.SizeOf( typeof( CVT_CONVERT_PROGRESS ) ) );

                // GET WIDTH.
                int image_width_pixels = FAX_COMM_UTIL.get_image_width_pixels_and_dpi_from_image_types( page_image_types, ref x_dpi, ref y_dpi );

                // The target type; a BW_ON_RW negotiation is changed to BW_ON_BW only when the
                // status allows resending such pages.
                FAX_IMAGE_TYPES  tmp_type = session.port.fax_status.current_image_type;

                if ( ( tmp_type & FAX_IMAGE_TYPES.BW_ON_RW ) != 0)
                {
                    // only allow fax resending on BW_ON_RW.
                    if ( ( session.port.fax_status.mode & FAX_STATUS_MODE.RESEND_BW_ON_RW_PAGES ) != 0 )
                    {
                        tmp_type &= ~FAX_IMAGE_TYPES.BW_ON_RW;
                        tmp_type |= FAX_IMAGE_TYPES.BW_ON_BW;
                    }
                    else
                        FB_EXCEPTION.throw_fb_exception( DOTFAX_MSG_CLASS.DOTFAX_IMAGE_TYPE_RESEND_FAILED );
                }

                // convert to page_image_types.
                UInt32 convert_status = DOTFAX_W32.convert( convert_output_ptr, (uint)image_width_pixels, tmp_type, write_image_delegate, header_convert_input_ptr, page_convert_input_ptr );

                // convert the output pointer to convert progress.
                CVT_CONVERT_PROGRESS convert_progress = (CVT_CONVERT_PROGRESS)Marshal.PtrToStructure( convert_output_ptr, typeof( CVT_CONVERT_PROGRESS ) );

                // Success is judged by convert's return value, but the error put into the
                // exception comes from the progress structure.
                if ( convert_status != 0)
                    // pass on convert progress struct so we can get the error.
                    FB_EXCEPTION.throw_fb_exception( DOTFAX.create_fb_error( convert_progress.status, convert_progress.extended_error ) );

                // Both read delegates stay reachable until the native convert has returned.
                GC.KeepAlive(page_read_image_delegate);
                if ( header_read_image_delegate != null )
                    GC.KeepAlive(header_read_image_delegate); 
            }
            finally
            {
                // Runs whether or not convert threw, so each unmanaged block is released once per
                // page.
                INTEROP_UTIL.free_unmanaged_data(ref convert_output_ptr);
                INTEROP_UTIL.free_unmanaged_data_structure(ref page_convert_input_ptr, typeof(CVT_CONVERT_INPUT));
                INTEROP_UTIL.free_unmanaged_data_structure(ref header_convert_input_ptr, typeof(CVT_CONVERT_INPUT));
            }
        }

        /// <summary>
        /// Common end of every session, reached from the finally blocks of send_fax and receive_fax
        /// and from a failed start_send. It keeps the filtered caller data, runs the application's
        /// done callback, closes the session and SHOW, and resets the port for reuse. Under the
        /// communicator type lock it puts the port back in its free list. When the port can send,
        /// it raises available_send_port_count and calls the global callback after the lock is
        /// released.
        /// </summary>
        private void fax_done()
        {
            // indicates that a port became available for send.
            bool indicate_available_send_port_callback = false;

            if ( session != null )
            {
                pre_filtered_received_caller_id = session.filters.pre_filtered_received_caller_id;
                pre_filtered_did_received_dial_number = session.filters.pre_filtered_did_received_dial_number;
            }
            receive_data = null;

            // Set before the callback and the session close, so still_active returns false and the
            // status and debug forwarders ignore late events from the closing session.
            fax_all_done = true;
            try
            {
                fax_done_callback( this );
            }
            catch
            {
            }

			if ( session != null )
			{
				session.close();
				session = null;
			}

            dotfax_port = null;
            // Cleared only after the done callback, so the application must read fb_error inside
            // that callback.
            fb_error = null;

            if (show != null)
            {
                show.close();
                show = null;
            }

            // RELEASE ports that have  been successfully reset:
            lock (typeof(DOTFAX_COMMUNICATOR))
            {
				// The nested lock(this) keeps mode consistent with still_active and abort running
				// on other threads.
				lock (this)
				{
					// CLOSE, FAX_IN and FAX_OUT stay set; only the per-session flags are cleared.
					mode &= ~(DOTFAX_COMMUNICATOR_PORT_MODE.RESET | DOTFAX_COMMUNICATOR_PORT_MODE.RECEIVING | DOTFAX_COMMUNICATOR_PORT_MODE.SENDING);
				}

                // move back to the free list after a send/receive.
                if (capable_free_list_node.List == null)
                {
                    // Runs only when the node is in no list, so a port already in the free list is
                    // not added twice and the count is not raised twice.
                    insert_in_capable_list();

                    // increment send port, and set looper event if anyone is waiting.
                    if ((mode & DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT) != 0)
                    {
                        // A FAX_OUT port becoming free adds one available send port, as open did
                        // when the port was first opened.
                        DOTFAX_COMMUNICATOR.available_send_port_count++;
                        indicate_available_send_port_callback = true;
                    }
                }
            }

            // Called after the locks are released, so the application callback runs without
            // holding the communicator lock.
            if ( indicate_available_send_port_callback && DOTFAX_COMMUNICATOR.available_send_ports_callback != null )
                DOTFAX_COMMUNICATOR.available_send_ports_callback();
        }


        // return TRUE once the current image type is known, FALSE if no longer active.
        private bool wait_current_image_type()
        {
            // this might fail due to packets timing out. this can easily happen because when calling this funtion, the RMI server might
            // be busy, processing a send_end_page request, which could take a while. 
            while ( still_active() )
            {
                // The first page cannot be checked until negotiation has set current_image_type to
                // a value other than 0.
                if ( session.port.fax_status.current_image_type != 0 )
                    return true;

                // Blocks until the session reports a new status, then checks again.
                session.wait_and_update_status();
            }

            return false;
        }


        /// <summary>
        /// Runs one outgoing fax on the thread calling it. A net port opens its own session through
        /// the net client; otherwise the driver's session is used. It asks the application for the
        /// first page, sends each page, and asks for the next page before ending the current one,
        /// so end_send_page can say whether more follow. It then waits for the session to finish,
        /// and fax_done always runs at the end.
        /// </summary>
        private void send_fax( DOTFAX_SESSION passed_in_session )
        {
			debug_callback(this, "DOTFAX COMMUNICATOR PORT SEND FAX!!!");
            try
            {
                // net ports open their own send session.
                if ( is_net_port )
                {
                    // Opened per send with a debug forwarder; fax_done closes it.
                    show = new SHOW();
                    show.open(new SHOW.DEBUG_CALLBACK(show_debug_callback_func));
					session = DOTFAX_COMMUNICATOR.net_client.start_send_port(this.start_send_port, ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN ) != 0, new DOTFAX_STATUS_CHANGED_CALLBACK( status_changed_callback_func ), new DOTFAX_DEBUG_CALLBACK(debug_callback_func), show );
                }
                else
                    session = passed_in_session;

                // Debug images are named after the port followed by a twelve-digit timestamp,
                // two-digit year down to seconds.
                session.debug_image_base_name = string.Format("{0}_{1:yyMMddHHmmss}", port_name, DateTime.Now);

                // Pushes the session's starting status to the application before any page is
                // requested.
                status_changed_callback_func( session );
                FAX_IMAGE_TYPES header_image_types, page_image_types;

                // when sniffing, there is nothing to send.
                if ( !start_send_port.sniffer_mode && wait_current_image_type() && start_send_page_callback( this, out header_image_types, out page_image_types ) )
                {
                    // Each pass sends one page; a check_and_send_page exception leaves the loop
                    // through the catch block and records the error.
                    while ( still_active() )
                    {
                        check_and_send_page( header_image_types, page_image_types );

                        if ( still_active() )
                        {
                            // do send end page and figure out if we need to call start send page again.
                            more_send_pages = start_send_page_callback( this, out header_image_types, out page_image_types );
                            // The page's end-of-page request carries the answer just received
                            // about whether another page follows.
                            session.end_send_page( new DOTFAX_END_SEND_PAGE( more_send_pages, 0 ) );

                            if ( !more_send_pages )
                                break;
                        }
                    }
                }

                // Keeps reading status until the session has ended, so the fax is done only after
                // the far end has finished.
                while ( still_active() )
                    session.wait_and_update_status();
            }
            catch ( Exception e )
            {
                create_exception_error( e );
            }
            finally
            {
                fax_done(); 
            }
        }


        /// <summary>
        /// Passes received data to the application unchanged. It needs receive_data to be non-null
        /// on entry, then writes each chunk and fetches the next until the session has no more data
        /// or the port stops.
        /// </summary>
        private void receive_page()
        {
            while ( still_active() )
            {
                write_receive_page_image_callback( this, receive_data, (uint)receive_data.Length, 0, 0 );

                if ( ( receive_data = session.read() ) == null )
                    break;

                session.wait_and_update_status();
            }
        }

        /// <summary>
        /// Runs one incoming fax. It accepts the call and, for each page the session delivers,
        /// tells the application the page's image type and passes the data either unchanged or
        /// through the converter. The application is always told when a page ends. It answers
        /// next-page requests and loops until still_active reports false, and fax_done runs at the
        /// end.
        /// </summary>
        private void receive_fax( DOTFAX_SESSION passed_in_session )
        {
            try
            {
                if (is_net_port)
                {
                    show = new SHOW();
                    show.open(new SHOW.DEBUG_CALLBACK(show_debug_callback_func));
                    // Net ports attach a new SHOW to the session; fax_done closes it.
                    session.show = show;
                }
                
                status_changed_callback_func( session );

                // Accept the call.
                session.accept_receive( accept_receive );

                // Name the debug images after the port and time.
                session.debug_image_base_name = string.Format("{0}_{1:yyMMddHHmmss}", port_name, DateTime.Now);

                while ( still_active() )
                {
                    // If the card received data (i.e. a page)
                    if ( ( receive_data = session.read() ) != null )
                    {
                        // A new chunk starts a new page, and both receive_page and
                        // sanitize_receive_page read from its first byte.
                        receive_data_index = 0;

                        // The application is told BW_ON_BW when the line uses BW_ON_RW, the same
                        // type sanitize_receive_page writes.
                        start_receive_page_callback( this, ( session.port.fax_status.current_image_type & FAX_IMAGE_TYPES.BW_ON_RW ) != 0
                            ? ( session.port.fax_status.current_image_type & ~FAX_IMAGE_TYPES.BW_ON_RW ) | FAX_IMAGE_TYPES.BW_ON_BW
                            : session.port.fax_status.current_image_type
                        );

                        // The finally block always ends the page with null data and the line
                        // counts from the converter, even when handling the page throws.
                        try
                        {
                            // BW_ON_RW or image format pages are converted unless the status
                            // allows resending BW_ON_RW pages; all other pages are passed through
                            // unchanged.
                            if ( ( session.port.fax_status.current_image_type & 
                                ( FAX_IMAGE_TYPES.BW_ON_RW | FAX_IMAGE_TYPES.ANY_IMAGE_FORMAT ) ) != 0)
                            {
                                if ( ( session.port.fax_status.mode & FAX_STATUS_MODE.RESEND_BW_ON_RW_PAGES ) != 0 )
                                    receive_page();
                                else
                                    sanitize_receive_page();
                            }
                            else
                                receive_page();
                        }
                        finally
                        {
                            // NOTE: Send NULL data to say we are done.
                            write_receive_page_image_callback(this, null, 0, session.port.fax_status.end_of_page_scan_line_count, session.port.fax_status.end_of_page_bad_scan_line_count);
                        }
                    }

                    // The next receive page was requested.
                    if ( ( session.port.fax_status.mode & FAX_STATUS_MODE.RECEIVE_NEXT_PAGE_REQUESTED ) != 0 )
                        session.next_receive_page( new DOTFAX_NEXT_RECEIVE_PAGE() );

                    // Waits for the next status change before looking for more data or the end of
                    // the session.
                    session.wait_and_update_status();
                }

            }
            catch ( Exception e )
            {
                create_exception_error( e );
            }
            finally
            {
                fax_done();
            }
        }

        /// <summary>
        /// Loop of the net port thread. It takes a snapshot of mode under the lock and clears RESET
        /// in the field before acting, so an abort that happened while idle does not stop the next
        /// session. CLOSE wins over SENDING, SENDING wins over RECEIVING, and with neither it
        /// sleeps until the event is set. fax_done clears SENDING or RECEIVING, so each request
        /// runs once.
        /// </summary>
        private void process_thread_func()
        {
            while ( true )
            {
                DOTFAX_COMMUNICATOR_PORT_MODE mode;
                // consume the RESET flag.
                lock ( this )
                {
                    mode = this.mode;
                    if ( ( this.mode & DOTFAX_COMMUNICATOR_PORT_MODE.RESET ) != 0 )
                        this.mode &= ~DOTFAX_COMMUNICATOR_PORT_MODE.RESET;
                }

                if ( ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.CLOSE ) != 0 )
                    break;
                else if ( ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.SENDING ) != 0 )
                    send_fax( null );
                else if ( ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.RECEIVING ) != 0 )
                    receive_fax( null );
                else
                    process_thread_event.WaitOne();
            }
        }

        /// <summary>
        /// Binds the port to its driver objects. A FAX_OUT port counts as an available send port
        /// from the start. Ports with no direct or porta-fax driver are net ports and get their own
        /// processing thread.
        /// </summary>
        internal void open( DOTFAX_COMMUNICATOR_PORT_MODE mode, DOTFAX_DIRECT_PORT direct_port, DOTFAX_PORTA_FAX dotfax_porta_fax, string driver_name, string port_name)
        {
            this.mode = mode;
            this.direct_port = direct_port;
            this.dotfax_porta_fax = dotfax_porta_fax;
            this.driver_name = driver_name;
            this.port_name = port_name;

            // initialize the number of available sending ports (which were in waiting status).
            if ( ( mode & DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT ) != 0 )
                DOTFAX_COMMUNICATOR.available_send_port_count++;

            // net ports are processed on their own thread.
            if ( direct_port == null && dotfax_porta_fax == null )
            {
                is_net_port = true;
                process_thread_event = new AutoResetEvent(false);
                // Maximum stack size is 128 * 1024 = 131072 bytes.
                process_thread = new Thread(process_thread_func, 128 * 1024 );
                process_thread.Start();
            }
        }

        /// <summary>
        /// Sets CLOSE and RESET and marks the session aborting so a running session stops. It then
        /// wakes and joins the net thread, so no session is running when close returns. The event
        /// is set before Join, or a thread waiting in WaitOne would never see CLOSE.
        /// </summary>
        internal void close()
        {
            lock ( this )
            {
                mode |= DOTFAX_COMMUNICATOR_PORT_MODE.CLOSE | DOTFAX_COMMUNICATOR_PORT_MODE.RESET;
                if ( session != null )
                    session.aborting = true;
            }

            if ( process_thread != null )
            {
                process_thread_event.Set();
                process_thread.Join();
                process_thread = null;
            }
            // The event is disposed only after the thread has exited, so the thread never waits on
            // a closed handle.
            if ( process_thread_event != null )
            {
                process_thread_event.Close();
                process_thread_event = null;
            }
        }

        /// <summary>
        /// Sets RESET without CLOSE, so the current fax stops through still_active with the fixed
        /// abort error while the port stays open. Setting the event wakes a net thread waiting for
        /// work.
        /// </summary>
        public void abort()
        {
            lock (this)
            {
                mode |= DOTFAX_COMMUNICATOR_PORT_MODE.RESET;
                if (session != null)
                    session.aborting = true;
            }

            if (process_thread_event != null)
                process_thread_event.Set();
        }


        /// <summary>
        /// Stores the application callbacks, then starts the send on the driver that owns the port;
        /// a net port only wakes its thread. If starting throws, the error is recorded and fax_done
        /// runs at once, so the application still gets its done callback.
        /// </summary>
        internal void start_send( DOTFAX_START_SEND_PORT start_send_port,
            DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK status_changed_callback,
            DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done_callback,
            DOTFAX_COMMUNICATOR_DEBUG_CALLBACK debug_callback,
            DOTFAX_COMMUNICATOR_START_SEND_PAGE_CALLBACK start_send_page_callback,
            DOTFAX_COMMUNICATOR_READ_SEND_HEADER_IMAGE_CALLBACK read_send_header_image_callback,
            DOTFAX_COMMUNICATOR_READ_SEND_PAGE_IMAGE_CALLBACK read_send_page_image_callback )
        {
            // store references to callback functions
            this.start_send_port = start_send_port;
            this.status_changed_callback = status_changed_callback;
            this.fax_done_callback = fax_done_callback;
            this.debug_callback = debug_callback;
            this.start_send_page_callback = start_send_page_callback;
            this.read_send_header_image_callback = read_send_header_image_callback;
            this.read_send_page_image_callback = read_send_page_image_callback;

            try
            {
                // Cleared before the driver can call back, so status and debug events of the new
                // session reach the application.
                fax_all_done = false;
                if (direct_port != null) {
                    DOTFAX_COMMUNICATOR.direct.start_send_port(direct_port, start_send_port, new DOTFAX_STATUS_CHANGED_CALLBACK(status_changed_callback_func), new DOTFAX_PROCESS_CALLBACK(send_fax));
                }
                else if ( dotfax_porta_fax != null ) {
                    // The porta-fax driver also receives a debug forwarder, which the direct
                    // driver call does not get.
                    dotfax_porta_fax.start_send_port( start_send_port, new DOTFAX_STATUS_CHANGED_CALLBACK( status_changed_callback_func ), new DOTFAX_PROCESS_CALLBACK( send_fax ), new DOTFAX_DEBUG_CALLBACK( debug_callback_func ) );
				}
                else
                    // wake the process thread to send the fax.
                    process_thread_event.Set(); 
            }
            catch ( Exception e )
            {
                create_exception_error( e );
                fax_done();
            }
        }

        /// <summary>
        /// Hands the caller delegates bound to this port for status, processing (receive_fax) and
        /// debug, and clears fax_all_done so those events are delivered. A net thread is also
        /// woken.
        /// </summary>
        internal void start_receive( DOTFAX_SESSION session, out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback )
        {
            fax_all_done = false;
            status_changed_callback = new DOTFAX_STATUS_CHANGED_CALLBACK( status_changed_callback_func );
            process_callback = new DOTFAX_PROCESS_CALLBACK( receive_fax );
            debug_callback = new DOTFAX_DEBUG_CALLBACK( debug_callback_func );

            if ( process_thread_event != null )
                process_thread_event.Set();
        }

        /// <summary>
        /// True from fax_done until the next start_send or start_receive; while true, the
        /// forwarders drop events and still_active returns false.
        /// </summary>
        private bool fax_all_done;
        // returns buffered audio data, or null if there is none.
        public byte[] read_audio_data()
        {
            // audio_read_buffer_count above 0 means the session holds audio data to read.
            if (session.audio_read_buffer_count > 0)
                return session.read_audio_data();
            else
                return null;
        }

        /// <summary>
        /// Read position in receive_data, shared by receive_fax and
        /// sanitize_receive_page_read_image.
        /// </summary>
        private int receive_data_index;
        private byte[] receive_data;
        private SHOW show;
        /// <summary>
        /// Number of pages already removed from the front of buffered_page_sizes.
        /// </summary>
        private ushort first_buffered_page;

        /// <summary>
        /// Forwards a session status change to the application, unless the fax is done. It records
        /// the port and the first error, then takes the change bits and clears them so each change
        /// is reported once. While sending, it also updates page_percent_complete from the bytes
        /// sent on the line against the buffered size of the current page.
        /// </summary>
        private void status_changed_callback_func( DOTFAX_SESSION session )
        {
            if ( fax_all_done )
                return;

            dotfax_port = session.port;

            // set error_number and extended_error_number:
            if ( session.port.fax_status.error_code != 0 && fb_error == null )
            {
                fb_error = DOTFAX.create_fb_error( session.port.fax_status.error_code, session.port.fax_status.extended_error_code );
                send_error_type = FB_MSG.get_send_error_type( session.port.fax_status.error_code );
            }

            FAX_STATUS_DELTA_BITS status_delta_bits;

            status_delta_bits = session.port.fax_status.status_delta_bits;
            session.port.fax_status.status_delta_bits = 0;

            audio_read_buffer_count = session.audio_read_buffer_count;

            // start of page happens a bit late, so test for now only if we are at a new page.
            if ( ( session.port.fax_status.mode & FAX_STATUS_MODE.SENDING ) != 0 )
            {
                if ( ( status_delta_bits & FAX_STATUS_DELTA_BITS.START_OF_PAGE ) != 0 )
                {
                    // Once no page follows and the line is at or past the last transfer page, the
                    // new page is reported complete. Example: page_count 3 and
                    // transfer_page_number 4 gives 3 + 1 >= 4, so 100.
                    if ( !more_send_pages && session.port.fax_status.page_count > 0 && session.port.fax_status.page_count + 1 >= session.port.fax_status.transfer_page_number )
                        page_percent_complete = 100;
                    else
                    {
                        page_percent_complete = 0;
                        // Drops the sizes of pages the line has finished. Example:
                        // first_buffered_page 0 and page_count 2 remove two entries and leave
                        // first_buffered_page at 2.
                        while ( first_buffered_page < session.port.fax_status.page_count )
                        {
                            if ( buffered_page_sizes.Count > 0 )
                                buffered_page_sizes.RemoveAt( 0 );
                            first_buffered_page++;
                        }
                    }
                }

                // find out percentage of data already sent:
                if ( ( status_delta_bits & FAX_STATUS_DELTA_BITS.PAGE_BYTES_SEND ) != 0 && session.port.fax_status.protocol_state == FAX_PROTOCOL_STATE.DATA && buffered_page_sizes.Count > 0 && buffered_page_sizes[0] > 0 )
                {
                    uint tmp;
                    // Example: 3000 bytes sent of a 12000-byte page gives 25. The value is capped
                    // at 100 and only ever rises within a page.
                    if ( ( tmp = session.port.fax_status.modulation_page_bytes_sent * 100 / buffered_page_sizes[0] ) > 100 )
                        page_percent_complete = 100;
                    else if ( tmp > page_percent_complete )
                        page_percent_complete = tmp;
                }
            }

            try
            {
                // Application exceptions are ignored so a faulty callback cannot end the session.
                status_changed_callback( this, status_delta_bits );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards session debug text as coming from this port, ignoring it after fax_done and
        /// swallowing callback exceptions.
        /// </summary>
        private void debug_callback_func( DOTFAX_SESSION session, string debug_str )
        {
            if ( fax_all_done )
                return;
            try
            {
                debug_callback( this, debug_str );
            }
            catch
            {
            }
        }


        /// <summary>
        /// Same forwarding for the debug output of SHOW on net ports.
        /// </summary>
        private void show_debug_callback_func( string debug_str )
        {
            if ( fax_all_done )
                return;
            
            try
            {
                debug_callback( this, debug_str );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds this port's node to the free list. A direct port that is both FAX_IN and FAX_OUT
        /// goes before the first port with a higher channel_number, so channel order is kept.
        /// Example: channels 1, 3 and 5 with this port on channel 4 gives 1, 3, 4, 5. Other ports
        /// are appended at the end. The node must not already be in a list.
        /// </summary>
        internal void insert_in_capable_list()
        {
            // sort by channel, only if both FAX_IN and FAX_OUT are set and only for direct ports.
            if ( ( mode & ( DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT ) ) == ( DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT ) && direct_port != null )
            {
                foreach ( DOTFAX_COMMUNICATOR_PORT p in capable_free_list )
                {
                    if ( channel_number < p.channel_number )
                    {
                        capable_free_list.AddBefore( p.capable_free_list_node, capable_free_list_node );
                        return;
                    }
                }
            }

            capable_free_list.AddLast(capable_free_list_node);
        }

    }
}
