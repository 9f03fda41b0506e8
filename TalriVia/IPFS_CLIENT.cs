using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace TalriVia
{
/// <summary>
/// Asked whether a session the host starts (a fax to receive) is taken; false refuses it.
/// </summary>
public delegate bool IPFS_ACCEPT_SESSION_CALLBACK (IPFS_CLIENT_SESSION session);

/// <summary>
/// The IPFS client. It logs in to the connection server at the first LoginUrl that answers
/// (&lt;IPFSConSrv&gt;&lt;Login&gt;, answered by LoginResponse with the connection server's URL
/// CSU, the login ID and the park seconds PS), then keeps a host connection to that server and
/// one to each port server (PSU) its sessions are handed to. Every exchange with a host is an
/// HTTP POST in the x-XmlBin framing (XMLBIN): an &lt;IPFS ID= CI=&gt; document of requests and
/// session packets, then the binary part of its SW blocks; the answer comes the same way.
/// Client to host: SR (send request), RRA/RRN (receive request taken or refused), SRS (receive
/// state), SW/SU/CS (IPFS_SESSION) and LogOut; host to client: SRA (send request taken), RR
/// (receive request), SW/SU/CS. A connection's thread sends what its sessions queue; with
/// ParkKeepAlive a second thread parks a request at the host (PS) for what the host has to send.
/// </summary>
public class IPFS_CLIENT : IDisposable
{
    public IPFS_ACTIVITY_LOG log;
    internal HTTP_THREAD_POOL thread_pool = new HTTP_THREAD_POOL (0, 0);
    internal readonly HOST_CONNECTION_POOL host_con_pool;
    internal IPFS_CLIENT_CFG cfg;

    private const string                        send_request_version = "1";
    private readonly IPFS_ACCEPT_SESSION_CALLBACK accept_session_callback;
    private bool                                own_log;
    private IPFS_RECEIVE_STATE                  _receive_state;
    private bool                                receive_state_changed;
    private int                                 max_receive_session_count;
    private bool                                one_exchange;
    private string                              login_id;
    private string                              connection_server_url;
    private int                                 park_seconds;
    private FB_ERROR                            login_error;
    private HOST_CONNECTION                     primary_hcon;
    private volatile bool                       logged_out;
    private readonly ManualResetEvent           logged_in_event = new ManualResetEvent (false);

    public IPFS_CLIENT (IPFS_ACCEPT_SESSION_CALLBACK accept_session_callback)
        {
        this.accept_session_callback = accept_session_callback;
        host_con_pool = new HOST_CONNECTION_POOL (this);
        }

    /// <summary>
    /// The IPFS section of the configuration (with Client under it). The client logs to the
    /// IPFS client overlay's log when the overlay is loaded, else to a log of its own as the
    /// section's LogName and LogLevel say.
    /// </summary>
    public FB_ERROR set_config (XmlNode ipfs_cfg_node)
        {
        if (log == null)
            if ((log = IPFS_CLIENT_INIT_OVERLAY.loader_log) == null)
                {
                log = IPFS_CLIENT_INIT_OVERLAY.open_client_log (ipfs_cfg_node);
                own_log = true;
                }
        cfg = new IPFS_CLIENT_CFG ();
        return cfg.set_config (ipfs_cfg_node);
        }

    /// <summary>
    /// The IPFS section of the loader's configuration, as the IPFS client overlay reads it.
    /// </summary>
    public FB_ERROR set_config ()
        {
        FB_ERROR err;
        XmlNode ipfs_cfg_node = IPFS_CORE.load_ipfs_config (LOADER_SERVER.config_filename, out err);
        return (err != null) ? (err) : (set_config (ipfs_cfg_node));
        }

    /// <summary>
    /// Logs in, then serves the host connection. A refused or failed first login stops the
    /// client with its error when StopOnInitError is set; otherwise it is logged and the login is
    /// tried again every PreLoginDelay ms. Up to receive_session_count sessions the host starts
    /// are taken at a time, while the receive state lets it.
    /// </summary>
    public void run (IPFS_RECEIVE_STATE receive_state, int receive_session_count, bool one_exchange)
        {
        _receive_state = receive_state;
        max_receive_session_count = receive_session_count;
        this.one_exchange = one_exchange;

        FB_ERROR err = login ();
        if (err == null)
            start_host_connection ();
        else if (cfg.StopOnInitError)
            FB_EXCEPTION.throw_fb_exception (err);
        else
            {
            login_error = err;
            thread_pool.start (login_thread_ep, null);
            }
        }

    public IPFS_RECEIVE_STATE receive_state
        {
        set
            {
            HOST_CONNECTION hcon;
            lock (host_con_pool)
                {
                _receive_state = value;
                receive_state_changed = true;
                hcon = primary_hcon;
                }
            if (hcon != null)
                hcon.thread.m_action_event.Set ();
            }
        }

    /// <summary>
    /// A session to the host: the host's SRA connects it, its CS refuses it (thrown as its
    /// status), and no answer within CreateSendSessionTimeoutMs ends it. Until the client is
    /// logged in, it waits as long for the login and throws the login's error.
    /// </summary>
    public IPFS_CLIENT_SESSION create_send_session (string con_serv_pre_open_xml, string endpoint_pre_open_xml, bool uses_a_receive_session)
        {
        IPFS_TIMEOUT to = new IPFS_TIMEOUT (cfg.CreateSendSessionTimeoutMs);

        if (!logged_in_event.WaitOne (cfg.CreateSendSessionTimeoutMs, false))
            FB_EXCEPTION.throw_fb_exception (login_error ?? new FB_ERROR (IPFS_MSG_CLASS.UnknownIpfsRemoteErr));

        IPFS_CLIENT_SESSION cs = new IPFS_CLIENT_SESSION (cfg.sending_cfg);
        cs.init_for_send (this, con_serv_pre_open_xml, endpoint_pre_open_xml, uses_a_receive_session, one_exchange,
                          send_request_version, IPFS_SESSION_STATE.NOT_OPENED, log);
        HOST_CONNECTION hcon;
        lock (host_con_pool)
            {
            cs.hcon = hcon = primary_hcon;
            hcon.add_new_active_session (host_con_pool, cs);
            hcon.adjust_nonpark_session_count (1);
            }
        hcon.thread.m_action_event.Set ();

        for (IPFS_SESSION_STATE state; (state = cs.session_state) != IPFS_SESSION_STATE.Connected; )
            {
            int remaining_ms = cfg.CreateSendSessionTimeoutMs - to.get_elapsed_ticks ();
            if (state == IPFS_SESSION_STATE.Closed)
                {
                FB_ERROR err = new FB_ERROR (cs.close_status_num);
                err.error_message = cs.close_status_str;
                cs.Dispose ();
                FB_EXCEPTION.throw_fb_exception (err);
                }
            if (remaining_ms <= 0)
                {
                log.write ("Send request unanswered," + cs.session_id_str);
                cs.close_session (-1);
                FB_EXCEPTION.throw_fb_exception (new FB_ERROR (IPFS_MSG_CLASS.UnknownIpfsRemoteErr));
                }
            cs.action_event.WaitOne (remaining_ms, false);
            }
        return cs;
        }

    //---------------------------------------------------------------------------

    private FB_ERROR login ()
        {
        FB_ERROR err = null;

        foreach (string url in cfg.LoginUrl_list)
            {
            try
                {
                XML_TEXT_TAGLIST tl = new XML_TEXT_TAGLIST ();
                tl.BeginSection ("IPFSConSrv");
                tl.BeginSection ("Login");
                tl.AddAttr (IPFS_CORE.AccountId_str, cfg.Account);
                tl.AddAttr (IPFS_CORE.Password3_str, IPFS_CORE.pw3 (cfg.Password2));
                tl.AddAttr (IPFS_CORE.LicenseKey_str, cfg.LicenseKey);
                tl.AddAttr (IPFS_CORE.ClientInfo_str, ((int) IPFS_CLIENT_TYPE.CLIENT).ToString () + cfg.CustomClientInfo);
                tl.AddAttr (IPFS_CORE.IntranetLogin_str, cfg.IntranetLogin ? "1" : "0");
                if (!string.IsNullOrEmpty (cfg.UserName))
                    tl.AddAttr (IPFS_CORE.UserName_str, cfg.UserName);
                tl.AddAttr (IPFS_CORE.ClientRcvState_str, ((int) _receive_state).ToString ());
                tl.AddAttr (IPFS_CORE.MaxRcvSessionCount_str, max_receive_session_count.ToString ());
                tl.EndSection ();
                tl.EndSection ();

                XmlNode node = post (url, tl, null, false, cfg.NonParkKeepAlive).DocumentElement.SelectSingleNode ("LoginResponse");
                if (node != null && IPFS_CORE.xml_attr_uint (node.Attributes, IPFS_CORE.Stat_str) == 0)
                    {
                    login_id = IPFS_CORE.xml_attr_str (node.Attributes, IPFS_CORE.Identification_str);
                    connection_server_url = IPFS_CORE.xml_attr_str (node.Attributes, IPFS_CORE.ConnectionServerUrl_str);
                    park_seconds = IPFS_CORE.xml_attr_int (node.Attributes, IPFS_CORE.ParkSeconds_str, 20);
                    log.write (LogEventType.Brief, null, "Logged in as " + cfg.Account + " at " + url, null, LogEventDataType.none);
                    return null;
                    }
                // A refusal is the host's answer: no other URL is tried.
                err = remote_error (node);
                log.write (LogEventType.Error, null, "Login refused at " + url + ": " + err.error_message, null, LogEventDataType.none);
                return err;
                }
            catch (Exception e)
                {
                err = IPFS_CORE.make_ipfs_exception_fb_err (e);
                log.write (null, e, "Login at " + url, null);
                }
            }
        return err;
        }

    private void login_thread_ep (HTTP_THREAD thread)
        {
        while (!thread.m_shutdown_event.WaitOne (cfg.PreLoginDelay, false))
            if ((login_error = login ()) == null)
                {
                start_host_connection ();
                return;
                }
        }

    private void start_host_connection ()
        {
        lock (host_con_pool)
            primary_hcon = host_con_pool.get_connection (cfg, connection_server_url, false);
        logged_in_event.Set ();
        }

    /// <summary>
    /// The status a host answers with: StatusNum (else UnknownIpfsRemoteErr) and its Status text.
    /// </summary>
    internal static FB_ERROR remote_error (XmlNode node)
        {
        FB_ERROR err = new FB_ERROR ((node == null)
                                     ? ((uint) IPFS_MSG_CLASS.UnknownIpfsRemoteErr)
                                     : (IPFS_CORE.xml_node_uint (node, "StatusNum", (uint) IPFS_MSG_CLASS.UnknownIpfsRemoteErr)));
        string status = (node == null) ? (null) : (IPFS_CORE.xml_node_str (node, "Status", null));
        if (!string.IsNullOrEmpty (status))
            err.error_message = status;
        return err;
        }

    //---------------------------------------------------------------------------

    /// <summary>
    /// The thread of one host connection: it sends what its sessions queue, at once for those
    /// starting up or closing, on the next cycle (CycleMinDelayMs) for those in cruise mode, and
    /// polls every CycleDelayMs (CycleMinDelayMs while it has sessions) when no request is parked.
    /// A port server's connection ends once it has been without sessions for a while. Then it
    /// leaves the pool, and at shutdown its sessions leave it.
    /// </summary>
    internal void hcon_thread_ep (HTTP_THREAD thread)
        {
        HOST_CONNECTION hcon = (HOST_CONNECTION) thread.m_start_data;
        WaitHandle []   handles = new WaitHandle [] {thread.m_shutdown_event, thread.m_action_event};
        int             wait_ms = 0;

        if (cfg.ParkKeepAlive)
            {
            hcon.parkable_thread_active = true;
            thread_pool.start (park_thread_ep, hcon);
            }

        while (WaitHandle.WaitAny (handles, wait_ms, false) != 0)
            {
            bool poll;
            lock (host_con_pool)
                poll = !cfg.ParkKeepAlive || hcon.send_to_host_list.Count > 0 || (hcon == primary_hcon && receive_state_changed);
            bool ok = !poll || exchange (hcon, false);

            lock (host_con_pool)
                {
                if (hcon.is_port_server && hcon.session_list.Count == 0 && hcon.nonpark_session_count_at_0.timeout ())
                    {
                    unlist (hcon);
                    break;
                    }
                if (!ok)
                    wait_ms = cfg.CycleDelayMs;
                else if (hcon.send_to_host_list.Count > 0)
                    wait_ms = (hcon.send_to_host_list.Keys [0] < 0) ? (0) : (cfg.CycleMinDelayMs);
                else
                    wait_ms = (!cfg.ParkKeepAlive && hcon.nonpark_session_count > 0) ? (cfg.CycleMinDelayMs) : (cfg.CycleDelayMs);
                }
            }
        hcon.parkable_thread_active = false;

        lock (host_con_pool)
            {
            unlist (hcon);
            foreach (IPFS_CLIENT_SESSION cs in new List <IPFS_CLIENT_SESSION> (hcon.session_list.Values))
                {
                hcon.remove_session (host_con_pool, cs);
                cs.hcon = null;
                }
            }
        hcon.Dispose ();
        }

    // Under the pool's lock: the connection takes no more sessions.
    private void unlist (HOST_CONNECTION hcon)
        {
        LinkedList <HOST_CONNECTION> ll = host_con_pool [hcon.host_url_str] as LinkedList <HOST_CONNECTION>;
        if (ll != null && hcon.node.List == ll)
            {
            ll.Remove (hcon.node);
            if (ll.Count == 0)
                host_con_pool.Remove (hcon.host_url_str);
            }
        }

    /// <summary>
    /// The parked requests of a host connection: each waits at the host up to PS seconds for
    /// what the host has to send.
    /// </summary>
    private void park_thread_ep (HTTP_THREAD thread)
        {
        HOST_CONNECTION hcon = (HOST_CONNECTION) thread.m_start_data;

        while (hcon.parkable_thread_active && !thread.m_shutdown_event.WaitOne (0, false))
            if (!exchange (hcon, true))
                thread.m_shutdown_event.WaitOne (cfg.CycleDelayMs, false);
        }

    /// <summary>
    /// One exchange with the host. A parked one asks only for what the host has; the others carry
    /// the receive state and the queued sessions' requests and packets, up to MaxHttpSendBytes
    /// (the rest stay queued). False when the exchange failed (it is logged).
    /// </summary>
    private bool exchange (HOST_CONNECTION hcon, bool park)
        {
        XML_TEXT_TAGLIST       tl = new XML_TEXT_TAGLIST ();
        XMLBIN_SEND                 xmlbs = new XMLBIN_SEND ();
        List <IPFS_CLIENT_SESSION>  closed = new List <IPFS_CLIENT_SESSION> ();
        List <IPFS_CLIENT_SESSION>  ready = new List <IPFS_CLIENT_SESSION> ();

        tl.BeginSection ("IPFS");
        tl.AddAttr (IPFS_CORE.Identification_str, login_id);
        if (hcon.multi_connection_client_instance != null)
            tl.AddAttr (IPFS_CORE.ClientInstance_str, hcon.multi_connection_client_instance);
        if (park)
            tl.AddAttr (IPFS_CORE.ParkSeconds_str, park_seconds.ToString ());
        else
            {
            List <IPFS_CLIENT_SESSION> queued = new List <IPFS_CLIENT_SESSION> ();
            lock (host_con_pool)
                {
                if (hcon == primary_hcon && receive_state_changed)
                    {
                    receive_state_changed = false;
                    tl.BeginSection (IPFS_CORE.SetReceiveState_str);
                    tl.AddAttr (IPFS_CORE.ClientRcvState_str, ((int) _receive_state).ToString ());
                    tl.AddAttr (IPFS_CORE.MaxRcvSessionCount_str, max_receive_session_count.ToString ());
                    tl.EndSection ();
                    }
                foreach (IPFS_CLIENT_SESSION cs in hcon.send_to_host_list.Values)
                    if (cs.hcon == hcon && !queued.Contains (cs))
                        queued.Add (cs);
                hcon.send_to_host_list.Clear ();
                foreach (IPFS_CLIENT_SESSION cs in queued)
                    Interlocked.Exchange (ref cs.in_hcon_send_to_host_list, 0);
                }

            int xml_length = 0;
            foreach (IPFS_CLIENT_SESSION cs in queued)
                if (xml_length >= cfg.MaxHttpSendBytes)
                    cs.add_to_hcon_send_to_host_list ();
                else
                    xml_length += emit_session (cs, tl, xmlbs, closed, ready);
            }
        tl.EndSection ();

        try
            {
            XMLBIN_RECEIVE answer = post (hcon.host_url_str, tl, xmlbs, park, park ? cfg.ParkKeepAlive : cfg.NonParkKeepAlive,
                                          park ? hcon.parkable_connection_group_name : null);
            foreach (IPFS_CLIENT_SESSION cs in ready)
                cs.set_action_event ();
            process_answer (hcon, answer);
            return true;
            }
        catch (Exception e)
            {
            // After the logout the host refuses the connections' last exchanges.
            if (!logged_out)
                log.write (null, e, "Exchange with " + hcon.host_url_str, null);
            return false;
            }
        finally
            {
            // A session closed here (its CS sent, or a receive request refused) is done with.
            foreach (IPFS_CLIENT_SESSION cs in closed)
                {
                lock (host_con_pool)
                    if (cs.hcon != null)
                        {
                        cs.hcon.remove_session (host_con_pool, cs);
                        cs.hcon.adjust_nonpark_session_count (-1);
                        cs.hcon = null;
                        }
                cs.Dispose ();
                }
            }
        }

    /// <summary>
    /// What a queued session has for the host: its send request, its answer to the host's
    /// receive request, its packets, or its close. Returns the size estimate of what it wrote.
    /// </summary>
    private int emit_session (IPFS_CLIENT_SESSION cs, XML_TEXT_TAGLIST tl, XMLBIN_SEND xmlbs,
                              List <IPFS_CLIENT_SESSION> closed, List <IPFS_CLIENT_SESSION> ready)
        {
        XmlTextWriter       tw = tl.xml_text_writer;
        IPFS_SESSION_IO     flags = 0;
        int                 xml_length = 50;

        lock (cs)
            switch (cs._session_state)
                {
                case IPFS_SESSION_STATE.NOT_OPENED:
                    tw.WriteStartElement (IPFS_CORE.SendRequest_str);
                    tw.WriteAttributeString (IPFS_CORE.SessionId_str, cs.session_id_str);
                    tw.WriteAttributeString (IPFS_CORE.MaxCliRcv_str, cfg.sending_cfg.in_size.ToString ());
                    tw.WriteAttributeString (IPFS_CORE.UsesRcvSession_str, cs.uses_a_receive_session ? "1" : "0");
                    tw.WriteAttributeString (IPFS_CORE.OneExchange, cs.one_exchange ? "1" : "0");
                    tw.WriteAttributeString (IPFS_CORE.Version_str, cs.send_request_version);
                    if (!string.IsNullOrEmpty (cs.con_serv_pre_open_xml))
                        tw.WriteElementString (IPFS_CORE.ConServPreOpenXml_str, cs.con_serv_pre_open_xml);
                    tw.WriteElementString (IPFS_CORE.EndPointPreOpenXml_str, cs.endpoint_pre_open_xml);
                    tw.WriteEndElement ();
                    cs._session_state = IPFS_SESSION_STATE.WaitOutboundConnect;
                    return xml_length + cs.endpoint_pre_open_xml.Length;

                case IPFS_SESSION_STATE.RECEIPT_PENDING:
                    tw.WriteStartElement (cs.rs.DOA ? IPFS_CORE.ReceiveRequestNak_str : IPFS_CORE.ReceiveRequestAck_str);
                    tw.WriteAttributeString (IPFS_CORE.SessionId_str, cs.session_id_str);
                    if (!cs.rs.DOA)
                        tw.WriteAttributeString (IPFS_CORE.MaxCliRcv_str, cfg.receiving_cfg.in_size.ToString ());
                    tw.WriteEndElement ();
                    if (cs.rs.DOA)
                        {
                        cs._session_state = IPFS_SESSION_STATE.Closed;
                        closed.Add (cs);
                        }
                    else
                        cs._session_state = IPFS_SESSION_STATE.WaitInboundConnect;
                    return xml_length;

                case IPFS_SESSION_STATE.Connected:
                    xml_length = cs.export_xml_data_and_receive_freed (tw, xmlbs, ref flags);
                    break;

                case IPFS_SESSION_STATE.Closing:
                    xml_length = cs.export_xml_data_and_receive_freed (tw, xmlbs, ref flags) + 50;
                    cs.emit_CloseSession_xml (tl);
                    closed.Add (cs);
                    break;

                default:
                    return 0;
                }

        // What was taken from the out buffer makes room for the writer.
        if ((flags & IPFS_SESSION_IO.ACTION_EVENT) != 0)
            ready.Add (cs);
        return xml_length;
        }

    /// <summary>
    /// The host's answer: its requests and the packets of the sessions on this connection.
    /// </summary>
    private void process_answer (HOST_CONNECTION hcon, XMLBIN_RECEIVE answer)
        {
        foreach (XmlNode node in answer.DocumentElement.ChildNodes)
            {
            if (node.NodeType != XmlNodeType.Element)
                continue;
            if (node.Name == IPFS_CORE.ReceiveRequest_str)
                {
                receive_request (hcon, node);
                continue;
                }

            IPFS_CLIENT_SESSION cs;
            lock (host_con_pool)
                hcon.session_list.TryGetValue (IPFS_CORE.xml_attr_str (node.Attributes, IPFS_CORE.SessionId_str), out cs);
            if (cs == null)
                {
                if (log.is_debug)
                    log.write ("No such session", node.OuterXml, true);
                continue;
                }

            IPFS_SESSION_IO     flags = 0;
            IPFS_SESSION_STATE  state = IPFS_SESSION_STATE.Connected;
            bool                queue = false;
            string              port_server_url = null;

            lock (cs)
                switch (node.Name)
                    {
                    case IPFS_CORE.SendRequestAck_str:
                        if (cs._session_state != IPFS_SESSION_STATE.WaitOutboundConnect)
                            break;
                        cs.set_remote_receive_space_in_buffer (IPFS_CORE.xml_attr_int (node.Attributes, IPFS_CORE.MaxSrvRcv_str));
                        cs._session_state = IPFS_SESSION_STATE.Connected;
                        // The host's side of the session is connected by our first write.
                        cs.send_first_write_ack_to_remote = queue = true;
                        port_server_url = IPFS_CORE.xml_attr_str (node.Attributes, IPFS_CORE.PortServerUrl_str, null);
                        flags |= IPFS_SESSION_IO.ACTION_EVENT;
                        break;

                    case IPFS_CORE.SessionWrite_str:
                        cs.import_xml_data (answer, node, ref flags);
                        break;

                    case IPFS_CORE.SessionUpdate_str:
                        queue = cs.add_remote_freed_this_much (IPFS_CORE.xml_attr_int (node.Attributes, IPFS_CORE.FreedBytes_str));
                        break;

                    case IPFS_CORE.CloseSession_str:
                        state = cs.parse_CloseSession_node (node);
                        break;
                    }

            if (port_server_url != null)
                move_session (cs, hcon, port_server_url);
            else if (queue)
                cs.add_to_hcon_send_to_host_list ();
            if (state == IPFS_SESSION_STATE.Closed)
                delist_session_closed_by_remote (cs);
            if ((flags & IPFS_SESSION_IO.ACTION_EVENT) != 0)
                cs.set_action_event ();
            }
        }

    /// <summary>
    /// The host offers a session (a fax to receive). It is taken when the receive state lets it,
    /// there is room for another receive session and the accept callback takes it; the answer
    /// (RRA or RRN) goes from the connection of the port server it names.
    /// </summary>
    private void receive_request (HOST_CONNECTION source_hcon, XmlNode node)
        {
        XmlAttributeCollection  attrs = node.Attributes;
        string                  port_server_url = IPFS_CORE.xml_attr_str (attrs, IPFS_CORE.PortServerUrl_str, null);
        IPFS_CLIENT_SESSION     cs = new IPFS_CLIENT_SESSION (cfg.receiving_cfg);
        HOST_CONNECTION         hcon;
        bool                    take;

        cs.init_for_receive (this, IPFS_CORE.xml_node_str (node, IPFS_CORE.EndPointPreOpenXml_str, null),
                             IPFS_CORE.xml_attr_str (attrs, IPFS_CORE.SessionId_str), IPFS_SESSION_STATE.RECEIPT_PENDING,
                             IPFS_CORE.xml_attr_int (attrs, IPFS_CORE.MaxSrvRcv_str), one_exchange, log);
        lock (host_con_pool)
            take = _receive_state != IPFS_RECEIVE_STATE.DisableReceive
                && host_con_pool.current_rcv_session_count < max_receive_session_count;

        if (take)
            try
                {
                take = accept_session_callback != null && accept_session_callback (cs);
                }
            catch (Exception e)
                {
                log.write (e);
                take = false;
                }
        cs.rs = new IPFS_CLIENT_SESSION.RECEIVE_START (source_hcon, node, !take);
        if (log.is_debug)
            log.write ((take ? "Receive request taken," : "Receive request refused,") + cs.session_id_str);

        lock (host_con_pool)
            {
            cs.hcon = hcon = (port_server_url != null) ? (host_con_pool.get_connection (cfg, port_server_url, true)) : (source_hcon);
            hcon.add_new_active_session (host_con_pool, cs);
            hcon.adjust_nonpark_session_count (1);
            }
        hcon.thread.m_action_event.Set ();
        }

    /// <summary>
    /// A session the host hands to a port server goes on over that server's connection.
    /// </summary>
    private void move_session (IPFS_CLIENT_SESSION cs, HOST_CONNECTION hcon, string port_server_url)
        {
        HOST_CONNECTION port_hcon;

        lock (host_con_pool)
            {
            hcon.remove_session (host_con_pool, cs);
            hcon.adjust_nonpark_session_count (-1);
            cs.hcon = port_hcon = host_con_pool.get_connection (cfg, port_server_url, true);
            port_hcon.add_new_active_session (host_con_pool, cs);
            port_hcon.adjust_nonpark_session_count (1);
            }
        port_hcon.thread.m_action_event.Set ();
        }

    /// <summary>
    /// One POST of an exchange in the x-XmlBin framing, and its answer.
    /// </summary>
    private XMLBIN_RECEIVE post (string url, XML_TEXT_TAGLIST tl, XMLBIN_SEND xmlbs, bool park, bool keep_alive,
                                 string connection_group_name = null)
        {
        tl.xml_text_writer.Flush ();
        int             xml_size = (int) tl.ms.Length;
        int             bin_size = (xmlbs == null || xmlbs.bin_stream == null) ? (0) : ((int) xmlbs.bin_stream.Length);
        HttpWebRequest  request = (HttpWebRequest) WebRequest.Create (url);

        request.Method = "POST";
        request.KeepAlive = keep_alive;
        request.ContentType = "application/octet-stream";
        request.ConnectionGroupName = connection_group_name;
        if (park)
            request.Timeout = request.ReadWriteTimeout = (park_seconds + 30) * 1000;
        request.Headers.Add (XMLBIN.x_xmlbin_header, XMLBIN.make_x_xmlbin_header_value (xml_size, bin_size));
        request.ContentLength = xml_size + bin_size;
        using (Stream stream = request.GetRequestStream ())
            {
            tl.ms.WriteTo (stream);
            if (bin_size > 0)
                xmlbs.bin_stream.WriteTo (stream);
            }

        using (HttpWebResponse response = (HttpWebResponse) request.GetResponse ())
        using (Stream stream = response.GetResponseStream ())
            {
            XMLBIN_RECEIVE answer = XMLBIN.parse_x_xmlbin (response.Headers [XMLBIN.x_xmlbin_header] ?? string.Empty) ?? new XMLBIN_RECEIVE ();
            if (!answer.stream_to_doc (stream))
                throw new Exception (answer.last_error_str);
            if (IPFS_CORE.log_http_stats)
                log.write (LogEventType.Verbose, null, "HTTP " + url + " sent " + (xml_size + bin_size) + " received "
                           + (answer.xml_size + answer.bin_size), null, LogEventDataType.none);
            return answer;
            }
        }

    //---------------------------------------------------------------------------

    /// <summary>
    /// A session the remote closed leaves its host connection.
    /// </summary>
    internal void delist_session_closed_by_remote (IPFS_CLIENT_SESSION cs)
        {
        lock (host_con_pool)
            if (cs.hcon != null)
                {
                cs.hcon.remove_session (host_con_pool, cs);
                cs.hcon.adjust_nonpark_session_count (-1);
                cs.hcon = null;
                }
        if (log != null && log.is_debug)
            log.write ("Closed by remote," + cs.session_id_str);
        }

    /// <summary>
    /// Logs out (the host lets go of the parked requests), stops the connections' threads and
    /// closes the client's own log.
    /// </summary>
    public void Dispose ()
        {
        if (primary_hcon != null)
            try
                {
                XML_TEXT_TAGLIST tl = new XML_TEXT_TAGLIST ();
                tl.BeginSection ("IPFS");
                tl.AddAttr (IPFS_CORE.Identification_str, login_id);
                tl.BeginSection (IPFS_CORE.LogOut_str);
                tl.EndSection ();
                tl.EndSection ();
                logged_out = true;
                post (connection_server_url, tl, null, false, false);
                }
            catch (Exception e)
                {
                log.write (null, e, "Logout", null);
                }
        thread_pool.signal_all_threads_to_stop ();
        thread_pool.close_all_events ();
        logged_in_event.Close ();
        if (own_log)
            IPFS_CLIENT_INIT_OVERLAY.close_client_log (log);
        }
}
}
