using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// The HTTP server of HTTP_SERVICE. It listens on the configured ports and hands each socket
    /// to _FB_ASYNC_SOCKET; the connection and request classes serve the web site (static files,
    /// listings, ASP.NET apps, external processors) and pass the server's own API requests back
    /// here: HttpService.api, casxml.api and MIMEService.api, or any path with a ?_t= (or
    /// ?target=) naming one of them.
    /// An HttpService packet is an element holding the caller's UserName and Password (F="2" for
    /// the PW2 form), then a service element, e.g.
    /// &lt;HttpService&gt;&lt;EventLogService&gt;&lt;QueryLogs/&gt;&lt;/EventLogService&gt;&lt;/HttpService&gt;.
    /// The service element goes to the internal service of its name or else to the loader
    /// interface "&lt;name&gt;Dispatch", and its reply is written inside the reply's HttpService
    /// element, before the packet's Status and StatusNum.
    /// </summary>
    public class WEB_SERVER : FB_WEB_SERVER_INTERFACE
    {
        /// <summary>
        /// Which server API a request names; NONE leaves the request to the web site.
        /// </summary>
        public enum API_TARGET_TYPE
        {
            NONE,
            HTTPSERVICE,
            CASXML,
            MIMESERVICE,
        }

        public static readonly Encoding utf8_without_bom = new UTF8Encoding(false);
        public static readonly string _version_string = "HttpService/1.0";

        public HTTP_SERVER_CONFIG config;
        internal TEMP_FILE_QUEUE tfq;
        internal HTTP_SVC_EVENT_LOG Log;

        public string ServerUrl = string.Empty;
        public string ServerSslUrl = string.Empty;
        public string ServerHostName = string.Empty;
        public string ServerIp4Address = string.Empty;

        EVENT_LOG_SERVICE_API log_svc;
        USER_LIST_PROVIDER user_list_provider;
        GUEST_SERVICE guest_service;
        SQL_SERVICE_DLL_API sql_service;
        readonly List<Socket> listeners = new List<Socket>();
        bool async_sockets_started;
        volatile bool stopping;

        const string API_PATH = "HttpService.api";

        public FB_ERROR Start(XmlDocument cfg_xml_doc)
        {
            try
            {
                XmlNode cfg_node = cfg_xml_doc.DocumentElement.SelectSingleNode("HttpService");
                if (cfg_node == null)
                    return new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MISSING_CONFIG_ENTRY, "HttpService");

                config = HTTP_SERVER_CONFIG.read_http_server_config(cfg_node);
                log_level = config.log_level;
                server_name = config.server_name;
                server_hdr_value = config.server_hdr_value;
                version_string = _version_string;
                web_site = config.web_site;

                // The overlay's event log service, or one of our own when started without it
                FB_ERROR fb_error = null;
                // When there is no overlay service and creating our own fails, Start returns
                // before any listener or thread exists.
                log_svc = HTTP_INIT_OVERLAY.log_svc ?? EVENT_LOG_SERVICE_API.new_event_log_service(null, out fb_error);
                if (fb_error != null)
                    return fb_error;
                Log = new HTTP_SVC_EVENT_LOG(log_svc, "HttpService");
                Log.LogLevel = (Utils.LogLevels)config.log_level;
                Log.Open();

                // Relative paths of the config are taken from the program's folder
                string temp_path = string.IsNullOrEmpty(config.temp_path)
                    ? Path.Combine(Path.GetTempPath(), "HttpService")
                    : Path.Combine(FB_PATH.fb_utils_dir_name, config.temp_path);
                // CreateDirectory does nothing when the folder already exists, so a restart reuses
                // it.
                Directory.CreateDirectory(temp_path);
                tfq = new TEMP_FILE_QUEUE(temp_path, config.temp_in_memory);

                user_list_provider = config.no_user_lookup
                    ? (USER_LIST_PROVIDER)new LOGON_WITH_NO_ACCOUNT_LOOKUP()
                    : new LOGON_WITH_USER_SERVICE();
                guest_service = new GUEST_SERVICE(Log, user_list_provider);
                if (config.sql_service)
                {
                    sql_service = new SQL_SERVICE_DLL_API();
                    // The FB_EXCEPTION reaches the catch below, which returns its error unchanged
                    // after Stop.
                    if ((fb_error = sql_service.open(Log, null)) != null)
                        throw new FB_EXCEPTION(fb_error);
                }

                // The web site is set up before any port opens, so no request can reach it
                // uninitialised.
                web_site.init(this);

                // Cleared so the accept loops of a server started again after Stop keep running.
                stopping = false;
                // Must come before listen: an accept thread hands each socket to _FB_ASYNC_SOCKET
                // as soon as it arrives.
                _FB_ASYNC_SOCKET.init(this, config.thread_stack_size, config.max_thread_count, config.initial_thread_count, config.receive_timeout_msecs);
                async_sockets_started = true;

                // The bound port is written back, so a configured port of 0 shows in ServerUrl as
                // the port the system chose.
                config.server_port = listen(IPAddress.Any, config.server_port, null);
                if (config.server_ssl_port > 0)
                    config.server_ssl_port = listen(IPAddress.Any, config.server_ssl_port, load_ssl_certificate());

                ServerHostName = Dns.GetHostName();
                ServerIp4Address = get_host_ip4_address();
                ServerUrl = "http://" + ServerHostName + ":" + config.server_port + "/" + API_PATH;
                if (config.server_ssl_port > 0)
                    ServerSslUrl = "https://" + ServerHostName + ":" + config.server_ssl_port + "/" + API_PATH;

                Log.WriteEvent("Start", "Listening at " + ServerUrl + (ServerSslUrl.Length > 0 ? " and " + ServerSslUrl : string.Empty), null);
                return null;
            }
            catch (Exception e)
            {
                FB_ERROR fb_error;
                if (e is FB_EXCEPTION)
                {
                    fb_error = ((FB_EXCEPTION)e).fb_error;
                }
                else
                {
                    fb_error = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.LOAD_FAILED, e.Message);
                    fb_error.detailed_error_message = e.ToString();
                }
                // Stop checks each part for itself, so it undoes only what Start got through.
                Stop();
                return fb_error;
            }
        }

        public void Stop()
        {
            // Set first, so accept threads whose listener is closed below leave their loop instead
            // of retrying.
            stopping = true;
            // Same lock as listen, which adds listeners from Start.
            lock (listeners)
            {
                foreach (Socket listener in listeners)
                {
                    // A failing Close is ignored so the remaining listeners still close.
                    try { listener.Close(); }
                    catch { }
                }
                listeners.Clear();
            }

            if (async_sockets_started)
            {
                // After the listeners close, so no new socket is handed over during shutdown.
                _FB_ASYNC_SOCKET.shutdown();
                async_sockets_started = false;
            }

            if (web_site != null)
                web_site.stop_web_apps();

            if (sql_service != null)
            {
                sql_service.close();
                sql_service = null;
            }

            if (user_list_provider != null)
            {
                user_list_provider.Dispose();
                user_list_provider = null;
            }

            // The log closes last, so the steps above can still write to it.
            if (Log != null)
            {
                Log.WriteEvent("Stop", "Stopped", null);
                Log.Close();
            }
        }

        // Binds and starts accepting; returns the port bound (the system's pick for port 0).
        int listen(IPAddress address, int port, X509Certificate ssl_certificate)
        {
            Socket listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(address, port));
                // Up to 128 connections may wait to be accepted.
                listener.Listen(128);
            }
            catch (SocketException e)
            {
                // The socket is closed so a failed bind leaves no open handle.
                listener.Close();
                FB_EXCEPTION.throw_fb_exception(HTTP_SERVICE_MSG_CLASS.LISTEN_FAILED, port.ToString(), e.Message);
            }

            lock (listeners)
                listeners.Add(listener);

            Thread accept_thread = new Thread(() => accept_ep(listener, ssl_certificate));
            // A background thread never keeps the process alive on its own.
            accept_thread.IsBackground = true;
            accept_thread.Name = "HttpService accept " + port;
            accept_thread.Start();

            // For port 0 this is the port the system assigned.
            return ((IPEndPoint)listener.LocalEndPoint).Port;
        }

        void accept_ep(Socket listener, X509Certificate ssl_certificate)
        {
            while (!stopping)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception e)
                {
                    // Closing the listener in Stop makes Accept throw; any other failure is
                    // retried.
                    if (stopping || e is ObjectDisposedException)
                        break;
                    continue;
                }

                try
                {
                    // ssl_certificate is null for the plain HTTP port.
                    _FB_ASYNC_SOCKET.start_async_rcv_for_new_socket(socket, ssl_certificate);
                }
                catch (Exception e)
                {
                    FB_WEB_UTILS.write_log_exception(this, "TCP Connection", "Accept", e);
                    // A socket that could not be handed over is closed here, as nothing else holds
                    // it.
                    socket.Close();
                }
            }
        }

        // From the certificate file when one is named, else from the computer's store by subject.
        X509Certificate load_ssl_certificate()
        {
            // The name shown in the error: the file when one is configured, otherwise the subject.
            string name = string.IsNullOrEmpty(config.ssl_cert_filename) ? config.ssl_cert_subject : config.ssl_cert_filename;
            try
            {
                if (!string.IsNullOrEmpty(config.ssl_cert_filename))
                    return new X509Certificate2(Path.Combine(FB_PATH.fb_utils_dir_name, config.ssl_cert_filename), config.ssl_cert_password);

                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // validOnly is false, so a certificate matches whether or not it validates;
                    // the first match is used.
                    X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindBySubjectName, config.ssl_cert_subject, false);
                    if (found.Count > 0)
                        return found[0];
                }
                finally
                {
                    store.Close();
                }
                // Caught below and reported as SSL_CERTIFICATE_ERROR like every other failure
                // here.
                throw new Exception("not in the computer's certificate store");
            }
            catch (Exception e)
            {
                // Every failure, file or store, leaves Start with an SSL_CERTIFICATE_ERROR naming
                // the certificate.
                throw new FB_EXCEPTION(new FB_ERROR(HTTP_SERVICE_MSG_CLASS.SSL_CERTIFICATE_ERROR, name, e.Message));
            }
        }

        static string get_host_ip4_address()
        {
            try
            {
                foreach (IPAddress a in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork)
                        return a.ToString();
                }
            }
            catch { }
            return IPAddress.Loopback.ToString();
        }

        public override void write_log(string process, string message, string debug)
        {
            // Read once, so the null check and the call see the same object; this can run before
            // Start sets Log.
            HTTP_SVC_EVENT_LOG log = Log;
            if (log != null)
                log.WriteEvent(process, message, debug);
        }

        static API_TARGET_TYPE api_target_type(string name)
        {
            // Case-insensitive; "ns_mime" is another name for the MIME service.
            switch (name.ToLowerInvariant())
            {
                case "httpservice":
                    return API_TARGET_TYPE.HTTPSERVICE;
                case "casxml":
                    return API_TARGET_TYPE.CASXML;
                case "mimeservice":
                case "ns_mime":
                    return API_TARGET_TYPE.MIMESERVICE;
            }
            return API_TARGET_TYPE.NONE;
        }

        public override bool process_http_request_pre(_FB_HTTP_REQUEST request, out FB_HTTP_REQUEST_PRE pre)
        {
            pre = new FB_HTTP_REQUEST_PRE();

            string file_name = HTTP_SERVICE.GetURLFileName(request.uri_path);
            // "casxml.api" loses its last 4 characters, ".api", and becomes "casxml".
            if (file_name != null && file_name.EndsWith(".api", StringComparison.OrdinalIgnoreCase))
                pre.api_tt = api_target_type(file_name.Substring(0, file_name.Length - 4));

            // The query is looked at only when the path names no API; "_t" wins over "target".
            if (pre.api_tt == API_TARGET_TYPE.NONE && request.query_string != null)
            {
                NameValueCollection query = HttpUtility.ParseQueryString(request.query_string);
                string target = query["_t"] ?? query["target"];
                if (target != null)
                    pre.api_tt = api_target_type(target);
            }

            // True claims the request for process_http_request; false leaves it to the web site.
            return pre.api_tt != API_TARGET_TYPE.NONE;
        }

        public override bool process_http_request(_FB_HTTP_REQUEST request, ref FB_HTTP_REQUEST_PRE pre)
        {
            if (pre.api_tt == API_TARGET_TYPE.NONE)
                return false;

            _FB_HTTP_CONNECTION http_con = request._http_connection;

            // A browser's CORS preflight: the folder's CORS headers go out with the answer
            if (request.http_verb == HTTP_VERB.HTTP_OPTIONS)
            {
                http_con.write_entire_response_from_string(200, null, null);
                return true;
            }
            if (request.http_verb != HTTP_VERB.HTTP_POST)
            {
                // Anything but OPTIONS and POST gets 405 and the connection is closed.
                http_con.write_error_and_close(405);
                return true;
            }

            // The interim 100 reply is flushed so a waiting client sends its body before the read
            // below blocks for it.
            if (http_con.keep_alive &&
                "100-continue".Equals(request.get_any_header_value("Expect"), StringComparison.OrdinalIgnoreCase))
            {
                http_con.Write100Continue();
                http_con.output_stream.Flush();
            }

            // From here on the dispatch ends the connection's request with di.http.close()
            request.dispatched_module_took_over_http_connection = true;
            _DISPATCH_INFO di = new _DISPATCH_INFO(this, request, http_con, pre.api_tt);
            try
            {
                if (pre.api_tt == API_TARGET_TYPE.CASXML)
                    process_cas_request(di, request, http_con);
                else
                    process_api_request(di, request, http_con, pre.api_tt == API_TARGET_TYPE.MIMESERVICE);
            }
            catch (Exception e)
            {
                FB_WEB_UTILS.write_log_exception(this, "HttpService", string.Format("Session #{0} {1}", http_con.id, request.raw_url), e);
                // false, as after a failure the body may be only partly read.
                di.http.close(false);
            }
            return true;
        }

        // Reads an HttpService packet (an XML body, an x-XmlBin body or a MIME form post),
        // dispatches it and answers it.
        void process_api_request(_DISPATCH_INFO di, _FB_HTTP_REQUEST request, _FB_HTTP_CONNECTION http_con, bool mime_post)
        {
            FB_ERROR status = null;
            bool request_read = false;
            MIMEPostDecode mime = null;
            XmlTextReader xml_input = null;

            // The response is started before the body is read, so a read failure can still be
            // answered as a status.
            XmlTextWriter xml_output = di.http.start_response();
            if (xml_output == null)
                throw TEMP_FILE_QUEUE.get_create_temp_failure_exception();

            try
            {
                string x_xmlbin = request.get_unknown_header_value(XMLBIN.x_xmlbin_header);
                string service_name = null;

                if (mime_post)
                {
                    // The form becomes <ServiceName><Function>...</Function></ServiceName>
                    mime = new MIMEPostDecode();
                    // The decoded form is built in memory and read back from its start.
                    MemoryStream ms = new MemoryStream();
                    mime.decode(http_con.input_stream, request.content_length, tfq, ms);
                    ms.Position = 0;
                    xml_input = new XmlTextReader(ms);
                    service_name = mime.ServiceName;
                }
                else if (x_xmlbin != null)
                {
                    XMLBIN_RECEIVE xmlbin = XMLBIN.parse_x_xmlbin(x_xmlbin);
                    if (xmlbin == null)
                        throw new Exception("Bad " + XMLBIN.x_xmlbin_header + " header: " + x_xmlbin);
                    // The read is held to content_length so it cannot run into the next request on
                    // the connection.
                    if (!xmlbin.stream_to_doc(new FB_HTTP_LIMIT_READ_STREAM(http_con.input_stream.br.BaseStream, request.content_length)))
                        throw new Exception(xmlbin.last_error_str);
                    di.xmlbin_receive = xmlbin;
                    // The same XMLBIN_SEND serves di and di.http, so binary parts the service adds
                    // go out with the reply.
                    di.xmlbin_send = di.http.xmlbin_send = new XMLBIN_SEND();
                    xml_input = new XmlTextReader(new StringReader(xmlbin.OuterXml));
                }
                else
                {
                    // The whole body is copied into a temp stream before parsing, so the parser
                    // cannot read past content_length on the connection.
                    if (!tfq.create_tmp_files(request.content_length, true, out di._http.request_tfi))
                        throw TEMP_FILE_QUEUE.get_create_temp_failure_exception();
                    Stream body = di._http.request_tfi.request.stream;
                    read_body(http_con, request.content_length, body);
                    body.Position = 0;
                    xml_input = new XmlTextReader(body);
                }
                // Set only once the whole body is consumed; a failure before this leaves the
                // connection unfit for reuse.
                request_read = true;

                // Exceptions from the read or the dispatch become INVALID_REQUEST with the
                // exception's text.
                status = Dispatch(di, xml_input, xml_output, service_name);
            }
            catch (Exception e)
            {
                status = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.INVALID_REQUEST, e.Message);
                status.detailed_error_message = e.ToString();
            }

            try
            {
                if (di.http.take_over_session)
                    return;     // the service ends the request itself

                // Only a MIME form post redirects: to its success URL when the status is null,
                // else to its error URL.
                string redirect_url = mime == null ? null : (status == null ? mime.SuccessUrl : mime.ErrorUrl);
                if (!string.IsNullOrEmpty(redirect_url))
                {
                    http_con.write_entire_response_from_string(302, "Location: " + redirect_url + "\r\n", null);
                    // Flushed only while the client is still connected.
                    if (http_con.check_connected())
                        http_con.output_stream.Flush();
                }
                else if (!di.dont_write_response)
                {
                    if (status == null)
                        di.http.send_response();
                    else
                        di.http.send_response(status.error_message, status.error_number.ToString());
                }

                // What is left of an unread body would be taken for the next request
                di.http.close(request_read && !di.dont_write_response);
            }
            finally
            {
                if (xml_input != null)
                    xml_input.Close();
                if (mime != null)
                    mime.Dispose();
                if (di._http.request_tfi.opened)
                    tfq.close_temp_files(ref di._http.request_tfi, config.keep_temp_files || Log.LogDebug);
            }
        }

        // casxml.api: the body goes as it is to the designated CAS server, whose output is the reply.
        void process_cas_request(_DISPATCH_INFO di, _FB_HTTP_REQUEST request, _FB_HTTP_CONNECTION http_con)
        {
            // Read once into a local so the check and the call use the same processor.
            DESIGNATED_CAS_SERVER.PROCESSOR processor = DESIGNATED_CAS_SERVER.processor;
            if (processor == null)
            {
                // No CAS server: 503, and the request ends without the body being read.
                http_con.write_error_and_close(503);
                di.http.close(false);
                return;
            }

            TMP_FILE_INFO tfi;
            if (!tfq.create_tmp_files(request.content_length, true, out tfi))
                throw TEMP_FILE_QUEUE.get_create_temp_failure_exception();
            try
            {
                read_body(http_con, request.content_length, tfi.request.stream);
                tfi.request.stream.Position = 0;

                string content_type = request.get_known_header_value(HttpWorkerRequest.HeaderContentType);
                // Any content type containing "json", e.g. "application/json" or "text/json",
                // selects JSON; anything else or none means XML.
                bool json = content_type != null && content_type.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
                processor.process_cas_function(di, tfi.request.stream, tfi.response.stream,
                    json ? DESIGNATED_CAS_SERVER.ECS_FLAGS.Json : DESIGNATED_CAS_SERVER.ECS_FLAGS.Xml);

                if (!di.dont_write_response)
                {
                    WriteResponse(http_con, API_TARGET_TYPE.CASXML,
                        json ? "application/json; charset=utf-8" : null, ref tfi.response, di.http, null);
                    http_con.output_stream.Flush();
                }
            }
            finally
            {
                // The temp files are closed before the request ends, also when the processor
                // throws.
                tfq.close_temp_files(ref tfi, config.keep_temp_files || Log.LogDebug);
            }
            // Reached only without an exception; otherwise process_http_request closes with false.
            di.http.close(!di.dont_write_response);
        }

        static void read_body(_FB_HTTP_CONNECTION http_con, int content_length, Stream body)
        {
            for (int left = content_length; left > 0; )
            {
                // Chunks of at most 64 KiB: a content_length of 150,000 is read as 65,536, 65,536
                // and 18,928. A length of 0 or less reads nothing.
                byte[] bytes = http_con.input_stream.read(Math.Min(left, 65536));
                body.Write(bytes, 0, bytes.Length);
                left -= bytes.Length;
            }
        }

        /// <summary>
        /// Dispatches one packet and returns the status it ends with (null if all went well).
        /// With a service name the packet's root is that service's element; otherwise the root
        /// holds the caller's UserName and Password and the service element(s).
        /// </summary>
        public FB_ERROR Dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output, string service_name)
        {
            // Whitespace nodes are dropped, no DTD is accepted and no external resource is fetched
            // while parsing.
            xml_input.WhitespaceHandling = WhitespaceHandling.None;
            xml_input.DtdProcessing = DtdProcessing.Prohibit;
            xml_input.XmlResolver = null;

            if (service_name != null)
            {
                // A form post carries no credentials, so the account comes from the connection or
                // the user lookup.
                logon(di, null, null, USER_SERVICE_API.PASSWORD_FORMAT.PlainText);
                return dispatch_service(di, service_name, xml_input, xml_output);
            }

            xml_input.MoveToContent();
            // Children of the root are the deeper nodes; the loop ends when the reader gets back
            // to this depth.
            int root_depth = xml_input.Depth;
            string user_name = null;
            string password = null;
            USER_SERVICE_API.PASSWORD_FORMAT password_format = USER_SERVICE_API.PASSWORD_FORMAT.PlainText;
            bool logged_on = false;
            bool dispatched = false;
            FB_ERROR status = null;

            // An empty root is not read into, so the loop does not run and the packet fails with
            // "no service".
            if (!xml_input.IsEmptyElement)
                xml_input.Read();
            while (!xml_input.EOF && xml_input.Depth > root_depth)
            {
                if (xml_input.NodeType != XmlNodeType.Element)
                {
                    xml_input.Read();
                    continue;
                }

                switch (xml_input.LocalName)
                {
                    case "UserName":
                        // ReadElementString moves past the element, so the loop goes on without a
                        // Read.
                        user_name = xml_input.ReadElementString();
                        continue;
                    case "Password":
                        // F="2" marks a PW2 password; any other value or none means plain text.
                        if (xml_input.GetAttribute("F") == "2")
                            password_format = USER_SERVICE_API.PASSWORD_FORMAT.PW2;
                        password = xml_input.ReadElementString();
                        continue;
                }

                // Logon happens once, at the first service element, so UserName and Password count
                // only when they come before it.
                if (!logged_on)
                {
                    if (!logon(di, user_name, password, password_format))
                        return new FB_ERROR(USER_SERVICE_MSG_CLASS.INVALID_PASSWORD);
                    logged_on = true;
                }

                int line = xml_input.LineNumber, position = xml_input.LinePosition;
                // status keeps the last error any service returned; a later success does not clear
                // it.
                status = dispatch_service(di, xml_input.LocalName, xml_input, xml_output) ?? status;
                dispatched = true;

                // A service that read nothing is stepped over
                if (xml_input.NodeType == XmlNodeType.Element && xml_input.LineNumber == line && xml_input.LinePosition == position)
                    xml_input.Skip();
            }

            // A packet with only credentials or nothing in it is refused.
            if (!dispatched)
                return new FB_ERROR(HTTP_SERVICE_MSG_CLASS.INVALID_REQUEST, "no service in the packet");
            return status;
        }

        /// <summary>
        /// Puts the caller's account in di.user_pl. A named user must exist and give the right
        /// password; without a name the account is the one the connection signed on with, or what
        /// the user lookup gives for none, or none at all.
        /// </summary>
        bool logon(DISPATCH_INFO di, string user_name, string password, USER_SERVICE_API.PASSWORD_FORMAT password_format)
        {
            try
            {
                SMALL_PROPS pl;
                if (user_name != null)
                {
                    pl = user_list_provider.get_user_from_name(user_name);
                    // An unknown name, an account with bit 0x80000000 of contains set, or a wrong
                    // password all refuse the logon alike.
                    if (pl == null || (pl.contains & 0x80000000) != 0 ||
                        !user_list_provider.test_password(pl.get_str("Password"), password, password_format))
                        return false;
                }
                else
                {
                    _DISPATCH_INFO _di = di as _DISPATCH_INFO;
                    // Without an HTTP request behind the dispatch the connection's user counts as
                    // empty.
                    string connection_user = (_di != null && _di.http_request != null) ? _di.http_request._http_connection.user_name : string.Empty;
                    // An empty name goes to the lookup as null.
                    pl = user_list_provider.get_user_from_name(connection_user.Length > 0 ? connection_user : null);
                    if (pl == null || (pl.contains & 0x80000000) != 0)
                        return true;
                }
                di.user_pl = pl;
                return true;
            }
            catch
            {
                // A lookup failure refuses a named user but lets one without a name go on with no
                // account.
                return user_name == null;
            }
        }

        FB_ERROR dispatch_service(DISPATCH_INFO di, string service_name, XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            // Names match exactly, case included.
            switch (service_name)
            {
                case "EventLogService":
                    log_svc.dispatch(di, xml_input, xml_output);
                    return null;
                case "GuestService":
                    guest_service.dispatch(xml_input, xml_output);
                    return null;
                case "UserService":
                    if (user_list_provider.dispatch(di, xml_input, xml_output))
                        return null;
                    return new FB_ERROR(HTTP_SERVICE_MSG_CLASS.SERVICE_UNAVAILABLE, service_name);
                case "LoaderService":
                    LOADER_SERVICE.LoaderServiceDispatch(di, xml_input, xml_output);
                    return null;
                case "HttpService":
                    stats_dispatch(xml_input, xml_output);
                    return null;
                case "SqlService":
                    if (sql_service == null)
                        break;
                    sql_service.dispatch(di, xml_input, xml_output);
                    return null;
            }

            // A module's service, registered with the loader as "<service>Dispatch"
            if (LOADER_INTERFACE.call_module_interface(service_name + "Dispatch", new object[] { di, xml_input, xml_output }) != null)
                return null;
            return new FB_ERROR(HTTP_SERVICE_MSG_CLASS.UNKNOWN_SERVICE, service_name);
        }

        // The server's own functions: GetStats and ResetStats of the site's statistics.
        void stats_dispatch(XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_output);
            response.BeginSection("HttpService");
            try
            {
                xml_input.XmlResolver = null;
                // ReadNode consumes the whole element, so Dispatch's step-over check never fires
                // after this service.
                XmlNode node = new XmlDocument().ReadNode(xml_input);
                // Each child element is one command, answered in its own "<command>Response"
                // section.
                foreach (XmlNode cmd_node in node.SelectNodes("*"))
                {
                    response.BeginSection(cmd_node.Name + "Response");
                    switch (cmd_node.Name)
                    {
                        case "GetStats":
                            WEB_SERVER_STATS.GET_STATS gs = new WEB_SERVER_STATS.GET_STATS();
                            WEB_SERVER_STATS.get_stats(ref gs);
                            response.AddTag("CurrentThreadCount", gs.current_thread_count);
                            response.AddTag("PeakThreadCount", gs.peak_thread_count);
                            response.AddTag("CurrentConnectionCount", gs.current_connection_count);
                            response.AddTag("PeakConnectionCount", gs.peak_connection_count);
                            response.AddTag("ConnectionsAccepted", gs.connections_accepted);
                            response.AddTag("CurrentRequestCount", gs.current_request_count);
                            response.AddTag("PeakRequestCount", gs.peak_request_count);
                            response.AddTag("RequestsProcessed", gs.requests_processed);
                            response.AddStatus();
                            break;
                        case "ResetStats":
                            WEB_SERVER_STATS.reset_stats();
                            response.AddStatus();
                            break;
                        default:
                            // An unknown command gets status -1 and the commands after it still
                            // run.
                            response.AddStatus("Unknown command: " + cmd_node.Name, -1);
                            break;
                    }
                    response.EndSection();
                }
            }
            catch (Exception e)
            {
                response.set_status(-1, e.Message, e.StackTrace);
            }
            response.add_final_status();
            response.EndSection();
        }

        /// <summary>
        /// Sends a reply held in a temp stream: the headers, the stream, then the binary part of
        /// an x-XmlBin reply.
        /// </summary>
        internal void WriteResponse(_FB_HTTP_CONNECTION http_con, API_TARGET_TYPE api_tt, string content_type,
            ref TMP_STREAM response, HTTP_DISPATCH_API http, XMLBIN_SEND xmlbin_send)
        {
            Stream body = response.stream;
            // Flushed first so Length counts everything the service wrote.
            body.Flush();
            int xml_size = (int)body.Length;
            byte[] bin = (xmlbin_send != null && xmlbin_send.bin_stream != null) ? xmlbin_send.bin_stream.ToArray() : null;
            int bin_size = bin == null ? 0 : bin.Length;

            StringBuilder headers = new StringBuilder(128);
            headers.AppendFormat("Content-Type: {0}\r\n", content_type ?? "text/xml; charset=utf-8");
            if (xmlbin_send != null)
                headers.Append(XMLBIN.make_full_x_xmlbin_header_line(xml_size, bin_size));

            // Content-Length covers both parts: 1,000 bytes of XML and 250 binary bytes give
            // 1,250.
            http_con.send(http_con.make_response_headers(200, headers.ToString(), xml_size + bin_size));

            body.Position = 0;
            // At least 1 byte so an empty body still gets a usable buffer, and at most 64 KiB.
            byte[] buf = new byte[Math.Max(1, Math.Min(xml_size, 65536))];
            int read;
            while ((read = body.Read(buf, 0, buf.Length)) > 0)
                http_con.send(buf, 0, read);

            if (bin != null)
                http_con.send(bin);
        }
    }
}
