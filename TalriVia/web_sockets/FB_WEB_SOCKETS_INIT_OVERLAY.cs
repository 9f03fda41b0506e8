/*
 * Loads and unloads a websocket HTTP server through a loader entry point, counting loads so that
 * only the first load opens the server and the matching last unload closes it. init_overlay keeps
 * the loader callback in a static field, so the server's startup text, sent through
 * init_output_callback, reaches the loader output. The server reads its settings from an XML file
 * named after the entry assembly, opens the base websocket server with the inactivity timeout, and
 * registers http and https prefixes on an HttpListener. Each accepted request re-arms the listener
 * and is handed to an HTTP_CONTEXT, and log entries are filtered by the configured level.
 */
using System;
using System.Diagnostics;

using System.IO;
using System.Reflection;

using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;


using System.Xml;
using System.Xml.Serialization;

using TalriVia.portal_db;
using TalriVia.LogServices;


namespace TalriVia.web_sockets
{
  public class FB_WEB_SOCKETS_INIT_OVERLAY: LOADER_INTERFACE
  {

    public delegate void INIT_OUTPUT_CALLBACK(string str);

    /// <summary>
    /// Overwritten on every init_overlay call before anything else, so init_output_callback always
    /// writes through the most recent loader callback.
    /// </summary>
    private static object loader_callback_ptr;
    private static void init_output_callback(string str)
    {
      loader_output(loader_callback_ptr, 0, str, 0);
    }

    /// <summary>
    /// Loads minus unloads, read and changed only under the type lock in init_overlay.
    /// </summary>
    internal static uint load_count = 0;
    public static FB_WEB_SOCKETS_HTTP_SERVER server = null;

    public static FB_ERROR init_overlay(object loader_callback_ptr, string cmd_line)
    {
      FB_WEB_SOCKETS_INIT_OVERLAY.loader_callback_ptr = loader_callback_ptr;

      FB_ERROR err = new FB_ERROR();
      try
      {
        // Locking on the type serialises load and unload calls, so load_count and server always
        // change together.
        lock (typeof(FB_WEB_SOCKETS_INIT_OVERLAY))
        {
          string module_signon_msg = get_module_signon_message(FB_MSG_CLASSES.WE, FB_WEB_SOCKETS_MSG_CLASS.SIGNON);
          loader_output(loader_callback_ptr, 0, module_signon_msg + "\r\n", 0);

          // Any "/U" in the command line, in either case, means unload, e.g. "x /u" takes this
          // branch.
          if (cmd_line.ToUpper().IndexOf("/U") != -1)
          {
            // An unload with nothing loaded reports UNLOAD_COUNT and leaves the count at zero
            // instead of decrementing the unsigned value.
            if (load_count == 0)
            {
              err.set_error(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.UNLOAD_COUNT);
            }
            else
            {
              // Only the unload that brings the count to zero closes the server, e.g. two loads
              // then one unload leave the count at 1 and the server running.
              if (--load_count == 0)
              {
                if (server != null)
                {
                  server.close();
                  server = null;
                }
              }
              err.set_error(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.UNLOAD_INVOKED);
            }
          }
          else if (++load_count > 1)
          {
            // The count was already incremented, so after a second load two unloads are needed
            // before the server closes.
            err.set_error(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.ALREADY_LOADED);
          }
          else
          {
            // An open failure is written as a warning and the load still reports OK, with
            // load_count at 1 and server null.
            try
            {
              server = new FB_WEB_SOCKETS_HTTP_SERVER();
              server.open(init_output_callback);
            }
            catch (Exception e)
            {
              server = null;
              string error_msg;
              // An exact type comparison, so a subclass of FB_EXCEPTION takes the e.Message path.
              if (e.GetType() == typeof(FB_EXCEPTION))
              {
                error_msg = ((FB_EXCEPTION)e).fb_error.error_message;
              }
              else
              {
                error_msg = e.Message;
              }
              loader_output(loader_callback_ptr, 0, "Warning - server open error\r\n" + error_msg + "\r\n", 0);
            }

            err = new FB_ERROR(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.OK);
          }
        }
      }
      catch (Exception e)
      {
        if (e.GetType() == typeof(FB_EXCEPTION))
        {
          err = ((FB_EXCEPTION)e).fb_error;
        }
        else
        {
          err.error_message = e.ToString();
        }
      }

      // Written on every path, followed by the detailed message when it is not empty.
      loader_output(loader_callback_ptr, 0, err.error_message + "\r\n", 0);
      if (err.detailed_error_message != String.Empty)
      {
        loader_output(loader_callback_ptr, 0, err.detailed_error_message + "\r\n", 0);
      }

      return err;
    }
  }


