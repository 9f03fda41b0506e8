using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security;
using Microsoft.Win32;
using System.Collections;

using TalriVia;
using System.Net.Security;
using System.Security.Authentication;

namespace TalriVia
{
#if HTTP_OLDER_GENERATION // the older FB_ASYNC_SOCKET and FB_HTTP_CONNECTION: the _FB_* classes over new bases replace them (README)
   /*
    * This throw away SocketAsyncEventArgs derived class holder is used to support
    * IOCP based socket communication. It has a one to one relationship to an active
    * TCP connection, but it survives activity on the socket and can be reused to
    * wait for another socket.
    */

   public class FB_ASYNC_SOCKET : SocketAsyncEventArgs
   {
      /// <summary>
      /// Shared by every instance; set once by init before any connection is accepted.
      /// </summary>
      static private FB_WEB_SERVER_INTERFACE wsi;
      public Socket socket;
      FB_HTTP_CONNECTION http_con;
      private HTTP_TIMEOUT rcv_timeout;
      public SocketError socket_error;
      static HTTP_THREAD.THREAD_START process_http_thread_start_obj;
      static private HTTP_THREAD_POOL thread_pool;
      static private bool shutting_down;

      static private int max_thread_count;
      /// <summary>
      /// Completed sockets wait here when CurrentThreadCount has reached max_thread_count; busy
      /// worker threads drain it in process_http_thread_ep.
      /// </summary>
      static private Queue<FB_ASYNC_SOCKET> sockets_requiring_processing_queue = new Queue<FB_ASYNC_SOCKET>();
      static internal int receive_timeout_msecs;

      /// <summary>
      /// An instance's node is in at most one of async_rcv_linked_list and free_linked_list at a
      /// time; everything_node keeps it in everything_linked_list for its whole life. All three
      /// lists are guarded by FB_WEBSITE_STATS.lock_object.
      /// </summary>
      static public LinkedList<FB_ASYNC_SOCKET> async_rcv_linked_list;
      static public LinkedList<FB_ASYNC_SOCKET> free_linked_list;
      static public LinkedList<FB_ASYNC_SOCKET> everything_linked_list;
      private LinkedListNode<FB_ASYNC_SOCKET> node;
      private LinkedListNode<FB_ASYNC_SOCKET> everything_node;
      /// <summary>
      /// A zero-length receive buffer makes ReceiveAsync complete once data is readable without
      /// taking any bytes, so the request is then read in full through the connection's stream.
      /// </summary>
      static private byte[] empty_byte_array = new byte[0];

      public X509Certificate ssl_certificate;

      /// <summary>
      /// Must run before any connection is accepted. It starts one pooled thread that runs the
      /// receive-timeout scan for the life of the pool.
      /// </summary>
      public static void init(FB_WEB_SERVER_INTERFACE wsi, int thread_stack_size, int max_thread_count, int initial_thread_count, int receive_timeout_msecs)
      {
         shutting_down = false;
         async_rcv_linked_list = new LinkedList<FB_ASYNC_SOCKET>();
         free_linked_list = new LinkedList<FB_ASYNC_SOCKET>();
         everything_linked_list = new LinkedList<FB_ASYNC_SOCKET>();
         FB_ASYNC_SOCKET.wsi = wsi;
         FB_ASYNC_SOCKET.max_thread_count = max_thread_count;
         FB_ASYNC_SOCKET.receive_timeout_msecs = receive_timeout_msecs;
         FB_ASYNC_SOCKET.process_http_thread_start_obj = new HTTP_THREAD.THREAD_START(process_http_thread_ep);

         thread_pool = new HTTP_THREAD_POOL(thread_stack_size, initial_thread_count);

         // This thread stays occupied by the timeout loop, so it is never free to process
         // requests.
         thread_pool.start(new HTTP_THREAD.THREAD_START(timeout_keep_alives_ep), null);
      }


      /// <summary>
      /// Private so that instances come only from start_async_rcv_for_new_socket, which records
      /// each one in everything_linked_list.
      /// </summary>
      private FB_ASYNC_SOCKET()
      {
         this.node = new LinkedListNode<FB_ASYNC_SOCKET>(this);
         this.everything_node = new LinkedListNode<FB_ASYNC_SOCKET>(this);

         SetBuffer(empty_byte_array, 0, 0);
      }


      /// <summary>
      /// Runs on an I/O completion thread, so any exception is swallowed here rather than allowed
      /// to escape.
      /// </summary>
      protected override void OnCompleted(SocketAsyncEventArgs e)
      {
         try
         {
            dispatch_completed_socket();
            base.OnCompleted(e);
         }
         catch (Exception)
         { }
      }

