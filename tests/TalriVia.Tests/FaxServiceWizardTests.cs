using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using TalriVia.SharedUtility;
using TalriVia.NetSatHost;
using TalriVia.Stubs;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// FaxServiceConfig's setup wizard, Inspection Wizard and VoIP Fax Support Test, started as
	/// the FaxServiceConfig tests start the program.
	/// </summary>
	public partial class FaxServiceConfigTests
	{
		/// <summary>The IP fax file set as SelectService installs it (its IP folder).</summary>
		void ip_fax_mode()
		{
			File.Copy(path("IP/Global.xml"), path("Global.xml"), true);
			XmlDocument fsp = load(path("IP/FaxOverIPPlugin.xml"));
			fsp.DocumentElement.PrependChild(fsp.CreateElement("FSPInstall")).Attributes.Append(fsp.CreateAttribute("FSPCheck")).Value = "0";
			fsp.Save(path("FaxOverIPPlugin.xml"));
		}

		string wizard_status()
		{
			return XmlDoc.GetElementText(load(path("ChildHost.xml")).DocumentElement, "WizardStatus");
		}

		[Fact]
		public void Setup_wizard_refuses_a_bad_key_and_behind_the_check_installs_from_the_SIP_page()
		{
			ip_fax_mode();
			run_in_child(nameof(FscInChild.wizard_ip_fax));
			XmlDocument drivers = load(path("home/.casfax/config.xml"));
			Assert.Equal("127.0.0.1", drivers.SelectSingleNode("//KEY[@name='IP_FAX']/VALUE[@name='sip_remote_ip_address']").InnerText);
			// The service could not be started here, so setup is not complete.
			Assert.Equal("", wizard_status());
		}

		[Fact]
		public void NetSat_setup_wizard_tests_the_server_and_completes_the_setup()
		{
			int port = LOADER_RUN.free_port();
			string url = "http://127.0.0.1:" + port + "/casxml.asp";
			using (CAS_SERVER cas = new CAS_SERVER(path("CasServer"), port))
			{
				File.WriteAllText(cas.accounts_path, "fax:");
				run_in_child(nameof(FscInChild.wizard_netsat), url);
			}
			Assert.Equal("Complete", wizard_status());
			Assert.Equal(url, load(path("NSDesktopService.xml")).SelectSingleNode("*/FaxServiceProvider/NetSat/Server/CasServerUrl").InnerText);
		}

		[Fact]
		public void Radiags_opens_the_inspection_wizard_which_shows_the_loader_state_and_uploads_the_logs()
		{
			write_log();
			// The loader's log, as it stands after a module failed to load.
			string failed_log = "<ModuleInfo><State>NotLoaded</State><LoadFailed>1</LoadFailed><Module><FileName>NSFaxServiceProvider.dll</FileName>" +
				"<Description>NetSat provider</Description><Version>1.0</Version><State>NotLoaded</State><Output>No CAS server</Output><LoadFailed>1</LoadFailed></Module></ModuleInfo>";
			File.WriteAllText(path("NSDesktopService.log.xml"), failed_log);
			using (PROVISIONING_SERVER support = new PROVISIONING_SERVER(path("Support"), 0))
			{
				XmlDocument cfg = load(path("ChildHost.xml"));
				XmlDoc.SetElementText(cfg.DocumentElement, "UploadUrl", "http://127.0.0.1:" + support.port + "/support/");
				XmlDoc.SetElementText(cfg.DocumentElement, "UploadName", "Ann");
				XmlDoc.SetElementText(cfg.DocumentElement, "UploadCompany", "Verify & Co");
				cfg.Save(path("ChildHost.xml"));
				run_in_child(nameof(FscInChild.inspection));
				Assert.Equal("Verify & Co", support.put_query["Company"]);
			}
			Assert.Equal(File.ReadAllBytes(path("Logs/NSFaxServiceProvider-0.log")), File.ReadAllBytes(path("Support/NSFaxServiceProvider-0.log")));
			Assert.Equal(failed_log, File.ReadAllText(path("Support/NSDesktopService.log.xml")));
			Assert.Equal("ann@example.com", XmlDoc.GetElementText(load(path("ChildHost.xml")).DocumentElement, "UploadEmail"));
		}

		[Fact]
		public void Fax_support_test_sends_its_page_through_the_engine_and_reports_the_result()
		{
			ip_fax_mode();
			run_in_child(nameof(FscInChild.fax_support_test), path("Faxes"));
			Assert.True(File.Exists(path("Faxes/fax_1.tif")));
			Assert.Contains("Fax driver details", File.ReadAllText(path("Logs/FaxConnectionTest.log")));
		}
	}

	public static partial class FscInChild
	{
		[DllImport("libporta_fax_linux.so")] static extern int porta_fax_remote_start(string ip, int port, string store_dir, string csid);
		[DllImport("libporta_fax_linux.so")] static extern void porta_fax_remote_stop();

		/// <summary>
		/// The plug-in service's name, as the product's installer records it (without it the
		/// install stops a service of no name, and Mono's ServiceController then fails in its
		/// finalizer), and a telephony location, which the install asks for when there is none.
		/// </summary>
		static void installed_state()
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(FAXSVC_UTILS.get_HKLM_reg_root()))
				k.SetValue("ServiceName", "FaxOverIPPlugin");
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Locations"))
			{
				k.SetValue("CurrentID", 1);
				k.CreateSubKey("Location1").Close();
			}
		}

		static string title(FaxServiceWizard w)
		{
			return on(w, () => field<Label>(w, "TitleLabel").Text);
		}

		public static void wizard_ip_fax()
		{
			installed_state();
			run_main(new[] { "/install" }, () =>
			{
				FaxServiceWizard w = wait_form<FaxServiceWizard>();
				Assert.Equal("Product Key", title(w));
				on(w, () => field<TextBox>(w, "LicenseTextBox").Text = "ABCDEF-GHIJKL-MNOPQR-STUVWX");
				Assert.Equal(Program.validate_key_err(Program.ValidateKey.BadSyntax), on(w, () => field<Label>(w, "ValidatedLabel").Text));
				post(w, () => field<Button>(w, "NextButton").PerformClick());
				Form refused = wait_message_box();
				Assert.Equal(Program.validate_key_err(Program.ValidateKey.BadSyntax), message_text(refused));
				click(refused, "OK");
				Assert.Equal("Product Key", title(w));

				// Behind the check: the SIP page, with the gateway on this computer (not tested).
				SIPUserControl sip = (SIPUserControl)w.connection_page;
				on(w, () =>
				{
					w.show_page(sip);
					sip.ShowAdvancedLinkLabel_LinkClicked(null, null);
					sip.GatewayRadioButton.Checked = true;
					sip.GatewayAddressTextBox.Text = "127.0.0.1";
				});
				post(w, () => field<Button>(w, "NextButton").PerformClick());
				// Steps 1 and 2 install and save; step 3 finds no service manager here.
				Form failed = wait_message_box();
				Assert.True(Program.fsu.is_fsp_installed());
				click(failed, "OK");
				Assert.Same(sip, on(w, () => w.page));
				close(w);
			});
		}

		public static void wizard_netsat()
		{
			installed_state();
			run_main(new[] { "/install" }, () =>
			{
				FaxServiceWizard w = wait_form<FaxServiceWizard>();
				// NetSat needs no product key: the wizard starts on the server page.
				NSUserControl ns = (NSUserControl)w.connection_page;
				Assert.Same(ns, on(w, () => w.page));
				on(w, () =>
				{
					field<TextBox>(ns, "ServerAddressTextBox").Text = arg;
					field<TextBox>(ns, "ServerDomainTextBox").Text = @"\\FAXDOMAIN\FAXSERVER";
				});
				post(w, () => field<Button>(w, "NextButton").PerformClick());
				wait(() => title(w), t => t == "Setup Complete");
				Assert.True(Program.fsu.is_fsp_installed());
				post(w, () => field<Button>(w, "NextButton").PerformClick());
				// The fax client the program then starts is not here.
				Form no_client = wait_message_box();
				Assert.EndsWith("client: WFS.exe", message_text(no_client));
				click(no_client, "OK");
			});
		}

		public static void inspection()
		{
			run_main(new[] { "/radiags" }, () =>
			{
				// Opened from the main window's Shown handler, which it keeps on the stack.
				InspectionWizard iw = wait(() => open_form<InspectionWizard>(), f => f != null);
				string state = on(iw, () => field<TextBox>(iw, "LoaderStateTextBox").Text);
				Assert.StartsWith(Program.strings[FaxServiceConfig_Strings.The_plug_in_service_cannot_determine_solution_detail], state);
				Assert.Contains("[FileName]\r\nNSFaxServiceProvider.dll", state.Replace(Environment.NewLine, "\r\n"));
				Assert.Contains("No CAS server", state);
				Assert.Equal("Ann", on(iw, () => field<TextBox>(iw, "NameTextBox").Text));
				Assert.Equal(2, on(iw, () => field<ListBox>(iw, "FilesListBox").Items.Count));
				on(iw, () => field<TextBox>(iw, "EmailTextBox").Text = "ann@example.com");
				post(iw, () => field<Button>(iw, "UploadButton").PerformClick());
				Form done = wait(() => open_form<Form>(f => f.GetType().Name == "MessageBoxForm"), f => f != null);
				Assert.Equal("The files were uploaded.", message_text(done));
				click(done, "OK");
				close(iw);
				FaxServiceConfig w = wait_form<FaxServiceConfig>();
				// A loader in memory (its unload event held) whose log reads Loaded.
				File.WriteAllText(Path.Combine(Application.StartupPath, "NSDesktopService.log.xml"), "<ModuleInfo><State>Loaded</State><Module><FileName>NSFaxServiceProvider.dll</FileName><State>Loaded</State></Module></ModuleInfo>");
				KERNEL32_IMPORTS.CreateEvent(IntPtr.Zero, true, false, new LOADER_OBJ_NAMES(Program.fsu.cfg_fsp_xml_filename).unload_event_name);
				Assert.Equal("The plug-in service reports no load error.", on(w, () => field<TextBox>(new InspectionWizard(null), "LoaderStateTextBox").Text));
				close(w);
			});
		}

		public static void fax_support_test()
		{
			// What Program.Main sets up in IP fax mode, before its licence check.
			VoIPFaxSetupLib.vfs = new FSC_VoIPFaxSetupLib();
			typeof(Program).GetMethod("load_resource_strings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			Program.fsu = new FAXSVC_UTILS(Application.StartupPath);
			Program.setup_mode = SETUP_MODE.IPFax;
			CASFAX.cas_instance = CASFAX.Open(0, string.Empty, 0);
			Program.load_configs(true);

			// The gateway: the engine stand-in's remote fax machine.
			IPFAX_CONFIG ipfc = IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg);
			ipfc.sip_remote_ip_address = "127.0.0.1:" + porta_fax_remote_start("127.0.0.1", 0, Directory.CreateDirectory(arg).FullName, "5550100 SUPPORT");
			ipfc.local_ip_address = "127.0.0.1";
			ipfc.sip_port_number = LOADER_RUN.free_port();

			TestConnectionWizard tcw = null;
			try
			{
				run_ui(() => { using (tcw = new TestConnectionWizard()) tcw.ShowDialog(); }, () =>
				{
					wait_form<TestConnectionWizard>();
					on(tcw, () => field<TextBox>(tcw, "DialNumberTextBox").Text = "5550100");
					post(tcw, () => field<Button>(tcw, "StartButton").PerformClick());
					Assert.Equal("The test fax was sent: 1 page(s).", wait(() => on(tcw, () => field<Label>(tcw, "ResultLabel").Text), t => t != string.Empty));
					// Its log goes to support with the inspection's files.
					post(tcw, () => field<Button>(tcw, "UploadButton").PerformClick());
					InspectionWizard iw = wait_form<InspectionWizard>();
					Assert.Contains(Path.Combine(Program.fsu.cfg_fsp_log_path, "FaxConnectionTest.log"), on(iw, () => field<ListBox>(iw, "FilesListBox").Items.Cast<string>().ToArray()));
					close(iw);
					close(tcw);
				});
			}
			finally
			{
				porta_fax_remote_stop();
			}
		}
	}
}
