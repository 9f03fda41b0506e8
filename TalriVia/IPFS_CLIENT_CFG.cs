/*
 * Reads the Client section of the IPFS configuration into IPFS_CLIENT_CFG, and keeps per-host
 * lists of HOST_CONNECTION objects that client sessions are attached to. HOST_CONNECTION_POOL maps
 * each host URL string to a linked list of connections; get_connection reuses a connection from
 * that list or appends a new one, starting its thread through the client's thread pool. Sessions
 * are added to and removed from a connection's session_list while the pool's shared counters are
 * kept in step. SEND_THREAD_READY lets a caller block on a connection's ready event until it or a
 * shutdown event is signalled.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Xml;

#endregion

namespace TalriVia
{
/// <summary>
/// Holds the client settings; every field except client_node is filled by set_config, and defaults
/// given there apply when an element is absent.
/// </summary>
public class IPFS_CLIENT_CFG
{
    /// <summary>
    /// Each entry is trimmed and upper-cased by set_config, and empty entries are skipped.
    /// </summary>
    public List<string>     LoginUrl_list;
    public string           Account;
    internal string         Password2;
    public bool             NonParkKeepAlive;
    public bool             ParkKeepAlive;
    public bool             StopOnInitError;
    public int              PreLoginDelay;

    public IPFS_BUF_CFG sending_cfg;
    public IPFS_BUF_CFG receiving_cfg;
    public int          CreateSendSessionTimeoutMs;
    public int          MaxHttpSendBytes;
    public string       LicenseKey;
    public int          CycleDelayMs;
    public int          CycleMinDelayMs;
    public int          MaxHostSessions;
    public string       UserName;
    public bool         ExtendedSIPCallId;
    public bool         IntranetLogin;
    public string       CustomClientInfo;
    public int          MaxSessionsPerHostConnection;


    internal XmlNode client_node;

    /// <summary>
    /// Returns null on success. A missing LicenseKey and ProductKey returns at once with
    /// IPFS_INVALID_PRODUCT_KEY; other missing required elements are collected and reported
    /// together at the end, after every later setting has still been read.
    /// </summary>
    internal FB_ERROR set_config (
        XmlNode     ipfs_cfg_node)
    {
    FB_ERROR err = null;
    List<string> err_list = new List<string> ();
    string missing_param = "<IPFS/Client>";

    // Without a Client element nothing else is read, and the error lists only "<IPFS/Client>".
    if ((client_node = ipfs_cfg_node.SelectSingleNode ("Client")) == null)
        err_list.Add (missing_param);
    else
        {
        // ProductKey is tried only when LicenseKey is missing or empty.
        if (string.IsNullOrEmpty (LicenseKey = IPFS_CORE.xml_node_str (client_node, "LicenseKey")))
            if (string.IsNullOrEmpty (LicenseKey = IPFS_CORE.xml_node_str (client_node, "ProductKey")))
                {
                err = new FB_ERROR (IPFS_MSG_CLASS.IPFS_INVALID_PRODUCT_KEY);
                return err;
                }

        // Sets a process-wide static in IPFS_CORE, read from the IPFS node rather than the Client
        // node.
        IPFS_CORE.log_http_stats = IPFS_CORE.xml_node_bool (ipfs_cfg_node, "LogHttp", false);

        LoginUrl_list = new List<string> ();
        foreach (XmlNode urlnode in client_node.SelectNodes ("LoginUrl"))
            {
            string url= urlnode.InnerText.Trim ();
            if (url.Length > 0)
                LoginUrl_list.Add (url.ToUpper ());
            }
        // At least one non-blank LoginUrl is required.
        if (LoginUrl_list.Count == 0)
            err_list.Add ("<LoginUrl>");

        Account         = IPFS_CORE.xml_get_cfg_str (client_node, "Account", err_list);
        // A PW2 element is used verbatim; only when it is absent is the required Password element
        // read and passed through IPFS_CORE.pw2.
        XmlNode pw      = client_node.SelectSingleNode ("PW2");
        Password2       = (pw != null)
                          ? (pw.InnerText)
                          : IPFS_CORE.pw2 (IPFS_CORE.xml_get_cfg_str (client_node, "Password", err_list), true);
        NonParkKeepAlive= IPFS_CORE.xml_node_bool (client_node, "KeepAlive", true);
        PreLoginDelay   = IPFS_CORE.xml_node_int (client_node, "PreLoginDelay", 5000);
        StopOnInitError = IPFS_CORE.xml_node_bool (client_node, "StopOnInitError", false);

        // The send and receive buffer configs get different default sizes.
        sending_cfg                 = new IPFS_BUF_CFG (client_node, true, 20480, 16384);
        receiving_cfg               = new IPFS_BUF_CFG (client_node, false, 12288, 20480);
        MaxHttpSendBytes            = IPFS_CORE.xml_node_int (client_node, "MaxHttpSendBytes", 140000);
        UserName                    = IPFS_CORE.xml_node_str (client_node, "UserName");
        CycleDelayMs                = IPFS_CORE.xml_node_int (client_node, "CycleDelayMs", 1500);
        CycleMinDelayMs             = IPFS_CORE.xml_node_int (client_node, "CycleMinDelayMs", 750);
        // Leading and trailing semicolons are stripped and exactly one is put in front, so
        // ";;abc;" becomes ";abc".
        if (!string.IsNullOrEmpty (CustomClientInfo = IPFS_CORE.xml_node_str (client_node, "CustomClientInfo")))
            CustomClientInfo = ";" + CustomClientInfo.Trim (';');

        // Overwrites the static default held in IPFS_CLIENT_SESSION for every session in the
        // process.
        IPFS_CLIENT_SESSION.downshift_ms   = IPFS_CORE.xml_node_int (client_node, "DownshiftMs", 1250);

        string park_keepalive = IPFS_CORE.xml_node_str (client_node, "ParkKeepAlive", "1");
        // With "Auto", parking keep-alive depends on whether the first login URL contains ".ASPX";
        // URLs were upper-cased above, so ".aspx" matches too. If the list is empty the field
        // keeps its current value.
        if (String.Compare (park_keepalive, "Auto", StringComparison.OrdinalIgnoreCase) == 0)
            {
            if (LoginUrl_list.Count > 0)
                ParkKeepAlive = LoginUrl_list [0].Contains (".ASPX");
            }
        else
            ParkKeepAlive = IPFS_CORE.parse_bool_str (park_keepalive, true);
        CreateSendSessionTimeoutMs   = IPFS_CORE.xml_node_int (client_node, "CreateSendSessionTimeoutMs", 20000);
        MaxSessionsPerHostConnection = IPFS_CORE.xml_node_int (client_node, "MaxSessionsPerHostConnection", 24);
        // Clamps the cap to 1..100, so 0 becomes 1 and 250 becomes 100.
        if (MaxSessionsPerHostConnection < 1)
            MaxSessionsPerHostConnection = 1;
        else if (MaxSessionsPerHostConnection > 100)
            MaxSessionsPerHostConnection = 100;
        

        ExtendedSIPCallId    = IPFS_CORE.xml_node_bool (client_node, "ExtendedSIPCallId", false);
        IntranetLogin        = IPFS_CORE.xml_node_bool (client_node, "IntranetLogin", false);

        // These calls apply process-wide connection settings from the Client node.
        IPFS_CORE.set_ConnectionLimit (client_node, 64);
        IPFS_CORE.set_UseNagleAlgorithm (client_node, false);
        IPFS_CORE.set_TrustAllCertificates (client_node);
        IPFS_CORE.set_UseLocalProxy        (client_node);
        }

    // All missing names are joined with commas into one error, e.g. "<LoginUrl>,Account".
    if (err_list.Count > 0)
        err = new FB_ERROR (IPFS_MSG_CLASS.IPFS_MISSING_XML_PARAM, string.Join (",", err_list.ToArray ()), missing_param);

    return err;
    }
}

// ===================================================================================================================

// This stores the HOST_CONNECTIONs (long-lived connections created by clients) that were created.
// A HOST_CONNECTION keeps on servicing for a IPFS_CLIENT_SESSION that are part of the same IPFS_INTERNETWORK,
// after any other IPFS_CLIENT_SESSION thread finishes it's job.
internal class HOST_CONNECTION_POOL : ListDictionary
{
/// <summary>
/// Supplies the thread pool and thread entry point used for each new connection.
/// </summary>
private IPFS_CLIENT client;
/// <summary>
/// Totals across every connection in the pool; add_new_active_session and remove_session keep them
/// in step.
/// </summary>
public  int         current_all_session_count,
                    current_snd_session_count,
                    current_rcv_session_count;

public HOST_CONNECTION_POOL (IPFS_CLIENT client)
    {
    this.client = client;
    }

/// <summary>
/// Returns the first listed connection that is not a port server, or is a port server with room
/// below its session cap; otherwise appends a new one. For example with a cap of 24, a host whose
/// only connection is a port server with 24 sessions gets a second connection.
/// </summary>
public HOST_CONNECTION get_connection (IPFS_CLIENT_CFG cfg, string host_url_str, bool is_port_server)
    {
    HOST_CONNECTION     hcon;
    LinkedList <HOST_CONNECTION> ll = this [host_url_str] as LinkedList <HOST_CONNECTION>;
    bool                                         new_host = (ll == null);

    if (!new_host)
        {
        LinkedListNode <HOST_CONNECTION> node = ll.First;
        do  {
            hcon = node.Value;
            if (hcon.is_port_server && hcon.session_list.Count >= hcon.max_sessions_per_host_connection)
                node = node.Next;
            else
                return hcon;
            }
        while (node != null);
        }

    // Only the first connection of a host is created with new_host true, which is what leaves its
    // multi_connection_client_instance null when it is not a port server.
    if (new_host)
        base.Add (host_url_str, ll = new LinkedList <HOST_CONNECTION> ());

    hcon = new HOST_CONNECTION (cfg.MaxSessionsPerHostConnection, new_host, host_url_str, is_port_server);
    ll.AddLast (hcon.node);
    // The connection is already in the list before its thread starts, so a later call for the same
    // host finds it.
    hcon.thread = client.thread_pool.start (client.hcon_thread_ep, hcon);

    return hcon;
    }
}

// ===================================================================================================================

internal class HOST_CONNECTION : IDisposable
    {
    /// <summary>
    /// Shared by all instances and incremented with Interlocked, so each generated name gets a
    /// distinct number.
    /// </summary>
    private static int id_count = 0;

    /// <summary>
    /// Starts signalled; SEND_THREAD_READY resets it to make a waiter block until it is set again.
    /// </summary>
    public  ManualResetEvent send_thread_ready_event = new ManualResetEvent (true);
    public  IPFS_TIMEOUT nonpark_session_count_at_0 = new IPFS_TIMEOUT (0);
    public  readonly string             host_url_str;
    public  readonly Uri                host_uri;
    public  int                         nonpark_session_count;
    public  uint                        total_nonpark_session_count;
    public  bool                        parkable_thread_active;
    public  readonly bool               is_port_server;
    public  int                         send_startup_acceleration_count;
    public  readonly int                max_sessions_per_host_connection;
    /// <summary>
    /// Sessions waiting for this connection to service them, keyed by export priority.
    /// </summary>
    public  PRIORITIZED_EXPORT
            <IPFS_CLIENT_SESSION>       send_to_host_list = new PRIORITIZED_EXPORT<IPFS_CLIENT_SESSION> ();
    public readonly Dictionary
        <string, IPFS_CLIENT_SESSION>   session_list     = new Dictionary <string, IPFS_CLIENT_SESSION> (StringComparer.Ordinal);
    public HTTP_THREAD                  thread;
    public readonly LinkedListNode
        <HOST_CONNECTION>               node;
    public readonly string              multi_connection_client_instance;
    public readonly string              parkable_connection_group_name;

    /// <summary>
    /// The Uri constructor throws on a malformed host_url_str.
    /// </summary>
    public HOST_CONNECTION (
        int     max_sessions_per_host_connection,
        bool    primary_hcon, 
        string  host_url_str, 
        bool    is_port_server)
        {
        node                = new LinkedListNode <HOST_CONNECTION> (this);
        host_uri            = new Uri (this.host_url_str = host_url_str);
        this.max_sessions_per_host_connection = max_sessions_per_host_connection;
        this.is_port_server = is_port_server;
        // Null only for the first connection of a non-port-server host; every other connection
        // gets "~" plus a counter value and an id string.
        multi_connection_client_instance = (primary_hcon && !is_port_server)
                                           ? (null)
                                           : (string.Format ("~{0}-{1}", Interlocked.Increment (ref id_count), IPFS_CORE.make_id_str ()));
        // Always takes a fresh counter value, e.g. "p1" for the very first connection made.
        parkable_connection_group_name = "p" + Interlocked.Increment (ref id_count);
        }

/// <summary>
/// Closes the event once; later calls find it null and do nothing.
/// </summary>
public void Dispose ()
    {
    if (send_thread_ready_event != null) 
        {
        send_thread_ready_event.Close ();
        send_thread_ready_event = null;
        }
    }

/// <summary>
/// Dictionary.Add throws if the session id is already present. The session is queued at
/// Int32.MinValue, the same priority get_export_priority_elapsed_ticks gives unopened or closing
/// sessions.
/// </summary>
public void add_new_active_session (HOST_CONNECTION_POOL hc_pool, IPFS_CLIENT_SESSION cs)
    {
    session_list.Add (cs.session_id_str, cs);
    hc_pool.current_all_session_count ++;
    if (cs.is_send)
        hc_pool.current_snd_session_count ++;
    else
        hc_pool.current_rcv_session_count ++;
    send_to_host_list.Add (Int32.MinValue, cs);
    // Marks the session as queued so add_to_hcon_send_to_host_list will not queue it a second
    // time.
    Interlocked.Exchange (ref cs.in_hcon_send_to_host_list, 1);
    }

/// <summary>
/// Counters change only when the session was actually in this connection's list. If the total would
/// drop below zero it is set to 0 and the send and receive counters are left unchanged.
/// </summary>
public void remove_session (HOST_CONNECTION_POOL hc_pool, IPFS_CLIENT_SESSION cs)
    {
    if (session_list.Remove (cs.session_id_str))
        if ((-- hc_pool.current_all_session_count) < 0)
            {
            hc_pool.current_all_session_count = 0;                      // mem leak chk
            return;
            }
        else if (cs.is_send)
            hc_pool.current_snd_session_count --;
        else
            hc_pool.current_rcv_session_count --;
    }

/// <summary>
/// Any positive amount adds exactly one to the lifetime total, whatever its size. The current count
/// never goes below zero: a count of 1 adjusted by -3 becomes 0.
/// </summary>
public int adjust_nonpark_session_count (int amount)
    {
    if (amount > 0)
        total_nonpark_session_count ++;
    if ((nonpark_session_count += amount) < 0)
        nonpark_session_count = 0;
    // The timeout is restarted at 1500 when no sessions remain, otherwise at 1000000.
    nonpark_session_count_at_0.reset ((nonpark_session_count == 0) ? (1500) : (1000000));
    return nonpark_session_count;
    }

// ===================================================================================================================

// used when invoke_send_thread () is not able to get a free thread to launch
internal struct SEND_THREAD_READY
    {
    HOST_CONNECTION         hcon;
    /// <summary>
    /// Index 0 is the shutdown event and index 1 the connection's ready event;
    /// wait_if_needed_for_an_available_send_thread relies on this order.
    /// </summary>
    WaitHandle []           wait_handles;
    bool                    do_wait;

public SEND_THREAD_READY (HOST_CONNECTION hcon, ManualResetEvent shutdown_event)
    {
    this.hcon = hcon;
    do_wait = false;
    wait_handles = new WaitHandle [] {shutdown_event, hcon.send_thread_ready_event};
    }

/// <summary>
/// Blocks only after enable_wait_until_send_thread_ready was called; returns false when shutdown
/// was signalled, and true otherwise, clearing the wait flag.
/// </summary>
public bool wait_if_needed_for_an_available_send_thread ()
    {
    if (do_wait)
        {
        if (WaitHandle.WaitAny (wait_handles) == 0)
            return false;                               // 0 means that we need to exit the thread.
        do_wait = false;
        }
    return true;
    }

/// <summary>
/// Resetting the shared event makes the next wait block until some code sets
/// send_thread_ready_event again.
/// </summary>
public void enable_wait_until_send_thread_ready ()
    {
    hcon.send_thread_ready_event.Reset ();
    do_wait = true;
    }
    }
    }
}
