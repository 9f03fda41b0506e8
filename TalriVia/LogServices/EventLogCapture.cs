/*
 * Watches one Windows event log and republishes each new entry through the capture's write events.
 * Start opens the source log named in the configuration and subscribes to EntryWritten. The
 * handler maps the entry type to a LogEventType. If the entry's source carries a "." plus log-name
 * suffix and its message parses, it sends a LogEvent through OnWriteToLogShort. Every other entry
 * goes out through OnWriteToLog with its raw fields. Stop detaches the handler and closes the log,
 * so Start must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TalriVia.LogServices
{
    /// <summary>
    /// This class monitors various windows event logs for new events, and passes
    /// those new entries to centralized logging servers.  This allows us to have
    /// a single point of maintenance for such things as monitoring "Application"
    /// log.
    /// </summary>
    public class EventLogCapture : ILogCapture
    {
        /// <summary>
        /// Opened by Start on the log named by EventLog_LogFrom. Its Log name is also the suffix
        /// the handler looks for in source names.
        /// </summary>
        private EventLog log;
        private string destination_log_name;

		#region ILogCapture Members

        public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public string LogName
        {
            get
            {
                return this.destination_log_name;
            }
        }

        public event WriteToLogDelegate OnWriteToLog;
        /// <summary>
        /// Gets parsed entries only, and only when OnWriteToLog also has a subscriber, because the
        /// handler checks OnWriteToLog first.
        /// </summary>
        public event WriteToLogDelegateShort OnWriteToLogShort;

        public void Start(SharedUtility.TAGLIST config)
        {
            this.log = new EventLog(config.GetProperty<string>("EventLog_LogFrom"));
            this.destination_log_name = config.GetProperty<string>("EventLog_LogTo");
            this.log.EntryWritten += 
                new EntryWrittenEventHandler(this.log_EntryWritten);
            this.log.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Error and Warning keep their level; every other entry type becomes Verbose. With no
        /// OnWriteToLog subscriber the entry is dropped.
        /// </summary>
        void log_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            LogEventType evntType;
            switch (e.Entry.EntryType)
            {
                case EventLogEntryType.Error:
                    evntType = LogEventType.Error;
                    break;
                case EventLogEntryType.Warning:
                    evntType = LogEventType.Warning;
                    break;
                default:
                    evntType = LogEventType.Verbose;
                    break;
            }
			if (this.OnWriteToLog != null)
			{
                LogEvent evnt = null;
                // A source such as "MyApp.Application" in the Application log contains
                // ".Application", so the entry may take the parsed path.
                int index = e.Entry.Source.IndexOf("." + this.log.Log);

                if (index != -1)
                {
                    if (this.OnWriteToLogShort != null &&
                        (evnt = ParseFriendlyEventLogEntry(e.Entry, this.log.Log)) != null)
                    {
                        evnt.EventType = evntType;
                        OnWriteToLogShort(evnt);
                        return;
                    }
                }
                // Fallback for plain entries and failed parses: "EventLog" as source, the entry's
                // own source as class, the watched log's name as category, and no attached data.
                this.OnWriteToLog(this.LogName, evntType, e.Entry.TimeGenerated,
                    "EventLog", e.Entry.Source, e.Entry.Message, this.log.Log,
                    LogEventDataType.None, null);
			}
        }

        public void Stop()
        {
            this.log.EntryWritten -= 
                new EntryWrittenEventHandler(this.log_EntryWritten);
            this.log.Close();
        }

        public static string[] GetLogs()
        {
            List<string> logTypes = new List<string>();
            foreach (EventLog log in EventLog.GetEventLogs())
            {
                logTypes.Add(log.Log);
            }
            return logTypes.ToArray();
        }

        #endregion

        /// <summary>
        /// Expects a message of the form "Message      = text", optional continuation lines, then
        /// 15-character "Key = " labels. It returns null, sending the caller to the raw path, when
        /// the suffix is missing, the first label is wrong, a line is shorter than 15 characters,
        /// or any other exception occurs.
        /// </summary>
        internal static LogEvent ParseFriendlyEventLogEntry(EventLogEntry evnt,
            string logName)
        {
            int index = evnt.Source.IndexOf("." + logName);
            if (index == -1)
                return null;
            LogEvent toReturn = new LogEvent();
            // Remove keeps everything before the suffix, so "MyApp.Application" becomes "MyApp".
            toReturn.Source = evnt.Source.Remove(index);
            toReturn.Message = string.Empty;

            toReturn.TimeStamp = evnt.TimeGenerated;
            switch (evnt.EntryType)
            {
                case EventLogEntryType.Error:
                    toReturn.EventType = LogEventType.Error;
                    break;
                case EventLogEntryType.Warning:
                    toReturn.EventType = LogEventType.Warning;
                    break;
                default:
                    toReturn.EventType = LogEventType.Verbose;
                    break;
            }
            string line, name, data;
            long milliseconds;
            // Every label is exactly 15 characters, so the first 15 characters of a line name the
            // field and the rest is its value.
            const int nameLen = 15;
            const string msg = "Message      = ";
            const string source = "Source       = ";
            const string cls = "Class        = ";
            const string category = "Category     = ";
            const string milli = "Milliseconds = ";
            const string dataType = "DataType     = ";
            StringReader r;
            try
            {
                r = new StringReader(evnt.Message);
                line = r.ReadLine();
                // A message with no lines gives null here; the resulting exception is caught below
                // and null is returned.
                if (line.StartsWith(msg) == false)
                    return null;
                line = line.Remove(0, nameLen);
                // Message text runs until the Source label or a blank line. Continuation lines are
                // joined with no separator, so "ab" then "cd" gives "abcd".
                while (string.IsNullOrEmpty(line) == false)
                {
                    if (line.StartsWith(source))
                        break;
                    toReturn.Message += line;
                    try
                    {
                        line = r.ReadLine();
                    }
                    catch
                    {
                        line = null;
                    }
                }
                while (string.IsNullOrEmpty(line) == false)
                {
                    name = line.Substring(0, nameLen);
                    data = line.Substring(nameLen).Trim();
                    switch (name)
                    {
                        case source:
                            break;
                        case cls:
                            toReturn.Class = data.Trim();
                            break;
                        case category:
                            toReturn.Category = data.Trim();
                            break;
                        case milli:
                            milliseconds = 0;
                            if (long.TryParse(data, out milliseconds) == false)
                                break;
                            // "Milliseconds = 250" moves the stamp 250 ms later; a non-numeric
                            // value leaves it unchanged.
                            toReturn.TimeStamp = toReturn.TimeStamp.AddMilliseconds(
                                (double)milliseconds);
                            break;
                        case dataType:
                            if (data != "None")
                            {
                                if (evnt.Data != null)
                                {
                                    toReturn.Data = evnt.Data;
                                    // A name with no LogEventDataType member makes Enum.Parse
                                    // throw, and the outer catch returns null. Data is attached
                                    // only when the entry actually has some.
                                    toReturn.DataType = (LogEventDataType)Enum
                                        .Parse(typeof(LogEventDataType), data);
                                }
                            }
                            break;
                    }
                    try
                    {
                        line = r.ReadLine();
                    }
                    catch
                    {
                        line = null;
                    }
                }
            }
            catch
            {
                return null;
            }
            return (toReturn);
        }
    }
}
