namespace TalriVia
{
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
/// <summary>
/// Hosts the VoIP gateway setup controls in two views that fill the same area. The basic view
/// offers a list of detected gateways. The advanced view takes a direct gateway address, or a SIP
/// proxy with registrar logon. The doing_advanced_setup field decides which of these controls the
/// validation, test and storage methods read.
/// </summary>
public class SIPUserControl : UserControl
{
	/// <summary>
	/// True while the advanced panel is shown. In basic mode the gateway comes from
	/// BasicGatewayComboBox; in advanced mode it comes from the radio buttons and text boxes.
	/// </summary>
	public    bool doing_advanced_setup;
	/// <summary>
	/// Cleared whenever a local host or a proxy is chosen, and at the start of test_sip_gateway.
	/// Otherwise it only changes through copy_from_storage or outside callers.
	/// </summary>
	public    string remote_serial_number;
	/// <summary>
	/// Stays 0 until copy_from_storage_2 or the extended More Settings dialog sets it.
	/// </summary>
	int sip_port_number = 0;
	/// <summary>
	/// Set only by copy_from_storage_2. It makes MoreSettingsButton open the extended dialog that
	/// also edits the port, from domain and phone number.
	/// </summary>
	bool detected_settings_2_being_used;

	/// <summary>
	/// Owns the timer and the tooltip so that Dispose releases them.
	/// </summary>
	IContainer components;
	public TextBox ProxyAddressTextBox;
	Label ProxyUserNameLabel;
	Label GatewayAddressLabel;
	Label ProxyAddressLabel;
	Label ProxyPasswordLabel;
	TextBox ProxyPasswordTextBox;
	public TextBox RegistrarAddressTextBox;
	Label label13;
	Label RegistrarAORLabel;
	TextBox RegistrarPasswordTextBox;
	Label label11;
	TextBox RegistrarUserNameTextBox;
	Label label10;
	Label label5;
	public TextBox GatewayAddressTextBox;
	public Button BrowseButton;
	public RadioButton ProxyRadioButton;
	public RadioButton GatewayRadioButton;
	public CheckBox SameLogonAsProxyCheckBox;
	Panel RegistrarPanel;
	Panel BasicPanel;
	Label label2;
	/// <summary>
	/// The 5000 ms interval and the tick handler are wired in InitializeComponent. Nothing in this
	/// class enables the timer.
	/// </summary>
	public Timer UpdateBasicGatewayListTimer;
	Panel AdvancedPanel;
	public ComboBox BasicGatewayComboBox;
	LinkLabel ShowAdvancedLinkLabel;
	LinkLabel HideAdvancedLinkLabel;
	ToolTip toolTip1;
	Panel RegistrarBackPanel;
	Panel RegistrarTopPanel;
	Panel RegistrarFillPanel;
	public TextBox ProxyUserNameTextBox;
	public TextBox RegistrarAORTextBox;
	public Button MoreSettingsButton;

	/// <summary>
	/// These three values are edited only through the More Settings dialogs and are carried to and
	/// from storage unchanged.
	/// </summary>
	string local_ip_address = String.Empty;
	string sip_from_domain = String.Empty;
	string sip_phone_number = String.Empty;

	/// <summary>
	/// Shared error texts for every validation path that finds a blank proxy or gateway address.
	/// </summary>
	public static string INVALID_GATEWAY_NAME = "Invalid gateway host name or IP address";
	public static string INVALID_PROXY_NAME = "Invalid SIP proxy host name or IP address";

	//______________________________________________________________________________
	public abstract class SIP_STORAGE
	{
		/// <summary>
		/// Backing store for the settings: copy_to_storage writes these properties and
		/// copy_from_storage reads them back into the controls.
		/// </summary>
		public abstract string sip_remote_ip_address { get; set; }
		public abstract string sip_remote_serial_number { get; set; }
		public abstract string local_ip_address { get; set; }
		public abstract string sip_proxy { get; set; }
		public abstract string sip_proxy_user_name { get; set; }
		public abstract string sip_proxy_password { get; set; }
		public abstract string sip_registrar { get; set; }
		public abstract string sip_registrar_password { get; set; }
		public abstract string sip_registrar_user_name { get; set; }
		public abstract string sip_registrar_aor { get; set; }
	}
	//______________________________________________________________________________
	public abstract class SIP_STORAGE_2 : SIP_STORAGE
	{
		/// <summary>
		/// These three extra values are read and written only by the _2 methods and by the extended
		/// settings dialog.
		/// </summary>
		public abstract int sip_port_number { get; set; }
		public abstract string sip_from_domain { get; set; }
		public abstract string sip_phone_number { get; set; }