  /// <summary>
  /// Fields the XML leaves out keep these defaults: port 80, secure port 0 (https off), 600
  /// inactivity seconds and Informational logging.
  /// </summary>
  [Serializable]
  public class FB_WEB_SOCKETS_SETTINGS
  {
    public LogEventType log_level = LogEventType.Informational;
    public int port_number = 80;
    public int secure_port_number;
    public uint inactivity_seconds = 600;

    public static FB_WEB_SOCKETS_SETTINGS read(XmlNode settings_node)
    {
      // The root name comes from the node itself, so the section element is accepted whatever its
      // name.
      XmlSerializer deserializer = new XmlSerializer(typeof(FB_WEB_SOCKETS_SETTINGS), new XmlRootAttribute(settings_node.LocalName));
      FB_WEB_SOCKETS_SETTINGS settings = (FB_WEB_SOCKETS_SETTINGS)deserializer.Deserialize(new XmlNodeReader(settings_node));

      return settings;
    }

    public static FB_WEB_SOCKETS_SETTINGS read(string settings_file_path)
    {
      XmlDocument settings_doc = new XmlDocument();
      // With no resolver, loading does not fetch external resources the file refers to.
      settings_doc.XmlResolver = null;
      try
      {
        settings_doc.Load(settings_file_path);
      }
      catch (Exception e)
      {
        FB_EXCEPTION.throw_fb_exception(FB_WEB_SOCKETS_MSG_CLASS.CANT_READ_WEB_SOCKETS_SETTINGS_FILE, settings_file_path, e.Message);
      }

      // Looks for a child of the document's root element named FB_WEB_SOCKETS.
      XmlNode settings_node = settings_doc.DocumentElement.SelectSingleNode("FB_WEB_SOCKETS");
      if (settings_node == null)
      {
        FB_EXCEPTION.throw_fb_exception(FB_WEB_SOCKETS_MSG_CLASS.MISSING_WEB_SOCKETS_SETTINGS_SECTION, settings_file_path);
      }

      return read(settings_node);
    }

