using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Collections.Generic;

namespace TalriVia
{

    // This is an asynchronous socket to be used with an async SocketEventArgs Completed event.
    public class _FB_ASYNC_SOCKET : FB_ASYNC_SOCKET
    {
        /// <summary>
        /// Null until first asked for through http_connection, and reset for each new socket.
        /// </summary>
        private _FB_HTTP_CONNECTION http_con;
        private TICK_TIMEOUT rcv_timeout;
        /// <summary>
        /// node moves between async_rcv_linked_list and free_linked_list; everything_node keeps
        /// each instance on everything_linked_list for shutdown.
        /// </summary>
        private readonly LinkedListNode<_FB_ASYNC_SOCKET> node;
        private readonly LinkedListNode<_FB_ASYNC_SOCKET> everything_node;

        private static FB_WEB_SERVER_INTERFACE wsi;
        private static HTTP_THREAD_POOL thread_pool;
        private static HTTP_THREAD.THREAD_START process_http_thread_start_obj;
        private static bool shutting_down;
        /// <summary>
        /// Guarded by FB_WEBSITE_STATS.lock_object, like all the lists and counters here.
        /// </summary>
        private static Queue<_FB_ASYNC_SOCKET> sockets_requiring_processing_queue = new Queue<_FB_ASYNC_SOCKET>();

        internal static int max_thread_count;
        internal static int receive_timeout_msecs;
        private static int sockets_requiring_processing_highwater_1;
        private static int sockets_requiring_processing_highwater_2;

        public static LinkedList<_FB_ASYNC_SOCKET> async_rcv_linked_list;
        public static LinkedList<_FB_ASYNC_SOCKET> free_linked_list;
        public static LinkedList<_FB_ASYNC_SOCKET> everything_linked_list;

        // Optimise...
        static byte[] empty_byte_array = new byte[0];

        /// <summary>
        /// Must run before any socket is accepted. Highwater marks for max_thread_count 8: throttle
        /// above 8 queued, sleep longer above 12.
        /// </summary>
        public static void init(
            FB_WEB_SERVER_INTERFACE wsi,
            int thread_stack_size,
            int max_thread_count,
            int initial_thread_count,
            int receive_timeout_msecs)
        {
            shutting_down = false;

            async_rcv_linked_list = new LinkedList<_FB_ASYNC_SOCKET>();
            free_linked_list = new LinkedList<_FB_ASYNC_SOCKET>();
            everything_linked_list = new LinkedList<_FB_ASYNC_SOCKET>();

            _FB_ASYNC_SOCKET.wsi = wsi;
            _FB_ASYNC_SOCKET.max_thread_count = max_thread_count;
            sockets_requiring_processing_highwater_1 = max_thread_count;
            sockets_requiring_processing_highwater_2 = (max_thread_count / 2) * 3;
            _FB_ASYNC_SOCKET.receive_timeout_msecs = receive_timeout_msecs;

            process_http_thread_start_obj = new HTTP_THREAD.THREAD_START(process_http_thread_ep);
            thread_pool = new HTTP_THREAD_POOL(thread_stack_size, initial_thread_count);
            // One pool thread is taken for the timeout scanner for the server's whole life.
            thread_pool.start(timeout_keep_alives_ep, null);
        }

        private _FB_ASYNC_SOCKET()
        {
            node = new LinkedListNode<_FB_ASYNC_SOCKET>(this);
            everything_node = new LinkedListNode<_FB_ASYNC_SOCKET>(this);
            // A zero-length buffer makes ReceiveAsync complete when data arrives without copying
            // any; the connection reads the bytes later.
            SetBuffer(empty_byte_array, 0, 0);
        }

        protected override void OnCompleted(SocketAsyncEventArgs e)
        {
            // Called by Async-Receive to indicate just about anything really.  We don't
            // really care about the specifics, we'll figure that out later.  The reason we
            // are so hyper-aggressive about catching exceptions is that this function is
            // is called on a thread-pool thread, which is a funny place to have an exception
            // that takes the whole service down.
            try
            {
                dispatch_completed_socket();
                base.OnCompleted(e);
            }
            catch (Exception) {}
        }

        private void dispatch_completed_socket()
        {
            // The SocketError must be copied here to be thread-safe, because
            // once the request finds itself on the CPU-bound thread pool it
            // could be off the completion port and back on the completion port
            // before it gets to process the request (or trap), so the completion
            // port could have reset the socket error to Success.
            socket_error = this.SocketError;

            bool start_work_now;

            // Need to move from the async-rcv linked list to the running queue, or start a new thread.
            lock (FB_WEBSITE_STATS.lock_object)
            {
                // Remove it from the async-receive linked list while we have the lock
                // Should be uncommon, as we just got back and if the socket say got closed
                // it will be removed later when it checks...
                if (node.List == async_rcv_linked_list)
                    async_rcv_linked_list.Remove(node);

                // This always queues up even if we are already at our max thread count,
                // the reason for that is if we start out at our max count already and we
                // are completing synchronously because we raced with a client's send they
                // have to wait for some of those threads to finish what they are doing
                if (FB_WEBSITE_STATS.CurrentThreadCount < max_thread_count)
                {
                    if (++FB_WEBSITE_STATS.CurrentThreadCount > FB_WEBSITE_STATS.PeakThreadCount)
                        FB_WEBSITE_STATS.PeakThreadCount = FB_WEBSITE_STATS.CurrentThreadCount;
                    start_work_now = true;
                }
                else
                {
                    // Queued sockets are picked up by a running worker when it finishes, so no new
                    // thread is started here.
                    sockets_requiring_processing_queue.Enqueue(this);
                    start_work_now = false;
                }
            }

            if (start_work_now)
                thread_pool.start(process_http_thread_start_obj, this);
        }