		/// <summary>
		/// Assigns all thirteen properties one to one, so the target afterwards holds the same
		/// values as this instance.
		/// </summary>
		public void copy(SIP_STORAGE_2 to)
		{
			to.sip_remote_ip_address = sip_remote_ip_address;
			to.sip_remote_serial_number =  sip_remote_serial_number;
			to.local_ip_address = local_ip_address;

			to.sip_proxy = sip_proxy;
			to.sip_proxy_user_name = sip_proxy_user_name;
			to.sip_proxy_password = sip_proxy_password;
			to.sip_registrar = sip_registrar;
			to.sip_registrar_password = sip_registrar_password;
			to.sip_registrar_user_name = sip_registrar_user_name;
			to.sip_registrar_aor = sip_registrar_aor;

			to.sip_port_number = sip_port_number;
			to.sip_from_domain = sip_from_domain;
			to.sip_phone_number = sip_phone_number;
		}
		/// <summary>
		/// Joins every value into one string, one line each, and hashes that string, so equal
		/// settings give equal results. The line breaks keep "ab" plus "c" distinct from "a" plus
		/// "bc".
		/// </summary>
		public int total_hashcode()
		{
			StringBuilder sb = new StringBuilder();

			add_str_hashcode(sb, sip_remote_ip_address);
			add_str_hashcode(sb, sip_remote_serial_number);
			add_str_hashcode(sb, local_ip_address);
			add_str_hashcode(sb, sip_proxy);
			add_str_hashcode(sb, sip_proxy_user_name);
			add_str_hashcode(sb, sip_proxy_password);
			add_str_hashcode(sb, sip_registrar);
			add_str_hashcode(sb, sip_registrar_password);
			add_str_hashcode(sb, sip_registrar_user_name);
			add_str_hashcode(sb, sip_registrar_aor);
			
			// The port is written as decimal text, so a port of 5060 adds the line "5060".
			sb.AppendLine(sip_port_number.ToString());
			add_str_hashcode(sb, sip_from_domain);
			add_str_hashcode(sb, sip_phone_number);

			return sb.ToString().GetHashCode();
		}
		void add_str_hashcode(StringBuilder sb, String val)
		{
			// Null is written as an empty line, so a null property and an empty one hash alike.
			sb.AppendLine(val != null ? val : String.Empty);
		}
	}
	//______________________________________________________________________________
    public SIPUserControl()
	{
		InitializeComponent();
		// The tooltip can only be attached after InitializeComponent has created toolTip1.
		toolTip1.SetToolTip(RegistrarAORLabel, "Address of Record (also called \"AoR\"), e.g, \"name@domain\"");
   }
	//______________________________________________________________________________
	public void only_show_advanced()
	{
		// Also hides the hide link, so the user cannot return to the basic view from here.
		AdvancedPanel.Visible = doing_advanced_setup = true;
		HideAdvancedLinkLabel.Visible = BasicPanel.Visible = false;
	}
	//______________________________________________________________________________
	public enum GatewayAddressNext { AdvanceToGatewayDetect, AdvancePastGatewayDetect, NonAudioCodesAdvance, Failure };
	/// <summary>
	/// Decides the next setup step. Without AudioCodes support the gateway is tested at once. In
	/// basic mode the step follows the selected list entry. In advanced mode the entered proxy or
	/// gateway address is checked for blanks, and a local host skips detection.
	/// </summary>
	public GatewayAddressNext gateway_address_next(IWin32Window parent_window)
	{
		if ((VOIPFAX_SETUP.get_support() & VOIPFAX_SETUP.SUPPORT.AudioCodes) == 0)
		{
			// DoEvents lets the wait cursor appear before the test blocks the UI thread.
			Application.UseWaitCursor = true;
			Application.DoEvents();

			if (!test_sip_gateway())
				return GatewayAddressNext.Failure;

			return GatewayAddressNext.NonAudioCodesAdvance;
		}
		//..........................................................................
		if(!doing_advanced_setup)
		{
			// Stays Failure when the list is empty or the address assignment dialog is cancelled.
			GatewayAddressNext gan = GatewayAddressNext.Failure;
			if (BasicGatewayComboBox.Items.Count > 0)
			{
				VOIPFAX_DEVICE vfd = (VOIPFAX_DEVICE)BasicGatewayComboBox.SelectedItem;
				// A bootp_flag entry is the placeholder that the timer tick keeps at the end of
				// the list. Choosing it opens ACBootpDialog, which assigns an address before
				// detection can go on.
				if(!vfd.bootp_flag)
				{					
					// A local host has no remote device to detect, so the serial number is cleared
					// and detection is skipped.
					if (VoIPFaxSetupLib.is_local_host(vfd.IPAddress))
					{
						remote_serial_number = String.Empty;
						gan = GatewayAddressNext.AdvancePastGatewayDetect;
					}
					else
						gan = GatewayAddressNext.AdvanceToGatewayDetect;
				}
				else
				{
					using (ACBootpDialog form = new ACBootpDialog(Font))
					{
						if(form.ShowDialog(parent_window) == DialogResult.OK)
						{
							// Refreshes the list so the newly assigned device appears, then
							// selects it by address. If no entry matches, the previous selection
							// stays.
							update_basic_gateway_list();

							int idx = 0;
							foreach (VOIPFAX_DEVICE tmp_vfd in BasicGatewayComboBox.Items)
							{
								if(tmp_vfd.IPAddress == form.assigned_ip_address)
								{
									BasicGatewayComboBox.SelectedIndex = idx;
									break;
								}
								idx++;
							}

							gan = GatewayAddressNext.AdvanceToGatewayDetect;
						}
					}
				}
			}
			return gan;
		}
		//______________________________________________________________________
		if (advanced_proxy_checked())
		{
			if(ProxyAddressTextBox.Text.Trim() == String.Empty)
			{
				VoIPFaxSetupLib.vfs.show_error(this, INVALID_PROXY_NAME);
				ProxyAddressTextBox.Focus();
				return GatewayAddressNext.Failure;
			}
			remote_serial_number = String.Empty;
			return GatewayAddressNext.AdvancePastGatewayDetect;
		}
		//..........................................................................
		string ip_address = GatewayAddressTextBox.Text.Trim();
		if(String.IsNullOrEmpty(ip_address))
		{
			VoIPFaxSetupLib.vfs.show_error(this, INVALID_GATEWAY_NAME);
			GatewayAddressTextBox.Focus();
			return GatewayAddressNext.Failure;
		}
		if (VoIPFaxSetupLib.is_local_host(ip_address))
		{
			remote_serial_number = String.Empty;
			return GatewayAddressNext.AdvancePastGatewayDetect;
		}
		return GatewayAddressNext.AdvanceToGatewayDetect;
	}
	//______________________________________________________________________
	public void init_adv_gateway_address_if_empty()
	{
		// Fills the box only when exactly one device was detected. With none or several, it stays
		// empty for the user.
		if (doing_advanced_setup && GatewayRadioButton.Checked &&
			String.IsNullOrEmpty(GatewayAddressTextBox.Text))
		{
			VOIPFAX_DEVICE [] arr_vfd = VOIPFAX_SETUP.get_detected_devices();
			if(arr_vfd.Length == 1)
				GatewayAddressTextBox.Text = arr_vfd[0].IPAddress;
		}
	}
	//______________________________________________________________________
	public string get_non_proxy_ip_address()
	{
		if (!doing_advanced_setup)
		{
			if (BasicGatewayComboBox.Items.Count > 0)
				return ((VOIPFAX_DEVICE)BasicGatewayComboBox.SelectedItem).IPAddress;
			return String.Empty;
		}
		if(GatewayRadioButton.Checked) 
			return GatewayAddressTextBox.Text.Trim();
		return null;
	}
	//______________________________________________________________________
	public bool test_sip_gateway()
	{
		bool ok = false;

		String ip_address = get_non_proxy_ip_address();

		remote_serial_number = String.Empty;
		// Proxy mode only checks for a blank proxy address; no network test runs.
		if(ip_address == null)
		{
			ip_address = ProxyAddressTextBox.Text.Trim();
			if(ip_address == String.Empty)
			{
				VoIPFaxSetupLib.vfs.show_error(this, INVALID_PROXY_NAME);
				ProxyAddressTextBox.Focus();
				return false;
			}
			else ok = true;
		}
		else
		{
			// When this flag is set, the test is skipped and reported as passed.
			if (VoIPFaxSetupLib.vfs.skip_sip_options_test)
				return true;

			//..................................................................
			BasicGatewayComboBox.Enabled =  GatewayAddressTextBox.Enabled = false;
			string detected_address;
			// A local host passes without testing and an empty address shows an error. Anything
			// else goes to test_sip_host, and the address it detects is written back into the
			// advanced text box, even from basic mode.
			if (VoIPFaxSetupLib.is_local_host(ip_address))
				ok = true;
			else if(ip_address == String.Empty)
			{
				VoIPFaxSetupLib.vfs.show_error(this, INVALID_GATEWAY_NAME);
				if(doing_advanced_setup) GatewayAddressTextBox.Focus();
			}
			else if(VoIPFaxSetupLib.test_sip_host(this, ip_address, out detected_address))
			{
				if(detected_address != String.Empty)
					GatewayAddressTextBox.Text = detected_address;
				ok = true;
			}
			BasicGatewayComboBox.Enabled =  GatewayAddressTextBox.Enabled = true;
		}
		return ok;
	}
	//______________________________________________________________________
	public void copy_to_storage(SIPUserControl.SIP_STORAGE ss)
	{
		String ip_address, sip_proxy, sip_registrar;

		// In gateway mode the proxy and registrar addresses are stored empty and the stored
		// credentials are left as they were. In proxy mode the remote address is stored empty and
		// all the credentials are written.
		if(! advanced_proxy_checked())
		{
			ip_address = get_non_proxy_ip_address();
			sip_proxy = sip_registrar = String.Empty;
		}
		else
		{
			ip_address = String.Empty;

			sip_proxy = ProxyAddressTextBox.Text;
			sip_registrar = RegistrarAddressTextBox.Text;

			ss.sip_proxy_password = ProxyPasswordTextBox.Text;
			ss.sip_proxy_user_name = ProxyUserNameTextBox.Text;
			ss.sip_registrar_password = RegistrarPasswordTextBox.Text;
			ss.sip_registrar_user_name = RegistrarUserNameTextBox.Text;
			ss.sip_registrar_aor = RegistrarAORTextBox.Text;
		}
		ss.sip_remote_ip_address = ip_address;
		ss.sip_remote_serial_number = remote_serial_number;
		ss.sip_proxy = sip_proxy;
		ss.sip_registrar = sip_registrar;
		ss.local_ip_address = local_ip_address;
	}
	//______________________________________________________________________
	public void copy_to_storage_2(SIPUserControl.SIP_STORAGE_2 ss2)
	{
		// The shared fields go first through copy_to_storage; only the three extra values are
		// added here.
		copy_to_storage(ss2);
		ss2.sip_port_number		= sip_port_number;
		ss2.sip_from_domain		= sip_from_domain;
		ss2.sip_phone_number	= sip_phone_number;
	}
	//______________________________________________________________________
	bool advanced_proxy_checked()
	{
		// Proxy mode exists only in the advanced view with the gateway radio unchecked; basic mode
		// always counts as direct.
		return doing_advanced_setup && !GatewayRadioButton.Checked;
	}
	//______________________________________________________________________
	public bool advanced_proxy_or_localhost_selected()
	{
		if(advanced_proxy_checked())
			return true;
		return VoIPFaxSetupLib.is_local_host(get_non_proxy_ip_address());
	}
	//______________________________________________________________________
	public void copy_from_storage(SIPUserControl.SIP_STORAGE ss)
	{
		GatewayAddressTextBox.Text = ss.sip_remote_ip_address;
		remote_serial_number	= ss.sip_remote_serial_number;

		ProxyAddressTextBox.Text = ss.sip_proxy;

		ProxyPasswordTextBox.Text = ss.sip_proxy_password;
		ProxyUserNameTextBox.Text = ss.sip_proxy_user_name;
		RegistrarAddressTextBox.Text = ss.sip_registrar;
		RegistrarPasswordTextBox.Text = ss.sip_registrar_password;
		RegistrarUserNameTextBox.Text = ss.sip_registrar_user_name;
		RegistrarAORTextBox.Text = ss.sip_registrar_aor;

		// Direct mode is chosen when a gateway address is stored or no proxy is stored. For
		// example, gateway "" with proxy "p" selects proxy mode, and gateway "g" with proxy "p"
		// selects direct mode.
		if(GatewayAddressTextBox.Text != String.Empty || ProxyAddressTextBox.Text == String.Empty)
			GatewayRadioButton.Checked = true;
		else ProxyRadioButton.Checked = true;

		// Matching values, all empty included, check the box. This method never unchecks it, so an
		// earlier check survives.
		if( ProxyAddressTextBox.Text == RegistrarAddressTextBox.Text && 
			ProxyPasswordTextBox.Text == RegistrarPasswordTextBox.Text &&
			ProxyUserNameTextBox.Text == RegistrarUserNameTextBox.Text)
		{
			SameLogonAsProxyCheckBox.Checked = true;
		}
		local_ip_address = ss.local_ip_address;
	}
	//______________________________________________________________________
	public void copy_from_storage_2(SIPUserControl.SIP_STORAGE_2 ss2)
	{
		// Set before the shared copy, so any later More Settings click edits the extended values.
		detected_settings_2_being_used = true;
		copy_from_storage(ss2);
		sip_port_number		= ss2.sip_port_number;
		sip_from_domain		= ss2.sip_from_domain;
		sip_phone_number	= ss2.sip_phone_number;
	}
	//______________________________________________________________________
	public bool is_properties_config_ok_to_test()
	{
		// Outside proxy mode this checks the advanced gateway text box, even while the basic view
		// is shown.
		if (advanced_proxy_checked())
		{
			if(ProxyAddressTextBox.Text.Trim() == String.Empty)
			{
				VoIPFaxSetupLib.vfs.show_error(this, INVALID_PROXY_NAME);
				ProxyAddressTextBox.Focus();
				return false;
			}
		}
		else if(GatewayAddressTextBox.Text.Trim() == String.Empty)
		{
			VoIPFaxSetupLib.vfs.show_error(this, INVALID_GATEWAY_NAME);
			GatewayAddressTextBox.Focus();
			return false;
		}
		return true;
	}
	//______________________________________________________________________
	void BrowseButton_Click(object sender, System.EventArgs e)
	{
		// If browsing cannot start, the button stays disabled for the life of this control.
		if (!VOIPFAX_SETUP.start_voipfax_browse())
		{
			BrowseButton.Enabled = false;
			return;
		}
		BrowseT38Gateway form = new BrowseT38Gateway(Font);
		if(form.ShowDialog(this) == DialogResult.OK)
		{
			GatewayAddressTextBox.Text = form.selected_ip_address;
		}
	}
	//______________________________________________________________________
	void common_RadioButton_CheckedChanged(object sender, System.EventArgs e)
	{
		// Both radio buttons share this handler, so one switch runs it twice. Each run sets the
		// same enabled states from GatewayRadioButton alone.
		if(GatewayRadioButton.Checked) {
			GatewayAddressLabel.Enabled = 
			GatewayAddressTextBox.Enabled = 
			BrowseButton.Enabled = true;

			ProxyAddressTextBox.Enabled = 
			ProxyUserNameLabel.Enabled = 
			ProxyUserNameTextBox.Enabled = 
			ProxyAddressLabel.Enabled = 
			ProxyPasswordLabel.Enabled = 
			ProxyPasswordTextBox.Enabled =  false;
			
			RegistrarPanel.Enabled = false;
		}
		else 
		{
			GatewayAddressLabel.Enabled = 
			GatewayAddressTextBox.Enabled =
			BrowseButton.Enabled = false;

			ProxyAddressTextBox.Enabled = 
			ProxyUserNameLabel.Enabled = 
			ProxyUserNameTextBox.Enabled = 
			ProxyAddressLabel.Enabled = 
			ProxyPasswordLabel.Enabled = 
			ProxyPasswordTextBox.Enabled = true;

			RegistrarPanel.Enabled = true;
		}
	}
	//______________________________________________________________________
	void SameLogonAsProxyCheckBox_CheckedChanged(object sender, System.EventArgs e)
	{
		// Hides the registrar address and logon fields while they mirror the proxy, and copies the
		// proxy values in at once when checked.
		RegistrarTopPanel.Visible = !SameLogonAsProxyCheckBox.Checked;
		if(SameLogonAsProxyCheckBox.Checked) 
			common_proxy_TextBox_TextChanged(null, null);
	}
	//______________________________________________________________________
	void common_proxy_TextBox_TextChanged(object sender, System.EventArgs e)
	{
		// Copies the address, user name and password from the proxy fields. The AOR is never
		// mirrored.
		if(SameLogonAsProxyCheckBox.Checked)
		{
			RegistrarAddressTextBox.Text = ProxyAddressTextBox.Text;
			RegistrarUserNameTextBox.Text = ProxyUserNameTextBox.Text;
			RegistrarPasswordTextBox.Text = ProxyPasswordTextBox.Text;
		}
	}
	//______________________________________________________________________
	public void ShowAdvancedLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
	{
		// Carries the basic selection into the advanced gateway box before switching views.
		if(BasicGatewayComboBox.Items.Count > 0)
			GatewayAddressTextBox.Text = 
				((VOIPFAX_DEVICE)BasicGatewayComboBox.SelectedItem).IPAddress;
		AdvancedPanel.Visible = doing_advanced_setup = true;
		BasicPanel.Visible = false;
	}
	//______________________________________________________________________
	public void add_gateway_to_basic_list_and_select(String gateway_address)
	{
		// Selects an existing entry with the same address. Otherwise it inserts a new entry marked
		// "*USER*" just before a trailing bootp placeholder. For example, [A, B, bootp] gets the
		// new entry at index 2, and [A, B] gets it at index 2, the end.
		int idx = 0;
		foreach(VOIPFAX_DEVICE vfd in BasicGatewayComboBox.Items)
		{
			if (vfd.IPAddress == gateway_address)
			{
				BasicGatewayComboBox.SelectedIndex = idx;
				return;
			}
			idx++;
		}
		VOIPFAX_DEVICE new_vfd = new VOIPFAX_DEVICE();

		new_vfd.Capabilities = "*USER*"; // use a marker so all user entered gateways can be removed
		new_vfd.IPAddress = gateway_address;
		int pos;
		if(BasicGatewayComboBox.Items.Count == 0)
		{
			pos = 0;
		}
		else
		{
			pos = BasicGatewayComboBox.Items.Count - 1;
			if(!((VOIPFAX_DEVICE)BasicGatewayComboBox.Items[pos]).bootp_flag)
				pos++;
		}
		BasicGatewayComboBox.Items.Insert(pos, new_vfd);
		BasicGatewayComboBox.SelectedIndex = pos;
	}
	//______________________________________________________________________
	void HideAdvancedLinkLabel_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
	{

		// Leaving the advanced view drops proxy mode, so the user must confirm and the gateway
		// radio is forced back on.
		if(ProxyRadioButton.Checked)
		{
			if(MessageBox.Show(this,"Hiding advanced settings will disable SIP proxy settings and return to a direct gateway connection.\r\n\r\nContinue?",
				"Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
				return;
			GatewayRadioButton.Checked = true;
		}



		// Removes at most one user-entered entry. Stopping at the first match also ends the loop
		// before the changed collection is enumerated again.
		foreach(VOIPFAX_DEVICE vfd in BasicGatewayComboBox.Items)
		{
			if (vfd.Capabilities == "*USER*")
			{
				BasicGatewayComboBox.Items.Remove(vfd);
				break;
			}
		}
		// Re-adds the advanced gateway address so that the basic list shows and selects it.
		string ip_address = GatewayAddressTextBox.Text.Trim();
		if(ip_address != String.Empty)
			add_gateway_to_basic_list_and_select(ip_address);
		BasicPanel.Visible = true;
		AdvancedPanel.Visible = doing_advanced_setup = false;
	}
	//______________________________________________________________________
	public void update_basic_gateway_list()
	{
		// Runs the same merge as a timer tick, synchronously.
		UpdateBasicGatewayListTimer_Tick(null, null);
	}
	//______________________________________________________________________
	void UpdateBasicGatewayListTimer_Tick(object sender, System.EventArgs e)
	{
		// Merges the detected devices into the list, matching by IPAddress. Entries flagged
		// updated_info are replaced in place, and new devices are appended; the first item ever
		// added gets selected.
		foreach (VOIPFAX_DEVICE tmp_vfd in VOIPFAX_SETUP.get_detected_devices())
		{
			bool found = false;
			int idx = 0;
			foreach(VOIPFAX_DEVICE vfd in BasicGatewayComboBox.Items)
			{
				if(vfd.IPAddress == tmp_vfd.IPAddress)
				{
					found = true;
					break;
				}
				idx++;
			}
			if (found)
			{
				if (tmp_vfd.updated_info)
				{
					tmp_vfd.updated_info = false;

					// Removing the selected item changes SelectedIndex, so it is saved and
					// restored around the replacement.
					int idx2 = BasicGatewayComboBox.SelectedIndex;
					BasicGatewayComboBox.Items.RemoveAt(idx);
					BasicGatewayComboBox.Items.Insert(idx, tmp_vfd);
					BasicGatewayComboBox.SelectedIndex = idx2;
				}
				continue;
			}

			if(BasicGatewayComboBox.Items.Add(tmp_vfd) == 0)
				BasicGatewayComboBox.SelectedIndex = 0;
		}

		// While ac_browse is set, exactly one bootp placeholder is kept as the last item. The loop
		// counts from 1, and a placeholder already at Count stops it with int.MaxValue. An earlier
		// placeholder is removed and a new one appended, and the same happens when none exists,
		// because the loop then ends with idx at Count + 1.
		if (VOIPFAX_SETUP.ac_browse != null)
		{
			bool is_sel = false;
			int idx = 1;
			foreach (VOIPFAX_DEVICE tmp_vfd in BasicGatewayComboBox.Items)
			{
				if (tmp_vfd.bootp_flag)
				{
					if (idx == BasicGatewayComboBox.Items.Count)
					{
						idx = int.MaxValue;
						break;
					}
					else if (idx == BasicGatewayComboBox.SelectedIndex + 1)
						is_sel = true;

					BasicGatewayComboBox.Items.Remove(tmp_vfd);
					break;
				}
				idx++;
			}
			if (idx != int.MaxValue)
			{
				VOIPFAX_DEVICE new_vfd = new VOIPFAX_DEVICE();
				new_vfd.bootp_flag = true;
				if (BasicGatewayComboBox.Items.Add(new_vfd) == 0 || is_sel)
					BasicGatewayComboBox.SelectedIndex = 0;
			}
		}
	}
	//______________________________________________________________________
	void SIPUserControl_Enter(object sender, System.EventArgs e)
	{
		// Entering the control in basic mode resets the radio to direct gateway, then refreshes
		// the detected list.
		if(! doing_advanced_setup)
			GatewayRadioButton.Checked = true;

		update_basic_gateway_list();
	}
	//______________________________________________________________________
	void BasicGatewayComboBox_TextChanged(object sender, System.EventArgs e)
	{
		// The tooltip shows the full text only when it is wider than the box minus a scroll bar
		// width; otherwise it is cleared.
		using(Graphics g = BasicGatewayComboBox.CreateGraphics())
		{
			String tool_tip_text = String.Empty;
			if(g.MeasureString(BasicGatewayComboBox.Text, BasicGatewayComboBox.Font).Width >
				BasicGatewayComboBox.ClientRectangle.Width - SystemInformation.VerticalScrollBarWidth)
				tool_tip_text = BasicGatewayComboBox.Text;
			toolTip1.SetToolTip(BasicGatewayComboBox, tool_tip_text);
		}
	}
	//______________________________________________________________________
	void MoreSettingsButton_Click(object sender, System.EventArgs e)
	{
		// The control is disabled while the modal dialog is open and re-enabled afterwards,
		// whatever the dialog result.
		Enabled = false;
		if(! detected_settings_2_being_used)
		{
			using (SIPMoreSettingsDialog form = new SIPMoreSettingsDialog(Font))
			{
				form.local_ip_address	= local_ip_address;
				if(form.ShowDialog(this) == DialogResult.OK)
				{
					local_ip_address = form.local_ip_address;
				}
			}
		}
		else
		{	
			using (SIPMoreSettings_2_Dialog form = new SIPMoreSettings_2_Dialog(Font))
			{
				form.local_ip_address	= local_ip_address;
				form.local_port_number	= sip_port_number;
				form.sip_from_domain	= sip_from_domain;
				form.sip_phone_number	= sip_phone_number;
				if(form.ShowDialog(this) == DialogResult.OK)
				{
					local_ip_address = form.local_ip_address;
					sip_port_number	 = form.local_port_number;
					sip_from_domain	 = form.sip_from_domain;
					sip_phone_number = form.sip_phone_number;
				}
			}
		}
		Enabled = true;
	}
	//______________________________________________________________________
	protected override void Dispose(bool disposing)
	{
		// Disposing components releases the timer and the tooltip created in InitializeComponent.
		if(disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}
	//______________________________________________________________________
	void InitializeComponent()
	{
		components = new Container();
		ProxyAddressTextBox = new TextBox();
		ProxyUserNameLabel = new Label();
		GatewayAddressTextBox = new TextBox();
		ProxyUserNameTextBox = new TextBox();
		GatewayAddressLabel = new Label();
		ProxyAddressLabel = new Label();
		ProxyPasswordLabel = new Label();
		BrowseButton = new Button();
		ProxyPasswordTextBox = new TextBox();
		ProxyRadioButton = new RadioButton();
		GatewayRadioButton = new RadioButton();
		SameLogonAsProxyCheckBox = new CheckBox();
		RegistrarAddressTextBox = new TextBox();
		label13 = new Label();
		RegistrarAORTextBox = new TextBox();
		RegistrarAORLabel = new Label();
		RegistrarPasswordTextBox = new TextBox();
		label11 = new Label();
		RegistrarUserNameTextBox = new TextBox();
		label10 = new Label();
		label5 = new Label();
		RegistrarPanel = new Panel();
		RegistrarBackPanel = new Panel();
		RegistrarFillPanel = new Panel();
		RegistrarTopPanel = new Panel();
		AdvancedPanel = new Panel();
		MoreSettingsButton = new Button();
		HideAdvancedLinkLabel = new LinkLabel();
		BasicPanel = new Panel();
		BasicGatewayComboBox = new ComboBox();
		label2 = new Label();
		ShowAdvancedLinkLabel = new LinkLabel();
		UpdateBasicGatewayListTimer = new Timer(components);
		toolTip1 = new ToolTip(components);
		RegistrarPanel.SuspendLayout();
		RegistrarBackPanel.SuspendLayout();
		RegistrarFillPanel.SuspendLayout();
		RegistrarTopPanel.SuspendLayout();
		AdvancedPanel.SuspendLayout();
		BasicPanel.SuspendLayout();
		SuspendLayout();
		//
		// ProxyAddressTextBox
		//
		ProxyAddressTextBox.Location = new Point(150, 126);
		ProxyAddressTextBox.Name = "ProxyAddressTextBox";
		ProxyAddressTextBox.Size = new Size(264, 25);
		ProxyAddressTextBox.TabIndex = 7;
		ProxyAddressTextBox.TextChanged += new EventHandler(common_proxy_TextBox_TextChanged);
		//
		// ProxyUserNameLabel
		//
		ProxyUserNameLabel.Location = new Point(32, 158);
		ProxyUserNameLabel.Name = "ProxyUserNameLabel";
		ProxyUserNameLabel.Size = new Size(109, 19);
		ProxyUserNameLabel.TabIndex = 8;
		ProxyUserNameLabel.Text = "User name:";
		ProxyUserNameLabel.TextAlign = ContentAlignment.TopRight;
		ProxyUserNameLabel.UseCompatibleTextRendering = true;
		//
		// GatewayAddressTextBox
		//
		GatewayAddressTextBox.Location = new Point(150, 58);
		GatewayAddressTextBox.Name = "GatewayAddressTextBox";
		GatewayAddressTextBox.Size = new Size(264, 25);
		GatewayAddressTextBox.TabIndex = 3;
		//
		// ProxyUserNameTextBox
		//
		ProxyUserNameTextBox.Location = new Point(150, 156);
		ProxyUserNameTextBox.Name = "ProxyUserNameTextBox";
		ProxyUserNameTextBox.Size = new Size(264, 25);
		ProxyUserNameTextBox.TabIndex = 9;
		ProxyUserNameTextBox.TextChanged += new EventHandler(common_proxy_TextBox_TextChanged);
		//
		// GatewayAddressLabel
		//
		GatewayAddressLabel.Location = new Point(41, 60);
		GatewayAddressLabel.Name = "GatewayAddressLabel";
		GatewayAddressLabel.Size = new Size(100, 19);
		GatewayAddressLabel.TabIndex = 2;
		GatewayAddressLabel.Text = "Gateway:";
		GatewayAddressLabel.TextAlign = ContentAlignment.TopRight;
		GatewayAddressLabel.UseCompatibleTextRendering = true;
		//
		// ProxyAddressLabel
		//
		ProxyAddressLabel.Location = new Point(60, 128);
		ProxyAddressLabel.Name = "ProxyAddressLabel";
		ProxyAddressLabel.Size = new Size(81, 19);
		ProxyAddressLabel.TabIndex = 6;
		ProxyAddressLabel.Text = "Proxy:";
		ProxyAddressLabel.TextAlign = ContentAlignment.TopRight;
		ProxyAddressLabel.UseCompatibleTextRendering = true;
		//
		// ProxyPasswordLabel
		//
		ProxyPasswordLabel.Location = new Point(41, 189);
		ProxyPasswordLabel.Name = "ProxyPasswordLabel";
		ProxyPasswordLabel.Size = new Size(100, 19);
		ProxyPasswordLabel.TabIndex = 10;
		ProxyPasswordLabel.Text = "Password:";
		ProxyPasswordLabel.TextAlign = ContentAlignment.TopRight;
		ProxyPasswordLabel.UseCompatibleTextRendering = true;
		//
		// BrowseButton
		//
		BrowseButton.Location = new Point(426, 57);
		BrowseButton.Name = "BrowseButton";
		BrowseButton.Size = new Size(85, 25);
		BrowseButton.TabIndex = 4;
		BrowseButton.Text = "Browse...";
		BrowseButton.UseCompatibleTextRendering = true;
		BrowseButton.UseVisualStyleBackColor = true;
		BrowseButton.Click += new EventHandler(BrowseButton_Click);
		//
		// ProxyPasswordTextBox
		//
		ProxyPasswordTextBox.Location = new Point(150, 187);
		ProxyPasswordTextBox.Name = "ProxyPasswordTextBox";
		ProxyPasswordTextBox.Size = new Size(264, 25);
		ProxyPasswordTextBox.TabIndex = 11;
		ProxyPasswordTextBox.UseSystemPasswordChar = true;
		ProxyPasswordTextBox.TextChanged += new EventHandler(common_proxy_TextBox_TextChanged);
		//
		// ProxyRadioButton
		//
		ProxyRadioButton.AutoSize = true;
		ProxyRadioButton.Location = new Point(21, 98);
		ProxyRadioButton.Name = "ProxyRadioButton";
		ProxyRadioButton.Size = new Size(222, 21);
		ProxyRadioButton.TabIndex = 5;
		ProxyRadioButton.TabStop = true;
		ProxyRadioButton.Text = "Through this SIP proxy/server:";
		ProxyRadioButton.UseVisualStyleBackColor = true;
		ProxyRadioButton.CheckedChanged += new EventHandler(common_RadioButton_CheckedChanged);
		//
		// GatewayRadioButton
		//
		GatewayRadioButton.AutoSize = true;
		GatewayRadioButton.Location = new Point(21, 30);
		GatewayRadioButton.Name = "GatewayRadioButton";
		GatewayRadioButton.Size = new Size(415, 21);
		GatewayRadioButton.TabIndex = 1;
		GatewayRadioButton.TabStop = true;
		GatewayRadioButton.Text = "Direct to this VoIP gateway (enter IP address or host name):";
		GatewayRadioButton.UseVisualStyleBackColor = true;
		GatewayRadioButton.CheckedChanged += new EventHandler(common_RadioButton_CheckedChanged);
		//
		// SameLogonAsProxyCheckBox
		//
		SameLogonAsProxyCheckBox.AutoSize = true;
		SameLogonAsProxyCheckBox.BackColor = Color.Transparent;
		SameLogonAsProxyCheckBox.Location = new Point(30, 5);
		SameLogonAsProxyCheckBox.Name = "SameLogonAsProxyCheckBox";
		SameLogonAsProxyCheckBox.Size = new Size(319, 21);
		SameLogonAsProxyCheckBox.TabIndex = 0;
		SameLogonAsProxyCheckBox.Text = "SIP registrar logon same as SIP proxy/server";
		SameLogonAsProxyCheckBox.UseVisualStyleBackColor = true;
		SameLogonAsProxyCheckBox.CheckedChanged += new EventHandler(SameLogonAsProxyCheckBox_CheckedChanged);
		//
		// RegistrarAddressTextBox
		//
		RegistrarAddressTextBox.Location = new Point(136, 2);
		RegistrarAddressTextBox.Name = "RegistrarAddressTextBox";
		RegistrarAddressTextBox.Size = new Size(264, 25);
		RegistrarAddressTextBox.TabIndex = 2;
		//
		// label13
		//
		label13.Location = new Point(26, 4);
		label13.Name = "label13";
		label13.Size = new Size(104, 19);
		label13.TabIndex = 1;
		label13.Text = "Registrar:";
		label13.TextAlign = ContentAlignment.TopRight;
		label13.UseCompatibleTextRendering = true;
		//
		// RegistrarAORTextBox
		//
		RegistrarAORTextBox.Location = new Point(136, 2);
		RegistrarAORTextBox.Name = "RegistrarAORTextBox";
		RegistrarAORTextBox.Size = new Size(264, 25);
		RegistrarAORTextBox.TabIndex = 8;
		//
		// RegistrarAORLabel
		//
		RegistrarAORLabel.Font = new Font("Arial", 7.8F, FontStyle.Regular, GraphicsUnit.Point, 0);
		RegistrarAORLabel.Location = new Point(2, 4);
		RegistrarAORLabel.Name = "RegistrarAORLabel";
		RegistrarAORLabel.Size = new Size(128, 19);
		RegistrarAORLabel.TabIndex = 7;
		RegistrarAORLabel.Text = "Address of Record:";
		RegistrarAORLabel.TextAlign = ContentAlignment.TopRight;
		RegistrarAORLabel.UseCompatibleTextRendering = true;
		//
		// RegistrarPasswordTextBox
		//
		RegistrarPasswordTextBox.Location = new Point(136, 62);
		RegistrarPasswordTextBox.Name = "RegistrarPasswordTextBox";
		RegistrarPasswordTextBox.Size = new Size(264, 25);
		RegistrarPasswordTextBox.TabIndex = 6;
		RegistrarPasswordTextBox.UseSystemPasswordChar = true;
		//
		// label11
		//
		label11.Location = new Point(26, 64);
		label11.Name = "label11";
		label11.Size = new Size(103, 19);
		label11.TabIndex = 5;
		label11.Text = "Password:";
		label11.TextAlign = ContentAlignment.TopRight;
		label11.UseCompatibleTextRendering = true;
		//
		// RegistrarUserNameTextBox
		//
		RegistrarUserNameTextBox.Location = new Point(136, 32);
		RegistrarUserNameTextBox.Name = "RegistrarUserNameTextBox";
		RegistrarUserNameTextBox.Size = new Size(264, 25);
		RegistrarUserNameTextBox.TabIndex = 4;
		//
		// label10
		//
		label10.Location = new Point(26, 34);
		label10.Name = "label10";
		label10.Size = new Size(104, 19);
		label10.TabIndex = 3;
		label10.Text = "User name:";
		label10.TextAlign = ContentAlignment.TopRight;
		label10.UseCompatibleTextRendering = true;
		//
		// label5
		//
		label5.AutoSize = true;
		label5.Location = new Point(1, 2);
		label5.Name = "label5";
		label5.Size = new Size(460, 17);
		label5.TabIndex = 0;
		label5.Text = "Specify how you will use a VoIP gateway for faxing from this computer";
		//
		// RegistrarPanel
		//
		RegistrarPanel.Controls.Add(RegistrarBackPanel);
		RegistrarPanel.Controls.Add(SameLogonAsProxyCheckBox);
		RegistrarPanel.Location = new Point(14, 217);
		RegistrarPanel.Name = "RegistrarPanel";
		RegistrarPanel.Size = new Size(432, 151);
		RegistrarPanel.TabIndex = 13;
		//
		// RegistrarBackPanel
		//
		RegistrarBackPanel.Controls.Add(RegistrarFillPanel);
		RegistrarBackPanel.Controls.Add(RegistrarTopPanel);
		RegistrarBackPanel.Location = new Point(0, 27);
		RegistrarBackPanel.Name = "RegistrarBackPanel";
		RegistrarBackPanel.Size = new Size(412, 124);
		RegistrarBackPanel.TabIndex = 10;
		//
		// RegistrarFillPanel
		//
		RegistrarFillPanel.Controls.Add(RegistrarAORTextBox);
		RegistrarFillPanel.Controls.Add(RegistrarAORLabel);
		RegistrarFillPanel.Dock = DockStyle.Fill;
		RegistrarFillPanel.Location = new Point(0, 90);
		RegistrarFillPanel.Name = "RegistrarFillPanel";
		RegistrarFillPanel.Size = new Size(412, 34);
		RegistrarFillPanel.TabIndex = 1;
		//
		// RegistrarTopPanel
		//
		RegistrarTopPanel.Controls.Add(RegistrarAddressTextBox);
		RegistrarTopPanel.Controls.Add(RegistrarPasswordTextBox);
		RegistrarTopPanel.Controls.Add(label13);
		RegistrarTopPanel.Controls.Add(label11);
		RegistrarTopPanel.Controls.Add(RegistrarUserNameTextBox);
		RegistrarTopPanel.Controls.Add(label10);
		RegistrarTopPanel.Dock = DockStyle.Top;
		RegistrarTopPanel.Location = new Point(0, 0);
		RegistrarTopPanel.Name = "RegistrarTopPanel";
		RegistrarTopPanel.Size = new Size(412, 90);
		RegistrarTopPanel.TabIndex = 0;
		//
		// AdvancedPanel
		//
		AdvancedPanel.Controls.Add(MoreSettingsButton);
		AdvancedPanel.Controls.Add(HideAdvancedLinkLabel);
		AdvancedPanel.Controls.Add(label5);
		AdvancedPanel.Controls.Add(RegistrarPanel);
		AdvancedPanel.Controls.Add(GatewayRadioButton);
		AdvancedPanel.Controls.Add(ProxyAddressTextBox);
		AdvancedPanel.Controls.Add(ProxyRadioButton);
		AdvancedPanel.Controls.Add(ProxyUserNameLabel);
		AdvancedPanel.Controls.Add(ProxyPasswordTextBox);
		AdvancedPanel.Controls.Add(GatewayAddressTextBox);
		AdvancedPanel.Controls.Add(BrowseButton);
		AdvancedPanel.Controls.Add(ProxyUserNameTextBox);
		AdvancedPanel.Controls.Add(ProxyPasswordLabel);
		AdvancedPanel.Controls.Add(GatewayAddressLabel);
		AdvancedPanel.Controls.Add(ProxyAddressLabel);
		AdvancedPanel.Dock = DockStyle.Fill;
		AdvancedPanel.Location = new Point(0, 0);
		AdvancedPanel.Margin = new Padding(0);
		AdvancedPanel.Name = "AdvancedPanel";
		AdvancedPanel.Size = new Size(528, 398);
		AdvancedPanel.TabIndex = 14;
		AdvancedPanel.Visible = false;
		//
		// MoreSettingsButton
		//
		MoreSettingsButton.Location = new Point(21, 371);
		MoreSettingsButton.Name = "MoreSettingsButton";
		MoreSettingsButton.Size = new Size(133, 26);
		MoreSettingsButton.TabIndex = 15;
		MoreSettingsButton.Text = "More Settings...";
		MoreSettingsButton.UseCompatibleTextRendering = true;
		MoreSettingsButton.UseVisualStyleBackColor = true;
		MoreSettingsButton.Click += new EventHandler(MoreSettingsButton_Click);
		//
		// HideAdvancedLinkLabel
		//
		HideAdvancedLinkLabel.AutoSize = true;
		HideAdvancedLinkLabel.Location = new Point(367, 376);
		HideAdvancedLinkLabel.Name = "HideAdvancedLinkLabel";
		HideAdvancedLinkLabel.Size = new Size(159, 17);
		HideAdvancedLinkLabel.TabIndex = 14;
		HideAdvancedLinkLabel.TabStop = true;
		HideAdvancedLinkLabel.Text = "Hide advanced settings";
		HideAdvancedLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(HideAdvancedLinkLabel_LinkClicked);
		//
		// BasicPanel
		//
		BasicPanel.Controls.Add(BasicGatewayComboBox);
		BasicPanel.Controls.Add(label2);
		BasicPanel.Controls.Add(ShowAdvancedLinkLabel);
		BasicPanel.Dock = DockStyle.Fill;
		BasicPanel.Location = new Point(0, 0);
		BasicPanel.Margin = new Padding(0);
		BasicPanel.Name = "BasicPanel";
		BasicPanel.Size = new Size(528, 398);
		BasicPanel.TabIndex = 15;
		//
		// BasicGatewayComboBox
		//
		BasicGatewayComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
		BasicGatewayComboBox.FormattingEnabled = true;
		BasicGatewayComboBox.Location = new Point(62, 98);
		BasicGatewayComboBox.Name = "BasicGatewayComboBox";
		BasicGatewayComboBox.Size = new Size(408, 25);
		BasicGatewayComboBox.TabIndex = 2;
		BasicGatewayComboBox.TextChanged += new EventHandler(BasicGatewayComboBox_TextChanged);
		//
		// label2
		//
		label2.AutoSize = true;
		label2.Location = new Point(59, 78);
		label2.Name = "label2";
		label2.Size = new Size(366, 17);
		label2.TabIndex = 1;
		label2.Text = "Select the VoIP gateway that you want to use for faxing:";
		//
		// ShowAdvancedLinkLabel
		//
		ShowAdvancedLinkLabel.AutoSize = true;
		ShowAdvancedLinkLabel.Location = new Point(300, 155);
		ShowAdvancedLinkLabel.Name = "ShowAdvancedLinkLabel";
		ShowAdvancedLinkLabel.Size = new Size(170, 17);
		ShowAdvancedLinkLabel.TabIndex = 0;
		ShowAdvancedLinkLabel.TabStop = true;
		ShowAdvancedLinkLabel.Text = "Show Advanced Settings";
		ShowAdvancedLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(ShowAdvancedLinkLabel_LinkClicked);
		//
		// UpdateBasicGatewayListTimer
		//
		UpdateBasicGatewayListTimer.Interval = 5000;
		UpdateBasicGatewayListTimer.Tick += new EventHandler(UpdateBasicGatewayListTimer_Tick);
		//
		// toolTip1
		//
		toolTip1.ShowAlways = true;
		//
		// SIPUserControl
		//
		AutoScaleDimensions = new SizeF(8F, 17F);
		AutoScaleMode = AutoScaleMode.Font;
		Controls.Add(AdvancedPanel);
		Controls.Add(BasicPanel);
		Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
		Margin = new Padding(0);
		Name = "SIPUserControl";
		Size = new Size(528, 398);
		Enter += new EventHandler(SIPUserControl_Enter);
		RegistrarPanel.ResumeLayout(false);
		RegistrarPanel.PerformLayout();
		RegistrarBackPanel.ResumeLayout(false);
		RegistrarFillPanel.ResumeLayout(false);
		RegistrarFillPanel.PerformLayout();
		RegistrarTopPanel.ResumeLayout(false);
		RegistrarTopPanel.PerformLayout();
		AdvancedPanel.ResumeLayout(false);
		AdvancedPanel.PerformLayout();
		BasicPanel.ResumeLayout(false);
		BasicPanel.PerformLayout();
		ResumeLayout(false);
	}
}
}
