using System;
using System.Runtime.InteropServices;

namespace TalriVia {
/// <summary>
/// The client side of the fax comm interface of the native fax drivers (dotfax_w32.dll): link a
/// driver, open its devices, and drive a call through its status, dial, holdup and image transfer
/// windows.
/// </summary>
public static class DOTFAX_W32_IMPORTS
{
const string DLL = "dotfax_w32.dll";

/// <summary>
/// The fci_ptr returned here is passed to every fax_comm call. driver_name is marshalled as ANSI
/// text.
/// </summary>
[DllImport(DLL, CharSet = CharSet.Ansi)]
public static extern uint fax_comm_link_interface(string driver_name, out IntPtr fci_ptr, out IntPtr fax_device_list);
[DllImport(DLL, CharSet = CharSet.Ansi)]
public static extern void fax_comm_unlink_interface(string driver_name);
/// <summary>
/// Steps through the device list returned by fax_comm_link_interface, one device pointer at a time.
/// </summary>
[DllImport(DLL)]
public static extern IntPtr get_next_fax_device_ptr(IntPtr fax_device_ptr);
/// <summary>
/// The fc_ptr returned here names one opened device in later calls until fax_comm_close.
/// </summary>
[DllImport(DLL)]
public static extern uint fax_comm_open(IntPtr fci_ptr, IntPtr fd_ptr, out IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_close(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_reset(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_set_auto_answer_mode(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_get_status(IntPtr fci_ptr, IntPtr fc_ptr, IntPtr fax_status_ptr, out uint audio_read_buffer_count);
/// <summary>
/// By default the bool parameters marshal as 4-byte Win32 BOOL values.
/// </summary>
[DllImport(DLL)]
public static extern void fax_comm_dial(IntPtr fci_ptr, IntPtr fc_ptr, bool dont_use_dial_prefix);
[DllImport(DLL)]
public static extern uint fax_comm_get_write_image_ptr(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_put_write_image_ptr(IntPtr fci_ptr, IntPtr fc_ptr, uint count);
[DllImport(DLL)]
public static extern uint fax_comm_get_read_image_ptr(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_put_read_image_ptr(IntPtr fci_ptr, IntPtr fc_ptr, uint count);
[DllImport(DLL)]
public static extern IntPtr get_transfer_image_ptr(IntPtr fc_ptr);
[DllImport(DLL)]
public static extern uint get_read_audio_ptr(IntPtr fci_ptr, IntPtr fc_ptr, out IntPtr audio_read_ptr);
[DllImport(DLL)]
public static extern void put_read_audio_ptr(IntPtr fci_ptr, IntPtr fc_ptr, uint count);
[DllImport(DLL)]
public static extern void fax_comm_end_send_transfer_page(IntPtr fci_ptr, IntPtr fc_ptr, bool more_pages_to_follow, uint page_line_count);
[DllImport(DLL)]
public static extern void fax_comm_next_receive_transfer_page(IntPtr fci_ptr, IntPtr fc_ptr);
[DllImport(DLL)]
public static extern void fax_comm_release_holdup(IntPtr fci_ptr, IntPtr fc_ptr, bool accept);
}
}
