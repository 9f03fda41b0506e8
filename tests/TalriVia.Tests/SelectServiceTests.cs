using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using TalriVia.Evvitor;
using TalriVia.SelectService;
using TalriVia.Stubs;
using Xunit;
using static TalriVia.Tests.VoipFaxSetupTests;

namespace TalriVia.Tests
{
	/// <summary>
	/// SelectService started from a copy of its folder, as the README starts it; the forms are
	/// driven by ChildHost in a process started from that folder. Each test gets a registry root
	/// of its own through the copy's Resources/messages.xml, and FaxServiceConfig.exe there is a
	/// script that writes down its arguments, until a test puts the program itself back to run it.
	/// </summary>
	public class SelectServiceTests : IDisposable
	{
		const string NetSat = "NET SatisFAXtion Plug In for Microsoft Fax", PortServer = "MS Fax Plug-In",
			PlugIn = "VoIP Plug-In for Microsoft-Fax", SelteTra = "SelteTra Plug-In for Microsoft-Fax";
		readonly string dir = Path.Combine(Path.GetTempPath(), "selectservice-" + Guid.NewGuid().ToString("N"));
		readonly string root = @"SOFTWARE\TalriVia SelectService Test " + Guid.NewGuid().ToString("N");

		public SelectServiceTests()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(dir);
			foreach (string f in Directory.GetFiles(bin))
				File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
			foreach (string sub in new[] { "NS", "PS", "IP", "Resources" })
			{
				Directory.CreateDirectory(Path.Combine(dir, sub));
				foreach (string f in Directory.GetFiles(Path.Combine(bin, sub)))
					File.Copy(f, Path.Combine(dir, sub, Path.GetFileName(f)));
			}
			string messages = Path.Combine(dir, "Resources", "messages.xml");
			File.WriteAllText(messages, File.ReadAllText(messages).Replace(@"SOFTWARE\TalriVia Universal MS-Fax Plug In\", root + @"\"));
			File.WriteAllText(Path.Combine(dir, "FaxServiceConfig.exe"), "#!/bin/sh\necho \"$@\" >> \"$(dirname \"$0\")/launched.txt\"\n");
			run("chmod", "+x FaxServiceConfig.exe");
		}

		public void Dispose()
		{
			Registry.LocalMachine.DeleteSubKeyTree(root, false);
			Directory.Delete(dir, true);
		}

		void set_reg(string name, string value)
		{
			using (RegistryKey k = Registry.LocalMachine.CreateSubKey(root))
				k.SetValue(name, value);
		}

		string reg(string name)
		{
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(root))
				return k == null ? null : k.GetValue(name) as string;
		}

		void run(string file, string args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			// FaxServiceConfig's event log, fax engine configuration and named mutex, the test's own.
			psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(dir, "eventlog");
			psi.EnvironmentVariables["CASFAX_CONFIG"] = Path.Combine(dir, "casfax.xml");
			psi.EnvironmentVariables["TMPDIR"] = dir;
			using (Process p = Process.Start(psi))
			{
				string err = FaxServiceConfigTests.end(p, 120000, file + " " + args);
				Assert.True(p.ExitCode == 0, file + " " + args + ": " + err);
			}
		}

		void run_in_child(string method)
		{
			run("mono", "ChildHost.exe TalriVia.Tests.dll " + typeof(InChild).FullName + " " + method);
		}

		string[] launches()
		{
			string f = Path.Combine(dir, "launched.txt");
			return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
		}

		/// <summary>The program itself back in place of the script.</summary>
		void real_FaxServiceConfig()
		{
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FaxServiceConfig.exe"), Path.Combine(dir, "FaxServiceConfig.exe"), true);
		}

		void assert_file_set(string sub)
		{
			foreach (string f in new[] { "Global.xml", "FaxOverIPPlugin.xml", "FaxServiceConfig.xml" })
				Assert.Equal(File.ReadAllText(Path.Combine(dir, sub, f)), File.ReadAllText(Path.Combine(dir, f)));
		}

