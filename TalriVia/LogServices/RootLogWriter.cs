/*
 * Base writer that turns log calls into LogEvent objects, filters them by level and passes the
 * survivors to the OutputWriter delegate that a subclass assigns, as strings. The WriteError,
 * WriteWarning, WriteBrief, WriteVerbose and WriteDebug overloads fill timestamp, source, class,
 * message, category and data. They then funnel into Write(LogEvent), which applies the level
 * filter and fills a missing source or class from the defaults chosen at construction.
 * Write(LogEvent) also splits file attachments into 8192-byte parts. Exceptions given as error
 * data are flattened into text, with one block per exception in the inner chain. Subclasses
 * provide output by assigning OutputWriter and may override Write(string), Dispose and Flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    // The base class for all Log Writers.  This base class provides the
    // basic functionality for most of the log writers currently used by
    // Enterprise Fax
    [Serializable()]
    public class RootLogWriter : ILogWriter, IDisposable
    {
        // This is the delegate to the method to write the formatted output
        public WriteStringDelegate OutputWriter;

        /// <summary>
        /// Threshold compared with each event's type. An event passes only when its type value is
        /// not greater than this one.
        /// </summary>
        private LogEventType logLevel;
        /// <summary>
        /// The protected setters let a subclass replace the defaults after construction. Later
        /// events that lack their own source or class then pick up the new values.
        /// </summary>
        public string DefaultClassName { get { return className; } protected set { className = value; } }
        public string DefaultSourceName { get { return sourceName; } protected set { sourceName = value; } }
        /// <summary>
        /// Changing LogLevel affects both the pre-checks in the Write* overloads and the filter in
        /// Write(LogEvent) for every later call.
        /// </summary>
        public LogEventType LogLevel { get { return logLevel; } protected set { logLevel = value; } }

        // ********************************************************************
        // The name of the default class is passed from the Log constructor when
        // initializing the RootLogWriter.  If there is no passed in default source,
        // I is derived from the defining assemblies name.  The default source is
        // not critical and can be overriden in most methods.
        // ********************************************************************
        private string className, sourceName;

        /// <summary>
        /// Walks the exception and its InnerException chain. For each one it appends a Message,
        /// Module, Class, Method and Stack block followed by a blank line. An exception that wraps
        /// one inner exception gives two blocks, the outer one first.
        /// </summary>
        private string getExceptionText(Exception err)
        {
            System.Text.StringBuilder errorBuilder = new System.Text.StringBuilder();

            // A null exception gives an empty string because the loop never runs.
            while (err != null)
            {
                errorBuilder.Append("Message:\t");
                errorBuilder.AppendLine(err.Message);
                errorBuilder.Append("Module:\t");
                // TargetSite is null for an exception that was created but never thrown. The
                // fallback frame 2 skips this method and the WriteError overload calling it, so
                // the module, class and method reported are those of the code that called
                // WriteError.
                if (err.TargetSite != null) errorBuilder.AppendLine(err.TargetSite.Module.FullyQualifiedName);
                else errorBuilder.AppendLine((new System.Diagnostics.StackFrame(2)).GetMethod().Module.FullyQualifiedName);
                errorBuilder.Append("Class:\t");
                if (err.TargetSite != null) errorBuilder.AppendLine(err.TargetSite.DeclaringType.FullName);
                else errorBuilder.AppendLine((new System.Diagnostics.StackFrame(2)).GetMethod().ReflectedType.FullName);
                errorBuilder.Append("Method:\t");
                if (err.TargetSite != null) errorBuilder.AppendLine(err.TargetSite.ToString());
                else errorBuilder.AppendLine((new System.Diagnostics.StackFrame(2)).GetMethod().Name);
                errorBuilder.AppendLine("Stack:");
                // For an exception that was never thrown, StackTrace is null and AppendLine writes
                // only a line break.
                errorBuilder.AppendLine(err.StackTrace);
                errorBuilder.AppendLine();

                err = err.InnerException;
            }
            return errorBuilder.ToString();
        }

        public RootLogWriter(LogEventType logLevel, string sourceDefault, string classDefault)
        {
            this.logLevel = logLevel;
            // Frame 2 skips this constructor and its direct caller, which for a subclass such as
            // BufferedLogWriter is the derived constructor. The defaults therefore come from the
            // code that created the writer. The source is that method's assembly file name without
            // its extension, so a path ending in Service.dll gives Service.
            if ((sourceDefault == null) || (sourceDefault == string.Empty))
                sourceName = System.IO.Path.GetFileNameWithoutExtension((new System.Diagnostics.StackFrame(2)).GetMethod().DeclaringType.Assembly.Location);
            else
                sourceName = sourceDefault;
            // The class default is the short name of that caller's reflected type, without its
            // namespace.
            if ((classDefault == null) || (classDefault == string.Empty))
                className = (new System.Diagnostics.StackFrame(2)).GetMethod().ReflectedType.Name;
            else
                className = classDefault;
        }

        /// <summary>
        /// Leaves the level at its default enum value and both default names null. Unless a
        /// subclass sets them through the protected setters, Write(LogEvent) fills a missing source
        /// or class with null.
        /// </summary>
        protected RootLogWriter() { }

        /// <summary>
        /// Every formatted event ends up here, so overriding this method redirects all output.
        /// Entries are dropped when no OutputWriter is assigned, and a null entry throws at the
        /// ToString call.
        /// </summary>
        public virtual void Write(string entry) { if (OutputWriter != null) OutputWriter(entry.ToString()); }

        // ********************************************
        // Write a new log event to the log
        // ********************************************
        public void Write(LogEvent le)
        {
            // This filter applies to every overload, including the WriteError ones, which have no
            // check of their own.
            if (le.EventType > this.LogLevel) return;

            // Empty strings count as missing, so an overload given an empty eSource still ends up
            // with the default source.
            if (string.IsNullOrEmpty(le.Source))
                le.Source = sourceName;
            if (string.IsNullOrEmpty(le.Class))
                le.Class = className;

            // The original message is kept so each part's suffix is added to it rather than to the
            // previous part's message.
            string msg = le.Message;
            // For file data, Data.ToString() must give the path of a readable file. File.Open sits
            // outside the try, so a file that cannot be opened throws to the caller, while read
            // errors inside the loop are swallowed.
            if (((le.Data != null) && (le.Data is TAGLIST_FILE)))
                using (FileStream fs = File.Open(le.Data.ToString(), FileMode.Open, FileAccess.Read))
                    try
                    {
                        byte[] chunk = new byte[8192];
                        int count = 0;
                        int partCount = 1;
                        // For example, a 20000-byte file reads 8192, 8192 and 3616 bytes, giving
                        // PART 1, PART 2 and PART 3:END. A file whose length is an exact multiple
                        // of 8192 ends on a zero-byte read, so its last part carries no END
                        // marker.
                        while ((count = fs.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            if (count < chunk.Length)
                            {
                                // The short final chunk is copied into an array of exact size so
                                // that stale bytes from the previous read are not included.
                                le.Data = new byte[count];
                                Array.Copy(chunk, (byte[])le.Data, count);
                                le.Message = String.Format("{0} (FILE:PART {1}:END)", msg, partCount);
                            }
                            else
                            {
                                // Full chunks share one buffer; each part is turned into a string
                                // before the next read overwrites it.
                                le.Data = chunk;
                                le.Message = String.Format("{0} (FILE:PART {1})", msg, partCount);
                            }
                            // The caller's LogEvent is changed in place, so afterwards its Data
                            // and Message hold the last part.
                            Write(le.ToString());
                            partCount++;
                        }
                    }
                    catch (Exception) { }
            else
                Write(le.ToString());
        }

        // ********************************************
        // Write a message of a given type to the log
        // ********************************************
        public void WriteError(Exception err)
        {
            // Errors skip the level pre-check that the other families use and leave the decision
            // to Write(LogEvent).
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            le.Source = sourceName;
            le.Class = className;
            // When the outer exception has an empty message and an inner exception exists, the
            // inner message is used. For example, a wrapper created with an empty message around
            // an IOException reports the IOException's text.
            le.Message = err.Message == string.Empty && err.InnerException != null ? err.InnerException.Message : err.Message;
            // A Category entry placed in the exception's Data dictionary becomes the event's
            // category; without one the category is empty.
            if (err.Data.Contains("Category")) le.Category = err.Data["Category"].ToString();
            else le.Category = "";
            le.DataType = LogEventDataType.Text;
            // The whole exception chain goes as text data, while Message holds only the single
            // chosen message.
            le.Data = getExceptionText(err);

            Write(le);
        }

        public void WriteError(string eMessage)
        {
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            le.Source = sourceName;
            le.Class = className;
            le.Message = eMessage;
            le.Category = "";
            le.DataType = LogEventDataType.None;
            // Events without an attachment use DataType None and a null Data, so Write(LogEvent)
            // takes the plain path.
            le.Data = null;

            Write(le);
        }

        public void WriteError(string eMessage, string eCategory)
        {
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            le.Source = sourceName;
            le.Class = className;
            le.Message = eMessage;
            le.Category = eCategory;
            le.DataType = LogEventDataType.None;
            le.Data = null;

            Write(le);
        }

        public void WriteError(string eMessage, string eCategory, object eData)
        {
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            le.Source = sourceName;
            le.Class = className;
            le.Message = eMessage;
            le.Category = eCategory;
            // Exception data is flattened into the same text format that WriteError(Exception)
            // uses. Other data is classified by GetDataType, and a TAGLIST_FILE value here
            // triggers the part splitting in Write(LogEvent).
            if (eData is Exception)
            {
                le.DataType = LogEventDataType.Text;
                le.Data = getExceptionText((Exception)eData);
            }
            else
            {
                le.DataType = le.GetDataType(eData);
                le.Data = eData;
            }
            Write(le);
        }

        public void WriteError(string eMessage, string eCategory, string eSource, string eClass)
        {
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            // Only null falls back to the default here. An empty eSource or eClass is replaced
            // later by Write(LogEvent).
            le.Source = eSource == null ? sourceName : eSource;
            le.Class = eClass == null ? className : eClass;
            le.Message = eMessage;
            le.Category = eCategory;
            le.DataType = LogEventDataType.None;
            le.Data = null;

            Write(le);
        }

        public void WriteError(string eMessage, string eCategory, string eSource, string eClass, object eData)
        {
            LogEvent le = new LogEvent();

            le.EventType = LogEventType.Error;
            le.TimeStamp = System.DateTime.Now;
            le.Source = eSource == null ? sourceName : eSource;
            le.Class = eClass == null ? className : eClass;
            le.Message = eMessage;
            le.Category = eCategory;
            // Exception data gets the same flattening as in the three-argument data overload.
            if (eData is Exception)
            {
                le.DataType = LogEventDataType.Text;
                le.Data = getExceptionText((Exception)eData);
            }
            else
            {
                le.DataType = le.GetDataType(eData);
                le.Data = eData;
            }
            Write(le);
        }

        public void WriteWarning(string eMessage)
        {
            // The level is checked before the event is built, so a filtered warning allocates
            // nothing; Write(LogEvent) repeats the same test.
            if (LogEventType.Warning <= this.logLevel)
            {
                LogEvent le = new LogEvent();
                le.EventType = LogEventType.Warning;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = "";
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteWarning(string eMessage, string eCategory)
        {
            if (LogEventType.Warning <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Warning;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteWarning(string eMessage, string eCategory, object eData)
        {
            if (LogEventType.Warning <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Warning;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                // Unlike the WriteError overloads, an Exception passed as data is not flattened
                // here; it goes to GetDataType like any other object.
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteWarning(string eMessage, string eCategory, string eSource, string eClass)
        {
            if (LogEventType.Warning <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Warning;
                le.TimeStamp = System.DateTime.Now;
                // A null source or class falls back to the writer's defaults, and Write(LogEvent)
                // does the same for empty strings.
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteWarning(string eMessage, string eCategory, string eSource, string eClass, object eData)
        {
            if (LogEventType.Warning <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Warning;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteBrief(string eMessage)
        {
            // The Brief overloads follow the warning pattern with the Brief type: a pre-check
            // against the level, then the same field filling.
            if (LogEventType.Brief <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Brief;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = "";
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteBrief(string eMessage, string eCategory)
        {
            if (LogEventType.Brief <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Brief;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteBrief(string eMessage, string eCategory, object eData)
        {
            if (LogEventType.Brief <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Brief;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                // A TAGLIST_FILE value passed as data is streamed in parts by Write(LogEvent), the
                // same as in every other family.
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteBrief(string eMessage, string eCategory, string eSource, string eClass)
        {
            if (LogEventType.Brief <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Brief;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteBrief(string eMessage, string eCategory, string eSource, string eClass, object eData)
        {
            if (LogEventType.Brief <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Brief;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteVerbose(string eMessage)
        {
            // The Verbose overloads repeat the same pre-check and filling. Some compare against
            // the logLevel field and some against the property, and both read the same value.
            if (LogEventType.Verbose <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Verbose;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = "";
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteVerbose(string eMessage, string eCategory)
        {
            if (LogEventType.Verbose <= this.logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Verbose;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteVerbose(string eMessage, string eCategory, object eData)
        {
            // Filtered verbose events never reach GetDataType, so classifying large data costs
            // nothing when the level is too low.
            if (LogEventType.Verbose <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Verbose;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteVerbose(string eMessage, string eCategory, string eSource, string eClass)
        {
            if (LogEventType.Verbose <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Verbose;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteVerbose(string eMessage, string eCategory, string eSource, string eClass, object eData)
        {
            if (LogEventType.Verbose <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Verbose;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteDebug(string eMessage)
        {
            // The Debug overloads use the same pre-check and field filling as the other families,
            // with the Debug type.
            if (LogEventType.Debug <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Debug;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = "";
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteDebug(string eMessage, string eCategory)
        {
            if (LogEventType.Debug <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Debug;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteDebug(string eMessage, string eCategory, object eData)
        {
            if (LogEventType.Debug <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Debug;
                le.TimeStamp = System.DateTime.Now;
                le.Source = sourceName;
                le.Class = className;
                le.Message = eMessage;
                le.Category = eCategory;
                // Exception data is classified by GetDataType like any other object rather than
                // being formatted by getExceptionText.
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        public void WriteDebug(string eMessage, string eCategory, string eSource, string eClass)
        {
            if (LogEventType.Debug <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Debug;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = LogEventDataType.None;
                le.Data = null;

                Write(le);
            }
        }

        public void WriteDebug(string eMessage, string eCategory, string eSource, string eClass, object eData)
        {
            if (LogEventType.Debug <= logLevel)
            {
                LogEvent le = new LogEvent();

                le.EventType = LogEventType.Debug;
                le.TimeStamp = System.DateTime.Now;
                le.Source = eSource == null ? sourceName : eSource;
                le.Class = eClass == null ? className : eClass;
                le.Message = eMessage;
                le.Category = eCategory;
                le.DataType = le.GetDataType(eData);
                le.Data = eData;

                Write(le);
            }
        }

        private static int CalculateOutputLength(int inputLength, bool insertLineBreaks)
        {
            int outlen = (inputLength / 3) * 4;
            outlen += (inputLength % 3 == 0) ? 0 : 4;
            if (outlen == 0)
                return outlen;
            if (!insertLineBreaks)
                return outlen;

            int newLines = outlen / 76;
            if (outlen % 76 == 0)
                newLines--;

            return outlen + (newLines * 2);
        }
        // Dispose must always be overriden.
        public virtual void Dispose() { }
        /// <summary>
        /// Does nothing here, so calling Flush on a writer that does not override it has no effect.
        /// </summary>
        public virtual void Flush() { }
    }
}
