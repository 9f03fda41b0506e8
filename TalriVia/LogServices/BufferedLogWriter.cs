/*
 * Sends formatted log entries to a remote TCP log server through a BufferedLogger that keeps them
 * in a local file. The base class's logging methods hand each entry to write through the
 * OutputWriter delegate, and write passes it to the logger. The logger is given RemoteWrite as its
 * delivery callback. RemoteWrite opens or reopens the socket on demand and returns 0 for a
 * delivered line and -1 otherwise. The Opened flag is the state shared by all members and tells
 * them whether client and sw are usable. Dispose stops and disposes the logger, closes the
 * connection and reports whether all entries were archived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace TalriVia.LogServices
{
    [Serializable()]
    public class BufferedLogWriter : RootLogWriter
    {
        private BufferedLogger Logger;

        /// <summary>
        /// Dispose fills this from the logger's error text when not every entry was archived;
        /// otherwise it stays empty.
        /// </summary>
        public string ErrorText = "";
        public Boolean AllEntriesArchived = false;
        /// <summary>
        /// When true, Dispose records an archiving failure in ErrorText and AllEntriesArchived
        /// without throwing.
        /// </summary>
        public Boolean DisableCloseException = false;

        private TcpClient client;
        private StreamWriter sw;
        private string logAddress;
        private int logPort;
        /// <summary>
        /// True only while client and sw hold a connection. BaseOpen sets it, and a failed write or
        /// Dispose clears it.
        /// </summary>
        private Boolean Opened = false;

        private string getExceptionText(Exception err)
        {
            System.Text.StringBuilder errorBuilder = new System.Text.StringBuilder();

            while (err != null)
            {
                errorBuilder.Append("Message:\t");
                errorBuilder.AppendLine(err.Message);
                errorBuilder.Append("Module:\t");
                errorBuilder.AppendLine(err.TargetSite.Module.FullyQualifiedName);
                errorBuilder.Append("Class:\t");
                errorBuilder.AppendLine(err.TargetSite.DeclaringType.FullName);
                errorBuilder.Append("Method:\t");
                errorBuilder.AppendLine(err.TargetSite.ToString());
                errorBuilder.AppendLine("Stack:");
                errorBuilder.AppendLine(err.StackTrace);
                errorBuilder.AppendLine();

                err = err.InnerException;
            }
            return errorBuilder.ToString();
        }

        // This function is called by RootLogWriter to write a log entry string
        private void write(string entry)
        {
            Logger.WriteLog(entry);
        }

        /// <summary>
        /// Connects only when no connection is open. A connection failure is swallowed and leaves
        /// Opened false, so construction still succeeds with the server down and RemoteWrite tries
        /// again on its next call.
        /// </summary>
        private void BaseOpen()
        {
            try
            {
                if (!Opened)
                {
                    client = new TcpClient(logAddress, logPort);
                    sw = new StreamWriter(client.GetStream());
                    Opened = true;
                }
            }
            catch { }
        }

        // Write the passed log event (which is already formatted as a string
        // and is delimited correctly) to the remote log server
        // Returns 0 if the log entry was properly delivered
        // Returns -1 if the log entry was not properly delivered
        private int RemoteWrite(string logEvent)
        {
            if (!Opened)
                BaseOpen();

            // The test is repeated because the BaseOpen call above may have failed.
            if (Opened)
                try
                {
                    sw.WriteLine(logEvent);
                    sw.Flush();

                    return 0;
                }
                catch
                {
                    // A failed write closes the socket and clears Opened, so the next call
                    // reconnects through BaseOpen before writing.
                    Opened = false;
                    client.Close();
                }

            // Reached when no connection could be made or when the write threw.
            return -1;
        }

        private void onTimeToFlush(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (Opened)
                lock (sw) { sw.Flush(); }
        }

        // ********************************************
        // Constructors
        // ********************************************
        public BufferedLogWriter(LogEventType logLevel, string defaultSource, string defaultClass, string _logAddress, int _logPort)
            : base(logLevel, defaultSource, defaultClass)
        {
            logAddress = _logAddress;
            logPort = _logPort;

            // Every entry the base class formats goes into the buffered logger rather than
            // straight to the socket.
            OutputWriter = new WriteStringDelegate(write);

            BaseOpen();
            // Path.GetTempFileName creates a new empty temporary file and returns its path, which
            // the logger uses as its local store.
            Logger = new BufferedLogger(System.IO.Path.GetTempFileName(), RemoteWrite);
            Logger.Start();
        }

        public BufferedLogWriter(LogEventType logLevel, string defaultSource, string defaultClass, string _logAddress, int _logPort, string LocalLogFileName)
            : base(logLevel, defaultSource, defaultClass)
        {
            logAddress = _logAddress;
            logPort = _logPort;

            OutputWriter = new WriteStringDelegate(write);

            BaseOpen();
            // Same setup as the other constructor, except that the caller chooses the local file.
            Logger = new BufferedLogger(LocalLogFileName, RemoteWrite);
            Logger.Start();
        }

        // ********************************************
        // Flush and close all open connections and log streams
        // ********************************************
        public override void Dispose()
        {
            // The logger is stopped before the socket is torn down. A RemoteWrite call made after
            // the close would find Opened false and open a fresh connection.
            Logger.Stop();
            if (Opened)
            {
                sw.Close();
                client.Close();
                Opened = false;
            }
            base.Dispose();
            Logger.Dispose();
            // The assignment copies the logger's result into AllEntriesArchived before it is
            // tested, so the field holds the outcome whether or not an exception follows.
            if (!(AllEntriesArchived = Logger.AllEntriesArchived))
            {
                ErrorText = Logger.ErrorText;
                if (!DisableCloseException)
                    throw new Exception(ErrorText);
            }
        }
    }
}
