/*
 * Builds and tears down the fax ports that are served directly through the native fax comm driver
 * library, and hands free send-capable ports to new outgoing sessions. init_dotfax_direct links
 * each selected driver and walks its device list, creating and opening one port per device. It
 * records send-capable ports in send_capable_free_list, with send-only ports ahead of send/receive
 * ports. start_send_port takes the first idle port off that list under the list's lock, attaches a
 * new session to it and wakes the port's thread to dial. uninit_dotfax_direct closes every port
 * and unlinks every linked driver, so it is meant to follow init.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TalriVia {

public class DOTFAX_DIRECT
{
/// <summary>
/// Holds every port opened by init_dotfax_direct in creation order, so a port's channel_number is
/// its index plus one. It is null after uninit.
/// </summary>
public    DOTFAX_DIRECT_PORT[]         ports;  
/// <summary>
/// Holds send-capable ports not bound to a session. Send-only ports sit at the front and
/// send/receive ports at the back, so outgoing calls prefer ports that cannot take incoming calls.
/// The list object is also the lock that port threads and start_send_port take before changing it.
/// </summary>
public    LinkedList <DOTFAX_DIRECT_PORT> send_capable_free_list;
/// <summary>
/// Port threads call this on each new incoming call; if it is null or returns false, the call is
/// released from hold unanswered.
/// </summary>
internal  DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback;

/// <summary>
/// Optional; when non-null, port threads write a line to it on each dial and on each incoming call.
/// </summary>
public      DOTFAX_NET_SERVER_LOG_WRITE_CALLBACK net_server_log_write_callback;

/// <summary>
/// Ports are closed first because each port's close passes the driver's interface handle to
/// fax_comm_close.
/// </summary>
public void uninit_dotfax_direct()
{
  if (ports != null)
  {
    foreach (DOTFAX_DIRECT_PORT port in ports)
    {
      port.close ();
    }

    ports = null;
  }

  // Only drivers whose fci_ptr was filled by a successful link are unlinked, and clearing fci_ptr
  // makes a repeated call skip them.
  foreach (DOTFAX_DRIVER driver in DOTFAX.drivers)
  {
    if (driver.fci_ptr != IntPtr.Zero)
    {
      DOTFAX_W32_IMPORTS.fax_comm_unlink_interface(driver.driver_name);
      driver.fci_ptr = IntPtr.Zero;
    }
  }
}

public delegate void INIT_OUTPUT_CALLBACK(string str);
/// <summary>
/// A null driver_names_to_init tries every known driver and quietly skips any that fail to link. A
/// non-null list limits init to the named drivers and turns a link failure into an exception. If no
/// driver links, BAD_DOTFAX_DRIVER is thrown, including for an empty list. On any exception the
/// ports made so far are still stored in ports so uninit can close them, and the exception is
/// rethrown.
/// </summary>
public void init_dotfax_direct (INIT_OUTPUT_CALLBACK init_output_callback, string [] driver_names_to_init)
{
  bool at_least_one_driver_exists_on_the_system = false;
  ArrayList port_list = new ArrayList ();

  // The list is recreated on each call, so ports from an earlier init are no longer on it.
  send_capable_free_list = new LinkedList<DOTFAX_DIRECT_PORT> ();

  try
  {
    init_output_callback ("\r\nFax Drivers...\r\n");

    foreach (DOTFAX_DRIVER driver in DOTFAX.drivers)
    {
      bool init_this_driver;

      // Names are matched by exact, case-sensitive string equality.
      if (driver_names_to_init != null)
      {
        init_this_driver = false;
        foreach (string driver_name_to_init in driver_names_to_init)
        {
          if (driver_name_to_init == driver.driver_name)
          {
            init_this_driver = true;
            break;
          }
        }
      }
      else
      {
        init_this_driver = true;
      }

      if (init_this_driver)
      {
        uint return_value;
        // On success this fills driver.fci_ptr and the head of the driver's native device list; a
        // non-zero return is the driver's error code.
        if ((return_value=DOTFAX_W32_IMPORTS.fax_comm_link_interface(driver.driver_name, out driver.fci_ptr, out driver.fax_device_list)) != 0)
        {
          if (driver_names_to_init != null)
          {
            FB_EXCEPTION.throw_fb_exception (new FB_ERROR(return_value));
          }
        }
        else
        {
          IntPtr fax_device_list;
          uint ports_send_only = 0, ports_receive_only = 0, ports_send_receive = 0;

          at_least_one_driver_exists_on_the_system = true;
          init_output_callback ("  " + driver.driver_name + "\r\n");

          // Walks the driver's native linked list of devices; each node is copied into a managed
          // FAX_DEVICE, and its pointer is kept by the port so get_status can re-read it.
          for (fax_device_list = driver.fax_device_list; 
               fax_device_list != IntPtr.Zero; 
               fax_device_list = DOTFAX_W32_IMPORTS.get_next_fax_device_ptr(fax_device_list))
          {
            FAX_DEVICE fax_device = (FAX_DEVICE) Marshal.PtrToStructure(fax_device_list, typeof (FAX_DEVICE));

            DOTFAX_DIRECT_PORT dotfax_direct_port = new DOTFAX_DIRECT_PORT(this, driver, fax_device_list, fax_device);

            // These counts only feed the summary output. A device with both IN and OUT counts
            // once, as send/receive, and a device with neither is not counted but still gets a
            // port.
            if ((fax_device.mode & (FAX_DEVICE_MODE.IN | FAX_DEVICE_MODE.OUT)) == (FAX_DEVICE_MODE.IN | FAX_DEVICE_MODE.OUT))
            {
              ports_send_receive++;
            }
            else if ((fax_device.mode & FAX_DEVICE_MODE.OUT) != 0)
            {
              ports_send_only++;
            }
            else if ((fax_device.mode & FAX_DEVICE_MODE.IN) != 0)
            {
              ports_receive_only++;
            }

            // start_send_port scans from the front, so putting send-only ports first and
            // send/receive ports last uses ports that cannot answer calls first. The node is
            // stored on the port so it can be removed and re-added without a search.
            if ((fax_device.mode & FAX_DEVICE_MODE.OUT) != 0)
            {
              dotfax_direct_port.send_capable_free_list_node = new LinkedListNode <DOTFAX_DIRECT_PORT> (dotfax_direct_port);
              if ((fax_device.mode & FAX_DEVICE_MODE.IN) == 0)
              {
                send_capable_free_list.AddFirst (dotfax_direct_port.send_capable_free_list_node);
              }
              else
              {
                send_capable_free_list.AddLast (dotfax_direct_port.send_capable_free_list_node);
              }
            }
            port_list.Add(dotfax_direct_port);
            // Channel numbers run 1, 2, 3… across all drivers; _release_session uses them to keep
            // send/receive ports ordered on the free list.
            dotfax_direct_port.channel_number = port_list.Count;
            // open starts the port's worker thread; since the port is already in port_list, a
            // failure here still leaves it in ports for uninit to close.
            dotfax_direct_port.open();
          }
          init_output_callback (

            "    send/receive port count = " + ports_send_receive + "\r\n" + 
            "    send port count = " + ports_send_only + "\r\n" + 
            "    receive port count = " + ports_receive_only + "\r\n");
        }
      }
    }

    if (!at_least_one_driver_exists_on_the_system)
    {
      FB_EXCEPTION.throw_fb_exception (FB_MSG_CLASSES.DOT, DOTFAX_MSG_CLASS.BAD_DOTFAX_DRIVER);
    }

    this.ports = (DOTFAX_DIRECT_PORT []) port_list.ToArray (typeof (DOTFAX_DIRECT_PORT));
  }
  catch
  {
    if (port_list != null)
    {
      this.ports = (DOTFAX_DIRECT_PORT []) port_list.ToArray (typeof (DOTFAX_DIRECT_PORT));
    }
    throw;
  }
}

/// <summary>
/// Binds a new session to the given port and leaves the dial to the port's own thread:
/// start_send_port is stored for that thread to read, DIAL_MASK is set and the event wakes the
/// thread. Plain assignment replaces any other pending command bits. The method returns before
/// dialing happens.
/// </summary>
public DOTFAX_SESSION start_send_port(DOTFAX_DIRECT_PORT direct_port, DOTFAX_START_SEND_PORT start_send_port, DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, DOTFAX_PROCESS_CALLBACK process_callback)
{
  direct_port.show.line_write ("new DOTFAX_DIRECT_SESSION - START DIAL");
  direct_port.direct_session = new DOTFAX_DIRECT_SESSION(direct_port, status_changed_callback, process_callback);

  direct_port.start_send_port = start_send_port;
  direct_port.thread_cmds = DOTFAX_DIRECT_THREAD_CMDS.DIAL_MASK;
  direct_port.wait_status_change_event.Set();

  return direct_port.direct_session;
}

/// <summary>
/// Takes the first port on the free list whose direct_session is null, removes it from the list and
/// starts a send on it. If no port qualifies, NO_SEND_PORT_AVAILABLE is thrown. Locking each port
/// makes the null check agree with the port thread, which sets direct_session for incoming calls
/// under the same lock before taking the port off the list.
/// </summary>
public DOTFAX_SESSION start_send_port(DOTFAX_START_SEND_PORT start_send_port, bool uses_a_receive_session, DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, DOTFAX_PROCESS_CALLBACK process_callback)
{

  lock (send_capable_free_list)
  {
    for (LinkedListNode <DOTFAX_DIRECT_PORT> list_node = send_capable_free_list.First; list_node != null; list_node = list_node.Next)
    {
      DOTFAX_DIRECT_PORT direct_port = list_node.Value;
      lock (direct_port)
      {
        if (direct_port.direct_session == null)
        {
          send_capable_free_list.Remove(list_node);
          return this.start_send_port(direct_port, start_send_port, status_changed_callback, process_callback);
        }
      }
    }
  }
  FB_EXCEPTION.throw_fb_exception (DOTFAX_MSG_CLASS.NO_SEND_PORT_AVAILABLE);
  return null;
}

/// <summary>
/// Until this is set, port threads release each new incoming call from hold unanswered.
/// </summary>
public void set_start_receive_port_callback(DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback)
{
  this.start_receive_port_callback = start_receive_port_callback;
}


} // class DOTFAX_DIRECT
} // namespace TalriVia
