/*
 * Routes writes through a BufferedLogger backed by a local file, which calls RemoteWrite to
 * deliver entries to the remote log. Open records the remote log name, starts the buffer and tries
 * to open the remote log. A failed open is swallowed and tried again on the next delivery. Close
 * stops the buffer, closes the remote side if it is open, and reports whether every entry was
 * archived, throwing unless DisableCloseException is set.
 */
using System;
using TalriVia.SharedUtility;
using System.IO;
using System.Text;

namespace TalriVia.LogServices
{
    public class BufferedRemoteLoggingClient: RemoteLoggingClient
    {
        private bool Opened=false;
        private string LocalLogName;
        private BufferedLogger Logger;
        public bool AllEntriesArchived=false;
        public bool DisableCloseException=false;
        private string RemoteLogName;
        public string ErrorText="";
        
        public BufferedRemoteLoggingClient(string loggingUrl): base(loggingUrl)
        {
            // Without a local log name, a new temporary file holds the buffer.
            Logger=new BufferedLogger(Path.GetTempFileName(),new BufferedLogger.WriteToRemoteLog(RemoteWrite)); 
        }
        
        public BufferedRemoteLoggingClient(string loggingUrl,string _LocalLogName): base(loggingUrl)
        {
            LocalLogName=_LocalLogName;
            Logger=new BufferedLogger(LocalLogName,new BufferedLogger.WriteToRemoteLog(RemoteWrite));
        }
        
        public override void Open(string logName)
        {
            RemoteLogName=logName;
            Logger.Start();
            BaseOpen();
        }
        
        public override void Write(string logEvent)
        {
            Logger.WriteLog(logEvent);
        }
        
        public override void Close()
        {
            Logger.Stop();
            if(Opened)
            {
                base.Close();
                Opened=false;
            }
            // Copies the buffer's archive flag into the public field and tests it in one step, so
            // the field is set even when the exception below is thrown.
            if(!(AllEntriesArchived=Logger.AllEntriesArchived))
            {
                ErrorText=Logger.ErrorText;
                if(!DisableCloseException)throw new Exception(ErrorText);
            }
        }
        
        private void BaseOpen()
        {
            // Any failure leaves Opened false, so RemoteWrite tries to open again later.
            try
            {
                base.Open(RemoteLogName); 
                Opened=true;
            }
            catch{}
        }

        /// <summary>
        /// Returns the response's status number, or -1 when the remote log still cannot be opened
        /// or the request throws.
        /// </summary>
        private int RemoteWrite(string logEvent)
        {
            int ret=-1;
            if(!Opened)BaseOpen();
            if(Opened)
            {
                try
                {
                    TAGLIST request,response;
                    StringBuilder logEntries=new StringBuilder();
                    // AppendLine ends the single entry with a line break.
                    logEntries.AppendLine(logEvent);
                    request=new TAGLIST("WriteLog");
                    request.SetProperty("LogId",logId);
                    request.SetProperty("LogEntries",logEntries.ToString());
                    response=WrapAndSendRequest(request);
                    ret=response.StatusNum;

                }
                catch{}
            }
            return ret;
        }
        
        
    }
}
