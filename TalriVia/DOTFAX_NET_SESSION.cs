/*
 * Wraps an IPFS_SESSION to send and receive typed packets for the fax code, turning disconnects
 * and timeouts into FB_EXCEPTION errors. Writes go through ipfs_write, which loops writing into
 * the session's buffer and waits on the session's action_event for space. The XML and object
 * helpers feed it UTF-8 text from DOTFAX_XML_SERIALIZER. Reads peek the next packet's type and
 * length, then read exactly that many bytes, and the timed overload retries the untimed one
 * between waits on the same event. Once ipfs_disconnected_or_timed_out is set by a failed write or
 * a read timeout, later ipfs_write calls return without sending, and get_status_changed_str
 * separately builds log text from port, status or comm state.
 */
using System;
using System.Text;

namespace TalriVia
{
public class DOTFAX_NET_SESSION
{

public IPFS_SESSION ipfs_session;
/// <summary>
/// Set when a write finds the session disconnected or times out, or when a timed read times out; no
/// method in this class clears it.
/// </summary>
public bool ipfs_disconnected_or_timed_out;
/// <summary>
/// close calls close_session only while this is true; no method in this class sets it to true.
/// </summary>
public bool ipfs_session_open;
public const uint read_packet_timeout_msecs = 30000;
/// <summary>
/// Budget for one whole ipfs_write call, measured from the call's start rather than per wait.
/// </summary>
public const uint write_packet_timeout_msecs = 30000;

public IPFS_ACTIVITY_LOG ipfs_log;
                
public SHOW show = new SHOW();

public DOTFAX_NET_SESSION(IPFS_SESSION ipfs_session, IPFS_ACTIVITY_LOG ipfs_log)
{
  this.ipfs_session = ipfs_session;
  this.ipfs_log = ipfs_log;
  show.start_tick_count = (uint)Environment.TickCount;
}

/// <summary>
/// Builds a multi-line log text that starts with message_str. A non-null port is serialized on its
/// own, and fax_status and fax_comm are then ignored; otherwise the changed fax_status fields are
/// appended, followed by fax_comm. Example: message "X" with all three arguments null gives
/// "X\r\n", which is trimmed to "X".
/// </summary>
public string get_status_changed_str(string message_str, DOTFAX_PORT port, FAX_COMM fax_comm, FAX_STATUS fax_status)
{
  StringBuilder sb = new StringBuilder(message_str + "\r\n");
  if (port != null)
  {
    STRING_SERIALIZER.serialize_object_to_sb(port, sb, 0, null, typeof(DOTFAX_PORT));
  }
  else
  {
    if (fax_status != null)
    {
      // Only the field groups whose bit is set in status_delta_bits are written, so a status with
      // no delta bits adds just this header line.
      sb.Append("FAX_STATUS\r\n");

      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_MODE_BIT) != 0)
      {
        sb.AppendFormat("  mode={0}\r\n", fax_status.mode);
        // The scan line counts are written only when the mode has both the SEND and
        // FINE_RESOLUTION flags set.
        if ((fax_status.mode & FAX_COMM_MODE_FLAGS.SEND) != 0 && 
            (fax_status.mode & FAX_COMM_MODE_FLAGS.FINE_RESOLUTION) != 0)
        {
          sb.AppendFormat("  end_of_page_scan_line_count={0}\r\n", fax_status.end_of_page_scan_line_count);
          sb.AppendFormat("  end_of_page_bad_scan_line_count={0}\r\n", fax_status.end_of_page_bad_scan_line_count);
        }
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_BAUD_RATE_BIT) != 0)
      {
        sb.AppendFormat("  baud_rate={0}\r\n", fax_status.baud_rate);
        sb.AppendFormat("  lowest_image_rate={0}\r\n", fax_status.lowest_image_rate);
        sb.AppendFormat("  highest_image_rate={0}\r\n", fax_status.highest_image_rate);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_COMMAND_STATE_BIT) != 0)
      {
        sb.AppendFormat("  command_state={0}\r\n", fax_status.command_state);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_TIME_BIT) != 0)
      {
        sb.AppendFormat("  connect_seconds={0}\r\n", fax_status.connect_seconds);
        sb.AppendFormat("  dial_seconds={0}\r\n", fax_status.dial_seconds);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_CURRENT_IMAGE_TYPE_BIT) != 0)
      {
        sb.AppendFormat("  current_image_type={0}\r\n", fax_status.current_image_type);
        sb.AppendFormat("  current_t30_image_type={0}\r\n", fax_status.current_t30_image_type);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_CURRENT_TRANSFER_TYPE_BIT) != 0)
      {
        sb.AppendFormat("  current_transfer_type={0}\r\n", fax_status.current_transfer_type);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_PROTOCOL_ERROR_BIT) != 0)
      {
        sb.AppendFormat("  error_code={0}\r\n", fax_status.error_code);
        sb.AppendFormat("  extended_error_code={0}\r\n", fax_status.extended_error_code);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_FRAME_ERROR_BIT) != 0)
      {
        sb.AppendFormat("  v21_frame_error_count={0}\r\n", fax_status.v21_frame_error_count);
        sb.AppendFormat("  ecm_frame_error_count={0}\r\n", fax_status.ecm_frame_error_count);
        sb.AppendFormat("  rtn_count={0}\r\n", fax_status.rtn_count);
        sb.AppendFormat("  rtp_count={0}\r\n", fax_status.rtp_count);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_BYTES_SENT_BIT) != 0)
      {
        sb.AppendFormat("  modulation_page_bytes_sent={0}\r\n", fax_status.modulation_page_bytes_sent);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_PAGE_COUNT_BIT) != 0)
      {
        sb.AppendFormat("  page_count={0}\r\n", fax_status.page_count);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_PROTOCOL_STATE_BIT) != 0)
      {
        sb.AppendFormat("  protocol_state={0}\r\n", fax_status.protocol_state);
      }
      if ((fax_status.status_delta_bits & FAX_STATUS.DELTA_TRANSFER_PAGE_NUMBER_BIT) != 0)
      {
        sb.AppendFormat("  transfer_page_number={0}\r\n", fax_status.transfer_page_number);
      }
    }
    if (fax_comm != null)
    {
       STRING_SERIALIZER.serialize_object_to_sb(fax_comm, sb, 0, null, null);
    }
  }
  
  string message = sb.ToString();
  // One trailing CRLF is removed if present, so an otherwise empty report trims back to
  // message_str itself.
  if (message.EndsWith("\r\n"))
  {
    sb = sb.Remove(sb.Length - 2, 2);
    message = sb.ToString();
  }
  
  return message;

}