		[Fact]
		public void Port_Server_then_NetSat_uninstalls_the_one_before_switches_file_set_and_starts_FaxServiceConfig_install()
		{
			set_reg("Product", PortServer);
			run("mono", "SelectService.exe");
			assert_file_set("PS");
			Assert.Equal("true", reg("Configured"));
			Assert.Equal("1", reg("ClientInstalled"));
			Assert.Equal(new[] { "/install" }, launches());

			File.AppendAllText(Path.Combine(dir, "FaxOverIPPlugin.xml"), "<!-- changed since -->");
			set_reg("Product", NetSat);
			run("mono", "SelectService.exe");
			// Port Server's live file, as changed, went back to its folder.
			Assert.EndsWith("<!-- changed since -->", File.ReadAllText(Path.Combine(dir, "PS", "FaxOverIPPlugin.xml")));
			assert_file_set("NS");
			Assert.Equal(new[] { "/install", "/uninstall", "/install" }, launches());
		}

		[Fact]
		public void Port_Server_set_up_already_only_starts_FaxServiceConfig()
		{
			// The set is known to be Port Server's from the ClientInstalled value the first run wrote.
			set_reg("Product", PortServer);
			run("mono", "SelectService.exe");
			string plugin_xml = Path.Combine(dir, "FaxOverIPPlugin.xml");
			File.AppendAllText(plugin_xml, "<!-- changed since -->");
			run("mono", "SelectService.exe");
			Assert.EndsWith("<!-- changed since -->", File.ReadAllText(plugin_xml));
			Assert.Equal(new[] { "/install", "/install" }, launches());
		}

		[Fact]
		public void Plug_in_product_opens_SelectServiceForm_where_a_wrong_key_shows_invalid_and_behind_the_check_FaxServiceConfig_takes_the_IP_set()
		{
			set_reg("Product", PlugIn);
			run_in_child(nameof(InChild.Wrong_key));
			Assert.Null(reg("product key"));
			Assert.Null(reg("Configured"));
			Assert.Empty(launches());

			run_in_child(nameof(InChild.IP_end));
			assert_file_set("IP");
			Assert.Equal(new[] { "/install /autonext" }, launches());
			// FaxServiceConfig opens its key page from the IP set (under ChildHost its settings file is ChildHost.xml).
			real_FaxServiceConfig();
			File.Copy(Path.Combine(dir, "FaxServiceConfig.xml"), Path.Combine(dir, "ChildHost.xml"));
			run("mono", "ChildHost.exe TalriVia.Tests.dll " + typeof(FscInChild).FullName + " " + nameof(FscInChild.key_page));
		}