      /// <summary>
      /// Every receive completion, real or simulated, goes through here, so the receive-timeout
      /// list and the thread count are updated in one place.
      /// </summary>
      private void dispatch_completed_socket()
      { 
         /*
          * Kick a thread to process the received request. Here, we pass the
          * socket that was signalled to the thread so it does not have to
          * scan the list to find the socket.
          */

         socket_error = this.SocketError;

         bool new_thread_needed;
         // The thread count is checked, raised and later lowered under this one lock, so
         // CurrentThreadCount never exceeds max_thread_count.
         lock (FB_WEBSITE_STATS.lock_object)
         {
            if (node.List == async_rcv_linked_list)
            {
               // no longer waiting for a receive
               async_rcv_linked_list.Remove(node);
            }

            // The count is raised before the thread starts, so a second completion arriving in the
            // gap already sees the slot as taken.
            if (FB_WEBSITE_STATS.CurrentThreadCount < max_thread_count)
            {
               new_thread_needed = true;
               if (++FB_WEBSITE_STATS.CurrentThreadCount > FB_WEBSITE_STATS.PeakThreadCount)
                  FB_WEBSITE_STATS.PeakThreadCount = FB_WEBSITE_STATS.CurrentThreadCount;
            }
            else
            {
               new_thread_needed = false;
               sockets_requiring_processing_queue.Enqueue(this);
            }

         }

         if (new_thread_needed)
            thread_pool.start(process_http_thread_start_obj, this);
      }


      /////
      // 
      // Capitalize on the fact that once we start processing a socket
      // we are already there. We have some already owned thread that
      // is occupied processing several HTTP requests on sockets.
      // Therefore, we don't kick a new thread for a new socket, but
      // we keep working on new socket as long as there are more
      // to process
      // 
      // This attempts to minimize (time + CPU cycle) overhead related to
      // context switching, threading and other thread management

      private static void process_http_thread_ep(HTTP_THREAD thread)
      {
         FB_ASYNC_SOCKET fb_as = (FB_ASYNC_SOCKET)thread.m_start_data;
         do
         {
            try
            {
               // process() closes the connection or rearms the receive itself; exceptions are
               // dropped so the loop still drains the queue.
               fb_as.http_connection.process();
            }
            catch (Exception)
            {
            }

            lock (FB_WEBSITE_STATS.lock_object)
            {
               if (sockets_requiring_processing_queue.Count == 0)
               {
                  FB_WEBSITE_STATS.CurrentThreadCount--;
                  break;
               }

               fb_as = sockets_requiring_processing_queue.Dequeue();
            }
         } while (true);
      }


      /*
       * Test for a completion and a good status.
       */

      public bool is_socket_connected
      {
         get
         {
            return (socket_error == SocketError.Success && socket != null && socket.Connected);
         }
      }


      /// <summary>
      /// Reuses a free instance when one exists; otherwise it creates one and records it for
      /// shutdown.
      /// </summary>
      static public void start_async_rcv_for_new_socket(Socket s, X509Certificate ssl_certificate)
      {
         FB_ASYNC_SOCKET new_async_socket;
         lock (FB_WEBSITE_STATS.lock_object)
         {
            if (free_linked_list.Count > 0)
            {
               new_async_socket = (FB_ASYNC_SOCKET)free_linked_list.First.Value;

               free_linked_list.RemoveFirst();
            }
            else
            {
               new_async_socket = new FB_ASYNC_SOCKET();
               everything_linked_list.AddLast(new_async_socket.everything_node);
            }

            new_async_socket.ssl_certificate = ssl_certificate;

            // CurrentTcpCount is lowered again in FB_HTTP_CONNECTION.close.
            if (++FB_WEBSITE_STATS.CurrentTcpCount > FB_WEBSITE_STATS.PeakTcpCount)
               FB_WEBSITE_STATS.PeakTcpCount = FB_WEBSITE_STATS.CurrentTcpCount;

            FB_WEBSITE_STATS.TcpAccepted++;
         }


         new_async_socket.start_async_session(s);
      }


