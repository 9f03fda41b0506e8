/*
 * Shows a modal dialog for editing the fax service's connection settings and product key, then
 * saves them while the service is unloaded and reloaded. The constructor picks one of three setup
 * panels by Program.setup_mode, fills it from Program.drivers_cfg or, in connection-test mode,
 * from the supplied test parameters, and hosts it on the Connection tab. Edits stay in that panel,
 * in advanced_settings_xml and in new_license_key until Save. MyOKButton_Click validates and may
 * run test calls, then hands save_config_callback to UnloadReload, which writes everything back
 * into Program.drivers_cfg.
 */
namespace TalriVia {
	using System;
	using System.Xml;
	using System.IO;
	using System.Drawing;
	using System.Text;
	using System.Diagnostics;
	using System.ComponentModel;
	using System.Windows.Forms;
	internal partial class FaxProperties : Form {
		bool EVVITOR = false;
		/// <summary>
		/// Registry config returned by the Advanced Setup dialog. It stays null until that dialog
		/// is accepted; once set, save_config_callback loads it into drivers_cfg before the panel
		/// values are copied over it.
		/// </summary>
		public XmlDocument advanced_settings_xml = null;
		SIPUserControl sip_uc;
		ClientUserControl client_uc;
		NSUserControl ns_uc;
		/// <summary>
		/// Set by the Update button only when the chosen key differs from the stored one, so saving
		/// overwrites license_key only on a real change.
		/// </summary>
		string new_license_key = null;
		/// <summary>
		/// Non-null only when the dialog is opened through fax_connection_test_properties; that
		/// switches the dialog into test mode.
		/// </summary>
		FAX_CONNECTION_TEST.PARAMS fax_connection_test_parms;
		[System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily")]
		public FaxProperties (FAX_CONNECTION_TEST.PARAMS fax_connection_test_parms) {
			this.fax_connection_test_parms = fax_connection_test_parms;
			InitializeComponent ();
			// Reloads the configuration from storage once the setup wizard has completed, so the
			// panels start from saved values.
			if (Program.program_cfg.wizard_is_complete) Program.load_configs (true);
			// EVVITOR is set when the manufacturer-gateway string contains this name, and it locks
			// the proxy and gateway choices below.
			if (Program.strings[FaxServiceConfig_Strings.When_Installed_as_Manufacturer_Gateway].IndexOf ("SelteTra",
				StringComparison.InvariantCultureIgnoreCase) >= 0) {
				EVVITOR = true;
			}
			// Exactly one of sip_uc, client_uc and ns_uc is created and the others stay null, so
			// later code must branch on setup_mode the same way.
			if (Program.setup_mode == SETUP_MODE.IPFax) {
				sip_uc = new SIPUserControl ();
				sip_uc.Name = "sip_uc";
				common_UserControl_init (sip_uc);
				SIPUserControl.SIP_STORAGE_2 sip_storage_2;
				if (fax_connection_test_parms == null) sip_storage_2 = IPFAX_CONFIG.new_IPFAX_CONFIG (Program.drivers_cfg);
				else {
					AdvancedSettingsButton.Visible = false;
					ConfigTabControl.TabPages.Remove (LICENSE_TAB);
					sip_storage_2 = fax_connection_test_parms.new_PARAMS_SIP_STORAGE_2 ();
				}
				sip_uc.copy_from_storage_2 (sip_storage_2);
				if (EVVITOR) {
					AdvancedSettingsButton.Visible = false;
					sip_uc.ProxyAddressTextBox.Enabled =
					sip_uc.ProxyRadioButton.Enabled =
					sip_uc.GatewayRadioButton.Enabled =
					sip_uc.SameLogonAsProxyCheckBox.Enabled =
					sip_uc.MoreSettingsButton.Enabled = false;
				}
				sip_uc.only_show_advanced ();
			} else if (Program.setup_mode == SETUP_MODE.PortServer) {
				client_uc = new ClientUserControl ();
				client_uc.Name = "client_uc";
				common_UserControl_init (client_uc);
				client_uc.copy_from_storage (Program.drivers_cfg);
			}
			else {
				ns_uc = new NSUserControl ();
				ns_uc.Name = "ns_uc";
				common_UserControl_init (ns_uc);
				ns_uc.copy_from_storage (Program.drivers_cfg);
				AdvancedSettingsButton.Visible = false;
				ConfigTabControl.TabPages.Remove (LICENSE_TAB);
			}
			// NetSat mode has already removed the license tab, so the key is shown only in the
			// other modes.
			if (Program.setup_mode != SETUP_MODE.NetSat) {
				show_license_key (Program.drivers_cfg.license_key);
				LicenseDialog.set_license_key_tb_width (LicenseTextBox);
			}
		}
		/// <summary>
		/// Puts the key in the text box and sets the info label. Program.convert_tiff yields an
		/// expiry date and the days remaining. A positive day count gives the time-limited message
		/// with that date. Zero days gives the "applied" message only when the key differs from the
		/// stored one. A false return leaves the label empty.
		/// </summary>
		void show_license_key (string key) {
			DateTime dateTime = DateTime.MinValue;
			uint days_remaining = 0;
			string license_info = String.Empty;
LicenseTextBox.Text = key;
			if (Program.convert_tiff (new StringBuilder (key), ref dateTime, ref days_remaining)) {
				if (days_remaining > 0) {
					license_info = String.Format (Program.strings[FaxServiceConfig_Strings.Time_Limited_License_for_x_days],
						dateTime.ToLongDateString ());
				}
				else {
					if (key != Program.drivers_cfg.license_key) license_info = Program.strings[FaxServiceConfig_Strings.License_Key_Applied];
				}
			}
			LicenseInfoLabel.Text = license_info;
		}
		void common_UserControl_init (UserControl uc) {
			uc.Font = new Font ("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((Byte) (0)));
			uc.Location = new System.Drawing.Point (7, 6);
			uc.Margin = new System.Windows.Forms.Padding (0);
			uc.Size = new System.Drawing.Size (528, 402);
			uc.TabIndex = 0;
			SETUP_TAB.Controls.Add (uc);
		}

		/// <summary>
		/// On the first open the dialog gets a fresh XmlDocument parsed from drivers_cfg's
		/// OuterXml, so edits never touch the live config. Later opens reuse advanced_settings_xml,
		/// so earlier unsaved edits carry over.
		/// </summary>
		void AdvancedSettingsButton_Click (object sender, EventArgs e) {
			FaxHardwareAdvanced dialog = new FaxHardwareAdvanced (Properties.Resources.FaxMachine);
			dialog.registry_root_name = Path.GetFileName (Program.drivers_cfg.HKLM_reg_root);
			if (advanced_settings_xml == null) {
				dialog.registry_config_input = new XmlDocument ();
				dialog.registry_config_input.LoadXml (Program.drivers_cfg.OuterXml);
			}
			else {
				dialog.registry_config_input = advanced_settings_xml;
			}
			if (dialog.ShowDialog () == DialogResult.OK) {
				advanced_settings_xml = dialog.casFaxSetup.RegistryConfig;
				// Parses the accepted XML into a temporary DRIVERS_CONFIG only to refresh the SIP
				// panel; Program.drivers_cfg is left alone until save.
				DRIVERS_CONFIG drivers_cfg = new DRIVERS_CONFIG ();
				drivers_cfg.LoadXml (advanced_settings_xml.OuterXml);
				if (Program.setup_mode == SETUP_MODE.IPFax) sip_uc.copy_from_storage_2 (IPFAX_CONFIG.new_IPFAX_CONFIG (drivers_cfg));
			}
		}
		void MyOKButton_Click (object sender, System.EventArgs e) {
			// Test mode copies the panel out and closes without stopping the service or saving.
			if (fax_connection_test_parms != null) {
				sip_uc.copy_to_storage_2 (IPFAX_CONFIG.new_IPFAX_CONFIG (Program.drivers_cfg));
				sip_uc.copy_to_storage_2 (fax_connection_test_parms.new_PARAMS_SIP_STORAGE_2 ());
				DialogResult = DialogResult.OK;
				return;
			}
			// The buttons are disabled for the whole flow. The finally block re-enables them and
			// clears the wait cursor on every exit, including the early returns.
			try {
				this.AdvancedSettingsButton.Enabled =
				this.MyCancelButton.Enabled =
				this.MyOKButton.Enabled = false;
				// Because && binds tighter than ||, non-IPFax modes enter without the panel check
				// or the stop-service question. IPFax needs both the panel check and a Yes.
				if (Program.setup_mode != SETUP_MODE.IPFax || sip_uc.is_properties_config_ok_to_test () &&
				MessageBox.Show (this, "To save changes, the fax service will be temporarily stopped.\r\n\r\nContinue?",
				this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
					bool prompt_for_test_calls = true;
					if (Program.setup_mode == SETUP_MODE.IPFax) {
						AC_UTILS.SHOW_ERROR show_error = new AC_UTILS.SHOW_ERROR (0);
						if ((VOIPFAX_SETUP.support & VOIPFAX_SETUP.SUPPORT.AC402_FXS_BOARD) != 0) {
							using (ACDialog dlg = new ACDialog (Font, sip_uc)) {
								if (!sip_uc.advanced_proxy_or_localhost_selected () && VOIPFAX_SETUP.start_voipfax_browse ()) {
									if (!dlg.is_gateway_pre_configured ()) {
										if (dlg.get_gateway_info_result == ACUserControl.GetGatewayInfo.Cancel) return;
										if (dlg.ShowDialog (this) != DialogResult.OK) return;
									}
									prompt_for_test_calls = false;
								}
								show_error.copy_from (dlg.ac_uc);
							}
						}
						// With a new key pending, AC_UTILS.show_error can stop the save by
						// returning false, or supply a replacement key.
						if (new_license_key != null) {
							string license_key = null;
							if (!AC_UTILS.show_error (ref show_error, out license_key)) return;
							if (license_key != null) this.new_license_key = license_key;
						}
					}
					Application.UseWaitCursor = true;
					// Lets the wait cursor appear before the blocking test calls run.
					Application.DoEvents ();
					bool check_result = true;
					int NET_USE_config_flags = 0;
					if (prompt_for_test_calls) {
						if (Program.setup_mode == SETUP_MODE.IPFax) check_result = sip_uc.test_sip_gateway ();
						else if (Program.setup_mode == SETUP_MODE.PortServer) check_result = client_uc.test_service_account ();
						else {
							check_result = ns_uc.test_server_user ();
							NET_USE_config_flags = 3;
						}
					}
					if (check_result) {
						UnloadReload.CALLOUTS callouts;
						callouts.save_config = save_config_callback;
						callouts.after_save = null;
						// UnloadReload drives save_config_callback. An action_index above zero
						// closes this dialog; otherwise it stays open for more edits.
						using (UnloadReload dlg = new UnloadReload (ref callouts, NET_USE_config_flags)) {
							dlg.ShowDialog (this);
							if (dlg.action_index > 0) {
								Close ();
								return;
							}
						}
					}
				}
			}
			finally {
				Application.UseWaitCursor = false;
				this.AdvancedSettingsButton.Enabled =
				this.MyCancelButton.Enabled =
				this.MyOKButton.Enabled = true;
			}
		}
		/// <summary>
		/// With get_prompt true this returns only the status text. Otherwise it saves and returns
		/// null, in this order: advanced XML first, then the panel values over it, then the pending
		/// key, then the Drivers config.
		/// </summary>
		string save_config_callback (bool get_prompt) {
			string rtn = null;
			if (get_prompt) rtn = "Saving Configuration";
			else {
				if (advanced_settings_xml != null) Program.drivers_cfg.LoadXml (advanced_settings_xml.OuterXml);
				if (Program.setup_mode == SETUP_MODE.IPFax) sip_uc.copy_to_storage_2 (IPFAX_CONFIG.new_IPFAX_CONFIG (Program.drivers_cfg));
				else if (Program.setup_mode == SETUP_MODE.PortServer) client_uc.copy_to_storage (Program.drivers_cfg);
				else ns_uc.copy_to_storage (Program.drivers_cfg);
				if (new_license_key != null) Program.drivers_cfg.license_key = new_license_key;
				Program.save_configs (Program.SAVE_CONFIG_FLAGS.Drivers);
			}
			return rtn;
		}

		void EditProviderXMLMenuItem_Click (object sender, EventArgs e) {
			try {
				// Opens the provider XML in notepad. For a WOW64 process the start runs inside a
				// SUSPEND_WOW64_FS_REDIR scope. Disposing the Process does not wait for notepad to
				// exit.
				ProcessStartInfo psi = new ProcessStartInfo ("notepad", Program.fsu.cfg_fsp_xml_filename);
				if (Program.fsu.cfg_wow64_process) {
					using (new SUSPEND_WOW64_FS_REDIR ()) using (Process.Start (psi)) {}
				}
				else using (Process.Start (psi)) {}
			}
			catch (Exception ex) {
				Program.show_error (this, ex.ToString ());
			}
		}

		void AdvancedContextMenuStrip_Opening (object sender, CancelEventArgs e) {
			// The XML edit item appears only if Shift is held while the menu opens.
			EditProviderXMLMenuItem.Visible = (Control.ModifierKeys == Keys.Shift);
		}

		void SaveInstallFileMenuItem_Click (object sender, EventArgs e) {
			using (AutoInstallEditor dlg = new AutoInstallEditor (Program.drivers_cfg)) dlg.ShowDialog (this);
		}
		void FaxProperties_HelpRequested (object sender, System.Windows.Forms.HelpEventArgs hlpevent) {
			hlpevent.Handled = true;
			Program.show_help (this, Program.HELP_TOPIC.GatewayConnection);
		}

		void ChangeLicenseButton_Click (object sender, EventArgs e) {
			LicenseInfoLabel.Visible = false;
			using (LicenseDialog dlg = new LicenseDialog ()) {
				if (dlg.ShowDialog (this) == DialogResult.OK) {
					// Shows the new key and its info, then records it as pending only if it
					// differs from the stored key. Re-entering the stored key clears any earlier
					// pending key.
					show_license_key (LicenseTextBox.Text = dlg.license_key);
					new_license_key = Program.drivers_cfg.license_key != dlg.license_key ? dlg.license_key : null;
				}
			}
			LicenseInfoLabel.Visible = true;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		public static int fax_connection_test_properties (IWin32Window window, FAX_CONNECTION_TEST.PARAMS parms) {
			using (FaxProperties f = new FaxProperties (parms)) {
				f.ShowDialog (window);
			}
			return 0;
		}

	}
}
