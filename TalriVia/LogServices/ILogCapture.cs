/*
 * Declares a named capture tied to a log name: it is started from a TAGLIST configuration,
 * stopped, and exposes a write event.
 */
using TalriVia.SharedUtility;


namespace TalriVia.LogServices
{
    public interface ILogCapture
    {
        event WriteToLogDelegate OnWriteToLog;

        string Name { get; }

        string LogName { get; }

        void Start(TAGLIST config);

        void Stop();
    }
}