      /// <summary>
      /// A null argument means the existing socket is kept open for the next keep-alive request.
      /// </summary>
      public void start_async_session(Socket socket_if_start_of_session)
      {
         if (!shutting_down)
         {
            if (socket_if_start_of_session != null)
            {
               // This is the first connection on a new socket -- associate this socket with the HTTP connection

               socket = socket_if_start_of_session;
               // The connection object is built lazily by http_connection on the first completion,
               // from the new socket.
               http_con = null;
            }
            else if (http_con != null)
               // reuse the corresponding http connection object (reset everything)
               http_con.init_for_reuse();

            socket_error = SocketError.Success;

            // base receive timeout on last useful interaction (and not using the object)

            rcv_timeout = new HTTP_TIMEOUT(receive_timeout_msecs);

            lock (FB_WEBSITE_STATS.lock_object)
            {
               // The node is appended under the lock, and every entry uses the same timeout
               // length, so the list stays ordered by deadline; the timeout scan relies on this.
               async_rcv_linked_list.AddLast(node);
            }

            try
            {
               // ReceiveAsync returns false when it finished synchronously; then OnCompleted is
               // not raised and the completion has to be dispatched below.
               if (socket.ReceiveAsync(this))
                  return;
            }
            catch
            { }
         }

         // we fake out an IOCP completion -- here, the status determines and differentiates

         dispatch_completed_socket();
      }

      /*
       * Close the socket and return this async socket object to the free list
       * for reuse with another connection.
       */

      public void end_async_session()
      {
         // Called from FB_HTTP_CONNECTION.close after its streams are closed. Once the node is
         // back on the free list the instance can be handed to a new socket at any time, so no
         // field may be used after this.
         close_socket(this.socket);

         socket = null;
         http_con = null;

         lock (FB_WEBSITE_STATS.lock_object)
         {
            free_linked_list.AddLast(node);
         }
      }


      /*
       * The concept of a socket and an http connection were blended together.
       * Here, we have separated the notion of an HTTP connection from a socket;
       * the HTTP connection is created on first use.
       */

      public FB_HTTP_CONNECTION http_connection
      {
         get
         { 
            if (http_con == null)
               http_con = new FB_HTTP_CONNECTION(wsi, this);

            return http_con;
         }
      }


      /*
       * Check for activity.
       */

      static private void timeout_keep_alives_ep(HTTP_THREAD thread)
      {
         List<Socket> closables = null;

         do
         {
            try
            {
               if (thread.m_shutdown_event.WaitOne(1000 * 3, false))
                  // closed with shutdown event 
                  break;

               lock (FB_WEBSITE_STATS.lock_object)
               {
                  FB_ASYNC_SOCKET as_client;
                  while (async_rcv_linked_list.Count > 0)
                  {
                     as_client = (FB_ASYNC_SOCKET)async_rcv_linked_list.First.Value;

                     // The list is in deadline order, so the first entry that has not expired
                     // means no later entry has either.
                     if (!as_client.rcv_timeout.timeout())
                        break;

                     async_rcv_linked_list.RemoveFirst();

                     // timeout receive -- prepare socket for close (we are holding the lock at this time)

                     as_client.socket_error = SocketError.TimedOut;

                     Socket socket = as_client.socket;

                     // The socket is cleared under the lock so is_socket_connected reports false.
                     // Closing the socket then makes its pending receive complete, which leads to
                     // the session being processed and closed.
                     as_client.socket = null;

                     if (socket != null)
                     {
                        if (closables == null)
                           closables = new List<Socket>();

                        closables.Add(socket);
                     }
                  }
               }

               // close the timed out sockets outside the lock

               if (closables != null)
               {
                  foreach (Socket closable in closables)
                  {
                     try
                     {
                        closable.Close();
                     }
                     catch (Exception)
                     {
                     }
                  }

                  closables = null;
               }
            }
            catch (Exception e)
            {
               wsi.write_log("timeout_keep_alives_ep", "Exception: " + e.Message, FB_WEB_UTILS.str_to_dbg_xml(e.ToString()));

               // If this thread is gone, we are in trouble ('the apps will truly hang')

               Thread.Sleep(100);
            }

         } while (true);
      }

      /// <summary>
      /// Disconnects every socket, waits up to 500 x 10 ms = 5 s for CurrentTcpCount to reach 0,
      /// force-closes whatever is left, then stops the pool threads and disposes every instance.
      /// </summary>
      static public void shutdown()
      {
         // Set first so that rearmed sessions dispatch straight to close instead of waiting for
         // another receive.
         shutting_down = true;

         lock (FB_WEBSITE_STATS.lock_object)
         {
            foreach (FB_ASYNC_SOCKET fb_as in everything_linked_list)
            {
               try
               {
                  // force per socket close -- threads will find this out as IOCP activity
                  fb_as.socket.Disconnect(false);
               }
               catch
               {}
            }
         }

         for (int wait_count = 0; wait_count < 500; wait_count++)
         {
            lock (FB_WEBSITE_STATS.lock_object)
            {
               if (FB_WEBSITE_STATS.CurrentTcpCount == 0)
                  break;
            }

            Thread.Sleep(10);
         }

         lock (FB_WEBSITE_STATS.lock_object)
         {
            foreach (FB_ASYNC_SOCKET fb_as in everything_linked_list)
            {
               try
               {
                  // close sockets that do not respond quickly
                  close_socket(fb_as.socket);
               }
               catch
               {}
            }
         }

         if (thread_pool != null)
         {
            thread_pool.signal_all_threads_to_stop();
            thread_pool.close_all_events();
            thread_pool = null;
         }

         foreach (FB_ASYNC_SOCKET fb_as in everything_linked_list)
         {
            fb_as.Dispose();
         }
      }

