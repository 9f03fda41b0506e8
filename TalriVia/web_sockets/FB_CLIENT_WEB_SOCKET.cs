/*
 * Client side of a request and reply channel over one WebSocket. A caller opens a numbered
 * instance, sends requests tagged with its id, and reads the replies that received_pkt files into
 * that instance's queue. open connects first; open_instance reconnects if the socket is no longer
 * open, and close_instance drops an instance so replies that arrive later are discarded. The
 * instance dictionary is shared between the receiving side and caller threads under lock(this),
 * and ids come from one static counter. open_verify_login builds a client that falls back to an
 * HTTP service when the WebSocket cannot be opened, and verify_login takes the matching path.
 */
using System;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using TalriVia.portal_db;
using TalriVia.LogServices;

namespace TalriVia.web_sockets
{
	public class FB_CLIENT_WEB_SOCKET: FB_WEB_SOCKET	//This is run on client.
	{
		private Uri	 uri;
		private string  http_url;

		private ClientWebSocket client_web_socket;

		/// <summary>
		/// Shared by every client object and guarded by a lock on the type, so instance ids are
		/// unique across connections in the process.
		/// </summary>
		private static int global_client_instance_id;
		/// <summary>
		/// Keyed by the instance id as a decimal string, the same text that goes into the request
		/// resource.
		/// </summary>
		private Dictionary<string, CLIENT_INSTANCE> client_instance_dictionary = new Dictionary<string,CLIENT_INSTANCE>();


		protected override void received_pkt(FB_WEB_SOCKET_PACKET pkt)	//this overrides the abstract method in the base class that is called to process received payload
		{
			CLIENT_INSTANCE client_instance;

			lock (this)
			{   // locked to make sure instance was not just closed by client thread calling close_client_instance
				// Index 1 of a received reply's resource is used as the instance id; a reply whose
				// id is no longer registered is dropped.
				if (!client_instance_dictionary.TryGetValue(pkt.resource_parts[1], out client_instance))
				{
					//this is normal, it happens if service client instance closes before getting all responses.

					return;
				}

				client_instance.received_pkt_queue.Enqueue(pkt);
				// The packet is enqueued and the event set under the same lock that read uses, so
				// the queue count and the event stay in step.
				client_instance.received_event.Set();
			}
		}


		/// <summary>
		/// Returns the next queued reply for an instance, waiting up to timeout_msecs when the
		/// queue is empty; zero or less makes it a non-blocking poll. Throws for an id that is not
		/// open, and returns null if the wait ends on timeout or cancellation with nothing queued.
		/// </summary>
		public FB_WEB_SOCKET_PACKET read(int client_instance_id, int timeout_msecs)
		{
			CLIENT_INSTANCE client_instance;

			lock (this)
			{
				if (!client_instance_dictionary.TryGetValue(client_instance_id.ToString(), out client_instance))
				{
					throw new Exception("Unknown client instance id");
				}

				if (client_instance.received_pkt_queue.Count > 0)
				{
					// Taking the last queued packet clears the event, so a later wait does not
					// wake for a packet already consumed.
					if (client_instance.received_pkt_queue.Count == 1) client_instance.received_event.Reset();
					return client_instance.received_pkt_queue.Dequeue();
				}
			}

			if (timeout_msecs > 0)
			{
				WaitHandle[] wait_handles = new []{client_instance.received_event, cancellation_token_source.Token.WaitHandle};

				// Returns on a reply, on cancellation of the connection's token, or on timeout;
				// the queue is checked again in every case.
				WaitHandle.WaitAny(wait_handles, timeout_msecs);
				

				lock (this)
				{
					if (client_instance.received_pkt_queue.Count > 0)
					{
						return client_instance.received_pkt_queue.Dequeue();
					}
				}
			}

			return null;
		}


	    /// <summary>
	    /// Blocks until the connection handshake completes or throws, and must run before
	    /// open_instance, which reads web_socket. A null logging keeps the current logger.
	    /// </summary>
	    public void open(FB_WEB_SOCKET_LOGGING_INTERFACE logging, Uri uri)
	    {	
            if (logging != null) this.logging=logging;

            this.uri = uri;

            client_web_socket = new ClientWebSocket();
            this.web_socket = client_web_socket;

            this.cancellation_token_source = new CancellationTokenSource();

            client_web_socket.ConnectAsync(uri, System.Threading.CancellationToken.None).Wait();
 
            receive();
	    }


		/// <summary>
		/// An id of -1 means no instance was made and is ignored. The entry is removed before the
		/// instance is closed, so received_pkt drops any reply that arrives afterwards.
		/// </summary>
		public void close_instance(int client_instance_id)
		{
			lock (this)
			{
				if (client_instance_id != -1)
				{
					CLIENT_INSTANCE client_instance;

					client_instance_dictionary.TryGetValue(client_instance_id.ToString(), out client_instance);
					client_instance_dictionary.Remove(client_instance_id.ToString());

					if (client_instance != null) client_instance.close();
				}
			}
		}



