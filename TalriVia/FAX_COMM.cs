using System;
using System.Runtime.InteropServices;

namespace TalriVia {
/// <summary>
/// One call on a fax device as the fax comm drivers describe it: the numbers and identities of
/// both ends and the T.30 capabilities the remote sent. A formatted class, so that
/// Marshal.PtrToStructure can fill an existing object.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public class FAX_COMM
{
	public IntPtr wait_status_change_event;
	public FAX_COMM_MODE mode;
	public byte rings_before_answer;
	public FAX_IMAGE_TYPES allowed_send_image_types;
	public FAX_IMAGE_TYPES allowed_receive_image_types;
	public FAX_TRANSFER_TYPES allowed_send_transfer_types;
	public FAX_TRANSFER_TYPES allowed_receive_transfer_types;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_CSID_STRLEN + 1)]
	public string local_csid = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_CSID_STRLEN + 1)]
	public string remote_csid = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_CSID_STRLEN + 1)]
	public string sub_address = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_DTMF_DIGITS_STRLEN + 1)]
	public string remote_dtmf_digits = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_CALLER_ID_STRLEN + 1)]
	public string caller_id = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_DIAL_NUMBER_STRLEN + 1)]
	public string dial_number = string.Empty;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = (int)FAX_CONSTANTS.MAX_DIAL_PREFIX_STRLEN + 1)]
	public string dial_prefix_used = string.Empty;
	public byte dis_length;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)FAX_CONSTANTS.MAX_DIS_SIZE)]
	public byte[] dis = new byte[(int)FAX_CONSTANTS.MAX_DIS_SIZE];
	public byte nsf1_length;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)FAX_CONSTANTS.MAX_NSF_SIZE)]
	public byte[] nsf1 = new byte[(int)FAX_CONSTANTS.MAX_NSF_SIZE];
	public byte nsf2_length;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)FAX_CONSTANTS.MAX_NSF_SIZE)]
	public byte[] nsf2 = new byte[(int)FAX_CONSTANTS.MAX_NSF_SIZE];
}
}
