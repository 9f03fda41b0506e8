/*
 * Posts XML to one fixed URI with HttpWebRequest and reads the XML reply. Each send, and each
 * GetRequestWriter call, builds a fresh request in httpInit and keeps it in http. The read methods
 * therefore act on the latest request, and a send must come before any read. TimeOut, Chunked and
 * Expect100Continue are copied into each new request, so they must be set before sending. Requests
 * can be written from documents, strings, TAGLIST objects, or node trees whose file-path elements
 * are replaced by base64 file contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace TalriVia.SharedUtility {
	public class HttpClient {
		private string uri;
		private HttpWebRequest http;
		/// <summary>
		/// Milliseconds, used for both the connection timeout and the read/write timeout; 10000 by
		/// default.
		/// </summary>
		public int TimeOut { get; set; }
		/// <summary>
		/// When set, the reply is first read into LastResponse as text and then parsed from that
		/// text.
		/// </summary>
		public bool DebugMode;
		public string LastResponse;
		public void Abort() {
			if(http != null) { http.Abort(); }
		}
		public bool Chunked { get; set; }
		public bool Expect100Continue { get; set; }
		public HttpClient(string uri) {
			this.uri = uri;
			TimeOut = 10000;
		}
		private void httpInit() {
			http = (HttpWebRequest)WebRequest.Create(uri);
			http.Method = "POST";
			http.KeepAlive = true;
			//By default the KeepAlive value is set to True on HttpWebRequest instances, 
			//and the default KeepAliveTimeout of the ServicePoint object is set to 100 seconds, 
			//by default connections to a ServicePoint object are reused for 100 seconds before 
			//they are closed and a new connection is created.
			http.Timeout = TimeOut;
			http.ReadWriteTimeout = TimeOut;
			http.ContentType = "text/xml";
			// This setting lives on the ServicePoint, which is shared by all requests to the same
			// host.
			http.ServicePoint.Expect100Continue = Expect100Continue;
			http.SendChunked = Chunked;
		}

		public void SendRequest(XmlNode request) {
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.ImportNode(request, true));

			SendRequest(doc);
		}
		public void SendRequest(XmlDocument request) {
			httpInit();
			using(Stream reqStream = http.GetRequestStream()) {
				request.Save(reqStream);
			}
		}
		public void SendRequest(XmlNode request, List<string> FileElements) {
			httpInit();
			using(Stream reqStream = http.GetRequestStream()) {
				using(XmlTextWriter xw = new XmlTextWriter(reqStream, System.Text.Encoding.UTF8)) {
					XmlNodeReader nr = new XmlNodeReader(request);

					WriteNodeWithFiles(nr, xw, FileElements, nr.Name, 0);
					nr.Close();
				}
			}
		}
		public void SendRequest(string request) {
			httpInit();
			using(StreamWriter reqStream = new StreamWriter(http.GetRequestStream())) {
				reqStream.Write(request);
			}
		}
		/// <summary>
		/// Uses TAGLIST as the outer element name when none is given. It sends the request, then
		/// deserializes the reply from the same request's response.
		/// </summary>
		public TAGLIST Send(string serviceName, TAGLIST request) {
			TAGLIST result = null;
			if(serviceName == null || serviceName == String.Empty) {
				serviceName = "TAGLIST";
			}
			SendRequest(request, serviceName);
			using(Stream s = http.GetResponse().GetResponseStream()) {
				if(DebugMode) {
					StreamReader sr = new StreamReader(s);
					LastResponse = sr.ReadToEnd();

					XmlDocument doc = new XmlDocument();
					doc.LoadXml(LastResponse);

					result = TAGLIST.Deserialize(doc.DocumentElement);
				} else {
					XmlTextReader xr = new XmlTextReader(s);
					result = TAGLIST.Deserialize(xr);
				}
			}

			return result;
		}
		public XmlDocument ReadResponse() {
			XmlDocument doc = new XmlDocument();
			using(Stream s = http.GetResponse().GetResponseStream()) {
				if(DebugMode) {
					StreamReader sr = new StreamReader(s);
					LastResponse = sr.ReadToEnd();
					doc.LoadXml(LastResponse);
				} else {
					doc.Load(s);
				}
			}
			return doc;
		}

		/// <summary>
		/// Callers write the request body into this writer, which emits no byte-order mark.
		/// Disposing the writer closes the request stream, and only after that can a response be
		/// read.
		/// </summary>
		public XmlTextWriter GetRequestWriter() {
			httpInit();

			return new XmlTextWriter(http.GetRequestStream(), new UTF8Encoding(false));
		}
		public void SendRequest(TAGLIST req, string outerElementName) {
			using(XmlTextWriter xw = GetRequestWriter()) {
				xw.WriteStartElement(outerElementName);
				TAGLIST.Serialize(xw, req, "", true);
				xw.WriteEndElement();
				xw.Flush();
			}
		}
		public XmlTextReader GetResponseReader() {
			return new XmlTextReader(http.GetResponse().GetResponseStream());
		}

		/// <summary>
		/// Copies the file as base64 in blocks of at most 1024 bytes; a 2500-byte file goes out as
		/// blocks of 1024, 1024 and 452.
		/// </summary>
		private static void XmlWriteFile(XmlTextWriter tw, string fileName) {
			using(FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				long fileLength = fs.Length;
				byte[] buffer = new byte[1024];
				int readResult = 0;
				while(readResult < fileLength) {
					int nLen = readResult + buffer.Length < fileLength ? buffer.Length : (int)(fileLength - readResult);
					nLen = fs.Read(buffer, 0, nLen);
					tw.WriteBase64(buffer, 0, nLen);
					readResult += nLen;
				}
			}
		}

		/// <summary>
		/// Copies the reader's nodes to the writer until it reaches the end tag named stopName at
		/// depth depth or less. Elements listed in FileElements have their text taken as a file
		/// path, which is replaced by the file's base64 content. A skipEncode attribute on such an
		/// element makes its content copy as is. Other non-empty elements recurse with their own
		/// name and depth, and the caller writes their end tag once the recursion stops at it.
		/// </summary>
		public static void WriteNodeWithFiles(XmlNodeReader nr, XmlTextWriter xw, List<string> FileElements, string stopName, int depth) {
			bool readDone = false;
			while(readDone || nr.Read()) {
				readDone = false;
				switch(nr.NodeType) {
				case XmlNodeType.Element:
					if(nr.IsEmptyElement) {
						xw.WriteStartElement(nr.Name);
						xw.WriteAttributes(nr, false);
						xw.WriteString("");
						xw.WriteEndElement();
					} else if(FileElements.Contains(nr.Name)) {
						if(nr.AttributeCount > 0 && nr.GetAttribute("skipEncode") != null) {
							xw.WriteStartElement(nr.Name);
							xw.WriteAttributes(nr, false);
						} else if(!nr.IsEmptyElement) {
							xw.WriteStartElement(nr.Name);
							xw.WriteAttributes(nr, false);
							// Moves to the element's text node, whose value is the file path; the
							// element's end tag is written later by the EndElement case.
							nr.Read();
							XmlWriteFile(xw, nr.Value);
						}
					} else {
						xw.WriteStartElement(nr.Name);
						xw.WriteAttributes(nr, false);
						int d = nr.Depth;
						WriteNodeWithFiles(nr, xw, FileElements, nr.Name, d);
						xw.WriteEndElement();
					}
					break;
				case XmlNodeType.Attribute:
					using(XmlReader at = nr.ReadSubtree()) {
						xw.WriteAttributes(at, false);
					}
					break;
				case XmlNodeType.CDATA:
				case XmlNodeType.Text:
					xw.WriteString(nr.Value);
					break;
				case XmlNodeType.EndElement:
					// Other end tags belong to file or skipEncode elements, whose start tags were
					// written without recursion, so they are closed here.
					if(nr.Name == stopName && nr.Depth <= depth) {
						// Don't Read any more, last elemnt
						return;
					} else {
						xw.WriteEndElement();
					}
					break;
				}
			}
		}
	}
}
