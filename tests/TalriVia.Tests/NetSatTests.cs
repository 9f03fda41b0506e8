using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Xml;
using TalriVia.NetSatHost;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// The NetSat fax service provider driven through the host example as the Windows fax
	/// service drives it, against the CAS server stand-in on a free port. Its configuration and
	/// log are in a folder of these tests (FB_PATH).
	/// </summary>
	public class NetSatTests : IDisposable
	{
		/// <summary>
		/// Static, so all tests of the class share one folder. Only the files it needs are created
		/// in it.
		/// </summary>
		static readonly string utils_dir = Path.Combine(Path.GetTempPath(), "NetSatTests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Read before the constructor switches FB_PATH to the test folder; Dispose puts it back.
		/// </summary>
		readonly string saved_utils_dir = FB_PATH.fb_utils_dir_name;
		readonly int port = LOADER_RUN.free_port();
		readonly CAS_SERVER cas;
		readonly FSP_HOST host;
		readonly string fax = Path.Combine(utils_dir, "Fax.tif");

		public NetSatTests()
		{
			Directory.CreateDirectory(Path.Combine(utils_dir, "Resources"));
			// The folder outlives each test instance, so the messages file is copied only once.
			if (!File.Exists(Path.Combine(utils_dir, "Resources", "messages.xml")))
				File.Copy(Path.Combine(saved_utils_dir, "Resources", "messages.xml"), Path.Combine(utils_dir, "Resources", "messages.xml"));
			// Set after the copy, since the copy reads from the folder in use before.
			FB_PATH.fb_utils_dir_name = utils_dir;
			using (Bitmap page = new Bitmap(64, 32))
				page.Save(fax, ImageFormat.Tiff);
			// The CAS folder is named by port, so each test has its own sent, queue and received
			// folders.
			cas = new CAS_SERVER(Path.Combine(utils_dir, "CasServer-" + port), port);
			// The account matches the UserName and Password that start writes into the
			// configuration.
			File.WriteAllText(cas.accounts_path, "fax:pw");
			host = new FSP_HOST();
		}

		public void Dispose()
		{
			// The host is shut down before the CAS server it talks to.
			host.shutdown();
			cas.Dispose();
			FB_PATH.fb_utils_dir_name = saved_utils_dir;
		}

		static void configure(string provider_settings)
		{
			File.WriteAllText(Path.Combine(utils_dir, "NSDesktopService.xml"), "<NSDesktopService><FaxServiceProvider>" + provider_settings + "</FaxServiceProvider></NSDesktopService>");
		}

		/// <summary>The provider's configuration, with the CAS server at cas_port, then startup.</summary>
		void start(int cas_port, string server_settings)
		{
			configure("<Interface>0</Interface><InboundPollSeconds>5</InboundPollSeconds><NetSat><UserName>fax</UserName><Password>pw</Password>" +
				"<Server><CasServerUrl>http://127.0.0.1:" + cas_port + "/casxml.asp</CasServerUrl>" + server_settings + "</Server></NetSat>");
			Assert.True(host.startup());
			host.device_config_change(1, 1);
		}

		/// <summary>The events of the FSP log, as FaxServiceConfig's log view reads them.</summary>
		static List<XmlElement> log_events()
		{
			XmlDocument doc = new XmlDocument();
			// FileShare.ReadWrite, since the provider may still hold its log open. The entries
			// have no root element, so one is wrapped around them.
			using (FileStream fs = new FileStream(Path.Combine(utils_dir, "Logs", "NSFaxServiceProvider-0.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				doc.LoadXml("<Log>" + new StreamReader(fs).ReadToEnd().TrimStart('\uFEFF') + "</Log>");
			return doc.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
		}

		[Fact]
		public void The_FaxSDK_interface_does_not_start_without_a_valid_product_key()
		{
			configure("<Interface>2</Interface>");
			Assert.False(host.startup());
			string refused = FB_MSG.read_and_deserialize_msg(new ResourceManager(typeof(FaxServiceConfig_Strings).Name, typeof(FaxServiceConfig_Strings).Assembly), "R_O_ID_INVALID_REG_KEY").brief_str;
			// The last error that is not an exception report must be the product key message.
			Assert.Equal(refused, log_events().Last(e => e.GetAttribute("Type") == ((int)LOG_TYPE.Error).ToString() && !e.GetAttribute("Message").Contains("Exception")).GetAttribute("Message"));
		}

		[Fact]
		public void A_sent_tiff_is_stored_by_the_server_and_the_job_ends_done()
		{
			start(port, "");
			IntPtr job = FSP_HOST.new_job();
			List<FSP_HOST.JOB_UPDATE> updates = host.send(job, fax, "5551234", "Sales");

			// Only the distinct states are compared, as a state may be reported more than once.
			Assert.Equal(new[] { FAX_DEV.FS_INITIALIZING, FAX_DEV.FS_DIALING, FAX_DEV.FS_TRANSMITTING, FAX_DEV.FS_COMPLETED },
				updates.Where(u => !u.final).Select(u => u.status_id).Distinct());
			Assert.True(updates.Last().final);
			Assert.Equal(FAX_DEV.FS_COMPLETED, updates.Last().status_id);
			// Single fails unless exactly one file was stored.
			string sent = Directory.GetFiles(cas.sent_path).Single();
			Assert.Equal(File.ReadAllBytes(fax), File.ReadAllBytes(sent));
			// The stored file's name, without extension, is the message handle logged for the
			// send.
			Assert.Contains(log_events(), e => e.GetAttribute("Type") == ((int)LOG_TYPE.SendCompleted).ToString() && e.GetAttribute("Message") == "Sent successfully"
				&& e.GetAttribute("MsgHandle") == Path.GetFileNameWithoutExtension(sent) && e.GetAttribute("Number") == "5551234");
		}

		[Fact]
		public void A_fax_placed_on_the_server_is_received_into_the_hosts_file()
		{
			// Placed before startup, so the provider finds it on its first poll.
			File.Copy(fax, Path.Combine(cas.received_path, "Inbound.tif"));
			start(port, "");
			IntPtr job = FSP_HOST.new_job();
			string received = Path.Combine(utils_dir, "Received-" + port + ".tif");

			// 20 seconds leaves room for several 5-second inbound polls.
			Assert.True(host.receive(job, received, 20000));
			Assert.Equal(File.ReadAllBytes(fax), File.ReadAllBytes(received));
			Assert.True(host.updates_of(job).Last().final);
			Assert.Equal(FAX_DEV.FS_COMPLETED, host.updates_of(job).Last().status_id);
			// The server's copy is gone once received.
			Assert.Empty(Directory.GetFiles(cas.received_path));
			Assert.Contains(log_events(), e => e.GetAttribute("Type") == ((int)LOG_TYPE.ReceiveCompleted).ToString() && e.GetAttribute("Message") == "Received successfully" && e.GetAttribute("MsgHandle") == "Inbound");
		}

		[Fact]
		public void An_abort_while_the_server_sends_ends_the_job_as_aborted()
		{
			start(port, "<UseMimeToSendFax>0</UseMimeToSendFax>");
			IntPtr job = FSP_HOST.new_job();
			Thread sender = new Thread(() => host.send(job, fax, "5551234", "Aborted"));
			sender.Start();
			// Waits for the first update, so the abort hits a job already under way.
			while (host.updates_of(job).Count == 0)
				Thread.Sleep(50);
			host.abort(job);
			sender.Join();

			Assert.True(host.updates_of(job).Last().final);
			Assert.Equal(FAX_DEV.FS_USER_ABORT, host.updates_of(job).Last().status_id);
			Assert.Empty(Directory.GetFiles(cas.sent_path));
			Assert.Empty(Directory.GetFiles(cas.queue_path));
		}

		[Fact]
		public void Its_named_event_makes_the_running_provider_load_its_configuration_once_again()
		{
			start(port, "");
			int loads = log_events().Count(e => e.GetAttribute("Message") == "Load Config");
			// OpenEvent fails unless the running provider has created the event, so the provider
			// must already be started.
			IntPtr update_event = KERNEL32_IMPORTS.OpenEvent(ACCESS_TYPES.EVENT_ALL_ACCESS, false, "TALRIVIA_NSFSP_ACTION_EVENT");
			KERNEL32_IMPORTS.SetEvent(update_event);
			KERNEL32_IMPORTS.CloseHandle(update_event);

			// Waits up to 30 seconds for one more "Load Config". The extra 500 ms lets a second
			// reload show, so the assert checks for exactly one.
			for (int i = 0; i < 300 && log_events().Count(e => e.GetAttribute("Message") == "Load Config") == loads; i++)
				Thread.Sleep(100);
			Thread.Sleep(500);
			Assert.Equal(loads + 1, log_events().Count(e => e.GetAttribute("Message") == "Load Config"));
		}

		[Fact]
		public void An_unreachable_server_ends_the_send_with_the_providers_error()
		{
			// A second free port with nothing listening, so the connection fails.
			start(LOADER_RUN.free_port(), "");
			List<FSP_HOST.JOB_UPDATE> updates = host.send(FSP_HOST.new_job(), fax, "5551234", "Unreachable");

			// Single also checks that the failed send made only one update.
			Assert.True(updates.Single().final);
			Assert.Equal(FAX_DEV.FS_FATAL_ERROR, updates.Single().status_id);
			Assert.Contains(log_events(), e => e.GetAttribute("Type") == ((int)LOG_TYPE.SendCompleted).ToString() && e.GetAttribute("Message") == "Send error"
				&& e.GetAttribute("Name") == "Unreachable" && e.GetAttribute("StatusNum") == "-1");
		}
	}
}
