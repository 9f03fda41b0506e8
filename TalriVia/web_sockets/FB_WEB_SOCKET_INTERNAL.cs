/*
 * Supporting types for the WebSocket layer: the packet handed to received_pkt handlers, a logger
 * that discards everything, and a wrapper around one HttpListener request. HTTP_CONTEXT.process
 * logs the incoming request, hands WebSocket upgrade requests to the server, and answers anything
 * else with an HTML error page. When the request is handed off, process leaves the response alone;
 * otherwise it logs the response status and headers and closes the response itself. A failed
 * upgrade comes back through accept_web_socket_context_error, which writes a 500 page, logs and
 * closes.
 */
using System;
using System.Text;

using System.Net;
using System.Net.WebSockets;
using System.Net.Http;
using System.Collections.Specialized;

using System.Web;

namespace TalriVia.web_sockets
{
	public class FB_WEB_SOCKET_PACKET
	{
		/// <summary>
		/// Positions in a request resource: payload_type/response_payload_type/client_id/service/function.
		/// </summary>
		public enum RESOURCE_PART
		{
			payload_type,
			response_payload_type,
			client_id,
			service,
			function
		}

		public FB_WEB_SOCKET web_socket;
		/// <summary>
		/// Request resources follow the RESOURCE_PART positions; the client reads replies by
		/// different indexes (1 for instance id, 4 and 5 for status).
		/// </summary>
		public string[] resource_parts;
		public NameValueCollection query_collection;
		public string payload_str;
		public byte[] payload_data;

		internal FB_WEB_SOCKET_PACKET(FB_WEB_SOCKET web_socket, string[] resource_parts, NameValueCollection query_collection, string payload_str, byte[] payload_data)
		{
			this.web_socket = web_socket;
			this.resource_parts = resource_parts;
			this.query_collection = query_collection;
			this.payload_str = payload_str;
			this.payload_data = payload_data;

			if (resource_parts != null)
			{
				// The array is decoded in place, so the caller's own array also holds the decoded
				// parts afterwards, e.g. "a%20b" becomes "a b".
				for (int i=0; i < resource_parts.Length; i++) resource_parts[i] = HttpUtility.UrlDecode(resource_parts[i]);
			}
		}
	}


	/// <summary>
	/// Logger that drops every entry and reports EXCEPTION as its level.
	/// </summary>
	internal class NULL_LOGGING : FB_WEB_SOCKET_LOGGING_INTERFACE
	{
		LogServices.LogEventType FB_WEB_SOCKET_LOGGING_INTERFACE.log_level { get { return LogServices.LogEventType.EXCEPTION; } }

		void FB_WEB_SOCKET_LOGGING_INTERFACE.write_log(LogServices.LogEventType log_event_type, string str, string category)
		{
		}

		void FB_WEB_SOCKET_LOGGING_INTERFACE.write_log(LogServices.LogEventType log_event_type, string str, object additional_data, string category)
		{
		}
	}

	// this is a replacement for the HttpContext class

	internal class HTTP_CONTEXT : FB_WEB_SOCKET_HTTP_CONTEXT_INTERFACE
	{
		private FB_WEB_SOCKETS_HTTP_SERVER server;
		private FB_WEB_SOCKET_LOGGING_INTERFACE logging;

		private HttpListener listener;
		private HttpListenerContext context;
		private HttpListenerRequest request;
		private HttpListenerResponse response;

		private HttpMethod http_method;


		public HTTP_CONTEXT(FB_WEB_SOCKETS_HTTP_SERVER server, HttpListener listener, HttpListenerContext context)
		{
			this.server = server;
			// The server object doubles as the logger, so it also implements the logging
			// interface.
			this.logging = server;
			this.listener = listener;
			this.context = context;
			request = context.Request;
			response = context.Response;

			http_method = new HttpMethod(request.HttpMethod);
		}


