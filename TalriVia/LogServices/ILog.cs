using System;

namespace TalriVia.LogServices
{
    public interface ILog : IDisposable
    {
        event OnExceptionDelegate OnException;

        event WriteToLogDelegateShort OnNewLogEntry;

        /// <summary>
        /// Key in WinLogService's open-log table; 0 marks the log that is always open.
        /// </summary>
        int ID { get; set; }

        /// <summary>
        /// WinLogService counts one usage per open or lookup of this log and one fewer per close; a
        /// log is disposed only when its count reaches zero.
        /// </summary>
        int UsageCount { get; set; }

        DateTime LastAccess { get; set; }

        int RecordCount { get; }

        /// <summary>
        /// File length of the log file, if the underlying logging
        /// system uses a file to store the log (not counting svc names,
        /// CRLFs, etc..)
        /// </summary>
        long Length { get; }

        string Name { get; }

        string Read(int recordIndex);

        void Write(string line);

        void Clear();

        LogInfo GetLogInfo();

        bool OpenedByHttp { get; set; }
    }
}