      static private void close_socket(Socket socket)
      {
         if (socket != null)
         {
            // During shutdown the graceful Shutdown step is skipped and the socket is just closed.
            if (!shutting_down)
            {
                try
                {
                   // this can throw -- ignore it
                   socket.Shutdown(SocketShutdown.Both);
                }
                catch
                { }
            }

            try
            {
               socket.Close();
            }
            catch
            { }
         }
      }
   }

   /*
    * An HTTP keep-alive used to contain a socket session.
    */

   public class FB_HTTP_CONNECTION
   {
      public int local_port;
      public int remote_port;
      public int status_code;
      public string local_address = string.Empty;
      public string remote_address = string.Empty;
      public bool keep_alive = true;
      public string user_name = string.Empty;
      public string domain_name = string.Empty;
      public FB_HTTP_CONNECTION.NEW_OWNER new_owner = new FB_HTTP_CONNECTION.NEW_OWNER();
      public FB_WEB_SERVER_INTERFACE web_server;
      public FB_WEB_SITE web_site;
      public Stream network_stream;
      public FB_HTTP_STREAM_READER input_stream;
      public StreamWriter output_stream;
      public FB_ASYNC_SOCKET fb_as;
      public bool closed = false;
      public int id;
      static int next_id = 0;
      public FB_VIRTUAL_FOLDER virtual_folder;

      public SECURITY_SUPPORT_PROVIDER ssp = null;

      public FB_HTTP_CONNECTION(FB_WEB_SERVER_INTERFACE web_server, FB_ASYNC_SOCKET fb_as)
      {
         Socket s = null;

         try
         {
            this.fb_as = fb_as;

            s = fb_as.socket;

            IPEndPoint local = (IPEndPoint)s.LocalEndPoint;

            if (local != null && local.Address != null)
            {
               local_address = local.Address.ToString();
               local_port = local.Port;
            }
            else
            {
               // Loopback with port 0 is used when an endpoint is unavailable, so the address
               // fields are never empty for logging.
               local_address = "127.0.0.1";
               local_port = 0;
            }

            IPEndPoint remote = (IPEndPoint)s.RemoteEndPoint;

            if (remote != null && remote.Address != null)
            {
               remote_address = remote.Address.ToString();
               remote_port = remote.Port;
            }
            else
            {
               remote_address = "127.0.0.1";
               remote_port = 0;
            }

            this.web_server = web_server;
            this.web_site = web_server.web_site;


            // A blocking receive timeout, so synchronous stream reads on a worker thread cannot
            // wait forever.
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, FB_ASYNC_SOCKET.receive_timeout_msecs);

            if (fb_as.ssl_certificate == null)
            {
               // ownsSocket is false, so closing the stream leaves the socket to be closed by
               // end_async_session.
               network_stream = new NetworkStream(s, false);
            }
            else
            {
               network_stream = new SslStream(new NetworkStream(s, false), false);           
               ((SslStream)network_stream).AuthenticateAsServer(fb_as.ssl_certificate);
            }

            input_stream = new FB_HTTP_STREAM_READER(network_stream);
            output_stream = new StreamWriter(network_stream);

            id = Interlocked.Increment(ref next_id);

            if (web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_EXTENDED)
               FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Opened with {1}:{2}", null, id, remote_address, remote_port);
         }
         catch
         {
            // A partly built connection is closed, which also releases the socket, before the
            // exception reaches process_http_thread_ep.
            close();
            throw;
         }
      }

      /*
       * The HTTP connection object persists with continuing IP transactions.
       * The async IP layer is handled with a separate dedicated object. This
       * can serve to collect the HTTP layer state where there previously was
       * no single object with state tracking the HTTP layer at the TalriViaHTTP
       * server. Here, we reinitialize for a reused socket connection. This
       * resets state information tracking the things that may have been set
       * in prior HTTP transactions (that return and allow reuse of the connection
       * for another transaction.
       */

      internal void init_for_reuse()
      {
         // A fresh object per request: process() keeps the previous reference, so a takeover flag
         // set during one request cannot carry over to the next.
         new_owner = new FB_HTTP_CONNECTION.NEW_OWNER();
      }


