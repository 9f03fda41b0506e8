/*
 * Declares the client side of log access: listing logs as LogInfo, opening one by name, reading
 * records by index, writing, clearing, filtering on the server, and closing, with CanClear and
 * CanApplyServerFilter queries alongside.
 */
using System.Collections.Generic;


namespace TalriVia.LogServices
{
    public interface ILogClient
    {
        int RecordCount { get; }

        bool Active { get; }

        string Name { get; }

        event OnExceptionDelegate OnException;

        List<LogInfo> GetLogs();

        void Open(string logName);

        string Read(int recordIndex);

        void Write(string logEntry);

        void Clear();

        bool CanClear();

        bool CanApplyServerFilter();

        void Close();

        void ApplyServerFilter(LogFilter f);
    }
}
