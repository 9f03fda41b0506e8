using System;
using System.Runtime.InteropServices;

namespace TalriVia
{
    /// <summary>
    /// The fax comm calls the native fax server makes on a plug-in device, one delegate per call.
    /// add_fax_device hands them to the DOTFAX_PLUGIN driver, which keeps them as function pointers.
    /// </summary>
    [UnmanagedFunctionPointer( CallingConvention.Winapi, CharSet = CharSet.Ansi )]
    public delegate uint FAX_COMM_OPEN_DELEGATE( IntPtr fax_comm_ptr, string device_name );
    public delegate void FAX_COMM_CLOSE_DELEGATE();
    public delegate void FAX_COMM_RESET_DELEGATE();
    public delegate void FAX_COMM_GET_STATUS_DELEGATE( IntPtr fax_status_ptr );
    public delegate void FAX_COMM_SET_AUTO_ANSWER_MODE_DELEGATE();
    public delegate void FAX_COMM_DIAL_DELEGATE( bool dont_use_dial_prefix );
    public delegate void FAX_COMM_MANUAL_RECEIVE_DELEGATE();
    public delegate uint FAX_COMM_GET_READ_IMAGE_PTR_DELEGATE();
    public delegate void FAX_COMM_PUT_READ_IMAGE_PTR_DELEGATE( uint count_to_put );
    public delegate uint FAX_COMM_GET_WRITE_IMAGE_PTR_DELEGATE();
    public delegate void FAX_COMM_PUT_WRITE_IMAGE_PTR_DELEGATE( uint count_to_put );
    public delegate void FAX_COMM_NEXT_RECEIVE_TRANSFER_PAGE_DELEGATE();
    public delegate void FAX_COMM_END_SEND_TRANSFER_PAGE_DELEGATE( bool more_pages_to_follow, uint page_line_count );
    public delegate void FAX_COMM_RELEASE_HOLDUP_DELEGATE( bool accept_call );

    /// <summary>
    /// The driver's own threads are started and joined as .NET threads, which then call back into
    /// the driver through call_thread_func.
    /// </summary>
    public delegate void START_THREAD_VIA_DOTNET_DELEGATE( IntPtr thread_func_ptr, IntPtr thread_param_ptr );
    public delegate void WAIT_THREAD_EXIT_VIA_DOTNET_DELEGATE();

    public delegate IntPtr GET_READ_AUDIO_PTR_DELEGATE( ref uint count_ptr );
    public delegate void PUT_READ_AUDIO_PTR_DELEGATE( uint count_to_put );

    [UnmanagedFunctionPointer( CallingConvention.Winapi, CharSet = CharSet.Ansi )]
    public delegate void SET_MEGA_DIAL_NUMBER_DELEGATE( string mega_dial_number );
    [UnmanagedFunctionPointer( CallingConvention.Winapi, CharSet = CharSet.Ansi )]
    public delegate void SET_SIP_AUTHENTICATION_USERNAME_PASSWORD_DELEGATE( string username, string password );
    [UnmanagedFunctionPointer( CallingConvention.Winapi, CharSet = CharSet.Ansi )]
    public delegate void SET_SIP_CUSTOM_TAGS_DELEGATE( string tags );

    /// <summary>
    /// The DOTFAX_PLUGIN driver's exports: it registers plug-in devices with the native fax server
    /// and keeps the fields of its own FAX_DEVICE and FAX_COMM blocks that the managed copies lack.
    /// </summary>
    public static class PLUGIN_FAX_W32_IMPORTS
    {
        const string DLL = "plugin_fax_w32.dll";

        [DllImport( DLL )]
        public static extern void add_fax_device( IntPtr fax_device_ptr,
            FAX_COMM_OPEN_DELEGATE fax_comm_open, FAX_COMM_CLOSE_DELEGATE fax_comm_close,
            FAX_COMM_RESET_DELEGATE fax_comm_reset, FAX_COMM_GET_STATUS_DELEGATE fax_comm_get_status,
            FAX_COMM_SET_AUTO_ANSWER_MODE_DELEGATE fax_comm_set_auto_answer_mode, FAX_COMM_DIAL_DELEGATE fax_comm_dial,
            FAX_COMM_MANUAL_RECEIVE_DELEGATE fax_comm_manual_receive,
            FAX_COMM_GET_READ_IMAGE_PTR_DELEGATE fax_comm_get_read_image_ptr, FAX_COMM_PUT_READ_IMAGE_PTR_DELEGATE fax_comm_put_read_image_ptr,
            FAX_COMM_GET_WRITE_IMAGE_PTR_DELEGATE fax_comm_get_write_image_ptr, FAX_COMM_PUT_WRITE_IMAGE_PTR_DELEGATE fax_comm_put_write_image_ptr,
            FAX_COMM_NEXT_RECEIVE_TRANSFER_PAGE_DELEGATE fax_comm_next_receive_transfer_page,
            FAX_COMM_END_SEND_TRANSFER_PAGE_DELEGATE fax_comm_end_send_transfer_page,
            FAX_COMM_RELEASE_HOLDUP_DELEGATE fax_comm_release_holdup,
            START_THREAD_VIA_DOTNET_DELEGATE start_thread_via_dotnet, WAIT_THREAD_EXIT_VIA_DOTNET_DELEGATE wait_thread_exit_via_dotnet,
            GET_READ_AUDIO_PTR_DELEGATE get_read_audio_ptr, PUT_READ_AUDIO_PTR_DELEGATE put_read_audio_ptr, uint audio_read_buffer_size,
            SET_MEGA_DIAL_NUMBER_DELEGATE set_mega_dial_number,
            SET_SIP_AUTHENTICATION_USERNAME_PASSWORD_DELEGATE set_sip_authentication_username_password,
            SET_SIP_CUSTOM_TAGS_DELEGATE set_sip_custom_tags );

        [DllImport( DLL )]
        public static extern void remove_fax_device( IntPtr fax_device_ptr );

        [DllImport( DLL )]
        public static extern void assign_fax_comm_status_delta_bits( IntPtr fax_comm_ptr, FAX_STATUS_DELTA_BITS status_delta_bits );
        [DllImport( DLL )]
        public static extern void assign_fax_comm_wait_status_change_event( IntPtr fax_comm_ptr, IntPtr wait_status_change_event );
        [DllImport( DLL )]
        public static extern void assign_fax_comm_fax_device_ptr( IntPtr fax_comm_ptr, IntPtr fax_device_ptr );
        [DllImport( DLL )]
        public static extern void assign_fax_comm_transfer_image_ptr( IntPtr fax_comm_ptr, IntPtr transfer_image_ptr );

        [DllImport( DLL )]
        public static extern void assign_fax_device_active_fax_comm_ptr( IntPtr fax_device_ptr, IntPtr fax_comm_ptr );
        [DllImport( DLL )]
        public static extern void assign_fax_device_mode( IntPtr fax_device_ptr, FAX_DEVICE_MODE mode );
        [DllImport( DLL )]
        public static extern void assign_fax_device_audio_read_buffer_count( IntPtr fax_device_ptr, uint audio_read_buffer_count );

        [DllImport( DLL )]
        public static extern void fax_comm_memcpy( IntPtr dst_ptr, IntPtr src_ptr, int count );

        [DllImport( DLL )]
        public static extern void call_thread_func( IntPtr thread_func_ptr, IntPtr thread_param_ptr );
    }
}