		HttpListenerContext FB_WEB_SOCKET_HTTP_CONTEXT_INTERFACE.http_listener_context
		{
			get
			{
				return context;
			}
		}


		/// <summary>
		/// Writes a 500 page with the exception text hidden in an HTML comment. It then logs the
		/// response status and headers and closes the response.
		/// </summary>
		void FB_WEB_SOCKET_HTTP_CONTEXT_INTERFACE.accept_web_socket_context_error(Exception exception)
		{
			write_error(500,null,exception.ToString());

			logging.write_log(LogServices.LogEventType.EXCEPTION, "Response " + response.StatusCode + " " + response.StatusDescription, get_headers_str(response.Headers), null);

			response.Close();
		}


		#region write output
		/// <summary>
		/// Page head; {0} is the status description, used as the title.
		/// </summary>
		private const string http_error_format1 = 
			"<html>\r\n" +
			"    <head>\r\n" +
			"        <title>{0}</title>\r\n";

		/// <summary>
		/// Page body; {1} is the status code, {2} the description, {3} the server name and {4} the
		/// version string.
		/// </summary>
		private const string http_error_format2 = 
			"    </head>\r\n" +
			"    <body bgcolor=\"white\">\r\n" +
			"\r\n" +
			"            <span>\r\n" +
			"\r\n" +
			"            <h2> <i>HTTP Error {1} - {2}.</i> </h2></span>\r\n" +
			"\r\n" +
			"            <hr width=100% size=1 color=silver>\r\n" +
			"\r\n" +
			"            <b>Version Information:</b>&nbsp;{3}&nbsp;{4}\r\n" +
			"\r\n" +
			"            </font>\r\n" +
			"\r\n" +
			"    </body>\r\n" +
			"</html>\r\n";

		/// <devdoc>
		///    <para>Used for default HTTP error responses if no error page could be
		///       generated programmatically or from a file.</para>
		/// </devdoc>
		private const string http_style = 
			"<style>\r\n" +
			"  body {font-family:\"Verdana\";font-weight:normal;font-size: 8pt;color:black;} \r\n" +
			"        p {font-family:\"Verdana\";font-weight:normal;color:black;margin-top: -5px}\r\n" +
			"        b {font-family:\"Verdana\";font-weight:bold;color:black;margin-top: -5px}\r\n" +
			"        H1 { font-family:\"Verdana\";font-weight:normal;font-size:18pt;color:red }\r\n" +
			"        H2 { font-family:\"Verdana\";font-weight:normal;font-size:14pt;color:maroon }\r\n" +
			"        pre {font-family:\"Lucida Console\";font-size: 8pt}\r\n" +
			"        .marker {font-weight: bold; color: black;text-decoration: none;}\r\n" +
			"        .version {color: gray;}\r\n" +
			"        .error {margin-bottom: 10px;}\r\n" +
			"        .expandable { text-decoration:underline; font-weight:bold; color:navy; cursor:hand; }\r\n</style>\r\n";

		/// <summary>
		/// Joins the head, the style block and the body. An empty description is looked up from the
		/// code, e.g. 405 gives Method Not Allowed.
		/// </summary>
		private string format_error_message_body(string server_name, string version_string, int status_code, string status_description, string app_name) 
		{
			if (string.IsNullOrEmpty(status_description)) status_description = HttpWorkerRequest.GetStatusDescription(status_code);

			return string.Format(http_error_format1, status_description) +
				http_style +
				string.Format(http_error_format2, app_name, status_code, status_description, server_name, version_string);
		}


		/// <summary>
		/// Content length is the UTF-8 byte count, not the character count, so é counts as two. A
		/// null body sets only the status.
		/// </summary>
		private void write_entire_response_from_string(int status_code, string status_description, string body)
		{
			response.StatusCode = status_code;
			if (!string.IsNullOrEmpty(status_description)) response.StatusDescription = status_description;
		
			if (body!=null)
			{
				byte[] payload_data = Encoding.UTF8.GetBytes(body);

				response.ContentLength64 = payload_data.Length;

				response.ContentType = "text/html";
				response.ContentEncoding = Encoding.UTF8;

				response.OutputStream.Write(payload_data, 0, payload_data.Length);
			}
		}


