/*
 * Accepts requests from other processes over a named pipe and answers each one through the
 * LoggingServer's Dispatch. Start builds the pipe name and calls captureThread, which creates one
 * server instance and begins an asynchronous wait for a client. When a client connects,
 * processConnection first opens the next instance, unless Stop has set the unload event, so that
 * another client can connect. It then reads lines up to the END_PIPE_COMM line, parses them as XML
 * into a TAGLIST, dispatches it, and writes the serialized reply followed by END_PIPE_COMM. Start
 * must run before Stop, because Stop signals the event that Start creates.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
    {
    public class IpcServiceInterface
        {
        /// <summary>
        /// Sentinel line that ends a message in both directions. A request that never sends it is
        /// read until the client disconnects or the stream ends.
        /// </summary>
        public const string END_PIPE_COMM = "END_PIPE_COMM";
        public const string PIPE_NAME_PREFIX = "LOGGINGSERVERCLIENT-";

        public string Name
            {
            get { return GetType().Name; }
            }

        private LoggingServer SVC;
        /// <summary>
        /// Set only by Stop. Each callback reads it once to decide whether to open a further pipe
        /// instance.
        /// </summary>
        private ManualResetEvent unload;
        private string pipeName;

        private void captureThread()
            {
            try
                {
                NamedPipeServerStream npss;
                if(FB_PORTABLE.Mono_Runtime != null)
                    // Mono has no pipe security and no Windows identity: the pipe gets the file
                    // permissions of the process.
                    npss = new NamedPipeServerStream(pipeName,
                        PipeDirection.InOut, 5, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 32768, 32768);
                else
                    {
                    // On Windows the ACL lets every user (the world SID) read, write and
                    // synchronize, and gives the running user full control. At most five instances
                    // of this pipe name may exist at once, with 32 KB in and out buffers.
                    PipeSecurity ps = new PipeSecurity();
                    SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
                    ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                    npss = new NamedPipeServerStream(pipeName,
                        PipeDirection.InOut, 5, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 32768, 32768, ps);
                    }
                // Returns at once, and processConnection later runs with this stream as its state.
                // If creation throws, the error is logged and no later call re-arms the listener.
                npss.BeginWaitForConnection(processConnection, npss);
                }
            catch(Exception e)
                {
                LoggingServer.InternalExceptionToEventLog("IPC Log Listener exception: " + e.Message);
                }
            }

        private void processConnection(IAsyncResult result)
            {
            // Zero timeout, so this only polls the event. The single snapshot makes the re-arm
            // decision and the logging decision in the catch agree.
            bool bUnloading = unload.WaitOne(0);
            try
                {
                NamedPipeServerStream npss = (NamedPipeServerStream)result.AsyncState;
                // The next instance is opened before this connection is served, so clients are not
                // refused while a long request runs. Once unloading, none is opened, and the chain
                // ends with this callback.
                if(!bUnloading)
                    captureThread();
                try
                    {
                    // If completing the wait fails, the stream is closed here and the exception
                    // goes to the outer catch.
                    npss.EndWaitForConnection(result);
                    }
                catch
                    {
                    npss.Close();
                    throw;
                    }

                StreamReader sr = new StreamReader(npss);
                StreamWriter sw = new StreamWriter(npss);
                try
                    {
                    string xml = string.Empty;
                    string line = null;
                    // Ends on disconnect, end of stream or the sentinel. Each line is re-joined
                    // with a newline, and the trailing one is removed by the Trim before parsing.
                    while(npss.IsConnected && ((line = sr.ReadLine()) != null))
                        {
                        if(line == END_PIPE_COMM)
                            break;
                        xml += line + Environment.NewLine;
                        }

                    XmlDocument doc = new XmlDocument();
                    // With no resolver, external DTDs and entities named in the request are not
                    // fetched.
                    doc.XmlResolver = null;
                    doc.LoadXml(xml.Trim());
                    TAGLIST args = TAGLIST.Deserialize(doc);
                    TAGLIST result_tags = SVC.Dispatch(args);
                    // The reply is one line of XML followed by the sentinel. Flush pushes it into
                    // the pipe, and WaitForPipeDrain then holds until the client has read it,
                    // before the finally closes the stream.
                    sw.WriteLine(TAGLIST.Serialize(result_tags, "TAGLIST").OuterXml);
                    sw.WriteLine(END_PIPE_COMM);
                    sw.Flush();
                    if(FB_PORTABLE.Mono_Runtime == null)   // Mono has no WaitForPipeDrain; the reply is in the socket once flushed
                        npss.WaitForPipeDrain();
                    }
                finally
                    {
                    npss.Close();
                    }
                }
            catch(Exception e)
                {
                // Errors whose message contains the cancellation text are not logged, nor is any
                // error once unloading has begun.
                if(!e.Message.Contains("The operation was canceled") && !bUnloading)
                    LoggingServer.InternalExceptionToEventLog("IPC Log Listener exception: " + e.Message);
                }
            }

        public void Start(LoggingServer parent, string partial_pipe_name)
            {
            unload = new ManualResetEvent(false);
            SVC = parent; // set up link to main object

            // Example: a null partial name with executable C:\app\Foo.exe gives
            // "LOGGINGSERVERCLIENT-FOO.EXE".
            pipeName = PIPE_NAME_PREFIX;
            if(string.IsNullOrEmpty(partial_pipe_name))
                pipeName += Path.GetFileName(Application.ExecutablePath).ToUpperInvariant();
            else
                pipeName += partial_pipe_name;

            captureThread();
            }

        public void Stop()
            {
            // Only signals. The pending instance stays open until its callback runs.
            unload.Set();
            }
        }
    }
