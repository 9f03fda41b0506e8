/*
 * Adds client behaviour to an IPFS session: a session is prepared as a send or receive side,
 * attached to a HOST_CONNECTION, and queued on that connection's send_to_host_list whenever it has
 * something to export. io_notification and close_session call add_to_hcon_send_to_host_list, which
 * uses an interlocked flag so a session is queued at most once until the flag is cleared, and
 * computes a priority that is negative while the session is urgent. The connection's thread is
 * woken through its action event after closing, flushing or urgent queuing. Reads of hcon lock the
 * client's host_con_pool.
 */
#region Using directives

using System;
using System.Threading;
using System.Xml;

#endregion

namespace TalriVia
{
// =====================================================================================================
public class IPFS_CLIENT_SESSION : IPFS_SESSION    // definitively not thread-safe - one thread calls the functions below
{
public  IPFS_CLIENT_SESSION.Q_SEND      q_send;
public  string                          append_to_sip_call_id;
public  string                          session_url;

internal HOST_CONNECTION                hcon;
internal IPFS_CLIENT_SESSION.START_CLOSE_XML start_close_xml_mode
                                        = IPFS_CLIENT_SESSION.START_CLOSE_XML.None;
internal string                         start_close_xml;
internal string                         rcv_request_args_xml;
/// <summary>
/// Static default; IPFS_CLIENT_CFG.set_config overwrites it with DownshiftMs, or 1250 when that
/// element is absent.
/// </summary>
internal static int                     downshift_ms = 2000;
private  IPFS_CLIENT                    client;
internal bool                           uses_a_receive_session;
internal string                         send_request_version;
/// <summary>
/// An int so it can be changed with Interlocked; 1 means already in the connection's send list.
/// </summary>
internal int                            in_hcon_send_to_host_list = 0;
internal RECEIVE_START                  rs;
internal bool                           _validate_session;
public   IPFS_UPLOAD_LOGS               upload_logs = IPFS_UPLOAD_LOGS.Unknown;


internal struct RECEIVE_START
    {
    public  HOST_CONNECTION source_hcon;
    public  XmlNode cmd_node;
    public  bool    DOA;
    public  IPFS_TIMEOUT started_to;

    public RECEIVE_START (
        HOST_CONNECTION source_hcon,
        XmlNode         cmd_node,
        bool            DOA)
        {
        this.source_hcon = source_hcon;
        this.cmd_node    = cmd_node;
        this.DOA         = DOA;
        started_to       = new IPFS_TIMEOUT (0);
        }

