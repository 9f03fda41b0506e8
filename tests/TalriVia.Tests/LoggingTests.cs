using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TalriVia.LogServices;
using TalriVia.SharedUtility;
using TalriVia.web_sockets;
using Xunit;

namespace TalriVia.Tests
{
	// A module of the logging test's loader config: it gives the HTTP service an account, as a
	// UserService module would, so that a request can sign on as a user.
	public class LOG_READER_OVERLAY : LOADER_INTERFACE
	{
		public static FB_ERROR init_overlay(object loader_callback_ptr, string cmd_line)
		{
			if (cmd_line.IndexOf("/U", StringComparison.OrdinalIgnoreCase) < 0)
				HTTP_INIT_OVERLAY.http_svc.register_service_user("LogReader", "secret");
			return new FB_ERROR(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.OK);
		}
	}

	// The Loader program, in a process of its own, loads the HTTP server (with accounts, not
	// no_user_lookup), the account module, the web socket server and the logging overlay, whose
	// syslog and TCP captures listen on free ports.
	public class LoggingServerFixture : IDisposable
	{
		static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
		readonly LOADER_CLIENT loader;
		public readonly string url;
		public readonly int ws_port = LOADER_RUN.free_port(), syslog_port = LOADER_RUN.free_port(), tcp_port = LOADER_RUN.free_port();

		public LoggingServerFixture()
		{
			int http_port = LOADER_RUN.free_port();
			string logs = Path.Combine(dir, "LogTestRun.logs");
			if (Directory.Exists(logs))
				Directory.Delete(logs, true);

			loader = LOADER_RUN.start("LogTestRun", "<Configuration><Loader>" +
				"<Module><FileName>TalriVia.dll</FileName><Overlay>TalriVia.HTTP_INIT_OVERLAY</Overlay></Module>" +
				"<Module><FileName>TalriVia.Tests.dll</FileName><Overlay>TalriVia.Tests.LOG_READER_OVERLAY</Overlay></Module>" +
				"<Module><FileName>TalriVia.dll</FileName><Overlay>TalriVia.web_sockets.FB_WEB_SOCKETS_INIT_OVERLAY</Overlay></Module>" +
				"<Module><FileName>TalriVia.dll</FileName><Overlay>TalriVia.LoggingLoader.LoggingLoader_INIT_OVERLAY</Overlay></Module>" +
				"</Loader><EventLogService><LogPath>" + logs + "</LogPath></EventLogService>" +
				"<HttpService><server_name>TalriVia</server_name><server_port>" + http_port + "</server_port>" +
				"<temp_in_memory>1</temp_in_memory><web_site><physical_path>" + dir + "</physical_path></web_site></HttpService>" +
				"<FB_WEB_SOCKETS><port_number>" + ws_port + "</port_number></FB_WEB_SOCKETS>" +
				"<LoggingLoaderService><LogPath>" + logs + "</LogPath><SysLog_Capture>1</SysLog_Capture><SysLog_Port>" + syslog_port + "</SysLog_Port>" +
				"<TCPLog_Capture>1</TCPLog_Capture><TCPLog_Port>" + tcp_port + "</TCPLog_Port></LoggingLoaderService></Configuration>");
			url = "http://127.0.0.1:" + http_port + "/HttpService.api";
		}

		public void Dispose()
		{
			LOADER_RUN.unload(loader);
		}
	}

	public class LoggingTests : IClassFixture<LoggingServerFixture>
	{
		readonly LoggingServerFixture server;

		public LoggingTests(LoggingServerFixture server)
		{
			this.server = server;
		}

		// The LoggingService reply to a TAGLIST request to the service, sent as the given user
		// (none: null).
		XmlNode logging_service(string request, string user, string service = "LoggingService")
		{
			using (WebClient wc = new WebClient())
			{
				XmlDocument reply = new XmlDocument();
				reply.LoadXml(wc.UploadString(server.url, "<HttpService>" + (user == null ? "" : "<UserName>" + user + "</UserName><Password>secret</Password>") +
					"<" + service + ">" + request + "</" + service + "></HttpService>"));
				return reply.SelectSingleNode("/HttpService/LoggingService");
			}
		}

		// The messages of the default log, once it holds the one looked for (the captures write as
		// their packets come).
		string[] log_messages_with(string message)
		{
			string[] messages = null;
			for (int i = 0; i < 100 && (messages == null || !messages.Contains(message)); i++)
			{
				if (messages != null)
					Thread.Sleep(100);
				XmlNode read = logging_service("<ReadLog function=\"true\"/><LogId>0</LogId><StartIndex>0</StartIndex><ReadCount>1000</ReadCount>", "LogReader");
				messages = read.SelectSingleNode("LogEntries").InnerText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(row => new LogEvent(row.TrimEnd('\r')).Message).ToArray();
			}
			return messages;
		}

