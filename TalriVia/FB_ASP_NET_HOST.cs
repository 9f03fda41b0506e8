using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TalriVia
{
    // The ASP.NET application host of one Web App. It is created in the application's own
    // AppDomain, whose base is the Web App's physical folder, so this assembly must stand in the
    // folder's bin. Requests are read and answered through request_callback, which stays in the
    // server's AppDomain.
    public class FB_ASP_NET_HOST : FB_MARSHAL_BY_REF_OBJECT
    {
        public AppDomain app_domain;
        public FB_ASP_NET_HOST_REQUEST_CALLBACK request_callback;
        FB_ASP_NET_HOST_EVENTS host_events;

        public static object create_application_host(string virtual_path, string physical_path)
        {
            // The host object is created in a new AppDomain and returned as a proxy to it.
            return ApplicationHost.CreateApplicationHost(typeof(FB_ASP_NET_HOST), virtual_path, physical_path);
        }


        public void start(FB_ASP_NET_HOST_EVENTS host_events, FB_ASP_NET_DATA asp_net_data)
        {
            this.host_events = host_events;
            // This runs inside the application's AppDomain, so CurrentDomain is that domain.
            app_domain = AppDomain.CurrentDomain;

            // Read by FB_SOAP_LOGGING_EXTENSION inside the application
            app_domain.SetData("FB_ASP_NET_DATA", asp_net_data);
            app_domain.DomainUnload += domain_unload_proc;
        }


        // Called before the Web App unloads the AppDomain itself, which then needs no telling.
        public void stop()
        {
            app_domain.DomainUnload -= domain_unload_proc;
            // domain_unload_proc reads this field once into a local, so after this point no unload
            // notice is sent.
            host_events = null;
        }


        // Runs one request of request_callback and returns once it has been answered.
        public void process()
        {
            FB_ASP_NET_WORKER_REQUEST worker_request = new FB_ASP_NET_WORKER_REQUEST(request_callback);
            // ProcessRequest can return before the request has finished. EndOfRequest sets the
            // event waited on here.
            HttpRuntime.ProcessRequest(worker_request);
            worker_request.end_of_request_event.WaitOne();
        }


        // ASP.NET unloads the AppDomain on its own, for example when the application's files change
        void domain_unload_proc(object sender, EventArgs e)
        {
            FB_ASP_NET_HOST_EVENTS events = host_events;
            if (events != null)
            {
                // An exception must not escape into the AppDomain's unload.
                try { events.on_host_app_domain_unload(); }
                catch { }
            }
        }
    }


    // Tells the Web App, in the server's AppDomain, what befalls its host
    public class FB_ASP_NET_HOST_EVENTS : FB_MARSHAL_BY_REF_OBJECT
    {
        public event EventHandler host_app_domain_unload_event;

        public void on_host_app_domain_unload()
        {
            // Copied once, so a handler removed between the check and the call cannot become a
            // null reference.
            EventHandler handler = host_app_domain_unload_event;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }


    // One request as ASP.NET asks for it, read from and written to the server's connection
    // through the request callback.
    internal class FB_ASP_NET_WORKER_REQUEST : HttpWorkerRequest
    {
        readonly FB_ASP_NET_HOST_REQUEST_CALLBACK callback;
        public readonly ManualResetEvent end_of_request_event = new ManualResetEvent(false);

        int status_code = 200;
        System.Text.StringBuilder response_headers = new System.Text.StringBuilder();
        bool headers_sent;
        bool content_length_sent;
        /// <summary>
        /// -1 means Content-Length has not been read yet.
        /// </summary>
        int entity_body_left = -1;

        public FB_ASP_NET_WORKER_REQUEST(FB_ASP_NET_HOST_REQUEST_CALLBACK callback)
        {
            this.callback = callback;
        }

        public override string GetUriPath() { return callback.GetUriPath(); }
        public override string GetQueryString() { return callback.GetQueryString(); }
        public override byte[] GetQueryStringRawBytes() { return callback.GetQueryStringRawBytes(); }
        public override string GetRawUrl() { return callback.GetRawUrl(); }
        public override string GetHttpVerbName() { return callback.GetHttpVerbName(); }
        public override string GetHttpVersion() { return callback.GetHttpVersion(); }
        public override string GetRemoteAddress() { return callback.GetRemoteAddress(); }
        public override int GetRemotePort() { return callback.GetRemotePort(); }
        public override string GetLocalAddress() { return callback.GetLocalAddress(); }
        public override int GetLocalPort() { return callback.GetLocalPort(); }
        public override string GetFilePath() { return callback.GetFilePath(); }
        public override string GetFilePathTranslated() { return callback.GetFilePathTranslated(); }
        public override string GetPathInfo() { return callback.GetPathInfo(); }
        public override string GetAppPath() { return callback.GetAppPath(); }
        public override string GetAppPathTranslated() { return callback.GetAppPathTranslated(); }
        public override string GetKnownRequestHeader(int index) { return callback.GetKnownRequestHeader(index); }
        public override string GetUnknownRequestHeader(string name) { return callback.GetUnknownRequestHeader(name); }
        public override string[][] GetUnknownRequestHeaders() { return callback.GetUnknownRequestHeaders(); }
        public override string GetServerVariable(string name) { return callback.GetServerVariable(name); }
        public override string MapPath(string virtualPath) { return callback.MapPath(virtualPath); }
        public override IntPtr GetUserToken() { return callback.GetUserToken(); }
        public override bool IsClientConnected() { return callback.IsClientConnected(); }
        public override void CloseConnection() { callback.CloseConnection(); }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            // The body ends at Content-Length; the stream reader blocks until it has all it is asked for.
            if (entity_body_left < 0)
            {
                int content_length;
                // A missing or malformed Content-Length gives 0, so no body is read. For example,
                // Content-Length 100 read with size 64 gives 64, then 36, then 0.
                int.TryParse(GetKnownRequestHeader(HeaderContentLength), out content_length);
                entity_body_left = content_length;
            }

            int count = Math.Min(size, entity_body_left);
            if (count <= 0)
                return 0;

            byte[] bytes = callback.input_stream_read(count);
            Buffer.BlockCopy(bytes, 0, buffer, 0, count);
            entity_body_left -= count;
            return count;
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            // Sent with the headers, or 200 if ASP.NET never sets a status. The description text
            // is not passed on.
            status_code = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            // Recorded so EndOfRequest knows whether the client can find the body's end without
            // the connection closing.
            if (index == HeaderContentLength)
                content_length_sent = true;
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Headers that arrive after the first body write or flush are dropped.
            if (!headers_sent)
                response_headers.AppendFormat("{0}: {1}\r\n", name, value);
        }

        void send_headers()
        {
            if (!headers_sent)
            {
                headers_sent = true;
                callback.http_connection_write_headers(status_code, response_headers.ToString());
            }
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            // The headers go out first, even for an empty body.
            send_headers();
            if (length > 0)
            {
                // Only the first length bytes are valid, since send_from_stream passes its whole
                // reused buffer.
                byte[] bytes = new byte[length];
                Buffer.BlockCopy(data, 0, bytes, 0, length);
                callback.http_connection_send(bytes);
            }
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                send_from_stream(fs, offset, length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // With ownsHandle false, the handle stays ASP.NET's and is not closed with the stream.
            using (FileStream fs = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
            {
                send_from_stream(fs, offset, length);
            }
        }

        void send_from_stream(FileStream fs, long offset, long length)
        {
            // A negative length means the rest of the file from offset.
            if (length < 0)
                length = fs.Length - offset;
            fs.Seek(offset, SeekOrigin.Begin);

            // Chunks are at most 64 KiB, e.g. 100000 bytes go as 65536 then 34464. The loop ends
            // early if the file is shorter.
            byte[] buf = new byte[(int)Math.Min(length, 65536)];
            int read;
            while (length > 0 && (read = fs.Read(buf, 0, (int)Math.Min(length, buf.Length))) > 0)
            {
                SendResponseFromMemory(buf, read);
                length -= read;
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
            send_headers();
            callback.http_connection_output_stream_flush();
        }

        public override void EndOfRequest()
        {
            try
            {
                FlushResponse(true);
                // Without a length the client knows the body's end only when the connection closes
                if (!content_length_sent)
                    callback.CloseConnection();
                else
                    callback.http_request_flush_response();
            }
            catch { }
            finally
            {
                // Set in finally so process() stops waiting even when writing to the connection
                // fails.
                end_of_request_event.Set();
            }
        }
    }
}
