using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using TalriVia;
using TalriVia.SharedUtility;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>The shared utilities' jobs, one test each, then the rules they rest on.</summary>
	public class SharedTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "shared_" + Guid.NewGuid().ToString("N"));

		public SharedTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

		static WebConnectionService serve(string service, ServiceDispatcher dispatch, out string url)
		{
			url = "http://127.0.0.1:" + LOADER_RUN.free_port() + "/";
			WebConnectionService svc = new WebConnectionService(new[] { url });
			svc.RegisterService(service, dispatch);
			svc.Start();
			return svc;
		}

		// ---------- TAGLIST ----------

		[Fact]
		public void Taglist_file_travels_as_embedded_binary()
		{
			string src = Path.Combine(dir, "page.tif");
			File.WriteAllBytes(src, new byte[] { 9, 8, 7, 6 });
			TAGLIST tl = new TAGLIST();
			tl.SetProperty("Image", new TAGLIST_FILE(src));

			TAGLIST back = TAGLIST.Deserialize(tl.ToXml("TAGLIST").DocumentElement);
			TAGLIST_FILE[] files = TAGLIST_FILE.GetAllFromTaglist(back);

			Assert.Single(files);
			Assert.NotEqual(src, files[0].Contents);
			Assert.Equal(new byte[] { 9, 8, 7, 6 }, File.ReadAllBytes(files[0].Contents));
			TAGLIST_FILE.DeleteAllFromTaglist(back);
			Assert.False(File.Exists(files[0].Contents));
		}

		[Fact]
		public void Taglist_file_as_path_when_files_are_not_serialized()
		{
			TAGLIST tl = new TAGLIST();
			tl.SetProperty("Image", new TAGLIST_FILE("/x/page.tif"));

			XmlDocument doc = tl.ToXml("TAGLIST", false, false, false);

			Assert.Equal("LargeBinaryPath", doc.DocumentElement["Image"].GetAttribute("type"));
			Assert.Equal("/x/page.tif", TAGLIST.Deserialize(doc.DocumentElement).GetProperty<TAGLIST_FILE>("Image").Contents);
		}

		[Fact]
		public void Taglist_reads_repeated_elements_of_an_unknown_type()
		{
			XmlDocument x = new XmlDocument();
			x.LoadXml("<TAGLIST><P type=\"No.Such.Type:TAGLIST\"><A>1</A></P><P type=\"No.Such.Type:TAGLIST\"><A>2</A></P></TAGLIST>");
			TAGLIST tl = TAGLIST.Deserialize(x.DocumentElement);
			System.Collections.IList list = Assert.IsAssignableFrom<System.Collections.IList>(tl.GetProperty("P"));
			Assert.Equal(2, list.Count);
			Assert.Equal("2", ((TAGLIST)list[1]).GetProperty("A"));
		}

		[Fact]
		public void Taglist_reads_port_server_status_names()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<R><Status>Busy</Status><StatusNum>5</StatusNum><When type=\"Boolean\">1</When></R>");
			TAGLIST tl = TAGLIST.Deserialize(doc.DocumentElement);

			Assert.Equal("Busy", tl.StatusMsg);
			Assert.Equal(5, tl.StatusNum);
			Assert.Equal(true, tl.GetProperty("When"));
		}

		[Fact]
		public void Taglist_bad_typed_value_names_the_tag()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<R><Pages type=\"Int32\">many</Pages></R>");

			Exception ex = Assert.Throws<Exception>(() => TAGLIST.Deserialize(doc.DocumentElement));
			Assert.Contains("Pages(Int32)=many", ex.Message);
		}

		[Fact]
		public void Taglist_function_tag_cannot_hold_a_list()
		{
			TAGLIST tl = new TAGLIST("Send");
			tl.Add("Send", "first");
			Assert.Throws<InvalidOperationException>(() => tl.Add("Send", "second"));
		}

		// ---------- XmlDoc and XmlSmartStream ----------

		[Fact]
		public void XmlDoc_extracts_content_data_to_a_file()
		{
			string xml = "<Fax><To>1</To><ContentData>" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "</ContentData><After>x</After></Fax>";
			XmlTextReader reader = new XmlTextReader(new StringReader(xml));

			XmlDocument doc = XmlDoc.ReadAndExtractOuterXml(reader);
			string temp = doc.SelectSingleNode("/Fax/ContentData/TempFileName").InnerText;

			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(temp));
			Assert.Equal("x", doc.SelectSingleNode("/Fax/After").InnerText);
			File.Delete(temp);
		}

		[Fact]
		public void XmlSmartStream_moves_to_a_temp_file_past_its_size()
		{
			XmlSmartStream s = new XmlSmartStream(10);
			s.Write(Encoding.ASCII.GetBytes("12345"), 0, 5);
			Assert.Equal("MEMORY", s.FileName);
			s.Write(Encoding.ASCII.GetBytes("6789012"), 0, 7);
			string file = s.FileName;
			Assert.True(File.Exists(file));

			byte[] buf = new byte[20];
			int n = s.Read(buf, 0, buf.Length);
			Assert.Equal("123456789012", Encoding.ASCII.GetString(buf, 0, n));
			s.Close();
			Assert.False(File.Exists(file));
		}

		// ---------- CSVDB, MemoryDB (VirtualDB) ----------

		[Fact]
		public void CSVDB_writes_updates_deletes_and_reopens()
		{
			string file = Path.Combine(dir, "log.csv");
			CSVDB db = new CSVDB();
			db.Open(file, new[] { "ID", "Name", "Note" }, 4);
			TAGLIST a = new TAGLIST();
			a.SetProperty("Name", "alpha");
			a.SetProperty("Note", "a long first note");
			long ida = db.WriteRecord(a);
			TAGLIST b = new TAGLIST();
			b.SetProperty("Name", "b");
			long idb = db.WriteRecord(b);
			long idc = db.WriteRecord(new TAGLIST());
			b.SetProperty("Name", "beta grows longer");
			db.WriteRecord(b);
			a.SetProperty("Note", "short");
			db.WriteRecord(a);
			db.DeleteRecord(idc);
			db.Close();

			CSVDB again = new CSVDB();
			again.Open(file, (string[])null, 4);
			Assert.Equal(2, again.RecordCount);
			Assert.Equal("beta grows longer", again.ReadRecord(idb).GetProperty("Name"));
			Assert.Equal(new[] { "alpha", "short" }, again.ReadRecord(ida, new[] { "Name", "Note" }));
			again.Compress();
			Assert.Equal("short", again.ReadRecord(ida).GetProperty("Note"));
			again.Close();
		}

		[Fact]
		public void CSVDB_keeps_escaped_text()
		{
			string file = Path.Combine(dir, "esc.csv");
			CSVDB db = new CSVDB();
			db.Open(file, new[] { "ID", "Note" }, 4);
			TAGLIST a = new TAGLIST();
			a.SetProperty("Note", "x, \"y\"\r\nz\\");
			long id = db.WriteRecord(a);
			db.Close();

			db = new CSVDB();
			db.Open(file, (string[])null, 1);
			Assert.Equal("x, \"y\"\r\nz\\", db.ReadRecord(id).GetProperty<string>("Note"));
			db.Close();
		}

		[Fact]
		public void CSVDB_needs_ID_first_and_a_schema()
		{
			Assert.Throws<ApplicationException>(() => new CSVDB().Open(Path.Combine(dir, "a.csv"), new[] { "Name" }, 4));
			Assert.Throws<ApplicationException>(() => new CSVDB().Open(Path.Combine(dir, "b.csv"), (string[])null, 4));
		}

		[Fact]
		public void MemoryDB_index_table_sorts_by_typed_column()
		{
			VirtualDB db = new MemoryDB();
			db.Open("mem", new[] { "ID", "Age.Int32" }, 0);
			foreach (int age in new[] { 30, 4, 12 })
			{
				TAGLIST r = new TAGLIST();
				r.SetProperty("Age.Int32", age.ToString());
				db.WriteRecord(r);
			}
			long changes = 0;
			int count = 0;
			long table = db.OpenIndexTable("Age.Int32", ref changes, ref count);

			Assert.Equal(3, count);
			Assert.Equal(new[] { "4", "12", "30" }, Enumerable.Range(0, 3).Select(i => db.ReadRecord(table, i, new[] { "Age.Int32" })[0]));
			db.DeleteRecord(table, 0);
			Assert.Equal(2, db.RecordCount);
			Assert.True(db.ChangeCount > changes);
		}

		// ---------- ZIP, ZipUtil ----------

		[Fact]
		public void ZIP_copies_a_file_in_and_out()
		{
			string log = Path.Combine(dir, "fsp-0.log");
			File.WriteAllText(log, "line one\nline two\n");
			string zip = Path.Combine(dir, "fsp.zip");

			using (ZIP z = new ZIP(zip, FileMode.CreateNew, FileAccess.ReadWrite))
				z.copy_to_zip("fsp-0.log", log, false);
			using (ZIP z = new ZIP(zip, FileMode.Open, FileAccess.ReadWrite))
			{
				Assert.Equal(new[] { "fsp-0.log" }, z.get_names());
				z.copy_from_zip("fsp-0.log", Path.Combine(dir, "out.log"));
				File.WriteAllText(log, "new");
				z.copy_to_zip("fsp-0.log", log, true);
			}
			Assert.Equal("line one\nline two\n", File.ReadAllText(Path.Combine(dir, "out.log")));
			using (ZIP z = new ZIP(zip, FileMode.Open, FileAccess.Read))
			{
				Assert.Equal(new[] { "fsp-0.log" }, z.get_names());
				z.copy_from_zip("fsp-0.log", Path.Combine(dir, "out.log"));
			}
			Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "out.log")));
		}

		[Fact]
		public void ZipUtil_zips_and_unzips_a_folder_with_a_password()
		{
			string src = Path.Combine(dir, "in");
			Directory.CreateDirectory(Path.Combine(src, "sub"));
			File.WriteAllText(Path.Combine(src, "a.txt"), "A");
			File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "B");
			File.WriteAllText(Path.Combine(src, "skip.ini"), "I");
			string zip = Path.Combine(dir, "in.zip");
			string outDir = Path.Combine(dir, "out");

			ZipUtil.ZipFiles(src, zip, "pw");
			ZipUtil.UnZipFiles(zip, outDir, "pw", true);

			Assert.Equal("A", File.ReadAllText(Path.Combine(outDir, "in", "a.txt")));
			Assert.Equal("B", File.ReadAllText(Path.Combine(outDir, "in", "sub", "b.txt")));
			Assert.False(File.Exists(Path.Combine(outDir, "in", "skip.ini")));
			Assert.False(File.Exists(zip));
		}

		// ---------- crypto ----------

		[Fact]
		public void SJCL_crypto_round_trips_and_refuses_a_wrong_key()
		{
			string key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
			string other = Convert.ToBase64String(new byte[32]);
			string ct = SJCL_Compat_Crypto.Encrypt(key, "fax to 555");

			Assert.Equal(24, ct.IndexOf('~'));
			Assert.NotEqual(ct, SJCL_Compat_Crypto.Encrypt(key, "fax to 555"));
			Assert.Equal("fax to 555", SJCL_Compat_Crypto.Decrypt(key, ct));
			Assert.Null(SJCL_Compat_Crypto.Decrypt(other, ct));
			Assert.Throws<InvalidDataException>(() => SJCL_Compat_Crypto.Decrypt(key, ct.Replace("~", "")));
		}

		[Fact]
		public void RjCrypto_round_trips()
		{
			string ct = RjCrypto.Encrypt("pässword", "phrase", "salty", "SHA1", 2, "@1B2c3D4e5F6g7H8", 256);

			Assert.NotEqual("pässword", ct);
			Assert.Equal("pässword", RjCrypto.Decrypt(ct, "phrase", "salty", "SHA1", 2, "@1B2c3D4e5F6g7H8", 256));
		}

		// ---------- Credentials ----------

		[Fact]
		public void Credentials_travel_in_a_taglist()
		{
			Credentials c = new Credentials("admin", null);
			c.Privileges = AccessPrivileges.ROUTER;
			TAGLIST req = new TAGLIST();
			req.SetProperty("Logon", c);
			TAGLIST back = TAGLIST.Deserialize(req.ToXml("TAGLIST").DocumentElement);
			Credentials c2 = Assert.IsType<Credentials>(back.GetProperty("Logon"));

			Assert.Equal("admin", c2.Name);
			Assert.Equal("", c2.Password);
			Assert.Equal(AccessPrivileges.ROUTER, c2.Privileges.Privileges);
			Assert.False(Credentials.Validate(c, c2));
		}

		// ---------- HTTP client / service RPC ----------

		[Fact]
		public void WebConnectionService_answers_HttpClient_on_loopback()
		{
			string log = Path.Combine(dir, "fsp-0.log");
			File.WriteAllText(log, "log text");
			ServiceDispatcher echo = req => { TAGLIST r = new TAGLIST(); r.SetProperty("Echo", req.GetProperty("Say", "")); r.SetProperty("LogFile", new TAGLIST_FILE(log)); return r; };
			WebConnectionService svc = serve("Echo", echo, out string url);
			try
			{
				TAGLIST req = new TAGLIST();
				req.SetProperty("Say", "hello");
				TAGLIST rsp = new HttpClient(url + "Echo").Send(null, req);
				Assert.Equal("hello", rsp.GetProperty("Echo"));
				string copy = rsp.GetProperty<TAGLIST_FILE>("LogFile").Contents;
				Assert.Equal("log text", File.ReadAllText(copy));
				File.Delete(copy);

				TAGLIST bad = new HttpClient(url + "Nobody").Send("TAGLIST", req);
				Assert.True(bad.ContainsKey("EXCEPTION"));
			}
			finally { svc.Stop(); }
		}

		[Fact]
		public void WebConnectionService_checks_the_loader_password()
		{
			WebConnectionService svc = serve("Log", req => { TAGLIST r = new TAGLIST(); r.SetProperty("Got", req.GetProperty("Line", "")); return r; }, out string url);
			svc.LoaderEnvironmentDispatchElement = "LoggingService";
			svc.LoaderEnvironmentAccessPassword = "pw";
			try
			{
				TAGLIST inner = new TAGLIST();
				inner.SetProperty("Line", "l1");
				TAGLIST req = new TAGLIST();
				req.SetProperty("LoggingService", inner);
				req.SetProperty("Password", new PW2(PW2.pw2("pw", true)));
				TAGLIST rsp = new HttpClient(url + "Log").Send("HttpService", req);
				Assert.Equal("l1", rsp.GetNestedProperty<string>("LoggingService/Got"));

				req.SetProperty("Password", "wrong");
				rsp = new HttpClient(url + "Log").Send("HttpService", req);
				Assert.Equal((int)new FB_ERROR(USER_SERVICE_MSG_CLASS.INVALID_PASSWORD).error_number, rsp.StatusNum);

				// without the dispatch element the password is still asked for
				rsp = new HttpClient(url + "Log").Send("HttpService", inner);
				Assert.Equal((int)new FB_ERROR(USER_SERVICE_MSG_CLASS.INVALID_PASSWORD).error_number, rsp.StatusNum);
			}
			finally { svc.Stop(); }
		}

		[Fact]
		public void WebConnectionService_unregisters_a_service()
		{
			WebConnectionService svc = serve("Echo", req => req, out string url);
			svc.UnregisterService("Echo");
			try
			{
				TAGLIST rsp = new HttpClient(url + "Echo").Send(null, new TAGLIST());
				Assert.True(rsp.ContainsKey("EXCEPTION"));
			}
			finally { svc.Stop(); }
		}

		[Fact]
		public void HttpClient_uploads_a_file_element_to_HttpService()
		{
			string url = "http://127.0.0.1:" + LOADER_RUN.free_port() + "/";
			string page = Path.Combine(dir, "page.txt");
			File.WriteAllText(page, "page data");
			HttpService http = new HttpService(new[] { url });
			http.RequestReceived += (o, e) =>
			{
				XmlDocument req = HttpService.ReadRequest(e.Context, new List<string> { "Page" });
				string temp = req.SelectSingleNode("/Send/Page").InnerText;
				HttpService.SendResponse(e.Context, "<R><To>" + req.SelectSingleNode("/Send/To").InnerText + "</To><Got>" + File.ReadAllText(temp) + "</Got></R>", false);
				File.Delete(temp);
			};
			http.Start();
			http.StartWaitRequest();
			try
			{
				XmlDocument send = new XmlDocument();
				send.LoadXml("<Send><Page>" + page + "</Page><To>555</To></Send>");
				HttpClient client = new HttpClient(url);
				client.SendRequest(send.DocumentElement, new List<string> { "Page" });
				XmlDocument rsp = client.ReadResponse();

				Assert.Equal("page data", rsp.SelectSingleNode("/R/Got").InnerText);
				Assert.Equal("555", rsp.SelectSingleNode("/R/To").InnerText);
			}
			finally { http.Stop(); }
		}

		[Fact]
		public void HttpService_sends_the_length_of_a_plain_response()
		{
			string url = "http://127.0.0.1:" + LOADER_RUN.free_port() + "/";
			HttpService http = new HttpService(new[] { url });
			http.RequestReceived += (o, e) => HttpService.SendResponse(e.Context, "<R>\u00e9</R>", false);
			http.Start();
			http.StartWaitRequest();
			try
			{
				using (HttpWebResponse rsp = (HttpWebResponse)WebRequest.Create(url).GetResponse())
					Assert.Equal(Encoding.UTF8.GetByteCount("<R>\u00e9</R>"), rsp.ContentLength);
			}
			finally { http.Stop(); }
		}

		[Fact]
		public void XmlSmartStream_posts_and_reads_the_reply()
		{
			WebConnectionService svc = serve("Echo", req => req, out string url);
			try
			{
				XmlSmartStream s = new XmlSmartStream();
				byte[] body = Encoding.UTF8.GetBytes("<TAGLIST><ContentData>AQID</ContentData><To>555</To></TAGLIST>");
				s.Write(body, 0, body.Length);
				XmlDocument reply = s.Send(url + "Echo", "fax-test").ReadXml();
				string temp = reply.SelectSingleNode("/TAGLIST/ContentData/TempFileName").InnerText;
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(temp));
				Assert.Equal("555", reply.SelectSingleNode("/TAGLIST/To").InnerText);
				File.Delete(temp);
			}
			finally { svc.Stop(); }
		}

		// ---------- Merge ----------

		static XmlDocument merge_source()
		{
			XmlDocument x = new XmlDocument();
			x.LoadXml("<Job><Name>Ann &amp; Co</Name><receiver_address>a@x;b@y</receiver_address><Sent>2020-03-04T05:06:07</Sent><Evil>$(Name)</Evil><Brace>{x}\u20ac</Brace></Job>");
			return x;
		}

		[Fact]
		public void MergeString_replaces_tags()
		{
			List<string> warnings = new List<string>();
			Dictionary<string, string> done = new Dictionary<string, string>();
			string text = "To $(Name) at $(receiver_address)\n$(Sent:yyyy-MM-dd HH:mm) $(Evil) $(Missing)";

			string merged = Merge.MergeString(merge_source().DocumentElement, text, true, null, Merge.MergeEscapeFormat.Html, warnings, done);

			Assert.Equal("To Ann &amp; Co at b@y" + Environment.NewLine + "2020-03-04 05:06 S(Name) " + Environment.NewLine, merged);
			Assert.Equal("b@y", done["receiver_address"]);
			Assert.Empty(warnings);
		}

		[Fact]
		public void MergeString_warns_instead_of_failing()
		{
			List<string> warnings = new List<string>();

			string merged = Merge.MergeString(merge_source().DocumentElement, "$(a<b)|$(Sent:timezone)|$(Name:yyyy)|$(Brace)", false, "Nowhere*", Merge.MergeEscapeFormat.RTF, warnings);

			Assert.Equal("|" + TimeZoneInfo.Local.DisplayName + "|Ann & Co|\\{x\\}\\u8364?" + Environment.NewLine, merged);
			Assert.Equal(3, warnings.Count);
			Assert.Contains("nested HTML/XML", warnings[0]);
			Assert.Contains("Nowhere Standard Time", warnings[1]);
			Assert.Contains("Could not perform DateTime merge", warnings[2]);
		}

		[Fact]
		public void MergeString_stops_on_an_unclosed_tag()
		{
			Assert.Throws<Exception>(() => Merge.MergeString(merge_source().DocumentElement, "x $(Name", false, null, false));
		}

		[Fact]
		public void MergeWordDoc_merges_a_tag_split_over_runs()
		{
			string src = Path.Combine(dir, "t.docx");
			using (WordprocessingDocument d = WordprocessingDocument.Create(src, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
			{
				d.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(
					new Run(new Text("Dear $(")), new ProofError { Type = ProofingErrorValues.SpellStart },
					new Run(new Text("Name")), new ProofError { Type = ProofingErrorValues.SpellEnd }, new Run(new Text(")")), new Run(new Text(", $(Note)")))));
			}
			string dst = Path.Combine(dir, "o.docx");
			XmlDocument source = merge_source();
			source.DocumentElement.AppendChild(source.CreateElement("Note")).InnerText = "1 < 2\r\nnext";

			Merge.MergeWordDoc(source, src, dst, true, null, new List<string>(), null);

			using (WordprocessingDocument d = WordprocessingDocument.Open(dst, false))
				Assert.Equal("Dear Ann & Co, 1 < 2\nnext", d.MainDocumentPart.Document.Body.InnerText);
		}
	}
}