/// <summary>
/// Closes the underlying session only when ipfs_session_open is set, passing flush_ms through, and
/// drops the reference either way. Exceptions from close_session are swallowed, and in that case
/// the flag and the reference are left as they were.
/// </summary>
public virtual void close(int flush_ms)
{

  show.line_write("DOTFAX_NET_SESSION close");
  
  try
  {
    if (ipfs_session != null)
    {
      if (ipfs_session_open)
      {
        ipfs_session.close_session(flush_ms);
        ipfs_session_open = false;
      }
      ipfs_session = null;
    }
  }
  catch
  { 
  }
}

/// <summary>
/// Writes write_length bytes of data, starting at write_from_buf_offset, with the given type,
/// blocking until all of them are accepted. It returns without writing or throwing when there is no
/// session or ipfs_disconnected_or_timed_out is already set.
/// </summary>
public void ipfs_write(byte[] data, int write_from_buf_offset, int write_length, IPFS_DATA_TYPE type)
{

  // Becomes true only after the loop's first wait on action_event, and it gates setting that event
  // again below.
  bool first_write = false;
  DateTime start_time = DateTime.Now;
  if ((ipfs_session == null) || ipfs_disconnected_or_timed_out)
    return;
    
  for ( ; ; )
  {
  
    if (ipfs_session.session_state != IPFS_SESSION_STATE.CONNECTED)
    {
      show.line_write("ipfs_write session disconnected");
      ipfs_disconnected_or_timed_out = true;
      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__SESSION_DISCONNECTED_WHILE_WAITING);
    }

    uint elapsed_ms;

    // A partial write advances the offset and shrinks the remaining length, and the loop then
    // waits for more buffer space.
    if (ipfs_session.write_space_in_buffer > 0)
    {

      int write_count = ipfs_session.write(data, write_from_buf_offset, write_length, type);

      write_from_buf_offset += write_count;

      if ((write_length -= write_count) == 0)
      {
        // When this call has waited at least once and read data is pending, action_event is set
        // again so that a reader waiting on the same event is woken.
        if (first_write && ipfs_session.read_bytes_in_buffer > 0)
        {
          ipfs_session.action_event.Set();
        }
        return;
      }
    }

    // Elapsed time counts from the start of the call, so the 30000 ms limit covers all waits
    // together.
    elapsed_ms = (uint)DateTime.Now.Subtract(start_time).TotalMilliseconds;

    if (elapsed_ms >= write_packet_timeout_msecs)
    {
      show.line_write("ipfs_write timeout");
      ipfs_disconnected_or_timed_out = true;
      if (first_write && ipfs_session.read_bytes_in_buffer > 0)
      {
        ipfs_session.action_event.Set();
      }
      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__WRITE_TIMEOUT_WAITING_ON_FREE_BUFFER);
    }

    // Waits only for the remaining budget: after 12000 ms have elapsed it waits at most 18000 ms.
    // A signal loops back to recheck the connection and the free space.
    if (!ipfs_session.action_event.WaitOne((int)(write_packet_timeout_msecs - elapsed_ms), false))
    {
      show.line_write("ipfs_write timeout");
      ipfs_disconnected_or_timed_out = true;
      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__WRITE_TIMEOUT_WAITING_ON_FREE_BUFFER);
    }

    first_write = true;

  }

}


