using System;
using System.Diagnostics;

namespace TalriVia
{
    /// <summary>
    /// Writes entries to the system's Application event log under a source name.
    /// </summary>
    static class EVENTLOG
    {
        public enum EventType
        {
            Error = EventLogEntryType.Error,
            Warning = EventLogEntryType.Warning,
            Information = EventLogEntryType.Information
        }

        public static void WriteEntry(string source, string text, EventType type)
        {
            EventLog.WriteEntry(source, text, (EventLogEntryType)type);
        }
    }
}
