/*
 * Server side of the WebSocket layer. FB_WEB_SOCKETS_SERVER accepts each upgrade, runs one
 * FB_SERVER_WEB_SOCKET per connection, and routes each received packet to the service registered
 * under the name at resource index 3. Each connection's process call blocks until that socket's
 * cancellation token fires, and the socket stays in opened_web_sockets_list meanwhile. A 10-second
 * timer closes sockets idle longer than inactivity_seconds. close shuts every socket, waits for
 * the list to empty, then stops the timer and clears the services. open must run before process,
 * which uses the logger open stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using System.Net;
using System.Net.WebSockets;

using TalriVia.portal_db;

namespace TalriVia.web_sockets
{
	public class FB_SERVER_WEB_SOCKET : FB_WEB_SOCKET	//This is run in an aspx page.
	{
		FB_WEB_SOCKETS_SERVER server;

		//this overrides the abstract method in the base class that is called to process received payload
		protected override void received_pkt(FB_WEB_SOCKET_PACKET pkt)
		{
			// A service error is logged and answered with an error response addressed by the
			// request's client id, service and function, so the client's read can match it.
			// Nothing is sent when the built payload type is zero.
			try
			{   //route pkt payload to selected service.
				FB_WEB_SOCKET_SERVICE_INTERFACE service = server.get_service(pkt.resource_parts[3]);

				service.received_pkt(pkt);
			}
			catch (Exception exception)
			{
				logging.write_log(LogServices.LogEventType.EXCEPTION, exception.Message, exception, id);

				// send pkt with error message

				var response = new RESPONSE();

				response.handle_exception(exception);

				FB_WEB_SOCKET_PAYLOAD_TYPE payload_type;
				string payload_str = build_response_payload_for_request_pkt(pkt, response, out payload_type);

				if (payload_type != 0) pkt.web_socket.send(build_response_resource(payload_type, pkt.resource_parts[2], pkt.resource_parts[3], pkt.resource_parts[4], response.StatusNum, response.Status), null, payload_str, null);
			}
		}


		/// <summary>
		/// Starts receiving, then blocks until the connection's cancellation token is cancelled. An
		/// exception is logged and recorded as an InternalServerError close status, with the
		/// exception text as description.
		/// </summary>
		internal void process(FB_WEB_SOCKET_LOGGING_INTERFACE logging, FB_WEB_SOCKETS_SERVER server, WebSocket web_socket)
		{
            if (logging != null) this.logging=logging;

            this.web_socket = web_socket;
            this.server = server;
		
			try
			{
				receive();

				cancellation_token_source.Token.WaitHandle.WaitOne();
			}
			catch (Exception exception)
			{
				logging.write_log(LogServices.LogEventType.EXCEPTION, exception.Message, exception, id);

				close_status = WebSocketCloseStatus.InternalServerError;
				close_status_description = exception.ToString();
			}
		}
	}


	public class FB_WEB_SOCKETS_SERVER
	{
		private System.Threading.Timer check_inactivity_timer;
		private uint inactivity_seconds;
		private FB_WEB_SOCKET_LOGGING_INTERFACE logging;

		//these are called by http context

		public async void process(FB_WEB_SOCKET_HTTP_CONTEXT_INTERFACE http_context)
		{
			// A web socket request is being processed

			FB_SERVER_WEB_SOCKET current_web_socket = null;
			WebSocket web_socket;

			try
			{
				// On Mono the handshake is done by hand; a failed accept is reported through the
				// http context and ends the call.
				web_socket = (FB_PORTABLE.Mono_Runtime != null) ? accept_web_socket_on_mono(http_context.http_listener_context) : (await http_context.http_listener_context.AcceptWebSocketAsync(null)).WebSocket;
			}
			catch (Exception exception)
			{
				http_context.accept_web_socket_context_error(exception);
				return;
			}
			
			current_web_socket = new FB_SERVER_WEB_SOCKET();

			if (logging.log_level >= LogServices.LogEventType.ALL) logging.write_log(LogServices.LogEventType.INFORMATION, "WebSocket accepted", current_web_socket.id);

			// A socket is listed only while its process call runs, which lets close wait for the
			// list to empty and lets the timer find idle sockets.
			lock (opened_web_sockets_list)
			{
				opened_web_sockets_list.Add(current_web_socket);
			}

			// Blocks for the connection's whole lifetime, until its token is cancelled.
			current_web_socket.process(this.logging, this, web_socket);

			lock (opened_web_sockets_list)
			{
				opened_web_sockets_list.Remove(current_web_socket);
			}

			current_web_socket.close(WebSocketCloseStatus.NormalClosure, "Server web socket process done");
		}
		

		/// <summary>
		/// Mono's HttpListenerContext.AcceptWebSocketAsync throws NotImplementedException, so there the
		/// upgrade is answered on the listener's own connection stream and the WebSocket made over it.
		/// </summary>
		private static WebSocket accept_web_socket_on_mono(HttpListenerContext context)
		{
			// Reads the listener's non-public Connection property and its stream field by
			// reflection, so it depends on those internal names.
			object connection = typeof(HttpListenerContext).GetProperty("Connection", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
			Stream stream = (Stream)connection.GetType().GetField("stream", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(connection);

			// Sec-WebSocket-Accept is the Base64 SHA-1 of the client's Sec-WebSocket-Key joined
			// with the fixed GUID of the WebSocket protocol.
			string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(context.Request.Headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
			byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
			stream.Write(response, 0, response.Length);

			// true marks this end as the server; no subprotocol is chosen.
			return WebSocketProtocol.CreateFromStream(stream, true, null, WebSocket.DefaultKeepAliveInterval);
		}


		private System.Collections.Generic.List<FB_WEB_SOCKET> opened_web_sockets_list = new List<FB_WEB_SOCKET>();


		/// <summary>
		/// Closes and unlists every socket idle longer than inactivity_seconds, measured against
		/// one time taken at the start. Removing an item invalidates the foreach enumerator, so the
		/// scan breaks after each removal and restarts until a pass removes nothing. Example: with
		/// 300, a socket idle 301 seconds is closed, but one idle exactly 300 stays.
		/// </summary>
		private void check_inactivity_timer_callback(object not_used)
		{
			lock (opened_web_sockets_list)
			{
				DateTime now = DateTime.Now;
				string close_status_description;
				bool removed_idle_web_socket;

				do
				{
					removed_idle_web_socket = false;

					foreach (FB_SERVER_WEB_SOCKET item in opened_web_sockets_list)
					{
						if ((now - item.last_activity_date_time).TotalSeconds > this.inactivity_seconds)
						{
							close_status_description = string.Format("Web Socket was inactive for more than {0} seconds.", this.inactivity_seconds);

							item.logging.write_log(LogServices.LogEventType.EXCEPTION, close_status_description, item.id);
						
							item.close(WebSocketCloseStatus.NormalClosure, close_status_description);

							opened_web_sockets_list.Remove(item);

							removed_idle_web_socket = true;
							break;
						}
					}
				}
				while (removed_idle_web_socket);
			}
		}
		

		/// <summary>
		/// Closes every listed socket, then polls every 100 ms until each process call has unlisted
		/// its socket, so this blocks until all connections end.
		/// </summary>
		public void close(WebSocketCloseStatus close_status, string close_status_description)
		{

			lock (opened_web_sockets_list)
			{
				foreach (FB_SERVER_WEB_SOCKET item in opened_web_sockets_list)
				{
					item.close(close_status, close_status_description);
				}
			}

			while (true)
			{
				lock (opened_web_sockets_list)
				{
					if (opened_web_sockets_list.Count == 0) break;
				}

				System.Threading.Thread.Sleep(100);
			}

			if (check_inactivity_timer != null)
			{
				check_inactivity_timer.Dispose();
				check_inactivity_timer = null;
			}

			registered_service_name_dictionary.Clear();
		}


		public virtual void open(FB_WEB_SOCKET_LOGGING_INTERFACE logging, uint inactivity_seconds)
		{
			this.logging = logging;
			this.inactivity_seconds = inactivity_seconds;

			// First check after 10 seconds, then every 10 seconds.
			check_inactivity_timer = new System.Threading.Timer(check_inactivity_timer_callback, null, 10*1000, 10*1000);
		}


		/// <summary>
		/// Names match case-insensitively, so portal_db and Portal_DB are one entry.
		/// </summary>
		public Dictionary<string, FB_WEB_SOCKET_SERVICE_INTERFACE> registered_service_name_dictionary = new Dictionary<string, FB_WEB_SOCKET_SERVICE_INTERFACE>(StringComparer.OrdinalIgnoreCase);

		internal FB_WEB_SOCKET_SERVICE_INTERFACE get_service(string service_name)
		{
			FB_WEB_SOCKET_SERVICE_INTERFACE service;

			lock (registered_service_name_dictionary)
			{
				if (!registered_service_name_dictionary.TryGetValue(service_name, out service))
				{
                    // Unknown names raise UNBOUND_SERVICE_NAME, which received_pkt turns into an
                    // error response.
                    FB_EXCEPTION.throw_fb_exception(FB_WEB_SOCKETS_MSG_CLASS.UNBOUND_SERVICE_NAME, service_name);
				}

				return service;
			}
		}


		public void unregister_service(FB_WEB_SOCKET_SERVICE_INTERFACE service)
		{
			lock (registered_service_name_dictionary)
			{
				try
				{
					// Removing a name that is not registered does nothing, and any exception here
					// is swallowed.
					registered_service_name_dictionary.Remove(service.name);
				}
				catch { }
			}
		}


		public void register_service(FB_WEB_SOCKET_SERVICE_INTERFACE service)
		{
			lock (registered_service_name_dictionary)
			{
				// Dictionary.Add throws if the name is already registered in any casing.
				registered_service_name_dictionary.Add(service.name, service);
			}
		}
	}
}
