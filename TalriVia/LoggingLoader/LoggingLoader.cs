/*
 * Hosts a logging service inside a loader: init_overlay loads it, or unloads it when the command
 * line contains /U, and connects one LoggingServer to two inputs. HTTP requests reach
 * LoggingServiceDispatch and WebLogDispatch once they are registered as module interfaces. Web
 * socket packets reach WEB_SOCKETS, which registers itself with the shared web socket server. Both
 * inputs turn the payload into a TAGLIST, pass it to LOGGING_SERVER.Dispatch and serialize the
 * returned TAGLIST back to the caller. Load and unload share static state guarded by lock_obj and
 * m_load_count.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using TalriVia.LogServices;
using TalriVia.web_sockets;
using TalriVia.SharedUtility;

namespace TalriVia.LoggingLoader
{
    /// <summary>
    /// Entry points the loader calls: init_overlay for load and unload, and the two dispatch
    /// methods for HTTP requests; all state is static, so there is one logging service per process.
    /// </summary>
    public class LoggingLoader_INIT_OVERLAY : LOADER_INTERFACE
    {
        public static LoggingServer LOGGING_SERVER;
        /// <summary>
        /// Serializes load and unload, so the m_load_count checks and the start or stop steps
        /// cannot interleave.
        /// </summary>
        static readonly object lock_obj = new object();
        static WEB_SOCKETS web_sockets = new WEB_SOCKETS();
        static bool UseHttpService;
        /// <summary>
        /// The load and unload guards keep this at 0 or 1: a second load returns ALREADY_LOADED and
        /// an unload at 0 returns NOT_LOADED.
        /// </summary>
        static uint m_load_count = 0;
        /// <summary>
        /// Stays null when the config file or its LoggingLoaderService section is absent;
        /// LoggingServer.Start and web_sockets.start both receive it as is, so they must accept
        /// null.
        /// </summary>
        static TAGLIST cfg;
        /// <summary>
        /// Returns an FB_ERROR for success as well as failure, and also echoes it through
        /// loader_output; any exception becomes an FB_ERROR carrying the exception text instead of
        /// propagating.
        /// </summary>
        public static FB_ERROR init_overlay(object loader_callback_ptr, string cmd_line)
        {
            FB_ERROR error = null;
            string mod_signon;
            string cfg_filename;
            XmlDocument doc;
            XmlNode cfg_element;

            try
            {
                lock (lock_obj)
                {
                    mod_signon = get_module_signon_message(FB_MSG_CLASSES.GENERIC_MSG, GENERIC_MSG_CLASS.LOGGING_LOADER_INITIALIZATION_MSG);
                    mod_signon = mod_signon.Replace("UNKNOWN MODULE", String.Empty);
                    loader_output(loader_callback_ptr, 0, "LoggingLoader.dll" + mod_signon + "\r\n");

                    // The match is case-insensitive and may occur anywhere, so "/u" or "x/Unload"
                    // also selects the unload path.
                    if (cmd_line.ToUpper().IndexOf("/U") != -1)
                    {
                        if (m_load_count == 0)
                            error = new FB_ERROR(GENERIC_MSG_CLASS.NOT_LOADED);
                        else
                        {
                            // Unload runs roughly in the reverse order of load: web socket service
                            // first, then the HTTP interfaces, then the logging server.
                            web_sockets.stop();

                            if (UseHttpService)
                            {
                                // These are unregistered only when UseHttpService is set; the load
                                // path registered them under the same condition.
                                unregister_module_interface(loader_callback_ptr, "LoggingServiceDispatch");
                                unregister_module_interface(loader_callback_ptr, "WebLogDispatch");
                            }

                            LOGGING_SERVER.Stop();

                            LOADER_SERVER.AUX_LOADER_FUNCTIONS.static_cas_export_file = null;

                            m_load_count--;

                            error = new FB_ERROR(GENERIC_MSG_CLASS.UNLOADED);
                        }
                    }
                    else
                    {
                        if (m_load_count > 0)
                            error = new FB_ERROR(GENERIC_MSG_CLASS.ALREADY_LOADED);
                        else
                        {
                            cfg_filename = LOADER_SERVER.config_filename;
                            // A missing file is not an error; loading continues with cfg unchanged
                            // and the setting from Properties.Settings.
                            if (File.Exists(cfg_filename))
                            {
                                doc = new XmlDocument();
                                doc.Load(cfg_filename);
                                cfg_element = XmlDoc.GetElement(doc.DocumentElement, "LoggingLoaderService");
                                if (cfg_element != null)
                                {
                                    cfg = TAGLIST.Deserialize(cfg_element);
                                    // Defaults to true when the section exists but has no
                                    // UseLoaderWebService property.
                                    UseHttpService = cfg.GetProperty("UseLoaderWebService", true);

                                    if (cfg.GetProperty("UsePortServerStatusKeys", false))
                                        TAGLIST.UsePortServerStatusKeys(true);
                                }
                            }

                            // cfg is static and is not cleared on unload, so after an earlier
                            // successful read this fallback is skipped even if the section is
                            // gone.
                            if (cfg == null)
                                UseHttpService = Properties.Settings.Default.UseLoaderWebService;

                            if (UseHttpService)
                            {
                                // A nonzero result aborts the load through the catch below, before
                                // m_load_count is incremented, so a later load attempt is still
                                // accepted.
                                if (register_module_interface(loader_callback_ptr, "LoggingServiceDispatch") != 0)
                                    throw new Exception("Failed to register HttpService interface.");

                                if (register_module_interface(loader_callback_ptr, "WebLogDispatch") != 0)
                                    throw new Exception("Failed to register HttpService interface.");
                            }

                            // Created before web_sockets.start because the socket service
                            // dispatches every packet to this instance.
                            LOGGING_SERVER = new LoggingServer();
                            LOGGING_SERVER.Start(cfg);

                            web_sockets.start(cfg, LOGGING_SERVER);

                            m_load_count++;
                            error = new FB_ERROR(GENERIC_MSG_CLASS.LOAD_SUCCESSFUL);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = new FB_ERROR("Exception: " + e.ToString());
            }

            loader_output(loader_callback_ptr, 0, error);
            return error;
        }

        /// <summary>
        /// Params must be an object array holding the DISPATCH_INFO, the request reader and the
        /// response writer at indexes 0, 1 and 2; the method always returns true and reports
        /// failures only through Trace.
        /// </summary>
        public static object LoggingServiceDispatch(Object Params)
        {
            TAGLIST response_tl = new TAGLIST();

            try
            {
                DISPATCH_INFO d_info = (DISPATCH_INFO)((Object[])Params)[0];
                XmlTextReader pktRdr = (XmlTextReader)((Object[])Params)[1];
                XmlTextWriter respWtr = (XmlTextWriter)((Object[])Params)[2];

                USER_ID user_id = new USER_ID(d_info.user_pl);

                respWtr.WriteStartElement("LoggingService");
                TAGLIST request_tl = TAGLIST.Deserialize(pktRdr);

                // A request without a resolved user id is rejected with 401 unless it is WriteLog
                // or FlushLog, which are dispatched without a login.
                if (user_id.id_str == null
                    && request_tl.FunctionName != "WriteLog"
                    && request_tl.FunctionName != "FlushLog")
                {
                    response_tl.StatusNum = 401;
                    response_tl.StatusMsg = "Invalid username or password.";
                }
                else
                {
                    response_tl = LOGGING_SERVER.Dispatch(request_tl);
                }

                // A response with status 0 and no message gets "Ok"; a response with a message or
                // a nonzero status is left unchanged.
                if (String.IsNullOrEmpty(response_tl.StatusMsg)
                    && response_tl.StatusNum == 0)
                {
                    response_tl.StatusMsg = "Ok";
                    response_tl.StatusNum = 0;
                }

                TAGLIST.Serialize(respWtr, response_tl, null, true);
                respWtr.WriteEndElement();
            }
            catch (Exception e)
            {
                Trace.WriteLine(DateTime.Now.ToShortTimeString() + ": Error! " + Thread.CurrentThread.ManagedThreadId + ":  " + e.ToString());
                Trace.WriteLine(e.ToString());
            }
            finally
            {
                // Runs on every path and cleans up whichever TAGLIST response_tl holds at that
                // point: the one Dispatch returned, or the empty one created above.
                TAGLIST_FILE.DeleteAllFromTaglist(response_tl);
            }

            return true;
        }

        /// <summary>
        /// Same argument layout as LoggingServiceDispatch, but every function needs a user id, no
        /// "Ok" default is filled in, and the response is not cleaned up afterward.
        /// </summary>
        public static object WebLogDispatch(Object Params)
        {
            try
            {
                DISPATCH_INFO d_info = (DISPATCH_INFO)((Object[])Params)[0];
                XmlTextReader pktRdr = (XmlTextReader)((Object[])Params)[1];
                XmlTextWriter respWtr = (XmlTextWriter)((Object[])Params)[2];

                USER_ID user_id = new USER_ID(d_info.user_pl);

                respWtr.WriteStartElement("LoggingService");
                TAGLIST response_tl = new TAGLIST();

                if (user_id.id_str == null)
                {
                    response_tl.StatusNum = 401;
                    response_tl.StatusMsg = "Invalid username or password.";
                }
                else
                    response_tl = LOGGING_SERVER.Dispatch(TAGLIST.Deserialize(pktRdr));

                TAGLIST.Serialize(respWtr, response_tl, null, true);
                respWtr.WriteEndElement();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            return true;
        }
    }

    /// <summary>
    /// Web socket side of the logging service; packets are split into resource_parts, where index 0
    /// holds the request payload type, 1 the response payload type, 2 the value echoed into the
    /// response resource, 4 the function name and 5 an optional user id.
    /// </summary>
    public class WEB_SOCKETS : FB_WEB_SOCKET_SERVICE_INTERFACE
    {
        String FB_WEB_SOCKET_SERVICE_INTERFACE.name
        {
            get { return "LoggingService"; }
        }

        /// <summary>
        /// Set in start and read by both the writer thread and the per-packet tasks.
        /// </summary>
        LoggingServer logging_server = null;
        /// <summary>
        /// Opened in start; it checks the user id of each packet that is not FlushLog, and is
        /// closed in stop.
        /// </summary>
        FB_CLIENT_WEB_SOCKET client_web_socket;

        /// <summary>
        /// Wakes log_writer_thread_proc when WriteLog packets are queued and once more during stop.
        /// </summary>
        AutoResetEvent received_pkt_event;
        ConcurrentQueue<FB_WEB_SOCKET_PACKET> received_pkt_queue;
        Thread log_writer_thread;
        /// <summary>
        /// Read by the writer thread only after it drains the queue, so packets queued before stop
        /// are still handled.
        /// </summary>
        bool stopping;

        /// <summary>
        /// Converts any exception into an error response; StatusExt is set to the stack trace, and
        /// send_response_for_pkt uses its presence to detect an error response.
        /// </summary>
        private TAGLIST handle_exception(Exception e)
        {
            TAGLIST response_tl = new TAGLIST();
            if (e is FB_EXCEPTION)
            {
                response_tl.StatusNum = (int)((FB_EXCEPTION)e).fb_error.error_number;
                response_tl.StatusMsg = ((FB_EXCEPTION)e).fb_error.error_message;
            }
            else
            {
                response_tl.StatusNum = 17432608;
                response_tl.StatusMsg = e.Message;
            }

            response_tl.SetProperty("StatusExt", e.StackTrace);

            return response_tl;
        }

        /// <summary>
        /// Only JSON_TO_XML produces a real payload: the response is written as XML under a root
        /// element, converted to JSON and wrapped in braces.
        /// </summary>
        private void send_response_for_pkt(FB_WEB_SOCKET_PACKET pkt, string function, TAGLIST response)
        {
            FB_WEB_SOCKET_PAYLOAD_TYPE resp_payload_type = (FB_WEB_SOCKET_PAYLOAD_TYPE)Int32.Parse(pkt.resource_parts[1]);
            FB_WEB_SOCKET_PAYLOAD_TYPE payload_type = resp_payload_type;

            // Example: a PUB packet asks for NONE; if dispatch threw, StatusExt is non-empty, so
            // the type becomes JSON_TO_XML and the error is sent; otherwise it stays NONE and
            // nothing is sent.
            if (resp_payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_JSON ||
                resp_payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.NONE)          // Defer judgement
            {
                if (!String.IsNullOrEmpty(response.GetProperty<string>("StatusExt")))  // Threw an exception
                    payload_type = FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML;
            }

            string payload_str; // Serialize response to XML

            if (payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML)
            {
                StringBuilder sb = new StringBuilder();
                XmlTextWriter xml_wtr = new XmlTextWriter(new StringWriter(sb));
                xml_wtr.WriteStartElement("root");
                TAGLIST.Serialize(xml_wtr, response, null, true);
                xml_wtr.WriteEndElement();
                xml_wtr.Close();

                StringBuilder sb2 = new StringBuilder("{");
                sb2.Append(FB_WEB_SOCKET.xml_to_json(sb.ToString()));
                sb2.Append("}");

                payload_str = sb2.ToString();
            }
            else
            {
                // Reached for JSON_TO_JSON without an error and for any other type; this text is
                // what the client receives as the payload.
                payload_str = payload_type.ToString() + " response payload type not implemented????";
            }

            if (payload_type != FB_WEB_SOCKET_PAYLOAD_TYPE.NONE)
            {
                // Do not send an explicit response for PUB messages.
                pkt.web_socket.send(FB_WEB_SOCKET.build_response_resource(payload_type, pkt.resource_parts[2], ((FB_WEB_SOCKET_SERVICE_INTERFACE)this).name, function, (uint)response.StatusNum, response.StatusMsg), null, payload_str, null);
            }
        }

        /// <summary>
        /// Single consumer for WriteLog packets, so they reach the logging server one at a time in
        /// arrival order; unlike received_pkt_task, it does not call verify_login.
        /// </summary>
        private void log_writer_thread_proc()
        {
            while (true)
            {
                // The wait has no timeout, so it returns true only when the event is set; the loop
                // then drains every queued packet before checking stopping.
                if (received_pkt_event.WaitOne())
                {
                    FB_WEB_SOCKET_PACKET pending_pkt;
                    while (received_pkt_queue.TryDequeue(out pending_pkt))
                    {
                        string function = pending_pkt.resource_parts[4];
                        TAGLIST request_tl, response_tl;
                        try
                        {
                            if (Int32.Parse(pending_pkt.resource_parts[0]) == (int)FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML)
                            {
                                string xml_str = FB_WEB_SOCKET.json_to_xml(pending_pkt.payload_str);
                                XmlTextReader xml_rdr = new XmlTextReader(new StringReader(xml_str));
                                xml_rdr.DtdProcessing = DtdProcessing.Prohibit;
                                xml_rdr.XmlResolver = null;
                                request_tl = TAGLIST.Deserialize(xml_rdr);
                            }
                            else
                                request_tl = new TAGLIST();

                            request_tl.FunctionName = function;
                            response_tl = logging_server.Dispatch(request_tl);
                        }
                        catch (Exception e)
                        {
                            response_tl = handle_exception(e);
                        }

                        // The writer thread must outlive a client that is gone or a resource it
                        // cannot answer.
                        try
                        {
                            send_response_for_pkt(pending_pkt, function, response_tl);
                        }
                        catch (Exception)
                        { }
                    }
                }

                // Checked only after a drain, so the Set in stop makes the thread empty the queue
                // and then exit.
                if (stopping)
                    break;
            }
        }

        /// <summary>
        /// Runs on a pool task for every function other than WriteLog, so such calls can run
        /// concurrently and in any order.
        /// </summary>
        private void received_pkt_task(FB_WEB_SOCKET_PACKET pkt, string function)
        {
            string user_id = null;
            TAGLIST response_tl;

            try
            {
                // If function is FlushLog, it's called from LOGGING_SERVER.Stop without a (potentially) valid login id and pwd
                // encapsulated in the clients web_socket.
                if (function != "FlushLog")
                {
                    // With five or fewer parts, verify_login receives a null user id.
                    if (pkt.resource_parts.Length > 5)
                        user_id = pkt.resource_parts[5];

                    client_web_socket.verify_login(user_id);
                }

                TAGLIST request_tl;
                // A request type other than JSON_TO_XML carries no usable body, and the function
                // runs with an empty TAGLIST.
                if (Int32.Parse(pkt.resource_parts[0]) == (int)FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML)
                {
                    string xml_str = FB_WEB_SOCKET.json_to_xml(pkt.payload_str);
                    XmlTextReader xml_rdr = new XmlTextReader(new StringReader(xml_str));
                    xml_rdr.DtdProcessing = DtdProcessing.Prohibit;
                    xml_rdr.XmlResolver = null;
                    request_tl = TAGLIST.Deserialize(xml_rdr);
                }
                else
                    request_tl = new TAGLIST();

                request_tl.FunctionName = function;
                response_tl = logging_server.Dispatch(request_tl);
            }
            catch (Exception e)
            {
                response_tl = handle_exception(e);
            }
            
            // Failures from verify_login and from Dispatch both arrive here as error responses
            // made by handle_exception.
            send_response_for_pkt(pkt, function, response_tl);
        }

        /// <summary>
        /// Called by the web socket server for each packet; it only routes the packet, so the
        /// server's receive path does not wait on Dispatch.
        /// </summary>
        void FB_WEB_SOCKET_SERVICE_INTERFACE.received_pkt(FB_WEB_SOCKET_PACKET pkt)
        {
            string function = pkt.resource_parts[4];

            try
            {
                if (function == "WriteLog")
                {
                    received_pkt_queue.Enqueue(pkt);
                    // Queue before Set, so the woken writer thread finds the packet.
                    received_pkt_event.Set();
                }
                else
                {
                    Task.Factory.StartNew(() =>
                    {
                        received_pkt_task(pkt, function);
                    });
                }
            }
            catch (Exception e)
            {
                // Catches only failures in queuing or task creation; errors inside a task are
                // handled in received_pkt_task.
                TAGLIST response_tl = handle_exception(e);
                send_response_for_pkt(pkt, function, response_tl);
            }
        }

        /// <summary>
        /// Does nothing except set stopping when no web socket server exists, which mirrors start.
        /// </summary>
        public void stop()
        {
            stopping = true;

            if (FB_WEB_SOCKETS_INIT_OVERLAY.server != null)
            {
                // Unregistered first so no new packets arrive while the writer thread is drained
                // and joined.
                FB_WEB_SOCKETS_INIT_OVERLAY.server.unregister_service(this);

                if (log_writer_thread != null)
                {
                    received_pkt_event.Set();
                    // Blocks until every queued WriteLog packet has been dispatched and answered.
                    log_writer_thread.Join();
                    log_writer_thread = null;
                }

                if (client_web_socket != null)
                {
                    client_web_socket.close(WebSocketCloseStatus.NormalClosure, "Server unloaded");
                    client_web_socket = null;
                }

                // Closed only after Join, because the writer thread waits on this event until it
                // exits.
                if (received_pkt_event != null)
                    received_pkt_event.Close();
                received_pkt_queue = null;
            }
        }

        /// <summary>
        /// Sets nothing up and registers nothing when no web socket server exists.
        /// </summary>
        public void start(TAGLIST cfg, LoggingServer logging_server)
        {
            try
            {
                stopping = false;

                if (FB_WEB_SOCKETS_INIT_OVERLAY.server != null)
                {

                    this.logging_server = logging_server;

                    received_pkt_event = new AutoResetEvent(false);
                    received_pkt_queue = new ConcurrentQueue<FB_WEB_SOCKET_PACKET>();
                    // cfg is null when the loader config has no LoggingLoaderService section.
                    client_web_socket = FB_CLIENT_WEB_SOCKET.open_verify_login(null, (cfg != null) ? cfg.GetProperty<string>("portal_db_server_web_socket_url") : null, (cfg != null) ? cfg.GetProperty<string>("portal_db_server_url") : null);

                    log_writer_thread = new Thread(new ThreadStart(log_writer_thread_proc));
                    log_writer_thread.Start();

                    // Registered last, so the queue, event, login socket and writer thread all
                    // exist before the first packet can arrive.
                    FB_WEB_SOCKETS_INIT_OVERLAY.server.register_service(this);
                }
            }
            catch (Exception e)
            {
                // Tears down whatever was created before rethrowing, so init_overlay can report
                // the failure without leaving the writer thread running.
                stop();
                throw e;
            }
        }
    }
}
