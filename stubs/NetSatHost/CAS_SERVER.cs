// Stand-in for the NetSat CAS fax server that the NetSat fax service provider (NETSAT_FAX)
// talks to over HTTP, on 127.0.0.1. A POST to an .asp path (casxml.asp) carries one CAS TAGLIST
// function: SEND_MESSAGE, GET_Q_ENTRIES_INFO, BUILD_FAX_IMAGE_FUNCTION, DELETE_MESSAGE,
// ABORT_MESSAGE_FUNCTION or GET_USERS_INFO (FaxServiceConfig's account test); MIMEService.api
// takes the multipart upload of a fax to send and answers with a redirect whose query holds the
// status. The server has no phone line: a fax it is sent waits in <folder>/queue, is
// "transmitted" over the next status queries of its handle (dialing, sending, completed) and
// then kept in <folder>/sent/<handle>.tif. A TIFF placed in <folder>/received is offered to the
// account as a received fax until the provider deletes it. Only the accounts of
// <folder>/accounts.txt are taken, a line "account:password" each; any other login (the
// REGISTERED_NAME and REGISTERED_PASSWORD of each function and upload) is refused with a nonzero
// STATUS_NUM and its STATUS, as the CAS client reads a refusal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalriVia.NetSatHost
{
	public class CAS_SERVER : IDisposable
	{
		const int MESSAGE_STATUS_DIALING = 1;
		const int MESSAGE_STATUS_SENDING = 3;
		const int MESSAGE_STATUS_COMPLETED = 5;
		const int MESSAGE_STATUS_ABORTING = 6;
		/// <summary>The status number the provider itself gives an aborted send.</summary>
		const int COMPLETION_ABORTED = 311;
		const int STATUS_NOT_FOUND = 4107;
		const int STATUS_BAD_REQUEST = 4000;
		const int STATUS_REFUSED = 4001;
		const string REFUSED = "Invalid account or password";

		class SENT_MESSAGE
		{
			public string receiver_address, sender_csid;
			public int pages, status_queries, status;
			public bool aborted;
		}

		public readonly string queue_path, sent_path, received_path, accounts_path;
		readonly HttpListener listener = new HttpListener();
		readonly Thread thread;
		readonly Dictionary<string, SENT_MESSAGE> messages = new Dictionary<string, SENT_MESSAGE>();

		public CAS_SERVER(string folder, int port)
		{
			Directory.CreateDirectory(queue_path = Path.Combine(folder, "queue"));
			Directory.CreateDirectory(sent_path = Path.Combine(folder, "sent"));
			Directory.CreateDirectory(received_path = Path.Combine(folder, "received"));
			accounts_path = Path.Combine(folder, "accounts.txt");
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			thread = new Thread(serve) { IsBackground = true };
			thread.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		void serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch { return; }
				try
				{
					string path = ctx.Request.Url.AbsolutePath;
					if (path.EndsWith("/MIMEService.api", StringComparison.OrdinalIgnoreCase))
						serve_mime(ctx);
					else if (path.EndsWith(".asp", StringComparison.OrdinalIgnoreCase) && ctx.Request.HttpMethod == "POST")
						serve_xml(ctx);
					else
						ctx.Response.StatusCode = 404;
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("CAS stand-in: " + e.Message);
					ctx.Response.StatusCode = 500;
				}
				ctx.Response.Close();
			}
		}

		void serve_xml(HttpListenerContext ctx)
		{
			XmlDocument request = new XmlDocument();
			request.XmlResolver = null;
			request.Load(ctx.Request.InputStream);
			XmlNode tl = request.DocumentElement.SelectSingleNode("TAGLIST");

			XmlDocument response = new XmlDocument();
			response.LoadXml("<CAS><TAGLIST /></CAS>");
			XmlNode rtl = response.DocumentElement.FirstChild;
			int status_num = 0;
			string status = "OK";
			lock (messages)
			{
				switch (tl.SelectSingleNode("*").Name)
				{
					case string _ when !taken(first_text(tl, "REGISTERED_NAME"), first_text(tl, "REGISTERED_PASSWORD")):
						status_num = STATUS_REFUSED;
						break;
					case "SEND_MESSAGE":
						XmlNode data = tl.SelectSingleNode("CONTENT_PART/CONTENT_DATA");
						if (data == null)
							goto default;
						add(rtl, "MESSAGE_HANDLE", queue(first_text(tl, "RECEIVER_ADDRESS"), first_text(tl, "SENDER_CSID"), Convert.FromBase64String(data.InnerText)));
						break;
					case "GET_Q_ENTRIES_INFO":
						if (first_text(tl, "SPECIFIED_MESSAGE_HANDLE") != null)
							status_num = report_sent(first_text(tl, "SPECIFIED_MESSAGE_HANDLE"), rtl);
						else if (first_text(tl, "Q_ID") == "Q_ID_RECEIVED")
							report_received(rtl, int.Parse(first_text(tl, "NUMBER_OF_Q_ENTRIES") ?? "20"));
						else
							goto default;
						break;
					case "BUILD_FAX_IMAGE_FUNCTION":
						string received_file = Path.Combine(received_path, first_text(tl, "MESSAGE_HANDLE") + ".tif");
						if (File.Exists(received_file))
							add(rtl, "CONTENT_DATA", Convert.ToBase64String(File.ReadAllBytes(received_file)));
						else
							status_num = STATUS_NOT_FOUND;
						break;
					case "DELETE_MESSAGE":
						status_num = delete(first_text(tl, "MESSAGE_HANDLE"));
						break;
					case "ABORT_MESSAGE_FUNCTION":
						SENT_MESSAGE m;
						if (messages.TryGetValue(first_text(tl, "MESSAGE_HANDLE") ?? String.Empty, out m) && m.status != MESSAGE_STATUS_COMPLETED)
							m.aborted = true;
						else
							status_num = STATUS_NOT_FOUND;
						break;
					case "GET_USERS_INFO":
						add(rtl, "USER_NAME", first_text(tl, "USER_NAME"));
						break;
					default:
						status_num = STATUS_BAD_REQUEST;
						break;
				}
			}
			if (status_num == STATUS_NOT_FOUND)
				status = "Message not found";
			else if (status_num == STATUS_REFUSED)
				status = REFUSED;
			else if (status_num != 0)
				status = "Request not supported";
			rtl.PrependChild(response.CreateElement("STATUS")).InnerText = status;
			rtl.PrependChild(response.CreateElement("STATUS_NUM")).InnerText = status_num.ToString();

			ctx.Response.ContentType = "text/xml";
			response.Save(ctx.Response.OutputStream);
		}

		/// <summary>
		/// The upload's form fields come in order (a TAGLIST written flat, its sections between
		/// BEGIN_SECTION and END_SECTION), then the fax as the part named File.
		/// </summary>
		void serve_mime(HttpListenerContext ctx)
		{
			string boundary = ctx.Request.ContentType.Substring(ctx.Request.ContentType.IndexOf("boundary=") + 9);
			MemoryStream body = new MemoryStream();
			ctx.Request.InputStream.CopyTo(body);

			Dictionary<string, string> fields = new Dictionary<string, string>();
			byte[] file = null;
			foreach (byte[] part in split(body.ToArray(), Encoding.ASCII.GetBytes("--" + boundary)))
			{
				int header_end = index_of(part, Encoding.ASCII.GetBytes("\r\n\r\n"), 0);
				if (header_end < 0)
					continue;
				string headers = Encoding.UTF8.GetString(part, 0, header_end);
				int name_at = headers.IndexOf("name=\"") + 6;
				string name = headers.Substring(name_at, headers.IndexOf('"', name_at) - name_at);
				int length = part.Length - header_end - 4 - 2;	// the part ends with CRLF
				if (name == "File")
				{
					file = new byte[length];
					Array.Copy(part, header_end + 4, file, 0, length);
				}
				else if (!fields.ContainsKey(name))
					fields[name] = Encoding.UTF8.GetString(part, header_end + 4, length);
			}

			string query;
			if (file == null || !fields.ContainsKey("SEND_MESSAGE") || !fields.ContainsKey("RECEIVER_ADDRESS"))
				query = "?STATUS=" + Uri.EscapeDataString("Request not supported") + "&STATUS_NUM=" + STATUS_BAD_REQUEST;
			else if (!taken(fields["REGISTERED_NAME"], Uri.UnescapeDataString(fields["REGISTERED_PASSWORD"])))
				query = "?STATUS=" + Uri.EscapeDataString(REFUSED) + "&STATUS_NUM=" + STATUS_REFUSED;
			else
			{
				string sender_csid;
				fields.TryGetValue("SENDER_CSID", out sender_csid);
				string handle;
				lock (messages)
					handle = queue(fields["RECEIVER_ADDRESS"], sender_csid, file);
				query = "?STATUS=OK&STATUS_NUM=0&MESSAGE_HANDLE=" + handle;
			}
			string url;
			fields.TryGetValue(query.Contains("STATUS_NUM=0&") ? "SuccessUrl" : "ErrorUrl", out url);
			ctx.Response.Redirect((url ?? "http://127.0.0.1/") + query);
		}

		/// <summary>Whether accounts.txt has the account with the password its client scrambled.</summary>
		bool taken(string name, string scrambled_password)
		{
			foreach (string line in File.ReadAllLines(accounts_path))
			{
				int colon = line.IndexOf(':');
				if (colon > 0 && line.Substring(0, colon) == name && NetSatisFAXtion.PasswordScramble(line.Substring(colon + 1)) == scrambled_password)
					return true;
			}
			return false;
		}

		string queue(string receiver_address, string sender_csid, byte[] tiff)
		{
			string handle = Guid.NewGuid().ToString("N");
			File.WriteAllBytes(Path.Combine(queue_path, handle + ".tif"), tiff);
			messages[handle] = new SENT_MESSAGE { receiver_address = receiver_address, sender_csid = sender_csid, pages = count_pages(tiff) };
			return handle;
		}

		/// <summary>
		/// Each status query of a queued fax moves it on one step: dialing, sending its first
		/// page, completed (kept in sent/). An aborted one is aborting, then completed as aborted
		/// (dropped).
		/// </summary>
		int report_sent(string handle, XmlNode rtl)
		{
			SENT_MESSAGE m;
			if (!messages.TryGetValue(handle, out m))
				return STATUS_NOT_FOUND;

			int code = 0, pages_transferred = 0;
			string queued = Path.Combine(queue_path, handle + ".tif");
			if (m.status != MESSAGE_STATUS_COMPLETED)
			{
				m.status_queries++;
				if (m.aborted)
				{
					m.status = m.status == MESSAGE_STATUS_ABORTING ? MESSAGE_STATUS_COMPLETED : MESSAGE_STATUS_ABORTING;
					if (m.status == MESSAGE_STATUS_COMPLETED)
						File.Delete(queued);
				}
				else if (m.status_queries == 1)
					m.status = MESSAGE_STATUS_DIALING;
				else if (m.status_queries == 2)
					m.status = MESSAGE_STATUS_SENDING;
				else
				{
					m.status = MESSAGE_STATUS_COMPLETED;
					File.Move(queued, Path.Combine(sent_path, handle + ".tif"));
				}
			}
			if (m.status == MESSAGE_STATUS_SENDING)
				pages_transferred = 1;
			else if (m.status == MESSAGE_STATUS_COMPLETED)
			{
				code = m.aborted ? COMPLETION_ABORTED : 0;
				pages_transferred = m.aborted ? 0 : m.pages;
			}

			XmlNode node = add(rtl, "MESSAGE_HANDLE", handle);
			add(node, "MESSAGE_STATUS", m.status);
			add(node, "PAGES_TRANSFERRED", pages_transferred);
			if (m.status == MESSAGE_STATUS_COMPLETED)
			{
				add(node, "MESSAGE_COMPLETION_CODE", code);
				add(node, "MESSAGE_COMPLETION_CODE_STRING", m.aborted ? "Aborted" : "OK");
				add(node, "CONNECTION_SECONDS", m.aborted ? 0 : 10 * m.pages);
				add(node, "CONNECTION_BPS", m.aborted ? 0 : 14400);
			}
			if (m.status >= MESSAGE_STATUS_SENDING && !m.aborted)
				add(node, "RECEIVER_CSID", m.receiver_address);
			if (m.sender_csid != null)
				add(node, "SENDER_CSID", m.sender_csid);
			return 0;
		}

		void report_received(XmlNode rtl, int max_entries)
		{
			string[] files = Directory.GetFiles(received_path, "*.tif");
			Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)));
			for (int i = 0; i < files.Length && i < max_entries; i++)
			{
				XmlNode node = add(rtl, "MESSAGE_HANDLE", Path.GetFileNameWithoutExtension(files[i]));
				add(node, "TRANSFER_TYPE", 0);
				add(node, "PAGE_COUNT", count_pages(File.ReadAllBytes(files[i])));
				add(node, "MESSAGE_COMPLETION_CODE", 0);
				add(node, "MESSAGE_COMPLETION_CODE_STRING", "OK");
			}
		}

		int delete(string handle)
		{
			SENT_MESSAGE m;
			string received_file = Path.Combine(received_path, (handle ?? String.Empty) + ".tif");
			if (handle != null && messages.TryGetValue(handle, out m))
			{
				File.Delete(Path.Combine(queue_path, handle + ".tif"));
				messages.Remove(handle);
			}
			else if (File.Exists(received_file))
				File.Delete(received_file);
			else
				return STATUS_NOT_FOUND;
			return 0;
		}

		/// <summary>The first text of an element: a section's own value before its children.</summary>
		static string first_text(XmlNode parent, string name)
		{
			XmlNode node = parent.SelectSingleNode(name);
			return node == null ? null : node.SelectSingleNode("text()") == null ? String.Empty : node.SelectSingleNode("text()").Value;
		}

		static XmlNode add(XmlNode parent, string name, object value)
		{
			XmlNode node = parent.AppendChild(parent.OwnerDocument.CreateElement(name));
			node.AppendChild(parent.OwnerDocument.CreateTextNode(value.ToString()));
			return node;
		}

		/// <summary>The pages of a TIFF: the length of its IFD chain.</summary>
		static int count_pages(byte[] tiff)
		{
			if (tiff.Length < 8)
				return 0;
			bool le = tiff[0] == 'I';
			Func<long, int, long> read = (at, size) =>
			{
				long v = 0;
				for (int i = 0; i < size; i++)
					v |= (long)tiff[at + (le ? i : size - 1 - i)] << (8 * i);
				return v;
			};
			int pages = 0;
			long ifd = read(4, 4);
			while (ifd != 0 && ifd + 2 <= tiff.Length && pages < 10000)
			{
				pages++;
				long next_at = ifd + 2 + 12 * read(ifd, 2);
				ifd = next_at + 4 <= tiff.Length ? read(next_at, 4) : 0;
			}
			return pages;
		}

		static IEnumerable<byte[]> split(byte[] body, byte[] delimiter)
		{
			int at = index_of(body, delimiter, 0);
			while (at >= 0)
			{
				int start = at + delimiter.Length + 2;	// past the delimiter's CRLF (or "--")
				int next = index_of(body, delimiter, start);
				if (next < 0)
					yield break;
				byte[] part = new byte[next - start];
				Array.Copy(body, start, part, 0, part.Length);
				yield return part;
				at = next;
			}
		}

		static int index_of(byte[] data, byte[] pattern, int start)
		{
			for (int i = start; i <= data.Length - pattern.Length; i++)
			{
				int j = 0;
				while (j < pattern.Length && data[i + j] == pattern[j])
					j++;
				if (j == pattern.Length)
					return i;
			}
			return -1;
		}
	}
}
