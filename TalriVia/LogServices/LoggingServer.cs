using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    /// <summary>
    /// The logging server: it keeps the logs (files under LogPath, or the Windows event logs) and
    /// their filtered views, feeds them from the captures its configuration turns on (TCP, syslog,
    /// the IPC pipe, an event log) and from this program's in-process writers, and answers its
    /// clients' requests (Dispatch), also over its IPC pipe. Its configuration is its settings,
    /// each replaced by the value of the same name in the config given to Start.
    /// </summary>
    public class LoggingServer
    {
        private const double UNUSED_LOG_MINUTES = 30;

        private static LoggingServer running;

        private TAGLIST config;
        private ILogService logService;
        private FilterLogService filterService;
        private List<ILogCapture> captures = new List<ILogCapture>();
        private IpcServiceInterface ipcService;
        private Dictionary<string, int> logIds = new Dictionary<string, int>();
        private System.Threading.Timer cleanupTimer;

        /// <summary>
        /// The server started in this program, which LocalLoggingClient writes to.
        /// </summary>
        public static LoggingServer Running
        {
            get { return running; }
        }

        public void Start(TAGLIST cfg)
        {
            config = new TAGLIST();
            foreach (SettingsProperty setting in Properties.Settings.Default.Properties)
                config.SetProperty(setting.Name, Properties.Settings.Default[setting.Name]);
            if (cfg != null)
                foreach (KeyValuePair<string, object> kvp in cfg)
                    config[kvp.Key] = kvp.Value;

            // A relative LogPath is taken from the program's folder, as CSVLog takes a log file.
            string logPath = config.GetProperty<string>("LogPath");
            if (!string.IsNullOrEmpty(logPath))
                config["LogPath"] = Path.Combine(Application.StartupPath, logPath);

            logService = config.GetProperty<bool>("LogToFile") ? (ILogService)new FileLogService() : new WinLogService();
            logService.Start(config);
            filterService = new FilterLogService(config);

            startCapture("TCPLog", new TCPLogCapture());
            startCapture("SysLog", new SysLogCapture());
            startCapture("TraceLog", new IpcCapture());
            startCapture("EventLog", new EventLogCapture());

            ipcService = new IpcServiceInterface();
            ipcService.Start(this, null);

            cleanupTimer = new System.Threading.Timer(delegate
            {
                logService.CloseUnusedLogs(UNUSED_LOG_MINUTES);
                filterService.CloseUnusedLogs(UNUSED_LOG_MINUTES);
            }, null, 60000, 60000);

            running = this;
        }

        /// <summary>
        /// Starts the capture when "&lt;name&gt;_Capture" is set; it passes on the events at or
        /// below "&lt;name&gt;_LogLevel".
        /// </summary>
        private void startCapture(string name, ILogCapture capture)
        {
            if (config.GetProperty<bool>(name + "_Capture") == false)
                return;

            LogEventType level = config.GetProperty<LogEventType>(name + "_LogLevel", LogEventType.Debug);
            capture.OnWriteToLog += delegate(string logName, LogEventType logType, DateTime logTime, string logSource, string logClass, string logMessage, string logCategory, LogEventDataType logDataType, object logData)
            {
                LogEvent le = new LogEvent(logType, logSource, logClass, logMessage, logCategory, logDataType, logData);
                le.TimeStamp = logTime;
                if (le.EventType <= level)
                    WriteToLog(logName, le);
            };
            // The entries an EventLogWriter wrote come as whole events.
            if (capture is EventLogCapture)
                ((EventLogCapture)capture).OnWriteToLogShort += delegate(LogEvent le)
                {
                    if (le.EventType <= level)
                        WriteToLog(capture.LogName, le);
                };

            capture.Start(config);
            captures.Add(capture);
        }

        public void Stop()
        {
            if (running == this)
                running = null;

            cleanupTimer.Dispose();
            foreach (ILogCapture capture in captures)
                capture.Stop();
            captures.Clear();
            ipcService.Stop();
            logService.Stop();
        }

        public void WriteToLog(LogEvent le)
        {
            WriteToLog(null, le);
        }

        /// <summary>
        /// Writes to the named log, or to the default one. A source "$name$source" names the log.
        /// </summary>
        private void WriteToLog(string logName, LogEvent le)
        {
            if (le.Source != null && le.Source.StartsWith("$") && le.Source.IndexOf('$', 1) > 0)
            {
                int end = le.Source.IndexOf('$', 1);
                logName = le.Source.Substring(1, end - 1);
                le.Source = le.Source.Substring(end + 1);
            }

            int id = 0;
            if (string.IsNullOrEmpty(logName) == false)
            {
                lock (logIds)
                {
                    if (logIds.TryGetValue(logName, out id) == false)
                        logIds[logName] = id = logService.Open(logName, FileAccess.ReadWrite, false).ID;
                }
            }
            logService.Write(id, le.ToString());
        }

        public TAGLIST Dispatch(TAGLIST request)
        {
            switch (request.FunctionName)
            {
                case "GetLogList":
                    return logService.GetLogList(request);
                case "OpenLog":
                    return logService.Open(request);
                case "ReadLog":
                    return logService.Read(request);
                case "WriteLog":
                    return logService.Write(request);
                case "CloseLog":
                    return logService.Close(request);
                case "ClearLog":
                    return logService.Clear(request);
                case "DeleteLog":
                    return logService.Delete(request);
                case "FlushLog":
                    return fileLogService(request).FlushLog(request);
                case "DownloadLog":
                    return fileLogService(request).SaveLogForDownload(request.GetProperty<string>("LogName"));
                case "OpenFilteredView":
                    return filterService.OpenFilteredView(logService.GetLogForFilter(request.GetProperty<string>("LogName")), new LogFilter(request));
                case "ReadFilteredView":
                    return filterService.Read(request);
                case "FilteredViewInfo":
                    return filterService.GetViewInfo(request);
                case "CloseFilteredView":
                    return filterService.Close(request);
                case "ClearFilteredView":
                    return filterService.Clear(request);
                case "GetDataHTML":
                    // The row at StartIndex, of a log or of a filtered view (LogId -10 and below).
                    request.SetProperty("ReadCount", 1);
                    TAGLIST rows = request.GetProperty<int>("LogId") <= -10 ? filterService.Read(request) : logService.Read(request);
                    return GetDataHTML.FromLogEntry(new LogEvent(rows.GetProperty<string>("LogEntries").Trim()));
                default:
                    throw new Exception("Unknown LoggingService function " + request.FunctionName);
            }
        }

        private FileLogService fileLogService(TAGLIST request)
        {
            FileLogService fileLog = logService as FileLogService;
            if (fileLog == null)
                throw new Exception(request.FunctionName + " is a function of the file logs only");
            return fileLog;
        }

        public static void InternalExceptionToEventLog(string message)
        {
            Trace.WriteLine(message);
            try
            {
                EventLog.WriteEntry(Path.GetFileNameWithoutExtension(Application.ExecutablePath), message, EventLogEntryType.Error);
            }
            catch
            {
            }
        }
    }
}
