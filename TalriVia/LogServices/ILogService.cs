/*
 * Declares the log service that WinLogService implements. Start takes a TAGLIST configuration and
 * Stop ends the service. Open, Write and Close each come in two forms: a TAGLIST request that
 * returns a TAGLIST response, and a direct form keyed by log name or integer log id.
 */
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    public interface ILogService
    {
        string Name { get; }

        ILog GetLogForFilter(string logName);

        void Start(TAGLIST config);

        TAGLIST GetLogList(TAGLIST config);

        TAGLIST Open(TAGLIST request);

        LogInfo Open(string logName, System.IO.FileAccess fa, bool readAll);

        void ConfirmLogIsWritable(int logId);

        TAGLIST Read(TAGLIST request);

        TAGLIST Write(TAGLIST request);

        void Write(int logId, string logEntry);

        TAGLIST Close(TAGLIST request);

        void Close(int logId);

        void CloseUnusedLogs(double minutesUnused);

        TAGLIST Clear(TAGLIST request);

        TAGLIST Delete(TAGLIST request);

        void Stop();
    }
}
