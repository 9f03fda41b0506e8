// Host example for the fax plug-in: a stand-in for the native fax server that hosts
// PLUGIN_FAX devices through the DOTFAX_PLUGIN driver, doing its part and no more (see below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace TalriVia.PluginFaxHost
{
    /// <summary>
    /// Host example: plays the native fax server that hosts PLUGIN_FAX devices through the
    /// DOTFAX_PLUGIN driver (stubs/native/DOTFAX_PLUGIN.c), and no more. It sets up two plug-in
    /// devices from their registry keys, opens a port on each through the driver's fax comm
    /// interface, dials from one to the other and sends a TIFF's pages; the other answers and
    /// writes the pages it receives to a TIFF.
    ///
    ///   PluginFaxHost.exe tiff_to_send received_tiff [page_to_hang_up_in]
    ///   PluginFaxHost.exe --answer        (answers with no call offered)
    /// </summary>
    public static class PLUGIN_FAX_HOST
    {
        public const string SENDER = "LOOP0", RECEIVER = "LOOP1";
        const string REGISTRY_PATH = @"Software\TalriVia\PluginFaxHost\";

        public class RESULT
        {
            public FAX_STATUS send_status, receive_status;
            public int received_page_count;
        }

        public static int Main( string[] args )
        {
            try
            {
                if ( args.Length == 1 && args[ 0 ] == "--answer" )
                {
                    show( "answer", answer_without_call() );
                    return 0;
                }

                if ( args.Length < 2 )
                {
                    Console.Error.WriteLine( "PluginFaxHost.exe tiff_to_send received_tiff [page_to_hang_up_in] | --answer" );
                    return 2;
                }

                RESULT result = pass_call( args[ 0 ], args[ 1 ], args.Length > 2 ? int.Parse( args[ 2 ] ) : 0 );
                show( "send", result.send_status );
                show( "receive", result.receive_status );
                Console.WriteLine( "{0} page(s) received into {1}", result.received_page_count, args[ 1 ] );
                return 0;
            }

            catch ( Exception e )
            {
                Console.Error.WriteLine( e );
                return 1;
            }
        }

        static void show( string what, FAX_STATUS fax_status )
        {
            Console.WriteLine( "{0}: mode = {1}  error_code = 0x{2:X8}  page_count = {3}  protocol_state = {4}",
              what, fax_status.mode, fax_status.error_code, fax_status.page_count, fax_status.protocol_state );
        }

        /// <summary>
        /// Sends the TIFF from SENDER to RECEIVER; with page_to_hang_up_in, the sender hangs up
        /// halfway through that page.
        /// </summary>
        public static RESULT pass_call( string tiff_to_send, string received_tiff, int page_to_hang_up_in )
        {
            RESULT result = new RESULT();
            List<byte[]> pages = new List<byte[]>();
            List<uint> page_lengths = new List<uint>();
            FAX_IMAGE_TYPES image_types = FAX_PORT.read_tiff( tiff_to_send, pages, page_lengths );
            LOOPBACK_FAX[] devices = { add_device( SENDER ), add_device( RECEIVER ) };

            try
            {
                FAX_PORT sender = new FAX_PORT( SENDER ), receiver = new FAX_PORT( RECEIVER );
                Exception receive_exception = null;
                Thread receive_thread = new Thread( () =>
                {
                    try
                    {
                        result.received_page_count = receiver.receive( true, received_tiff );
                    }

                    catch ( Exception e )
                    {
                        receive_exception = e;
                    }
                } );

                receive_thread.Start();
                sender.send( pages, page_lengths, image_types, RECEIVER, page_to_hang_up_in );
                receive_thread.Join();

                result.send_status = sender.fax_status;
                result.receive_status = receiver.fax_status;
                sender.close();
                receiver.close();

                if ( receive_exception != null )
                    throw receive_exception;
            }

            finally
            {
                foreach ( LOOPBACK_FAX device in devices )
                    device.remove_fax_device();
            }

            return result;
        }

        /// <summary>
        /// Answers on RECEIVER while nobody calls; returns the status the answer ends with.
        /// </summary>
        public static FAX_STATUS answer_without_call()
        {
            LOOPBACK_FAX device = add_device( RECEIVER );

            try
            {
                FAX_PORT receiver = new FAX_PORT( RECEIVER );

                receiver.receive( false, null );
                receiver.close();

                return receiver.fax_status;
            }

            finally
            {
                device.remove_fax_device();
            }
        }

        /// <summary>
        /// A device as the fax server sets one up: its port settings in its registry key, read by
        /// the device, then registered with the driver.
        /// </summary>
        public static LOOPBACK_FAX add_device( string name )
        {
            LOOPBACK_FAX device = new LOOPBACK_FAX( name );

            using ( RegistryKey key = Registry.CurrentUser.CreateSubKey( REGISTRY_PATH + name ) )
            {
                key.SetValue( "mode", "fax_in, fax_out" );
                key.SetValue( "csid", name );
                key.SetValue( "allowed_send_image_types", "huffman, two_d_huffman, t6, coarse, fine" );
                key.SetValue( "allowed_receive_image_types", "huffman, two_d_huffman, t6, coarse, fine" );
                key.SetValue( "allowed_send_transfer_types", "tcf, eccon" );
                key.SetValue( "allowed_receive_transfer_types", "tcf, eccon" );
                device.read_device_registry( key );
            }

            // The line also moves the coded page as a fax TIFF stores it (ISG), which no registry
            // name says.
            device.fax_device.allowed_send_image_types |= FAX_IMAGE_TYPES.ISG;
            device.fax_device.allowed_receive_image_types |= FAX_IMAGE_TYPES.ISG;

            device.add_fax_device();

            return device;
        }
    }

    /// <summary>
    /// The fax server's port on one device, driven through the driver's fax comm interface.
    /// </summary>
    public class FAX_PORT
    {
        const string DLL = "plugin_fax_w32.dll";

        [DllImport( DLL )] static extern IntPtr get_next_fax_device_ptr( IntPtr fax_device_ptr );
        [DllImport( DLL )] static extern uint fax_comm_open( IntPtr fax_device_ptr, out IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_close( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_reset( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_get_status( IntPtr fax_comm_ptr, IntPtr fax_status_ptr, out uint audio_read_buffer_count );
        [DllImport( DLL )] static extern void fax_comm_dial( IntPtr fax_comm_ptr, bool dont_use_dial_prefix );
        [DllImport( DLL )] static extern void fax_comm_manual_receive( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern uint fax_comm_get_write_image_ptr( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_put_write_image_ptr( IntPtr fax_comm_ptr, uint count );
        [DllImport( DLL )] static extern uint fax_comm_get_read_image_ptr( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_put_read_image_ptr( IntPtr fax_comm_ptr, uint count );
        [DllImport( DLL )] static extern IntPtr get_transfer_image_ptr( IntPtr fax_comm_ptr );
        [DllImport( DLL )] static extern void fax_comm_end_send_transfer_page( IntPtr fax_comm_ptr, bool more_pages_to_follow, uint page_line_count );
        [DllImport( DLL )] static extern void fax_comm_next_receive_transfer_page( IntPtr fax_comm_ptr );

        const uint WAIT_MSECS = 10000;

        IntPtr fax_comm_ptr, fax_status_ptr;
        FAX_COMM fax_comm;
        public FAX_STATUS fax_status = new FAX_STATUS();

        public FAX_PORT( string device_name )
        {
            IntPtr fax_device_ptr = IntPtr.Zero;

            while ( ( fax_device_ptr = get_next_fax_device_ptr( fax_device_ptr ) ) != IntPtr.Zero
              && Marshal.PtrToStringAnsi( fax_device_ptr ) != device_name )
                ;

            uint error = fax_comm_open( fax_device_ptr, out fax_comm_ptr );

            if ( error != 0 )
                FB_EXCEPTION.throw_fb_exception( new FB_ERROR( error ) );

            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );
            fax_status_ptr = Marshal.AllocHGlobal( Marshal.SizeOf( typeof( FAX_STATUS ) ) );
            fax_comm_reset( fax_comm_ptr );
        }

        void get_status()
        {
            uint audio_read_buffer_count;

            fax_comm_get_status( fax_comm_ptr, fax_status_ptr, out audio_read_buffer_count );
            Marshal.PtrToStructure( fax_status_ptr, fax_status );
        }

        bool done
        {
            get
            {
                get_status();

                return ( fax_status.mode & FAX_MODE.DONE ) != 0;
            }
        }

        void wait()
        {
            if ( KERNEL32_IMPORTS.WaitForSingleObject( fax_comm.wait_status_change_event, WAIT_MSECS ) != KERNEL32_IMPORTS.WAIT_OBJECT_0 )
                throw new TimeoutException( "No status change from " + fax_comm.local_csid );
        }

        /// <summary>
        /// The call's settings go into the comm block before the device reads them.
        /// </summary>
        void set_comm( string local_csid, string dial_number, FAX_IMAGE_TYPES image_types )
        {
            fax_comm = ( FAX_COMM ) Marshal.PtrToStructure( fax_comm_ptr, typeof( FAX_COMM ) );
            fax_comm.local_csid = local_csid;
            fax_comm.dial_number = dial_number;
            fax_comm.allowed_send_image_types = fax_comm.allowed_receive_image_types = image_types;
            fax_comm.allowed_send_transfer_types = fax_comm.allowed_receive_transfer_types = FAX_TRANSFER_TYPES.TCF_OR_ECC;
            Marshal.StructureToPtr( fax_comm, fax_comm_ptr, false );
        }

        /// <summary>
        /// A TIFF's pages as they stand in it, their lengths, and the image type of the last.
        /// </summary>
        public static FAX_IMAGE_TYPES read_tiff( string tiff_to_send, List<byte[]> pages, List<uint> page_lengths )
        {
            FAX_IMAGE_TYPES image_types = FAX_IMAGE_TYPES.UNKNOWN;
            TIFF_FILE_READER tiff = new TIFF_FILE_READER();

            tiff.open( tiff_to_send );

            try
            {
                while ( tiff.next_read_page() )
                {
                    byte[] data = new byte[ tiff.page.image_byte_count ];

                    tiff.read_image_data( data, 0, data.Length );
                    pages.Add( data );
                    page_lengths.Add( tiff.page.length );
                    image_types = ( tiff.page.compression == TIFF_UTIL_COMPRESSION.MMR ? FAX_IMAGE_TYPES.T6_IMAGE_TYPE_MASK
                      : tiff.page.compression == TIFF_UTIL_COMPRESSION.MR ? FAX_IMAGE_TYPES.TWO_D_HUFFMAN_IMAGE_TYPE_MASK
                      : FAX_IMAGE_TYPES.HUFFMAN_IMAGE_TYPE_MASK )
                      | ( tiff.page.dpi_y > 150 ? FAX_IMAGE_TYPES.FINE_IMAGE_TYPE_MASK : FAX_IMAGE_TYPES.COARSE_IMAGE_TYPE_MASK );
                }
            }

            finally
            {
                tiff.close();
            }

            return image_types;
        }

        /// <summary>
        /// Dials and sends the pages; with page_to_hang_up_in, hangs up halfway through that page.
        /// </summary>
        public void send( List<byte[]> pages, List<uint> page_lengths, FAX_IMAGE_TYPES image_types, string dial_number, int page_to_hang_up_in )
        {
            set_comm( PLUGIN_FAX_HOST.SENDER, dial_number, image_types );
            fax_comm_dial( fax_comm_ptr, false );

            for ( int page = 0; page < pages.Count; page++ )
            {
                byte[] data = pages[ page ];
                int offset = 0, hang_up_at = page + 1 == page_to_hang_up_in ? data.Length / 2 : data.Length;

                while ( offset < data.Length )
                {
                    if ( done )
                        return;

                    if ( offset >= hang_up_at )
                    {
                        fax_comm_reset( fax_comm_ptr );
                        get_status();
                        return;
                    }

                    int count = ( int ) fax_comm_get_write_image_ptr( fax_comm_ptr );

                    if ( count == 0 )
                    {
                        wait();
                        continue;
                    }

                    count = Math.Min( count, hang_up_at - offset );
                    Marshal.Copy( data, offset, get_transfer_image_ptr( fax_comm_ptr ), count );
                    fax_comm_put_write_image_ptr( fax_comm_ptr, ( uint ) count );
                    offset += count;
                }

                fax_comm_end_send_transfer_page( fax_comm_ptr, page + 1 < pages.Count, page_lengths[ page ] );
            }

            while ( !done )
                wait();
        }

        /// <summary>
        /// Waits for a call if asked to, answers, and takes each page the device offers until the
        /// call is done; the whole pages, if any, go into received_tiff. Returns their number.
        /// </summary>
        public int receive( bool wait_for_call, string received_tiff )
        {
            List<byte[]> pages = new List<byte[]>();
            List<uint> page_lengths = new List<uint>();
            MemoryStream page = new MemoryStream();

            set_comm( PLUGIN_FAX_HOST.RECEIVER, string.Empty, FAX_IMAGE_TYPES.ALL );

            while ( wait_for_call && !done && ( fax_status.mode & FAX_MODE.NEW_CALL ) == 0 )
                wait();

            fax_comm_manual_receive( fax_comm_ptr );

            while ( !done )
            {
                uint count;

                while ( ( count = fax_comm_get_read_image_ptr( fax_comm_ptr ) ) != 0 )
                {
                    byte[] data = new byte[ count ];

                    Marshal.Copy( get_transfer_image_ptr( fax_comm_ptr ), data, 0, data.Length );
                    fax_comm_put_read_image_ptr( fax_comm_ptr, count );
                    page.Write( data, 0, data.Length );
                }

                // The page is over once the device says so and has no more of its data.
                if ( ( fax_status.mode & FAX_MODE.PAGE_DONE ) != 0 && fax_comm_get_read_image_ptr( fax_comm_ptr ) == 0 )
                {
                    pages.Add( page.ToArray() );
                    page_lengths.Add( fax_status.end_of_page_scan_line_count );
                    page = new MemoryStream();
                    fax_comm_next_receive_transfer_page( fax_comm_ptr );
                }

                else
                    wait();
            }

            if ( received_tiff != null && pages.Count > 0 )
                write_tiff( received_tiff, pages, page_lengths );

            return pages.Count;
        }

        void write_tiff( string received_tiff, List<byte[]> pages, List<uint> page_lengths )
        {
            FAX_IMAGE_TYPES image_type = fax_status.current_image_type;
            TIFF_FILE_WRITER tiff = new TIFF_FILE_WRITER();

            tiff.create( received_tiff );

            try
            {
                for ( int i = 0; i < pages.Count; i++ )
                {
                    tiff.start_write_page( new TIFF_PAGE(
                      ( image_type & FAX_IMAGE_TYPES.T6_IMAGE_TYPE_MASK ) != 0 ? TIFF_UTIL_COMPRESSION.MMR
                        : ( image_type & FAX_IMAGE_TYPES.TWO_D_HUFFMAN_IMAGE_TYPE_MASK ) != 0 ? TIFF_UTIL_COMPRESSION.MR
                        : TIFF_UTIL_COMPRESSION.MH,
                      1728, 1, 204, ( image_type & FAX_IMAGE_TYPES.FINE_IMAGE_TYPE_MASK ) != 0 ? 196u : 98u, null, null ) );
                    tiff.write_image_data( pages[ i ], 0, pages[ i ].Length );
                    tiff.end_write_page( page_lengths[ i ] );
                }
            }

            finally
            {
                tiff.close();
            }
        }

        public void close()
        {
            fax_comm_close( fax_comm_ptr );
            Marshal.FreeHGlobal( fax_status_ptr );
        }
    }
}
