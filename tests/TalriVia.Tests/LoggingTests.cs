using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TalriVia.LogServices;
using TalriVia.SharedUtility;
using Xunit;

namespace TalriVia.Tests
{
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
