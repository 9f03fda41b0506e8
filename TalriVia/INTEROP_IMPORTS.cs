/*
 * Declares the native entry points the program calls: a TFTP server and IPv4 address conversions
 * in one native library, COM initialization from ole32.dll, and device browsing in a second native
 * library. acTTFTPParams is passed by reference, so native code can read and write the caller's
 * own copy.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalriVia
{
    class INTEROP_IMPORTS
    {
        [DllImport("AudioCodes_w32.dll", CharSet = CharSet.Ansi)]
        internal static extern int get_default_tftp_params(ref acTTFTPParams TFTPParams_ptr);

        [DllImport("AudioCodes_w32.dll", CharSet = CharSet.Ansi)]
        internal static extern int start_tftp_server(ref acTTFTPParams TFTPParams_ptr, TFTP_MESSAGE_HANDLER_CALLBACK tftp_message_handler_callback);

        [DllImport("AudioCodes_w32.dll", CharSet = CharSet.Ansi)]
        internal static extern void stop_tftp_server();

        [DllImport("AudioCodes_w32.dll", CharSet = CharSet.Ansi)]
        internal static extern int ip_to_str(uint ip, StringBuilder rvalue);

        [DllImport("AudioCodes_w32.dll", CharSet = CharSet.Ansi)]
        internal static extern uint str_to_ip(string IPaddr);

        /// <summary>
        /// Each successful CoInitialize on a thread needs a matching CoUninitialize on that same
        /// thread.
        /// </summary>
        [DllImport("ole32.dll")]
        internal static extern long CoInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        internal static extern void CoUninitialize();

        [DllImport("BrowseForVoIPFaxDevices.dll")]
        internal static extern IntPtr start_browse(string flags);

        [DllImport("BrowseForVoIPFaxDevices.dll")]
        internal static extern void stop_browse();

        [DllImport("BrowseForVoIPFaxDevices.dll")]
        internal static extern int get_device_list(string dest_file, bool in_xml);

        [DllImport("BrowseForVoIPFaxDevices.dll")]
        internal static extern void update_browse();

        /// <summary>
        /// Native code calls this with the cdecl convention. The delegate given to
        /// start_tftp_server must stay referenced from managed code while the server can still call
        /// it, because the unmanaged function pointer does not keep it alive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void TFTP_MESSAGE_HANDLER_CALLBACK(int ThreadID, acTTFTPEventMsgType TFTPEventMsgType, IntPtr TFTPEventInfo_ptr);
    }
}