		/// <summary>
		/// The message, often a stack trace, is put in an HTML comment after the page, so it is in
		/// the source but not shown. Keep-alive is turned off. The description is passed on as
		/// null, so it reaches only the page body.
		/// </summary>
		private void write_error(int status_code, string status_description, string message)
		{
			string payload_str = format_error_message_body(server.server_name, server.version_string, status_code, status_description, string.Empty);

			if (!string.IsNullOrEmpty(message)) payload_str = payload_str + "\r\n" + "<!--\r\n" + message + "\r\n" + "-->";

			response.KeepAlive = false;

			write_entire_response_from_string(status_code,null,payload_str);
		}


		private void write_error(int status_code, string message)
		{
			write_error(status_code, null, message);
		}


		private void write_error(int status_code)
		{
			write_error(status_code, null);
		}

		#endregion

		/// <summary>
		/// Formats headers for the log with one header per line. Example: one value gives "
		/// Accept: text/html"; several values print the name alone, then each value on its own
		/// more-indented line. The final line break is trimmed.
		/// </summary>
		private string get_headers_str(NameValueCollection headers)
		{
			var sb = new StringBuilder();

			sb.AppendLine("  Headers...");

			foreach (string key in headers.AllKeys)
			{   // we can't use get_all_raw_headers because big headers holding tokens get broken into multiple lines, which thoes off log entries
				var values = headers.GetValues(key);

				if (values.Length > 1)
				{
					sb.AppendFormat("    {0}:\r\n", key);

					foreach (string s in values)
					{
						sb.AppendFormat("      {0}\r\n", s);
					}
				}
				else if (values.Length == 1)
				{
					sb.AppendFormat("    {0}: {1}\r\n", key, values[0]);
				}
				else
				{
					sb.AppendFormat("    {0}\r\n", key);
				}
			}

			return sb.ToString().TrimEnd('\r', '\n');
		}


		/// <summary>
		/// Handles one listener request. It logs method, URL and remote end point with headers at
		/// level ALL. WebSocket upgrades go to server.process and the response is then left alone;
		/// anything else gets 405, and an exception gets a 500 page.
		/// </summary>
		public void process()
		{
			bool response_is_taken_care_of = false;

			var work_str = String.Format("{0} {1} From {2}", request.HttpMethod, request.Url.OriginalString, request.RemoteEndPoint.ToString());

			logging.write_log(LogServices.LogEventType.ALL, work_str, get_headers_str(request.Headers), null);
		
			try
			{
				// Added before branching, so upgrade and error responses both carry the server
				// name and version.
				response.Headers.Add(HttpResponseHeader.Server, this.server.server_name + " " + this.server.version_string);

				// Mono's IsWebSocketRequest is always false; there the Upgrade header tells.
				if (request.IsWebSocketRequest || ((FB_PORTABLE.Mono_Runtime != null) && "websocket".Equals(request.Headers["Upgrade"], StringComparison.OrdinalIgnoreCase)))
				{
					server.process(this);

					response_is_taken_care_of = true;
				}
				else
				{
					write_error(405);
				}
			}
			catch (Exception exception)
			{
				write_error(500,null,exception.ToString());
			}
			finally
			{
				// Only a response this method produced is logged and closed; a handed-off response
				// stays open for the WebSocket.
				if (!response_is_taken_care_of)
				{
					work_str = "Response " + response.StatusCode + " " + response.StatusDescription;
		
					logging.write_log(LogServices.LogEventType.ALL, work_str,get_headers_str(response.Headers), null);
	
					response.Close();
				}
			}
		}


	}
}