        // This is the threead entry point for the thread that executes the pipeline.
        private static void process_http_thread_ep(HTTP_THREAD thread)
        {
            // Each thread keeps handling queued sockets until the queue is empty, and only then
            // lowers CurrentThreadCount; that count and the queue change under one lock so no
            // queued socket is left without a thread.
            _FB_ASYNC_SOCKET fb_as = (_FB_ASYNC_SOCKET)thread.m_start_data;

            for (; ; )
            {
                try
                {
                    fb_as.http_connection.process();
                }
                catch (Exception) {}

                lock (FB_WEBSITE_STATS.lock_object)
                {
                    // This is a condition introduced when we went from 1 async accepter thread to many.
                    if (sockets_requiring_processing_queue.Count == 0)
                    {
                        --FB_WEBSITE_STATS.CurrentThreadCount;
                        break;
                    }

                    fb_as = sockets_requiring_processing_queue.Dequeue();
                }
            }
        }

        public override bool is_socket_connected
        {
            get
            {
                // A recorded error such as TimedOut counts as disconnected even if the socket
                // still reports Connected.
                if (socket_error == SocketError.Success && socket != null)
                {
                    try
                    {
                        return socket.Connected;
                    }
                    catch
                    {
                        // This is to gracefully recover from the unspecified windows exception.
                        // ok
                    }
                }

                return false;
            }
        }

        // This starts an asynchronous receive session.
        public override void start_async_session(Socket socket_if_start_of_session)
        {
            if (!shutting_down)
            {
                // A non-null socket starts a fresh connection; null means a keep-alive reuse of
                // the same socket and connection.
                if (socket_if_start_of_session != null)
                {
                    socket = socket_if_start_of_session;
                    http_con = null;
                }
                else if (http_con != null)
                    http_con.init_for_reuse();

                socket_error = SocketError.Success;
                rcv_timeout = new TICK_TIMEOUT(receive_timeout_msecs);

                lock (FB_WEBSITE_STATS.lock_object)
                {
                    // Added to the back, so the list stays ordered by deadline; the timeout scan
                    // relies on this to stop at the first live entry.
                    async_rcv_linked_list.AddLast(node);
                }

                try
                {
                    if (socket.ReceiveAsync(this))
                        return; // Don't clean up the socket now
                    // else The call to ReceiveAsync completed synchronously, drop down!
                }
                catch
                {
                    // Unanticipated exception: Drop down and close the socket.
                }
            }

            // Reached on shutdown, a synchronous completion or a throw, so the connection still
            // runs and fails or closes the socket.
            dispatch_completed_socket();
        }

        // This sets the socket back to "not-connected"/"idle".
        public override void end_async_session()
        {
            close_socket(socket);
            socket = null;
            http_con = null;

            lock (FB_WEBSITE_STATS.lock_object)
            {
                // The instance is kept for reuse, not disposed, until shutdown.
                free_linked_list.AddLast(node);
            }
        }

        public _FB_HTTP_CONNECTION http_connection
        {
            get
            {
                // Built on first use on a worker thread, so TLS authentication happens there and
                // not on the accepting thread.
                if (http_con == null)
                    http_con = new _FB_HTTP_CONNECTION(wsi, this);
                return http_con;
            }
        }

