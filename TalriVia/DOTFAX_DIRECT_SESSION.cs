/*
 * Runs one send or receive over a single direct port for the generic fax session code. Data calls
 * go to the port's native buffers, and each wait blocks on the port's event, then refreshes status
 * and calls status_changed_callback. The write and read loops stop early once aborting is set or
 * the driver reports DONE. close hands the port back through release_session.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalriVia {
public class DOTFAX_DIRECT_SESSION : DOTFAX_SESSION
{

public  DOTFAX_DIRECT_PORT    direct_port;
public  DOTFAX_PROCESS_CALLBACK    process_callback;
/// <summary>
/// Set by the aborting setter, which also wakes any waiter so that loops re-check this flag.
/// </summary>
internal bool _aborting;
internal DOTFAX_STATUS_CHANGED_CALLBACK    status_changed_callback;

internal DOTFAX_DIRECT_SESSION (DOTFAX_DIRECT_PORT direct_port, DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, DOTFAX_PROCESS_CALLBACK process_callback) : base (direct_port.port)
{
  this.status_changed_callback = status_changed_callback;
  this.direct_port = direct_port;
  this.process_callback = process_callback;
}

public override SHOW show
{
  get
  {
    return direct_port.show;
  }
  set 
  {}
}

public override AutoResetEvent wait_event
{
  get
  {
    return this.direct_port.wait_status_change_event;
  }
}

public override bool aborting
{
  get
  {
    return _aborting;
  }
  set
  {
    _aborting = true;
    direct_port.wait_status_change_event.Set ();
  }
}


public override uint audio_read_buffer_count
{
  get
  {
    return direct_port.audio_read_buffer_count;
  }
}

/// <summary>
/// Status is refreshed before the callback runs, so the callback sees current values;
/// status_changed_callback has to be set by this point.
/// </summary>
public override void update_status()
{
  direct_port.get_status();
  status_changed_callback(this);
}

/// <summary>
/// Returns without waiting once the session is aborting or DONE, so callers' loops do not block
/// after the call ends.
/// </summary>
public override void wait_and_update_status()
{
  if ((_aborting) || ((port.fax_status.mode & FAX_MODE.DONE) != 0))
  {
    return;
  }
  this.direct_port.wait_status_change_event.WaitOne();
  this.update_status();
}

/// <summary>
/// Sends write.count bytes from write.offset in pieces no larger than the driver's current
/// max_image_transfer_size, waiting for a status change after each piece, or just waiting while
/// that size is zero. write.offset and write.count are advanced in place: 5000 bytes at size 2048
/// go as 2048, 2048 and 904.
/// </summary>
public override void write(DOTFAX_WRITE write)
{
  for (;;)
  {
    if (_aborting)
    {
      return;
    }

    if ((direct_port.port.fax_status.mode & FAX_MODE.DONE) != 0)
    {
      return;
    }

    ushort max_image_transfer_size = port.fax_status.max_image_transfer_size;
    int count = max_image_transfer_size;

    if (max_image_transfer_size > 0)
    {
      if (count > write.count)
      {
        count = write.count;
      }

      direct_port.write_image_data(write.data, write.offset, count);
      write_debug_page(write.data, write.offset, count);

      wait_and_update_status();

      write.offset += count;
      if ((write.count -= count) == 0)
      {
        break;
      }
    }
    else
    {
      wait_and_update_status();
    }
  }
}

public override byte [] read()
{
  for (;;)
  {
    if (_aborting)
    {
      return null;
    }

    if ((port.fax_status.mode & FAX_MODE.DONE) != 0)
    {
      return null;
    }

    // Reads once at least 1024 bytes are ready, or any bytes once the page is done; otherwise it
    // returns null at page end or waits for more.
    if ((port.fax_status.max_image_transfer_size >= 1024) || 
        ((port.fax_status.max_image_transfer_size > 0) && (port.fax_status.mode & FAX_MODE.PAGE_DONE) != 0))
    {
      byte [] image_data = direct_port.read_image_data();

      //
      // adjust in case DOTFAX_W32_IMPORTS.fax_comm_get_read_image_ptr () returned an error but
      // still left some data so we don't see it again
      //
      port.fax_status.max_image_transfer_size -= (ushort) image_data.Length;
      write_debug_page(image_data, 0, image_data.Length);

      return image_data;
    }

    if ((port.fax_status.mode & FAX_MODE.PAGE_DONE) != 0)
    {
      return null;
    }

    wait_and_update_status();
  }
}

public override byte [] read_audio_data()
{
  return direct_port.read_audio_data();
}


public override void end_send_page(DOTFAX_END_SEND_PAGE end_send_page)
{
  if (_aborting)
  {
    return;
  }
  direct_port.end_send_page(end_send_page.more_pages_to_follow, end_send_page.page_line_count);
  wait_and_update_status();
}

public override void next_receive_page(DOTFAX_NEXT_RECEIVE_PAGE next_receive_page)
{
  if (_aborting)
  {
    return;
  }
  direct_port.next_receive_page();
}

/// <summary>
/// Copies the answer settings into the native comm block, then answers the call by releasing the
/// hold with true. A non-null nsf goes into a fresh 64-byte buffer with its length capped at 64, so
/// an 80-byte nsf stores 64 bytes.
/// </summary>
public override void accept_receive(DOTFAX_ACCEPT_RECEIVE accept_receive)
{
  port.fax_comm.local_csid  = accept_receive.local_csid;
  port.fax_comm.allowed_receive_transfer_types = accept_receive.allowed_transfer_types;
  port.fax_comm.allowed_receive_image_types    = accept_receive.allowed_image_types;

  if (accept_receive.nsf != null)
  {
    if ((port.fax_comm.nsf1_length = (byte) accept_receive.nsf.Length) > 64)
    {
      port.fax_comm.nsf1_length = 64;
    }
    port.fax_comm.nsf1 = new byte[64];
    Array.Copy(accept_receive.nsf, port.fax_comm.nsf1, port.fax_comm.nsf1_length);
  }
  Marshal.StructureToPtr(port.fax_comm, this.direct_port.fc_ptr, false);
  DOTFAX_W32_IMPORTS.fax_comm_release_holdup(this.direct_port.fci_ptr, this.direct_port.fc_ptr, true);
}

/// <summary>
/// base.close runs first. release_session then blocks until the port thread has dropped this
/// session, unless it is called on the port thread itself.
/// </summary>
public override void close()
{
  if (direct_port != null)
  {
    direct_port.show.line_write("close");
  }

  base.close ();
  if (direct_port != null)
  {
    direct_port.release_session(this);
  }
}


} // class DOTFAX_DIRECT_SESSION
} // namespace TalriVia
