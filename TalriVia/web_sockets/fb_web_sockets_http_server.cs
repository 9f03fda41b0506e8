/*
 * Declares the logging contract the HTTP server implements, with a level getter and two write_log
 * forms, and a contract giving a request's HttpListenerContext plus a hook for websocket accept
 * errors.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

using TalriVia.portal_db;
using TalriVia.LogServices;


namespace TalriVia.web_sockets
{
  public interface FB_WEB_SOCKET_LOGGING_INTERFACE
  {
    LogEventType log_level
    {
      get;
    }
    void write_log(LogEventType log_event_type, string str, string category);
    void write_log(LogEventType log_event_type, string str, object additional_data, string category);
  }

  public interface FB_WEB_SOCKET_HTTP_CONTEXT_INTERFACE
  {
    HttpListenerContext http_listener_context
    {
      get;
    }

    void accept_web_socket_context_error(Exception exception);
  }

}