      public void close()
      {
         // arbitrate who gets to do the closing of the socket

         lock (this)
         {
            if (!this.closed)
            {
               this.closed = true;
            }
            else
               return;
         }

         // web_server is still unset when the constructor failed early (e.g. on a timed-out socket)
         if (web_server != null && web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_EXTENDED)
            FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Closed", null, id);

         if (ssp != null)
         {
            ssp.free_security_support_provider();
            ssp = null;
         }

         try
         {
            // Flushing is attempted only while the socket is still usable; otherwise buffered
            // output is discarded.
            if(fb_as.is_socket_connected)
               output_stream.Flush();

            output_stream.Close();
         }
         catch { }
         finally
         {
            output_stream = null;
         }

         try
         {
            input_stream.br.Close();
         }
         catch { }
         finally
         {
            input_stream = null;
         }

         try
         {
            network_stream.Close();
         }
         catch { }
         finally
         {
            network_stream = null;
         }

         // Must come after the streams are closed, because it hands the socket object back for
         // reuse.
         fb_as.end_async_session();

         lock (FB_WEBSITE_STATS.lock_object)
         {
            // guard against the unsigned count wrapping below zero
            if (--FB_WEBSITE_STATS.CurrentTcpCount == uint.MaxValue)
               FB_WEBSITE_STATS.CurrentTcpCount = 0;
         }
      }


      public bool check_connected()
      {
         if (closed)
            return false;

         if (!fb_as.is_socket_connected)
         {
            // the connection is gone

            close();
            return false;
         }

         return true;
      }

      /// <summary>
      /// Runs one request per completion. The session either goes back to waiting for a receive, is
      /// handed to a module, or is closed.
      /// </summary>
      public void process()
      {
         Exception the_exception = null;

         try
         {
            if (fb_as.socket_error != SocketError.Success)
            {
               // A failed or timed-out receive is turned into an exception so that it goes through
               // the logging below before the close.
               the_exception = new SocketException((int)fb_as.socket_error);
            }
            else
            {
               // Captured before the request because the request may replace new_owner by rearming
               // the session.
               FB_HTTP_CONNECTION.NEW_OWNER old_owner = new_owner;

               FB_HTTP_REQUEST req = new FB_HTTP_REQUEST(this);

               req.process();

               // A module that took over the session owns it, so it is neither closed nor rearmed
               // here.
               if (old_owner.dispatched_module_has_taken_over_session)
               {
                  // a dispatched module now owns the connection and socket
                  // we should do nothing -- the dispatched object should be collecting traffic or already closed

                  if (web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_EXTENDED)
                     FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Dispatched module now owns the session", null, id);

                  return;
               }

               // check for existence of socket details
               if (check_connected())
               {
                  // The response must be fully written before the next receive is posted, or a
                  // client that has its reply could send again into unflushed output.
                  output_stream.Flush();

                  // if we are here -- we really do not have an exception and did a reasonable job -- we should respect the keep alive

                  if (keep_alive)
                  {
                     if (web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_EXTENDED)
                        FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Reusing keep-alive session", null, id);

                     // reuse the connection
                     fb_as.start_async_session(null);

                     return;
                  }
               }
            }

         }
         catch (Exception e)
         {
            the_exception = e;  
         }


         // IOException types tend to be lost connections and for some reason they
         // seem inordinately frequent making for a lot of noise in the debug channel.

         if (the_exception != null)
         {
            // determine if we want the message

            bool want_message = false;

            // At full log level every error is logged; otherwise IOExceptions and the listed
            // socket codes, found anywhere in the inner-exception chain, are not logged.
            if (web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_FULL)
               want_message = true;
            else if (!(the_exception is IOException))
            {
               want_message = true;

               // dropped TCP connections are routine -- suppress the socket errors
               // they raise, looking through the inner exceptions as well

               Exception E = the_exception;

               while (E != null)
               {
                  if (E is SocketException)
                  {
                     switch (((SocketException)E).ErrorCode)
                     {
                        case (int)SocketError.OperationAborted:   // 995
                        case (int)SocketError.Interrupted:        // 10004
                        case (int)SocketError.Shutdown:           // 10058
                        case (int)SocketError.TimedOut:           // 10060
                           want_message = false;
                           break;

                        case 10059:                               // too many references
                           break;
                     }

                     if (!want_message)
                        break;
                  }

                  E = E.InnerException;
               }
            }

            // TCP layer errors are a very noisy channel that is useful for determining
            // transitional connection problems with clients and not required in normal production mode.
            if (want_message)
               FB_WEB_UTILS.write_log_exception(web_server, "TCP Connection", string.Format("Process (Session #{0})", id), the_exception);
         }

         // Reached on any error, when keep-alive is off, or when the connection has dropped; close
         // is a no-op if already closed.
         close();
      }

