using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalriVia {
    /// <summary>
    /// The host's side of one engine session. The engine knows it by gc_handle_IntPtr, a GCHandle
    /// to this object that close() frees; every call goes to the engine session pf_session_ptr
    /// through the PORTA_FAX delegates.
    /// </summary>
    public class PORTA_HOST_SESSION {
        public object app_object;
        public IntPtr pf_session_ptr = IntPtr.Zero;
        public IntPtr gc_handle_IntPtr;
        public PORTA_FAX.GET_OPTIONAL_SEND_T30_FRAME_CALLBACK get_optional_send_t30_frame_callback;
        public PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK signal_action_needed_callback;

        PORTA_FAX porta_fax;
        GCHandle gc_handle;
        IntPtr locked_session_params_ptr = IntPtr.Zero;
        /// <summary>
        /// One buffer for every read from the engine (image and audio data, T.30 frames, debug
        /// text); a received frame stays in it until the next read.
        /// </summary>
        IntPtr read_buffer = IntPtr.Zero;
        const int READ_BUFFER_SIZE = 8192;

        public PORTA_HOST_SESSION (PORTA_FAX porta_fax) {
            this.porta_fax = porta_fax;
            gc_handle = GCHandle.Alloc(this);
            gc_handle_IntPtr = GCHandle.ToIntPtr(gc_handle);
            INTEROP_UTIL.alloc_unmanaged_data(ref read_buffer, READ_BUFFER_SIZE);
        }

        /// <summary>
        /// Closes the engine session, then lets go of the handle the engine knew it by. Safe to
        /// call more than once.
        /// </summary>
        public void close () {
            if (pf_session_ptr != IntPtr.Zero) {
                porta_fax.close_session_unmanaged(pf_session_ptr);
                pf_session_ptr = IntPtr.Zero;
            }
            if (gc_handle.IsAllocated) {
                gc_handle.Free();
            }
            INTEROP_UTIL.free_unmanaged_data(ref read_buffer);
        }

        public void start_end_session (UInt32 extended_error_code) {
            porta_fax.start_end_session_unmanaged(pf_session_ptr, extended_error_code);
        }

        /// <summary>
        /// One debug record of the session, prefixed with its type and the seconds since init;
        /// null when none is pending.
        /// </summary>
        public string read_debug_data () {
            DEBUG_TYPES debug_type;
            UInt32 msec_count;
            int bytes_read;

            if ((bytes_read = porta_fax.start_and_read_full_debug_data_unmanaged(pf_session_ptr, read_buffer, READ_BUFFER_SIZE, out debug_type, out msec_count)) > 0) {
                return "[" + debug_type.ToString().Replace("_DEBUG_TYPE_MASK", "") + "] " + Marshal.PtrToStringAnsi(read_buffer, bytes_read);
            }
            return null;
        }

        /// <summary>
        /// Answers the held-up call in the mode given; audio fragments, when given, are played
        /// first.
        /// </summary>
        public void release_holdup (UInt32 extended_error_code, HOLDUP_MODE mode, byte[][] play_audio_fragments) {
            IntPtr fragment_array = IntPtr.Zero;
            UInt32 fragment_count = alloc_audio_fragments(play_audio_fragments, ref fragment_array);
            try {
                porta_fax.release_holdup_unmanaged(pf_session_ptr, extended_error_code, mode, fragment_count, fragment_array);
            }
            finally {
                free_audio_fragments(fragment_count, ref fragment_array);
            }
        }

        /// <summary>
        /// Refuses the held-up call with the SIP status given.
        /// </summary>
        public void reject_holdup (UInt32 extended_error_code, HOLDUP_MODE mode, byte[][] play_audio_fragments, UInt32 sip_reject_status_code, string sip_reject_status_str) {
            IntPtr fragment_array = IntPtr.Zero;
            UInt32 fragment_count = alloc_audio_fragments(play_audio_fragments, ref fragment_array);
            try {
                porta_fax.reject_holdup_with_sip_error_unmanaged(pf_session_ptr, extended_error_code, fragment_count, fragment_array, sip_reject_status_code, sip_reject_status_str);
            }
            finally {
                free_audio_fragments(fragment_count, ref fragment_array);
            }
        }

        /// <summary>
        /// The fragments go to the engine as an array of (count, pointer) pairs.
        /// </summary>
        static UInt32 alloc_audio_fragments (byte[][] fragments, ref IntPtr fragment_array) {
            if (fragments == null || fragments.Length == 0) {
                return 0;
            }
            int pair_size = IntPtr.Size * 2;
            INTEROP_UTIL.alloc_unmanaged_data(ref fragment_array, pair_size * fragments.Length);
            for (int index = 0; index < fragments.Length; index++) {
                IntPtr data_ptr = Marshal.AllocHGlobal(fragments[index].Length);
                Marshal.Copy(fragments[index], 0, data_ptr, fragments[index].Length);
                Marshal.WriteIntPtr(fragment_array, index * pair_size, new IntPtr(fragments[index].Length));
                Marshal.WriteIntPtr(fragment_array, index * pair_size + IntPtr.Size, data_ptr);
            }
            return (UInt32) fragments.Length;
        }

        static void free_audio_fragments (UInt32 fragment_count, ref IntPtr fragment_array) {
            for (int index = 0; index < fragment_count; index++) {
                Marshal.FreeHGlobal(Marshal.ReadIntPtr(fragment_array, index * IntPtr.Size * 2 + IntPtr.Size));
            }
            INTEROP_UTIL.free_unmanaged_data(ref fragment_array);
        }

        public PORTA_FAX_STATUS read_session_status () {
            IntPtr status_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PORTA_FAX_STATUS)));
            try {
                porta_fax.read_session_status_unmanaged(pf_session_ptr, status_ptr);
                return (PORTA_FAX_STATUS) Marshal.PtrToStructure(status_ptr, typeof(PORTA_FAX_STATUS));
            }
            finally {
                Marshal.FreeHGlobal(status_ptr);
            }
        }

        /// <summary>
        /// A copy of the session's parameters as the engine holds them now.
        /// </summary>
        public PORTA_FAX_SESSION_PARAMS session_params {
            get {
                IntPtr session_params_ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PORTA_FAX_SESSION_PARAMS)));
                try {
                    porta_fax.copy_session_params_unmanaged(pf_session_ptr, session_params_ptr);
                    // The strings in the copy stay the engine's; only the block is freed here.
                    return (PORTA_FAX_SESSION_PARAMS) Marshal.PtrToStructure(session_params_ptr, typeof(PORTA_FAX_SESSION_PARAMS));
                }
                finally {
                    Marshal.FreeHGlobal(session_params_ptr);
                }
            }
        }

        /// <summary>
        /// Locks the engine's parameters of the session and reads them; write_and_unlock_session_params
        /// must follow.
        /// </summary>
        public PORTA_FAX_SESSION_PARAMS and_lock_session_params {
            get {
                locked_session_params_ptr = porta_fax.get_locked_session_params_ptr_unmanaged(pf_session_ptr);
                return (PORTA_FAX_SESSION_PARAMS) Marshal.PtrToStructure(locked_session_params_ptr, typeof(PORTA_FAX_SESSION_PARAMS));
            }
        }

        /// <summary>
        /// Writes the parameters back into the locked engine block, replacing (and freeing) its
        /// strings, and unlocks it.
        /// </summary>
        public void write_and_unlock_session_params (PORTA_FAX_SESSION_PARAMS session_params) {
            try {
                Marshal.StructureToPtr(session_params, locked_session_params_ptr, true);
            }
            finally {
                locked_session_params_ptr = IntPtr.Zero;
                porta_fax.unlock_session_params_ptr_unmanaged(pf_session_ptr);
            }
        }

        public AUTHENTICATION_INFO authentication_holdup_info {
            get {
                return (AUTHENTICATION_INFO) Marshal.PtrToStructure(porta_fax.get_authentication_holdup_info_unmanaged(pf_session_ptr), typeof(AUTHENTICATION_INFO));
            }
        }

        public void release_authentication_holdup (string authorization_str, UInt32 error_code, UInt32 extended_error_code) {
            porta_fax.release_authentication_holdup_unmanaged(pf_session_ptr, authorization_str, error_code, extended_error_code);
        }

        /// <summary>
        /// Reads the next T.30 frame the remote sent ([address, control, FCF, FIF...]) into the
        /// session's buffer; its length, or 0 when none is left.
        /// </summary>
        public int read_received_t30_frame (out IntPtr frame_ptr) {
            frame_ptr = read_buffer;
            return porta_fax.read_received_t30_frame_unmanaged(pf_session_ptr, read_buffer, READ_BUFFER_SIZE);
        }

        /// <summary>
        /// Received page data: the count read (data set), 0 when none is waiting, or below 0 once
        /// at the end of a page, with the page's scan line counts.
        /// </summary>
        public int read_image_data (out byte[] image_data, out UInt32 end_of_page_scan_line_count, out UInt32 end_of_page_bad_scan_line_count) {
            int count = porta_fax.read_image_data_unmanaged(pf_session_ptr, read_buffer, READ_BUFFER_SIZE, out end_of_page_scan_line_count, out end_of_page_bad_scan_line_count);

            image_data = null;
            if (count > 0) {
                image_data = new byte[count];
                Marshal.Copy(read_buffer, image_data, 0, count);
            }
            return count;
        }

        /// <summary>
        /// Writes page data and returns the count the engine took. With image_data null, count is
        /// the end of the page: END_OF_PAGE_MODE (-1 more pages follow, -2 last page).
        /// </summary>
        public int write_image_data (byte[] image_data, int offset, int count) {
            if (image_data == null) {
                return porta_fax.write_image_data_unmanaged(pf_session_ptr, IntPtr.Zero, count);
            }
            GCHandle data_handle = GCHandle.Alloc(image_data, GCHandleType.Pinned);
            try {
                return porta_fax.write_image_data_unmanaged(pf_session_ptr, IntPtr.Add(data_handle.AddrOfPinnedObject(), offset), count);
            }
            finally {
                data_handle.Free();
            }
        }

        /// <summary>
        /// The call audio buffered since the last read, or null.
        /// </summary>
        public byte[] read_audio_data () {
            int count = porta_fax.read_audio_data_unmanaged(pf_session_ptr, read_buffer, READ_BUFFER_SIZE);

            if (count <= 0) {
                return null;
            }
            byte[] audio_data = new byte[count];
            Marshal.Copy(read_buffer, audio_data, 0, count);
            return audio_data;
        }
    }
}