		[Fact]
		public void Syslog_message_and_tcp_line_land_in_the_file_log()
		{
			using (UdpClient udp = new UdpClient())
			{
				byte[] packet = Encoding.ASCII.GetBytes("<11>Dec 14 07:30:00 gateway1 fax: line down");
				udp.Send(packet, packet.Length, "127.0.0.1", server.syslog_port);
			}
			Assert.Contains("<11>Dec 14 07:30:00 gateway1 fax: line down", log_messages_with("<11>Dec 14 07:30:00 gateway1 fax: line down"));

			using (TcpClient tcp = new TcpClient("127.0.0.1", server.tcp_port))
			using (StreamWriter sw = new StreamWriter(tcp.GetStream()))
				sw.WriteLine(new LogEvent(LogEventType.Brief, "FaxPort", "Port1", "page sent"));
			Assert.Contains("page sent", log_messages_with("page sent"));
		}

		[Fact]
		public void WriteLog_over_http_and_over_the_web_socket_adds_entries_ReadLog_returns()
		{
			XmlNode written = logging_service("<WriteLog function=\"true\"/><LogEntry>" + new LogEvent(LogEventType.Brief, "Tests", "Http", "written over http") + "</LogEntry>", null);
			Assert.Equal("0", written.SelectSingleNode("STATUS_NUM").InnerText);
			Assert.Contains("written over http", log_messages_with("written over http"));

			// The client reads on in the background (an async void), which xunit would wait for
			// until the server lets the socket go; run off its context, the test need not.
			System.Threading.Tasks.Task.Run(() =>
			{
				FB_CLIENT_WEB_SOCKET client = new FB_CLIENT_WEB_SOCKET();
				client.open(null, new Uri("ws://127.0.0.1:" + server.ws_port + "/"));
				int id = client.open_instance();
				// a response payload type that is no number gets no answer, and the next request still does
				client.send("3/x/" + id + "/LoggingService/WriteLog", "{\"root\":{}}");
				client.send(FB_WEB_SOCKET.build_request_resource(FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML, FB_WEB_SOCKET_PAYLOAD_TYPE.JSON_TO_XML, id.ToString(), "LoggingService", "WriteLog", null),
					"{\"root\":{\"LogEntry\":\"" + new LogEvent(LogEventType.Brief, "Tests", "WebSocket", "written over the web socket") + "\"}}");
				Assert.Equal("0", client.read(id, 10000).resource_parts[4]);
				client.close(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "done");
			}).Wait();
			Assert.Contains("written over the web socket", log_messages_with("written over the web socket"));
		}

		[Fact]
		public void Request_without_a_user_gets_401_for_a_function_that_needs_one()
		{
			Assert.Equal("401", logging_service("<ReadLog function=\"true\"/><LogId>0</LogId>", null).SelectSingleNode("STATUS_NUM").InnerText);
			Assert.Equal("0", logging_service("<FlushLog function=\"true\"/><LogId>0</LogId>", null).SelectSingleNode("STATUS_NUM").InnerText);
			// WebLog wants a user for every function.
			Assert.Equal("401", logging_service("<FlushLog function=\"true\"/><LogId>0</LogId>", null, "WebLog").SelectSingleNode("STATUS_NUM").InnerText);
			Assert.NotNull(logging_service("<FlushLog function=\"true\"/><LogId>0</LogId>", "LogReader", "WebLog").SelectSingleNode("FlushLogResponse"));
		}
	}

	public class LogServicesTests
	{
		static readonly string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogServicesTestRun");

