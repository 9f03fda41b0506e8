using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
	// A module of the test's loader config: its "Upload" service answers a MIME post with the text
	// of the file the server saved from it.
	public class UPLOAD_SERVICE_OVERLAY : LOADER_INTERFACE
	{
		public static FB_ERROR init_overlay(object loader_callback_ptr, string cmd_line)
		{
			// The loader passes /U on unload, so the dispatch is registered only on load.
			if (cmd_line.IndexOf("/U", StringComparison.OrdinalIgnoreCase) < 0)
				register_module_interface(loader_callback_ptr, "UploadDispatch");
			return new FB_ERROR(FB_MSG_CLASSES.FBCORE, GENERIC_MSG_CLASS.OK);
		}

		public static object UploadDispatch(object request)
		{
			// The request carries the packet's reader at index 1 and the reply's writer at index
			// 2.
			XmlNode packet = new XmlDocument().ReadNode((XmlReader)((object[])request)[1]);
			((XmlWriter)((object[])request)[2]).WriteElementString("Upload", File.ReadAllText(packet.SelectSingleNode("//SavedAs").InnerText));
			return true;
		}
	}

	// The Loader program, in a process of its own, loads the HTTP overlay and the upload module
	// from a config like the one shipped with it, with the server on a free port (and the config's
	// further sections, for a fixture that derives from this one).
	public class HttpServerFixture : IDisposable
	{
		static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
		readonly LOADER_CLIENT loader;
		public readonly string base_url;

		public HttpServerFixture() : this("HttpTestRun", "")
		{
		}

		protected HttpServerFixture(string run_name, string more_config)
		{
			// Each run name gets its own web root, so a derived fixture does not share files with
			// this one.
			string www = Path.Combine(dir, run_name + ".www");
			Directory.CreateDirectory(Path.Combine(www, "bin"));
			Directory.CreateDirectory(Path.Combine(www, "private"));
			File.WriteAllText(Path.Combine(www, "index.html"), "<html><body>TalriVia web root</body></html>");
			// The page exists, so a refusal comes from the IP filter and not from a missing file,
			// which would give 404.
			File.WriteAllText(Path.Combine(www, "private", "secret.html"), "secret");
			File.WriteAllText(Path.Combine(www, "hello.aspx"), "<%@ Page Language=\"C#\" %><html><body>Sum <%= 2 + 3 %></body></html>");
			// ASP.NET loads a web app's assemblies from its bin folder, so hello.aspx needs
			// TalriVia.dll there.
			File.Copy(Path.Combine(dir, "TalriVia.dll"), Path.Combine(www, "bin", "TalriVia.dll"), true);

			int port = LOADER_RUN.free_port();
			loader = LOADER_RUN.start(run_name,
				"<Configuration><Loader><Module><FileName>TalriVia.dll</FileName><Overlay>TalriVia.HTTP_INIT_OVERLAY</Overlay></Module>" +
				"<Module><FileName>TalriVia.Tests.dll</FileName><Overlay>TalriVia.Tests.UPLOAD_SERVICE_OVERLAY</Overlay></Module></Loader>" +
				"<EventLogService><LogPath>" + Path.Combine(dir, run_name + ".logs") + "</LogPath></EventLogService>" +
				"<HttpService><server_name>TalriVia</server_name><server_port>" + port + "</server_port>" +
				"<temp_in_memory>1</temp_in_memory><no_user_lookup>1</no_user_lookup>" +
				"<web_site><physical_path>" + www + "</physical_path><default_documents>index.html</default_documents>" +
				"<asp_net_extensions>.aspx</asp_net_extensions><additional_virtual_folders><FB_VIRTUAL_FOLDER>" +
				"<virtual_path>/private</virtual_path><physical_path>" + Path.Combine(www, "private") + "</physical_path>" +
				"<ip_filter><deny_addresses><string>127.0.0.1</string></deny_addresses></ip_filter>" +
				"</FB_VIRTUAL_FOLDER></additional_virtual_folders></web_site></HttpService>" + more_config + "</Configuration>");
			// The address is numeric rather than a host name, so requests come from the address
			// that /private denies.
			base_url = "http://127.0.0.1:" + port + "/";
		}

		public void Dispose()
		{
			LOADER_RUN.unload(loader);
		}
	}

	public class HttpTests : IClassFixture<HttpServerFixture>
	{
		readonly HttpServerFixture server;

		public HttpTests(HttpServerFixture server)
		{
			this.server = server;
		}

		XmlDocument post(string path, string packet)
		{
			using (WebClient wc = new WebClient())
			{
				wc.Headers[HttpRequestHeader.ContentType] = "text/xml";
				XmlDocument reply = new XmlDocument();
				reply.LoadXml(wc.UploadString(server.base_url + path, packet));
				return reply;
			}
		}

		static HttpStatusCode status_of(Action request)
		{
			// WebClient throws on an error status; the status comes from the response the
			// exception carries.
			WebException e = Assert.Throws<WebException>(request);
			return ((HttpWebResponse)e.Response).StatusCode;
		}

		[Fact]
		public void Static_page_is_served_as_the_default_document()
		{
			using (WebClient wc = new WebClient())
				Assert.Contains("TalriVia web root", wc.DownloadString(server.base_url));
		}

		[Fact]
		public void Asp_net_page_is_run_by_its_web_app()
		{
			using (WebClient wc = new WebClient())
				Assert.Contains("Sum 5", wc.DownloadString(server.base_url + "hello.aspx"));
		}

		[Fact]
		public void Events_are_written_and_queried_through_EventLogService()
		{
			XmlDocument written = post("HttpService.api",
				"<HttpService><EventLogService><WriteEvent><LogFile>TestLog</LogFile><Process>Tests</Process>" +
				"<Message>first event</Message></WriteEvent></EventLogService></HttpService>");
			Assert.Equal("0", written.SelectSingleNode("/HttpService/StatusNum").InnerText);
			// A Debug element ahead of LogFile is passed over; the event is still written.
			written = post("HttpService.api",
				"<HttpService><EventLogService><WriteEvent><Debug><Step>dial</Step></Debug><LogFile>TestLog</LogFile>" +
				"<Process>Tests</Process><Message>second event</Message></WriteEvent></EventLogService></HttpService>");
			Assert.Equal("0", written.SelectSingleNode("/HttpService/StatusNum").InnerText);

			XmlDocument queried = post("?_t=HttpService",
				"<HttpService><EventLogService><QueryEvents><LogFile>TestLog</LogFile><Count>10</Count>" +
				"</QueryEvents></EventLogService></HttpService>");
			Assert.Contains("first event", queried.SelectSingleNode("//QueryEventsResponse").InnerXml);
			Assert.Contains("second event", queried.SelectSingleNode("//QueryEventsResponse").InnerXml);
		}

		[Fact]
		public void Module_info_comes_from_LoaderService()
		{
			XmlDocument reply = post("HttpService.api", "<HttpService><LoaderService><GetModuleInfo/></LoaderService></HttpService>");
			XmlNode info = reply.SelectSingleNode("//GetModuleInfoResponse");
			Assert.Equal("0", info.SelectSingleNode("StatusNum").InnerText);
			Assert.Equal("Loaded", info.SelectSingleNode("Module/State").InnerText);
		}

		[Fact]
		public void Multipart_post_hands_the_service_its_saved_file()
		{
			using (HttpClient http = new HttpClient())
			{
				MultipartFormDataContent form = new MultipartFormDataContent();
				form.Add(new StringContent("Upload"), "ServiceName");
				form.Add(new StringContent("Store"), "Function");
				form.Add(new StringContent("fax page"), "file", "page.txt");
				XmlDocument reply = new XmlDocument();
				// ServiceName routes the post to the upload module, which answers with the text of
				// the saved file.
				reply.LoadXml(http.PostAsync(server.base_url + "MIMEService.api", form).Result.Content.ReadAsStringAsync().Result);
				Assert.Equal("fax page", reply.SelectSingleNode("/HttpService/Upload").InnerText);
			}
		}

		[Fact]
		public void Folder_refuses_a_filtered_address()
		{
			using (WebClient wc = new WebClient())
				Assert.Equal(HttpStatusCode.Forbidden, status_of(() => wc.DownloadString(server.base_url + "private/secret.html")));
		}

		[Fact]
		public void Wrong_packet_gets_the_error_status()
		{
			XmlDocument unknown = post("HttpService.api", "<HttpService><NoSuchService/></HttpService>");
			Assert.Equal(new FB_ERROR(HTTP_SERVICE_MSG_CLASS.UNKNOWN_SERVICE).error_number.ToString(),
				unknown.SelectSingleNode("/HttpService/StatusNum").InnerText);

			// Even a body that is not XML gets a packet back with a StatusNum, so both replies
			// parse.
			XmlDocument broken = post("HttpService.api", "not a packet");
			Assert.Equal(new FB_ERROR(HTTP_SERVICE_MSG_CLASS.INVALID_REQUEST).error_number.ToString(),
				broken.SelectSingleNode("/HttpService/StatusNum").InnerText);
		}
	}
}