/// <summary>
/// Sends the string as UTF-8 bytes tagged IPFS_DATA_TYPE.XML.
/// </summary>
public void ipfs_write_xml(string xml_str)
{
  byte[] data = Encoding.UTF8.GetBytes(xml_str);
  ipfs_write(data, 0, data.Length, IPFS_DATA_TYPE.XML);
}

/// <summary>
/// Serializes one object to an XML string without a TALRIVIA root element and sends it as XML. The
/// type argument is passed on to the serializer, and the one-argument overload passes null.
/// </summary>
public void ipfs_write_object(object object_to_write, Type serialize_from_object_type)
{
  ipfs_write_xml(DOTFAX_XML_SERIALIZER.write_object_to_xml_str(object_to_write, serialize_from_object_type));
}

public void ipfs_write_object(object object_to_write)
{
  ipfs_write_object(object_to_write, null);
}

/// <summary>
/// Sends the exception as an FB_ERROR object and flushes for up to 5000 ms. Nothing is sent when
/// there is no connected session, and any failure, including a timeout thrown by ipfs_write, is
/// swallowed, so this method never throws to its caller.
/// </summary>
public void ipfs_write_exception(Exception e)
{

  try
  {

    if (ipfs_session == null)
      return;

    if (ipfs_session.session_state != IPFS_SESSION_STATE.CONNECTED)
      return;
    
    FB_ERROR fb_error = DOTFAX.get_fb_error_from_exception(e);
    show.line_write_object("Write exception fb_error", fb_error);
    ipfs_write_object(fb_error);
    ipfs_session.flush(5000, true);

  }
  catch
  {  
  }
  
}

/// <summary>
/// Non-blocking read of one whole packet. It returns null with data_type NONE when there is no
/// session or no packet is waiting, and throws if the session is not connected. The buffer is sized
/// from the peeked length, and a read that returns any other count throws a read packet error.
/// </summary>
public byte[] ipfs_read(out IPFS_DATA_TYPE data_type)
{

  data_type = IPFS_DATA_TYPE.NONE;
  if (ipfs_session == null)
    return null;
   
  if (ipfs_session.session_state != IPFS_SESSION_STATE.CONNECTED)
  {
    show.line_write("ipfs_read session disconnected");
    FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__SESSION_DISCONNECTED_WHILE_WAITING);
  }

  show.line_write("ipfs_session.peek_next_read ");
      
  IPFS_DATA_TYPE_INFO data_type_info;
  ipfs_session.peek_next_read(out data_type_info);
      
  show.line_write("RETURN ipfs_session.peek_next_read type = " + data_type_info.type.ToString());
      
  if (data_type_info.type != IPFS_DATA_TYPE.NONE)
  {
        
    byte[] data = new byte[data_type_info.length];

    show.line_write("ipfs_session.read");
        
    if (ipfs_session.read(data, 0, data_type_info.length, out data_type) != data.Length)
    {
      show.line_write("ipfs_read packet error");
      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__READ_PACKET_ERROR);
    }

    show.line_write("RETURN ipfs_session.read count = " + data.Length);
        
    return data;

  }

  return null;

}

/// <summary>
/// Blocking read that retries the untimed overload each time action_event is signalled, until a
/// packet arrives or timeout_msecs has passed since the call began. On timeout it sets
/// ipfs_disconnected_or_timed_out, logs the session id to the activity log and throws.
/// </summary>
public byte[] ipfs_read(out IPFS_DATA_TYPE data_type, uint timeout_msecs)
{

  DateTime start_time = DateTime.Now;
  
  if (ipfs_session == null)
  {
    data_type = IPFS_DATA_TYPE.NONE;
    return null;
  }

  for ( ; ; )
  {

    byte[] data;
    if ((data = ipfs_read(out data_type)) != null)
      return data;

    uint elapsed_ms = (uint)DateTime.Now.Subtract(start_time).TotalMilliseconds;

    show.line_write("ipfs_session.action_event wait msecs = {0}", timeout_msecs - elapsed_ms);

    // Testing elapsed_ms > timeout_msecs first keeps the WaitOne argument from going negative.
    // With a timeout of 10000 and 4000 ms elapsed it waits at most 6000 ms, and at exactly 10000
    // ms elapsed it waits 0 ms.
    if (elapsed_ms > timeout_msecs || !ipfs_session.action_event.WaitOne((int)timeout_msecs - (int)elapsed_ms, false))
    {
      ipfs_disconnected_or_timed_out = true;
      show.line_write("ipfs_read timeout");
      ipfs_log.write("ipfs_read_timeout session id = " + ipfs_session.session_id_str);
      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_MSG_ERROR__READ_TIMEOUT);
    }

    show.line_write("RETURN ipfs_session.action_event SIGNALED");

  }
    
}

} // DOTFAX_NET_SESSION
}
