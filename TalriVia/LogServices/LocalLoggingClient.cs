using System.Diagnostics;

namespace TalriVia.LogServices
{
    /// <summary>
    /// The in-process way into the logging server of this program. A source of "$name$source"
    /// names the log; without a server running the entry goes to Trace.
    /// </summary>
    public static class LocalLoggingClient
    {
        public static void WriteToLog(LogEvent le)
        {
            LoggingServer server = LoggingServer.Running;
            if (server != null)
                server.WriteToLog(le);
            else
                Trace.WriteLine(le.ToString());
        }
    }
}
