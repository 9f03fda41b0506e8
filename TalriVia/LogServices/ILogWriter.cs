/*
 * Declares a log writer with a LogLevel and default source and class names, and a Write for either
 * a raw string or a LogEvent. It offers five level-named families, Brief, Debug, Error, Verbose
 * and Warning. Each family has the same overload ladder, from a message alone up to message,
 * category, source, class and an attached data object.
 */
using System;


namespace TalriVia.LogServices
{
    /// <summary>
    /// ILogWriter extends IDisposable, so whoever holds a writer should dispose it when done, for
    /// example with a using block.
    /// </summary>
    public interface ILogWriter : IDisposable
    {
        LogEventType LogLevel { get; }

        string DefaultSourceName { get; }

        string DefaultClassName { get; }

        void Write(string entry);

        void Write(LogEvent entry);

        void WriteBrief(string eMessage);

        void WriteBrief(string eMessage, string eCategory);

        /// <summary>
        /// eData is typed as object, so any payload compiles here; the interface sets no rule on
        /// its form.
        /// </summary>
        void WriteBrief(string eMessage, string eCategory, object eData);

        void WriteBrief(string eMessage, string eCategory, string eSource, string eClass);

        void WriteBrief(string eMessage, string eCategory, string eSource, string eClass, object eData);

        void WriteDebug(string eMessage);

        void WriteDebug(string eMessage, string eCategory);

        void WriteDebug(string eMessage, string eCategory, object eData);

        void WriteDebug(string eMessage, string eCategory, string eSource, string eClass);

        void WriteDebug(string eMessage, string eCategory, string eSource, string eClass, object eData);

        /// <summary>
        /// Only the Error family has an Exception overload; the other four families take message
        /// text only.
        /// </summary>
        void WriteError(Exception err);

        void WriteError(string eMessage);

        void WriteError(string eMessage, string eCategory);

        void WriteError(string eMessage, string eCategory, object eData);

        void WriteError(string eMessage, string eCategory, string eSource, string eClass);

        void WriteError(string eMessage, string eCategory, string eSource, string eClass, object eData);

        void WriteVerbose(string eMessage);

        void WriteVerbose(string eMessage, string eCategory);

        void WriteVerbose(string eMessage, string eCategory, object eData);

        void WriteVerbose(string eMessage, string eCategory, string eSource, string eClass);

        void WriteVerbose(string eMessage, string eCategory, string eSource, string eClass, object eData);

        void WriteWarning(string eMessage);

        void WriteWarning(string eMessage, string eCategory);

        void WriteWarning(string eMessage, string eCategory, object eData);

        void WriteWarning(string eMessage, string eCategory, string eSource, string eClass);

        void WriteWarning(string eMessage, string eCategory, string eSource, string eClass, object eData);
    }
}
