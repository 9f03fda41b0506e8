/*
 * Sends formatted log strings to a Windows event log. The constructor registers the source
 * "defaultSource.logName" if it is missing, opens the log, writes a start-up entry and routes the
 * base writer's output to write. write parses each string into a LogEvent and turns its Category
 * into a numeric category and its Base64 Data into binary data. It then appends the log name to
 * the record's source, registers that source once and writes a text summary from
 * decodeMessageDetails at the level chosen by ParseLogLevel. TheLog and the shared StringBuilder
 * are locked while in use, because the log's Source property is reassigned on every write.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;

namespace TalriVia.LogServices
{
    /// <summary>
    /// Writes log entries to the specified Windows event log
    /// </summary>
    [Serializable]
    public class EventLogWriter : RootLogWriter
    {
        /// <summary>
        /// Sources already checked or created by write, so SourceExists is queried only once per
        /// source; emptied in Dispose.
        /// </summary>
        private List<string> saveSources = new List<string>();

        /// <summary>
        /// Opened in the constructor; its Source is set per entry, so writes are serialized by
        /// locking this object.
        /// </summary>
        EventLog TheLog = null;

        /// <summary>
        /// Reusable buffer for decodeMessageDetails, guarded by lock(sb); getExceptionText uses its
        /// own local builder instead.
        /// </summary>
        StringBuilder sb = new StringBuilder(1000);
        /// <summary>
        /// Walks from the given exception down the InnerException chain, appending one labelled
        /// block per level followed by a blank line.
        /// </summary>
        private string getExceptionText(Exception err)
        {
            StringBuilder sb = new StringBuilder();
            while (err != null)
            {
                sb.Append("Message:\t");
                sb.AppendLine(err.Message);

                sb.Append("Module:\t");
                sb.AppendLine(err.TargetSite.Module.FullyQualifiedName);

                sb.Append("Class:\t");
                sb.AppendLine(err.TargetSite.DeclaringType.FullName);

                sb.Append("Method:\t");
                sb.AppendLine(err.TargetSite.ToString());

                sb.AppendLine("Stack:");
                sb.AppendLine(err.StackTrace);

                sb.AppendLine();
                err = err.InnerException;
            }
            return sb.ToString();
        }


        /// <summary>
        /// Brief, Verbose and Debug map to Information, Warning to Warning, and every other value
        /// to Error.
        /// </summary>
        public static EventLogEntryType ParseLogLevel(LogEventType level)
        {
            switch (level)
            {
                case LogEventType.Brief:
                case LogEventType.Verbose:
                case LogEventType.Debug: return EventLogEntryType.Information;
                case LogEventType.Warning: return EventLogEntryType.Warning;
                default: return EventLogEntryType.Error;
            }
        }
        private void write(string message)
        {
            byte[] data = null;
            LogEvent record = new LogEvent(message,true);
            short category = 0;
            // Log entries do not support custom category, but use Category for error number.
            if (!short.TryParse(record.Category, out category)) // If category is not a short then Logger uses default
            {
                // Example: Category "17" gives 17, while "Net" or "40000" (above short's 32767
                // limit) leave category 0.
                category = 0;
            }
            if (record.Data != null)
            {
                // The Base64 text becomes the entry's binary data; clearing Data keeps it out of
                // the text summary.
                data = Convert.FromBase64String((string)record.Data);
                record.Data = null;   // We want the message details to go to the bottom
            }
            // This log does not support having multiple logs to a single event source.  All event sources are used by each log
            record.Source += "." + TheLog.Log;
            // Setting Source and calling WriteEntry must happen together, or a concurrent write
            // could post under another source.
            lock (TheLog)
            {
                // Example: source "App" on log "Application" becomes "App.Application" and is
                // created on first use only.
                if (!saveSources.Contains(record.Source))
                {
                    if (!EventLog.SourceExists((record.Source)))
                        EventLog.CreateEventSource(record.Source, TheLog.Log);
                    saveSources.Add(record.Source);
                }
                TheLog.Source = record.Source;

                // NOTE: Event Viewer truncates event entries. 
                // There is a maximum size for the event log; 
                // Events over the maximum size are truncated and this results in invalid or missing parameters. 

                try
                {
                    // Event id is always 0; category and binary data come from the parsed record.
                    TheLog.WriteEntry(decodeMessageDetails(record), ParseLogLevel(record.EventType), 0, category, data);
                }
                catch (Win32Exception)   // Appears to throw this if entry to great for system
                {
                    // On failure the entry is retried once with DataType Text and a short UTF-8
                    // notice in place of the data; a second failure propagates.
                    record.DataType = LogEventDataType.Text;
                    data = Encoding.UTF8.GetBytes("Message data omitted. Too large for event log.");
                    TheLog.WriteEntry(decodeMessageDetails(record), ParseLogLevel(record.EventType), 0, category, data);
                }
            }
        }
        /// <summary>
        /// Builds six "Name = value" lines from the record; milliseconds are zero-padded, so 7
        /// becomes "007".
        /// </summary>
        private string decodeMessageDetails(LogEvent entry)
        {
            string rVal;
            lock (sb)
            {
                sb.Length = 0;
                sb.AppendLine(string.Format("Message      = {0}", entry.Message));
                sb.AppendLine(string.Format("Source       = {0}", entry.Source));
                sb.AppendLine(string.Format("Class        = {0}", entry.Class));
                sb.AppendLine(string.Format("Category     = {0}", entry.Category));
                sb.AppendLine(string.Format("Milliseconds = {0:D3}", entry.TimeStamp.Millisecond));
                sb.AppendLine(string.Format("DataType     = {0}", entry.DataType));
                rVal = sb.ToString();
            }
            return rVal;
        }

        /// <summary>
        /// Throws on an empty source or log name. Example: "Svc" and "Application" register and use
        /// source "Svc.Application".
        /// </summary>
        public EventLogWriter(LogEventType logLevel, string defaultSource, string defaultClass,string logName)
            : base(logLevel, defaultSource, defaultClass)
        {
            if (string.IsNullOrEmpty(defaultSource) || string.IsNullOrEmpty(logName))
                throw new Exception("Invalid EventLogWriter parameters");

            string source = defaultSource + "." + logName;

            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, logName);

            TheLog = new EventLog(logName, ".", source);
            TheLog.WriteEntry("EventLogWriter Initialized...", EventLogEntryType.Information);

            // From here on, base-class output goes through write, and DefaultSourceName becomes
            // the combined name.
            OutputWriter = new WriteStringDelegate(write);
            DefaultSourceName = source;
        }

        public static string[] GetLogList()
        {
            // Collects the name of every event log on the local computer.
            EventLog[] logs = EventLog.GetEventLogs();
            string[] rVal = new string[logs.Length];
            for (int i = 0; i < logs.Length; i++)
            {
                rVal[i] = logs[i].Log;
            }
            return rVal;
        }

        /// <summary>
        /// Clears the source cache and releases the event log before the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            saveSources.Clear();
            TheLog.Dispose();
            base.Dispose();

        }
    }
}