    /// <summary>
    /// Sleeps for what remains of 1850 ticks since started_to, but at most 450 and at least 1,
    /// returning true only when the 450 cap applied. Elapsed 200 gives 1650, capped to 450 with
    /// true; elapsed 1600 sleeps 250 and returns false; elapsed 2000 sleeps 1.
    /// </summary>
    public bool delay_before_retry()
        {
        bool    reset = false;
        int     ms = 1850 - started_to.get_elapsed_ticks ();

        if (ms <= 0)
            ms = 1;
        else if (ms > 450)
            {
            ms = 450;
            reset = true;
            }

        Thread.Sleep (ms);
        return reset;
        }
    }

public enum START_CLOSE_XML
    {
    None                = 0,
    FailedReceiveRequest= 1,
    ClientCmdResponse   = 2
    }

public struct Q_SEND
    {
    public	string		    		csid;
    public	bool		    		call_ahead;
    public	IPFS_Q_CAPABILITIES		remote_caps;
    }

internal IPFS_CLIENT_SESSION (
    IPFS_BUF_CFG    buf_size_cfg)
    : base (buf_size_cfg)
    {}

/// <summary>
/// Gets a new session id and starts in the SessionStartup acceleration state.
/// </summary>
internal void init_for_send (
    IPFS_CLIENT         client, 
    string              con_serv_pre_open_xml, 
    string              endpoint_pre_open_xml,
    bool                uses_a_receive_session,
    bool                one_exchange,
    string              send_request_version,
    IPFS_SESSION_STATE  session_state,
    IPFS_ACTIVITY_LOG   log
    )
    {
    base.init_local_started (con_serv_pre_open_xml, endpoint_pre_open_xml, IPFS_CORE.create_session_id (), one_exchange, session_state, 
                             log, IPFS_SESSION.TRACE_MODE.None);
    reset (client, true, uses_a_receive_session, send_request_version);
    acceleration_state = ACCELERATION_STATE.SessionStartup;
    }

/// <summary>
/// Uses the session id supplied by the remote side, and always marks the session as using a receive
/// session.
/// </summary>
internal void init_for_receive (
    IPFS_CLIENT         client, 
    string              endpoint_pre_open_xml,
    string              session_id_str,
    IPFS_SESSION_STATE  session_state,
    int                 remote_receive_space_in_buffer,
    bool                one_exchange,
    IPFS_ACTIVITY_LOG   log)
    {
    base.init_remote_started (null, endpoint_pre_open_xml, session_id_str, session_state, 
                              remote_receive_space_in_buffer, one_exchange, log, IPFS_SESSION.TRACE_MODE.None);
    reset (client, false, true, null);
    }

/// <summary>
/// Clears every per-use field so a session object can be prepared again.
/// </summary>
void reset (IPFS_CLIENT client, bool is_send, bool uses_a_receive_session, string send_request_version)
    {
    this.is_send     = is_send;
    this.client      = client;
    this.uses_a_receive_session = uses_a_receive_session;
    in_hcon_send_to_host_list   = 0;
    start_close_xml_mode        = IPFS_CLIENT_SESSION.START_CLOSE_XML.None;
    start_close_xml             = null;
    rcv_request_args_xml        = null;
    hcon                        = null;
    rs                          = new RECEIVE_START ();
    append_to_sip_call_id       = null;
    this.send_request_version   = send_request_version;
    }

public bool validate_session    
    {
    set {_validate_session = value;}
    }

public override void close_session (int flush_ms)      // negative value does not wait
    {
    bool    do_close    = false;

    // After a flush flush_ms becomes -1, so the status below is FLUSH_TIMEOUT whenever a flush
    // happened or a negative value was given, and NONE only for 0.
    if (flush_ms > 0)
        {
        flush (flush_ms, false);  // false = only wait until remote flushed to this session - regardless of how many bytes it has (if any)
        flush_ms = -1;                                      // because a second wait later looks foolish
        }
        
    // Only the first call moves the state to Closing; a call that finds it already Closing or
    // Closed goes to Dispose instead.
    lock (this)
        {
        if (_session_state != IPFS_SESSION_STATE.Closing && _session_state != IPFS_SESSION_STATE.Closed)
            {
            _session_state  = IPFS_SESSION_STATE.Closing;   // just tell close_thread_procedure () what to do
            open_close_status = (flush_ms < 0) ? (OPEN_CLOSE_STATUS.FLUSH_TIMEOUT) : (OPEN_CLOSE_STATUS.NONE);
            do_close        = true;
            }
        }

    if (do_close)
        {
        add_to_hcon_send_to_host_list ();
        hcon.thread.m_action_event.Set ();
        // A send session then polls action_event every 200 ms up to ten times and returns once it
        // is null; after 10 polls it sleeps 500 ms more and returns, about 2.5 s in all.
        if (is_send)
            for (int n = 1;  action_event != null;  n ++)
                if (n > 10)
                    {
                    Thread.Sleep (500);
                    return;
                    }
                else
                    Thread.Sleep (200);
        }
    else
        Dispose (); // not yet opened
    }

public override bool flush (int wait_ms, bool wait_for_remote_receive)
    {
    HOST_CONNECTION     hcon;
    // Reads hcon under the pool lock, the same lock the other hcon reads here use.
    lock (client.host_con_pool) 
        hcon = this.hcon;
    if (hcon != null)
        hcon.thread.m_action_event.Set ();
    return base.do_flush (wait_ms, wait_for_remote_receive);
    }

internal override void io_notification (IPFS_SESSION_IO io)
    {
    // A rx-window read queues the session only when a write to the rx window is also flagged and
    // no remote close is.
    if ((io & IPFS_SESSION_IO.READ_RX_WINDOW) != 0)
        {
        if ((io & (IPFS_SESSION_IO.WRITE_RX_WINDOW | IPFS_SESSION_IO.REMOTE_CLOSE)) == IPFS_SESSION_IO.WRITE_RX_WINDOW)
            add_to_hcon_send_to_host_list ();
        }
    else if ((io & IPFS_SESSION_IO.READ_RX_BUFFER) != 0)
        add_to_hcon_send_to_host_list ();

    // Each write-continue on a send session lowers the connection's startup acceleration count,
    // never below zero.
    if ((io & IPFS_SESSION_IO.WRITE_CONTINUE) != 0 && is_send)
        lock (client.host_con_pool)
            if (hcon != null)
                if ((-- hcon.send_startup_acceleration_count) < 0)
                    hcon.send_startup_acceleration_count = 0;

    if ((io & IPFS_SESSION_IO.REMOTE_CLOSE) != 0)
        client.delist_session_closed_by_remote ((IPFS_CLIENT_SESSION) this);
    // Sleeps on the calling thread.
    if ((io & IPFS_SESSION_IO.DETECTED_DOWNSHIFT) != 0)
        Thread.Sleep (downshift_ms);
    }

internal void add_to_hcon_send_to_host_list ()
    {
    // Only the caller that moves the flag from 0 to 1 queues the session; others return at once.
    if (Interlocked.CompareExchange (ref in_hcon_send_to_host_list, 1, 0) == 0)
        {
        int export_priority = get_export_priority_elapsed_ticks ();
        HOST_CONNECTION hcon;

        lock (client.host_con_pool)
            if ((hcon = this.hcon) != null)
                hcon.send_to_host_list.Add (export_priority, this);

        // Only negative priorities wake the connection thread at once.
        if (hcon != null && export_priority < 0)
            hcon.thread.m_action_event.Set();
        }
    }

/// <summary>
/// Returns Int32.MinValue for unopened, receipt-pending or closing sessions, or when the first
/// write ack is still owed. Otherwise it returns the elapsed ticks since the last export, negated
/// outside CruiseMode, with 0 raised to 1 first so the result stays below zero: 0 gives -1, 300
/// gives -300, and 300 in CruiseMode gives 300.
/// </summary>
private int get_export_priority_elapsed_ticks ()
    {
    switch (_session_state)
        {
        case IPFS_SESSION_STATE.NOT_OPENED:
        case IPFS_SESSION_STATE.RECEIPT_PENDING:
        case IPFS_SESSION_STATE.Closing:
            return Int32.MinValue;
        }

    if (send_first_write_ack_to_remote)
        return Int32.MinValue;

    int ticks = export_last_ticks.get_elapsed_ticks ();

    if (acceleration_state != ACCELERATION_STATE.CruiseMode)
        {
        if (ticks == 0)
            ticks ++;
        return ticks * -1;
        }

    return ticks;
    }
}

// =====================================================================================================
}