		/// <summary>
		/// Registers a new instance and returns its id, handing back the event that received_pkt
		/// sets on each reply. If the socket is not open, it is closed, replaced and reconnected
		/// with a new cancellation source. On any failure the instance is removed and the exception
		/// rethrown.
		/// </summary>
		public int open_instance(out AutoResetEvent received_event)
		{
			int client_instance_id = -1;

			try
			{
				lock (typeof(FB_CLIENT_WEB_SOCKET))
				{
					client_instance_id = ++global_client_instance_id;
					// The increment wraps: after int.MaxValue the next value is int.MinValue, so
					// the counter restarts at 1 and ids stay positive and never -1.
					if (client_instance_id < 0) client_instance_id = global_client_instance_id = 1;
				}
		
				CLIENT_INSTANCE client_instance;

				lock (this)
				{
					client_instance= new CLIENT_INSTANCE();
					client_instance.open();

					received_event = client_instance.received_event;

					client_instance_dictionary.Add(client_instance_id.ToString(), client_instance);
				}

				if (web_socket.State != WebSocketState.Open)	// handle the case in which the previous client instance left the socket in a bad state.
				{												// We need to shutdown and re-open.

					// Close errors are ignored because the old socket may already be broken.
					try { close(WebSocketCloseStatus.InternalServerError, "Re-opening for client open"); } catch {}

					client_web_socket = new ClientWebSocket();
					this.web_socket = client_web_socket;
                    this.cancellation_token_source = new CancellationTokenSource();

		            client_web_socket.ConnectAsync(uri, cancellation_token_source.Token).Wait();			
		            receive();
				}
			}
			catch (Exception exception)
			{
				try { close_instance(client_instance_id); } catch {}
				throw exception;
			}

			return client_instance_id;
		}


		public int open_instance()
		{
			return open_instance(out AutoResetEvent received_event);
		}


		/// <summary>
		/// With a WebSocket, sends a portal_db verify_login request on a one-use instance and waits
		/// 5 seconds for the reply. Without one, it calls the HTTP service at http_url instead. The
		/// instance is closed whatever the outcome.
		/// </summary>
		public void verify_login(string login_session_id, bool dont_update_last_activity_date_time)
		{
			if (client_web_socket != null)
			{
				int client_instance_id = -1;

				try
				{
					client_instance_id = open_instance();

					string payload_str;

					if (dont_update_last_activity_date_time)
					{
						var sb = new StringBuilder("{");
						sb.Append (FB_WEB_SOCKET.serialize_to_json(new VERIFY_LOGIN(true), "root"));
						sb.Append ("}");
						payload_str = sb.ToString();
					}	
					else payload_str = null;

					// The session id is URI-encoded because it travels inside the resource path.
					send(FB_WEB_SOCKET.build_request_resource( payload_str==null ? FB_WEB_SOCKET_PAYLOAD_TYPE.EMPTY : FB_WEB_SOCKET_PAYLOAD_TYPE.JSON, FB_WEB_SOCKET_PAYLOAD_TYPE.EMPTY, client_instance_id.ToString(), "portal_db", "verify_login", encode_uri(login_session_id)), null, payload_str, null);

					FB_WEB_SOCKET_PACKET pkt = read(client_instance_id, 5*1000);
				
					if (pkt==null) throw new Exception("Timeout error verifying login session id");

					// Index 4 of the reply is the status number and index 5 its message. "0" means
					// success; any other value is parsed and thrown as an FB exception.
					if (pkt.resource_parts[4] != "0")
					{
						// the business logic code or server threw an exception
						var error = new FB_ERROR();

						error.error_number = uint.Parse(pkt.resource_parts[4]);
						error.error_message = pkt.resource_parts[5];

						FB_EXCEPTION.throw_fb_exception(error);
					}
				}
				finally
				{
					if (client_instance_id != -1) close_instance(client_instance_id);
				}
			}
			else
			{
				PORTAL_DB_CORE.call_xml_http_service(http_url, "portal_db", login_session_id, new VERIFY_LOGIN(), null, typeof(VERIFY_LOGIN_RESPONSE), null, out object unused_response);
			}
		}


		public void verify_login(string login_session_id)
		{
			verify_login(login_session_id, false);
		}


		/// <summary>
		/// Never throws on a failed connection. Any error leaves success false, and the client
		/// comes back in HTTP mode with client_web_socket null. With no WebSocket URL, a local
		/// server's port is used when its settings exist.
		/// </summary>
		public static FB_CLIENT_WEB_SOCKET open_verify_login(FB_WEB_SOCKET_LOGGING_INTERFACE logging, string web_socket_url, string http_url)
		{
			bool success = false;

			var client = new FB_CLIENT_WEB_SOCKET();

			try
			{
				if (String.IsNullOrEmpty(web_socket_url) && FB_WEB_SOCKETS_INIT_OVERLAY.server!=null && FB_WEB_SOCKETS_INIT_OVERLAY.server.settings!=null) web_socket_url = String.Format("ws://localhost:{0}", FB_WEB_SOCKETS_INIT_OVERLAY.server.settings.port_number);

				if (!String.IsNullOrEmpty(web_socket_url))
				{
					var uri_builder = new UriBuilder(web_socket_url);

					if (uri_builder.Scheme == "http") uri_builder.Scheme = "ws";
					else if (uri_builder.Scheme == "https") uri_builder.Scheme = "wss";

					client.open(logging, uri_builder.Uri);

					success=true;
				}
			}
			catch
			{
				//do nothing
			}

			if (!success)
			{
				client.client_web_socket = null;
				// With no HTTP URL given, the HTTP service's server URL is used.
				if (String.IsNullOrEmpty(http_url)) http_url = HTTP_SERVICE_API.http_service.server_url;

				client.http_url = http_url;
			}

			return client;
		}
	}
}
