/*
 * Wraps one native fax device opened through the driver interface and gives it a dedicated worker
 * thread that runs the device's call cycle. The thread resets the device and, for receive-capable
 * devices, arms auto-answer. It then sleeps on wait_status_change_event and, on each wake,
 * refreshes status and acts on pending commands (release, dial) or on a new incoming call, running
 * the session's process_callback on itself. Sessions call the data methods from inside that
 * callback, sharing the native fc_ptr block whose managed copy is port.fax_comm. The port object
 * is the lock for status refreshes and thread_cmds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalriVia {
public class DOTFAX_DIRECT_PORT
{
internal DOTFAX_DIRECT    dotfax_direct;
public   DOTFAX_PORT      port;
internal DOTFAX_DIRECT_SESSION direct_session;

/// <summary>
/// This is the driver interface handle, copied from the driver at construction and passed to every
/// native call.
/// </summary>
internal IntPtr             fci_ptr;
/// <summary>
/// Points to this device's node in the driver's device list; get_status re-reads that node into
/// port.device.fax_device when the FC delta bit is set.
/// </summary>
internal IntPtr             fd_ptr;
/// <summary>
/// The native comm block from fax_comm_open is zero before open and after close. Edits to
/// port.fax_comm reach the driver only after StructureToPtr copies them here.
/// </summary>
internal IntPtr             fc_ptr = IntPtr.Zero;
/// <summary>
/// An unmanaged FAX_STATUS-sized buffer that fax_comm_get_status fills; it is allocated in open and
/// freed in close.
/// </summary>
internal IntPtr             fax_status_ptr = IntPtr.Zero;
internal Thread             thread;
internal Thread             event_thread;
/// <summary>
/// Requests to the worker thread (DIAL_MASK, RELEASE_SESSION_MASK); the thread clears each bit when
/// it acts on it.
/// </summary>
internal DOTFAX_DIRECT_THREAD_CMDS thread_cmds;
internal DOTFAX_START_SEND_PORT start_send_port;
/// <summary>
/// Wakes the worker thread and any session waiting for a status change. Outside Mono it wraps the
/// driver's own event handle; under Mono a relay thread sets it.
/// </summary>
internal AutoResetEvent     wait_status_change_event;
/// <summary>
/// Null for ports that cannot send; otherwise it is this port's own node, kept on the free list
/// while the port is available for sending.
/// </summary>
internal LinkedListNode <DOTFAX_DIRECT_PORT> send_capable_free_list_node;

/// <summary>
/// Updated from the driver by each get_status call; it sizes the array read_audio_data returns.
/// </summary>
internal uint               audio_read_buffer_count;

internal SHOW               show = new SHOW ();

internal int                channel_number;

internal DOTFAX_DIRECT_PORT
(
  DOTFAX_DIRECT  dotfax_direct,
  DOTFAX_DRIVER  driver,
  IntPtr         fd_ptr,
  FAX_DEVICE     fd
)
{
  this.dotfax_direct = dotfax_direct;
  port               = new DOTFAX_PORT(driver.driver_name, fd);

  fci_ptr = driver.fci_ptr;
  this.fd_ptr = fd_ptr;
}

public SHOW get_show ()
{
   return this.show;
}

public DOTFAX_DIRECT_SESSION get_direct_session()
{
  return direct_session;
}

/// <summary>
/// Refreshes port.fax_status from the driver under the port lock. Delta bits are ORed with those
/// already held, so a change seen on one read survives later reads until thread_func clears them:
/// FC flagged once and then nothing still leaves FC set. While FC is set, the comm block and the
/// device record are also re-copied.
/// </summary>
internal void get_status()
{
  lock (this)
  {
    DOTFAX_W32_IMPORTS.fax_comm_get_status(fci_ptr, fc_ptr, fax_status_ptr, out audio_read_buffer_count);
    FAX_STATUS_DELTA_BITS tmp_bits = port.fax_status.status_delta_bits;
    Marshal.PtrToStructure(fax_status_ptr, port.fax_status);
    port.fax_status.status_delta_bits |= tmp_bits;    
    if ((port.fax_status.status_delta_bits & FAX_STATUS_DELTA_BITS.FC) != 0)
    {
      Marshal.PtrToStructure(fc_ptr, port.fax_comm);
      Marshal.PtrToStructure(fd_ptr, port.device.fax_device);
    }
  }
}

internal void reset()
{
  show.line_write("reset");
  DOTFAX_W32_IMPORTS.fax_comm_reset(fci_ptr, fc_ptr);
}

/// <summary>
/// The managed comm settings, dial number included, are copied into the native block first because
/// the driver dials from fc_ptr.
/// </summary>
internal void dial(bool dont_use_dial_prefix)
{
  show.line_write("dial dont_use_dial_prefix = {0}  number = {1}", dont_use_dial_prefix, port.fax_comm.dial_number);
  Marshal.StructureToPtr(port.fax_comm, fc_ptr, false);
  DOTFAX_W32_IMPORTS.fax_comm_dial(fci_ptr, fc_ptr, dont_use_dial_prefix);
}

/// <summary>
/// The ring count is stored in the comm block and pushed to the driver before auto-answer is armed.
/// </summary>
internal void set_auto_answer_mode(byte rings_before_answer)
{
  port.fax_comm.rings_before_answer = rings_before_answer;
  show.line_write("set_auto_answer_mode rings_before_answer = {0}", port.fax_comm.rings_before_answer);
  Marshal.StructureToPtr(port.fax_comm, fc_ptr, false);
  DOTFAX_W32_IMPORTS.fax_comm_set_auto_answer_mode(fci_ptr, fc_ptr);
}

/// <summary>
/// Each pass asks the driver how much room its transfer buffer has, copies at most that much and
/// commits the amount, looping until all bytes are taken. For example, 3000 bytes with 1024 bytes
/// of room per pass go as 1024, 1024 and 952.
/// </summary>
internal void write_image_data(byte [] image_data, int offset, int count)
{
  while (count != 0)
  {
    int count_to_copy_to_transfer_image = (int) DOTFAX_W32_IMPORTS.fax_comm_get_write_image_ptr(fci_ptr, fc_ptr);
    if (count_to_copy_to_transfer_image > count)
    {
      count_to_copy_to_transfer_image = count;
    }
    Marshal.Copy
    (
      image_data,
      offset,
      DOTFAX_W32_IMPORTS.get_transfer_image_ptr(fc_ptr),
      count_to_copy_to_transfer_image
    );
    DOTFAX_W32_IMPORTS.fax_comm_put_write_image_ptr(fci_ptr, fc_ptr, (uint) count_to_copy_to_transfer_image);
    count  -= count_to_copy_to_transfer_image;
    offset += count_to_copy_to_transfer_image;
  }
}

/// <summary>
/// Drains up to max_image_transfer_size bytes in chunks the driver reports, committing each chunk
/// as consumed. It returns the full array when that fills, a trimmed copy when fewer bytes came,
/// and null when none did. For example, size 2048 with chunks of 1500 and 300, then 0, gives an
/// 1800-byte array.
/// </summary>
internal byte [] read_image_data()
{
  byte [] array = new byte[port.fax_status.max_image_transfer_size];
  uint return_value;
  int array_offset = 0;

  while ((return_value=DOTFAX_W32_IMPORTS.fax_comm_get_read_image_ptr(fci_ptr, fc_ptr)) != 0)
  {
    int count_to_copy_from_transfer_image = (int) return_value;
    // The last chunk is clamped to the room left in the array, and only the clamped amount is
    // committed, so the rest stays with the driver.
    if (count_to_copy_from_transfer_image + array_offset > array.Length)
    {
      count_to_copy_from_transfer_image = array.Length - array_offset;
    }
    Marshal.Copy(DOTFAX_W32_IMPORTS.get_transfer_image_ptr(fc_ptr), array, array_offset, count_to_copy_from_transfer_image);
    DOTFAX_W32_IMPORTS.fax_comm_put_read_image_ptr(fci_ptr, fc_ptr, (uint) count_to_copy_from_transfer_image);
    if ((array_offset += count_to_copy_from_transfer_image) >= array.Length)
    {
      break;
    }
  }

  if (array_offset != array.Length)
  {
    if (array_offset == 0)
    {
      return null;
    }
    else
    {
      byte [] tmp = new byte[array_offset];
      Array.Copy(array, tmp, array_offset);
      return tmp;
    }
  }
  return array;
}

/// <summary>
/// Uses the same draining loop as read_image_data, sized by audio_read_buffer_count from the last
/// get_status. The array is returned at full length even if fewer bytes arrived, with its unfilled
/// tail left zero.
/// </summary>
internal byte [] read_audio_data()
{
  byte [] array = new byte[audio_read_buffer_count];
  uint return_value;
  int array_offset = 0;
  IntPtr audio_read_ptr;

  while ((return_value=DOTFAX_W32_IMPORTS.get_read_audio_ptr(fci_ptr, fc_ptr, out audio_read_ptr)) != 0)
  {
    int count_to_copy_from_transfer_image = (int) return_value;
    if (count_to_copy_from_transfer_image + array_offset > array.Length)
    {
      count_to_copy_from_transfer_image = array.Length - array_offset;
    }
    Marshal.Copy(audio_read_ptr, array, array_offset, count_to_copy_from_transfer_image);
    DOTFAX_W32_IMPORTS.put_read_audio_ptr(fci_ptr, fc_ptr, (uint) count_to_copy_from_transfer_image);
    if ((array_offset += count_to_copy_from_transfer_image) >= array.Length)
    {
      break;
    }
  }

  return array;
}

/// <summary>
/// more_pages_to_follow tells the driver whether another page follows; page_line_count is passed on
/// unchanged.
/// </summary>
internal void end_send_page(bool more_pages_to_follow, uint page_line_count)
{
  show.line_write($"end_send_page more_pages={more_pages_to_follow} lines={page_line_count}");
  DOTFAX_W32_IMPORTS.fax_comm_end_send_transfer_page(fci_ptr, fc_ptr, more_pages_to_follow, page_line_count);
}

internal void next_receive_page()
{
  show.line_write("next_receive_page");
  DOTFAX_W32_IMPORTS.fax_comm_next_receive_transfer_page(fci_ptr, fc_ptr);
}

/// <summary>
/// Returns the device to idle and then, for receive-capable devices when no shutdown is under way,
/// arms auto-answer. Each step waits on the event and polls status until command_state is IDLE, so
/// the calling thread blocks until the driver finishes.
/// </summary>
void reset_and_set_auto_answer_mode()
{
  this.reset();

  for (;;)
  {
    wait_status_change_event.WaitOne();
    lock (this)
    {
      get_status();
      if (port.fax_status.command_state == FAX_COMMAND_STATE.IDLE)
      {
        break;
      }
    }
  }

  if ((!DOTFAX.doing_uninit) &&
      ((port.device.fax_device.mode & FAX_DEVICE_MODE.IN) != 0))
  {
    this.set_auto_answer_mode(port.device.fax_device.rings_before_answer);

    for (;;)
    {
      wait_status_change_event.WaitOne();
      lock (this)
      {
        get_status();
        if (port.fax_status.command_state == FAX_COMMAND_STATE.IDLE)
        {
          break;
        }
      }
    }
  }
}

/// <summary>
/// Only the worker thread reaches this, through thread_func or release_session. It restores
/// idle/auto-answer, drops the session and, for a send-capable port, returns the node to the free
/// list. Send-only ports go to the front. A send/receive port walks back from the tail to the first
/// send-only port or lower channel number, keeping channel order: with channels 2, 5, 7 at the
/// tail, channel 6 lands between 5 and 7.
/// </summary>
void _release_session()
{
  show.line_write("_release_session");

  this.reset_and_set_auto_answer_mode();
  this.start_send_port = null;
  this.direct_session  = null;

  // List is null only while the node is off the list, so a port that is already free is not added
  // twice.
  if ((send_capable_free_list_node != null) &&
      (send_capable_free_list_node.List == null))
  {
    lock (dotfax_direct.send_capable_free_list)
    {
      if ((port.device.fax_device.mode & FAX_DEVICE_MODE.IN) != 0)
      {
        LinkedListNode <DOTFAX_DIRECT_PORT> node = dotfax_direct.send_capable_free_list.Last;

        for (;;)
        {
          if (node == null)
          {
            dotfax_direct.send_capable_free_list.AddFirst(send_capable_free_list_node);
            break;
          }
          DOTFAX_DIRECT_PORT node_port = node.Value;
          if ((this.channel_number > node_port.channel_number) || 
              ((node_port.port.device.fax_device.mode & FAX_DEVICE_MODE.IN) == 0))
          {
            dotfax_direct.send_capable_free_list.AddAfter(node, send_capable_free_list_node);
            break;
          }

          node = node.Previous;
        }
      }
      else
      {
        dotfax_direct.send_capable_free_list.AddFirst(send_capable_free_list_node);
      }
    }
  }
  show.line_write("_release_session EXIT");
}

/// <summary>
/// A session's close calls this. On the worker thread the release runs at once. From any other
/// thread, this sets RELEASE_SESSION_MASK, wakes the worker and spins until direct_session no
/// longer refers to this session. The worker needs the port lock to act, so the caller must not
/// hold it while spinning.
/// </summary>
internal void release_session(DOTFAX_DIRECT_SESSION session_to_release)
{
  show.line_write ("release_session");

  if (Thread.CurrentThread == thread)
  {
    _release_session ();
  }
  else
  {
    lock (this)
    {
      thread_cmds |= DOTFAX_DIRECT_THREAD_CMDS.RELEASE_SESSION_MASK;
    }

    this.wait_status_change_event.Set();

    while (this.direct_session == session_to_release)
    {
      Thread.Sleep(0);
    }
  }

  show.line_write("release_session EXIT");
}

/// <summary>
/// Holds the port lock except while waiting or running callbacks. Each pass refreshes status,
/// handles a pending release, and then either a pending dial, a new incoming call, a finished call
/// that resets the device, or, if none of these applies, a sleep on the event. It exits once
/// DOTFAX.doing_uninit is set; close wakes it with the event and joins it.
/// </summary>
void thread_func()
{
  show.line_write ("thread_func START");
  this.reset_and_set_auto_answer_mode();
  Monitor.Enter(this);

  for (;;)
  {
    if (DOTFAX.doing_uninit)
    {
      direct_session = null;
      Monitor.Exit (this);
      break;
    }
    try
    {
      this.get_status();

      // The port lock is dropped while releasing, as with the other blocking steps in this loop.
      if ((this.thread_cmds & DOTFAX_DIRECT_THREAD_CMDS.RELEASE_SESSION_MASK) != 0)
      {
        Monitor.Exit(this);
        this._release_session();
        Monitor.Enter(this);
        this.thread_cmds &= ~DOTFAX_DIRECT_THREAD_CMDS.RELEASE_SESSION_MASK;
      }

      // A pending dial is handled before any new-call check in the same pass. Its bit is cleared
      // before acting, so if the dial throws it is not retried on the next pass.
      if ((this.thread_cmds & DOTFAX_DIRECT_THREAD_CMDS.DIAL_MASK) != 0)
      {
        show.line_write("direct thread - DIAL CMD");
        this.thread_cmds &= ~DOTFAX_DIRECT_THREAD_CMDS.DIAL_MASK;

        if ((dotfax_direct.net_server_log_write_callback != null))
        {
          dotfax_direct.net_server_log_write_callback("DOTFAX_DIRECT_PORT dial-" + port.device.fax_device.fax_device_name);
        }

        port.fax_comm.local_csid     = start_send_port.local_csid;
        port.fax_comm.sub_address    = start_send_port.sub_address;
        port.fax_comm.caller_id      = start_send_port.caller_id;
        port.fax_comm.allowed_send_transfer_types = start_send_port.allowed_transfer_types;
        port.fax_comm.allowed_send_image_types    = start_send_port.allowed_image_types;
        port.fax_comm.dial_number    = start_send_port.dial_number;

        // Sniffer mode sets ATDT_MODE in the comm mode, which dial then copies to the driver.
        if (start_send_port.sniffer_mode)
        {
          port.fax_comm.mode |= FAX_COMM_MODE.ATDT_MODE;
        }

        direct_session.start_send();
        this.dial(start_send_port.dont_use_dial_prefix);
        Monitor.Exit(this);
        // process_callback runs the whole send on this thread with the lock released; the loop
        // resumes only after it returns.
        direct_session.process_callback(direct_session);
        Monitor.Enter(this);
      }
      else if ((this.port.fax_status.mode & FAX_MODE.NEW_CALL) != 0)
      {
        if ((dotfax_direct.net_server_log_write_callback != null))
        {
          dotfax_direct.net_server_log_write_callback("DOTFAX_DIRECT_PORT HOLDUP-" + port.device.fax_device.fax_device_name);
        }
        // An incoming call is on hold. A receive session is created and offered to
        // start_receive_port_callback, which supplies the session's callbacks. If there is no
        // callback or it declines, the hold is released with false and the session is dropped.
        // Otherwise the port leaves the send free list and process_callback runs the receive on
        // this thread.
        DOTFAX_DEBUG_CALLBACK debug_callback;

        direct_session = new DOTFAX_DIRECT_SESSION(this, null, null);
        direct_session.start_receive();
        Monitor.Exit(this);
        if ((dotfax_direct.start_receive_port_callback == null) ||
            (!dotfax_direct.start_receive_port_callback(direct_session, out direct_session.status_changed_callback, out direct_session.process_callback, out debug_callback)))
        {
          Monitor.Enter(this);
          DOTFAX_W32_IMPORTS.fax_comm_release_holdup(fci_ptr, fc_ptr, false);
          direct_session = null;
        }
        else
        {
          if (send_capable_free_list_node != null)
          {
            lock (dotfax_direct.send_capable_free_list)
            {
              dotfax_direct.send_capable_free_list.Remove (send_capable_free_list_node);
            }
          }
          direct_session.process_callback(direct_session);
          Monitor.Enter(this);
        }
      }
      else if ((this.port.fax_status.mode & FAX_MODE.DONE) != 0)
      {
        // DONE with no dial or new call pending sends the device back to idle and auto-answer.
        Monitor.Exit(this);
        this.reset_and_set_auto_answer_mode();
        Monitor.Enter(this);
      }
      else
      {
        Monitor.Exit(this);
        this.wait_status_change_event.WaitOne();
        Monitor.Enter(this);
      }
    }
    catch 
    {
      // An exception from a pass is swallowed and the loop goes on; the lock is re-taken first,
      // because the failure may have come while it was released.
      if (!Monitor.IsEntered(this))
      {
        Monitor.Enter(this);
      }
      continue;
    }
    finally
    {
      // Delta bits are cleared after every pass, whether it succeeded or failed, so get_status's
      // OR starts fresh on the next pass.
      this.port.fax_status.status_delta_bits = 0;
    }
  }
  show.line_write ("thread_func EXIT");
}

/// <summary>
/// Allocates the status buffer, opens the device, copies the comm block, sets up the event and
/// starts the worker thread with a 131072-byte stack. If the open fails, the driver's error code is
/// thrown before any event or thread exists.
/// </summary>
internal void open()
{
  show.line_write ("open");
  INTEROP_UTIL.alloc_unmanaged_data(ref fax_status_ptr, Marshal.SizeOf (typeof (FAX_STATUS)));

  uint return_value;
  if ((return_value=DOTFAX_W32_IMPORTS.fax_comm_open(fci_ptr, fd_ptr, out fc_ptr)) != 0)
  {
    FB_EXCEPTION.throw_fb_exception (new FB_ERROR(return_value));
  }

  port.fax_comm = (FAX_COMM) Marshal.PtrToStructure(fc_ptr, typeof (FAX_COMM));
  wait_status_change_event = new AutoResetEvent(false);
  // The wait handle is swapped so Set and WaitOne act on the driver's own event, which the driver
  // signals; ownsHandle false leaves closing that handle to the driver.
  if (FB_PORTABLE.Mono_Runtime == null)
    wait_status_change_event.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(port.fax_comm.wait_status_change_event, false);
  port.fax_status = new FAX_STATUS();
  thread = new Thread (thread_func, 131072);
  thread.Start ();
  // Under Mono the driver's event (a kernel32 stand-in handle, which no WaitHandle can wrap) is
  // waited on through kernel32, and each signal passed on, until close ends the port thread.
  if (FB_PORTABLE.Mono_Runtime != null)
  {
    IntPtr driver_event = port.fax_comm.wait_status_change_event;
    event_thread = new Thread (() => { while (KERNEL32_IMPORTS.WaitForSingleObject(driver_event, KERNEL32_IMPORTS.INFINITE) == KERNEL32_IMPORTS.WAIT_OBJECT_0 && thread != null) wait_status_change_event.Set(); });
    event_thread.Start ();
  }
}

/// <summary>
/// Setting the event wakes the worker so it can see the shutdown flag and exit. Under Mono the
/// driver event is then set directly, so the relay's wait returns and, with thread now null, the
/// relay thread ends. Only after that is the device closed and the status buffer freed.
/// </summary>
internal void close()
{
  show.line_write ("close");
  if (thread != null)
  {
    wait_status_change_event.Set ();
    thread.Join ();
    thread = null;
    if (FB_PORTABLE.Mono_Runtime != null)
    {
      KERNEL32_IMPORTS.SetEvent(port.fax_comm.wait_status_change_event);
      event_thread.Join ();
    }
  }

  if (fc_ptr != IntPtr.Zero)
  {
    DOTFAX_W32_IMPORTS.fax_comm_close(fci_ptr, fc_ptr);
    fc_ptr = IntPtr.Zero;
  }

  wait_status_change_event.SafeWaitHandle = null;
  INTEROP_UTIL.free_unmanaged_data(ref fax_status_ptr);
  port.fax_status = null;
  port.fax_comm = null;
}

} // class DOTFAX_DIRECT_PORT
} // namespace TalriVia
