using System;
using System.IO;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    /// <summary>
    /// A client of a logging server over HTTP: each request goes as
    /// &lt;HttpService&gt;&lt;LoggingService&gt;request&lt;/LoggingService&gt;&lt;/HttpService&gt;, the packet of
    /// the loader's HTTP service and of a logging host's WebConnectionService alike.
    /// </summary>
    public class RemoteLoggingClient
    {
        private string loggingUrl;
        protected int logId;

        public RemoteLoggingClient(string loggingUrl)
        {
            this.loggingUrl = loggingUrl;
        }

        public virtual void Open(string logName)
        {
            TAGLIST request = new TAGLIST("OpenLog");
            request.SetProperty("LogName", logName);
            request.SetProperty("FileAccess", FileAccess.ReadWrite);
            TAGLIST response = WrapAndSendRequest(request);
            if (response.StatusNum != 0)
                throw new Exception(response.StatusMsg);
            logId = response.GetProperty<int>("LogId");
        }

        public virtual void Write(string logEntry)
        {
            TAGLIST request = new TAGLIST("WriteLog");
            request.SetProperty("LogId", logId);
            request.SetProperty("LogEntry", logEntry);
            WrapAndSendRequest(request);
        }

        public virtual void Close()
        {
            TAGLIST request = new TAGLIST("CloseLog");
            request.SetProperty("LogId", logId);
            WrapAndSendRequest(request);
        }

        /// <summary>
        /// Sends the request and returns the server's response, whose StatusNum tells how it went.
        /// </summary>
        protected TAGLIST WrapAndSendRequest(TAGLIST request)
        {
            TAGLIST packet = new TAGLIST();
            packet.Add("LoggingService", request);

            TAGLIST reply = new HttpClient(loggingUrl).Send("HttpService", packet);
            TAGLIST response = reply.GetProperty<TAGLIST>("LoggingService");
            if (response == null)
                throw new Exception("No LoggingService response: " + reply.StatusMsg);
            return response;
        }
    }
}