      public void Write100Continue()
      {
         write_entire_response_from_string(100, null, null);
      }

      public void write_entire_response_from_string(int status_code, string extra_headers, string body)
      {
         this.status_code = status_code;

         try
         {
            // A null body is sent as an empty one with Content-Length: 0.
            if (body == null)
               body = string.Empty;

            send(make_response_headers(status_code, extra_headers, body.Length));

            if (body.Length > 0)
               send(body);
         }
         catch (SocketException)
         {
            // suppress tcp exceptions -- if the connection closed unexpectedly we have issues
            keep_alive = false;
         }
         catch (Exception e)
         {
            keep_alive = false;

            FB_WEB_UTILS.write_log_exception(web_server, "TCP Connection", string.Format("WriteEntireResponseFromString (Session #{0})", id), e);
         }
         finally
         {
            // Closes after the response whenever keep-alive was off on entry or was turned off by
            // a write failure.
            if (!keep_alive)
               close();
         }
      }

      public void write_error_and_close(int status_code)
      {
         write_error_and_close(status_code, null);
      }

      public void write_error_and_close(int status_code, string message)
      {
         string body = FB_HTTP_MESSAGES.format_error_message_body(web_server.server_name, web_server.version_string, status_code, String.Empty);

         if (message != null && message.Length > 0)
            body = body + "\r\n<!--\r\n" + message + "\r\n-->";

         // Set before the headers are built so that they carry Connection: close.
         keep_alive = false;

         write_entire_response_from_string(status_code, null, body);
      }

      /*
       * Used by file_transmission (assumes more data and does not post close)
       */

      public void write_headers(int status_code, string extra_headers)
      {
         this.status_code = status_code;

         send(make_response_headers(status_code, extra_headers, -1));
      }

      public string make_response_headers(int status_code, string moreHeaders, int contentLength)
      {
         StringBuilder sb = new StringBuilder(256);

         if (status_code == 200)
            sb.Append("HTTP/1.1 200 OK\r\n");
         else
            sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", status_code, (status_code == 401) ? "Access Denied" : HttpWorkerRequest.GetStatusDescription(status_code));

         sb.Append("Server: ");
         sb.Append(web_server.server_hdr_value);
         sb.Append("\r\n");

         sb.Append("Date: ");
         // The "R" format gives the RFC 1123 form that HTTP uses, such as "Sun, 06 Nov 1994
         // 08:49:37 GMT".
         sb.Append(DateTime.Now.ToUniversalTime().ToString("R", DateTimeFormatInfo.InvariantInfo));
         sb.Append("\r\n");

         if (contentLength >= 0)
         {
            sb.Append("Content-Length: ");
            sb.Append(contentLength);
            sb.Append("\r\n");
         }

         // moreHeaders must already end in CRLF for each line, since it is appended as given.
         if (moreHeaders != null)
            sb.Append(moreHeaders);

         if (!keep_alive)
            sb.Append("Connection: close\r\n");

         if (web_server.log_level >= ENUM_SERVER_LOG_LEVEL.SERVER_LOG_LEVEL_EXTENDED)
         {
            string str_headers = sb.ToString();
            // Drops the trailing CRLF and indents each header line for the log only; the returned
            // text is not changed.
            str_headers = str_headers.Substring(0, str_headers.Length - 2);
            str_headers = str_headers.Replace("\r\n", "\r\n\t");

            FB_WEB_UTILS.write_verbose_log(web_server, "TCP Connection", "Session #{0} response header:\r\n\t{1}", id, str_headers);
         }

         // The blank line that ends the header block.
         sb.Append("\r\n");
         
         return sb.ToString();
      }

      public void send(char[] data_chars, int offset, int length)
      {
         output_stream.Write(data_chars, offset, length);
      }

      public void send(byte[] data_bytes, int offset, int length)
      {
         // Text still buffered in the writer, such as headers, has to reach the stream before raw
         // bytes written straight to it.
         output_stream.Flush();

         network_stream.Write(data_bytes, offset, length);
      }

      public void send(byte[] data_bytes)
      {
         output_stream.Flush();

         network_stream.Write(data_bytes, 0, data_bytes.Length);
      }

      public void send(string data_str)
      {
         output_stream.Write(data_str);
      }

      /*
       * Inner objects used for identifying in the enclosing class to determine if a new thread
       * is occupied with this object.
       */