    public static FB_WEB_SOCKETS_SETTINGS read()
    {
      // The settings file sits beside the entry assembly with an .xml extension, e.g. host.exe
      // reads host.xml.
      return read(Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".xml"));
    }
  }



  public class FB_WEB_SOCKETS_HTTP_SERVER: FB_WEB_SOCKETS_SERVER, FB_WEB_SOCKET_LOGGING_INTERFACE
  {
    /// <summary>
    /// Prepended to the log source name and to every logged method name.
    /// </summary>
    private static string log_name_source_prefix = "$FB_WEB_SOCKETS$";

    private UniversalLogWriter log_writer = new UniversalLogWriter(string.Empty, LogEventType.Warning, log_name_source_prefix + "FB_WEB_SOCKETS", "FB_WEB_SOCKETS_HTTP_SERVER");

    internal string server_name;
    internal string version_string;

    public FB_WEB_SOCKETS_SETTINGS settings;

    private FB_WEB_SOCKETS_INIT_OVERLAY.INIT_OUTPUT_CALLBACK init_output_callback;
    private HttpListener listener;
    private bool stopping;

    LogEventType FB_WEB_SOCKET_LOGGING_INTERFACE.log_level
    {
      get
      {
        return settings.log_level;
      }
    }

    void FB_WEB_SOCKET_LOGGING_INTERFACE.write_log(LogEventType log_event_type, string str, string category)
    {
      // Entries whose type is above the configured level are dropped before any stack walk.
      if (log_event_type > settings.log_level)
      {
        return;
      }

      string method_name;
      string class_name;
      // StackFrame(1) is the caller of write_log, so the entry is labelled with the method that
      // logged it.
      PORTAL_DB_CORE.get_method_name_and_class(new StackFrame(1).GetMethod(), out method_name, out class_name);
      log_writer.Write(log_event_type, str, category, log_name_source_prefix + method_name, class_name);
    }

    void FB_WEB_SOCKET_LOGGING_INTERFACE.write_log(LogEventType log_event_type, string str, object additional_data, string category)
    {
      if (log_event_type > settings.log_level)
      {
        return;
      }

      string method_name;
      string class_name;
      PORTAL_DB_CORE.get_method_name_and_class(new StackFrame(1).GetMethod(), out method_name, out class_name);
      log_writer.WriteWithData(log_event_type, str, category, log_name_source_prefix + method_name, class_name, additional_data);
    }

    private void listener_callback(IAsyncResult ar)
    {
      try
      {
        HttpListener http_listener = (HttpListener)ar.AsyncState;
        // Once close has set stopping, a completion raised by closing the listener returns here
        // without calling EndGetContext.
        if (stopping)
        {
          return;
        }

        HttpListenerContext http_context = http_listener.EndGetContext(ar);

        // Re-arming before processing lets the next request be accepted while this one is handled.
        http_listener.BeginGetContext(listener_callback, http_listener);

        new HTTP_CONTEXT(this, http_listener, http_context).process();
      }
      catch (Exception e)
      {
        ((FB_WEB_SOCKET_LOGGING_INTERFACE)this).write_log(LogEventType.Error, e.ToString(), null);
      }
    }

    private void init_writeln(string str)
    {
      init_output_callback(str + "\r\n");
    }

    private void init_writeln(string format, params object[] args)
    {
      init_output_callback(string.Format(format, args) + "\r\n");
    }

    public void close()
    {
      // Set first so listener_callback ignores the completion caused by closing the listener.
      stopping = true;

      close(WebSocketCloseStatus.NormalClosure, "Web Server stopped");

      if (listener != null)
      {
        listener.Close();
        listener = null;
      }
    }

    private void display_addresses(string http_str, int port_number)
    {
      string port_suffix;
      // The default ports 80 and 443 are left out of the host-name and IPv4 URLs, while 8080 gives
      // ":8080".
      if ((port_number == 80) || (port_number == 443))
      {
        port_suffix = string.Empty;
      }
      else
      {
        port_suffix = ":" + port_number;
      }

      init_writeln("  {0}://{1}{2}", http_str, Dns.GetHostName(), port_suffix);

      bool ipv6_found = false;
      foreach (IPAddress addr in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
      {
        if (addr.AddressFamily == AddressFamily.InterNetwork)
        {
          init_writeln("  {0}://{1}{2}", http_str, addr.ToString(), port_suffix);
        }
        else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
        {
          ipv6_found = true;
          string ipv6_addr = addr.ToString();

          int scope_pos;
          // The scope id after '%' is removed, e.g. "fe80::1%12" becomes "fe80::1".
          if ((scope_pos = ipv6_addr.IndexOf('%')) >= 0)
          {
            ipv6_addr = ipv6_addr.Substring(0, scope_pos);
          }

          // Bracketed IPv6 URLs always include the port, even 80 or 443.
          init_writeln("  {0}://[{1}]:{2}", http_str, ipv6_addr, port_number);
        }
      }

      init_writeln("  {0}://localhost{1}", http_str, port_suffix);

      init_writeln("  {0}://{1}{2}", http_str, IPAddress.Loopback.ToString(), port_suffix);

      // The IPv6 loopback URL is shown only when the host reported an IPv6 address.
      if (ipv6_found)
      {
        init_writeln("  {0}://[{1}]:{2}", http_str, IPAddress.IPv6Loopback.ToString(), port_number);
      }
    }

    public void open(FB_WEB_SOCKETS_INIT_OVERLAY.INIT_OUTPUT_CALLBACK init_output_callback)
    {
      this.init_output_callback = init_output_callback;

      // Reset so that a server opened again after close accepts requests.
      stopping = false;

      try
      {
        new ClientWebSocket();

        settings = FB_WEB_SOCKETS_SETTINGS.read();

        server_name = Assembly.GetExecutingAssembly().GetName().Name;
        version_string = Assembly.GetExecutingAssembly().ImageRuntimeVersion;

        base.open(this, settings.inactivity_seconds);

        listener = new HttpListener();

        init_writeln("Listening with the following addresses...");
        // A port of 0 turns that scheme off, and when both are 0 no prefix is added.
        if (settings.port_number != 0)
        {
          listener.Prefixes.Add(string.Format(@"http://+:{0}/", settings.port_number));
          display_addresses("http", settings.port_number);
        }

        if (settings.secure_port_number != 0)
        {
          listener.Prefixes.Add(string.Format(@"https://+:{0}/", settings.secure_port_number));
          display_addresses("https", settings.secure_port_number);
        }

        listener.Start();
        listener.BeginGetContext(listener_callback, listener);
      }
      catch (Exception e)
      {
        // Any failure closes whatever was already opened before the exception is rethrown to
        // init_overlay.
        close();
        throw e;
      }
    }
  }

}