		static LogServicesTests()
		{
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Directory.CreateDirectory(dir);
			// Mono's event log writes nothing without a store of its own.
			if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "eventlog"));
		}

		static void write(string dest, string message)
		{
			using (UniversalLogWriter writer = new UniversalLogWriter(dest, LogEventType.Brief, "Tests", null))
			{
				writer.Write(LogEventType.Brief, message, "cat");
				writer.Write(LogEventType.Debug, message + " (above the level)", "cat");
			}
		}

		static string[] rows(string file)
		{
			CSVLog log = new CSVLog(file, FileAccess.Read, true, 10, 10);
			try
			{
				return Enumerable.Range(0, log.RecordCount).Select(i => new LogEvent(log.Read(i)).Message).ToArray();
			}
			finally
			{
				log.Dispose();
			}
		}

		static string received_line(TcpListener listener)
		{
			using (TcpClient client = listener.AcceptTcpClient())
			using (StreamReader sr = new StreamReader(client.GetStream()))
				return sr.ReadLine();
		}

		static LoggingServer start_server(string name)
		{
			TAGLIST cfg = new TAGLIST();
			cfg.SetProperty("LogPath", Path.Combine(dir, name));
			cfg.SetProperty("LogService_FileLogName", "MAIN");
			LoggingServer server = new LoggingServer();
			server.Start(cfg);
			return server;
		}

		static TAGLIST request(string function, params object[] keys_and_values)
		{
			TAGLIST tl = new TAGLIST(function);
			for (int i = 0; i < keys_and_values.Length; i += 2)
				tl.SetProperty((string)keys_and_values[i], keys_and_values[i + 1]);
			return tl;
		}

		static string[] messages(TAGLIST read_response)
		{
			return read_response.GetProperty<string>("LogEntries").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
				.Select(row => new LogEvent(row).Message).ToArray();
		}

		[Fact]
		public void UniversalLogWriter_writes_to_each_kind_of_target()
		{
			LoggingServer server = start_server("inprocess");
			try
			{
				write("$OTHER$", "to the server in this program");
				int id = server.Dispatch(request("OpenLog", "LogName", "OTHER")).GetProperty<int>("LogId");
				Assert.Equal(new[] { "to the server in this program" }, messages(server.Dispatch(request("ReadLog", "LogId", id, "StartIndex", 0, "ReadCount", 10))));
			}
			finally
			{
				server.Stop();
			}

			write("csv://" + Path.Combine(dir, "plain.log"), "to the file");
			Assert.Equal(new[] { "to the file" }, rows(Path.Combine(dir, "plain.log")));

			write("csvzip://" + Path.Combine(dir, "packed.log"), "to the compressed file");
			Assert.Equal(new[] { "to the compressed file" }, rows(Path.Combine(dir, "packed.FGZ")));

			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			write("tcp://127.0.0.1:" + port, "over tcp");
			Assert.Equal("over tcp", new LogEvent(received_line(listener)).Message);
			write("tcp://127.0.0.1:" + port + "?buffered=true", "over tcp, buffered");
			Assert.Equal("over tcp, buffered", new LogEvent(received_line(listener)).Message);
			listener.Stop();

			StringWriter traced = new StringWriter();
			TextWriterTraceListener trace_listener = new TextWriterTraceListener(traced);
			Trace.Listeners.Add(trace_listener);
			write("trace://Trace", "to trace");
			Trace.Listeners.Remove(trace_listener);
			Assert.Contains("to trace", traced.ToString());
			Assert.DoesNotContain("above the level", traced.ToString());

			write("event://TalriViaTests", "to the event log");
			Assert.Contains(new EventLog("TalriViaTests").Entries.Cast<EventLogEntry>(), e => e.Message.Contains("to the event log"));
		}

		[Fact]
		public void LogServiceSetup_saves_a_log_path_that_exists_and_refuses_one_that_does_not()
		{
			string path = Path.Combine(dir, "setup");
			Directory.CreateDirectory(path);
			using (LogServiceSetup form = new LogServiceSetup())
			{
				form.Show();
				TextBox log_path = (TextBox)form.Controls.Find("LOG_PATH", true)[0];
				Button ok = (Button)form.Controls.Find("BUTTON_OK", true)[0];
				log_path.Text = Path.Combine(dir, "no such folder");
				Assert.False(ok.Enabled);
				log_path.Text = path;
				Assert.True(ok.Enabled);
				ok.PerformClick();
				Assert.Equal(DialogResult.OK, form.DialogResult);
			}
			TalriVia.LogServices.Properties.Settings.Default.Reload();
			Assert.Equal(path, TalriVia.LogServices.Properties.Settings.Default.LogPath);
		}

		[Fact]
		public void DeleteLog_refuses_the_open_log_named_in_lower_case()
		{
			LoggingServer server = start_server("delete");
			try
			{
				server.Dispatch(request("WriteLog", "LogEntry", new LogEvent(LogEventType.Brief, "Fax", "Port1", "kept").ToString()));
				Exception err = Assert.ThrowsAny<Exception>(() => server.Dispatch(request("DeleteLog", "LogName", "main.log")));
				Assert.Contains("open log", err.Message);
				Assert.True(File.Exists(Path.Combine(dir, "delete", "MAIN.LOG")));
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void A_file_given_as_data_travels_in_the_row_as_its_bytes()
		{
			string file = Path.Combine(dir, "attached.bin");
			File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
			LogEvent le = new LogEvent(LogEventType.Brief, "Fax", "Port1", "page image");
			le.Data = new TAGLIST_FILE(file);

			Assert.Equal(new byte[] { 1, 2, 3 }, new LogEvent(le.ToString()).Data);
		}

		[Fact]
		public void Filtered_view_holds_the_matching_rows_and_follows_the_log()
		{
			LoggingServer server = start_server("filter");
			try
			{
				server.Dispatch(request("WriteLog", "LogEntries",
					new LogEvent(LogEventType.Error, "Fax", "Port1", "dial failed") + Environment.NewLine +
					new LogEvent(LogEventType.Brief, "Fax", "Port2", "dial done") + Environment.NewLine +
					new LogEvent(LogEventType.Error, "Web", "Site", "no page")));
				TAGLIST view = server.Dispatch(request("OpenFilteredView", "LogName", "MAIN", "Source", "fax", "Level", "Warning"));
				int id = view.GetProperty<int>("LogId");
				Assert.True(id <= -10);

				server.Dispatch(request("WriteLog", "LogEntry", new LogEvent(LogEventType.Warning, "Fax", "Port1", "line busy").ToString()));
				TAGLIST read = server.Dispatch(request("ReadFilteredView", "LogId", id, "StartIndex", 0, "ReadCount", 10));
				Assert.Equal(new[] { "dial failed", "line busy" }, messages(read));

				Assert.Contains("line busy", server.Dispatch(request("GetDataHTML", "LogId", id, "StartIndex", 1)).GetProperty<string>("HtmlString"));
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
