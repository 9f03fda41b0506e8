/*
 * Declares callback signatures for writing log entries, emitting text, reporting exceptions and
 * receiving debug strings tagged with a process id.
 */
using System;

namespace TalriVia.LogServices
{
		public delegate void WriteToLogDelegate(string logName, LogEventType logType, DateTime logTime, string logSource, string logClass, string logMessage, string logCategory, LogEventDataType logDataType, object logData);
    /// <summary>
    /// Carries a whole entry as one LogEvent rather than WriteToLogDelegate's separate fields.
    /// </summary>
    public delegate void WriteToLogDelegateShort(LogEvent le);
    public delegate void WriteStringDelegate(string logOutput);
    public delegate void OnExceptionDelegate(Exception err);
    public delegate void OnOutputDebugStringHandler(int pid, string text);
}