      public class NEW_OWNER
      {
         public bool dispatched_module_has_taken_over_session = false;
      }
   }


#endif
   /*
    * Read timeout tracking for reads that make no progress.
    */

   public struct FB_ACTIVE_READ_TIMEOUT
   {
      public HTTP_TIMEOUT to;

      public bool timeout(int bytes_read)
      {
         // timeout_ms of 0 means not armed; any progress disarms it.
         if(bytes_read != 0)
            to.timeout_ms = 0;
         else
         {
            // we have no bytes -- manage the timeout details

            if (to.timeout_ms == 0)
               to.reset(10000);
            else if(to.timeout())
              return true;

            // Keeps a run of empty reads from spinning the CPU.
            Thread.Sleep(10);
         }

         return false;
      }


      static public readonly Exception read_timeout_exception = get_read_timeout_exception();

      static public Exception get_read_timeout_exception()
      {
         return new Exception("Read timeout");
      }
   }

   /*
    * HTTP stream feeding from the socket.
    */

   public class FB_HTTP_STREAM_READER : MarshalByRefObject
   {
      public BinaryReader br;
      private FB_ACTIVE_READ_TIMEOUT art;
      private StringBuilder read_line_sb = new StringBuilder(256);

      internal FB_HTTP_STREAM_READER(Stream iStream)
      {
         br = new BinaryReader(iStream);
      }

      public byte[] read(int count)
      {
         byte[] bytes_read = new byte[count];
         int src = 0;

         while (true)
         {
            int b = br.Read(bytes_read, src, count);

            // Returns once the total bytes asked for have been counted.
            if ((count -= b) <= 0)
               break;

            if (art.timeout(b))
               throw FB_ACTIVE_READ_TIMEOUT.get_read_timeout_exception();

            src += b;
         }

         return bytes_read;
      }

      public string read_line()
      {
         read_line_sb.Length = 0;

         char c;

         // Lines end at LF; every CR is dropped, so both CRLF and bare LF endings work.
         while ((c = br.ReadChar()) != '\n')
         {
            if (c != '\r')
               read_line_sb.Append(c);
         }

         return read_line_sb.ToString();
      }
   }

   /*
    * HTTP TIMEOUT
    */

   public struct HTTP_TIMEOUT
   {
      private int timeout_start_ticks;

      public int timeout_ms;

      public HTTP_TIMEOUT(int timeout_ms)
      {
         timeout_start_ticks = Environment.TickCount & int.MaxValue;
         this.timeout_ms = timeout_ms;
      }

      public void reset(int timeout_ms)
      {
         timeout_start_ticks = Environment.TickCount & int.MaxValue;
         this.timeout_ms = timeout_ms;
      }

      public bool timeout()
      {
         // Example: start 0x7FFFFFF0, now 0x10; (0x10 - 0x7FFFFFF0) & int.MaxValue = 0x20, which
         // is 32 ms elapsed.
         return ((((Environment.TickCount & int.MaxValue) - timeout_start_ticks) & int.MaxValue) >= timeout_ms);
      }

      public int get_elapsed_ticks()
      {
         return (((Environment.TickCount & int.MaxValue) - timeout_start_ticks) & int.MaxValue);
      }
   }