        // This fires up one of these new-fangled asynchronous sockets
        public static void start_async_rcv_for_new_socket(Socket s, X509Certificate ssl_certificate)
        {
            _FB_ASYNC_SOCKET fb_as;
            int queue_count;

            lock (FB_WEBSITE_STATS.lock_object)
            {
                // Get an initialized socket off the free queue
                if (free_linked_list.Count > 0)
                {
                    fb_as = free_linked_list.First.Value;
                    free_linked_list.RemoveFirst();
                }
                else
                {
                    fb_as = new _FB_ASYNC_SOCKET();
                    // New instances are tracked forever so shutdown can close and dispose them;
                    // the pool never shrinks.
                    everything_linked_list.AddLast(fb_as.everything_node);
                }

                fb_as.ssl_certificate = ssl_certificate;

                if (++FB_WEBSITE_STATS.CurrentTcpCount > FB_WEBSITE_STATS.PeakTcpCount)
                    FB_WEBSITE_STATS.PeakTcpCount = FB_WEBSITE_STATS.CurrentTcpCount;
                FB_WEBSITE_STATS.TcpAccepted++;
                // Sampled under the lock; the throttle below uses this snapshot.
                queue_count = sockets_requiring_processing_queue.Count;
            }

            // Call back into the asynchrnous code
            fb_as.start_async_session(s);

            // Performance Enhancement
            // Rather than queueing the socket and immediately returning, so that the next client
            // request can be accepted, we yield (sleep) various amounts if it looks like the system
            // is heavily loaded.  We yield here to allow the threads that are spinning on the
            // Sockets-Currently-In-Main-Thread-Pool-Queue a chance to get in there and get some
            // work done before we add more stuff to the queue (so that it doesn't build up anymore).
            // We consider it "heavily loaded" if there are more queued HTTP requests than we have
            // total threads in the thread pool, and mode-heavily loaded if there is more than twice
            // as many, and yield (sleep) for various amounts based upon that.  This helps (at least
            // in simple testing) to never let the queue get beyond 50% of our thread-count.
            if (queue_count > sockets_requiring_processing_highwater_1)
                Thread.Sleep(queue_count > sockets_requiring_processing_highwater_2 ? 250 : 50 /* msecs */);
        }

        // This is the thread-function for the thread that looks for timeouts and kills them
        private static void timeout_keep_alives_ep(HTTP_THREAD thread)
        {
            List<Socket> close_sockets = null;

            for (; ; )
            {
                try
                {
                    WaitHandle[] wait_handles = { thread.m_shutdown_event };
                    // Wakes every 0x8ca milliseconds unless shutdown is signalled.
                    if (WaitHandle.WaitAny(wait_handles, 0x8ca, false) == 0)
                        break; // if we are told to stop

                    lock (FB_WEBSITE_STATS.lock_object)
                    {
                        LinkedListNode<_FB_ASYNC_SOCKET> first_node;
                        int now_tick_count = TICK_TIMEOUT.current_tick_count;

                        while ((first_node = async_rcv_linked_list.First) != null)
                        {
                            _FB_ASYNC_SOCKET fb_as = first_node.Value;
                            // Oldest first: the first entry that has not timed out ends the scan.
                            if (!fb_as.rcv_timeout.timeout(now_tick_count))
                                break;

                            async_rcv_linked_list.RemoveFirst();

                            Socket socket = fb_as.socket;
                            // Both copies are set so is_socket_connected and process see the
                            // timeout once the pending receive completes with an error.
                            fb_as.SocketError = SocketError.TimedOut;
                            fb_as.socket_error = SocketError.TimedOut;
                            fb_as.socket = null;
                            if (socket != null)
                            {
                                // We can't call Close() while holding the lock or we can be deadlocked against the protocol thread
                                if (close_sockets == null)
                                    close_sockets = new List<Socket>(20);
                                close_sockets.Add(socket);
                            }

                            // It will be removed from the thread's list the next time on the event processing thread,
                            // but we don't really know when that will be...
                        }
                    }

                    // The sockets are closed outside the lock; the closes make the pending
                    // receives complete and the normal path clean up.
                    if (close_sockets != null)
                    {
                        foreach (var s in close_sockets)
                        {
                            try
                            {
                                s.Close();
                            }
                            catch (Exception) {}
                        }

                        close_sockets = null;
                    }
                }
                catch (Exception ex)
                {
                    wsi.write_log("timeout_keep_alives_ep", "Exception: " + ex.Message, FB_WEB_UTILS.str_to_dbg_xml(ex.ToString()));
                    Thread.Sleep(100);
                }
            }
        }

        public static void shutdown()
        {
            shutting_down = true; // not really thread safe (while we're not looking someone could set shutting_down = false right after us) but we don't really care

            // Start off by closing all the sockets
            lock (FB_WEBSITE_STATS.lock_object)
            {
                foreach (_FB_ASYNC_SOCKET fb_as in everything_linked_list)
                {
                    try
                    {
                        close_socket(fb_as.socket);
                    }
                    catch {}
                }
            }

            // Wait for all the TCP connections to finish whatever they were doing
            for (int i = 0; i < 50; ++i)
            {
                lock (FB_WEBSITE_STATS.lock_object)
                {
                    if (FB_WEBSITE_STATS.CurrentTcpCount == 0)
                        break;
                }
                Thread.Sleep(50);
            }

            // Interrupt idle/dead threads, closing out the thread pool
            if (thread_pool != null)
            {
                thread_pool.signal_all_threads_to_stop();
                thread_pool.close_all_events();
                thread_pool = null;
            }

            // Free all sockets
            foreach (_FB_ASYNC_SOCKET fb_as in everything_linked_list)
            {
                fb_as.Dispose();
            }
            everything_linked_list.Clear();
        }

        private static void close_socket(Socket socket)
        {
            if (socket != null)
            {
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch { }

                try
                {
                    socket.Close();
                }
                catch { }
            }
        }
    }
}
