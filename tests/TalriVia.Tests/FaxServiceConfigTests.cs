using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using TalriVia.SharedUtility;
using TalriVia.NetSatHost;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// FaxServiceConfig started from a copy of its folder, as the README starts it, with a Mono
	/// registry, a temporary folder (named kernel objects), a home (CASFax configuration) and an
	/// event log of its own. Its forms are driven in ChildHost, started from that folder, which
	/// runs the program's Main (or, behind the licence check, what Main sets up) on its main
	/// thread and drives the forms from another.
	/// </summary>
	public partial class FaxServiceConfigTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "fsc-" + Guid.NewGuid().ToString("N"));
		const string mutex_name = "FBFAX_357D4F0B3A3D424dA26D5F99C1DBEA96";

		public FaxServiceConfigTests()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			// The program's own output has its exe's .config (the user32 map) as well.
			string fsc_bin = Path.Combine(bin, "..", "..", "..", "..", "FaxServiceConfig", "bin", Path.GetFileName(bin.TrimEnd('/')));
			foreach (string from in new[] { bin, fsc_bin })
				foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
				{
					string to = Path.Combine(dir, f.Substring(from.Length).TrimStart('/'));
					Directory.CreateDirectory(Path.GetDirectoryName(to));
					File.Copy(f, to, true);
				}
			// Under ChildHost the program's settings file is named after the running exe.
			File.Copy(Path.Combine(dir, "FaxServiceConfig.xml"), Path.Combine(dir, "ChildHost.xml"), true);
			foreach (string sub in new[] { "registry", "tmp", "home", "Logs" })
				Directory.CreateDirectory(Path.Combine(dir, sub));
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		ProcessStartInfo start_info(string args, string arg)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
			psi.EnvironmentVariables["TMPDIR"] = Path.Combine(dir, "tmp");
			psi.EnvironmentVariables["HOME"] = Path.Combine(dir, "home");
			psi.EnvironmentVariables["FSC_TEST_ARG"] = arg ?? string.Empty;
			return psi;
		}

		int run(string args, string arg = null)
		{
			using (Process p = Process.Start(start_info(args, arg)))
			{
				end(p, 120000, args);
				return p.ExitCode;
			}
		}

		/// <summary>
		/// Waits for a started program, and ends it if it runs past the time given; its standard
		/// error (redirected) is read as it comes, so that a program that hangs cannot block it.
		/// </summary>
		internal static string end(Process p, int ms, string what)
		{
			System.Text.StringBuilder err = new System.Text.StringBuilder();
			p.ErrorDataReceived += (s, e) => { lock (err) err.AppendLine(e.Data); };
			p.BeginErrorReadLine();
			if (!p.WaitForExit(ms))
			{
				p.Kill();
				p.WaitForExit();
				Assert.True(false, what + " did not end: " + err);
			}
			p.WaitForExit();
			lock (err) return err.ToString();
		}

		void run_in_child(string method, string arg = null)
		{
			using (Process p = Process.Start(start_info("ChildHost.exe TalriVia.Tests.dll " + typeof(FscInChild).FullName + " " + method, arg)))
			{
				string err = end(p, 180000, method);
				Assert.True(p.ExitCode == 0, method + ": " + err);
			}
		}

		string path(string name)
		{
			return Path.Combine(dir, name);
		}

		void write_log()
		{
			File.WriteAllLines(path("Logs/NSFaxServiceProvider-0.log"), new[] {
				"<Event Time=\"12/14/2026 10:00:00\" Type=\"0\" Message=\"Provider started\" />",
				"<Event Time=\"12/14/2026 10:00:01\" Type=\"1\" Message=\"Polling the server\" />",
				"<Event Time=\"12/14/2026 10:00:02\" Type=\"2\" Message=\"Sending fax\" Name=\"Bob\" Number=\"5551234\" />",
				"<Event Time=\"12/14/2026 10:00:05\" Type=\"3\" Message=\"Fax sent\" StatusNum=\"0\" Name=\"Bob\" Number=\"5551234\" PageCount=\"2\" />" });
		}

		/// <summary>
		/// The Port-Server file set as SelectService installs it (its PS folder), on this machine
		/// without the provider's COM class check, and the ClientInstalled value it sets.
		/// </summary>
		void port_server_mode()
		{
			File.Copy(path("PS/Global.xml"), path("Global.xml"), true);
			XmlDocument fsp = new XmlDocument();
			fsp.Load(path("PS/FaxOverIPPlugin.xml"));
			fsp.DocumentElement.PrependChild(fsp.CreateElement("FSPInstall")).Attributes.Append(fsp.CreateAttribute("FSPCheck")).Value = "0";
			fsp.Save(path("FaxOverIPPlugin.xml"));
			run_in_child(nameof(FscInChild.set_client_installed));
		}

		[Fact]
		public void NetSat_main_window_shows_the_log_filters_Brief_and_Debug_and_opens_About()
		{
			write_log();
			run_in_child(nameof(FscInChild.main_window));
		}

		[Fact]
		public void Properties_saves_a_changed_CAS_server_that_the_next_start_reads_back()
		{
			int port = LOADER_RUN.free_port();
			string url = "http://127.0.0.1:" + port + "/casxml.asp";
			using (CAS_SERVER cas = new CAS_SERVER(path("CasServer"), port))
			{
				File.WriteAllText(cas.accounts_path, "fax:");	// the shipped account, no password
				run_in_child(nameof(FscInChild.properties_change_server), url);
			}
			XmlDocument fsp = new XmlDocument();
			fsp.Load(path("NSDesktopService.xml"));
			Assert.Equal(url, fsp.SelectSingleNode("*/FaxServiceProvider/NetSat/Server/CasServerUrl").InnerText);
			Assert.Equal(@"\\FAXDOMAIN\FAXSERVER", fsp.SelectSingleNode("*/FaxServiceProvider/NetSat/Server/CasDomain").InnerText);
			Assert.Equal("FAXSERVER", fsp.SelectSingleNode("*/FaxServiceProvider/NetSat/Server/CasServer").InnerText);
			run_in_child(nameof(FscInChild.properties_read_back), url);
		}

		[Fact]
		public void A_refused_account_keeps_Properties_open_and_saves_nothing()
		{
			string before = File.ReadAllText(path("NSDesktopService.xml"));
			int port = LOADER_RUN.free_port();
			using (CAS_SERVER cas = new CAS_SERVER(path("CasServer"), port))
			{
				// The shipped account's password (none) is not the server's.
				File.WriteAllText(cas.accounts_path, "fax:secret");
				run_in_child(nameof(FscInChild.properties_test_fails), "http://127.0.0.1:" + port + "/casxml.asp");
			}
			Assert.Equal(before, File.ReadAllText(path("NSDesktopService.xml")));
		}

		[Fact]
		public void Failover_dialog_adds_and_removes_a_server()
		{
			run_in_child(nameof(FscInChild.failover_add_remove));
		}

		[Fact]
		public void Automated_setup_editor_writes_the_file_the_silent_install_applies()
		{
			port_server_mode();
			// The file SelectService ships for its SelteTra set stands in the copied folder too.
			File.Delete(path("FaxSetupProperties.xml"));
			run_in_child(nameof(FscInChild.auto_install_editor));
			XmlDocument props = new XmlDocument();
			props.Load(path("FaxSetupProperties.xml"));
			Assert.Equal("SetupProperties", props.DocumentElement.Name);
			Assert.Equal("acct1", props.SelectSingleNode("*/FaxServerAccount").InnerText);
			Assert.Equal("0", props.SelectSingleNode("*/ShowSetupWizard").InnerText);
			Assert.Null(props.SelectSingleNode("*/SIPGatewayHost"));
			Assert.Equal(@"HKLM\SOFTWARE\FscTest;Applied;yes", props.SelectSingleNode("*/RegistryValue").InnerText);

			// The silent install: without a valid key it stops at the key check, logs why, and
			// on exit runs the program for a bad setup.
			Assert.Equal(0, run("FaxServiceConfig.exe /install " + path("FaxSetupProperties.xml")));
			string log = File.ReadAllText(Directory.GetFiles(path("eventlog"), "*.log", SearchOption.AllDirectories).Single());
			Assert.Contains("Invalid product key", log);
			Assert.Contains("Fax Service Setup", log);
			Assert.True(File.Exists(path("bad-setup-ran")));
			Assert.Equal("", XmlDoc.GetElementText(load(path("FaxServiceConfig.xml")).DocumentElement, "WizardStatus"));

			// Behind the key check: the install steps apply the file.
			run_in_child(nameof(FscInChild.silent_install_steps), path("FaxSetupProperties.xml"));
			XmlDocument fsp = load(path("FaxOverIPPlugin.xml"));
			Assert.Equal("acct1", fsp.SelectSingleNode("*/IPFS/Client/Account").InnerText);
			Assert.Equal("pw1", fsp.SelectSingleNode("*/IPFS/Client/Password").InnerText);
			Assert.Contains("DOTFAX_PLUGIN", File.ReadAllText(path("home/.casfax/config.xml")));
		}

		[Fact]
		public void Uninstall_asks_then_removes_the_registry_subtrees_and_logs()
		{
			port_server_mode();
			write_log();
			run_in_child(nameof(FscInChild.uninstall_cancelled));
			Assert.True(File.Exists(path("Logs/NSFaxServiceProvider-0.log")));
			run_in_child(nameof(FscInChild.uninstall));
			Assert.Empty(Directory.GetFiles(path("Logs")));
		}

		[Fact]
		public void Second_start_while_one_runs_exits_and_leaves_the_first()
		{
			write_log();
			using (Process first = Process.Start(start_info("FaxServiceConfig.exe", null)))
			{
				string mutex_file = path("tmp/kernel32_mutexes/" + mutex_name);
				for (int i = 0; i < 300 && !File.Exists(mutex_file); i++)
					Thread.Sleep(100);
				Assert.True(File.Exists(mutex_file), "the first start made no mutex");
				Assert.Equal(0, run("FaxServiceConfig.exe"));
				Assert.False(first.HasExited);
				first.Kill();
				first.WaitForExit();
			}
			// Once the first has ended, a start runs again.
			run_in_child(nameof(FscInChild.main_window_opens));
		}

		[Fact]
		public void Port_Server_without_a_key_shows_the_key_error_and_opens_nothing()
		{
			port_server_mode();
			run_in_child(nameof(FscInChild.key_error));
		}

		static XmlDocument load(string file)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			return doc;
		}
	}

	/// <summary>What the FaxServiceConfig tests run in ChildHost, in the program's folder.</summary>
	public static partial class FscInChild
	{
		static string arg { get { return Environment.GetEnvironmentVariable("FSC_TEST_ARG"); } }
		const string url_field = "ServerAddressTextBox", domain_field = "ServerDomainTextBox";

		public static void set_client_installed()
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(FAXSVC_UTILS.get_HKLM_reg_root()))
			{
				k.SetValue("ClientInstalled", "1");
				// The plug-in's service, as its installer records it (SelectService sets it up
				// under this name).
				k.SetValue("ServiceName", "FaxOverIPPlugin");
			}
			// A telephony location, as Windows keeps it once one is entered.
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Locations"))
			{
				k.SetValue("CurrentID", 1);
				k.CreateSubKey("Location1").Close();
			}
		}

		public static void main_window()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				ListView list = field<ListView>(w, "LogListView");
				// Brief: the send rows only, the newest on top.
				Assert.Equal(new[] { "Fax sent, Bob 5551234, 2 pages", "Sending fax, Bob 5551234" }, wait(() => rows(list), r => r.Length > 0));
				on(w, () => field<ToolStripMenuItem>(w, "DebugMenuItem").PerformClick());
				Assert.Equal(new[] { "Fax sent, Bob 5551234, 2 pages", "Sending fax, Bob 5551234", "Polling the server", "Provider started" }, rows(list));
				on(w, () => field<ToolStripMenuItem>(w, "BriefMenuItem").PerformClick());
				Assert.Equal(2, rows(list).Length);

				post(w, () => field<ToolStripMenuItem>(w, "aboutToolStripMenuItem").PerformClick());
				AboutDialog about = wait_form<AboutDialog>();
				Assert.Equal(Program.strings[FaxServiceConfig_Strings.About_title], on(about, () => about.Text));
				Assert.StartsWith("Version ", on(about, () => field<Label>(about, "VersionLabel").Text));
				close(about);
				close(w);
			});
		}

		public static void main_window_opens()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				close(w);
			});
		}

		/// <summary>Opens File > Properties of the main window, and the NetSat page's advanced settings.</summary>
		static Control open_properties(FaxServiceConfig w, out FaxProperties fp)
		{
			post(w, () => field<ToolStripMenuItem>(w, "PropertiesMenuItem").PerformClick());
			FaxProperties p = fp = wait_form<FaxProperties>();
			NSUserControl ns = on(p, () => p.Controls.Find("ns_uc", true).Cast<NSUserControl>().Single());
			on(p, () => ns.GetType().GetMethod("ShowAdvancedLinkLabel_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ns, new object[] { null, null }));
			return ns;
		}

		/// <summary>Enters the test's server and domain on the NetSat page and presses OK.</summary>
		static void submit_server(FaxProperties fp, Control ns)
		{
			on(fp, () =>
			{
				field<TextBox>(ns, url_field).Text = arg;
				field<TextBox>(ns, domain_field).Text = @"\\FAXDOMAIN\FAXSERVER";
			});
			post(fp, () => field<Button>(fp, "MyOKButton").PerformClick());
		}

		public static void properties_change_server()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				FaxProperties fp;
				Control ns = open_properties(w, out fp);
				submit_server(fp, ns);
				// The account test passed; saving is shown, and OK goes on.
				UnloadReload saving = wait_form<UnloadReload>();
				Assert.Equal("Saving Configuration", message(saving));
				on(saving, () => field<Button>(saving, "MyOKButton").PerformClick());
				// Properties closes itself; the main window is closed once its dialog loop has ended.
				wait(() => gone(fp) && run_loops() == 1, done => done);
				close(w);
			});
		}

		public static void properties_read_back()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				FaxProperties fp;
				Control ns = open_properties(w, out fp);
				Assert.Equal(arg, on(fp, () => field<TextBox>(ns, url_field).Text));
				Assert.Equal(@"\\FAXDOMAIN\FAXSERVER", on(fp, () => field<TextBox>(ns, domain_field).Text));
				close(fp);
				close(w);
			});
		}

		public static void properties_test_fails()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				FaxProperties fp;
				Control ns = open_properties(w, out fp);
				submit_server(fp, ns);
				Form error = wait_message_box();
				Assert.StartsWith("The fax server has refused the account/password:\r\n\r\nInvalid account or password", message_text(error));
				click(error, "OK");
				Assert.True(on(fp, () => fp.Visible && field<Button>(fp, "MyOKButton").Enabled));
				Assert.Null(open_form<UnloadReload>());
				close(fp);
				close(w);
			});
		}

		public static void failover_add_remove()
		{
			run_main(new string[0], () =>
			{
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				FaxProperties fp;
				Control ns = open_properties(w, out fp);
				post(fp, () => field<Button>(ns, "FailoverButton").PerformClick());
				NSFailoverDialog failover = wait_form<NSFailoverDialog>();
				ListView list = field<ListView>(failover, "ServerListView");
				Assert.Equal(new[] { "http://127.0.0.1:8390/casxml.asp" }, rows(list, 0));

				post(failover, () => field<Button>(failover, "AddButton").PerformClick());
				NSAddRemoveDialog add = wait_form<NSAddRemoveDialog>();
				on(add, () =>
				{
					field<TextBox>(add, url_field).Text = "http://127.0.0.1:8391/casxml.asp";
					field<TextBox>(add, domain_field).Text = @"\\FAXDOMAIN\SECOND";
				});
				// A server already in the list is refused.
				on(add, () => field<TextBox>(add, url_field).Text = "HTTP://127.0.0.1:8390/casxml.asp");
				post(add, () => field<Button>(add, "MyOKButton").PerformClick());
				Form duplicate = wait_message_box();
				Assert.StartsWith("This server is already in the list.", message_text(duplicate));
				click(duplicate, "OK");
				on(add, () => field<TextBox>(add, url_field).Text = "http://127.0.0.1:8391/casxml.asp");
				post(add, () => field<Button>(add, "MyOKButton").PerformClick());
				wait(() => rows(list, 0), r => r.Length == 2);
				Assert.Equal(new[] { "http://127.0.0.1:8390/casxml.asp", "http://127.0.0.1:8391/casxml.asp" }, rows(list, 0));
				Assert.Equal(@"\\FAXDOMAIN\SECOND", rows(list, 1)[1]);

				// The first is removed, after a question; the second moves up to be the primary.
				on(failover, () => { list.Items[1].Selected = false; list.Items[0].Selected = true; });
				post(failover, () => field<Button>(failover, "RemoveButton").PerformClick());
				click(wait_message_box(), "Yes");
				wait(() => rows(list, 0), r => r.Length == 1);
				Assert.Equal(new[] { "http://127.0.0.1:8391/casxml.asp" }, rows(list, 0));
				post(failover, () => field<Button>(failover, "MyOKButton").PerformClick());
				wait(() => on(fp, () => field<TextBox>(ns, url_field).Text), t => t == "http://127.0.0.1:8391/casxml.asp");
				close(fp);
				close(w);
			});
		}

		/// <summary>
		/// What Program.Main sets up before its licence check, in the mode the configuration gives.
		/// </summary>
		static void program_state()
		{
			VoIPFaxSetupLib.vfs = new FSC_VoIPFaxSetupLib();
			typeof(Program).GetMethod("load_resource_strings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Program.fsu = new FAXSVC_UTILS(Application.StartupPath);
			Program.setup_mode = XmlDoc.GetElementInt(Program.fsu.cfg.fsp_node, "Interface", -1) == 0 ? SETUP_MODE.NetSat
				: ((string)Registry.LocalMachine.OpenSubKey(FAXSVC_UTILS.get_HKLM_reg_root()).GetValue("ClientInstalled", "0")) != "0" ? SETUP_MODE.PortServer : SETUP_MODE.IPFax;
			Assert.Equal(SETUP_MODE.PortServer, Program.setup_mode);
			CASFAX.cas_instance = CASFAX.Open(0, string.Empty, 0);
			Program.load_configs(true);
		}

		public static void auto_install_editor()
		{
			program_state();
			FaxProperties fp = null;
			run_ui(() => { using (fp = new FaxProperties(null)) fp.ShowDialog(); }, () =>
			{
				wait_form<FaxProperties>();
				post(fp, () => field<ToolStripMenuItem>(fp, "SaveInstallFileMenuItem").PerformClick());
				AutoInstallEditor editor = wait_form<AutoInstallEditor>();
				on(editor, () =>
				{
					Assert.True(row(editor, "LicenseKey").ReadOnly);
					Assert.Null(row(editor, "SIPGatewayHost"));
					row(editor, "FaxServerAccount").Text = "acct1";
					row(editor, "FaxServerPassword").Text = "pw1";
					row(editor, "RunAfterBadSetupProgram").Text = "/bin/sh";
					row(editor, "RunAfterBadSetupArgs").Text = "-c \"touch bad-setup-ran\"";
				});
				post(editor, () => all_controls(editor).OfType<Button>().First(b => b.Text == "Add:").PerformClick());
				click(wait_message_box(), "Yes");
				on(editor, () => row(editor, "RegistryValue").Text = @"HKLM\SOFTWARE\FscTest;Applied;yes");
				post(editor, () => field<Button>(editor, "MyOKButton").PerformClick());
				// The save dialog opens in the current folder with the file's name.
				Form save = wait_form<Form>(f => f.GetType().Name == "DialogForm");
				click(save, "Save");
				Form saved = wait_message_box();
				Assert.StartsWith("The file was saved successfully.", message_text(saved));
				click(saved, "OK");
				close(editor);
				close(fp);
			});
		}

		public static void silent_install_steps()
		{
			program_state();
			Program.setup_props = new SETUP_PROPERTIES(arg);
			// As Main applies the file in Port-Server mode.
			Program.drivers_cfg.pc_xml.account = Program.setup_props.get_prop(INSTALL_PROP.FaxServerAccount);
			Program.drivers_cfg.pc_xml.password = Program.setup_props.get_prop(INSTALL_PROP.FaxServerPassword);
			Assert.NotEqual(Program.ValidateKey.Valid, Program.validate_key(Program.drivers_cfg.license_key));
			NonGuiInstall ngi = new NonGuiInstall();
			ngi.step_1_install_fsp();
			Assert.True(Program.fsu.is_fsp_installed());
			using (RegistryKey device = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Fax\Devices\0000000001\" + Program.fsu.cfg_device_clsid))
				Assert.Equal(Program.fsu.cfg_provider_clsid, device.GetValue("GUID"));
			ngi.step_2_save_config();
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\FscTest"))
				Assert.Equal("yes", k.GetValue("Applied"));
			// No service manager here: starting the service fails, and setup stops short of step 4.
			Assert.NotNull(ngi.step_3_start_service());
		}

		public static void uninstall_cancelled()
		{
			run_main(new[] { "/uninstall" }, () =>
			{
				ActionDialog ask = wait_form<ActionDialog>();
				Assert.Equal(Program.strings[FaxServiceConfig_Strings.Please_Confirm_Removal_of_FaxServiceProvider], message(ask));
				on(ask, () => field<Button>(ask, "MyCancelButton").PerformClick());
			});
		}

		public static void uninstall()
		{
			string root = FAXSVC_UTILS.get_HKLM_reg_root();
			foreach (string sub in new[] { "IcanFax", "DOTFAX_PLUGIN", "WLoader" })
				Registry.LocalMachine.CreateSubKey(root + "\\" + sub + "\\IPF_PORT_0001").Close();
			FAXSVC_UTILS fsu = new FAXSVC_UTILS(Application.StartupPath);
			fsu.install_fsp(1);
			Assert.True(fsu.is_fsp_installed());

			run_main(new[] { "/uninstall" }, () =>
			{
				ActionDialog ask = wait_form<ActionDialog>();
				message(ask);
				on(ask, () => field<Button>(ask, "MyOKButton").PerformClick());
			});
			foreach (string sub in new[] { "IcanFax", "DOTFAX_PLUGIN", "WLoader" })
				Assert.Null(Registry.LocalMachine.OpenSubKey(root + "\\" + sub));
			Assert.NotNull(Registry.LocalMachine.OpenSubKey(root));
			Assert.False(fsu.is_fsp_installed());
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Fax\Devices\0000000001"));
		}

		public static void key_error()
		{
			run_main(new string[0], () =>
			{
				Form error = wait_message_box();
				Assert.Equal("Re-installation required", message_text(error));
				Assert.Empty(forms().Where(f => f != error));
				click(error, "OK");
			});
		}

		/// <summary>FaxServiceConfig /install /autonext, as SelectService starts it for IP fax (run by its tests).</summary>
		public static void key_page()
		{
			run_main(new[] { "/install", "/autonext" }, () =>
			{
				FaxServiceWizard w = wait_form<FaxServiceWizard>();
				Assert.Equal("Product Key", title(w));
				close(w);
			});
		}

		// ---- driving the forms from a thread of their own ----

		/// <summary>Runs the program's Main on this thread while drive runs on another.</summary>
		static void run_main(string[] args, Action drive)
		{
			int rc = 0;
			run_ui(() => rc = (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }), drive);
			Assert.Equal(0, rc);
		}

		static void run_ui(Action ui, Action drive)
		{
			Exception failed = null;
			bool ui_done = false;
			Thread driver = new Thread(() =>
			{
				try
				{
					drive();
					// A message the program shows after the forms are done with is an error.
					while (!ui_done)
					{
						Form box = open_form<Form>(f => f.GetType().Name == "MessageBoxForm");
						if (box != null)
							throw new Exception("message after the run: " + message_text(box));
						Thread.Sleep(100);
					}
				}
				catch (Exception e)
				{
					failed = e;
					Console.Error.WriteLine(e);
					// Whatever is or comes open is closed, so that the program ends.
					while (!ui_done)
					{
						foreach (Form f in Enumerable.Reverse(forms()))
							try
							{
								if (f.GetType().Name == "MessageBoxForm")
									Console.Error.WriteLine("closed message: " + message_text(f));
								f.BeginInvoke((MethodInvoker)f.Close);
							}
							catch { }
						Thread.Sleep(500);
					}
				}
			});
			driver.IsBackground = true;
			driver.Start();
			ui();
			ui_done = true;
			driver.Join(30000);
			if (failed != null)
				throw new Exception("driving the forms", failed);
		}

		static Form[] forms()
		{
			for (;;)
				// The collection may change while this thread reads it.
				try { return Application.OpenForms.Cast<Form>().ToArray(); }
				catch (Exception) { Thread.Sleep(10); }
		}

		static T open_form<T>(Func<T, bool> match = null) where T : Form
		{
			return forms().OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
		}

		/// <summary>
		/// The form, once open and done with its Shown event: a Shown handler that pumps messages
		/// (Application.DoEvents) would otherwise run the driver's calls inside itself.
		/// </summary>
		static T wait_form<T>(Func<T, bool> match = null) where T : Form
		{
			T form = wait(() => open_form(match), f => f != null);
			wait(() => on(form, () => !new StackTrace().GetFrames().Any(fr => fr.GetMethod() != null && fr.GetMethod().Name.EndsWith("_Shown"))), done => done);
			return form;
		}

		static Form wait_message_box()
		{
			return wait_form<Form>(f => f.GetType().Name == "MessageBoxForm");
		}

		static string message_text(Form message_box)
		{
			return (string)message_box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(message_box);
		}

		static void click(Form f, string button_text)
		{
			Button b = on(f, () => all_controls(f).OfType<Button>().First(x => x.Text == button_text));
			gone_after(f, b.PerformClick);
		}

		/// <summary>The text an ActionDialog shows, once its first step has run.</summary>
		static string message(ActionDialog ad)
		{
			return wait(() => on(ad, () => field<Label>(ad, "MessageLabel").Text), t => t != string.Empty);
		}

		/// <summary>
		/// Closes a form (or has it close itself) and waits till it is gone and, for a modal one,
		/// till its message loop has ended: a form closed inside a dialog's loop would leave the program's loop running.
		/// </summary>
		static void close(Form f)
		{
			gone_after(f, f.Close);
		}

		static void gone_after(Form f, Action a)
		{
			bool modal = on(f, () => f.Modal);
			int loops = run_loops();
			Form[] before = forms();
			post(f, a);
			wait(() => gone(f), g => g);
			// (or till the next form has opened: the caller waits for that)
			if (modal)
				wait(() => run_loops() < loops || forms().Any(n => !before.Contains(n) && n.Visible), done => done);
		}

		/// <summary>How many message loops the UI thread is in.</summary>
		static int run_loops()
		{
			foreach (Form f in forms())
				try { return on(f, () => new StackTrace().GetFrames().Count(fr => fr.GetMethod() != null && fr.GetMethod().Name == "RunLoop")); }
				catch (Exception) { }
			return 0;
		}

		static bool gone(Form f)
		{
			try { return f.IsDisposed || !on(f, () => f.Visible); }
			catch (ObjectDisposedException) { return true; }
			catch (InvalidOperationException) { return true; }
		}

		static IEnumerable<Control> all_controls(Control parent)
		{
			foreach (Control c in parent.Controls)
			{
				yield return c;
				foreach (Control d in all_controls(c))
					yield return d;
			}
		}

		static T wait<T>(Func<T> get, Func<T, bool> done)
		{
			T value = default(T);
			for (int i = 0; i < 300; i++)
			{
				if (done(value = get()))
					return value;
				Thread.Sleep(100);
			}
			throw new TimeoutException("waited in vain, last: " + value + "; open: " + string.Join(" | ", forms().Select(f =>
				f.GetType().Name + " " + f.Text + (f.GetType().Name == "MessageBoxForm" ? ": " + message_text(f) : ""))));
		}

		static T on<T>(Control c, Func<T> f)
		{
			return (T)c.Invoke(f);
		}

		static void on(Control c, Action a)
		{
			c.Invoke(a);
		}

		static void post(Control c, Action a)
		{
			c.BeginInvoke(a);
		}

		static T field<T>(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo fi = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
				if (fi != null)
					return (T)fi.GetValue(o);
			}
			throw new MissingFieldException(o.GetType().Name, name);
		}

		static string[] rows(ListView list, int column = 1)
		{
			return on(list, () => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray());
		}

		/// <summary>The last value box of an automated setup property, or null.</summary>
		static TextBox row(AutoInstallEditor editor, string prop)
		{
			object tag = field<System.Collections.IEnumerable>(editor, "EDIT_TAG_list").Cast<object>().LastOrDefault(t => field<string>(t, "prop_name") == prop);
			return tag == null ? null : field<TextBox>(tag, "text_control");
		}
	}
}
