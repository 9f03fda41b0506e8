/*
 * Wraps a native fax engine library: it loads the platform-specific binary, binds its exported
 * functions to delegate fields, copies the managed configuration into unmanaged memory, and routes
 * the engine's callbacks back to managed code. The expected order is: construct the object, call
 * init_porta_fax, use the bound delegates and start_send_session while the engine runs, call
 * shutdown_porta_fax, then call close. Each session is represented by a PORTA_HOST_SESSION whose
 * GC handle travels through native code as an opaque pointer. The callback dispatchers turn that
 * pointer back into the session object, or fall back to the global callback when it is zero. close
 * releases every unmanaged block and the library handle, and init_porta_fax calls it itself when
 * any step fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace TalriVia {
    /// <summary>
    /// Holds the library handle, the bound entry points, the unmanaged copies of the configuration
    /// and the managed callbacks for one engine instance, so every method here works against that
    /// shared state.
    /// </summary>
    public class PORTA_FAX {
        /// <summary>
        /// Each delegate type ending in _UNMANAGED describes a native export with the Cdecl
        /// convention; init_porta_fax binds one field of each such type by export name, so a
        /// signature change here must match the native side exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CLOSE_PORTA_FAX_UNMANAGED();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 ADD_REGISTER_UNMANAGED([MarshalAs(UnmanagedType.LPStr)] string register_ani,
                [MarshalAs(UnmanagedType.LPStr)] string register_user_id,
                [MarshalAs(UnmanagedType.LPStr)] string register_password,
                out IntPtr register_ptr_adr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CLOSE_SESSION_UNMANAGED(IntPtr pf_session_ptr);
        /// <summary>
        /// CharSet.Ansi and the LPStr marshalling write the frame id text into the caller's
        /// StringBuilder, up to max_dest_strlen characters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void COPY_BACKWARDS_FRAME_ID_TO_STRING_UNMANAGED(IntPtr frame_ptr, UInt32 frame_count, [MarshalAs(UnmanagedType.LPStr)] StringBuilder dest_ptr, UInt32 max_dest_strlen);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void COPY_SESSION_PARAMS_UNMANAGED(IntPtr pf_session_ptr, IntPtr session_params_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate void COPY_STRING_TO_BACKWARDS_FRAME_ID_UNMANAGED(IntPtr frame_ptr, [MarshalAs(UnmanagedType.LPStr)] string id_str, UInt32 count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DELETE_REGISTER_UNMANAGED(IntPtr register_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr GET_AUTHENTICATION_HOLDUP_INFO_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr GET_LOCKED_SESSION_PARAMS_PTR_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 GET_MSEC_COUNT_UNMANAGED();
        /// <summary>
        /// Managed-side form of the optional-frame callback; it is never handed to native code,
        /// only called by get_optional_send_t30_frame_unmanaged_callback_func once the session has
        /// been resolved.
        /// </summary>
        public delegate int GET_OPTIONAL_SEND_T30_FRAME_CALLBACK(T30_FRAME_ID frame_id, IntPtr frame_ptr);
        /// <summary>
        /// Native form of the same callback; ph_session_ptr is the GC handle value of a
        /// PORTA_HOST_SESSION, or zero when the engine has no host session to report.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_OPTIONAL_SEND_T30_FRAME_UNMANAGED_CALLBACK(IntPtr ph_session_ptr, T30_FRAME_ID frame_id, IntPtr frame_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_READ_AUDIO_DATA_COUNT_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_READ_DEBUG_DATA_COUNT_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_READ_IMAGE_DATA_COUNT_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_TOTAL_READ_RECEIVED_T30_FRAME_COUNTS_UNMANAGED(IntPtr pf_session_ptr, out int packet_count_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_WRITE_AUDIO_DATA_COUNT_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int GET_WRITE_IMAGE_DATA_COUNT_UNMANAGED(IntPtr pf_session_ptr);
        /// <summary>
        /// Although CharSet is Unicode, no string parameter is declared here; the firewall name
        /// goes across as a raw IntPtr that init_porta_fax prepares with
        /// Marshal.StringToHGlobalUni, or as IntPtr.Zero when no name is given.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate UInt32 INIT_PORTA_FAX_UNMANAGED(IntPtr config_ptr,  out IntPtr pfi_ptr_adr, out IntPtr pgi_ptr_adr,
                out UInt32 extended_error_code_ptr,
                START_RECEIVE_SESSION_UNMANAGED_CALLBACK start_receive_session_unmanaged_callback,
                START_SEND_SESSION_UNMANAGED_CALLBACK start_send_session_unmanaged_callback,
                GET_OPTIONAL_SEND_T30_FRAME_UNMANAGED_CALLBACK get_optional_send_t30_frame_unmanaged_callback,
                SIGNAL_ACTION_NEEDED_UNMANAGED_CALLBACK signal_action_needed_unmanaged_callback,
                IntPtr firewall_name_str,
                SIP_REMOTE_IP_ADDRESS_CHANGED_UNMANAGED_CALLBACK sip_remote_ip_address_changed_unmanaged_callback);
        /// <summary>
        /// Bound by no shown code; only the type is declared here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public delegate void OUTPUT_OWNED_CRITICAL_SECTIONS_UNMANAGED();
        /// <summary>
        /// The resulting authorization text is written into dest_ptr, bounded by dest_size; the
        /// UInt32 result is the native status.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 PARSE_AUTHENTICATE_AND_CREATE_AUTHORIZATION_STR_UNMANAGED(
                [MarshalAs(UnmanagedType.LPStr)] string authenticate_str,
                [MarshalAs(UnmanagedType.LPStr)] string uri_str,
                [MarshalAs(UnmanagedType.LPStr)] string method_str,
                [MarshalAs(UnmanagedType.LPStr)] string user_name_str,
                [MarshalAs(UnmanagedType.LPStr)] string password_str,
                [MarshalAs(UnmanagedType.LPStr)] StringBuilder dest_ptr, UInt32 dest_size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int READ_AUDIO_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int buffer_size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int READ_IMAGE_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int buffer_size, out UInt32 end_of_page_scan_line_count_ptr, out UInt32 end_of_page_bad_scan_line_count_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void READ_PARTIAL_DEBUG_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int buffer_size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int READ_RECEIVED_T30_FRAME_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int buffer_size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void READ_SESSION_STATUS_UNMANAGED(IntPtr pf_session_ptr, IntPtr status_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void REJECT_HOLDUP_WITH_SIP_ERROR_UNMANAGED(IntPtr pf_session_ptr, UInt32 extended_error_code, UInt32 play_audio_fragment_count, IntPtr play_audio_fragment_array, UInt32 sip_reject_status_code,
                [MarshalAs(UnmanagedType.LPStr)] string sip_reject_status_str);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RELEASE_AUTHENTICATION_HOLDUP_UNMANAGED(IntPtr pf_session_ptr, [MarshalAs(UnmanagedType.LPStr)] string authorization_str, UInt32 error_code, UInt32 extended_error_code);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RELEASE_HOLDUP_UNMANAGED(IntPtr pf_session_ptr, UInt32 extended_error_code, HOLDUP_MODE mode, UInt32 play_audio_fragment_count, IntPtr play_audio_fragment_array);
        /// <summary>
        /// Managed completion callback stored by shutdown_porta_fax and invoked from the unmanaged
        /// callback, or called directly when no native shutdown takes place.
        /// </summary>
        public delegate void SHUTDOWN_COMPLETION_CALLBACK();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SHUTDOWN_COMPLETION_UNMANAGED_CALLBACK();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SHUTDOWN_PORTA_FAX_UNMANAGED(SHUTDOWN_COMPLETION_UNMANAGED_CALLBACK shutdown_completion_unmanaged_callback);
        /// <summary>
        /// Receives the ACTIONS value for a session, or for the whole engine when it is registered
        /// as the global callback.
        /// </summary>
        public delegate void SIGNAL_ACTION_NEEDED_CALLBACK(ACTIONS action);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SIGNAL_ACTION_NEEDED_UNMANAGED_CALLBACK(IntPtr ph_session_ptr, ACTIONS action);
        /// <summary>
        /// The explicit LPStr on the string parameter overrides the delegate's Unicode CharSet, so
        /// the new address arrives as a narrow string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public delegate void SIP_REMOTE_IP_ADDRESS_CHANGED_UNMANAGED_CALLBACK(IntPtr sip_remote_ptr, [MarshalAs(UnmanagedType.LPStr)] string new_ip_address_str);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int START_AND_READ_FULL_DEBUG_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int buffer_size, out DEBUG_TYPES debug_type_mask_ptr, out UInt32 msec_count_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void START_END_SESSION_UNMANAGED(IntPtr pf_session_ptr, UInt32 extended_error_code);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int START_READ_DEBUG_DATA_UNMANAGED(IntPtr pf_session_ptr, out DEBUG_TYPES debug_type_mask_ptr, out UInt32 msec_count_ptr);
        /// <summary>
        /// Called when the engine starts a receive session; a return value of 0 accepts it, and the
        /// two out parameters supply the per-session callbacks that later native events are routed
        /// to.
        /// </summary>
        public delegate UInt32 START_RECEIVE_SESSION_CALLBACK(PORTA_HOST_SESSION porta_host_session,
                        PORTA_FAX_SESSION_PARAMS session_params,
                        out GET_OPTIONAL_SEND_T30_FRAME_CALLBACK get_optional_send_t30_frame_callback,
                        out SIGNAL_ACTION_NEEDED_CALLBACK signal_action_needed_callback);
        /// <summary>
        /// The callback writes the new session's GC handle into ph_session_ptr_adr only when it
        /// accepts; otherwise it returns zero there.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 START_RECEIVE_SESSION_UNMANAGED_CALLBACK(IntPtr pf_session_ptr, IntPtr session_params_ptr, out IntPtr ph_session_ptr_adr);
        /// <summary>
        /// Called when the engine begins a send session that the host started through
        /// start_send_session; its result is handed back to native code unchanged.
        /// </summary>
        public delegate UInt32 START_SEND_SESSION_CALLBACK(PORTA_HOST_SESSION porta_host_session,
                        PORTA_FAX_SESSION_PARAMS session_params,
                        out GET_OPTIONAL_SEND_T30_FRAME_CALLBACK get_optional_send_t30_frame_callback,
                        out SIGNAL_ACTION_NEEDED_CALLBACK signal_action_needed_callback);
        /// <summary>
        /// Host-to-engine call; ph_session_ptr is the GC handle of the host session, which comes
        /// back as the last argument of START_SEND_SESSION_UNMANAGED_CALLBACK.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 START_SEND_SESSION_UNMANAGED(IntPtr ph_session_ptr, IntPtr session_params_ptr, out UInt32 extended_error_code_ptr, bool do_host_audio);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate UInt32 START_SEND_SESSION_UNMANAGED_CALLBACK(IntPtr pf_session_ptr, IntPtr session_params_ptr, IntPtr ph_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void UNLOCK_SESSION_PARAMS_PTR_UNMANAGED(IntPtr pf_session_ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WRITE_AUDIO_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public delegate void WRITE_DEBUG_STRING_UNMANAGED(IntPtr pf_session_ptr, DEBUG_TYPES debug_type_mask, [MarshalAs(UnmanagedType.LPStr)] string str);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WRITE_IMAGE_DATA_UNMANAGED(IntPtr pf_session_ptr, IntPtr buffer_ptr, int count);

        /// <summary>
        /// Platform abstraction for loading and unloading the library and looking up exports,
        /// chosen once in the constructor.
        /// </summary>
        internal  INTEROP           interop;
        /// <summary>
        /// These public delegate fields stay null until init_porta_fax binds them, so calling any
        /// of them before a successful init fails.
        /// </summary>
        public  PORTA_FAX.CLOSE_PORTA_FAX_UNMANAGED close_porta_fax_unmanaged;
        public  PORTA_FAX.SHUTDOWN_PORTA_FAX_UNMANAGED shutdown_porta_fax_unmanaged;
        public  PORTA_FAX.INIT_PORTA_FAX_UNMANAGED init_porta_fax_unmanaged;
        public  PORTA_FAX.COPY_STRING_TO_BACKWARDS_FRAME_ID_UNMANAGED copy_string_to_backwards_frame_id_unmanaged;
        public  PORTA_FAX.COPY_BACKWARDS_FRAME_ID_TO_STRING_UNMANAGED copy_backwards_frame_id_to_string_unmanaged;
        public  PORTA_FAX.START_SEND_SESSION_UNMANAGED start_send_session_unmanaged;
        public  PORTA_FAX.READ_SESSION_STATUS_UNMANAGED read_session_status_unmanaged;
        public  PORTA_FAX.RELEASE_HOLDUP_UNMANAGED release_holdup_unmanaged;
        public  PORTA_FAX.REJECT_HOLDUP_WITH_SIP_ERROR_UNMANAGED reject_holdup_with_sip_error_unmanaged;
        public  PORTA_FAX.READ_AUDIO_DATA_UNMANAGED read_audio_data_unmanaged;
        public  PORTA_FAX.WRITE_AUDIO_DATA_UNMANAGED write_audio_data_unmanaged;
        public  PORTA_FAX.READ_IMAGE_DATA_UNMANAGED read_image_data_unmanaged;
        public  PORTA_FAX.WRITE_IMAGE_DATA_UNMANAGED write_image_data_unmanaged;
        public  PORTA_FAX.START_END_SESSION_UNMANAGED start_end_session_unmanaged;
        public  PORTA_FAX.CLOSE_SESSION_UNMANAGED close_session_unmanaged;
        public  PORTA_FAX.READ_RECEIVED_T30_FRAME_UNMANAGED read_received_t30_frame_unmanaged;
        public  PORTA_FAX.START_AND_READ_FULL_DEBUG_DATA_UNMANAGED start_and_read_full_debug_data_unmanaged;
        public  PORTA_FAX.GET_LOCKED_SESSION_PARAMS_PTR_UNMANAGED get_locked_session_params_ptr_unmanaged;
        public  PORTA_FAX.UNLOCK_SESSION_PARAMS_PTR_UNMANAGED unlock_session_params_ptr_unmanaged;
        public  PORTA_FAX.COPY_SESSION_PARAMS_UNMANAGED copy_session_params_unmanaged;
        public  PORTA_FAX.ADD_REGISTER_UNMANAGED add_register_unmanaged;
        public  PORTA_FAX.DELETE_REGISTER_UNMANAGED delete_register_unmanaged;
        public  PORTA_FAX.GET_MSEC_COUNT_UNMANAGED get_msec_count_unmanaged;
        public  PORTA_FAX.PARSE_AUTHENTICATE_AND_CREATE_AUTHORIZATION_STR_UNMANAGED parse_authenticate_and_create_authorization_str_unmanaged;
        public  PORTA_FAX.RELEASE_AUTHENTICATION_HOLDUP_UNMANAGED release_authentication_holdup_unmanaged;
        public  PORTA_FAX.GET_AUTHENTICATION_HOLDUP_INFO_UNMANAGED get_authentication_holdup_info_unmanaged;
        /// <summary>
        /// Handle of the loaded native library; IntPtr.Zero means nothing is loaded, which
        /// shutdown_porta_fax and close both test before touching the engine.
        /// </summary>
        IntPtr                                  porta_fax_win_hinst        = IntPtr.Zero;
        /// <summary>
        /// Unmanaged copy of config.config_unmanaged that is passed to the native init; freed in
        /// close.
        /// </summary>
        IntPtr                                  unmanaged_config_ptr       = IntPtr.Zero;
        /// <summary>
        /// Reused scratch buffer of UNMANAGED_DEBUG_BUFFER_SIZE bytes for read_global_debug_data;
        /// allocated in init_porta_fax and freed in close.
        /// </summary>
        IntPtr                                  unmanaged_debug_buffer     = IntPtr.Zero;
        /// <summary>
        /// The delegates handed to native code are kept in fields so they stay reachable, and are
        /// not collected, for as long as this object lives and the engine may still call them.
        /// </summary>
        START_RECEIVE_SESSION_UNMANAGED_CALLBACK
                                                start_receive_session_unmanaged_callback;
        START_SEND_SESSION_UNMANAGED_CALLBACK
                                                start_send_session_unmanaged_callback;
        GET_OPTIONAL_SEND_T30_FRAME_UNMANAGED_CALLBACK
                                                get_optional_send_t30_frame_unmanaged_callback;
        SIGNAL_ACTION_NEEDED_UNMANAGED_CALLBACK
                                                signal_action_needed_unmanaged_callback;
        SHUTDOWN_COMPLETION_UNMANAGED_CALLBACK
                                                shutdown_completion_unmanaged_callback;
        /// <summary>
        /// UTF-16 copy of the firewall name in HGlobal memory, or IntPtr.Zero when none was given;
        /// close frees it with Marshal.FreeHGlobal.
        /// </summary>
        IntPtr                                  firewall_name_unmanaged = IntPtr.Zero;
        SIP_REMOTE_IP_ADDRESS_CHANGED_UNMANAGED_CALLBACK
                                                sip_remote_ip_address_changed_unmanaged_callback;
        /// <summary>
        /// Caller-supplied managed callbacks that the *_unmanaged_callback_func dispatchers forward
        /// to.
        /// </summary>
        START_RECEIVE_SESSION_CALLBACK          start_receive_session_callback;
        START_SEND_SESSION_CALLBACK             start_send_session_callback;
        SIGNAL_ACTION_NEEDED_CALLBACK           signal_global_action_needed_callback;
        SHUTDOWN_COMPLETION_CALLBACK            shutdown_completion_callback;
        /// <summary>
        /// Must match both the allocation in init_porta_fax and the size passed to the native debug
        /// read.
        /// </summary>
        const int                               UNMANAGED_DEBUG_BUFFER_SIZE = 4096;
        /// <summary>
        /// Engine millisecond count taken right after get_msec_count is bound, used as the zero
        /// point for debug timestamps.
        /// </summary>
        uint                                    start_tick_count;
        /// <summary>
        /// True only after the native init has returned NO_ERROR, so close calls the native close
        /// only for an engine that actually started.
        /// </summary>
        bool                                    porta_fax_unmanaged_init_called;

        /// <summary>
        /// The configuration passed to init_porta_fax; it also keeps the unmanaged pointers that
        /// close later frees, and the SIP address callback updates its sip_remotes_array.
        /// </summary>
        public PORTA_FAX_CONFIG config;

        /// <summary>
        /// Picks the interop implementation from the runtime: the Windows variant when
        /// FB_PORTABLE.Mono_Runtime is null, the Linux variant otherwise; no library is loaded
        /// here.
        /// </summary>
        public PORTA_FAX () {
            if (FB_PORTABLE.Mono_Runtime == null) {
                interop = new WINDOWS_INTEROP();
            }
            else {
                interop = new LINUX_INTEROP();
            }
        }

        /// <summary>
        /// Looks up the named export in the loaded library and wraps it as a delegate of
        /// function_type; it needs porta_fax_win_hinst to be set, so it is only called after
        /// load_library in init_porta_fax.
        /// </summary>
        Delegate get_proc_address_and_delegate (string function_name, Type function_type) {
            return Marshal.GetDelegateForFunctionPointer(interop.get_proc_address(porta_fax_win_hinst, function_name), function_type);
        }

        /// <summary>
        /// Native entry for a new incoming session: it creates a host session bound to the engine's
        /// session pointer, copies the native params struct into a managed PORTA_FAX_SESSION_PARAMS
        /// and lets the managed callback fill in the session's two callbacks.
        /// </summary>
        UInt32 start_receive_session_unmanaged_callback_func(IntPtr pf_session_ptr, IntPtr session_params_ptr, out IntPtr ph_session_ptr_adr) {
            PORTA_HOST_SESSION  porta_host_session = new PORTA_HOST_SESSION(this);

            // The out parameter is set to zero first, so a rejected session leaves the engine with
            // no host handle.
            ph_session_ptr_adr = IntPtr.Zero;
            porta_host_session.pf_session_ptr = pf_session_ptr;

            uint return_value = start_receive_session_callback(porta_host_session,
                            (PORTA_FAX_SESSION_PARAMS) Marshal.PtrToStructure(session_params_ptr, typeof(PORTA_FAX_SESSION_PARAMS)),
                            out porta_host_session.get_optional_send_t30_frame_callback, out porta_host_session.signal_action_needed_callback);
            // Only on acceptance is the session's GC handle returned; the engine passes it back as
            // ph_session_ptr in later callbacks, which resolve it with GCHandle.FromIntPtr.
            if (return_value == 0) {
                ph_session_ptr_adr = porta_host_session.gc_handle_IntPtr;
            }
            return return_value;
        }

        /// <summary>
        /// Native entry for a send session started by start_send_session: ph_session_ptr is the GC
        /// handle that method passed in, so the original host session object is recovered, updated
        /// with the engine's session pointer and given its callbacks by the managed handler.
        /// </summary>
        UInt32 start_send_session_unmanaged_callback_func(IntPtr pf_session_ptr, IntPtr session_params_ptr, IntPtr ph_session_ptr) {
            PORTA_HOST_SESSION  porta_host_session = (PORTA_HOST_SESSION) GCHandle.FromIntPtr(ph_session_ptr).Target;

            porta_host_session.pf_session_ptr = pf_session_ptr;

            return start_send_session_callback(porta_host_session,
                            (PORTA_FAX_SESSION_PARAMS) Marshal.PtrToStructure(session_params_ptr, typeof(PORTA_FAX_SESSION_PARAMS)),
                            out porta_host_session.get_optional_send_t30_frame_callback, out porta_host_session.signal_action_needed_callback);
        }

        /// <summary>
        /// Routes the engine's optional-frame query to the session's callback; with no host session
        /// it returns 0 without calling anything.
        /// </summary>
        int get_optional_send_t30_frame_unmanaged_callback_func (IntPtr ph_session_ptr, T30_FRAME_ID frame_id, IntPtr frame_ptr) {
            if (ph_session_ptr != IntPtr.Zero) {
                return ((PORTA_HOST_SESSION) GCHandle.FromIntPtr(ph_session_ptr).Target).get_optional_send_t30_frame_callback(frame_id, frame_ptr);
            }
            return 0;
        }

        /// <summary>
        /// Routes an action either to the owning session or, when ph_session_ptr is zero, to the
        /// global callback passed to init_porta_fax.
        /// </summary>
        void signal_action_needed_unmanaged_callback_func (IntPtr ph_session_ptr, ACTIONS action) {
            if (ph_session_ptr != IntPtr.Zero) {
                ((PORTA_HOST_SESSION) GCHandle.FromIntPtr(ph_session_ptr).Target).
                                signal_action_needed_callback(action);
            }
            else {
                signal_global_action_needed_callback(action);
            }
        }

        /// <summary>
        /// Keeps both copies of a SIP remote in step when the engine reports a new address: the
        /// native struct is read, given the new address and written back, and the matching managed
        /// entry is replaced by that same object.
        /// </summary>
        void sip_remote_ip_address_changed_unmanaged_callback_func (IntPtr sip_remote_ptr, string new_ip_address_str) {
            PORTA_FAX_SIP_REMOTE    sip_remote;

            sip_remote = (PORTA_FAX_SIP_REMOTE) Marshal.PtrToStructure(sip_remote_ptr, typeof(PORTA_FAX_SIP_REMOTE));
            sip_remote.ip_address_str = new_ip_address_str;
            // Passing true lets the marshaller release the fields of the old native struct before
            // overwriting it, so the old address string is not left allocated.
            Marshal.StructureToPtr(sip_remote, sip_remote_ptr, true);
            // Entries are matched on serial_number_str and the loop stops at the first match; the
            // replacement carries the next_sip_remote_ptr read from native memory, which is the
            // same link init_porta_fax stored, so close still frees the same chain.
            for (int index = 0; (config.sip_remotes_array != null) && (index < config.sip_remotes_array.Length); index++) {
                if (sip_remote.serial_number_str == config.sip_remotes_array[index].serial_number_str) {
                    config.sip_remotes_array[index] = sip_remote;
                    break;
                }
            }
        }

        /// <summary>
        /// Copies session_params into a temporary unmanaged block, starts the send through the
        /// engine with the session's GC handle, and returns the native status;
        /// extended_error_code_ptr is filled by the native call.
        /// </summary>
        public UInt32 start_send_session (PORTA_HOST_SESSION porta_host_session, PORTA_FAX_SESSION_PARAMS session_params,
                out UInt32 extended_error_code_ptr, Boolean do_host_audio) {
            UInt32      returned_error_code;
            IntPtr      session_params_ptr = IntPtr.Zero;

            try {
                INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref session_params_ptr, session_params);
                returned_error_code = start_send_session_unmanaged(porta_host_session.gc_handle_IntPtr, session_params_ptr, out extended_error_code_ptr, do_host_audio);
            }
            finally {
                // The finally block frees the temporary params block whether the native call
                // returns or throws, so the engine is not expected to keep using it after
                // start_send_session returns.
                INTEROP_UTIL.free_unmanaged_data_structure(ref session_params_ptr, session_params.GetType());
            }
            return returned_error_code;
        }

        /// <summary>
        /// Copies a byte array into new unmanaged memory and records its length; for example a
        /// 160-byte array sets data_count to 160 and data_ptr to a 160-byte copy. A null or empty
        /// array leaves both count and pointer as they were.
        /// </summary>
        void alloc_unmanaged_byte_ptr_and_count (byte[] data, ref UInt32 data_count, ref IntPtr data_ptr) {
            if ((data != null) && (data.Length != 0)) {
                data_count = (UInt32) data.Length;
                INTEROP_UTIL.alloc_unmanaged_data(ref data_ptr, data.Length);
                Marshal.Copy(data, 0, data_ptr, data.Length);
            }
        }

        /// <summary>
        /// Called by the engine when its shutdown finishes; the null check covers a shutdown that
        /// was started without a completion callback.
        /// </summary>
        void shutdown_completion_unmanaged_callback_func () {
            if (shutdown_completion_callback != null) {
                shutdown_completion_callback();
            }
        }

        /// <summary>
        /// When a library is loaded, the callback is stored and its wrapper kept in a field before
        /// the native shutdown starts, and completion is left to the engine calling back. With no
        /// library, or when anything in the try block throws, the empty catch falls through and the
        /// callback is called right here instead.
        /// </summary>
        public void shutdown_porta_fax (SHUTDOWN_COMPLETION_CALLBACK shutdown_completion_callback) {

            try {
                if (porta_fax_win_hinst != IntPtr.Zero) {
                    this.shutdown_completion_callback = shutdown_completion_callback;
                    shutdown_completion_unmanaged_callback = shutdown_completion_unmanaged_callback_func;
                    shutdown_porta_fax_unmanaged(shutdown_completion_unmanaged_callback);
                    return;
                }
            }
            catch {}
            if (shutdown_completion_callback != null) {
                shutdown_completion_callback();
            }
        }

        /// <summary>
        /// Releases everything init_porta_fax allocated, in dependency order: the native engine is
        /// closed first, then the unmanaged blocks it was given are freed, and the library is
        /// unloaded last so no engine code is still running from it. init_porta_fax also calls this
        /// after a partial failure, which is why every step checks or tolerates state that was
        /// never set up.
        /// </summary>
        public void close () {
            if (porta_fax_unmanaged_init_called) {
                close_porta_fax_unmanaged();
                porta_fax_unmanaged_init_called = false;
            }
            if (this.firewall_name_unmanaged != IntPtr.Zero) {
                Marshal.FreeHGlobal(this.firewall_name_unmanaged);
                this.firewall_name_unmanaged = IntPtr.Zero;
            }
            INTEROP_UTIL.free_unmanaged_data(ref unmanaged_config_ptr);
            // These are the nine audio buffers that alloc_unmanaged_byte_ptr_and_count filled from
            // init_params; any that were not given stay at whatever pointer value they held.
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.cng_G711_ulaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.cng_G729_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ced_G711_ulaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ced_G729_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ansam_G711_ulaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ansam_G729_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.cng_G711_alaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ced_G711_alaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.ansam_G711_alaw_audio_data_ptr);
            INTEROP_UTIL.free_unmanaged_data(ref config.config_unmanaged.call_progress_settings_ptr);
            // The settings object releases its own unmanaged data once the block copied from it
            // has been freed.
            if (config.call_progress_settings != null) {
                config.call_progress_settings.free_unmanaged();
            }
            // The first-call SIP remote was copied into a single block of its own, separate from
            // the chain below.
            INTEROP_UTIL.free_unmanaged_data_structure(ref config.config_unmanaged.first_call_sip_remote_ptr, typeof(PORTA_FAX_SIP_REMOTE));
            // The chain built in init_porta_fax stores, in each array entry, the block of the
            // entry after it. For three entries with blocks B0, B1 and B2, this loop frees B1 and
            // B2 through entries 0 and 1, while entry 2 holds zero; root_sip_remote_ptr, freed
            // next, holds B0.
            if (config.sip_remotes_array != null) {
                foreach (PORTA_FAX_SIP_REMOTE sip_remote in config.sip_remotes_array) {
                    INTEROP_UTIL.free_unmanaged_data_structure(ref sip_remote.next_sip_remote_ptr, typeof(PORTA_FAX_SIP_REMOTE));
                }
            }
            INTEROP_UTIL.free_unmanaged_data_structure(ref config.config_unmanaged.root_sip_remote_ptr, typeof(PORTA_FAX_SIP_REMOTE));
            INTEROP_UTIL.free_unmanaged_data(ref unmanaged_debug_buffer);
            // The handle is cleared after unloading so a second close, or a shutdown_porta_fax
            // afterwards, sees no library.
            if (porta_fax_win_hinst != IntPtr.Zero) {
                interop.free_library(porta_fax_win_hinst);
                porta_fax_win_hinst = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Starts the engine: it loads the library, binds all exports, builds unmanaged copies of
        /// the configuration, SIP remote chain, call progress settings and audio prompts, then
        /// calls the native init with the callback delegates. Any exception, including a native
        /// error code turned into an FB exception, runs close and is rethrown.
        /// </summary>
        public void init_porta_fax (PORTA_FAX_CONFIG config, PORTA_FAX_INIT_PARAMS init_params,
                START_RECEIVE_SESSION_CALLBACK start_receive_session_callback,
                START_SEND_SESSION_CALLBACK start_send_session_callback,
                SIGNAL_ACTION_NEEDED_CALLBACK signal_global_action_needed_callback,
                string firewall_name) {
            IntPtr          pf_index;
            IntPtr          pg_index;
            UInt32          dbh_extended_error_code;
            UInt32          error_code;
            FB_ERROR        fb_error;

            try {
                this.config = config;
                // Cleared before anything can fail, so the close in the catch block does not call
                // the native close for an engine that never started.
                porta_fax_unmanaged_init_called = false;
                INTEROP_UTIL.alloc_unmanaged_data(ref unmanaged_debug_buffer, UNMANAGED_DEBUG_BUFFER_SIZE);
                if (config.config_unmanaged == null) {
                    config.config_unmanaged = new PORTA_FAX_CONFIG_UNMANAGED();
                }
                this.start_receive_session_callback = start_receive_session_callback;
                this.start_send_session_callback = start_send_session_callback;
                this.signal_global_action_needed_callback = signal_global_action_needed_callback;
                shutdown_completion_callback = null;
                // Library choice: the .so under Mono, otherwise the 64-bit DLL when pointers are
                // wider than 4 bytes and the 32-bit DLL when they are not; all three are looked up
                // in FB_PATH.fb_utils_dir_name.
                if (FB_PORTABLE.Mono_Runtime != null) {
                    this.porta_fax_win_hinst = interop.load_library(Path.Combine(FB_PATH.fb_utils_dir_name, "porta_fax_linux.so"));
                }
                else {
                    if (IntPtr.Size > 4) {
                        this.porta_fax_win_hinst = interop.load_library(Path.Combine(FB_PATH.fb_utils_dir_name, "porta_fax_w64.dll"));
                    }
                    else {
                        this.porta_fax_win_hinst = interop.load_library(Path.Combine(FB_PATH.fb_utils_dir_name, "porta_fax_w32.dll"));
                    }
                }
                // Every export is bound by name before the engine is initialised; a missing export
                // makes get_proc_address_and_delegate throw, which reaches the catch and close.
                this.close_porta_fax_unmanaged = (PORTA_FAX.CLOSE_PORTA_FAX_UNMANAGED) get_proc_address_and_delegate("close_porta_fax", typeof(PORTA_FAX.CLOSE_PORTA_FAX_UNMANAGED));
                this.shutdown_porta_fax_unmanaged = (PORTA_FAX.SHUTDOWN_PORTA_FAX_UNMANAGED) get_proc_address_and_delegate("shutdown_porta_fax", typeof(PORTA_FAX.SHUTDOWN_PORTA_FAX_UNMANAGED));
                this.init_porta_fax_unmanaged = (PORTA_FAX.INIT_PORTA_FAX_UNMANAGED) get_proc_address_and_delegate("init_porta_fax", typeof(PORTA_FAX.INIT_PORTA_FAX_UNMANAGED));
                this.copy_string_to_backwards_frame_id_unmanaged = (PORTA_FAX.COPY_STRING_TO_BACKWARDS_FRAME_ID_UNMANAGED) get_proc_address_and_delegate("copy_string_to_backwards_frame_id", typeof(PORTA_FAX.COPY_STRING_TO_BACKWARDS_FRAME_ID_UNMANAGED));
                this.copy_backwards_frame_id_to_string_unmanaged = (PORTA_FAX.COPY_BACKWARDS_FRAME_ID_TO_STRING_UNMANAGED) get_proc_address_and_delegate("copy_backwards_frame_id_to_string", typeof(PORTA_FAX.COPY_BACKWARDS_FRAME_ID_TO_STRING_UNMANAGED));
                this.start_send_session_unmanaged = (PORTA_FAX.START_SEND_SESSION_UNMANAGED) get_proc_address_and_delegate("start_send_session", typeof(PORTA_FAX.START_SEND_SESSION_UNMANAGED));
                this.read_session_status_unmanaged = (PORTA_FAX.READ_SESSION_STATUS_UNMANAGED) get_proc_address_and_delegate("read_session_status", typeof(PORTA_FAX.READ_SESSION_STATUS_UNMANAGED));
                this.release_holdup_unmanaged = (PORTA_FAX.RELEASE_HOLDUP_UNMANAGED) get_proc_address_and_delegate("release_holdup", typeof(PORTA_FAX.RELEASE_HOLDUP_UNMANAGED));
                this.reject_holdup_with_sip_error_unmanaged = (PORTA_FAX.REJECT_HOLDUP_WITH_SIP_ERROR_UNMANAGED) get_proc_address_and_delegate("reject_holdup_with_sip_error", typeof(PORTA_FAX.REJECT_HOLDUP_WITH_SIP_ERROR_UNMANAGED));
                this.read_audio_data_unmanaged = (PORTA_FAX.READ_AUDIO_DATA_UNMANAGED) get_proc_address_and_delegate("read_audio_data", typeof(PORTA_FAX.READ_AUDIO_DATA_UNMANAGED));
                this.write_audio_data_unmanaged = (PORTA_FAX.WRITE_AUDIO_DATA_UNMANAGED) get_proc_address_and_delegate("write_audio_data", typeof(PORTA_FAX.WRITE_AUDIO_DATA_UNMANAGED));
                this.read_image_data_unmanaged = (PORTA_FAX.READ_IMAGE_DATA_UNMANAGED) get_proc_address_and_delegate("read_image_data", typeof(PORTA_FAX.READ_IMAGE_DATA_UNMANAGED));
                this.write_image_data_unmanaged = (PORTA_FAX.WRITE_IMAGE_DATA_UNMANAGED) get_proc_address_and_delegate("write_image_data", typeof(PORTA_FAX.WRITE_IMAGE_DATA_UNMANAGED));
                this.start_end_session_unmanaged = (PORTA_FAX.START_END_SESSION_UNMANAGED) get_proc_address_and_delegate("start_end_session", typeof(PORTA_FAX.START_END_SESSION_UNMANAGED));
                this.close_session_unmanaged = (PORTA_FAX.CLOSE_SESSION_UNMANAGED) get_proc_address_and_delegate("close_session", typeof(PORTA_FAX.CLOSE_SESSION_UNMANAGED));
                this.read_received_t30_frame_unmanaged = (PORTA_FAX.READ_RECEIVED_T30_FRAME_UNMANAGED) get_proc_address_and_delegate("read_received_t30_frame", typeof(PORTA_FAX.READ_RECEIVED_T30_FRAME_UNMANAGED));
                this.start_and_read_full_debug_data_unmanaged = (PORTA_FAX.START_AND_READ_FULL_DEBUG_DATA_UNMANAGED) get_proc_address_and_delegate("start_and_read_full_debug_data", typeof(PORTA_FAX.START_AND_READ_FULL_DEBUG_DATA_UNMANAGED));
                this.get_locked_session_params_ptr_unmanaged = (PORTA_FAX.GET_LOCKED_SESSION_PARAMS_PTR_UNMANAGED) get_proc_address_and_delegate("get_locked_session_params_ptr", typeof(PORTA_FAX.GET_LOCKED_SESSION_PARAMS_PTR_UNMANAGED));
                this.unlock_session_params_ptr_unmanaged = (PORTA_FAX.UNLOCK_SESSION_PARAMS_PTR_UNMANAGED) get_proc_address_and_delegate("unlock_session_params_ptr", typeof(PORTA_FAX.UNLOCK_SESSION_PARAMS_PTR_UNMANAGED));
                this.copy_session_params_unmanaged = (PORTA_FAX.COPY_SESSION_PARAMS_UNMANAGED) get_proc_address_and_delegate("copy_session_params", typeof(PORTA_FAX.COPY_SESSION_PARAMS_UNMANAGED));
                this.add_register_unmanaged = (PORTA_FAX.ADD_REGISTER_UNMANAGED) get_proc_address_and_delegate("add_register", typeof(PORTA_FAX.ADD_REGISTER_UNMANAGED));
                this.delete_register_unmanaged = (PORTA_FAX.DELETE_REGISTER_UNMANAGED) get_proc_address_and_delegate("delete_register", typeof(PORTA_FAX.DELETE_REGISTER_UNMANAGED));
                this.get_msec_count_unmanaged = (PORTA_FAX.GET_MSEC_COUNT_UNMANAGED) get_proc_address_and_delegate("get_msec_count", typeof(PORTA_FAX.GET_MSEC_COUNT_UNMANAGED));
                // Taken as soon as get_msec_count is bound, so debug timestamps count from roughly
                // the start of init.
                start_tick_count = get_msec_count_unmanaged();
                this.parse_authenticate_and_create_authorization_str_unmanaged = (PORTA_FAX.PARSE_AUTHENTICATE_AND_CREATE_AUTHORIZATION_STR_UNMANAGED) get_proc_address_and_delegate("parse_authenticate_and_create_authorization_str", typeof(PORTA_FAX.PARSE_AUTHENTICATE_AND_CREATE_AUTHORIZATION_STR_UNMANAGED));
                this.release_authentication_holdup_unmanaged = (PORTA_FAX.RELEASE_AUTHENTICATION_HOLDUP_UNMANAGED) get_proc_address_and_delegate("release_authentication_holdup", typeof(PORTA_FAX.RELEASE_AUTHENTICATION_HOLDUP_UNMANAGED));
                this.get_authentication_holdup_info_unmanaged = (PORTA_FAX.GET_AUTHENTICATION_HOLDUP_INFO_UNMANAGED) get_proc_address_and_delegate("get_authentication_holdup_info", typeof(PORTA_FAX.GET_AUTHENTICATION_HOLDUP_INFO_UNMANAGED));
                // The dispatchers are stored in fields before they are passed to native code,
                // which keeps them from being collected while the engine holds their function
                // pointers.
                start_receive_session_unmanaged_callback = start_receive_session_unmanaged_callback_func;
                start_send_session_unmanaged_callback = start_send_session_unmanaged_callback_func;
                get_optional_send_t30_frame_unmanaged_callback = get_optional_send_t30_frame_unmanaged_callback_func;
                signal_action_needed_unmanaged_callback = signal_action_needed_unmanaged_callback_func;
                sip_remote_ip_address_changed_unmanaged_callback = sip_remote_ip_address_changed_unmanaged_callback_func;
                // The SIP remotes become a native singly linked list. Walking backwards lets each
                // entry receive the block of its successor before it is copied. With entries 0 to
                // 2: entry 2 gets zero and is copied to B2, entry 1 gets B2 and is copied to B1,
                // entry 0 gets B1 and is copied to B0.
                if (config.sip_remotes_array != null) {
                    IntPtr                  next_sip_remote_ptr;

                    next_sip_remote_ptr = IntPtr.Zero;
                    for (int index = config.sip_remotes_array.Length - 1; index >= 0; index--) {
                        config.sip_remotes_array[index].next_sip_remote_ptr = next_sip_remote_ptr;
                        // Reset so the allocation for this entry starts from an empty pointer and
                        // does not receive the link just stored in the entry.
                        next_sip_remote_ptr = IntPtr.Zero;
                        INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref next_sip_remote_ptr, config.sip_remotes_array[index]);
                    }
                    // After the loop this holds the block of entry 0, the head of the list; an
                    // empty array leaves it zero.
                    config.config_unmanaged.root_sip_remote_ptr = next_sip_remote_ptr;
                }
                // The first-call remote is copied on its own and not linked into the chain.
                if (config.first_call_sip_remote != null) {
                    INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref config.config_unmanaged.first_call_sip_remote_ptr, config.first_call_sip_remote);
                }
                // The settings object builds its own unmanaged form first, and only then is that
                // struct copied into a block for the config to point at.
                if (config.call_progress_settings != null) {
                    config.call_progress_settings.alloc_unmanaged();
                    INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref config.config_unmanaged.call_progress_settings_ptr, config.call_progress_settings.call_progress_settings_unmanaged);
                }
                // Each prompt array that is present sets its count and pointer in
                // config_unmanaged; absent ones leave both unchanged.
                alloc_unmanaged_byte_ptr_and_count(init_params.cng_G711_ulaw_audio_data, ref config.config_unmanaged.cng_G711_ulaw_audio_data_count, ref config.config_unmanaged.cng_G711_ulaw_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.cng_G729_audio_data, ref config.config_unmanaged.cng_G729_audio_data_count, ref config.config_unmanaged.cng_G729_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ced_G711_ulaw_audio_data, ref config.config_unmanaged.ced_G711_ulaw_audio_data_count, ref config.config_unmanaged.ced_G711_ulaw_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ced_G729_audio_data, ref config.config_unmanaged.ced_G729_audio_data_count, ref config.config_unmanaged.ced_G729_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ansam_G711_ulaw_audio_data, ref config.config_unmanaged.ansam_G711_ulaw_audio_data_count, ref config.config_unmanaged.ansam_G711_ulaw_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ansam_G729_audio_data, ref config.config_unmanaged.ansam_G729_audio_data_count, ref config.config_unmanaged.ansam_G729_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.cng_G711_alaw_audio_data, ref config.config_unmanaged.cng_G711_alaw_audio_data_count, ref config.config_unmanaged.cng_G711_alaw_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ced_G711_alaw_audio_data, ref config.config_unmanaged.ced_G711_alaw_audio_data_count, ref config.config_unmanaged.ced_G711_alaw_audio_data_ptr);
                alloc_unmanaged_byte_ptr_and_count(init_params.ansam_G711_alaw_audio_data, ref config.config_unmanaged.ansam_G711_alaw_audio_data_count, ref config.config_unmanaged.ansam_G711_alaw_audio_data_ptr);
             
                // The config struct is copied only after every pointer and count in it has been
                // filled in, because the copy captures the field values at this moment; later
                // changes to config_unmanaged do not reach the engine.
                INTEROP_UTIL.alloc_unmanaged_data_and_copy_structure(ref unmanaged_config_ptr, config.config_unmanaged);
                // A null or all-whitespace name sends IntPtr.Zero to the engine instead of a
                // string.
                if ((firewall_name != null) && (firewall_name.Trim() != String.Empty)) {
                    firewall_name_unmanaged = Marshal.StringToHGlobalUni(firewall_name);
                }
                // Native init; on a non-zero status an FB_ERROR carries the code and, when the
                // engine also supplied an extended code, the system text for it from FormatMessage
                // in a 1024-character buffer.
                if ((error_code = init_porta_fax_unmanaged(unmanaged_config_ptr, out pf_index, out pg_index,
                            out dbh_extended_error_code, start_receive_session_unmanaged_callback,
                            start_send_session_unmanaged_callback, get_optional_send_t30_frame_unmanaged_callback,
                            signal_action_needed_unmanaged_callback, firewall_name_unmanaged,
                            sip_remote_ip_address_changed_unmanaged_callback)) != (UInt32) ERROR.NO_ERROR) {
                    fb_error = new FB_ERROR(error_code);
                    if (dbh_extended_error_code != 0) {
                        StringBuilder message_buffer = new StringBuilder(1024);

                        fb_error.extended_error_number = dbh_extended_error_code;
                        KERNEL32_IMPORTS.FormatMessage(FORMAT_MESSAGE_FLAGS.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero,
                                (int) dbh_extended_error_code, 0, message_buffer, message_buffer.Capacity, IntPtr.Zero);
                        fb_error.detailed_error_message = message_buffer.ToString();
                    }
                    // The exception thrown here is caught by the catch below, so close runs before
                    // it reaches the caller.
                    FB_EXCEPTION.throw_fb_exception(fb_error);
                }
                else {
                    // Set only when the native init has succeeded, so close knows to call the
                    // native close.
                    porta_fax_unmanaged_init_called = true;
                }
            }
            catch (Exception e) {
                close();
                throw e;
            }
        }

        /// <summary>
        /// Reads one pending global debug record, with a zero session pointer, into the shared
        /// buffer and formats it as "[TYPE - seconds] text", or returns null when nothing was read.
        /// TYPE is the enum's string form with _DEBUG_TYPE_MASK removed; seconds come from
        /// msec_count minus start_tick_count, so 5250 and 1500 give 3750 / 1000.0 = 3.75. The
        /// subtraction is unsigned, which keeps it correct across one wrap of the 32-bit count.
        /// </summary>
        public string read_global_debug_data () {
            DEBUG_TYPES         debug_type;
            UInt32              msec_count;
            int                 bytes_read;
            string              return_string  = null;

            // The size passed is the same constant used to allocate unmanaged_debug_buffer, and
            // only bytes_read bytes are turned into text.
            if ((bytes_read = start_and_read_full_debug_data_unmanaged(IntPtr.Zero, unmanaged_debug_buffer, UNMANAGED_DEBUG_BUFFER_SIZE, out debug_type, out msec_count)) > 0) {
                return_string = "[" + ((debug_type.ToString().Replace("_DEBUG_TYPE_MASK", "")) + " - " + ((msec_count - start_tick_count) / 1000.0) + "] " + Marshal.PtrToStringAnsi(unmanaged_debug_buffer, bytes_read));
            }
            return return_string;
        }
    }
}