		[Fact]
		public void SelteTra_customer_id_fetches_its_settings_for_the_silent_install_and_an_unknown_id_shows_the_error()
		{
			string props_file = Path.Combine(dir, "FaxSetupProperties.xml");
			// The file as an automated setup ships it, for the install without the wizard.
			File.WriteAllText(props_file, "<FaxSetupProperties><ShowSetupWizard>0</ShowSetupWizard></FaxSetupProperties>");
			using (PROVISIONING_SERVER server = new PROVISIONING_SERVER(Path.Combine(dir, "provisioning"), 0))
			{
				new WebClient().UploadString("http://127.0.0.1:" + server.port + "/audiocodes/mp202b/mp202-4711.ini", "PUT",
					"[MSFaxPlugin]\nMSFaxPlugin/SIPTarget=sip://sip.example.net:5060\nMSFaxPlugin/Account=acct4711\nMSFaxPlugin/Password=pw=4711\nOther/Value=1\n");
				// The program's setting, pointed at the stand-in, in the .config of the exe that runs it.
				System.Xml.XmlDocument config = new System.Xml.XmlDocument();
				config.Load(Path.Combine(dir, "ChildHost.exe.config"));
				config.DocumentElement.InnerXml += "<appSettings><add key=\"SelteTraFaxSettingURL\" value=\"http://127.0.0.1:" + server.port + "/audiocodes/mp202b/mp202-\" /></appSettings>";
				config.Save(Path.Combine(dir, "ChildHost.exe.config"));
				set_reg("Product", SelteTra);
				run_in_child(nameof(InChild.SelteTra_pages));
			}
			// The retry only downloads again: the IP set its first try put in place is not uninstalled.
			Assert.DoesNotContain("/uninstall", launches());
			System.Xml.XmlDocument props = new System.Xml.XmlDocument(), plugin = new System.Xml.XmlDocument();
			props.Load(props_file);
			plugin.Load(Path.Combine(dir, "FaxOverIPPlugin.xml"));
			Assert.Equal("sip.example.net", props.SelectSingleNode("*/SIPProxyHost").InnerText);
			Assert.Equal("sip.example.net", props.SelectSingleNode("*/SIPRegistrarHost").InnerText);
			Assert.Equal("acct4711", props.SelectSingleNode("*/SIPProxyUserName").InnerText);
			Assert.Equal("pw=4711", props.SelectSingleNode("*/SIPProxyUserPassword").InnerText);
			Assert.Equal("4711", plugin.SelectSingleNode("Configuration/IPFS/Client/ProductKey").InnerText);
			Assert.Equal("2", plugin.SelectSingleNode("Configuration/FaxServiceProvider/Interface").InnerText);
			Assert.Null(reg("Configured"));
			Assert.Equal("/install " + props_file, launches().Last());
			// FaxServiceConfig reads that file: the silent install stops at the key check and logs why.
			real_FaxServiceConfig();
			run("mono", "FaxServiceConfig.exe " + launches().Last());
			Assert.Contains("Invalid product key", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "eventlog"), "*.log", SearchOption.AllDirectories).Single()));
		}

		/// <summary>What the tests run in ChildHost.</summary>
		public static class InChild
		{
			public static void Wrong_key()
			{
				run_main_with(form =>
				{
					Assert.True(find<RadioButton>(form, "FoIPRadioButton").Checked);
					find<Button>(form, "NextButton").PerformClick();
					GetProductKey key_page = find<GetProductKey>(form, "ProductKeyPage");
					Assert.True(key_page.Visible);
					key_page.LicenseTextBox.Text = "ABCDEF-GHIJKL-123456-789012";
					find<Button>(form, "NextButton").PerformClick();
					Label validated = find<Label>(key_page, "ValidatedLabel");
					Assert.True(validated.Visible);
					Assert.Equal("Invalid key", validated.Text);
					Assert.True(key_page.Visible);
				});
			}

			/// <summary>Behind the key check, as the form goes on with a valid key.</summary>
			public static void IP_end()
			{
				new ConfigureService().ConfigureForFoIP(false, true);
			}

			public static void SelteTra_pages()
			{
				run_main_with(form =>
				{
					Button next = find<Button>(form, "NextButton");
					Assert.True(find<RadioButton>(form, "EvvitorRadioButton").Checked);
					next.PerformClick();
					EvvitorIdControl id_page = find<EvvitorIdControl>(form, "EvvitorIdPage");
					Assert.True(id_page.Visible);
					Assert.False(next.Enabled);
					TextBox id = find<TextBox>(id_page, "CustomerIDTextBox");
					id.Text = "4712";
					Assert.True(next.Enabled);
					next.PerformClick();
					Assert.True(id_page.Visible);
					Assert.Contains("404", SelteTraAccountSettings.LastError.Message);
					Assert.Equal(SelteTraAccountSettings.LastError.Message, find<Label>(id_page, "ValidatedLabel").Text);

					id.Text = "4711";
					next.PerformClick();
					EvvitorPKControl key_page = find<EvvitorPKControl>(form, "EvvitorPKPage");
					Assert.True(key_page.Parent.Visible);
					Assert.False(next.Enabled);
					key_page.LicenseTextBox.Text = "ABCD-EFGH-JKLM";
					typeof(EvvitorPKControl).GetMethod("LicenseTextBox_KeyUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(key_page, new object[] { null, null });
					Assert.False(next.Enabled);
				});
				// Behind the key check, as the form goes on with a valid key.
				new ConfigureService().ConfigureForEvvitor();
			}

			/// <summary>
			/// Runs the program's Main; once its window is up, drives it and closes it.
			/// </summary>
			static void run_main_with(Action<SelectServiceForm> drive)
			{
				Exception failed = null;
				bool driven = false;
				EventHandler idle = null;
				idle = (s, e) =>
				{
					SelectServiceForm form = Application.OpenForms.OfType<SelectServiceForm>().FirstOrDefault();
					if (form == null)
						return;
					Application.Idle -= idle;
					driven = true;
					try { drive(form); }
					catch (Exception ex) { failed = ex; }
					form.Close();
				};
				Application.Idle += idle;
				typeof(SelectServiceForm).Assembly.EntryPoint.Invoke(null, null);
				if (failed != null)
					throw failed;
				Assert.True(driven, "SelectServiceForm did not open");
			}
		}
	}
}
