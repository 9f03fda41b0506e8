using System;
using System.Runtime.InteropServices;

namespace TalriVia {
/// <summary>
/// A fax device as the fax comm drivers describe it. A formatted class, not a struct, so that
/// Marshal.PtrToStructure can fill an existing object.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public class FAX_DEVICE
{
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_FAX_DEVICE_NAME_STRLEN + 1)]
	public string fax_device_name = string.Empty;
	public FAX_DEVICE_MODE mode;
	public byte rings_before_answer;
	public FAX_IMAGE_TYPES allowed_send_image_types;
	public FAX_IMAGE_TYPES allowed_receive_image_types;
	public FAX_TRANSFER_TYPES allowed_send_transfer_types;
	public FAX_TRANSFER_TYPES allowed_receive_transfer_types;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_CSID_STRLEN + 1)]
	public string default_csid = string.Empty;
	[MarshalAs(UnmanagedType.LPStr)]
	public string dial_prefix_string_ptr = string.Empty;
}
}
