using System;
using System.IO;
using System.Windows.Forms;

namespace TalriVia.LogServices
{
    /// <summary>
    /// Writes log entries to a log file (CSVLog); zipped, the file is the compressed .FGZ log.
    /// </summary>
    [Serializable]
    public class CSVLogWriter : RootLogWriter
    {
        private CSVLog log;

        /// <summary>
        /// Defaults to 10 MB per file and 10 old files kept.
        /// </summary>
        public CSVLogWriter(LogEventType logLevel, string defaultSource, string defaultClass, string logFile, bool zip)
            : this(logLevel, defaultSource, defaultClass, logFile, zip, 10, 10)
        {
        }

        public CSVLogWriter(LogEventType logLevel, string defaultSource, string defaultClass, string logFile, bool zip, int maxLogSize, int maxLogCount)
            : base(logLevel, defaultSource, defaultClass)
        {
            // Only the extension changes: "Logs/Server.LOG" becomes "Logs/Server.FGZ".
            if (zip)
                logFile = Path.ChangeExtension(logFile, ".FGZ");
            // The folder is created against the program's folder, the same base CSVLog resolves
            // the name against. A rooted logFile is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Application.StartupPath, logFile)));

            log = new CSVLog(logFile, FileAccess.ReadWrite, false, maxLogSize, maxLogCount);
            // Every line the base class writes goes to log.Write.
            OutputWriter = new WriteStringDelegate(log.Write);
        }

        public override void Flush()
        {
            log.Flush();
        }

        public override void Dispose()
        {
            // The log is disposed first, so pending rows are flushed before the base class is
            // disposed.
            log.Dispose();
            base.Dispose();
        }
    }
}
