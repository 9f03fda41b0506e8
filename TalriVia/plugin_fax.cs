/*
 * Connects a native fax comm layer to managed device plugins. add_fax_device puts this object in a
 * static list shared by all instances, copies fax_device into unmanaged memory and hands the
 * native side a set of delegates. The native side then calls back to open, reset, dial, receive,
 * query status and exchange data. Opening allocates an unmanaged image ring buffer of
 * io_buffer_size bytes and, if audio_read_buffer_size is nonzero, an audio ring buffer; get/put
 * pointer pairs move data through them while counts and in/out pointers track the wrap-around.
 * Status changes build up as delta bits in fax_status; check_and_set_wait_status_change_event
 * pushes them to the native comm block and sets its event, and fax_comm_get_status copies the
 * status out and clears them. Values from read_device_registry reach the native side only if read
 * before add_fax_device copies fax_device and the audio buffer size.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalriVia
{
    /// <summary>
    /// The abstract members are the targets of the delegates handed to native code. The
    /// underscore-prefixed methods hold shared behaviour that a subclass can call from its
    /// overrides.
    /// </summary>
    public abstract class PLUGIN_FAX
    {
        /// <summary>
        /// Device settings. They are copied once into fax_device_ptr by add_fax_device; after that,
        /// only mode is pushed to the native copy, through assign_fax_device_mode.
        /// </summary>
        public FAX_DEVICE fax_device = new FAX_DEVICE();

        /// <summary>
        /// Size in bytes of the image ring buffer allocated at open. It is a ushort, so
        /// image_buffer_count, also a ushort, can hold a full buffer.
        /// </summary>
        public ushort io_buffer_size = 8192;
        /// <summary>
        /// Zero means no audio buffer is allocated at open, and the audio pointers stay at
        /// IntPtr.Zero.
        /// </summary>
        public uint audio_read_buffer_size = 0;

        public SHOW_TYPE_AND_MODE show_mode = SHOW_TYPE_AND_MODE.TO_FILE_AND_TO_RING3;
        /// <summary>
        /// Used once, when add_fax_device opens the show output, and cleared right after.
        /// </summary>
        public string show_file_path = string.Empty;
        public uint show_ring3_buffer_size = 65536;
        public uint show_console_scroll_back_buffer_size = 256*1024;

        /// <summary>
        /// Unmanaged copy of fax_device, made in add_fax_device and freed in remove_fax_device.
        /// Zero means the device is not registered with the native side.
        /// </summary>
        protected IntPtr fax_device_ptr = IntPtr.Zero;
        /// <summary>
        /// Native comm block passed to open. fax_comm is a managed snapshot of it. The snapshot is
        /// re-read with PtrToStructure at open, auto-answer, dial, manual receive and
        /// release_holdup. It is written back only by fax_comm_get_status, and only when
        /// MODEM_PARAMETERS is flagged.
        /// </summary>
        protected IntPtr fax_comm_ptr = IntPtr.Zero;
        /// <summary>
        /// Managed status. status_delta_bits collects every change until fax_comm_get_status
        /// reports the bits and clears them.
        /// </summary>
        protected FAX_STATUS fax_status = new FAX_STATUS();
        protected FAX_COMM fax_comm;

        /// <summary>
        /// Image ring buffer. start..end spans io_buffer_size bytes, in is the next write position,
        /// out is the next read position, and count is the number of bytes held between out and in.
        /// </summary>
        protected IntPtr image_buffer_start_ptr = IntPtr.Zero;
        protected IntPtr image_buffer_in_ptr;
        protected IntPtr image_buffer_out_ptr;
        protected IntPtr image_buffer_end_ptr;
        protected ushort image_buffer_count;

        /// <summary>
        /// Audio ring buffer with the same layout. put_read_audio_ptr moves both pointers back to
        /// start whenever the count reaches zero.
        /// </summary>
        protected IntPtr audio_buffer_start_ptr = IntPtr.Zero;
        protected IntPtr audio_buffer_in_ptr;
        protected IntPtr audio_buffer_out_ptr;
        protected IntPtr audio_buffer_end_ptr;
        protected uint audio_buffer_count = 0;

        protected SHOW show = new SHOW();

        /// <summary>
        /// Offsets of the string pointer fields in the unmanaged FAX_STATUS, computed once per
        /// type. fax_comm_get_status uses them to read back the pointers the marshaller wrote.
        /// </summary>
        static private IntPtr sip_call_id_str_ptr_unmanaged_fax_status_offset = Marshal.OffsetOf(typeof(FAX_STATUS), "sip_call_id_str_ptr");
        static private IntPtr referred_by_str_ptr_unmanaged_fax_status_offset = Marshal.OffsetOf(typeof(FAX_STATUS), "referred_by_str_ptr");
        /// <summary>
        /// String pointers left in the caller's status buffer by the last fax_comm_get_status. They
        /// are kept so they can be freed when replaced or on reset.
        /// </summary>
        private IntPtr sip_call_id_int_ptr = IntPtr.Zero;
        private IntPtr referred_by_int_ptr = IntPtr.Zero;

        /// <summary>
        /// Internal bit flags. DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK marks that a signal to the
        /// native wait event is pending.
        /// </summary>
        protected PLUGIN_FAX_MODE mode;
        protected uint page_line_count;

        /// <summary>
        /// Set by native callbacks through the setter delegates and only stored here, for
        /// subclasses to use.
        /// </summary>
        protected string mega_dial_number;
        protected string sip_authentication_username;
        protected string sip_authentication_password;
        protected string sip_custom_tags;

        /// <summary>
        /// Managed thread that runs a native thread function. thread_func_ptr and thread_param_ptr
        /// carry its arguments from start_thread_via_dotnet to thread_func.
        /// </summary>
        Thread thread;
        IntPtr thread_func_ptr;
        /// <summary>
        /// Static and shared by every instance; get_plugin_fax searches it by device name.
        /// </summary>
        static protected ArrayList plugin_list = new ArrayList();

        IntPtr thread_param_ptr;

        /// <summary>
        /// Keeping these delegates in fields keeps them reachable while native code holds function
        /// pointers made from them. A collected delegate would leave native callers with a dangling
        /// pointer.
        /// </summary>
        FAX_COMM_OPEN_DELEGATE fax_comm_open_delegate;
        FAX_COMM_CLOSE_DELEGATE fax_comm_close_delegate;
        FAX_COMM_RESET_DELEGATE fax_comm_reset_delegate;
        FAX_COMM_GET_STATUS_DELEGATE fax_comm_get_status_delegate;
        FAX_COMM_SET_AUTO_ANSWER_MODE_DELEGATE fax_comm_set_auto_answer_mode_delegate;
        FAX_COMM_DIAL_DELEGATE fax_comm_dial_delegate;
        FAX_COMM_MANUAL_RECEIVE_DELEGATE fax_comm_manual_receive_delegate;
        FAX_COMM_GET_READ_IMAGE_PTR_DELEGATE fax_comm_get_read_image_ptr_delegate;
        FAX_COMM_PUT_READ_IMAGE_PTR_DELEGATE fax_comm_put_read_image_ptr_delegate;
        FAX_COMM_GET_WRITE_IMAGE_PTR_DELEGATE fax_comm_get_write_image_ptr_delegate;
        FAX_COMM_PUT_WRITE_IMAGE_PTR_DELEGATE fax_comm_put_write_image_ptr_delegate;
        FAX_COMM_NEXT_RECEIVE_TRANSFER_PAGE_DELEGATE fax_comm_next_receive_transfer_page_delegate;
        FAX_COMM_END_SEND_TRANSFER_PAGE_DELEGATE fax_comm_end_send_transfer_page_delegate;
        FAX_COMM_RELEASE_HOLDUP_DELEGATE fax_comm_release_holdup_delegate;
        START_THREAD_VIA_DOTNET_DELEGATE start_thread_via_dotnet_delegate;
        WAIT_THREAD_EXIT_VIA_DOTNET_DELEGATE wait_thread_exit_via_dotnet_delegate;
        GET_READ_AUDIO_PTR_DELEGATE get_read_audio_ptr_delegate;
        PUT_READ_AUDIO_PTR_DELEGATE put_read_audio_ptr_delegate;
        SET_MEGA_DIAL_NUMBER_DELEGATE set_mega_dial_number_delegate;
        SET_SIP_AUTHENTICATION_USERNAME_PASSWORD_DELEGATE set_sip_authentication_username_password_delegate;
        SET_SIP_CUSTOM_TAGS_DELEGATE set_sip_custom_tags_delegate;

        /// <summary>
        /// Entry points bound to the native delegates. fax_comm_open is reached through
        /// static_fax_comm_open, which picks the instance by device name.
        /// </summary>
        public abstract uint fax_comm_open( IntPtr fax_comm_ptr );
        public abstract void fax_comm_close();
        public abstract void fax_comm_reset();
        public abstract void fax_comm_set_auto_answer_mode();
        public abstract void fax_comm_dial( bool dont_use_dial_prefix );
        public abstract void fax_comm_manual_receive();
        public abstract void fax_comm_put_read_image_ptr( uint count_to_put );
        public abstract void fax_comm_put_write_image_ptr( uint count_to_put );
        public abstract void fax_comm_next_receive_transfer_page();
        public abstract void fax_comm_end_send_transfer_page( bool more_pages_to_follow, uint page_line_count );

        /// <summary>
        /// ORs in the given bits. The pending-signal flag is raised only if a bit was not already
        /// set. For example, if MODE is already pending, setting MODE again leaves mode unchanged,
        /// so no extra event is scheduled.
        /// </summary>
        public void set_status_delta_bits( FAX_STATUS_DELTA_BITS status_delta_bits )
        {
            FAX_STATUS_DELTA_BITS old_status_delta_bits = fax_status.status_delta_bits;

            fax_status.status_delta_bits |= status_delta_bits;

            if ( fax_status.status_delta_bits != old_status_delta_bits )
                mode |= PLUGIN_FAX_MODE.DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK;
        }

        /// <summary>
        /// Case-insensitive match on fax_device_name. The first match in list order wins, and null
        /// means no device of that name is registered.
        /// </summary>
        public static PLUGIN_FAX get_plugin_fax( string device_name )
        {
            foreach ( PLUGIN_FAX plugin_fax in plugin_list )
                if ( string.Compare( device_name, plugin_fax.fax_device.fax_device_name, true ) == 0 )
                    return plugin_fax;

            return null;
        }

        public void check_and_set_wait_status_change_event()
        {
            bool do_set;

            // The flag is read and cleared, and the bits are copied to the native block, in one
            // locked step. This keeps a concurrent setter from being lost between the test and the
            // clear.
            lock ( this )
            {
                do_set = ( mode & PLUGIN_FAX_MODE.DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK ) != 0;

                // XOR with all ones builds a mask of every bit except the flag, so the AND clears
                // only that flag.
                mode &= ( PLUGIN_FAX_MODE.DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK ^ ( PLUGIN_FAX_MODE ) 0xFFFFFFFF );

                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_status_delta_bits( fax_comm_ptr, fax_status.status_delta_bits );
            }

            // The event is set after the lock is released, so a native waiter that wakes and calls
            // fax_comm_get_status does not block on this lock.
            if ( do_set )
                KERNEL32_IMPORTS.SetEvent( fax_comm.wait_status_change_event );
        }

        /// <summary>
        /// Records the first nonzero error and marks the call ALL_DONE. Completion can be deferred:
        /// a send waits until the audio buffer is drained, and put_read_audio_ptr calls back here
        /// once it empties. A receive waits until transfer_page_number passes page_count, and
        /// _fax_comm_next_receive_transfer_page calls back here. For example, with page_count 3 and
        /// transfer_page_number 2 the result is PENDING; two more next-page calls bring it to 4,
        /// which is more than 3, so ALL DONE follows.
        /// </summary>
        public virtual void set_error_and_all_done( uint error_code, uint extended_error_code )
        {
            // Once error_code is nonzero, later errors, including the SUCCESS (zero) completions,
            // never overwrite it or its extended code.
            if ( fax_status.error_code == 0 && error_code != 0 )
            {
                fax_status.error_code = error_code;
                fax_status.extended_error_code = extended_error_code;

                set_status_delta_bits( FAX_STATUS_DELTA_BITS.ERROR_CODE );
            }

            if ( ( fax_status.mode & FAX_STATUS_MODE.SEND ) != 0 )
            {
                if ( audio_buffer_count == 0 )
                {
                    fax_status.mode |= FAX_STATUS_MODE.ALL_DONE;

                    set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );
                }

                else
                    show.line_write( "waiting for audio read" );

                show.line_write( "Send ALL DONE - error_code = {0}  extened_error_code = {1}", fax_status.error_code, fax_status.extended_error_code );
            }

            else if ( ( fax_status.mode & FAX_STATUS_MODE.RECEIVE ) != 0 )
            {
                if ( fax_status.transfer_page_number > fax_status.page_count )
                {
                    fax_status.mode |= FAX_STATUS_MODE.ALL_DONE;

                    set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );

                    show.line_write( "Receive ALL DONE - error_code = {0}  extened_error_code = {1}", fax_status.error_code, fax_status.extended_error_code );
                }

                else
                    show.line_write( "Receive PENDING ALL DONE" );
            }

            else
            {
                fax_status.mode |= FAX_STATUS_MODE.ALL_DONE;

                set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );

                show.line_write( "ALL DONE - error_code = {0}  extened_error_code = {1}", fax_status.error_code, fax_status.extended_error_code );
            }

            // Runs in every branch. Setting NONE here arms the deferred completion checks in
            // put_read_audio_ptr and _fax_comm_next_receive_transfer_page.
            fax_status.protocol_state = FAX_PROTOCOL_STATE.NONE;

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.PROTOCOL_STATE );
        }

        public virtual void set_error_and_all_done( uint error_code )
        {
            set_error_and_all_done( error_code, 0 );
        }

        /// <summary>
        /// Pushes transfer_page_number past page_count so a receive completes at once instead of
        /// staying pending. For example, page_count 5 gives transfer_page_number 6.
        /// </summary>
        public virtual void set_exception_error_and_all_done( Exception e )
        {
            fax_status.transfer_page_number = ( ushort ) ( fax_status.page_count + 1 );
            set_status_delta_bits( FAX_STATUS_DELTA_BITS.TRANSFER );

            // Exact type comparison. An exception class derived from FB_EXCEPTION falls to the
            // UNKNOWN_EXCEPTION branch.
            if ( e.GetType() == typeof( FB_EXCEPTION ) )
            {
                show.line_write( ( ( FB_EXCEPTION ) e ).fb_error.ToString() );

                set_error_and_all_done(
                  ( ( FB_EXCEPTION ) e ).fb_error.error_number,
                  ( ( FB_EXCEPTION ) e ).fb_error.extended_error_number
                );
            }

            else
            {
                show.line_write( "Unknown Exception {0}", e.ToString() );
                set_error_and_all_done( ( uint ) PLUGIN_FAX_MSG_CLASS.UNKNOWN_EXCEPTION );
            }
        }

        /// <summary>
        /// Computes max_image_transfer_size, the number of bytes native code may move at once. When
        /// sending, it is the free space, or zero while the transfer type is NORMAL, while an
        /// ECCAN/ECCON transfer has an unknown image type, or while a page end is waiting for the
        /// buffer to drain. When receiving, it is the bytes buffered. For example, with
        /// io_buffer_size 8192 and 3000 bytes held, a send allows 5192 and a receive allows 3000.
        /// IMAGE is flagged only when the value changes.
        /// </summary>
        public void set_status_transfer_size_and_free_kbytes()
        {
            ushort transfer_size = ( ushort ) ( io_buffer_size - image_buffer_count );
            ushort max_image_transfer_size;

            if ( ( fax_status.mode & FAX_STATUS_MODE.SEND ) != 0 )
            {
                if ( fax_status.current_transfer_type == FAX_TRANSFER_TYPES.NORMAL
                  || ( fax_status.current_transfer_type & ( FAX_TRANSFER_TYPES.ECCAN | FAX_TRANSFER_TYPES.ECCON ) ) != 0 && fax_status.current_image_type == FAX_IMAGE_TYPES.UNKNOWN
                  || ( mode & PLUGIN_FAX_MODE.DO_END_SEND_PAGE_WHEN_BUFFER_EMPTY_MASK ) != 0 ) // wait til page turned
                    max_image_transfer_size = 0;

                else
                    max_image_transfer_size = transfer_size;
            }

            else
                max_image_transfer_size = image_buffer_count;

            transfer_size /= 1024;

            if ( max_image_transfer_size != fax_status.max_image_transfer_size )
            {
                fax_status.max_image_transfer_size = max_image_transfer_size;

                set_status_delta_bits( FAX_STATUS_DELTA_BITS.IMAGE );
            }
        }

        /// <summary>
        /// Intersects the comm block's requested types with what the device allows. When no
        /// TCF_OR_ECC transfer bit is left, it strips the JBIG, MIXED and GRAY16 image types and
        /// several transfer types; MINIMAL is stripped only on the send side. It then recomputes
        /// the transfer allowance and flags MODEM_PARAMETERS, so fax_comm_get_status writes the
        /// masked snapshot back to native memory.
        /// </summary>
        public void mask_allowed_with_supported()
        {
            fax_comm.allowed_send_image_types &= fax_device.allowed_send_image_types;
            fax_comm.allowed_receive_image_types &= fax_device.allowed_receive_image_types;
            fax_comm.allowed_send_transfer_types &= fax_device.allowed_send_transfer_types;
            fax_comm.allowed_receive_transfer_types &= fax_device.allowed_receive_transfer_types;

            if ( ( fax_comm.allowed_send_transfer_types & FAX_TRANSFER_TYPES.TCF_OR_ECC ) == 0 )
            {
                // XOR with 0xFFFF gives the 16-bit complement of the listed types, so the AND
                // clears only those types.
                fax_comm.allowed_send_image_types &= ( ( FAX_IMAGE_TYPES ) 0xFFFF ^ ( FAX_IMAGE_TYPES.JBIG | FAX_IMAGE_TYPES.MIXED | FAX_IMAGE_TYPES.GRAY16 ) );

                fax_comm.allowed_send_transfer_types &= ( ( FAX_TRANSFER_TYPES ) 0xFF ^ ( FAX_TRANSFER_TYPES.HALFDUPLEX | FAX_TRANSFER_TYPES.ECCON | FAX_TRANSFER_TYPES.NORMAL | FAX_TRANSFER_TYPES.MINIMAL ) );
            }

            if ( ( fax_comm.allowed_receive_transfer_types & FAX_TRANSFER_TYPES.TCF_OR_ECC ) == 0 )
            {
                fax_comm.allowed_receive_image_types &= ( ( FAX_IMAGE_TYPES ) 0xFFFF ^ ( FAX_IMAGE_TYPES.JBIG | FAX_IMAGE_TYPES.MIXED | FAX_IMAGE_TYPES.GRAY16 ) );

                fax_comm.allowed_receive_transfer_types &= ( ( FAX_TRANSFER_TYPES ) 0xFF ^ ( FAX_TRANSFER_TYPES.HALFDUPLEX | FAX_TRANSFER_TYPES.ECCON | FAX_TRANSFER_TYPES.NORMAL ) );
            }

            set_status_transfer_size_and_free_kbytes();

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODEM_PARAMETERS );
        }

        /// <summary>
        /// Fills the image ring buffer from the TIFF until it is full. Nothing is read once every
        /// page is transferred or while ERROR is set. If do_next_read_page is set and advancing
        /// fails, the method returns without reading.
        /// </summary>
        public void read_from_tiff( TIFF_FAX tiff_fax, bool do_next_read_page )
        {
            if ( fax_status.transfer_page_number <= fax_status.page_count
              && ( fax_status.mode & FAX_STATUS_MODE.ERROR ) == 0 )
            {
                if ( do_next_read_page )
                {
                    show.line_write( "tiff_fax.next_read_page" );

                    if ( !tiff_fax.next_read_page() )
                        return;
                }

                while ( true )
                {
                    // Free space in the buffer. Each read is cut at the buffer end so it never
                    // crosses the wrap. For example, with 8192 bytes, 1000 held and in at offset
                    // 7000, the free space is 7192 but only 1192 bytes fit before the end; in then
                    // wraps to start and the next pass reads up to 6000.
                    int c = ( int ) ( io_buffer_size - image_buffer_count );

                    uint c1 = ( uint ) c;

                    if ( c == 0 )
                        break;

                    uint c2 = ( uint ) ( image_buffer_end_ptr.ToInt64() - image_buffer_in_ptr.ToInt64() );

                    if ( c1 > c2 )
                        c1 = c2;

                    // A zero-byte read sets ERROR. That stops this loop and also makes later calls
                    // skip reading until _fax_comm_next_receive_transfer_page clears ERROR.
                    if ( ( c1 = tiff_fax.read( image_buffer_in_ptr, c1 ) ) == 0 )
                    {
                        show.line_write( "tiff_fax.read returned 0" );
                        fax_status.mode |= FAX_STATUS_MODE.ERROR;
                        set_status_delta_bits( FAX_STATUS_DELTA_BITS.MODE );

                        break;
                    }

                    image_buffer_count += ( ushort ) c1;
                    image_buffer_in_ptr = ( IntPtr ) ( image_buffer_in_ptr.ToInt64() + c1 );

                    if ( image_buffer_in_ptr.ToInt64() >= image_buffer_end_ptr.ToInt64() )
                        image_buffer_in_ptr = image_buffer_start_ptr;

                    // The allowance is updated after each chunk, so native code sees newly
                    // buffered data right away.
                    set_status_transfer_size_and_free_kbytes();
                }
            }
        }

        /// <summary>
        /// Refuses a second open while OPEN is set. Otherwise it creates the status event,
        /// allocates the buffers, links the device and comm blocks both ways, marks OPEN and takes
        /// the snapshot. Any failure goes through fax_comm_close and returns the error number
        /// instead of throwing.
        /// </summary>
        public uint _fax_comm_open( IntPtr fax_comm_ptr )
        {
            try
            {
                show.line_write( "_open" );

                if ( ( fax_device.mode & FAX_DEVICE_MODE.OPEN ) != 0 )
                {
                    show.line_write( "_open return IN USE" );
                    return ( uint ) PLUGIN_FAX_MSG_CLASS.IN_USE;
                }

                this.fax_comm_ptr = fax_comm_ptr;

                IntPtr wait_status_change_event;

                // Auto-reset, initially non-signalled, unnamed event. Each SetEvent releases one
                // wait.
                if ( ( wait_status_change_event = KERNEL32_IMPORTS.CreateEvent( IntPtr.Zero, false, false, ( string ) null ) ) == IntPtr.Zero )
                    FB_EXCEPTION.throw_fb_exception( ( Enum ) PLUGIN_FAX_MSG_CLASS.CREATE_EVENT_FAILED );

                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_wait_status_change_event( fax_comm_ptr, wait_status_change_event );

                try
                {
                    INTEROP_UTIL.alloc_unmanaged_data( ref image_buffer_start_ptr, ( int ) io_buffer_size );

                    if ( audio_read_buffer_size != 0 )
                        INTEROP_UTIL.alloc_unmanaged_data( ref audio_buffer_start_ptr, ( int ) audio_read_buffer_size );
                }

                catch
                {
                    // Any allocation failure, image or audio, is reported as this one error code.
                    FB_EXCEPTION.throw_fb_exception( ( Enum ) PLUGIN_FAX_MSG_CLASS.UNABLE_TO_ALLOCATE_IO_BUFFERS );
                }

                // One byte past the last byte of the buffer. Pointers that reach it wrap to start.
                image_buffer_end_ptr = ( IntPtr ) ( image_buffer_start_ptr.ToInt64() + io_buffer_size );

                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_fax_device_ptr( fax_comm_ptr, fax_device_ptr );
                PLUGIN_FAX_W32_IMPORTS.assign_fax_device_active_fax_comm_ptr( fax_device_ptr, fax_comm_ptr );

                fax_device.mode |= FAX_DEVICE_MODE.OPEN;
                PLUGIN_FAX_W32_IMPORTS.assign_fax_device_mode( fax_device_ptr, fax_device.mode );

                // The snapshot is taken last, so it includes the event handle and device pointer
                // just written into the comm block. _fax_comm_close relies on that handle to close
                // the event.
                fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );

                show.line_write( "_open return success" );

                return ( uint ) PLUGIN_FAX_MSG_CLASS.SUCCESS;
            }

            catch( Exception e )
            {
                // Cleanup runs through the subclass's fax_comm_close, and only if the comm pointer
                // was already stored. The IN_USE return happens before that store, so it skips
                // cleanup.
                if ( this.fax_comm_ptr != IntPtr.Zero )
                    fax_comm_close();

                if ( e.GetType() == typeof( FB_EXCEPTION ) )
                {
                    show.line_write( "_comm_open FB_EXCEPTION return\r\n{0}", ( ( FB_EXCEPTION ) e ).fb_error.ToString() );

                    return ( ( FB_EXCEPTION ) e ).fb_error.error_number;
                }

                else
                {
                    show.line_write( "_comm_open return UNKNOWN_EXCEPTION - {0}", e.Message );

                    return ( uint ) PLUGIN_FAX_MSG_CLASS.UNKNOWN_EXCEPTION;
                }
            }
        }

        /// <summary>
        /// Native open carries no instance, so the device name picks the registered plugin. An
        /// unknown name returns FAX_DEVICE_NAME_NOT_REGISTERED without calling any subclass.
        /// </summary>
        public static uint static_fax_comm_open( IntPtr fax_comm_ptr, string device_name )
        {
            PLUGIN_FAX plugin_fax;

            if ( ( plugin_fax = get_plugin_fax( device_name ) ) == null )
                return ( uint ) PLUGIN_FAX_MSG_CLASS.FAX_DEVICE_NAME_NOT_REGISTERED;

            return plugin_fax.fax_comm_open( fax_comm_ptr );
        }

        /// <summary>
        /// Closes the event, unlinks the comm block from the device, clears OPEN and frees both
        /// buffers. The catch-all means this method never throws to its native caller.
        /// </summary>
        public void _fax_comm_close()
        {
            try
            {
                show.line_write( "_close" );

                if ( fax_comm != null && fax_comm.wait_status_change_event != IntPtr.Zero )
                    KERNEL32_IMPORTS.CloseHandle( fax_comm.wait_status_change_event );

                // With the snapshot null, a repeated close skips CloseHandle.
                fax_comm = null;

                PLUGIN_FAX_W32_IMPORTS.assign_fax_device_active_fax_comm_ptr( fax_device_ptr, IntPtr.Zero );

                // XOR with 0xFF leaves every byte-wide mode bit except OPEN, so only OPEN is
                // cleared.
                fax_device.mode &= FAX_DEVICE_MODE.OPEN ^ ( FAX_DEVICE_MODE ) 0xFF;
                PLUGIN_FAX_W32_IMPORTS.assign_fax_device_mode( fax_device_ptr, fax_device.mode );

                INTEROP_UTIL.free_unmanaged_data( ref image_buffer_start_ptr );
                INTEROP_UTIL.free_unmanaged_data( ref audio_buffer_start_ptr );
            }

            catch
            {
            }
        }

        /// <summary>
        /// Returns the call state to idle. It needs a prior successful open, because it writes into
        /// the fax_comm snapshot. The status strings from the last fax_comm_get_status are freed
        /// here, because the fresh FAX_STATUS no longer refers to them.
        /// </summary>
        public void _fax_comm_reset()
        {
            show.line_write( "_reset" );

            if ( sip_call_id_int_ptr != IntPtr.Zero )
            {
                Marshal.FreeHGlobal( sip_call_id_int_ptr );
                sip_call_id_int_ptr = IntPtr.Zero;
            }

            if ( referred_by_int_ptr != IntPtr.Zero )
            {
                Marshal.FreeHGlobal( referred_by_int_ptr );
                referred_by_int_ptr = IntPtr.Zero;
            }

            fax_status = new FAX_STATUS();

            fax_comm.remote_csid = string.Empty;
            fax_comm.remote_dtmf_digits = string.Empty;
            fax_comm.sub_address = string.Empty;
            fax_comm.dial_prefix_used = string.Empty;
            fax_comm.dial_number = string.Empty;
            fax_comm.caller_id = string.Empty;
            fax_comm.local_csid = string.Empty;

            // The allowed types and ring count go back to the device defaults;
            // mask_allowed_with_supported narrows them again later.
            fax_comm.rings_before_answer = fax_device.rings_before_answer;
            fax_comm.allowed_send_transfer_types = fax_device.allowed_send_transfer_types;
            fax_comm.allowed_receive_transfer_types = fax_device.allowed_receive_transfer_types;
            fax_comm.allowed_send_image_types = fax_device.allowed_send_image_types;
            fax_comm.allowed_receive_image_types = fax_device.allowed_receive_image_types;

            fax_comm.mode = FAX_COMM_MODE.NONE;

            // Rewinding both pointers with a zero count empties the ring buffers without clearing
            // their memory.
            image_buffer_in_ptr = image_buffer_out_ptr = image_buffer_start_ptr;
            audio_buffer_out_ptr = audio_buffer_in_ptr = audio_buffer_start_ptr;

            image_buffer_count = 0;
            audio_buffer_count = 0;

            PLUGIN_FAX_W32_IMPORTS.assign_fax_device_audio_read_buffer_count( fax_device_ptr, 0 );

            set_status_transfer_size_and_free_kbytes();

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.ASSIGN_ALL );

            // Plain assignment, not OR. It drops auto-answer, manual-receive and page flags, and
            // leaves only the pending signal for the ASSIGN_ALL change.
            mode = PLUGIN_FAX_MODE.DO_SET_WAIT_STATUS_CHANGE_EVENT_MASK;
        }

        /// <summary>
        /// Copies fax_status into the caller's buffer, hands over every delta bit collected since
        /// the last call, and then clears them on both sides. The lock keeps a concurrent
        /// check_and_set_wait_status_change_event from pushing bits that are about to be cleared.
        /// </summary>
        public void fax_comm_get_status( IntPtr fax_status_ptr )
        {
            lock ( this )
            {
                Marshal.StructureToPtr( fax_status, fax_status_ptr, false );

                // The marshaller wrote new string pointers into the caller's buffer. Only the
                // latest pointer per field is kept; an older one is freed when a different one
                // appears, so at most one string per field stays outstanding.
                IntPtr str_ptr = Marshal.ReadIntPtr( fax_status_ptr, ( int ) sip_call_id_str_ptr_unmanaged_fax_status_offset );

                if ( str_ptr != sip_call_id_int_ptr )
                {
                    if ( sip_call_id_int_ptr != IntPtr.Zero )
                        Marshal.FreeHGlobal( sip_call_id_int_ptr );

                    sip_call_id_int_ptr = str_ptr;
                }

                str_ptr = Marshal.ReadIntPtr( fax_status_ptr, ( int ) referred_by_str_ptr_unmanaged_fax_status_offset );

                if ( str_ptr != referred_by_int_ptr )
                {
                    if ( referred_by_int_ptr != IntPtr.Zero )
                        Marshal.FreeHGlobal( referred_by_int_ptr );

                    referred_by_int_ptr = str_ptr;
                }

                // Masked allowed types reach native memory only here. The snapshot is marshalled
                // to a temporary block, copied over the live comm block and freed in the finally
                // clause whether or not the copy succeeded.
                if ( ( fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.MODEM_PARAMETERS ) != 0 )
                {
                    IntPtr fax_comm_ptr = IntPtr.Zero;

                    try
                    {
                        INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure( ref fax_comm_ptr, fax_comm );

                        PLUGIN_FAX_W32_IMPORTS.fax_comm_memcpy( this.fax_comm_ptr, fax_comm_ptr, Marshal.SizeOf( typeof( FAX_COMM ) ) );
                    }

                    catch
                    {
                    }

                    finally
                    {
                        INTEROP_UTIL.free_unmanaged_data_structure( ref fax_comm_ptr, typeof( FAX_COMM ) );
                    }

                    PLUGIN_FAX_W32_IMPORTS.assign_fax_device_mode( fax_device_ptr, fax_device.mode );
                }

                fax_status.status_delta_bits = ( FAX_STATUS_DELTA_BITS ) 0;

                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_status_delta_bits( this.fax_comm_ptr, ( FAX_STATUS_DELTA_BITS ) 0 );
            }
        }

        /// <summary>
        /// Re-reads the comm block, masks its allowed types, and turns auto-answer on for any
        /// nonzero ring count. For example, 2 rings sets AUTO_ANSWER_MASK and 0 clears it.
        /// </summary>
        public void _fax_comm_set_auto_answer_mode()
        {
            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );

            show.line_write( "_set_auto_answer_mode rings_before_answer = {0}  local_csid = {1}", fax_comm.rings_before_answer, fax_comm.local_csid );

            mask_allowed_with_supported();

            if ( fax_comm.rings_before_answer == 0 )
                mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.AUTO_ANSWER_MASK;

            else
                mode |= PLUGIN_FAX_MODE.AUTO_ANSWER_MASK;
        }

        /// <summary>
        /// Starts an outgoing call. If a send or receive is already active, it releases the hold-up
        /// and throws IS_RINGING_OR_BUSY to the caller.
        /// </summary>
        public void _fax_comm_dial( bool dont_use_dial_prefix )
        {
            mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.AUTO_ANSWER_MASK;

            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );

            show.line_write( "_dial dont_use_dial_prefex = {0}  number = {1} local_csid = {2}", dont_use_dial_prefix, fax_comm.dial_number, fax_comm.local_csid );

            if ( ( fax_status.mode & ( FAX_STATUS_MODE.SEND | FAX_STATUS_MODE.RECEIVE ) ) != 0 )
            {
                fax_comm_release_holdup( false );

                FB_EXCEPTION.throw_fb_exception( PLUGIN_FAX_MSG_CLASS.IS_RINGING_OR_BUSY );
            }

            // SEND must be set before masking, because mask_allowed_with_supported recomputes the
            // allowance and picks the send-side rules only when SEND is set.
            fax_status.mode |= FAX_STATUS_MODE.SEND;

            mask_allowed_with_supported();

            // An empty number always dials without a prefix. Otherwise the device's dial_prefix
            // string is recorded as the prefix used.
            if ( dont_use_dial_prefix || fax_comm.dial_number == string.Empty )
                mode |= PLUGIN_FAX_MODE.DONT_USE_DIAL_PREFIX_MASK;

            else
            {
                mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.DONT_USE_DIAL_PREFIX_MASK;
                fax_comm.dial_prefix_used = fax_device.dial_prefix_string_ptr;
            }

            fax_status.transfer_page_number = 1;
            fax_status.protocol_state = FAX_PROTOCOL_STATE.SENDING;
            set_status_transfer_size_and_free_kbytes();
            set_status_delta_bits( FAX_STATUS_DELTA_BITS.ASSIGN_ALL );
        }

        /// <summary>
        /// Starts a receive on demand. RECEIVE is set before masking, so the allowance is computed
        /// as bytes held rather than free space. Unlike _fax_comm_dial, it does not check for an
        /// active call.
        /// </summary>
        public void _fax_comm_manual_receive()
        {
            show.line_write( "_manual_receive" );

            mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.AUTO_ANSWER_MASK;

            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );

            fax_status.mode |= FAX_STATUS_MODE.RECEIVE;
            mode |= PLUGIN_FAX_MODE.DOING_MANUAL_RECEIVE_MASK;

            mask_allowed_with_supported();

            fax_status.transfer_page_number = 1;

            fax_status.protocol_state = FAX_PROTOCOL_STATE.RECEIVING;

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.ASSIGN_ALL );
        }

        /// <summary>
        /// Publishes the out pointer to the comm block and returns how many bytes may be read
        /// there. The count is the allowance cut at the buffer end. For example, an allowance of
        /// 3000 with out at offset 7000 of 8192 gives 1192.
        /// </summary>
        public uint fax_comm_get_read_image_ptr()
        {
            uint count;

            lock ( this )
            {
                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_transfer_image_ptr( fax_comm_ptr, image_buffer_out_ptr );

                uint count_until_end = ( uint ) ( image_buffer_end_ptr.ToInt64() - image_buffer_out_ptr.ToInt64() );

                count = fax_status.max_image_transfer_size;

                if ( count > count_until_end )
                    count = count_until_end;
            }

            return count;
        }

        /// <summary>
        /// Advances out past the bytes consumed, wrapping to start on reaching end, and lowers the
        /// count. count_to_put is expected to be no more than the last get returned.
        /// </summary>
        public void _fax_comm_put_read_image_ptr( uint count_to_put )
        {
            image_buffer_out_ptr = ( IntPtr ) ( image_buffer_out_ptr.ToInt64() + count_to_put );

            if ( image_buffer_out_ptr.ToInt64() >= image_buffer_end_ptr.ToInt64() )
                image_buffer_out_ptr = image_buffer_start_ptr;

            image_buffer_count -= ( ushort ) count_to_put;

            set_status_transfer_size_and_free_kbytes();
        }

        /// <summary>
        /// Same as the read side, but it publishes the in pointer. In send mode the allowance is
        /// the free space, so the count is the free space cut at the buffer end.
        /// </summary>
        public uint fax_comm_get_write_image_ptr()
        {
            uint count;

            lock ( this )
            {
                PLUGIN_FAX_W32_IMPORTS.assign_fax_comm_transfer_image_ptr( fax_comm_ptr, image_buffer_in_ptr );

                uint count_until_end = ( uint ) ( image_buffer_end_ptr.ToInt64() - image_buffer_in_ptr.ToInt64() );

                count = fax_status.max_image_transfer_size;

                if ( count > count_until_end )
                    count = count_until_end;
            }

            return count;
        }

        /// <summary>
        /// Advances in past the bytes written, wrapping at end, and raises the count, which in turn
        /// shrinks the send allowance.
        /// </summary>
        public void _fax_comm_put_write_image_ptr( uint count_to_put )
        {
            image_buffer_in_ptr = ( IntPtr ) ( image_buffer_in_ptr.ToInt64() + count_to_put );

            if ( image_buffer_in_ptr.ToInt64() >= image_buffer_end_ptr.ToInt64() )
                image_buffer_in_ptr = image_buffer_start_ptr;

            image_buffer_count += ( ushort ) count_to_put;

            set_status_transfer_size_and_free_kbytes();
        }

        /// <summary>
        /// Clears ERROR so read_from_tiff can run again, moves to the next page and raises the
        /// next-page flag. If that passes the last page and the protocol already ended, the receive
        /// that set_error_and_all_done left pending is completed here.
        /// </summary>
        public void _fax_comm_next_receive_transfer_page()
        {
            fax_status.mode &= ( ( FAX_STATUS_MODE ) 0xFFFF ^ FAX_STATUS_MODE.ERROR );

            fax_status.transfer_page_number++;

            show.line_write( "_next_receive_transfer_page ++transfer_page_number = {0}", fax_status.transfer_page_number );

            mode |= PLUGIN_FAX_MODE.DO_NEXT_RECEIVE_PAGE_MASK;

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.RECEIVE_PAGE_HANDSHAKE_BITS );

            if ( fax_status.transfer_page_number > fax_status.page_count )
            {
                if ( fax_status.protocol_state == FAX_PROTOCOL_STATE.NONE )
                    set_error_and_all_done( ( uint ) PLUGIN_FAX_MSG_CLASS.SUCCESS );
            }
        }

        /// <summary>
        /// Marks the page end. The flag is set before the allowance is recomputed, so the allowance
        /// drops to zero and no more writes are allowed until the page is turned.
        /// </summary>
        public void _fax_comm_end_send_transfer_page( bool more_pages_to_follow, uint page_line_count )
        {
            this.page_line_count = page_line_count;

            mode |= PLUGIN_FAX_MODE.DO_END_SEND_PAGE_WHEN_BUFFER_EMPTY_MASK;
            set_status_transfer_size_and_free_kbytes();

            if ( more_pages_to_follow )
                mode |= PLUGIN_FAX_MODE.MORE_PAGES_TO_FOLLOW_MASK;

            else
                mode &= ( PLUGIN_FAX_MODE ) 0xFFFFFFFF ^ PLUGIN_FAX_MODE.MORE_PAGES_TO_FOLLOW_MASK;

            fax_status.transfer_page_number++;

            show.line_write( "_end_send_transfer_page more_pages = {0}  page_line_count = {1} ++transfer_page_number = {2}",
              more_pages_to_follow, page_line_count, fax_status.transfer_page_number
            );

            set_status_delta_bits( FAX_STATUS_DELTA_BITS.TRANSFER );
        }

		/// <summary>
		/// Base behaviour only refreshes the snapshot and ignores accept_call. Subclasses may
		/// override it to act on the call.
		/// </summary>
		public virtual void fax_comm_release_holdup( bool accept_call )
		{
            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );
		}

		// thread stuff

		private void thread_func()
        {
            // Runs on the managed thread and calls the native thread function with the parameter
            // stored by start_thread_via_dotnet.
            PLUGIN_FAX_W32_IMPORTS.call_thread_func( thread_func_ptr, thread_param_ptr );
        }

        /// <summary>
        /// Native code asks the managed side to create its worker thread. The arguments go into
        /// fields that thread_func reads when the thread runs.
        /// </summary>
        void start_thread_via_dotnet( IntPtr thread_func_ptr, IntPtr thread_param_ptr )
        {
            this.thread_func_ptr = thread_func_ptr;
            this.thread_param_ptr = thread_param_ptr;

            // 128K stack size
            thread = new Thread( new ThreadStart( thread_func ), 128 * 1024 );
            thread.Start();
        }

        /// <summary>
        /// Blocks until the native thread function returns. Clearing the field makes a repeated
        /// wait return at once.
        /// </summary>
        void wait_thread_exit_via_dotnet()
        {
            if ( thread != null )
            {
                thread.Join();
                thread = null;
            }
        }

        // audio stuff

        IntPtr get_read_audio_ptr( ref uint count_ptr )
        {
            // Returns the audio out pointer and sets count_ptr to the bytes buffered, cut at the
            // buffer end. For example, 5000 bytes held with out 3000 bytes before end gives 3000;
            // the rest is returned after the wrap.
            lock ( this )
            {
                uint c1 = ( uint ) ( audio_buffer_end_ptr.ToInt64() - audio_buffer_out_ptr.ToInt64() );

                if ( ( count_ptr = audio_buffer_count ) > c1 )
                    count_ptr = c1;

                show.line_write( "get_read_audio_ptr = {0}", count_ptr );

                return audio_buffer_out_ptr;
            }
        }

        /// <summary>
        /// Consumes audio bytes read by native code. On empty, both pointers go back to start, and
        /// if the protocol has already ended, the deferred send completion runs. The new count is
        /// published to the native device block.
        /// </summary>
        void put_read_audio_ptr( uint count_to_put )
        {
            lock ( this )
            {
                show.line_write( "put_read_audio_ptr = {0}", count_to_put );

                if ( ( audio_buffer_out_ptr = ( IntPtr ) ( audio_buffer_out_ptr.ToInt64() + count_to_put ) ).ToInt64() >= audio_buffer_end_ptr.ToInt64() )
                    audio_buffer_out_ptr = audio_buffer_start_ptr;

                if ( ( audio_buffer_count -= count_to_put ) == 0 )
                {
                    audio_buffer_out_ptr = audio_buffer_in_ptr = audio_buffer_start_ptr;

                    if ( fax_status.protocol_state == FAX_PROTOCOL_STATE.NONE )
                        set_error_and_all_done( ( uint ) PLUGIN_FAX_MSG_CLASS.SUCCESS );
                }

                show.line_write( "audio_buffer_count = {0}", audio_buffer_count );

                PLUGIN_FAX_W32_IMPORTS.assign_fax_device_audio_read_buffer_count( fax_device_ptr, audio_buffer_count );
            }

            // Signalled after the lock is released, so a waiter that wakes can take the lock
            // without blocking on this one.
            check_and_set_wait_status_change_event();
        }

        /// <summary>
        /// Copies as much of audio_data as fits into the ring buffer; bytes beyond the free space
        /// are dropped. A copy that reaches the end is split in two. For example, with a 8192-byte
        /// buffer, 2000 bytes held, in at 7000 and 3000 new bytes: 1192 bytes go before the wrap
        /// and 1808 after, in ends at 1808 and the count becomes 5000.
        /// </summary>
        public void write_audio_data_to_unmanaged_audio_buffer( byte[] audio_data )
        {
            lock ( this )
            {
                uint c1, c2, sof;

                sof = 0;
                show.line_write( "write_audio_data_to_unmanaged_audio_buffer = {0}", audio_data.Length );

                int c = ( int ) audio_read_buffer_size - ( int ) audio_buffer_count;

                // Zero free space skips the copy, the count update and the IMAGE flag.
                if ( ( c1 = ( uint ) c ) > 0 )
                {
                    if ( ( uint ) c1 > audio_data.Length )
                        c1 = ( uint ) audio_data.Length;

                    c2 = ( uint ) ( audio_buffer_end_ptr.ToInt64() - audio_buffer_in_ptr.ToInt64() );

                    // When the data exactly fills the space to the end, in wraps to start and the
                    // second copy moves zero bytes.
                    if ( c1 >= c2 )
                    {
                        Marshal.Copy( audio_data, 0, audio_buffer_in_ptr, ( int ) c2 );

                        audio_buffer_in_ptr = audio_buffer_start_ptr;
                        sof = c2;
                        c1 -= c2;
                        audio_buffer_count += c2;
                    }

                    Marshal.Copy( audio_data, ( int ) sof, audio_buffer_in_ptr, ( int ) c1 );
                    audio_buffer_in_ptr = ( IntPtr ) ( audio_buffer_in_ptr.ToInt64() + c1 );

                    audio_buffer_count += c1;

                    PLUGIN_FAX_W32_IMPORTS.assign_fax_device_audio_read_buffer_count( fax_device_ptr, audio_buffer_count );

                    set_status_delta_bits( FAX_STATUS_DELTA_BITS.IMAGE );
                }
            }
        }

        /// <summary>
        /// Native callback; the value is only stored for subclasses.
        /// </summary>
        private void set_mega_dial_number( string mega_dial_number )
        {
            this.mega_dial_number = mega_dial_number;
        }

        /// <summary>
        /// Native callback; both values are stored as given, with no checks.
        /// </summary>
        private void set_sip_authentication_username_password( string username, string password )
        {
            sip_authentication_username = username;
            sip_authentication_password = password;
        }

        private void set_sip_custom_tags( string tags )
        {
            this.sip_custom_tags = tags;
        }

		/// <summary>
		/// Registers this device. It is added to the shared list first, so static_fax_comm_open can
		/// find it as soon as native code has the delegates. The show output is opened for a
		/// header, then switched to TO_NOTHING.
		/// </summary>
		public void add_fax_device()
        {
            lock ( this )
            {
                plugin_list.Add( this );

                show.open( show_mode, show_file_path, fax_device );
                show.write_line( DateTime.UtcNow.ToString( "r" ) );
                show.write_line( "{0} debug for {1}", GetType().Name, fax_device.fax_device_name );

                show.change_mode( SHOW_TYPE_AND_MODE.TO_NOTHING );
                show_file_path = string.Empty;

				// Only the open delegate is bound to a static method, which finds the instance by
				// name. Every other delegate is bound to this instance.
				fax_comm_open_delegate = new FAX_COMM_OPEN_DELEGATE( static_fax_comm_open );
				fax_comm_close_delegate = new FAX_COMM_CLOSE_DELEGATE( fax_comm_close );
				fax_comm_reset_delegate = new FAX_COMM_RESET_DELEGATE( fax_comm_reset );
				fax_comm_get_status_delegate = new FAX_COMM_GET_STATUS_DELEGATE( fax_comm_get_status );
				fax_comm_set_auto_answer_mode_delegate = new FAX_COMM_SET_AUTO_ANSWER_MODE_DELEGATE( fax_comm_set_auto_answer_mode );
				fax_comm_dial_delegate = new FAX_COMM_DIAL_DELEGATE( fax_comm_dial );
				fax_comm_manual_receive_delegate = new FAX_COMM_MANUAL_RECEIVE_DELEGATE( fax_comm_manual_receive );
				fax_comm_get_read_image_ptr_delegate = new FAX_COMM_GET_READ_IMAGE_PTR_DELEGATE( fax_comm_get_read_image_ptr );
				fax_comm_put_read_image_ptr_delegate = new FAX_COMM_PUT_READ_IMAGE_PTR_DELEGATE( fax_comm_put_read_image_ptr );
				fax_comm_get_write_image_ptr_delegate = new FAX_COMM_GET_WRITE_IMAGE_PTR_DELEGATE( fax_comm_get_write_image_ptr );
				fax_comm_put_write_image_ptr_delegate = new FAX_COMM_PUT_WRITE_IMAGE_PTR_DELEGATE( fax_comm_put_write_image_ptr );
				fax_comm_next_receive_transfer_page_delegate = new FAX_COMM_NEXT_RECEIVE_TRANSFER_PAGE_DELEGATE( fax_comm_next_receive_transfer_page );
				fax_comm_end_send_transfer_page_delegate = new FAX_COMM_END_SEND_TRANSFER_PAGE_DELEGATE( fax_comm_end_send_transfer_page );
				fax_comm_release_holdup_delegate = new FAX_COMM_RELEASE_HOLDUP_DELEGATE( fax_comm_release_holdup );
				start_thread_via_dotnet_delegate = new START_THREAD_VIA_DOTNET_DELEGATE( start_thread_via_dotnet );
				wait_thread_exit_via_dotnet_delegate = new WAIT_THREAD_EXIT_VIA_DOTNET_DELEGATE( wait_thread_exit_via_dotnet );
				get_read_audio_ptr_delegate = new GET_READ_AUDIO_PTR_DELEGATE( get_read_audio_ptr );
				put_read_audio_ptr_delegate = new PUT_READ_AUDIO_PTR_DELEGATE( put_read_audio_ptr );
                set_mega_dial_number_delegate = new SET_MEGA_DIAL_NUMBER_DELEGATE( set_mega_dial_number );
                set_sip_authentication_username_password_delegate = new SET_SIP_AUTHENTICATION_USERNAME_PASSWORD_DELEGATE( set_sip_authentication_username_password );
                set_sip_custom_tags_delegate = new SET_SIP_CUSTOM_TAGS_DELEGATE( set_sip_custom_tags );

                // A snapshot of fax_device at this moment. Settings changed afterwards are not in
                // the native copy, except mode pushed through assign_fax_device_mode.
                INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure( ref fax_device_ptr, fax_device );

				PLUGIN_FAX_W32_IMPORTS.add_fax_device( fax_device_ptr, fax_comm_open_delegate, fax_comm_close_delegate, fax_comm_reset_delegate, fax_comm_get_status_delegate,
					fax_comm_set_auto_answer_mode_delegate, fax_comm_dial_delegate, fax_comm_manual_receive_delegate,
					fax_comm_get_read_image_ptr_delegate, fax_comm_put_read_image_ptr_delegate,
					fax_comm_get_write_image_ptr_delegate, fax_comm_put_write_image_ptr_delegate,
					fax_comm_next_receive_transfer_page_delegate, fax_comm_end_send_transfer_page_delegate,
					fax_comm_release_holdup_delegate, start_thread_via_dotnet_delegate, wait_thread_exit_via_dotnet_delegate,
					get_read_audio_ptr_delegate, put_read_audio_ptr_delegate, audio_read_buffer_size,
                    set_mega_dial_number_delegate, set_sip_authentication_username_password_delegate, set_sip_custom_tags_delegate
				);
			}
		}

        /// <summary>
        /// Unregisters from native code before freeing the unmanaged device copy that native code
        /// points to. Both steps are skipped if the device was never added, but list removal and
        /// closing the show always run.
        /// </summary>
        public void remove_fax_device()
        {
            lock ( this )
            {
                if ( fax_device_ptr != IntPtr.Zero )
                {
                    PLUGIN_FAX_W32_IMPORTS.remove_fax_device( fax_device_ptr );

                    INTEROP_UTIL.free_unmanaged_data_structure( ref fax_device_ptr, typeof( FAX_DEVICE ) );
                }

                plugin_list.Remove( this );

                show.close();
            }
        }

		/// <summary>
		/// Loads settings from the registry key. Each value falls back to the current field when it
		/// is absent, so defaults set in code or by a subclass survive.
		/// </summary>
		public void read_device_registry( RegistryKey reg_key )
        {
            // The default passed in is the low four bits of the current show_mode.
            show_mode = ( SHOW_TYPE_AND_MODE ) ( int ) Utils.read_registry_named_value( reg_key, "debug_show_output", ( uint ) show_mode & 0x0F, PLUGIN_FAX_UTIL.show_output_named_values );
            show_file_path = reg_key.GetValue( "debug_show_file_path", show_file_path ).ToString();
            show_ring3_buffer_size = Utils.read_registry_uint( reg_key, "show_ring3_buffer_size", show_ring3_buffer_size );
            show_console_scroll_back_buffer_size = Utils.read_registry_uint( reg_key, "show_console_scroll_back_buffer_size", show_console_scroll_back_buffer_size );

            // Truncated to ushort. For example, a registry value of 70000 becomes 4464.
            io_buffer_size = ( ushort ) Utils.read_registry_uint( reg_key, "io_buffer_size", io_buffer_size );
            audio_read_buffer_size = Utils.read_registry_uint( reg_key, "audio_read_buffer_size", audio_read_buffer_size );
            fax_device.mode = ( FAX_DEVICE_MODE ) ( byte ) Utils.read_registry_named_masks( reg_key, "mode", ( uint ) fax_device.mode, PLUGIN_FAX_UTIL.fax_device_mode_registry_named_masks );
            fax_device.rings_before_answer = ( byte ) Utils.read_registry_uint( reg_key, "rings_before_answer", fax_device.rings_before_answer );
            fax_device.default_csid = reg_key.GetValue( "csid", fax_device.default_csid ).ToString();
            fax_device.dial_prefix_string_ptr = reg_key.GetValue( "dial_prefix", fax_device.dial_prefix_string_ptr ).ToString();

            fax_device.allowed_send_image_types = ( FAX_IMAGE_TYPES ) ( ushort ) Utils.read_registry_named_masks( reg_key, "allowed_send_image_types", ( uint ) fax_device.allowed_send_image_types, PLUGIN_FAX_UTIL.image_type_registry_named_masks );
            fax_device.allowed_receive_image_types = ( FAX_IMAGE_TYPES ) ( ushort ) Utils.read_registry_named_masks( reg_key, "allowed_receive_image_types", ( uint ) fax_device.allowed_receive_image_types, PLUGIN_FAX_UTIL.image_type_registry_named_masks );

            fax_device.allowed_send_transfer_types = ( FAX_TRANSFER_TYPES ) ( byte ) Utils.read_registry_named_masks( reg_key, "allowed_send_transfer_types", ( uint ) fax_device.allowed_send_transfer_types, PLUGIN_FAX_UTIL.transfer_type_registry_named_masks );
            fax_device.allowed_receive_transfer_types = ( FAX_TRANSFER_TYPES ) ( byte ) Utils.read_registry_named_masks( reg_key, "allowed_receive_transfer_types", ( uint ) fax_device.allowed_receive_transfer_types, PLUGIN_FAX_UTIL.transfer_type_registry_named_masks );

            // The same TCF_OR_ECC rule as in mask_allowed_with_supported, applied here only to the
            // device's image types.
            if ( ( fax_device.allowed_send_transfer_types & FAX_TRANSFER_TYPES.TCF_OR_ECC ) == 0 )
                fax_device.allowed_send_image_types &= ( ( FAX_IMAGE_TYPES ) 0xFFFF ^ ( FAX_IMAGE_TYPES.JBIG | FAX_IMAGE_TYPES.MIXED | FAX_IMAGE_TYPES.GRAY16 ) );

            if ( ( fax_device.allowed_receive_transfer_types & FAX_TRANSFER_TYPES.TCF_OR_ECC ) == 0 )
                fax_device.allowed_receive_image_types &= ( ( FAX_IMAGE_TYPES ) 0xFFFF ^ ( FAX_IMAGE_TYPES.JBIG | FAX_IMAGE_TYPES.MIXED | FAX_IMAGE_TYPES.GRAY16 ) );

            // Added after the masks, so NATIVE_BIT_ORDER is always allowed whatever the registry
            // holds.
            fax_device.allowed_send_image_types |= FAX_IMAGE_TYPES.NATIVE_BIT_ORDER;
            fax_device.allowed_receive_image_types |= FAX_IMAGE_TYPES.NATIVE_BIT_ORDER;
		}
	}
}
