/*
 * Receives log lines from other processes over a named pipe called "LoggingServer-" plus this
 * executable's file name. Start opens one pipe instance and waits for a client asynchronously.
 * Each connection callback first opens the next waiting instance, unless Stop has signaled unload.
 * It then reads text lines from its client and raises OnWriteToLog with the LogEvent built from
 * each line. At most five instances exist at once.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Diagnostics;

namespace TalriVia.LogServices
{
    public class IpcCapture:ILogCapture
    {
        #region ILogCapture Members
        private string destination_log_name;
        /// <summary>
        /// Signaled by Stop and always tested with a zero timeout, so checks never block. It stops
        /// new listeners from opening and ends reading loops between lines.
        /// </summary>
        ManualResetEvent unload;
        string pipeName;

        public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }


        public string LogName
        {
            get { return this.destination_log_name; }
        }

        /// <summary>
        /// Opens another pipe instance and queues an asynchronous wait on it. A failure, such as
        /// all five instances already existing, goes to the internal exception log.
        /// </summary>
        private void captureThread()
        {
            try
            {
                NamedPipeServerStream pipeSrvr = new NamedPipeServerStream(this.pipeName, 
                    PipeDirection.In, 5, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipeSrvr.BeginWaitForConnection(new AsyncCallback(this.processConnection), 
                    pipeSrvr);

                Trace.WriteLine("IpcCapture thread started");
            }
            catch (Exception ex)
            {
                LoggingServer.InternalExceptionToEventLog("IPC Log Listener exception: " +
                    ex.Message);
            }
		}

        private void processConnection(IAsyncResult result)
        {
            bool unloading = this.unload.WaitOne(0);
            // The next listener opens before this client is served, so other writers can connect
            // while this one is being read.
            if (unloading == false)
                this.captureThread();

            try
            {
                NamedPipeServerStream pipeSrvr = (NamedPipeServerStream)result.AsyncState;
                pipeSrvr.EndWaitForConnection(result);

                try
                {
                    using (StreamReader str = new StreamReader(pipeSrvr))
                    {
                        // ReadLine blocks until a line arrives or the client disconnects, so the
                        // unload check only runs between lines.
                        while (pipeSrvr.IsConnected && this.unload.WaitOne(0) == false)
                        {
                            string line;
                            if ((line = str.ReadLine()) != null)
                            {
                                LogEvent evnt = new LogEvent(line);
                                if (OnWriteToLog != null)
                                    OnWriteToLog(this.LogName, evnt.EventType, evnt.TimeStamp,
                                        evnt.Source, evnt.Class, evnt.Message, evnt.Category,
                                        evnt.DataType, evnt.Data);
                            }
                        }
                    }
                }
                finally
                {
                    pipeSrvr.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Cancellation messages, and any failure after unloading began, are not logged.
                if (ex.Message.Contains("The operation was canceled") == false &&
                    unloading == false)
                    LoggingServer.InternalExceptionToEventLog("IPC Log Listener exception: " +
                        ex.Message);
            }
            Trace.WriteLine("IpcCapture thread stopped");
        }

        public event WriteToLogDelegate OnWriteToLog;

        public void Start(SharedUtility.TAGLIST config)
        {
            this.unload = new ManualResetEvent(false);
            this.pipeName = "LoggingServer-" +
                Path.GetFileName(Application.ExecutablePath);
            NamedPipeServerStream pipeSrvr = new NamedPipeServerStream(this.pipeName,
                    PipeDirection.In, 5, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeSrvr.BeginWaitForConnection(new AsyncCallback(this.processConnection), pipeSrvr);
        }

        public void Stop()
        {
            this.unload.Set();
        }

        #endregion
    }
}
