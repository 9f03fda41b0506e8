using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GatewayStandIn;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>The setup library's settings for the tests: the AudioCodes MediaPack 114 is set up.</summary>
	class TEST_VFS : VoIPFaxSetupLib
	{
		public string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "voip-" + Guid.NewGuid())).FullName;
		public string browse_flags;
		public List<string> errors = new List<string>();
		public override string get_string(Strings str_enum) { return "Assign an IP address to a gateway..."; }
		public override string voipfax_path { get { return dir; } }
		public override string logs_path { get { return dir; } }
		public override string audiocodes_path { get { return dir; } }
		public override string snmp_ro_community { get { return "public"; } }
		public override string snmp_rw_community { get { return "private"; } }
		public override string device_browse_flags { get { return browse_flags; } }
		public override string[] audiocodes_board_types { get { return new[] { "MediaPack_114" }; } }
		public override string audiocodes_custom_value { get { return "ACFAX"; } }
		public override bool is_audiocodes_custom_value(string value) { return value == "ACFAX"; }
		public override bool skip_sip_options_test { get { return false; } }
		public override bool proceed_after_warn_of_gw_resets() { return true; }
		public override void show_error(IWin32Window parent, string error_msg) { errors.Add(error_msg); }
	}

	/// <summary>
	/// The VoIP fax setup pages under Xvfb, against the gateway stand-in, the SIPTester
	/// stand-in and a SIP peer on loopback. Modal dialogs and message boxes are answered from a
	/// timer on the UI thread.
	/// </summary>
	public class VoipFaxSetupTests : IDisposable
	{
		TEST_VFS vfs = new TEST_VFS();
		GATEWAY_STAND_IN gateway = new GATEWAY_STAND_IN(0);
		Form form = new Form();
		List<string> message_boxes = new List<string>();
		System.Windows.Forms.Timer ui_timer;

		public VoipFaxSetupTests()
		{
			gateway.load_board((int)acTBoardType.MediaPack_114, "MP-114 FXS", 0x012345, new int[] { 1, 1, 1, 1 }, "6.60A.001");
			VoIPFaxSetupLib.vfs = vfs;
			vfs.browse_flags = "aco=1 port=" + LOADER_RUN.free_udp_port();
			AUDIOCODES.snmp_port = gateway.snmp_end_point.Port;
			Environment.SetEnvironmentVariable("AUDIOCODES_TFTP_PORT", LOADER_RUN.free_udp_port().ToString());
			BOOTP_DHCP.server_port_number = (ushort)LOADER_RUN.free_udp_port();
			BOOTP_DHCP.client_port_number = (ushort)LOADER_RUN.free_udp_port();
			BOOTP_DHCP.broadcast_ip_address = IPAddress.Loopback;
			ACBootpDialog.assigned_static_ip_settings = null;
			form.Show();
		}

		public void Dispose()
		{
			if (ui_timer != null)
				ui_timer.Dispose();
			VOIPFAX_SETUP.stop_voipfax_browse();
			AUDIOCODES.snmp_port = 161;
			ACBootpDialog.assigned_static_ip_settings = null;
			form.Dispose();
			gateway.Dispose();
			Directory.Delete(vfs.dir, true);
		}

		/// <summary>
		/// Runs the steps in turn on the UI thread, each until it returns true, while the code under
		/// test shows its modal dialogs; message boxes are answered as they come and their texts
		/// kept. A step that opens a modal dialog must do so through BeginInvoke.
		/// </summary>
		internal static System.Windows.Forms.Timer drive_ui(Control ui, List<string> message_boxes, DialogResult message_box_answer, params Func<bool>[] steps)
		{
			int step = 0;
			bool in_step = false;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (s, e) => {
				foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
					if (f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None) {
						message_boxes.Add((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
						f.DialogResult = message_box_answer;
						return;
					}
				if (in_step || step >= steps.Length)
					return;
				// Run outside the tick, so that the timer goes on ticking in the dialogs a step opens.
				in_step = true;
				ui.BeginInvoke((Action)(() => {
					if (steps[step]())
						step++;
					in_step = false;
				}));
			};
			timer.Start();
			return timer;
		}

		void drive_ui(DialogResult message_box_answer, params Func<bool>[] steps)
		{
			ui_timer = drive_ui(form, message_boxes, message_box_answer, steps);
		}

		static T open_form<T>() where T : Form
		{
			return Application.OpenForms.OfType<T>().LastOrDefault();
		}

		internal static T find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// A SIP peer on 127.0.0.2 (127.0.0.1 is taken by the SIP page for this computer, which it
		/// does not test): answers each OPTIONS with 200 OK.
		/// </summary>
		static UdpClient start_sip_peer()
		{
			UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
			new Thread(() => {
				try {
					for (; ; ) {
						IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
						string[] lines = Encoding.ASCII.GetString(peer.Receive(ref from)).Split(new[] { "\r\n" }, StringSplitOptions.None);
						StringBuilder response = new StringBuilder("SIP/2.0 200 OK\r\n");
						foreach (string line in lines.Where(l => l.StartsWith("Via:") || l.StartsWith("From:") || l.StartsWith("To:") || l.StartsWith("Call-ID:") || l.StartsWith("CSeq:")))
							response.Append(line).Append("\r\n");
						response.Append("User-Agent: Test SIP peer\r\nContent-Length: 0\r\n\r\n");
						byte[] b = Encoding.ASCII.GetBytes(response.ToString());
						peer.Send(b, b.Length, from);
					}
				}
				catch { }
			}) { IsBackground = true }.Start();
			return peer;
		}

		ACUserControl new_ac_page(SIPUserControl sip_uc)
		{
			ACUserControl ac_uc = new ACUserControl();
			form.Controls.Add(ac_uc);
			sip_uc.only_show_advanced();
			sip_uc.GatewayRadioButton.Checked = true;
			sip_uc.GatewayAddressTextBox.Text = "127.0.0.1";
			Assert.True(VOIPFAX_SETUP.start_voipfax_browse());
			return ac_uc;
		}

		[Fact]
		public void Sip_page_browses_the_gateway_and_tests_its_sip_host()
		{
			SIPUserControl sip_uc = new SIPUserControl();
			form.Controls.Add(sip_uc);
			Assert.True(sip_uc.Visible);
			sip_uc.only_show_advanced();
			sip_uc.GatewayRadioButton.Checked = true;
			IPEndPoint browse_end_point = new IPEndPoint(IPAddress.Loopback, int.Parse(vfs.browse_flags.Split('=').Last()));

			// Browse: the dialog lists the gateway once it announces itself, and OK takes its address.
			drive_ui(DialogResult.None, () => {
				BrowseT38Gateway browse = open_form<BrowseT38Gateway>();
				if (browse == null)
					return false;
				gateway.announce(browse_end_point);
				ListView list = find<ListView>(browse, "DeviceListView");
				if (list.Items.Count == 0 || list.SelectedItems.Count == 0)
					return false;
				Assert.Equal("AudioCodes MP-114 FXS", list.Items[0].Text);
				find<Button>(browse, "MyOKButton").PerformClick();
				return true;
			});
			sip_uc.BrowseButton.PerformClick();
			ui_timer.Stop();
			Assert.Equal("127.0.0.1", sip_uc.GatewayAddressTextBox.Text);
			sip_uc.update_basic_gateway_list();
			Assert.Equal("AudioCodes MP-114 FXS (127.0.0.1)", sip_uc.BasicGatewayComboBox.Items[0].ToString());
			Assert.True(((VOIPFAX_DEVICE)sip_uc.BasicGatewayComboBox.Items[1]).bootp_flag);

			// The SIP test through SIPTester, run from the folder SIPTester.exe lies in.
			using (UdpClient peer = start_sip_peer())
			{
				ProcessStartInfo psi = new ProcessStartInfo("mono", "ChildHost.exe TalriVia.Tests.dll " + typeof(VoipFaxSetupInChild).FullName + " sip_test") {
					WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardError = true };
				psi.EnvironmentVariables["SIP_PEER"] = "127.0.0.2:" + ((IPEndPoint)peer.Client.LocalEndPoint).Port;
				psi.EnvironmentVariables["SIP_CLOSED"] = "127.0.0.2:" + LOADER_RUN.free_udp_port();
				using (Process p = Process.Start(psi))
				{
					string err = FaxServiceConfigTests.end(p, 60000, "sip_test");
					Assert.True(p.ExitCode == 0, err);
				}
			}
		}

		[Fact]
		public void Gateway_page_reads_the_gateway_and_sends_it_its_configuration()
		{
			File.WriteAllText(Path.Combine(vfs.dir, "MediaPack_114.ini"),
				"; basic t.38 configuration\r\nDHCPEnable = 1\r\nProxyIP = 5.5.5.5\r\nSIPGATEWAYNAME = 'x'\r\n");
			SIPUserControl sip_uc = new SIPUserControl();
			ACUserControl ac_uc = new_ac_page(sip_uc);

			Assert.Equal(ACUserControl.GetGatewayInfo.Normal, ac_uc.get_gateway_info(sip_uc));
			Assert.Equal(acTBoardType.MediaPack_114, ac_uc.contacted_gateway.ac_board.board_info.board_type);
			Assert.Equal("74565", sip_uc.remote_serial_number);
			Assert.False(ac_uc.is_gateway_pre_configured());
			Assert.True(ac_uc.ConfigGatewayCheckBox.Checked);
			Assert.False(ac_uc.UpgradeFirmwareCheckBox.Visible);

			// The gateway, once reset, asks for BOOTP and loads the file it is given by TFTP.
			GATEWAY_STAND_IN.BOOTP_ANSWER answer = null;
			string ini = null;
			Thread gateway_boot = new Thread(() => {
				while (!gateway.sets.Contains(GATEWAY_STAND_IN.acSysActionSetReset + "=1"))
					Thread.Sleep(100);
				answer = gateway.request_bootp(new IPEndPoint(IPAddress.Loopback, BOOTP_DHCP.server_port_number), BOOTP_DHCP.client_port_number, 5000);
				ini = Encoding.ASCII.GetString(gateway.tftp_read(new IPEndPoint(answer.server_ip_address,
					int.Parse(Environment.GetEnvironmentVariable("AUDIOCODES_TFTP_PORT"))), answer.file));
			}) { IsBackground = true };
			gateway_boot.Start();
			drive_ui(DialogResult.Yes);

			Assert.True(ac_uc.send_config_to_gateway());
			Assert.True(gateway_boot.Join(5000));
			Assert.Single(message_boxes);
			Assert.Equal(GATEWAY_STAND_IN.acSysActionSetResetControl + "=3", gateway.sets[0]);
			Assert.Equal("MediaPack_114-modified.ini", answer.file);
			Assert.Contains("ProxyIP = " + find<TextBox>(ac_uc, "RouteToIPTextBox").Text + Environment.NewLine, ini);
			Assert.DoesNotContain("5.5.5.5", ini);
			Assert.Equal("ACFAX", gateway.mib[GATEWAY_STAND_IN.sysLocation]);
			Assert.Equal(GATEWAY_STAND_IN.acSysActionSetSaveConfig + "=1", gateway.sets.Last());

			// Read again, the gateway is known as configured: no options are offered.
			ACUserControl again = new_ac_page(sip_uc);
			Assert.Equal(ACUserControl.GetGatewayInfo.Normal, again.get_gateway_info(sip_uc));
			Assert.True(again.is_gateway_pre_configured());
			Assert.False(again.ConfigGatewayCheckBox.Enabled);
		}

		[Fact]
		public void Gateway_of_a_type_not_named_is_refused()
		{
			gateway.load_board((int)acTBoardType.MediaPack_118, "MP-118", 0x012345, new int[] { 1, 2 }, "6.60A.001");
			SIPUserControl sip_uc = new SIPUserControl();
			ACUserControl ac_uc = new_ac_page(sip_uc);

			Assert.Equal(ACUserControl.GetGatewayInfo.Normal, ac_uc.get_gateway_info(sip_uc));
			Assert.Null(ac_uc.contacted_gateway);
			Assert.Equal(string.Empty, sip_uc.remote_serial_number);
			Assert.Equal("Error: The specified gateway type is not supported.", find<Label>(ac_uc, "MainLabel").Text);
		}

		[Fact]
		public void Bootp_dialog_lists_the_gateway_that_asks_and_gives_it_the_static_address()
		{
			Assert.True(VOIPFAX_SETUP.start_voipfax_browse());
			GATEWAY_STAND_IN.BOOTP_ANSWER answer = null;
			Thread gateway_reset = null;
			ACBootpDialog dlg = new ACBootpDialog(form.Font);
			drive_ui(DialogResult.OK,
				// The static settings are chosen in the address dialog.
				() => { dlg.BeginInvoke((Action)(() => find<Button>(dlg, "ChangeButton").PerformClick())); return true; },
				() => {
					ACBootpIpDialog ip_dlg = open_form<ACBootpIpDialog>();
					if (ip_dlg == null)
						return false;
					find<RadioButton>(ip_dlg, "StaticRadioButton").Checked = true;
					find<TextBox>(ip_dlg, "IPAddressTextBox").Text = "127.0.0.1";
					find<TextBox>(ip_dlg, "SubnetTextBox").Text = "255.255.255.0";
					find<Button>(ip_dlg, "MyOKButton").PerformClick();
					return true;
				},
				// The gateway is reset: it asks by BOOTP, is listed and verified over SNMP.
				() => {
					Assert.Equal("127.0.0.1", find<TextBox>(dlg, "IPAddressTextBox").Text);
					gateway_reset = new Thread(() => answer = gateway.request_bootp(
						new IPEndPoint(IPAddress.Loopback, BOOTP_DHCP.server_port_number), BOOTP_DHCP.client_port_number, 5000));
					gateway_reset.Start();
					return true;
				},
				() => {
					ListView list = find<ListView>(dlg, "GatewayListView");
					if (list.Items[0].SubItems[2].Text != "Ok")
						return false;
					Assert.Equal(gateway.mac_addr_str, list.Items[0].Text);
					list.Items[0].Selected = true;
					find<Button>(dlg, "MyOKButton").PerformClick();
					return true;
				});

			Assert.Equal(DialogResult.OK, dlg.ShowDialog(form));
			Assert.True(gateway_reset.Join(5000));
			Assert.Equal(IPAddress.Loopback, answer.your_ip_address);
			Assert.Equal(IPAddress.Parse("255.255.255.0"), answer.subnet_mask);
			Assert.Equal("127.0.0.1", dlg.assigned_ip_address);
			Assert.True(ACBootpDialog.ip_addr_is_assigned_static("127.0.0.1"));
			Assert.Contains("Static IP settings have been stored", Assert.Single(message_boxes));
			dlg.Dispose();
		}
	}

	/// <summary>
	/// What the SIP page test runs in ChildHost, started from the tests' folder: there
	/// Application.StartupPath, where VoIPFaxSetupLib looks for SIPTester.exe, is that folder.
	/// </summary>
	public static class VoipFaxSetupInChild
	{
		public static void sip_test()
		{
			TEST_VFS vfs = new TEST_VFS();
			VoIPFaxSetupLib.vfs = vfs;
			List<string> message_boxes = new List<string>();
			using (Form form = new Form())
			{
				form.Show();
				SIPUserControl sip_uc = new SIPUserControl();
				form.Controls.Add(sip_uc);
				sip_uc.only_show_advanced();
				sip_uc.GatewayRadioButton.Checked = true;

				// The peer answers, and the tested address stays.
				string peer_address = Environment.GetEnvironmentVariable("SIP_PEER");
				sip_uc.GatewayAddressTextBox.Text = peer_address;
				Assert.True(sip_uc.test_sip_gateway());
				Assert.Equal(peer_address, sip_uc.GatewayAddressTextBox.Text);
				Assert.Contains("User-Agent: Test SIP peer", File.ReadAllText(Path.Combine(vfs.dir, "SIPTester.log")));

				// A closed port: the user is asked whether to go on, and declines.
				sip_uc.GatewayAddressTextBox.Text = Environment.GetEnvironmentVariable("SIP_CLOSED");
				using (VoipFaxSetupTests.drive_ui(form, message_boxes, DialogResult.No))
					Assert.False(sip_uc.test_sip_gateway());
				Assert.Contains("Connection refused", Assert.Single(message_boxes));
			}
			Directory.Delete(vfs.dir, true);
		}
	}
}
