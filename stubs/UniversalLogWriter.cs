// Stand-in, until LogServices (015) is in the build, for its UniversalLogWriter: only the members
// SelteTraAccountSettings (021), the HTTP server's file event log (010, EventLogService/LogURI)
// and the web socket server (009) call. 015's own writer needs classes the logging issue writes
// (CSVLog, CSVLogWriter, LogWriter, LocalLoggingClient); this one writes each event through
// System.Diagnostics.Trace, as 015's trace:// target does, whatever destination it is given. When
// 015's own UniversalLogWriter.cs comes into the library, this file goes out of it.
using System;
using System.Diagnostics;

namespace TalriVia.LogServices
{
	public class UniversalLogWriter : IDisposable
	{
		private string log_dest;

		public UniversalLogWriter(string log_dest)
		{
			this.log_dest = log_dest;
		}

		public void Write(LogEventType event_type, string message)
		{
			Trace.WriteLine(string.Format("{0:s} {1} {2}: {3}", DateTime.Now, event_type, log_dest, message));
		}

		public UniversalLogWriter(string log_dest, LogEventType log_level)
			: this(log_dest)
		{
			this.log_level = log_level;
		}

		public UniversalLogWriter(string log_dest, LogEventType log_level, string log_source, string log_class)
			: this(log_dest, log_level)
		{
		}

		private LogEventType log_level = LogEventType.Debug;

		public void Write(LogEventType event_type, string message, string category, string source, string class_name)
		{
			if (event_type <= log_level)
				Write(event_type, string.Format("{0} {1} {2}: {3}", source, class_name, category, message));
		}

		public void WriteWithData(LogEventType event_type, string message, string category, string source, string class_name, string data, bool xml_string)
		{
			Write(event_type, message + " " + data, category, source, class_name);
		}

		public void WriteWithData(LogEventType event_type, string message, string category, string source, string class_name, object data)
		{
			Write(event_type, (data != null) ? message + "\r\n" + data : message, category, source, class_name);
		}

		public void Flush()
		{
			Trace.Flush();
		}

		public void Dispose()
		{
		}
	}
}
