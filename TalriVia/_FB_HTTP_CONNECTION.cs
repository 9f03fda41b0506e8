/*
 * Serves one accepted TCP connection, over a plain NetworkStream or a TLS 1.2 SslStream, for the
 * asynchronous socket that owns it. On a pool thread, process() builds and runs one request and
 * updates the shared request counters. Afterward the connection either belongs to a module that
 * took it over, is re-armed for another asynchronous receive when keep-alive holds, or is closed.
 * Text output goes through a buffered StreamWriter, while raw bytes are written to the network
 * stream only after that writer is flushed, which keeps the bytes in order. close() runs at most
 * once, releases the streams and security provider, hands the socket back to the free list and
 * decrements the TCP count.
 */
using System;
using System.Threading;
using System.IO;

namespace TalriVia
{
    using System.Net.Sockets;
    using System.Net.Security;
    using System.Security.Authentication;

    public class _FB_HTTP_CONNECTION : FB_HTTP_CONNECTION
	{
		public FB_WEB_SERVER_INTERFACE web_server;
		public FB_WEB_SITE web_site;
		public FB_HTTP_STREAM_READER input_stream;
        /// <summary>
        /// Shared across all connections and advanced with Interlocked, so ids are unique across
        /// threads, starting at 1.
        /// </summary>
        private static int next_id;
        /// <summary>
        /// Counts close() calls; only the first one does any work, and any nonzero value means the
        /// connection is finished.
        /// </summary>
        private int closed_count;
        public int id;

        public string user_name = string.Empty;
        public string domain_name = string.Empty;

        public FB_VIRTUAL_FOLDER virtual_folder;
        public SECURITY_SUPPORT_PROVIDER ssp;
        /// <summary>
        /// Appended verbatim to every response header block until init_for_reuse clears it.
        /// </summary>
        public string cors_response_headers;

		public _FB_HTTP_CONNECTION(
            FB_WEB_SERVER_INTERFACE web_server,
            _FB_ASYNC_SOCKET fb_as)
		{
		    try
			{
                // Assigned first so that close(), called from the catch below, can still reach the
                // socket to end the session.
                this.fb_as = fb_as;
                Socket socket = fb_as.socket;

                // Retrieve these in one fell swoop as an optimisation
                System.Net.IPEndPoint local_end_point = (System.Net.IPEndPoint) socket.LocalEndPoint;
                if (local_end_point != null && local_end_point.Address != null)
                {
                    local_address = local_end_point.Address.ToString();
                    local_port = local_end_point.Port;
                }
                else
                {
                    local_address = "127.0.0.1";
                    local_port = 0;
                }

                System.Net.IPEndPoint remote_end_point = (System.Net.IPEndPoint) socket.RemoteEndPoint;
				if (remote_end_point != null && remote_end_point.Address != null)
				{
					remote_address = remote_end_point.Address.ToString();
					remote_port = remote_end_point.Port;
				}
				else
				{
					remote_address = "127.0.0.1";
					remote_port = 0;
				}

                this.web_server = web_server;
				web_site = web_server.web_site;

                // The receive timeout applies to the blocking reads the request makes on this
                // socket.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, _FB_ASYNC_SOCKET.receive_timeout_msecs);

                if (fb_as.ssl_certificate == null)
                {
                    network_stream = new NetworkStream(socket);
                }
                else
                {
                    try
                    {
                        // Server authentication with the configured certificate; no client
                        // certificate is asked for, only TLS 1.2 is allowed, and certificate
                        // revocation is not checked.
                        network_stream = new SslStream(new NetworkStream(socket));
                        ((SslStream)network_stream).AuthenticateAsServer(
                            fb_as.ssl_certificate,
                            false,
                            SslProtocols.Tls12,
                            false);
                    }
                    catch (Exception ex)
                    {
                        if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
                            FB_WEB_UTILS.write_log(web_server, "TCP Connection", "SSL exception: Session #{0}: {1}", ex.ToString(), id, ex.Message);
                        // Rethrown so the outer catch closes the connection and the failure
                        // reaches the caller.
                        throw;
                    }
                }
				// The reader and writer both wrap the same network stream, so closing them in
				// close() also affects it.
				input_stream = new FB_HTTP_STREAM_READER(network_stream);
				output_stream = new StreamWriter(network_stream);

				id = Interlocked.Increment(ref next_id);

                if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
					FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Opened with {1}:{2}", null, id, remote_address, remote_port);
			}
            catch
            {
                // Partly built connections are closed before rethrowing, so the socket goes back
                // to the free list and the TCP count is decremented.
                close();
                throw;
            }
		}

