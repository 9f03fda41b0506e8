using System;
using System.Runtime.InteropServices;

namespace TalriVia {
/// <summary>
/// The state of a call on a fax device. status_delta_bits names the fields changed since the
/// holder last cleared it. A formatted class, so that Marshal.PtrToStructure can fill an existing
/// object.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public class FAX_STATUS
{
	/// <summary>
	/// The net session's names for the delta bits.
	/// </summary>
	public const FAX_STATUS_DELTA_BITS DELTA_MODE_BIT = FAX_STATUS_DELTA_BITS.MODE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_BAUD_RATE_BIT = FAX_STATUS_DELTA_BITS.BAUD_RATE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_COMMAND_STATE_BIT = FAX_STATUS_DELTA_BITS.COMMAND_STATE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_TIME_BIT = FAX_STATUS_DELTA_BITS.CONNECT_SECONDS_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_CURRENT_IMAGE_TYPE_BIT = FAX_STATUS_DELTA_BITS.CURRENT_IMAGE_TYPE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_CURRENT_TRANSFER_TYPE_BIT = FAX_STATUS_DELTA_BITS.CURRENT_TRANSFER_TYPE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_PROTOCOL_ERROR_BIT = FAX_STATUS_DELTA_BITS.ERROR_CODE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_FRAME_ERROR_BIT = FAX_STATUS_DELTA_BITS.ERROR_COUNT_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_BYTES_SENT_BIT = FAX_STATUS_DELTA_BITS.MODULATION_PAGE_BYTES_SENT_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_PAGE_COUNT_BIT = FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_PROTOCOL_STATE_BIT = FAX_STATUS_DELTA_BITS.PROTOCOL_STATE_DELTA_MASK;
	public const FAX_STATUS_DELTA_BITS DELTA_TRANSFER_PAGE_NUMBER_BIT = FAX_STATUS_DELTA_BITS.TRANSFER_PAGE_NUMBER_DELTA_MASK;

	public FAX_STATUS_DELTA_BITS status_delta_bits;
	public FAX_STATUS_MODE mode;
	public FAX_COMMAND_STATE command_state;
	public FAX_PROTOCOL_STATE protocol_state;
	public uint baud_rate;
	public uint highest_image_rate;
	public uint lowest_image_rate;
	public ushort max_image_transfer_size;
	/// <summary>
	/// The page being transferred here, from 1; page_count counts the pages the remote confirmed.
	/// </summary>
	public ushort transfer_page_number;
	public ushort page_count;
	public ushort connect_seconds;
	public ushort dial_seconds;
	public ushort v21_frame_error_count;
	public ushort ecm_frame_error_count;
	public ushort rtn_count;
	public ushort rtp_count;
	public uint error_code;
	public uint extended_error_code;
	public uint modulation_page_bytes_sent;
	public uint end_of_page_scan_line_count;
	public uint end_of_page_bad_scan_line_count;
	public FAX_IMAGE_TYPES current_image_type;
	public FAX_IMAGE_TYPES current_t30_image_type;
	public FAX_TRANSFER_TYPES current_transfer_type;
	[MarshalAs(UnmanagedType.LPStr)]
	public string sip_call_id_str_ptr;
	[MarshalAs(UnmanagedType.LPStr)]
	public string referred_by_str_ptr;
}
}
