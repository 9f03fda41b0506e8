using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace TalriVia.LogServices
{
    /// <summary>
    /// Buffers entries in a local CSV log, and a timer sends them on to a remote writer.
    /// </summary>
    class BufferedLogger : CSVLog 
    {
        public string ErrorText = "";
        public bool AllEntriesArchived;
        /// <summary>
        /// The remote writer returns 0 on success; any other value ends the current pass, so the
        /// remaining entries stay local for a later tick.
        /// </summary>
        public  delegate int WriteToRemoteLog(string LogEntry);
        private WriteToRemoteLog RemoteLogWrite;
        private TimerCallback timerDelegate;
        private System.Threading.Timer stateTimer;
        private AutoResetEvent UnloadEvent;
        private bool WaitingForUnload;
        /// <summary>
        /// Index of the next record to send; it advances only after a successful remote write and
        /// goes back to 0 once the local log is emptied.
        /// </summary>
        private int LastRecordRead;
        private string LocalLogName;
        private int SendingLogBusy = 0;

        public BufferedLogger(string _LogName, WriteToRemoteLog RemoteWriter) :
            base(_LogName, FileAccess.ReadWrite, false, 10, 10)
        {
            LocalLogName = _LogName;
            UnloadEvent =new AutoResetEvent (false);
            RemoteLogWrite = RemoteWriter;
        }

        public void WriteLog(string LogData)
        {
            Write(LogData);
        }

        public void Start()
        {
            WaitingForUnload = false;
            timerDelegate = new TimerCallback(SendLogfileContents);
            // First tick comes after 1000 ms, then one every 250 ms.
            stateTimer = new System.Threading.Timer(timerDelegate, null, 1000, 250 );
        }

        private void SendLogfileContents(Object stateInfo)
        {
            int CurrentlyBusy;
        //according to http://msdn.microsoft.com/en-us/library/1c9txz50(v=vs.80).aspx timer threads are themselves always reentrant
        //but better safe than sorry
            CurrentlyBusy = Interlocked.Increment(ref SendingLogBusy) - 1;
            if (CurrentlyBusy == 0)
            {
                // After Stop sets the flag, the next idle tick signals Stop instead of sending, so
                // Stop resumes only when no timer pass is under way.
                if (WaitingForUnload == false)
                    SendDataToRemoteLog();
                else
                    UnloadEvent.Set();
            }
            Interlocked.Decrement(ref SendingLogBusy);
        }
        public void Stop()
        {
            WaitingForUnload = true;
            // Blocks until a timer tick signals, so Start must have run first or this call never
            // returns.
            UnloadEvent.WaitOne();
            stateTimer.Dispose();
            // Entries the remote writer still refuses here stay counted in RecordCount.
            SendDataToRemoteLog();              //last attempt to really really purge log
            if (RecordCount == 0)
                AllEntriesArchived = true;
            else
            {
                AllEntriesArchived = false;
                ErrorText = "Not all log entries were sent to the remote logging server.  They have been archived to " + LocalLogName;
                WriteEvent(ErrorText);
            }
        }

        public void Dispose()
        {
            // Skips Stop if it has already set the flag, so Stop followed by Dispose does not wait
            // twice.
            if (WaitingForUnload == false)
                Stop();

            base.Dispose();        
        }

        private void SendDataToRemoteLog()
        {
            int i;
            string CSVLine;

            // The lock keeps two passes from interleaving their reads and updates of
            // LastRecordRead.
            lock (this)
            {
                try
                {
                    if (RecordCount != 0)
                    {
                        for (i = 0; i < RecordCount; i++)
                        {
                             CSVLine = Read(LastRecordRead);
                             if (CSVLine != null)
                             {
                                 // Sends the line from its first comma onward; for example
                                 // "12,disk full" sends ",disk full".
                                 if (RemoteLogWrite(CSVLine.Substring(CSVLine.IndexOf(',')))!= 0)
                                     break;
                                 LastRecordRead++ ;
                             }
                        }
                        // The local log is cleared only when every record has been sent.
                        if (LastRecordRead >= RecordCount)
                        {
                            Empty();
                            LastRecordRead = 0;
                        }
                    }
                }
                catch { }
            }
        }

        public void WriteEvent(string EventText)
        {
            // The executable's file name, without extension, becomes the event source.
            string AppName = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            if (!EventLog.SourceExists("Application")) 
                EventLog.CreateEventSource("Application", AppName);  
            
            EventLog OurEvent = new EventLog();
            OurEvent.Source = AppName;
            try { OurEvent.WriteEntry(EventText, EventLogEntryType.Error); }
            catch (Exception MyErr) {string ErrorString = MyErr.Message; }   //no really we don't have a way to set an error internal to this dll
        }
    }
 }
