/*
 * Adapts one call on a host fax session to the DOTFAX_SESSION interface, turning the host's
 * asynchronous signals into status changes that the rest of the program reads. The host raises
 * ACTIONS bits through signal_action_needed_callback_func, which ORs them into a pending set and
 * sets the wait event. Blocking loops in write, read and close call wait_and_update_status, which
 * sleeps on that event and then runs update_status. update_status takes the pending bits and
 * copies host status, T.30 frame contents and holdup requests into port.fax_status and
 * port.fax_comm, then raises status_changed_callback. The private mode bits link these steps: for
 * example, a session end is postponed until the current received page is acknowledged, and a
 * holdup is released only once both the host request and the local decision are present.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

using TalriVia;

namespace TalriVia {
/// <summary>
/// Per-call fax session backed by a host session; all port.fax_status and port.fax_comm state shown
/// to callers is filled in here.
/// </summary>
public class DOTFAX_PORTA_FAX_SESSION : DOTFAX_SESSION
{
    /// <summary>
    /// Latest host session parameters; replaced when sending starts, on accept_receive, on
    /// initialisation and whenever the host reports an image type change.
    /// </summary>
    public PORTA_FAX_SESSION_PARAMS session_params;

    internal DOTFAX_PORTA_FAX dotfax_porta_fax;

    internal DOTFAX_PORTA_FAX_PORT dotfax_porta_fax_port;

    public PORTA_HOST_SESSION porta_host_session;

    /// <summary>
    /// Parameters whose allowed_image_types_array is unmanaged memory; close frees it with
    /// Marshal.FreeHGlobal when it is non-zero.
    /// </summary>
    internal PORTA_FAX_SESSION_PARAMS start_send_session_params;

    internal DOTFAX_START_RECEIVE_PORT_CALLBACK start_receive_port_callback;

    internal DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback;

    internal DOTFAX_PROCESS_CALLBACK process_callback;

    internal DOTFAX_DEBUG_CALLBACK debug_callback;

    /// <summary>
    /// Private bit set (close done, session started, end requested or deferred, holdup state, image
    /// data ready or needed) that coordinates the methods of this class.
    /// </summary>
    internal DOTFAX_PORTA_FAX_SESSION_MODE mode;

    internal string authorization_data;

    private bool _aborting = false;

    /// <summary>
    /// ACTIONS bits raised by the host since the last update_status; access is guarded by
    /// lock(this) because the host callback and update_status can run concurrently.
    /// </summary>
    private ACTIONS action = 0;

    private SHOW _show = new SHOW();

    /// <summary>
    /// Auto-reset event that wakes one waiter each time it is set; set by host signals, by abort
    /// and by next_receive_page.
    /// </summary>
    private AutoResetEvent _wait_event;

    /// <summary>
    /// Set to 1 when the host reports audio ready and back to 0 by read_audio_data; a non-zero
    /// value alone is enough to trigger status_changed_callback.
    /// </summary>
    private uint _audio_read_buffer_count = 0;

    /// <summary>
    /// Holdup decision read by check_and_release_holdup: zero means reject using the stored SIP
    /// code and string, and any other value means release in that mode.
    /// </summary>
    private HOLDUP_MODE holdup_mode;

    private uint sip_reject_status_code;

    private string sip_reject_status_str;

    //
    // Constructor(s).
    //

    internal DOTFAX_PORTA_FAX_SESSION(DOTFAX_PORTA_FAX dotfax_porta_fax,
                                      DOTFAX_PORTA_FAX_PORT dotfax_porta_fax_port,
                                      PORTA_HOST_SESSION porta_host_session,
                                      DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback,
                                      DOTFAX_PROCESS_CALLBACK process_callback,
                                      DOTFAX_DEBUG_CALLBACK debug_callback) :
        base(new DOTFAX_PORT())
    {
        // The device limits come from the host configuration, where a zero mask means no
        // restriction and is widened to all bits (~0) before conversion.
        FAX_DEVICE fax_device = new FAX_DEVICE();

        fax_device.allowed_send_transfer_types =
                fax_device.allowed_receive_transfer_types = dotfax_porta_fax.porta_fax_to_fax_comm_transfer_types(dotfax_porta_fax.porta_fax.config.config_unmanaged.allowed_transfer_types == 0 ? (TRANSFER_TYPES)(~0) : dotfax_porta_fax.porta_fax.config.config_unmanaged.allowed_transfer_types);

        fax_device.allowed_receive_image_types =
                fax_device.allowed_send_image_types = dotfax_porta_fax.porta_fax_to_fax_comm_image_types(dotfax_porta_fax.porta_fax.config.config_unmanaged.allowed_image_types == 0 ? (IMAGE_TYPES)(~0) : dotfax_porta_fax.porta_fax.config.config_unmanaged.allowed_image_types);

        this.porta_host_session = porta_host_session;

        this.dotfax_porta_fax = dotfax_porta_fax;

        // base received a new DOTFAX_PORT; here port is assigned a named one that carries the
        // device limits built above, with fresh comm and status records.
        this.port = new DOTFAX_PORT("PORTA_FAX",
                                    fax_device);

        this.port.fax_comm = new FAX_COMM();

        this.port.fax_status = new FAX_STATUS();

        this.dotfax_porta_fax_port = dotfax_porta_fax_port;

        this.status_changed_callback = status_changed_callback;

        this.process_callback = process_callback;

        this.debug_callback = debug_callback;

        _wait_event = new AutoResetEvent(false);
    }

    /// <summary>
    /// Safe to call more than once: only the first call, checked and marked under lock, does the
    /// teardown, and any exception is swallowed.
    /// </summary>
    public override void close()
    {
        try
        {
            lock (this)
            {
                if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.CLOSE_DONE_MASK) != 0)
                {
                    return;
                }

                mode |= DOTFAX_PORTA_FAX_SESSION_MODE.CLOSE_DONE_MASK;
            }

            // Runs the base class close before the host session is ended and released.
            base.close();

            if (porta_host_session != null)
            {
                // Ending is only requested when a session was started and no end has been asked
                // for yet, so an end started by update_status or next_receive_page is not
                // repeated.
                if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.SESSION_STARTED_MASK) != 0)
                {
                    if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.START_END_SESSION_CALLED_MASK) == 0)
                    {
                        mode |= DOTFAX_PORTA_FAX_SESSION_MODE.START_END_SESSION_CALLED_MASK;

                        porta_host_session.start_end_session(18415627u);
                    }

                    // Blocks until the host reports the end; each pass waits on the event, so the
                    // host must keep signalling until END_SESSION_DONE arrives.
                    while ((port.fax_status.mode & FAX_STATUS_MODE.SESSION_ENDED_MASK) == 0)
                    {
                        wait_and_update_status();
                    }
                }

                if (debug_callback != null)
                {
                    try
                    {
                        string debug_data;

                        // Drains whatever debug text is still queued before the host session is
                        // closed, since it cannot be read afterwards.
                        while ((debug_data = porta_host_session.read_debug_data()) != null)
                        {
                            debug_callback(this,
                                           debug_data);
                        }
                    }
                    catch {}
                }

                porta_host_session.close();
            }

            if (start_send_session_params != null &&
                start_send_session_params.allowed_image_types_array != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(start_send_session_params.allowed_image_types_array);
            }

            // Returns the port to the shared free pool under that pool's lock and clears the
            // port's start_session link; nulling the field keeps a second path from adding it
            // twice.
            lock (dotfax_porta_fax.free_ports)
            {
                if (dotfax_porta_fax_port != null)
                {
                    dotfax_porta_fax.free_ports.Add(dotfax_porta_fax_port);

                    dotfax_porta_fax_port.start_session = null;

                    dotfax_porta_fax_port = null;
                }
            }
        }
        catch {}
    }

    //
    // FUNCTION: start_send_session()
    //

    internal void start_send_session(PORTA_FAX_SESSION_PARAMS session_params)
    {
        // If the host fails to start, the session is marked ended right away with the error codes,
        // so waiting loops return without blocking.
        this.session_params = session_params;

        if ((port.fax_status.error_code = dotfax_porta_fax.porta_fax.start_send_session(porta_host_session, session_params, out port.fax_status.extended_error_code, false)) != 0)
        {
            port.fax_status.mode |= FAX_STATUS_MODE.SESSION_ENDED_MASK;

            port.fax_status.status_delta_bits |= (FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK | FAX_STATUS_DELTA_BITS.ERROR_CODES_DELTA_MASK);

            status_changed_callback(this);
        }

        return;
    }

    //
    // FUNCTION: show()
    //

    public override SHOW show
    {
        get
        {
            return _show;
        }
       // Plain replace; no checks are made on the assigned value.
       set
       {
          _show = value;
       }
    }

    //
    // FUNCTION: wait_event()
    //

    public override AutoResetEvent wait_event
    {
        get
        {
            return _wait_event;
        }
    }

    //
    // FUNCTION: aborting()
    //

    public override bool aborting
    {
        get
        {
            return _aborting;
        }

        // Any assignment raises the abort flag and sets the event so a read or write loop blocked
        // in wait_and_update_status wakes and sees it.
        set
        {
            _aborting = true;

            _wait_event.Set();
        }
    }

    //
    // FUNCTION: audio_read_buffer_count()
    //

    public override uint audio_read_buffer_count
    {
        // Read under lock(this) so the caller gets a single consistent value.
        get
        {
            uint audio_read_buffer_count;

            lock(this)
            {
                audio_read_buffer_count = _audio_read_buffer_count;
            }

            return audio_read_buffer_count;
        }
    }

    //
    // check_and_release_holdup()
    //

    private void check_and_release_holdup()
    {
        // Acts only when both bits are set: HOLDUP_MODE_VALID comes from accept_receive or
        // reject_holdup_and_wait_all_done, NEED_RELEASE_HOLDUP from the host's holdup signal.
        // Whichever arrives second triggers the call, and clearing both makes it fire once per
        // pair.
        if ((mode & (DOTFAX_PORTA_FAX_SESSION_MODE.HOLDUP_MODE_VALID_MASK | DOTFAX_PORTA_FAX_SESSION_MODE.NEED_RELEASE_HOLDUP_MASK)) == (DOTFAX_PORTA_FAX_SESSION_MODE.HOLDUP_MODE_VALID_MASK | DOTFAX_PORTA_FAX_SESSION_MODE.NEED_RELEASE_HOLDUP_MASK))
        {
            mode &= ~(DOTFAX_PORTA_FAX_SESSION_MODE.HOLDUP_MODE_VALID_MASK | DOTFAX_PORTA_FAX_SESSION_MODE.NEED_RELEASE_HOLDUP_MASK);

            if (holdup_mode != 0)
            {
                porta_host_session.release_holdup(0,
                                                  holdup_mode,
                                                  null);
            }
            else
            {
                porta_host_session.reject_holdup(0,
                                                 holdup_mode,
                                                 null,
                                                 sip_reject_status_code,
                                                 sip_reject_status_str);
            }
        }
    }

    //
    // FUNCTION: update_status()
    //

    public override void update_status()
    {
        // Takes a snapshot of the pending actions and clears them under the lock; bits raised by
        // the host while the rest of this method runs stay pending for the next pass.
        ACTIONS action;

        lock (this)
        {
            action = this.action;

            this.action = 0;
        }

        if ((action & ACTIONS.READ_DEBUG_INFORMATION_NEED_MASK) != 0 &&
            debug_callback != null)
        {
            string debug_data;

            while ((debug_data = porta_host_session.read_debug_data()) != null)
            {
                debug_callback(this,
                               debug_data);
            }
        }

        // Each host delta bit that is set maps to a matching FAX_STATUS_DELTA_BITS bit plus its
        // fields; fields whose delta bit is clear are left as they were.
        if ((action & ACTIONS.READ_SESSION_STATUS_NEED_MASK) != 0)
        {
            PORTA_FAX_STATUS porta_fax_status = porta_host_session.read_session_status();

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.PORTA_FAX_STATUS_MODE_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;

                // Mode bits are only ever added here, so once a protocol layer is reported
                // finished it stays marked.
                if ((porta_fax_status.mode & PORTA_FAX_STATUS_MODE.PORTA_FAX_LOW_LEVEL_PROTOCOL_FINISHED_MASK) != 0)
                {
                    port.fax_status.mode |= FAX_STATUS_MODE.LOW_LEVEL_FINISHED_MASK;
                }

                if ((porta_fax_status.mode & PORTA_FAX_STATUS_MODE.PORTA_FAX_HIGH_LEVEL_PROTOCOL_FINISHED_MASK) != 0)
                {
                    port.fax_status.mode |= FAX_STATUS_MODE.HIGH_LEVEL_FINISHED_MASK;
                }
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.PROTOCOL_STATE_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PROTOCOL_STATE_DELTA_MASK;

                // Protocol states with no case below leave port.fax_status.protocol_state
                // unchanged, although the delta bit has already been set.
                switch (porta_fax_status.protocol_state)
                {
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_HANGUP:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_HANGUP;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_SERVICE_CHECK:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_SERVICE_CHECK;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_DIALED_OUT:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_DIALED_OUT;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_VOICE:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_VOICE;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_VOICE_PLAYBACK:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_VOICE_PLAYBACK;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_VOICE_RECORD:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_VOICE_RECORD;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_AUDIO:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_AUDIO;
                break;
                case PROTOCOL_STATE.PORTA_FAX_PROTOCOL_STATE_T30:
                    port.fax_status.protocol_state = FAX_PROTOCOL_STATE.FAX_PROTOCOL_STATE_T30;
                break;
                }
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.SPEED_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.BAUD_RATE_AND_RATES_DELTA_MASK;

                port.fax_status.baud_rate = porta_fax_status.baud_rate;

                port.fax_status.highest_image_rate = porta_fax_status.highest_image_rate;

                port.fax_status.lowest_image_rate = porta_fax_status.lowest_image_rate;
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.PAGE_NUMBER_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK;

                // The host page number counts from one, so a reported page 3 becomes a page_count
                // of 2.
                port.fax_status.page_count = (ushort)(porta_fax_status.page_number - 1);
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.ERROR_CODES_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.ERROR_CODES_DELTA_MASK;

                port.fax_status.error_code = porta_fax_status.error_code;

                port.fax_status.extended_error_code = porta_fax_status.extended_error_code;
            }

            // Either seconds delta updates both counters, each cut down to ushort.
            if ((porta_fax_status.status_delta_bits & (PORTA_FAX_STATUS_DELTA_BITS.DIAL_SECONDS_DELTA_MASK | PORTA_FAX_STATUS_DELTA_BITS.CONNECT_SECONDS_DELTA_MASK)) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.CONNECT_AND_DIAL_SECONDS_DELTA_MASK;

                port.fax_status.connect_seconds = (ushort)porta_fax_status.connect_seconds;

                port.fax_status.dial_seconds = (ushort)porta_fax_status.dial_seconds;
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.CURRENT_IMAGE_TYPE_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.CURRENT_IMAGE_TYPES_DELTA_MASK;

                // Two image types are kept: current_t30_image_type is the one used on the line,
                // and current_image_type is the host-side type from freshly read session
                // parameters.
                port.fax_status.current_t30_image_type = dotfax_porta_fax.porta_fax_to_fax_comm_image_types(porta_fax_status.current_image_type);

                session_params = porta_host_session.session_params;

                port.fax_status.current_image_type = dotfax_porta_fax.porta_fax_to_fax_comm_image_types(session_params.host_image_type);

                // A T.4 1D, T.4 2D or T.6 coding on the line also sets IMAGE_FRAMING in the mode
                // bits.
                if ((porta_fax_status.current_image_type & (PORTA_FAX_IMAGE_TYPES.PORTA_FAX_IMAGE_TYPE_T4_1D_MASK | PORTA_FAX_IMAGE_TYPES.PORTA_FAX_IMAGE_TYPE_T4_2D_MASK | PORTA_FAX_IMAGE_TYPES.PORTA_FAX_IMAGE_TYPE_T6_MASK)) != 0)
                {
                    port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;

                    port.fax_status.mode |= FAX_STATUS_MODE.IMAGE_FRAMING_MASK;
                }
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.CURRENT_TRANSFER_TYPE_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.CURRENT_TRANSFER_TYPES_DELTA_MASK;

                port.fax_status.current_transfer_type = dotfax_porta_fax.porta_fax_to_fax_comm_transfer_types(porta_fax_status.current_transfer_type);
            }

            // Only G.726 32k is mirrored into the mode bits; other audio types set no flag.
            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.CURRENT_AUDIO_TYPE_DELTA_MASK) != 0 &&
                (porta_fax_status.current_audio_type & PORTA_FAX_AUDIO_TYPES.PORTA_FAX_AUDIO_TYPE_G726_32K_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;

                port.fax_status.mode |= FAX_STATUS_MODE.AUDIO_G726_32K_MASK;
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.IMAGE_PAGE_BYTES_SENT_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.MODULATION_PAGE_BYTES_SENT_DELTA_MASK;

                port.fax_status.modulation_page_bytes_sent = porta_fax_status.image_page_bytes_sent;
            }

            if ((porta_fax_status.status_delta_bits & PORTA_FAX_STATUS_DELTA_BITS.LAYER_ERROR_COUNTS_DELTA_MASK) != 0)
            {
                port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.ERROR_COUNTS_DELTA_MASK;

                port.fax_status.v21_frame_error_count = (ushort)porta_fax_status.v21_frame_error_count;

                port.fax_status.ecm_frame_error_count = (ushort)porta_fax_status.ecm_frame_error_count;

                port.fax_status.rtn_count = (ushort)porta_fax_status.rtn_count;

                port.fax_status.rtp_count = (ushort)porta_fax_status.rtp_count;
            }
        }

        if ((action & ACTIONS.READ_AUDIO_DATA_NEED_MASK) != 0)
        {
            // Signals that one audio buffer is ready; the data itself is fetched later by
            // read_audio_data.
            _audio_read_buffer_count = 1;
        }

        // These two bits only mark readiness; read and write loop until they see them and then
        // move the data.
        if ((action & ACTIONS.READ_IMAGE_DATA_NEED_MASK) != 0)
        {
            mode |= DOTFAX_PORTA_FAX_SESSION_MODE.HAVE_RECEIVE_IMAGE_DATA_MASK;
        }

        if ((action & ACTIONS.WRITE_IMAGE_DATA_SPACE_NEED_MASK) != 0)
        {
            mode |= DOTFAX_PORTA_FAX_SESSION_MODE.NEED_SEND_IMAGE_DATA_MASK;
        }

        if ((action & ACTIONS.READ_RECEIVED_T30_FRAMES_NEED_MASK) != 0)
        {
            int frame_len;

            IntPtr frame_ptr;

            // Reads every queued received frame until the host returns a length of zero or less;
            // frame_ptr points at the raw frame bytes.
            while ((frame_len = porta_host_session.read_received_t30_frame(out frame_ptr)) > 0)
            {
                // Byte 2 holds the T.30 frame control field; its low bit is cleared so both forms
                // of the same frame compare equal to one T30_FRAME_ID.
                T30_FRAME_ID frame_id = (T30_FRAME_ID)(byte)(Marshal.ReadByte(frame_ptr, 2) & ~1);

                if (frame_id == T30_FRAME_ID.TSI ||
                    frame_id == T30_FRAME_ID.CSI ||
                    frame_id == T30_FRAME_ID.CSA)
                {
                    // TSI and CSI both set remote_csid and CSA sets sub_address, each read from
                    // the frame's ID field into a string of up to 20 characters.
                    StringBuilder id_str = new StringBuilder(20);

                    dotfax_porta_fax.porta_fax.copy_backwards_frame_id_to_string_unmanaged(frame_ptr,
                                                                                           (uint)frame_len,
                                                                                           id_str,
                                                                                           20);

                    if (frame_id == T30_FRAME_ID.TSI ||
                        frame_id == T30_FRAME_ID.CSI)
                    {
                        port.fax_comm.remote_csid = id_str.ToString();

                        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;
                    }
                    else if (frame_id == T30_FRAME_ID.CSA)
                    {
                        port.fax_comm.sub_address = id_str.ToString();

                        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;
                    }
                }
                else if (frame_id == T30_FRAME_ID.NSF)
                {
                    // Payload starts after three header bytes, so a 20-byte frame gives 17 NSF
                    // bytes and a 70-byte frame is cut to 64. The first NSF fills nsf1, the second
                    // fills nsf2, and later ones are ignored.
                    if (port.fax_comm.nsf1_length == 0)
                    {
                        if ((port.fax_comm.nsf1_length = (byte)(frame_len - 3)) > 64)
                        {
                            port.fax_comm.nsf1_length = 64;
                        }

                        port.fax_comm.nsf1 = new byte[64];

                        Marshal.Copy(new IntPtr(frame_ptr.ToInt64() + 3),
                                                port.fax_comm.nsf1,
                                                0,
                                                port.fax_comm.nsf1_length);

                        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;
                    }
                    else if (port.fax_comm.nsf2_length == 0)
                    {
                        if ((port.fax_comm.nsf2_length = (byte)(frame_len - 3)) > 64)
                        {
                            port.fax_comm.nsf2_length = 64;
                        }

                        port.fax_comm.nsf2 = new byte[64];

                        Marshal.Copy(new IntPtr(frame_ptr.ToInt64() + 3),
                                                port.fax_comm.nsf2,
                                                0,
                                                port.fax_comm.nsf2_length);

                        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;
                    }
                }
                else if (frame_id == T30_FRAME_ID.DIS)
                {
                    // Only the first DIS is kept, up to 15 payload bytes; an 18-byte frame gives
                    // exactly 15.
                    if (port.fax_comm.dis_length == 0)
                    {
                        if ((port.fax_comm.dis_length = (byte)(frame_len - 3)) > 15)
                        {
                            port.fax_comm.dis_length = 15;
                        }

                        port.fax_comm.dis = new byte[15];

                        Marshal.Copy(new IntPtr(frame_ptr.ToInt64() + 3),
                                                port.fax_comm.dis,
                                                0,
                                                port.fax_comm.dis_length);

                        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;
                    }
                }
            }
        }

        // Records the host's holdup request; the release happens now only if accept_receive or a
        // rejection has already set HOLDUP_MODE_VALID.
        if ((action & ACTIONS.HOLDUP_NEED_MASK) != 0)
        {
            mode |= DOTFAX_PORTA_FAX_SESSION_MODE.NEED_RELEASE_HOLDUP_MASK;

            check_and_release_holdup();
        }

        if ((action & ACTIONS.AUTHENTICATION_HOLDUP_NEED_MASK) != 0)
        {
            string authentication_result;

            uint error_number = 0;

            uint extended_error_number = 0;

            FB_ERROR fb_error;

            // The callback returns null on success, which leaves both error numbers at zero; the
            // result string is always passed back to release the host's holdup.
            if ((fb_error = dotfax_porta_fax.authentication_callback(authorization_data,
                                                                     porta_host_session.authentication_holdup_info,
                                                                     out authentication_result)) != null)
            {
                error_number = fb_error.error_number;

                extended_error_number = fb_error.extended_error_number;
            }

            porta_host_session.release_authentication_holdup(authentication_result,
                                                              error_number,
                                                              extended_error_number);
        }

        if ((action & ACTIONS.END_SESSION_NEED_MASK) != 0)
        {
            // If the current received page has not been acknowledged yet (IMAGE_READ_NEED set),
            // the end is put off and next_receive_page starts it instead.
            if ((port.fax_status.mode & FAX_STATUS_MODE.IMAGE_READ_NEED_MASK) == 0)
            {
                mode |= DOTFAX_PORTA_FAX_SESSION_MODE.START_END_SESSION_CALLED_MASK;

                porta_host_session.start_end_session(0);
            }
            else
            {
                mode |= DOTFAX_PORTA_FAX_SESSION_MODE.NEED_START_SESSION_END_MASK;
            }
        }

        // Marking SESSION_ENDED stops every waiting loop and makes wait_and_update_status return
        // at once.
        if ((action & ACTIONS.END_SESSION_DONE_MASK) != 0)
        {
            port.fax_status.mode |= FAX_STATUS_MODE.SESSION_ENDED_MASK;

            port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;
        }

        if (status_changed_callback != null)
        {
            // The callback is skipped when nothing changed and no audio is waiting;
            // status_delta_bits is not cleared in this method.
            if (port.fax_status.status_delta_bits != 0 ||
                _audio_read_buffer_count > 0)
            {
                status_changed_callback(this);
            }
        }
    }

    //
    // FUNCTION: wait_and_update_status()
    //

    public override void wait_and_update_status()
    {
        // After the end no further signal may arrive, so returning here keeps callers from
        // blocking forever.
        if ((port.fax_status.mode & FAX_STATUS_MODE.SESSION_ENDED_MASK) != 0)
        {
            return;
        }

        // Waits with no timeout; the event must be set by a host signal, an abort or
        // next_receive_page.
        _wait_event.WaitOne();

        update_status();
    }

    //
    // FUNCTION: write()
    //

    public override void write(DOTFAX_WRITE write)
    {
        // Pushes write.data to the host whenever it has asked for image data, and waits for the
        // next request after a partial write.
        while (true)
        {
            if (_aborting)
            {
                return;
            }

            if ((port.fax_status.mode & FAX_STATUS_MODE.SESSION_ENDED_MASK) != 0)
            {
                return;
            }

            if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.NEED_SEND_IMAGE_DATA_MASK) != 0)
            {
                int bytes_written;

                // The host may accept fewer bytes than offered. With count 1000 and 600 accepted,
                // offset moves on by 600, count drops to 400, the flag is cleared and the loop
                // waits for more space.
                bytes_written = porta_host_session.write_image_data(write.data,
                                                                    write.offset,
                                                                    write.count);

                write.offset += bytes_written;

                if ((write.count -= bytes_written) == 0)
                {
                    return;
                }

                mode &= ~DOTFAX_PORTA_FAX_SESSION_MODE.NEED_SEND_IMAGE_DATA_MASK;
            }

            wait_and_update_status();
        }
    }

    //
    // FUNCTION: read()
    //

    public override byte[] read()
    {
        // Returns received image data, or null on abort, session end, or page end waiting for
        // next_receive_page.
        while (true)
        {
            if (_aborting)
            {
                return null;
            }

            if ((port.fax_status.mode & FAX_STATUS_MODE.SESSION_ENDED_MASK) != 0)
            {
                return null;
            }

            // Stays null until next_receive_page clears IMAGE_READ_NEED, so no bytes from the next
            // page are returned early.
            if ((port.fax_status.mode & FAX_STATUS_MODE.IMAGE_READ_NEED_MASK) != 0)
            {
                return null;
            }

            if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.HAVE_RECEIVE_IMAGE_DATA_MASK) != 0)
            {
                int image_data_length;

                byte[] image_data;

                // A positive length is page data, a negative length marks the page end (the scan
                // line counts are filled by the same call), and zero means the host buffer is
                // empty for now.
                if ((image_data_length = porta_host_session.read_image_data(out image_data,
                                                                            out port.fax_status.end_of_page_scan_line_count,
                                                                            out port.fax_status.end_of_page_bad_scan_line_count)) > 0)
                {
                    write_debug_page(image_data,
                                     0,
                                     image_data.Length);

                    return image_data;
                }

                if (image_data_length < 0)
                {
                    // Page end: set IMAGE_READ_NEED so update_status postpones any session end and
                    // further reads return null until next_receive_page.
                    port.fax_status.mode |= FAX_STATUS_MODE.IMAGE_READ_NEED_MASK;

                    port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;

                    status_changed_callback(this);

                    return null;
                }

                // Nothing to read yet; clear the ready flag and wait for the host to signal
                // READ_IMAGE_DATA again.
                mode &= ~DOTFAX_PORTA_FAX_SESSION_MODE.HAVE_RECEIVE_IMAGE_DATA_MASK;
            }

            wait_and_update_status();
        }
    }

    //
    // FUNCTION: read_audio_data()
    //

    public override byte[] read_audio_data()
    {
        // Clears the pending count first so the next status callback no longer reports audio
        // waiting.
        _audio_read_buffer_count = 0;

        return porta_host_session.read_audio_data();
    }

    //
    // FUNCTION: end_send_page()
    //

    public override void end_send_page(DOTFAX_END_SEND_PAGE end_send_page)
    {
        if (_aborting)
        {
            return;
        }

        // A null buffer with a negative count marks the page end: -1 when more pages follow, -2
        // for the last page.
        porta_host_session.write_image_data(null,
                                            0,
                                            end_send_page.more_pages_to_follow ? -1 : -2);

        port.fax_status.transfer_page_number++;

        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.TRANSFER_PAGE_INFO_DELTA_MASK;

        status_changed_callback(this);
    }

    //
    // FUNCTION: next_receive_page()
    //

    public override void next_receive_page(DOTFAX_NEXT_RECEIVE_PAGE next_receive_page)
    {
        // Acknowledges the received page: advances the page number, clears IMAGE_READ_NEED and
        // resets the scan line counts for the next page.
        port.fax_status.transfer_page_number++;

        port.fax_status.mode &= ~FAX_STATUS_MODE.IMAGE_READ_NEED_MASK;

        port.fax_status.end_of_page_scan_line_count = 0;

        port.fax_status.end_of_page_bad_scan_line_count = 0;

        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.TRANSFER_PAGE_INFO_DELTA_MASK | FAX_STATUS_DELTA_BITS.FAX_STATUS_MODE_DELTA_MASK;

        status_changed_callback(this);

        // Wakes any loop blocked on the event so it rechecks its state now that IMAGE_READ_NEED is
        // clear.
        _wait_event.Set();

        // Starts the session end that update_status put off while this page was still pending.
        if ((mode & DOTFAX_PORTA_FAX_SESSION_MODE.NEED_START_SESSION_END_MASK) != 0)
        {
            mode |= DOTFAX_PORTA_FAX_SESSION_MODE.START_END_SESSION_CALLED_MASK;

            porta_host_session.start_end_session(0);
        }
    }

    //
    // FUNCTION: accept_receive()
    //

    public override void accept_receive(DOTFAX_ACCEPT_RECEIVE accept_receive)
    {
        // The property read locks the host's session parameters, and
        // write_and_unlock_session_params below writes them back and releases that lock; both must
        // run as a pair.
        PORTA_FAX_SESSION_PARAMS session_params = porta_host_session.and_lock_session_params;

        this.session_params = session_params;

        port.fax_comm.local_csid = accept_receive.local_csid;

        port.fax_comm.allowed_receive_transfer_types = accept_receive.allowed_transfer_types;

        // Each allowed set is kept in the local comm record in its own form and also converted
        // into the host form for the session parameters.
        session_params.allowed_transfer_types = dotfax_porta_fax.fax_comm_to_porta_fax_transfer_types(accept_receive.allowed_transfer_types);

        port.fax_comm.allowed_receive_image_types = accept_receive.allowed_image_types;

        session_params.allowed_image_types = dotfax_porta_fax.fax_comm_to_porta_fax_image_types(accept_receive.allowed_image_types);

        // The NSF is cut to 64 bytes, and nsf1 is always given a 64-byte array so
        // get_optional_send_t30_frame_callback_func can copy from it.
        if (accept_receive.nsf != null)
        {
            if ((port.fax_comm.nsf1_length = (byte)accept_receive.nsf.Length) > 64)
            {
                port.fax_comm.nsf1_length = 64;
            }

            port.fax_comm.nsf1 = new byte[64];

            Array.Copy(accept_receive.nsf,
                       port.fax_comm.nsf1,
                       port.fax_comm.nsf1_length);
        }

        porta_host_session.write_and_unlock_session_params(session_params);

        port.fax_status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK;

        status_changed_callback(this);

        // Records the accept decision; the holdup is released here if the host's holdup signal was
        // already handled, otherwise in update_status when it arrives.
        holdup_mode = HOLDUP_MODE.RECEIVE;
        mode |= DOTFAX_PORTA_FAX_SESSION_MODE.HOLDUP_MODE_VALID_MASK;

        check_and_release_holdup();
    }

    //
    // FUNCTION: signal_action_needed_callback_func()
    //

    internal void signal_action_needed_callback_func(ACTIONS action)
    {
        // ORs the bits in, so several signals before the next update_status are merged and none
        // are lost.
        lock (this)
        {
            this.action |= action;
        }

        _wait_event.Set();
    }

    //
    // FUNCTION: get_optional_send_t30_frame_callback_func()
    //

    internal int get_optional_send_t30_frame_callback_func(T30_FRAME_ID frame_id,
                                                           IntPtr frame_ptr)
    {
        // Fills an outgoing optional frame and returns its length including the three header
        // bytes, or 0 to send nothing; the payload is written from offset 3 of frame_ptr.
        int frame_len = 0;

        if (frame_id == T30_FRAME_ID.NSF)
        {
            if (port.fax_comm.nsf1_length > 0)
            {
                // With an nsf1_length of 10 the result is 13.
                frame_len = 3 + port.fax_comm.nsf1_length;

                Marshal.Copy(port.fax_comm.nsf1,
                                        0,
                                        new IntPtr(frame_ptr.ToInt64() + 3),
                                        port.fax_comm.nsf1_length);
            }
        }
        else if (frame_id == T30_FRAME_ID.CSA)
        {
            // An empty or null string sends no frame; otherwise the ID field always takes 20
            // bytes, so the length is 23.
            if (port.fax_comm.sub_address != null && 
                port.fax_comm.sub_address != string.Empty)
            {
                dotfax_porta_fax.porta_fax.copy_string_to_backwards_frame_id_unmanaged(frame_ptr,
                                                                                       port.fax_comm.sub_address,
                                                                                       20);

                frame_len = 3 + 20;
            }
        }
        else if (frame_id == T30_FRAME_ID.CSI ||
                 frame_id == T30_FRAME_ID.TSI)
        {
            if (port.fax_comm.local_csid != null &&
                port.fax_comm.local_csid != string.Empty)
            {
                dotfax_porta_fax.porta_fax.copy_string_to_backwards_frame_id_unmanaged(frame_ptr,
                                                                                       port.fax_comm.local_csid,
                                                                                       20);

                frame_len = 3 + 20;
            }
        }

        return frame_len;
    }

    public void parse_display_name_user_and_host(string display_name,
                                                 out string user,
                                                 out string host)
    {
        int if_index;
        // The closing bracket is searched only from the opening bracket onward; if none is found,
        // the whole value is kept and parsed as is.
        if ((if_index = display_name.IndexOf('<')) >= 0)
        {
            int ie_index;
            if ((ie_index = display_name.IndexOf('>', if_index, display_name.Length - if_index)) > 0)
            {
                display_name = display_name.Substring(if_index + 1, ie_index - if_index - 1);
            }
        }

        display_name = display_name.Trim();

        // A "tel:" value returns at once with the rest as user and an empty host, so
        // "tel:+15550100" gives user "+15550100".
        if (display_name.StartsWith("sip:", true, null))
        {
            display_name = display_name.Substring("sip:".Length);
        }
        else if (display_name.StartsWith("tel:", true, null))
        {
            host = string.Empty;

            user = display_name.Substring("tel:".Length);

            return;
        }

        int at_index;

        // An '@' at position 0 does not count, so "@gw" gives an empty user and "@gw" as host, as
        // does a value with no '@' at all.
        if ((at_index = display_name.IndexOf('@')) > 0)
        {
            user = display_name.Substring(0, at_index);

            host = display_name.Substring(at_index + 1);
        }
        else
        {
            user = string.Empty;

            host = display_name;
        }
    }

    /// <summary>
    /// Copies the host's call details into the port records; caller_id and dial_number are only
    /// filled when still null or empty, so values already set are kept.
    /// </summary>
    internal void init_from_porta_fax_session(bool sending,
                                              PORTA_FAX_SESSION_PARAMS session_params)
    {
        this.session_params = session_params;

        port.device.fax_device.fax_device_name = session_params.device_name_str;

        port.fax_status.sip_call_id_str_ptr = session_params.sip_call_id_value_str;

        port.fax_status.referred_by_str_ptr = session_params.sip_referred_by_str;

        // The caller ID is the user part of the SIP From URI; the host part is not used.
        if (port.fax_comm.caller_id == null ||
            port.fax_comm.caller_id == string.Empty)
        {
            if (session_params.sip_from_uri_str != null &&
                session_params.sip_from_uri_str != string.Empty)
            {
                string dummy_host;

                parse_display_name_user_and_host(session_params.sip_from_uri_str,
                                                 out port.fax_comm.caller_id,
                                                 out dummy_host);
            }
        }

        // For receiving, the dialled number is taken from the first usable source: Diversion when
        // use_diversion_as_dnis is on, then To when use_to_as_dnis is on, otherwise the
        // Request-URI.
        if (!sending)
        {
            if (port.fax_comm.dial_number == null ||
                port.fax_comm.dial_number == string.Empty)
            {
                if (dotfax_porta_fax.use_diversion_as_dnis &&
                    session_params.sip_diversion_str != null &&
                    session_params.sip_diversion_str != string.Empty)
                {
                    string dummy_host;

                    parse_display_name_user_and_host(session_params.sip_diversion_str,
                                                     out port.fax_comm.dial_number,
                                                     out dummy_host);
                }
                else if (dotfax_porta_fax.use_to_as_dnis &&
                    session_params.sip_to_uri_str != null &&
                    session_params.sip_to_uri_str != string.Empty)
                {
                    string dummy_host;

                    parse_display_name_user_and_host(session_params.sip_to_uri_str,
                                                     out port.fax_comm.dial_number,
                                                     out dummy_host);
                }
                else if (session_params.sip_request_uri_str != null &&
                    session_params.sip_request_uri_str != string.Empty)
                {
                    string dummy_host;

                    parse_display_name_user_and_host(session_params.sip_request_uri_str,
                                                     out port.fax_comm.dial_number,
                                                     out dummy_host);
                }
            }
        }

        // Page numbering starts at 1, and each end_send_page or next_receive_page adds one.
        port.fax_status.transfer_page_number = 1;

        // The send and receive allowed sets are both set to the host's single allowed set.
        port.fax_comm.allowed_receive_transfer_types =
                port.fax_comm.allowed_send_transfer_types = dotfax_porta_fax.porta_fax_to_fax_comm_transfer_types(session_params.allowed_transfer_types);

        port.fax_comm.allowed_receive_image_types =
                port.fax_comm.allowed_send_image_types = dotfax_porta_fax.porta_fax_to_fax_comm_image_types(session_params.allowed_image_types);

        port.fax_status.status_delta_bits |= (FAX_STATUS_DELTA_BITS.TRANSFER_PAGE_INFO_DELTA_MASK |
                                              FAX_STATUS_DELTA_BITS.PORT_COMM_PARAMS_DELTA_MASK);
    }

    //
    // FUNCTION: reject_holdup_and_wait_all_done()
    //

    public void reject_holdup_and_wait_all_done(uint sip_reject_status_code,
                                                string sip_reject_status_str)
    {
        // A zero holdup_mode tells check_and_release_holdup to reject, using the SIP status code
        // and text stored next.
        holdup_mode = 0;

        this.sip_reject_status_code = sip_reject_status_code;

        this.sip_reject_status_str = sip_reject_status_str;

        mode |= DOTFAX_PORTA_FAX_SESSION_MODE.HOLDUP_MODE_VALID_MASK;

        check_and_release_holdup();

        // Polls every 10 ms rather than waiting on the event, and ignores errors, until the host
        // reports that the session has ended. The rejection is sent once the host's holdup
        // signal has been processed.
        do
        {
            try
            {
                update_status();
            }
            catch {}

            // The 10 ms sleep between calls to update_status stops the loop from spinning while
            // the host finishes.
            Thread.Sleep(10);
        }
        while ((port.fax_status.mode & FAX_STATUS_MODE.SESSION_ENDED_MASK) == 0);
    }
}

} // namespace TalriVia
