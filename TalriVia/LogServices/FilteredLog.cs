using System;
using System.IO;

namespace TalriVia.LogServices
{
    /// <summary>
    /// A view of a log: a temporary log file in FilteredLogsTmpDirectory holding the rows of the
    /// source log that pass the filter, kept current as the source log is written.
    /// </summary>
    public class FilteredLog : CSVLog
    {
        public static string FilteredLogsTmpDirectory;

        private ILog source;
        private LogFilter filter;

        public FilteredLog(ILog source, LogFilter filter)
            : base(Path.Combine(FilteredLogsTmpDirectory, Path.GetRandomFileName() + ".LOG"), FileAccess.ReadWrite, false, 0, 0)
        {
            this.source = source;
            this.filter = filter;

            int count = source.RecordCount;
            for (int i = 0; i < count; i++)
                add(new LogEvent(source.Read(i), true));
            source.OnNewLogEntry += add;
        }

        private void add(LogEvent le)
        {
            if (filter.Test(le.Source, le.Class, le.Message, le.Category, le.EventType, le.TimeStamp))
                Write(le.ToString());
        }

        public bool CompareFilter(ILog log, LogFilter filter)
        {
            return source == log && this.filter.ToString() == filter.ToString();
        }

        public override void Dispose()
        {
            source.OnNewLogEntry -= add;
            base.Dispose();
            File.Delete(Name);
        }
    }
}
