using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using TalriVia;
using TalriVia.web_sockets;
using Xunit;

namespace TalriVia.Tests
{
	// A module of the test's loader config: it registers the "Echo" service with the web socket
	// server, as the logging overlay registers "LoggingService". Echo answers with the payload in
	// upper case.
	public class ECHO_SERVICE_OVERLAY : LOADER_INTERFACE, FB_WEB_SOCKET_SERVICE_INTERFACE
	{
		public string name { get { return "Echo"; } }

		public void received_pkt(FB_WEB_SOCKET_PACKET pkt)
		{
			pkt.web_socket.send(FB_WEB_SOCKET.build_response_resource(FB_WEB_SOCKET_PAYLOAD_TYPE.TEXT, pkt.resource_parts[2], name, pkt.resource_parts[4], 0, null), null, pkt.payload_str.ToUpper(), null);
		}

		public static FB_ERROR init_overlay(object loader_callback_ptr, string cmd_line)
		{
			if (cmd_line.IndexOf("/U", StringComparison.OrdinalIgnoreCase) < 0)
				FB_WEB_SOCKETS_INIT_OVERLAY.server.register_service(new ECHO_SERVICE_OVERLAY());
			return new FB_ERROR(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.OK);
		}
	}

	public class WebSocketTests
	{
		static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;

		// A Loader of its own name beside the Loader (as LoaderTests makes them), started through
		// LOADER_CLIENT. Its config loads the web socket overlay and the echo module; the server
		// listens on a free port.
		static LOADER_CLIENT start_loader(string name, out int port)
		{
			port = LOADER_RUN.free_port();
			return LOADER_RUN.start(name, "<Configuration><Loader>"
				+ "<Module><FileName>TalriVia.dll</FileName><Overlay>TalriVia.web_sockets.FB_WEB_SOCKETS_INIT_OVERLAY</Overlay></Module>"
				+ "<Module><FileName>TalriVia.Tests.dll</FileName><Overlay>TalriVia.Tests.ECHO_SERVICE_OVERLAY</Overlay></Module>"
				+ "</Loader><FB_WEB_SOCKETS><port_number>" + port + "</port_number></FB_WEB_SOCKETS></Configuration>");
		}

		[Fact]
		public void Client_reaches_a_registered_service_and_unloading_closes_the_server()
		{
			int port;
			LOADER_CLIENT loader = start_loader("WsTestEcho", out port);
			FB_CLIENT_WEB_SOCKET client = new FB_CLIENT_WEB_SOCKET();
			client.open(null, new Uri("ws://127.0.0.1:" + port + "/"));
			int id = client.open_instance();

			client.send(FB_WEB_SOCKET.build_request_resource(FB_WEB_SOCKET_PAYLOAD_TYPE.TEXT, FB_WEB_SOCKET_PAYLOAD_TYPE.TEXT, id.ToString(), "Echo", "say", null), "fax");
			FB_WEB_SOCKET_PACKET answer = client.read(id, 10000);

			Assert.Equal(new[] { "1", id.ToString(), "Echo", "say", "0", "Success" }, answer.resource_parts);
			Assert.Equal("FAX", answer.payload_str);

			LOADER_RUN.unload(loader);
			Assert.True(client.cancellation_token_source.Token.WaitHandle.WaitOne(10000));
			Assert.Equal("Web Server stopped", client.close_status_description);
			Assert.Throws<AggregateException>(() => new FB_CLIENT_WEB_SOCKET().open(null, new Uri("ws://127.0.0.1:" + port + "/")));
		}

		[Fact]
		public void Unknown_service_gets_the_servers_error_answer()
		{
			// verify_login asks the "portal_db" service, which no module here registers.
			int port;
			LOADER_CLIENT loader = start_loader("WsTestUnknown", out port);
			FB_CLIENT_WEB_SOCKET client = new FB_CLIENT_WEB_SOCKET();
			client.open(null, new Uri("ws://127.0.0.1:" + port + "/"));

			FB_EXCEPTION e = Assert.Throws<FB_EXCEPTION>(() => client.verify_login("session-1"));
			Assert.Equal(((uint)FB_MSG_CLASSES.WE << 16) | (uint)FB_WEB_SOCKETS_MSG_CLASS.UNBOUND_SERVICE_NAME, e.fb_error.error_number);
			Assert.Equal("No web socket service is registered under the name portal_db", e.fb_error.error_message);

			// A request that is no web socket upgrade is refused.
			WebException refused = Assert.Throws<WebException>(() => WebRequest.Create("http://127.0.0.1:" + port + "/").GetResponse());
			Assert.Equal(HttpStatusCode.MethodNotAllowed, ((HttpWebResponse)refused.Response).StatusCode);
			LOADER_RUN.unload(loader);
		}
	}
}
