/*
 * Bridges the PORTA_FAX engine to a fixed pool of fax ports. init opens one DOTFAX_PORTA_FAX_PORT
 * per configured device and then starts the engine with three callbacks; uninit shuts the engine
 * down and then closes the ports. Sends begin in start_send_port, which claims a free port, builds
 * a session, stores it in the host session's app_object and signals the port's thread_event;
 * start_send_session_callback_func recovers that session from app_object. Receives arrive through
 * start_receive_session_callback_func, which claims a port, builds a session and lets the
 * application accept or refuse it. Both directions draw from free_ports under its lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace TalriVia
{
  public class DOTFAX_PORTA_FAX
  {
    /// <summary>
    /// Null before init and again after uninit; the debug-drain callback checks for this before
    /// reading.
    /// </summary>
    public PORTA_FAX porta_fax = null;
    /// <summary>
    /// Every port created by init, kept so uninit can close them; nothing here removes entries from
    /// it.
    /// </summary>
    internal List<DOTFAX_PORTA_FAX_PORT> ports = null;
    /// <summary>
    /// Ports not yet bound to a session. Both start paths remove the first entry while holding this
    /// list's lock, so two concurrent starts cannot claim the same port.
    /// </summary>
    internal List<DOTFAX_PORTA_FAX_PORT> free_ports = null;
    internal bool doing_uninit;
    internal bool use_diversion_as_dnis;
    internal bool use_to_as_dnis;
    /// <summary>
    /// While this is null, incoming sessions are refused even when ports are free.
    /// </summary>
    internal DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback = null;
    private DOTFAX_DEBUG_CALLBACK global_debug_callback = null;
    internal DOTFAX_AUTHENTICATION_CALLBACK authentication_callback = null;

    /// <summary>
    /// The action value is ignored. Each call drains the engine's global debug queue until
    /// read_global_debug_data returns null, and forwards each line with a null session; without a
    /// debug callback nothing is read.
    /// </summary>
    private void signal_global_action_needed_callback_func(ACTIONS action)
    {
      if (this.global_debug_callback != null && this.porta_fax != null)
      {
        string str;

        while ((str = this.porta_fax.read_global_debug_data()) != null)
          this.global_debug_callback(null, str);
      }
    }

    /// <summary>
    /// Maps only the T38, TIFF and PLAINTIFF bits and drops any other input bit. Example:
    /// FAX_TRANSFER_T38 | FAX_TRANSFER_TIFF gives TRANSFER_T38 | TRANSFER_TIFF. The sniffer-mode
    /// bit is never produced here; start_send_port adds it separately.
    /// </summary>
    internal TRANSFER_TYPES fax_comm_to_porta_fax_transfer_types(FAX_TRANSFER_TYPES transfer_types)
    {
      TRANSFER_TYPES porta_types = 0;

      if ((transfer_types & FAX_TRANSFER_TYPES.FAX_TRANSFER_T38) != 0)
        porta_types |= TRANSFER_TYPES.TRANSFER_T38;
      if ((transfer_types & FAX_TRANSFER_TYPES.FAX_TRANSFER_TIFF) != 0)
        porta_types |= TRANSFER_TYPES.TRANSFER_TIFF;
      if ((transfer_types & FAX_TRANSFER_TYPES.FAX_TRANSFER_PLAINTIFF) != 0)
        porta_types |= TRANSFER_TYPES.TRANSFER_PLAINTIFF;

      return porta_types;
    }


    /// <summary>
    /// Inverse of the mapping above over the same three bits; other engine bits, such as
    /// TRANSFER_SNIFFER_MODE, are not carried back.
    /// </summary>
    internal FAX_TRANSFER_TYPES porta_fax_to_fax_comm_transfer_types(TRANSFER_TYPES transfer_types)
    {
      FAX_TRANSFER_TYPES comm_types = 0;

      if ((transfer_types & TRANSFER_TYPES.TRANSFER_T38) != 0)
        comm_types |= FAX_TRANSFER_TYPES.FAX_TRANSFER_T38;
      if ((transfer_types & TRANSFER_TYPES.TRANSFER_TIFF) != 0)
        comm_types |= FAX_TRANSFER_TYPES.FAX_TRANSFER_TIFF;
      if ((transfer_types & TRANSFER_TYPES.TRANSFER_PLAINTIFF) != 0)
        comm_types |= FAX_TRANSFER_TYPES.FAX_TRANSFER_PLAINTIFF;

      return comm_types;
    }


    /// <summary>
    /// Each page format is tested bit by bit; unknown bits are dropped rather
    /// than passed through.
    /// </summary>
    internal IMAGE_TYPES fax_comm_to_porta_fax_image_types(FAX_IMAGE_TYPES image_types)
    {
      IMAGE_TYPES porta_types = 0;

      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LETTER) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LETTER;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LEGAL) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LEGAL;
      if ((image_types & FAX_IMAGE_TYPES.FAX_A4) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_A4;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LETTER_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LETTER_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LEGAL_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LEGAL_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_A4_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_A4_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LETTER_HI_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LETTER_HI_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LEGAL_HI_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LEGAL_HI_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_A4_HI_VERT_RES) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_A4_HI_VERT_RES;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LETTER_MONO) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LETTER_MONO;
      if ((image_types & FAX_IMAGE_TYPES.FAX_US_LEGAL_MONO) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_US_LEGAL_MONO;
      if ((image_types & FAX_IMAGE_TYPES.FAX_A4_MONO) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_A4_MONO;
      if ((image_types & FAX_IMAGE_TYPES.FAX_COLOR) != 0)
        porta_types |= IMAGE_TYPES.IMAGE_COLOR;
      
      return porta_types;
    }


    /// <summary>
    /// Reverse mapping of the same thirteen page-format bits, with the same rule of dropping
    /// anything else.
    /// </summary>
    internal FAX_IMAGE_TYPES porta_fax_to_fax_comm_image_types(IMAGE_TYPES image_types)
    {
      FAX_IMAGE_TYPES comm_types = 0;

      if ((image_types & IMAGE_TYPES.IMAGE_US_LETTER) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LETTER;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LEGAL) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LEGAL;
      if ((image_types & IMAGE_TYPES.IMAGE_A4) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_A4;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LETTER_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LETTER_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LEGAL_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LEGAL_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_A4_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_A4_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LETTER_HI_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LETTER_HI_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LEGAL_HI_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LEGAL_HI_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_A4_HI_VERT_RES) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_A4_HI_VERT_RES;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LETTER_MONO) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LETTER_MONO;
      if ((image_types & IMAGE_TYPES.IMAGE_US_LEGAL_MONO) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_US_LEGAL_MONO;
      if ((image_types & IMAGE_TYPES.IMAGE_A4_MONO) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_A4_MONO;
      if ((image_types & IMAGE_TYPES.IMAGE_COLOR) != 0)
        comm_types |= FAX_IMAGE_TYPES.FAX_COLOR;

      return comm_types;
    }


    /// <summary>
    /// Engine callback for an incoming fax. It returns 0 and hands back the session's two engine
    /// callbacks only when a free port exists, start_receive_port_callback is set and that callback
    /// accepts. In every other case the out callbacks are null and a nonzero code is returned.
    /// </summary>
    private UInt32 start_receive_session_callback_func(PORTA_HOST_SESSION porta_host_session, PORTA_FAX_SESSION_PARAMS session_params, out PORTA_FAX.GET_OPTIONAL_SEND_T30_FRAME_CALLBACK get_optional_send_t30_frame_callback, out PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK signal_action_needed_callback)
    {
      DOTFAX_PORTA_FAX_PORT port = null;
      DOTFAX_PORTA_FAX_SESSION session = null;

      // No port is removed from the pool when no application callback is set, so refusals for that
      // reason leave the pool untouched.
      lock (this.free_ports)
      {
        if (this.free_ports.Count > 0 && this.start_receive_port_callback != null)
        {
          port = this.free_ports[0];
          this.free_ports.RemoveAt(0);
        }
      }

      if (port != null)
      {
        try
        {
          session = new DOTFAX_PORTA_FAX_SESSION(this, port, porta_host_session, null, null, null);
          porta_host_session.app_object = session;
          // false marks this session as a receive; start_send_session_callback_func passes true
          // for sends.
          session.init_from_porta_fax_session(false, session_params);

          session.start_receive_port_callback = this.start_receive_port_callback;
          get_optional_send_t30_frame_callback = new PORTA_FAX.GET_OPTIONAL_SEND_T30_FRAME_CALLBACK(session.get_optional_send_t30_frame_callback_func);
          signal_action_needed_callback = new PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK(session.signal_action_needed_callback_func);
          session.mode |= DOTFAX_PORTA_FAX_SESSION_MODE.SESSION_STARTED_MASK | DOTFAX_PORTA_FAX_SESSION_MODE.RECEIVING_MASK;

          port.start_session = session;
          session.start_receive();

          // The application fills the session's status, process and debug callbacks through the
          // out parameters. Only a true return signals the port's thread_event and reports success
          // to the engine.
          if (session.start_receive_port_callback(session, out session.status_changed_callback, out session.process_callback, out session.debug_callback))
          {
            port.thread_event.Set();
            return 0;
          }
        }
        catch
        {
        }

        // Reached on refusal or on any exception, which the empty catch swallows; a session that
        // was built is closed rather than handed to the engine.
        if (session != null)
        {
          session.close();
          session = null;
        }
      }

      porta_host_session = null;
      get_optional_send_t30_frame_callback = null;
      signal_action_needed_callback = null;

      // Any nonzero value tells the engine the receive was not taken; 0 is the only success value
      // in this method.
      return 18415639;
    }

    /// <summary>
    /// Engine callback for a send begun by start_send_port. app_object must already hold a
    /// DOTFAX_PORTA_FAX_SESSION or the cast fails. It supplies the same two callbacks as the
    /// receive path, initialises the session as a send and always returns 0.
    /// </summary>
    private UInt32 start_send_session_callback_func(PORTA_HOST_SESSION porta_host_session, PORTA_FAX_SESSION_PARAMS session_params, out PORTA_FAX.GET_OPTIONAL_SEND_T30_FRAME_CALLBACK get_optional_send_t30_frame_callback, out PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK signal_action_needed_callback)
    {
      DOTFAX_PORTA_FAX_SESSION session = (DOTFAX_PORTA_FAX_SESSION)porta_host_session.app_object;

      session.mode |= DOTFAX_PORTA_FAX_SESSION_MODE.SESSION_STARTED_MASK;
      get_optional_send_t30_frame_callback = new PORTA_FAX.GET_OPTIONAL_SEND_T30_FRAME_CALLBACK(session.get_optional_send_t30_frame_callback_func);
      signal_action_needed_callback = new PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK(session.signal_action_needed_callback_func);
      session.init_from_porta_fax_session(true, session_params);
      return 0;
    }

    /// <summary>
    /// Claims the first free port, prepares an outgoing fax from the start_send_port settings and
    /// returns the new session. When the pool is empty, FB_EXCEPTION.throw_fb_exception raises
    /// NO_FREE_PORTS_AVILABLE instead.
    /// </summary>
    public DOTFAX_SESSION start_send_port(DOTFAX_START_SEND_PORT start_send_port, DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, DOTFAX_PROCESS_CALLBACK process_callback, DOTFAX_DEBUG_CALLBACK debug_callback)
    {
      PORTA_FAX_SESSION_PARAMS session_params = new PORTA_FAX_SESSION_PARAMS();
      PORTA_HOST_SESSION porta_host_session = new PORTA_HOST_SESSION(this.porta_fax);
      DOTFAX_PORTA_FAX_PORT port = null;
      DOTFAX_PORTA_FAX_SESSION session = null;

      lock (this.free_ports)
      {
        if (this.free_ports.Count > 0)
        {
          port = this.free_ports[0];
          this.free_ports.RemoveAt(0);
        }
      }

      if (port != null)
      {
        try
        {
          session = new DOTFAX_PORTA_FAX_SESSION(this, port, porta_host_session, status_changed_callback, process_callback, debug_callback);
          session.mode |= DOTFAX_PORTA_FAX_SESSION_MODE.SENDING_MASK;

          session.port.fax_comm.local_csid = start_send_port.local_csid;
          session.port.fax_comm.sub_address = start_send_port.sub_address;
          session.port.fax_comm.caller_id = start_send_port.caller_id;
          session.port.fax_comm.allowed_send_transfer_types = start_send_port.allowed_transfer_types;
          // The engine only sees transfer types after conversion; sniffer_mode adds
          // TRANSFER_SNIFFER_MODE on top of them.
          session_params.allowed_transfer_types = this.fax_comm_to_porta_fax_transfer_types(start_send_port.allowed_transfer_types);
          if (start_send_port.sniffer_mode)
            session_params.allowed_transfer_types |= TRANSFER_TYPES.TRANSFER_SNIFFER_MODE;
          session.port.fax_comm.allowed_send_image_types = start_send_port.allowed_image_types;
          session.port.fax_comm.dial_number = start_send_port.dial_number;

          // Any non-null authorization data, even an empty string, switches on the authentication
          // holdup.
          if ((session.authorization_data = start_send_port.authorization_data) != null)
            session_params.do_authentication_holdup = true;

          if (!string.IsNullOrEmpty(start_send_port.sip_identification_str))
            session_params.sip_identity_str = start_send_port.sip_identification_str;
           
          session.start_send();
          session_params.allowed_image_types = this.fax_comm_to_porta_fax_image_types(start_send_port.allowed_image_types);
          // Each entry is converted separately into native memory with 4-byte slots. Example: a
          // three-entry array gives imtype_array of 3 ints, a 12-byte AllocHGlobal block and a
          // recorded length of 3. A null or empty array leaves the pointer unset.
          if (start_send_port.allowed_image_types_array != null && start_send_port.allowed_image_types_array.Length > 0)
          {
            int[] imtype_array = new int[start_send_port.allowed_image_types_array.Length];
            for (UInt32 i = 0; i < start_send_port.allowed_image_types_array.Length; i++)
              imtype_array[i] = (int)this.fax_comm_to_porta_fax_image_types(start_send_port.allowed_image_types_array[i]);
            session_params.allowed_image_types_array_length = (UInt32)imtype_array.Length;
            session_params.allowed_image_types_array = Marshal.AllocHGlobal(imtype_array.Length * Marshal.SizeOf(typeof(UInt32)));
            Marshal.Copy(imtype_array, 0, session_params.allowed_image_types_array, imtype_array.Length);
          }
          // These are read from fax_comm after session.start_send has run, not taken straight from
          // start_send_port.
          session_params.sip_request_uri_str = session.port.fax_comm.dial_number;
          session_params.sip_from_uri_str = session.port.fax_comm.caller_id;
          session_params.sip_user_name_str = start_send_port.sip_user_name_str;
          session_params.sip_password_str = start_send_port.sip_password_str;
          session_params.sip_custom_tags_str = start_send_port.sip_custom_tags_str;

          // Must be set before the port is signalled, because start_send_session_callback_func
          // reads the session back from here.
          porta_host_session.app_object = session;

          // On the port's own thread the session starts inline. Otherwise the parameters are left
          // in start_send_session_params for that thread. In both branches start_session is
          // assigned before thread_event.Set.
          if (port.thread == Thread.CurrentThread)
          {
            port.start_session = session;
            session.start_send_session(session_params);
            port.thread_event.Set();
          }
          else
          {
            session.start_send_session_params = session_params;
            port.start_session = session;
            port.thread_event.Set();
          }

          return session;
        }
        catch (System.Exception ex)
        {
          if (session != null)
            session.close();
          else if (session_params.allowed_image_types_array != IntPtr.Zero)
            Marshal.FreeHGlobal(session_params.allowed_image_types_array);
          throw ex;
        }
      }

      FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.NO_FREE_PORTS_AVILABLE);

      return null;
    }

    private bool shutdown_completion_called;

    private void porta_fax_shutdown_completion_callback_func()
    {
      this.shutdown_completion_called = true;
    }

    /// <summary>
    /// Shutdown order: set doing_uninit, ask the engine to shut down, wait, close and drop the
    /// engine, then close every port. The wait polls the completion flag every 100 ms with no time
    /// limit, so this blocks until the engine reports completion. free_ports is left as it was.
    /// </summary>
    public void uninit()
    {
      this.doing_uninit = true;

      if (this.porta_fax != null)
      {
        this.shutdown_completion_called = false;

        this.porta_fax.shutdown_porta_fax(new PORTA_FAX.SHUTDOWN_COMPLETION_CALLBACK(this.porta_fax_shutdown_completion_callback_func));

        while (this.shutdown_completion_called == false)
          Thread.Sleep(100);

        this.porta_fax.close();
        this.porta_fax = null;
      }

      if (this.ports != null)
      {
        foreach (DOTFAX_PORTA_FAX_PORT port in this.ports)
          port.close();

        this.ports = null;
      }
    }

    /// <summary>
    /// Ports are created and opened before the engine starts, so a receive callback that arrives
    /// during init_porta_fax already finds free ports.
    /// </summary>
    public void init(PORTA_FAX_CONFIG config,
                     PORTA_FAX_INIT_PARAMS init_params,
                     DOTFAX_DEBUG_CALLBACK global_debug_callback,
                     bool use_diversion_as_dnis,
                     bool use_to_as_dnis,
                     string firewall_name)
    {
      this.doing_uninit = false;
      this.use_diversion_as_dnis = use_diversion_as_dnis;
      this.use_to_as_dnis = use_to_as_dnis;

      this.ports = new List<DOTFAX_PORTA_FAX_PORT>();
      this.free_ports = new List<DOTFAX_PORTA_FAX_PORT>();
      
      this.global_debug_callback = global_debug_callback;

      // The port count is the sum of the three device counts, with ports numbered from 1. Example:
      // 2 send, 3 receive and 1 send-and-receive devices give ports 1 to 6.
      for (int i = 0; i < (int)(config.config_unmanaged.send_device_count + config.config_unmanaged.receive_device_count + config.config_unmanaged.send_and_receive_device_count); i++)
      {
        DOTFAX_PORTA_FAX_PORT port = new DOTFAX_PORTA_FAX_PORT(i + 1, this);
        port.open();
        this.ports.Add(port);
        this.free_ports.Add(port);
      }

      this.porta_fax = new PORTA_FAX();
      try
      {
        this.porta_fax.init_porta_fax(config,
                                      init_params,
                                      new PORTA_FAX.START_RECEIVE_SESSION_CALLBACK(this.start_receive_session_callback_func),
                                      new PORTA_FAX.START_SEND_SESSION_CALLBACK(this.start_send_session_callback_func),
                                      new PORTA_FAX.SIGNAL_ACTION_NEEDED_CALLBACK(this.signal_global_action_needed_callback_func),
                                      firewall_name);
      }
      catch (System.Exception ex)
      {
        // A failed engine init still runs uninit, which closes the ports opened above, before the
        // exception is rethrown.
        this.uninit();
        throw ex;
      }
    }

    /// <summary>
    /// Only later incoming sessions see a replacement, because each session copies this callback
    /// when it is created.
    /// </summary>
    public void set_start_receive_port_callback(DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback)
    {
      this.start_receive_port_callback = start_receive_port_callback;
    }

    public void set_authentication_callback(DOTFAX_AUTHENTICATION_CALLBACK authentication_callback)
    {
      this.authentication_callback = authentication_callback;
    }
  }
}
