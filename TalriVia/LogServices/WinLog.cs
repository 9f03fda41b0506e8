using System;
using System.Diagnostics;

namespace TalriVia.LogServices
{
    /// <summary>
    /// A Windows event log as a log: its entries read back as LogEvent rows (those an
    /// EventLogWriter wrote with their source, class, category and data), and rows written to it
    /// go through an EventLogWriter.
    /// </summary>
    public class WinLog : ILog
    {
        private EventLog log;
        private EventLogWriter writer;

        public event OnExceptionDelegate OnException;
        public event WriteToLogDelegateShort OnNewLogEntry;

        public int ID { get; set; }
        public int UsageCount { get; set; }
        public DateTime LastAccess { get; set; }
        public bool OpenedByHttp { get; set; }

        public WinLog(string logName)
        {
            log = new EventLog(logName);
            UsageCount = 1;
        }

        public int RecordCount
        {
            get { return log.Entries.Count; }
        }

        /// <summary>
        /// An event log is no file of its own.
        /// </summary>
        public long Length
        {
            get { return 0; }
        }

        public string Name
        {
            get { return log.Log; }
        }

        public string Read(int recordIndex)
        {
            EventLogEntry entry = log.Entries[recordIndex];
            LogEvent le = EventLogCapture.ParseFriendlyEventLogEntry(entry, log.Log);
            if (le == null)
            {
                // Any other entry as EventLogCapture passes it on.
                le = new LogEvent(entry.EntryType == EventLogEntryType.Error ? LogEventType.Error
                    : entry.EntryType == EventLogEntryType.Warning ? LogEventType.Warning : LogEventType.Verbose,
                    "EventLog", entry.Source, entry.Message, log.Log);
                le.TimeStamp = entry.TimeGenerated;
            }
            le.ID = entry.Index;
            return le.ToString();
        }

        public void Write(string line)
        {
            lock (this)
            {
                if (writer == null)
                    writer = new EventLogWriter(LogEventType.Debug, "LoggingServer", "WinLog", log.Log);
            }
            writer.Write(line);
            if (OnNewLogEntry != null)
                OnNewLogEntry(new LogEvent(line, true));
        }

        public void Clear()
        {
            log.Clear();
        }

        public LogInfo GetLogInfo()
        {
            return new LogInfo(Name, RecordCount, UsageCount, GetType().Name, ID, true);
        }

        public void Dispose()
        {
            if (writer != null)
                writer.Dispose();
            log.Dispose();
        }
    }
}
