using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace TalriVia
{
    // The bases of the socket, connection and request classes: _FB_ASYNC_SOCKET,
    // _FB_HTTP_CONNECTION and _FB_HTTP_REQUEST fill them in.

    public abstract class FB_ASYNC_SOCKET : SocketAsyncEventArgs
    {
        public Socket socket;
        public X509Certificate ssl_certificate;

        // A receive that the peer's close completed (the socket readable with nothing to read) is
        // no request: it reads as Shutdown, on which process() ends the connection without one.
        public SocketError socket_error
        {
            get { return last_socket_error; }
            // Poll with a zero timeout doesn't block. Only Success is rewritten; every other error
            // is stored as given.
            set { last_socket_error = (value == SocketError.Success && socket != null && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0) ? SocketError.Shutdown : value; }
        }
        private SocketError last_socket_error;

        public abstract bool is_socket_connected { get; }

        public abstract void start_async_session(Socket socket_if_start_of_session);

        public abstract void end_async_session();
    }

    public abstract class FB_HTTP_CONNECTION
    {
        public string local_address = string.Empty;
        public string remote_address = string.Empty;
        public int local_port;
        public int remote_port;
        public int status_code;
        public bool keep_alive = true;
        public Stream network_stream;
        public StreamWriter output_stream;
        public FB_ASYNC_SOCKET fb_as;

        public abstract void close_after_taking_over_http_connection();

        public abstract bool check_connected();

        public abstract string make_response_headers(int status_code, string moreHeaders, int contentLength);

        public abstract string make_response_headers(int status_code, string status_str, string moreHeaders, int contentLength);

        public abstract void send(char[] data_chars, int offset, int length);

        public abstract void send(byte[] data_bytes, int offset, int length);

        public abstract void send(byte[] data_bytes);

        public abstract void send(string data_str);
    }

    [Flags]
    public enum HTTP_VERB
    {
        /// <summary>
        /// Powers of two, so a set of verbs fits in one value.
        /// </summary>
        HTTP_GET = 0x01,
        HTTP_POST = 0x02,
        HTTP_HEAD = 0x04,
        HTTP_PUT = 0x08,
        HTTP_DELETE = 0x10,
        HTTP_OPTIONS = 0x20,
    }

    public abstract class FB_HTTP_REQUEST
    {
        public FB_HTTP_CONNECTION http_connection;
        public FB_HTTP_STREAM_READER input_stream;

        public string request_line;
        public string http_verb_name;
        public HTTP_VERB http_verb;
        public string raw_url;
        public string http_version;
        public string uri_path;
        public string query_string;
        public int content_length;

        // Header names and values in turn; header_indexes holds, for each pair, its
        // HttpWorkerRequest known-header index or -1.
        public List<string> header_pairs;
        public List<int> header_indexes;

        public string header_authorization;
        public string header_connection;
        public string header_origin;
        public string header_x_rcon;
        public int header_x_rzone;

        // Set by a module that finishes the connection itself.
        public bool dispatched_module_took_over_http_connection;

        public abstract string get_known_header_value(int known_index);

        public abstract string get_unknown_header_value(string name);

        public abstract string get_any_header_value(string name);

        // The headers as the ASP.NET worker request and DISPATCH_INFO take them.
        public string[] known_request_headers
        {
            get
            {
                // Indexed by known-header index; slots for headers the request didn't send stay
                // null.
                string[] known = new string[HttpWorkerRequest.RequestHeaderMaximum];
                for (int i = 0; header_indexes != null && i < header_indexes.Count; i++)
                {
                    if (header_indexes[i] >= 0)
                        known[header_indexes[i]] = header_pairs[i * 2 + 1];
                }
                return known;
            }
        }

        public string[][] unknown_request_headers
        {
            get
            {
                List<string[]> unknown = new List<string[]>();
                // Null header_indexes gives an empty array rather than null.
                for (int i = 0; header_indexes != null && i < header_indexes.Count; i++)
                {
                    if (header_indexes[i] < 0)
                        unknown.Add(new string[] { header_pairs[i * 2], header_pairs[i * 2 + 1] });
                }
                return unknown.ToArray();
            }
        }

        public byte[] query_string_raw_bytes
        {
            // A null query string gives an empty array.
            get { return System.Text.Encoding.UTF8.GetBytes(query_string ?? string.Empty); }
        }
    }

    // A deadline on the tick count, which wraps like Environment.TickCount & int.MaxValue.
    public struct TICK_TIMEOUT
    {
        private readonly int start_ticks;
        private readonly int timeout_ms;

        public TICK_TIMEOUT(int timeout_ms)
        {
            start_ticks = current_tick_count;
            this.timeout_ms = timeout_ms;
        }

        public static int current_tick_count
        {
            // Masking off the sign bit keeps the count in 0..int.MaxValue, so it wraps to 0
            // instead of going negative.
            get { return Environment.TickCount & int.MaxValue; }
        }

        public bool timeout(int now_tick_count)
        {
            // The masked difference stays right across a wrap: a start of 2147483640 and a now of
            // 10 give 18 ms. This holds for spans under int.MaxValue ms (about 24.8 days). A
            // timeout_ms of 0 or less is always due.
            return ((now_tick_count - start_ticks) & int.MaxValue) >= timeout_ms;
        }
    }
}
