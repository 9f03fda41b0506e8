// Start of the host example (see FSP_HOST): runs the CAS server stand-in where the provider's
// own configuration (Global.xml / NSDesktopService.xml beside this program) points, taking that
// configuration's account (written to its accounts.txt), then drives
// the provider as the Windows fax service would: startup, device config change, a line for the
// provider's log, a send followed to its end, a send aborted while the server works on it, the
// receive of a fax placed on the server, and shutdown. Every UpdateFaxJob call is printed.
//   NetSatHost.exe [fax.tif [number]]     (without a file, a one-page fax is drawn)
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Xml;

namespace TalriVia.NetSatHost
{
	static class Program
	{
		static int Main(string[] args)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			string fax = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(dir, "Fax.tif");
			string number = args.Length > 1 ? args[1] : "5551234";
			if (args.Length == 0)
				using (Bitmap page = new Bitmap(1728, 200))
				using (Graphics g = Graphics.FromImage(page))
				{
					g.Clear(Color.White);
					g.DrawString("TalriVia NetSat test fax " + DateTime.Now, new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 20, 80);
					page.Save(fax, ImageFormat.Tiff);
				}

			Uri cas_url = new Uri(provider_setting(dir, "CasServerUrl"));
			using (CAS_SERVER cas = new CAS_SERVER(Path.Combine(dir, "CasServer"), cas_url.Port))
			{
				Console.WriteLine("CAS server stand-in at " + cas_url + ", folder " + Path.Combine(dir, "CasServer"));
				File.WriteAllText(cas.accounts_path, provider_setting(dir, "UserName") + ":" + provider_setting(dir, "Password"));
				File.Copy(fax, Path.Combine(cas.received_path, "Inbound-" + DateTime.Now.Ticks + ".tif"));

				FSP_HOST host = new FSP_HOST();
				host.show_update = u => Console.WriteLine("  UpdateFaxJob job {0:X}: {1}", u.job.ToInt64(), u);
				if (!host.startup())
				{
					Console.WriteLine("Startup failed; see the provider's log.");
					return 1;
				}
				Console.WriteLine("Started: {0} device(s), {1}", host.device_count, host.device_name);
				host.log_write("NetSatHost: the fax service has started the provider");
				host.device_config_change(1, 1);

				Console.WriteLine("Send " + fax + " to " + number);
				host.send(FSP_HOST.new_job(), fax, number, "Test");
				Console.WriteLine("Sent faxes kept by the server: " + string.Join(", ", Directory.GetFiles(cas.sent_path)));

				IntPtr job = FSP_HOST.new_job();
				Console.WriteLine("Send and abort");
				Thread sender = new Thread(() => host.send(job, fax, number, "Aborted"));
				sender.Start();
				while (host.updates_of(job).Count == 0 && sender.IsAlive)
					Thread.Sleep(100);
				host.abort(job);
				sender.Join();

				string received = Path.Combine(dir, "Received.tif");
				Console.WriteLine("Receive into " + received);
				Console.WriteLine(host.receive(FSP_HOST.new_job(), received, 60000) ? "Received" : "Nothing received");

				host.shutdown();
				Console.WriteLine("Stopped");
			}
			return 0;
		}

		/// <summary>A setting of the provider's configuration file (FSPXmlFile in Global.xml, else NSDesktopService.xml).</summary>
		static string provider_setting(string dir, string name)
		{
			XmlDocument doc = new XmlDocument();
			string file = "NSDesktopService.xml";
			if (File.Exists(Path.Combine(dir, "Global.xml")))
			{
				doc.Load(Path.Combine(dir, "Global.xml"));
				XmlNode n = doc.DocumentElement.SelectSingleNode("FSPXmlFile");
				if (n != null && n.InnerText != String.Empty)
					file = n.InnerText;
			}
			doc.Load(Path.Combine(dir, file));
			return doc.SelectSingleNode("//FaxServiceProvider//" + name).InnerText;
		}
	}
}
