using System;
using System.IO;
using System.Net.Sockets;

namespace TalriVia.LogServices
{
    /// <summary>
    /// Writes log entries, one row a line, to a log server's TCP capture at host:port. Unlike
    /// BufferedLogWriter it keeps nothing: an entry that cannot be sent is dropped, and the next
    /// one connects again.
    /// </summary>
    [Serializable]
    public class LogWriter : RootLogWriter
    {
        private string logAddress;
        private int logPort;
        private TcpClient client;
        private StreamWriter sw;

        private void write(string entry)
        {
            lock (this)
            {
                try
                {
                    if (client == null)
                    {
                        client = new TcpClient(logAddress, logPort);
                        sw = new StreamWriter(client.GetStream());
                    }
                    sw.WriteLine(entry);
                    sw.Flush();
                }
                catch
                {
                    close();
                }
            }
        }

        private void close()
        {
            if (client != null)
                client.Close();
            client = null;
        }

        public LogWriter(LogEventType logLevel, string defaultSource, string defaultClass, string _logAddress, int _logPort)
            : base(logLevel, defaultSource, defaultClass)
        {
            logAddress = _logAddress;
            logPort = _logPort;
            OutputWriter = new WriteStringDelegate(write);
        }

        public override void Dispose()
        {
            lock (this)
                close();
            base.Dispose();
        }
    }
}
