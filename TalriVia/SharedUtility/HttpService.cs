/*
 * Serves XML over HTTP with HttpListener and supplies helpers to read requests and write replies.
 * StartWaitRequest queues one wait on the thread pool. When a request arrives, RequestReceived is
 * raised on that pool thread, and another call is needed to accept the next request. Replies go
 * out either chunked or with a Content-Length that must be known before the first byte. The string
 * path measures the encoded text first, and HttpWriteStream buffers the whole body and sends it
 * when closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalriVia.SharedUtility {
	public class RequestReceivedEventArgs:EventArgs {
		public HttpListenerContext Context;
		public string Method { get { return Context.Request.HttpMethod; } } // "POST", "GET"
		public RequestReceivedEventArgs(HttpListenerContext context) {
			Context = context;
		}
	}
	/// <summary>
	/// Response stream that keeps everything written in an XmlSmartStream and only sends it, with
	/// its exact length, when Close runs.
	/// </summary>
	public class HttpWriteStream:Stream {
		private HttpListenerContext httpContext;
		private XmlSmartStream ms;
		public bool Chunked {
			get { return httpContext.Response.SendChunked; }
			set { httpContext.Response.SendChunked = value; }
		}
		public HttpWriteStream(HttpListenerContext context) {
			httpContext = context;

			ms = new XmlSmartStream(100000);
			// Starts non-chunked so the length can be set at close; setting Chunked afterwards
			// overrides this.
			context.Response.SendChunked = false;
			context.Response.Headers.Add("Content-Type", "text/xml; charset=UTF-8");
			context.Response.Headers.Add("Cache-Control", "no-cache");
		}
		public override bool CanRead { get { return ms.CanRead; } }
		public override bool CanSeek { get { return ms.CanSeek; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return ms.Length; } }
		public override long Position {
			get { return ms.Position; }
			set { ms.Position = value; }
		}
		public override void Flush() { ms.Flush(); }
		public override long Seek(long offset, System.IO.SeekOrigin origin) { return ms.Seek(offset, origin); }
		public override void SetLength(long value) { ms.SetLength(value); }
		public override int Read(byte[] buffer, int offset, int count) { return ms.Read(buffer, offset, count); }
		public override int ReadByte() { return ms.ReadByte(); }
		public override void Write(byte[] buffer, int offset, int count) { ms.Write(buffer, offset, count); }
		public override void WriteByte(byte value) { ms.WriteByte(value); }
		/// <summary>
		/// Sends either the buffer or, when error is not empty, an &lt;error&gt; element holding
		/// the text in place of the buffer. The length is fixed before writing because the listener
		/// needs it before the body. The copy loop stops after the first short read: 10000 buffered
		/// bytes go out as 4096, 4096 and 1808.
		/// </summary>
		public void Close(string error) {
			ms.Flush();
			// The length is set from the buffer, or from the error text when that is sent instead
			// of the buffer.
			httpContext.Response.ContentLength64 = String.IsNullOrEmpty(error) ? ms.Length : new UTF8Encoding(false).GetByteCount("<error>" + error + "</error>");
			ms.Seek(0, System.IO.SeekOrigin.Begin);
			Stream stream = httpContext.Response.OutputStream;
			try {
				if(String.IsNullOrEmpty(error)) {
					// Copy to Response Stream
					byte[] buffer = new byte[4 * 1024];
					int nRead = 4 * 1024;
					while(nRead == 4 * 1024) {
						nRead = ms.Read(buffer, 0, buffer.Length);
						stream.Write(buffer, 0, nRead);
					}
				} else {
					// Error
					using(StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(false))) {
						sw.Write("<error>" + error + "</error>");
					}
				}
			}
			finally {
				// Clearing ms marks the reply as sent, so a later Dispose does not send it again.
				ms.Close();
				ms = null;

				stream.Close();
			}
		}
		public override void Close() {
			Close(null);
		}
		protected override void Dispose(bool disposing) {
			// Sends the buffer only if Close has not already run.
			if(ms != null) { Close(null); }
		}
	}
	public class HttpService {
		private HttpListener http;
		private string[] uriList;
		public event RequestReceivedEventHandler RequestReceived;
		protected virtual void OnRequestReceived(RequestReceivedEventArgs e) {
			if(RequestReceived != null) {
				RequestReceived(this, e);
			}
		}
		public HttpService(string[] uriList) {
			this.uriList = uriList;
		}
		/// <summary>
		/// Registers every prefix before starting the listener; a failure is traced and rethrown.
		/// </summary>
		public void Start() {
			try {
				http = new HttpListener();
				foreach(string uri in uriList) {
					http.Prefixes.Add(uri);
				}
				http.Start();
				Trace.WriteLine("HttpService.Start(" + string.Join(",",uriList) + ")");
			} catch(Exception err) {
				Trace.WriteLine("HttpService.Start Exception(" + string.Join(",", uriList) + "):" + err.ToString());
				throw err;
			}
		}
		/// <summary>
		/// Handles one request only; call again, for example from the RequestReceived handler, to
		/// keep serving.
		/// </summary>
		public void StartWaitRequest() {
			ThreadPool.QueueUserWorkItem(waitRequest);
		}
		public HttpListenerContext WaitRequest() {
			return http.GetContext();
		}
		public void AbortWaitRequest() {
			http.Abort();
		}
		/// <summary>
		/// Exceptions here, including the one GetContext throws after Stop or Abort, are traced and
		/// not passed on.
		/// </summary>
		private void waitRequest(object state) {
			try {
				HttpListenerContext context = WaitRequest();
				// on event get message
				if(context != null) {
					OnRequestReceived(new RequestReceivedEventArgs(context));
				}
			} catch(Exception err) {
				Trace.WriteLine(err.ToString());
			}
		}
		public void Stop() {
			http.Stop();
			Trace.WriteLine("HttpService.Stop");
		}
		#region Utility Methods
		public static XmlDocument ReadRequest(HttpListenerContext context) {
			XmlDocument req = new XmlDocument();
			using(XmlTextReader xr = GetRequestReader(context)) {
				req.Load(xr);
			}
			return req;
		}
		/// <summary>
		/// Builds the document with XML_API.stream_to_doc, passing the file-element names; on
		/// failure, last_error_str becomes the exception message.
		/// </summary>
		public static XmlDocument ReadRequest(HttpListenerContext context,List<string> fileElements) {
			XML_API api = new XML_API();
			using(XmlTextReader xr = GetRequestReader(context)) {
				if(api.stream_to_doc(xr, fileElements.ToArray())) {
					return api.xml_doc;
				} else {
					throw new Exception(api.last_error_str);
				}
			}
		}
		/// <summary>
		/// The non-chunked document path saves straight into the output stream without setting
		/// headers or a length.
		/// </summary>
		public static void SendResponse(HttpListenerContext context, XmlDocument response, bool chunked) {
			if(chunked) {
				SendResponse(context, response.OuterXml, chunked);
			} else {
				using(StreamWriter sw = new StreamWriter(context.Response.OutputStream, new UTF8Encoding(false))) {
					response.Save(sw);
				}
			}
		}
		public static void SendResponse(HttpListenerContext context, XmlNode response, bool chunked) {
			SendResponse(context, response.OuterXml, chunked);
		}
		/// <summary>
		/// Writes the string as UTF-8 without a byte-order mark. For a non-chunked reply it first
		/// encodes the string into a scratch MemoryStream to get the byte count, because
		/// ContentLength64 must be set before the body is written. For example, "é" is one
		/// character but two bytes.
		/// </summary>
		public static void SendResponse(HttpListenerContext context, string rspString,bool chunked) {
			context.Response.Headers.Add("Content-Type", "text/xml; charset=UTF-8");
			if(chunked) {
				context.Response.SendChunked = true;
				using(StreamWriter sw = new StreamWriter(context.Response.OutputStream)) {
					sw.Write(rspString);
				}
			} else {
				#region determine ContentLength
				context.Response.SendChunked = false;
				using(StreamWriter sw = new StreamWriter(new MemoryStream(), new UTF8Encoding(false))) {
					sw.Write(rspString);
					sw.Flush();
					context.Response.ContentLength64 = sw.BaseStream.Length;
				}
				#endregion
				using(StreamWriter sw = new StreamWriter(context.Response.OutputStream,new UTF8Encoding(false))) {
					sw.Write(rspString);
				}
			}
		}

		/// <summary>
		/// This overload and the two after it send chunked.
		/// </summary>
		public static void SendResponse(HttpListenerContext context, XmlDocument response) {
			SendResponse(context, response.OuterXml, true);
		}
		public static void SendResponse(HttpListenerContext context, XmlNode response) {
			SendResponse(context, response.OuterXml, true);
		}
		public static void SendResponse(HttpListenerContext context, string rspString) {
			SendResponse(context, rspString, true);
		}
		/// <summary>
		/// Clearing the resolver keeps the reader from fetching external DTDs or entities.
		/// MoveToContent skips the declaration and whitespace, so the reader starts at the root
		/// element.
		/// </summary>
		public static XmlTextReader GetRequestReader(HttpListenerContext context) {
			try {
				XmlTextReader xr = new XmlTextReader(context.Request.InputStream);
				xr.XmlResolver = null;
				xr.MoveToContent();
				return xr;
			} catch(Exception err) {
				Trace.WriteLine("HttpService.GetRequestReader: Exception" + err.Message);
				throw err;
			}
		}
		/// <summary>
		/// Returns a writer over a buffering HttpWriteStream; closing the writer sends the reply
		/// with its length.
		/// </summary>
		public static XmlTextWriter GetResponseWriter(HttpListenerContext context) {
			HttpWriteStream ws = new HttpWriteStream(context);
			return new XmlTextWriter(ws, new UTF8Encoding(false));
		}
		/// <summary>
		/// The caller must write exactly length bytes, because the listener checks the body against
		/// ContentLength64.
		/// </summary>
		public static XmlTextWriter GetResponseWriter(HttpListenerContext context,long length) {
			context.Response.SendChunked = false;
			context.Response.Headers.Add("Content-Type", "text/xml; charset=UTF-8");
			context.Response.Headers.Add("Cache-Control", "no-cache");
			context.Response.ContentLength64 = length;

			return new XmlTextWriter(context.Response.OutputStream, new UTF8Encoding(false));
		}
		public static XmlTextWriter GetChunkedResponseWriter(HttpListenerContext context) {
			context.Response.SendChunked = true;
			context.Response.Headers.Add("Content-Type", "text/xml; charset=UTF-8");

			return new XmlTextWriter(context.Response.OutputStream, new UTF8Encoding(false));
		}
		#endregion
	}
}
