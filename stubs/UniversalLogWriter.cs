// Stand-in, until LogServices (015) is in the build, for its UniversalLogWriter: only the members
// SelteTraAccountSettings (021) and the web socket server (009) call. 015's own writer needs
// classes the logging issue writes (CSVLog, CSVLogWriter, LogWriter, LocalLoggingClient); this one
// writes each event at or below its level through System.Diagnostics.Trace, as 015's trace://
// target does, whatever destination it is given. When 015's own UniversalLogWriter.cs comes into
// the library, this file goes out of it.
using System;
using System.Diagnostics;

namespace TalriVia.LogServices
{
	public class UniversalLogWriter : IDisposable
	{
		private string log_dest;
		private LogEventType log_level = LogEventType.Debug;

		public UniversalLogWriter(string log_dest)
		{
			this.log_dest = log_dest;
		}

		public UniversalLogWriter(string log_dest, LogEventType log_level, string log_source, string log_class)
		{
			this.log_dest = log_dest;
			this.log_level = log_level;
		}

		public void Write(LogEventType event_type, string message)
		{
			WriteWithData(event_type, message, null, log_dest, null, null);
		}

		public void Write(LogEventType event_type, string message, string category, string source, string class_name)
		{
			WriteWithData(event_type, message, category, source, class_name, null);
		}

		public void WriteWithData(LogEventType event_type, string message, string category, string source, string class_name, object data)
		{
			if (log_level >= event_type)
				Trace.WriteLine(string.Format("{0:s} {1} {2} {3} {4}: {5}{6}", DateTime.Now, event_type, source, class_name, category, message, (data != null) ? "\r\n" + data : ""));
		}

		public void Dispose()
		{
		}
	}
}
