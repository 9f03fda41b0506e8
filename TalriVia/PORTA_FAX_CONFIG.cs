using System;
using System.Runtime.InteropServices;

namespace TalriVia {
    /// <summary>
    /// The engine's configuration. init_porta_fax copies config_unmanaged to native memory once the
    /// SIP remotes, call progress settings and tones have been linked into it.
    /// </summary>
    public class PORTA_FAX_CONFIG {
        public PORTA_FAX_CONFIG_UNMANAGED config_unmanaged = new PORTA_FAX_CONFIG_UNMANAGED();
        /// <summary>
        /// The SIP peers or proxies calls go to, linked into a native list by init_porta_fax.
        /// </summary>
        public PORTA_FAX_SIP_REMOTE[] sip_remotes_array;
        public PORTA_FAX_SIP_REMOTE first_call_sip_remote;
        public PORTA_FAX_CALL_PROGRESS_SETTINGS call_progress_settings;
    }

    /// <summary>
    /// The native block of the configuration. A formatted class with fields, since init_porta_fax
    /// fills the pointers and counts by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class PORTA_FAX_CONFIG_UNMANAGED {
        public UInt32 send_device_count;
        public UInt32 receive_device_count;
        public UInt32 send_and_receive_device_count;
        /// <summary>
        /// Bytes of call audio kept for the host to read; 0 keeps none.
        /// </summary>
        public UInt32 audio_read_buffer_size;
        public UInt32 sip_port_number;
        /// <summary>
        /// 0 allows every type.
        /// </summary>
        public TRANSFER_TYPES allowed_transfer_types;
        public IMAGE_TYPES allowed_image_types;
        [MarshalAs(UnmanagedType.LPStr)] public string local_ip_address_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_domain_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_phone_number_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_registrar_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_registrar_user_name_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_registrar_password_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_registrar_aor_str;
        public IntPtr root_sip_remote_ptr;
        public IntPtr first_call_sip_remote_ptr;
        public IntPtr call_progress_settings_ptr;
        public UInt32 cng_G711_ulaw_audio_data_count;
        public IntPtr cng_G711_ulaw_audio_data_ptr;
        public UInt32 cng_G729_audio_data_count;
        public IntPtr cng_G729_audio_data_ptr;
        public UInt32 ced_G711_ulaw_audio_data_count;
        public IntPtr ced_G711_ulaw_audio_data_ptr;
        public UInt32 ced_G729_audio_data_count;
        public IntPtr ced_G729_audio_data_ptr;
        public UInt32 ansam_G711_ulaw_audio_data_count;
        public IntPtr ansam_G711_ulaw_audio_data_ptr;
        public UInt32 ansam_G729_audio_data_count;
        public IntPtr ansam_G729_audio_data_ptr;
        public UInt32 cng_G711_alaw_audio_data_count;
        public IntPtr cng_G711_alaw_audio_data_ptr;
        public UInt32 ced_G711_alaw_audio_data_count;
        public IntPtr ced_G711_alaw_audio_data_ptr;
        public UInt32 ansam_G711_alaw_audio_data_count;
        public IntPtr ansam_G711_alaw_audio_data_ptr;
    }

    /// <summary>
    /// A SIP peer or proxy, one node of the engine's list. A class, since close() frees through
    /// its next_sip_remote_ptr by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class PORTA_FAX_SIP_REMOTE {
        [MarshalAs(UnmanagedType.LPStr)] public string ip_address_str;
        [MarshalAs(UnmanagedType.LPStr)] public string user_name_str;
        [MarshalAs(UnmanagedType.LPStr)] public string password_str;
        [MarshalAs(UnmanagedType.LPStr)] public string serial_number_str;
        public IntPtr next_sip_remote_ptr;
    }

    /// <summary>
    /// How long the engine listens for each call progress tone (CALL_PROGRESS_ID) before it counts
    /// it; the engine keeps its defaults for the others.
    /// </summary>
    public class PORTA_FAX_CALL_PROGRESS_SETTINGS {
        public int[] detect_msecs = new int[Enum.GetValues(typeof(CALL_PROGRESS_ID)).Length];
        public PORTA_FAX_CALL_PROGRESS_SETTINGS_UNMANAGED call_progress_settings_unmanaged = new PORTA_FAX_CALL_PROGRESS_SETTINGS_UNMANAGED();

        public void alloc_unmanaged () {
            call_progress_settings_unmanaged.detect_msecs_count = (UInt32) detect_msecs.Length;
            INTEROP_UTIL.alloc_unmanaged_data(ref call_progress_settings_unmanaged.detect_msecs_ptr, detect_msecs.Length * sizeof(int));
            Marshal.Copy(detect_msecs, 0, call_progress_settings_unmanaged.detect_msecs_ptr, detect_msecs.Length);
        }

        public void free_unmanaged () {
            INTEROP_UTIL.free_unmanaged_data(ref call_progress_settings_unmanaged.detect_msecs_ptr);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class PORTA_FAX_CALL_PROGRESS_SETTINGS_UNMANAGED {
        public UInt32 detect_msecs_count;
        public IntPtr detect_msecs_ptr;
    }

    /// <summary>
    /// The tones the engine plays: CNG, CED and ANSam, each in G.711 mu-law, G.729 and G.711 A-law.
    /// </summary>
    public class PORTA_FAX_INIT_PARAMS {
        public byte[] cng_G711_ulaw_audio_data;
        public byte[] cng_G729_audio_data;
        public byte[] ced_G711_ulaw_audio_data;
        public byte[] ced_G729_audio_data;
        public byte[] ansam_G711_ulaw_audio_data;
        public byte[] ansam_G729_audio_data;
        public byte[] cng_G711_alaw_audio_data;
        public byte[] ced_G711_alaw_audio_data;
        public byte[] ansam_G711_alaw_audio_data;

        public PORTA_FAX_INIT_PARAMS (byte[] cng_G711_ulaw_audio_data, byte[] cng_G729_audio_data,
                byte[] ced_G711_ulaw_audio_data, byte[] ced_G729_audio_data,
                byte[] ansam_G711_ulaw_audio_data, byte[] ansam_G729_audio_data,
                byte[] cng_G711_alaw_audio_data, byte[] ced_G711_alaw_audio_data, byte[] ansam_G711_alaw_audio_data) {
            this.cng_G711_ulaw_audio_data = cng_G711_ulaw_audio_data;
            this.cng_G729_audio_data = cng_G729_audio_data;
            this.ced_G711_ulaw_audio_data = ced_G711_ulaw_audio_data;
            this.ced_G729_audio_data = ced_G729_audio_data;
            this.ansam_G711_ulaw_audio_data = ansam_G711_ulaw_audio_data;
            this.ansam_G729_audio_data = ansam_G729_audio_data;
            this.cng_G711_alaw_audio_data = cng_G711_alaw_audio_data;
            this.ced_G711_alaw_audio_data = ced_G711_alaw_audio_data;
            this.ansam_G711_alaw_audio_data = ansam_G711_alaw_audio_data;
        }
    }

    /// <summary>
    /// One session's parameters, handed to the engine for a send and by it for a call it offers.
    /// host_image_type is the engine's answer: the host image type the host writes or reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class PORTA_FAX_SESSION_PARAMS {
        public TRANSFER_TYPES allowed_transfer_types;
        public IMAGE_TYPES allowed_image_types;
        public IMAGE_TYPES host_image_type;
        /// <summary>
        /// Optional: the image types allowed for each page in turn, 4 bytes an entry.
        /// </summary>
        public IntPtr allowed_image_types_array;
        public UInt32 allowed_image_types_array_length;
        public bool do_authentication_holdup;
        [MarshalAs(UnmanagedType.LPStr)] public string device_name_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_call_id_value_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_referred_by_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_from_uri_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_to_uri_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_request_uri_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_diversion_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_identity_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_user_name_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_password_str;
        [MarshalAs(UnmanagedType.LPStr)] public string sip_custom_tags_str;
    }

    /// <summary>
    /// A session's status; status_delta_bits names the fields changed since the last read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PORTA_FAX_STATUS {
        public PORTA_FAX_STATUS_DELTA_BITS status_delta_bits;
        public PORTA_FAX_STATUS_MODES mode;
        public PROTOCOL_STATE protocol_state;
        public UInt32 baud_rate;
        public UInt32 highest_image_rate;
        public UInt32 lowest_image_rate;
        /// <summary>
        /// The page being transferred, from 1.
        /// </summary>
        public UInt32 page_number;
        public UInt32 error_code;
        public UInt32 extended_error_code;
        public UInt32 connect_seconds;
        public UInt32 dial_seconds;
        public IMAGE_TYPES current_image_type;
        public TRANSFER_TYPES current_transfer_type;
        public AUDIO_TYPES current_audio_type;
        public UInt32 image_page_bytes_sent;
        public UInt32 v21_frame_error_count;
        public UInt32 ecm_frame_error_count;
        public UInt32 rtn_count;
        public UInt32 rtp_count;
    }

    /// <summary>
    /// The SIP challenge a send is held up on for the host to authorize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class AUTHENTICATION_INFO {
        [MarshalAs(UnmanagedType.LPStr)] public string authenticate_str;
        [MarshalAs(UnmanagedType.LPStr)] public string uri_str;
        [MarshalAs(UnmanagedType.LPStr)] public string method_str;
    }
}