        internal void init_for_reuse()
        {
            // Keeps a keep-alive session from sending the previous request's CORS headers with the
            // next response.
            cors_response_headers = null;
        }

        public void close()
		{
            // Interlocked makes concurrent or repeated calls safe: only the caller that moves the
            // count from 0 to 1 continues.
            if (Interlocked.Increment(ref closed_count) > 1)
                return;

            if (web_server != null && web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
                FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Closed", null, id);

            if (ssp != null)
            {
                try
                {
                    ssp.free_security_support_provider();
                }
                catch {}
                finally
                {
                    ssp = null;
                }
            }

            // Each resource is released in its own try/finally and set to null, so one failure
            // cannot stop the later steps; buffered output is flushed only while the socket still
            // reports connected.
            try
            {
                if (fb_as.is_socket_connected)
                    output_stream.Flush();
                output_stream.Close();
            }
            catch {}
            finally
            {
                output_stream = null;
            }

            try
            {
                input_stream.br.Close();
            }
            catch {}
            finally
            {
                input_stream = null;
            }

            try
            {
                network_stream.Close();
            }
            catch {}
            finally
            {
                network_stream = null;
            }

            // Closes the socket and puts the async socket on the free list for reuse by a later
            // accept.
            fb_as.end_async_session();

            lock (FB_WEBSITE_STATS.lock_object)
            {
                // The counter is unsigned, so a decrement from 0 wraps to uint.MaxValue; that case
                // is set back to 0.
                if (--FB_WEBSITE_STATS.CurrentTcpCount == unchecked((uint)-1))
                    FB_WEBSITE_STATS.CurrentTcpCount = 0;
            }
        }

        public override void close_after_taking_over_http_connection()
        {
            try
            {
                // Used after a module that took over the connection finishes: with keep-alive the
                // same socket goes back to receiving and the connection is not closed.
                if (keep_alive)
                {
                    // This stuff has to be duplicated because we're about to sort of
                    // reincarnate this instance.
                    if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
                        FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Reusing keep-alive session", null, id);
                    output_stream.Flush();
                    fb_as.start_async_session(null);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Failures during reuse are logged under the usual rules and end in close().
                process_exception(ex);
            }

            close();
        }

        // Returns true if the session was reconnected.  Should be used only before checking for new
        // pipelined requests and before sending a response; it's purpose is to do the best effort
        // job of determine whether the session is gone before switching gears.
        public override bool check_connected()
        {
            // Despite the comment above, true means this connection has not been closed and its
            // socket still reports connected; a dead socket is closed here, so the streams must
            // not be used after a false result.
            if (closed_count != 0)
                return false;

            if (!fb_as.is_socket_connected)
            {
                close();
                return false;
            }

            return true;
        }

        public void process()
        {
            Exception excep = null;

            try
            {
                // An error recorded when the receive completed, such as TimedOut set by the
                // timeout thread, goes through the same logging and close path as any exception.
                if (fb_as.socket_error != SocketError.Success)
                    throw new SocketException((int)fb_as.socket_error);

                _FB_HTTP_REQUEST request = new _FB_HTTP_REQUEST(this);

                lock (FB_WEBSITE_STATS.lock_object)
                {
                    if (++FB_WEBSITE_STATS.CurrentRequestCount > FB_WEBSITE_STATS.PeakRequestCount)
                        FB_WEBSITE_STATS.PeakRequestCount = FB_WEBSITE_STATS.CurrentRequestCount;
                }

                try
                {
                    request.process();
                }
                finally
                {
                    // The finally keeps CurrentRequestCount balanced even when the request throws.
                    lock (FB_WEBSITE_STATS.lock_object)
                    {
                        --FB_WEBSITE_STATS.CurrentRequestCount;
                        ++FB_WEBSITE_STATS.RequestsProcessed;
                    }
                }

                // A module that owns the connection is now responsible for it, so nothing is
                // flushed or closed here.
                if (request.dispatched_module_took_over_http_connection)
                {
                    // If some other module set the flag to indicate that it will
                    // take over the connection, then we return without doing
                    // hardly anything at all.
                    if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
                        FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Dispatched module now owns the session", null, id);
                    return;
                }
                else
                {
                    // Otherwise we flush everything to the network and determine what
                    // to do with the connection (close or reuse).
                    if (check_connected())
                    {
                        output_stream.Flush();

                        // Keep-alive re-arms the receive and returns without closing; any other
                        // path falls through to close(), which does nothing further if
                        // check_connected already closed.
                        if (keep_alive) {
                            if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
                                FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} Reusing keep-alive session", null, id);
                            fb_as.start_async_session(null);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                excep = ex;
            }

            if (excep != null)
                process_exception(excep);
            close();
        }

        private void process_exception(Exception excep)
        {
            try
            {
                // If this exception takes the session down, we either log it or not depending upon
                // the log level in effect.  If it's not an instance of some "perfectly normal network
                // error" type exception type we write out everything, including the stack trace.
                bool log_this_excep = web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.info ;
                // At info level or above every exception is logged; below it, IOExceptions are not
                // logged, and other exceptions are logged unless a SocketException in the
                // inner-exception chain carries one of the listed codes.
                if (!log_this_excep && !(excep is IOException))
                {
                    log_this_excep = true;
                    for (Exception e = excep; e != null; e = e.InnerException)
                    {
                        if (e is SocketException)
                        {
                            switch (((SocketException)e).ErrorCode)
                            {
                                case 995:
                                case 10004:
                                case 10058:
                                case 10060:
                                    log_this_excep = false;
                                    break;
                                // This code leaves the flag set, so the chain is searched further.
                                case 10059:
                                    break;
                            }
                            if (!log_this_excep) break;
                        }
                    }
                }

                if (log_this_excep)
                    FB_WEB_UTILS.write_log_exception(web_server, "TCP Connection", string.Format("Process (Session #{0})", id), excep);
            }
            catch
            {
                // This can't be allowed to take us down for any reason.  We are being as tough
                // as possible to ensure that the server always stays running, and this is a prime
                // candidate for the reset of a hard-to-find DoS attack bug...
            }
        }

        public void Write100Continue()
        {
            // Sends a 100 status with Content-Length 0 and no body; like any whole response, this
            // closes the connection if keep_alive is false.
            write_entire_response_from_string(100, null, null);
        }

        // This writes the entire response from a single string all at once.
        public void write_entire_response_from_string(int status_code, string extra_headers, string body)
        {
            this.status_code = status_code;

            try
            {
                // A null body is sent as an empty one, so the header then says Content-Length: 0.
                if (body == null)
                    body = string.Empty;

                send(make_response_headers(status_code, null, extra_headers, body.Length));

                if (body.Length > 0)
                    send(body);
            }
            catch (SocketException)
            {
                // Socket errors only stop keep-alive; other exceptions are also logged.
                keep_alive = false;
            }
            catch (Exception ex)
            {
                // We set the connection to close only upon an exception being thrown
                keep_alive = false;

                FB_WEB_UTILS.write_log_exception(web_server, "TCP Connection", string.Format("WriteEntireResponseFromString (Session #{0})", id), ex);
            }
            finally
            {
                // And we then close the connection unless it is kept alive.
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
            string r_buffer = FB_HTTP_MESSAGES.format_error_message_body(web_server.server_name, web_server.version_string, status_code, "");

            if (message != null && message.Length > 0)
            {
                // Extra detail is appended inside an HTML comment; for message "x" the body ends
                // with "\r\n<!--\r\nx\r\n-->".
                r_buffer = r_buffer + "\r\n<!--\r\n" + message + "\r\n-->";
            }

            // Cleared before writing, so the header carries Connection: close and the finally in
            // write_entire_response_from_string closes the connection.
            keep_alive = false;

            write_entire_response_from_string(status_code, null, r_buffer);
        }

        public void write_headers(int status_code, string extra_headers)
        {
            this.status_code = status_code;
            // A length of -1 leaves out Content-Length; the caller sends the body afterward.
            send(make_response_headers(status_code, null, extra_headers, -1));
        }

        public void write_headers(int status_code, string status_str, string extra_headers)
        {
            this.status_code = status_code;
            send(make_response_headers(status_code, status_str, extra_headers, -1));
        }

        public override string make_response_headers(int status_code, string moreHeaders, int contentLength)
        {
            return make_response_headers(status_code, null, moreHeaders, contentLength);
        }

        public override string make_response_headers(int status_code, string status_str, string moreHeaders, int contentLength)
        {
            System.Text.StringBuilder result = new System.Text.StringBuilder(256);

            if (status_str != null)
            {
                result.AppendFormat("HTTP/1.1 {0} {1}\r\n", status_code, status_str);
            }
            else if (status_code == 200)
            {
                result.Append("HTTP/1.1 200 OK\r\n");
            }
            else
            {
                // Without a status text, 200 is "OK", 401 is "Access Denied", and other codes use
                // the framework description, for example "HTTP/1.1 404 Not Found".
                result.AppendFormat("HTTP/1.1 {0} {1}\r\n", status_code, status_code == 401 ? "Access Denied" : System.Web.HttpWorkerRequest.GetStatusDescription(status_code));
            }

            result.Append("Server: ");
            result.Append(web_server.server_hdr_value);

            result.Append("\r\nDate: ");
            // The "R" format with invariant culture gives the RFC 1123 date form that HTTP uses.
            result.Append(DateTime.UtcNow.ToString("R", System.Globalization.DateTimeFormatInfo.InvariantInfo));

            if (contentLength >= 0)
            {
                result.Append("\r\nContent-Length: ");
                result.Append(contentLength);
            }
            result.Append("\r\n");

            // moreHeaders and cors_response_headers are copied as they are, so each header in them
            // must already end with CRLF.
            if (moreHeaders != null)
                result.Append(moreHeaders);

            if (cors_response_headers != null)
                result.Append(cors_response_headers);

            if (!keep_alive)
                result.Append("Connection: close\r\n");

            if (web_server.log_level >= FB_WEB_SERVER_INTERFACE.FB_WEB_LOG_LEVEL.verbose)
            {
                // The log copy leaves out the last CRLF and indents each following header with a
                // tab; the blank line that ends the header block is added only afterward.
                string s = result.ToString().Substring(0, result.Length - 2).Replace("\r\n", "\r\n\t");
                FB_WEB_UTILS.write_verbose_log(web_server, "TCP Connection", "Session #{0} response header:\r\n\t{1}", id, s);
            }

            result.Append("\r\n");

            return result.ToString();
        }

        public override void send(char[] data_chars, int offset, int length)
        {
            output_stream.Write(data_chars, offset, length);
        }
        public override void send(byte[] data_bytes, int offset, int length)
        {
            // Text waiting in the StreamWriter is flushed first so it reaches the network before
            // these bytes.
            output_stream.Flush();
            network_stream.Write(data_bytes, offset, length);
        }
        public override void send(byte[] data_bytes)
        {
            output_stream.Flush();
            network_stream.Write(data_bytes, 0, data_bytes.Length);
        }
        public override void send(string data_str)
        {
            output_stream.Write(data_str);
        }

	}
}
