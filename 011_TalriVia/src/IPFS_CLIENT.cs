using System;
using System.Collections.Generic;
using System.Threading;

namespace TalriVia
{
/// <summary>
/// The IPFS client: its log, its host connections (HOST_CONNECTION_POOL, also the lock of the
/// connections' lists) and the threads that serve them, and the sessions they carry. Here it
/// holds what the client's connections and sessions (IPFS_CLIENT_CFG, IPFS_CLIENT_SESSION) call
/// on it; its login and its send and receive requests to the host, which open connections and
/// sessions, are not written yet: no part in the build starts a client.
/// </summary>
public class IPFS_CLIENT : IDisposable
{
    public IPFS_ACTIVITY_LOG log;
    internal HTTP_THREAD_POOL thread_pool = new HTTP_THREAD_POOL (0, 0);
    internal readonly HOST_CONNECTION_POOL host_con_pool;

    public IPFS_CLIENT ()
        {
        host_con_pool = new HOST_CONNECTION_POOL (this);
        }

    /// <summary>
    /// The thread of one host connection: it serves the connection until shutdown, then takes
    /// the connection out of the pool.
    /// </summary>
    internal void hcon_thread_ep (HTTP_THREAD thread)
        {
        HOST_CONNECTION hcon = (HOST_CONNECTION) thread.m_start_data;

        thread.m_shutdown_event.WaitOne ();

        lock (host_con_pool)
            {
            LinkedList <HOST_CONNECTION> ll = host_con_pool [hcon.host_url_str] as LinkedList <HOST_CONNECTION>;
            if (ll != null && hcon.node.List == ll)
                {
                ll.Remove (hcon.node);
                if (ll.Count == 0)
                    host_con_pool.Remove (hcon.host_url_str);
                }
            foreach (IPFS_CLIENT_SESSION cs in new List <IPFS_CLIENT_SESSION> (hcon.session_list.Values))
                {
                hcon.remove_session (host_con_pool, cs);
                cs.hcon = null;
                }
            }
        hcon.Dispose ();
        }

    /// <summary>
    /// A session the remote closed leaves its host connection.
    /// </summary>
    internal void delist_session_closed_by_remote (IPFS_CLIENT_SESSION cs)
        {
        lock (host_con_pool)
            if (cs.hcon != null)
                {
                cs.hcon.remove_session (host_con_pool, cs);
                cs.hcon = null;
                }
        if (log != null && log.is_debug)
            log.write ("Closed by remote," + cs.session_id_str);
        }

    public void Dispose ()
        {
        thread_pool.signal_all_threads_to_stop ();
        thread_pool.close_all_events ();
        }
}
}