#if HTTP_OLDER_GENERATION // repeats of FB_WEBSITE_STATS.cs and HTTP_THREAD.cs (README)
   /// <summary>
   /// All fields are read and written under lock_object.
   /// </summary>
   public class FB_WEBSITE_STATS
   {
      public static object lock_object = new object();
      public static uint CurrentThreadCount = 0;
      public static uint PeakThreadCount = 0;
      public static uint CurrentTcpCount = 0;
      public static uint PeakTcpCount = 0;
      public static uint TcpAccepted = 0;
      public static uint CurrentRequestCount = 0;
      public static uint PeakRequestCount = 0;
      public static uint RequestsProcessed = 0;
   }

   /*
    * The threaded entry/exit struct -- since the HTTP_THREAD
    * is only an internal component of the HTTP_THREAD_POOL object
    * these details are exposed.
    */

   // was struct -- must be class 12/23/2011
   class HTTP_THREAD
   {
      public delegate void THREAD_START(HTTP_THREAD thread);

      public THREAD_START m_thread_start;
      /// <summary>
      /// Set by HTTP_THREAD_POOL.start before the action event is signalled, so the woken thread
      /// sees the new values.
      /// </summary>
      public object m_start_data;

      public Thread m_thread; 
      public ManualResetEvent m_shutdown_event;
      public AutoResetEvent m_action_event;
      public string m_thread_name;

      public void open_events()
      {
         m_shutdown_event = new ManualResetEvent(false);
         m_action_event = new AutoResetEvent(false);
      }

      public void start_for_pool(ParameterizedThreadStart entry_point, int thread_stack_size)
      {
         m_thread = new Thread(entry_point, thread_stack_size);
         // A background thread does not keep the process alive.
         m_thread.IsBackground = true;
         m_thread.Name = m_thread_name;
         m_thread.Start(this);
      }

      public void stop()
      {
         try
         {
            if (m_shutdown_event != null && m_thread != null)
            {
               m_shutdown_event.Set();

               // wait 250 msecs for the thread to finish
               if (!m_thread.Join(250))
                  m_thread.Abort();
            }
         }
         catch
         { }

         m_thread = null;
      }

      public void close_events()
      {
         if (m_shutdown_event != null)
         {
            m_shutdown_event.Close();
            m_shutdown_event = null;
         }

         if (m_action_event != null)
         {
            m_action_event.Close();
            m_action_event = null;
         }
      }
   }


   // struct -- was struct-- must be class 12/23/2011
   class HTTP_THREAD_POOL
   {
      List<HTTP_THREAD> all_threads = new List<HTTP_THREAD>();
      Queue<HTTP_THREAD> free_list = new Queue<HTTP_THREAD>();
      uint next_thread_num;
      int thread_stack_size;

      public HTTP_THREAD_POOL(int thread_stack_size, int initial_thread_count)
      {
         this.thread_stack_size = thread_stack_size;

         int i = initial_thread_count;

         if (i > 0)
         {
            lock (this)
            {
               // Threads started with no work go straight to the free list; the loop below waits
               // until all of them are there.
               do { start(null, null); } while (--i > 0);
            }

            while (true)
            {
               Thread.Sleep(10);

               lock (this)
               {
                  if (free_list.Count >= initial_thread_count)
                     break;
               }
            }
         }
      }

      public HTTP_THREAD start(HTTP_THREAD.THREAD_START thread_start, object start_data)
      {
         HTTP_THREAD thread;
         bool new_thread = false;

         lock (this)
         {
            // Reuses an idle thread when one exists; otherwise the pool grows with no upper bound
            // here.
            if (free_list.Count > 0)
            {
               thread = free_list.Dequeue();
            }
            else
            {
               all_threads.Add(thread = new HTTP_THREAD());
               // Thread names are a hex counter, for example HTTPSVR_0, HTTPSVR_A.
               thread.m_thread_name = "HTTPSVR_" + next_thread_num.ToString("X");
               next_thread_num++;
               new_thread = true;
            }
         }

         thread.m_thread_start = thread_start;
         thread.m_start_data = start_data;

         if (!new_thread)
            thread.m_action_event.Set();
         else
         {
            thread.open_events();
            thread.start_for_pool(new ParameterizedThreadStart(thread_home_base), thread_stack_size);
         }

         return thread;
      }

      void thread_home_base(object obj)
      {
         // The thread runs its current job, returns itself to the free list, then waits. Index 0
         // of the wait array is the shutdown event, which ends the loop.
         HTTP_THREAD thread = (HTTP_THREAD)obj;

         WaitHandle[] wh = new WaitHandle[] { thread.m_shutdown_event, thread.m_action_event };

         do
         {
            try
            {
               if (thread.m_thread_start != null)
                  thread.m_thread_start(thread);
            }
            catch
            {
            }

            try
            {
               thread.m_thread_start = null;
               // Reset before the thread is queued, so a Set from the next start is not lost.
               thread.m_action_event.Reset();

               lock (this)
               {
                  free_list.Enqueue(thread);
               }
            }
            catch
            { }
         } while (WaitHandle.WaitAny(wh) != 0);
      }

      public void signal_all_threads_to_stop()
      {
         foreach (HTTP_THREAD thread in get_pooled_threads())
         {
            try
            {
               ManualResetEvent e;
               if((e = thread.m_shutdown_event) != null)
                   e.Set();
            }
            catch (Exception)
            { }
         }
      }


      public void close_all_events()
      {
         foreach (HTTP_THREAD thread in get_pooled_threads())
         {
            thread.stop();
            thread.close_events();
         }

         all_threads.Clear();
         free_list.Clear();
      }

      /// <summary>
      /// Returns a snapshot so that callers can work through the threads without holding the pool
      /// lock.
      /// </summary>
      HTTP_THREAD[] get_pooled_threads()
      {
         HTTP_THREAD[] the_threads;

         lock (this)
         {
            the_threads = all_threads.ToArray();
         }

         return the_threads;
      }
   }
#endif
}
