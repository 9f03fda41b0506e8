// Stand-in, until LogServices (015) is in the build, for its UniversalLogWriter: only the members
// SelteTraAccountSettings (021) calls. 015's own writer needs classes the logging issue writes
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

		public void Dispose()
		{
		}
	}
}
