/*
 * Edits the fax-server login held in a DRIVERS_CONFIG's ns_xml: account, password, and the URL and
 * domain of the first CAS server entry. copy_from_storage supplies the servers list, so it must
 * run before anything else that uses it. copy_to_storage writes the text boxes back and gives that
 * same list back to the config. test_server_user sends a GET_USERS_INFO request to check the
 * credentials. The failover button passes the list to a dialog and then shows entry 0 again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia {
	internal class NSUserControl : UserControl {
		/// <summary>
		/// Assigned from the config in copy_from_storage and null until then. Only entry 0 is shown
		/// in the text boxes.
		/// </summary>
		List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> servers;
		private IContainer components;
		/// <summary>
		/// Counts failed tests across calls. A later success does not reset it.
		/// </summary>
		private int failed_test_count = 0;

		public NSUserControl() {
			InitializeComponent();
		}

		public void copy_to_storage(DRIVERS_CONFIG drivers_cfg) {
			DRIVERS_CONFIG.NS_CLIENT_XML xml = drivers_cfg.ns_xml;

			xml.user_name = AccountTextBox.Text.Trim();
			xml.password = PasswordTextBox.Text.Trim();

			// Entry 0 must hold the current box values before the list goes back to the config.
			copy_server_GUI_to_server_0();
			xml.cas_servers = servers;
		}

		void copy_server_GUI_to_server_0() {
			DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER server = servers[0];

			server.server_url = ServerAddressTextBox.Text.Trim();

			// The domain text is parsed by CAS_DOMAIN, and its domain and server parts are stored
			// in separate fields.
			DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.CAS_DOMAIN cas_domain = new DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.CAS_DOMAIN(ServerDomainTextBox.Text.Trim());
			server.cas_domain = cas_domain.domain;
			server.cas_server = cas_domain.server;
		}

		public void copy_from_storage(DRIVERS_CONFIG drivers_cfg) {
			DRIVERS_CONFIG.NS_CLIENT_XML xml = drivers_cfg.ns_xml;

			AccountTextBox.Text = xml.user_name;
			PasswordTextBox.Text = xml.password;

			servers = xml.cas_servers;

			// Expects at least one stored server. An empty list throws here.
			show_server_settings(servers[0]);
		}

		void show_server_settings(DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER server) {
			ServerAddressTextBox.Text = server.server_url;
			ServerDomainTextBox.Text = server.cas_domain;
		}

		private void HideAdvancedLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			ShowAdvancedLinkLabel.Visible = true;
			AdvancedPanel.Visible = HideAdvancedLinkLabel.Visible = false;
		}

		private void ShowAdvancedLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
			ShowAdvancedLinkLabel.Visible = false;
			AdvancedPanel.Visible = HideAdvancedLinkLabel.Visible = true;
		}

		public bool test_server_user() {
			string error_str = null;
			try {

				Uri url;
				DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.CAS_DOMAIN cas_domain;

				if(!NSAddRemoveDialog.validate_settings(this, ServerAddressTextBox, ServerDomainTextBox, out url, out cas_domain)) {
					// Opens the advanced panel so the invalid address or domain field is visible
					// before it gets focus.
					ShowAdvancedLinkLabel_LinkClicked(null, null);
					ServerAddressTextBox.Focus();
					return false;
				}

				HTTP_TAGLIST http = new HTTP_TAGLIST(true);

				// Sections nest CAS > TAGLIST > RESPONSE_INCLUDE_ONLY. Each later EndSection
				// closes the innermost open section.
				http.BeginSection("CAS");
				http.AddTag("DOMAIN_NAME", cas_domain.domain);
				http.AddTag("REMOTE_LOGON_NAME", cas_domain.server);
				http.AddTag("PROTOCOL", servers[0].cas_protocol);

				http.BeginSection("TAGLIST");
				http.AddTag("GET_USERS_INFO", string.Empty);

				string account = AccountTextBox.Text.Trim();

				http.AddTag("REGISTERED_NAME", account);
				// Only the sent copy is scrambled. The text box keeps the plain password.
				http.AddTag("REGISTERED_PASSWORD", NetSatisFAXtion.PasswordScramble(PasswordTextBox.Text.Trim()));
				http.AddTag("USER_NAME", account);

				http.BeginSection("RESPONSE_INCLUDE_ONLY");
				http.AddTag("USER_NAME", string.Empty);
				http.EndSection();

				http.EndSection();

				http.EndSection();

				System.Xml.XmlDocument xmldoc = http.http_send(url);
				// A null reply means the server was not reached. Otherwise the TAGLIST status
				// decides whether the login was accepted.
				if(xmldoc == null) {
					error_str = "Unable to contact the fax server:\r\n\r\n"+http.last_error_str;
				} else if(!http.get_status(xmldoc, "TAGLIST")) {
					error_str = "The fax server has refused the account/password:\r\n\r\n"+http.last_error_str;
				}

			} catch(Exception x) {
				error_str = x.Message;
			}

			if(error_str != null) {
				// Holding Shift jumps the count to 1000, so this failure goes straight to the
				// "Continue anyhow?" prompt.
				if(System.Windows.Forms.Control.ModifierKeys == Keys.Shift)
					failed_test_count = 1000;

				// Counts 1 to 3 only show an error and return false. From the fourth failure on,
				// answering Yes falls through to return true.
				if(++failed_test_count < 4) {
					Program.show_error(this, error_str + "\r\n\r\nPlease enter the correct account and password.");
					return false;
				} else if(MessageBox.Show(
					this,
					error_str + "\r\n\r\nContinue anyhow?",
					"Setup",
					MessageBoxButtons.YesNo,
					MessageBoxIcon.Exclamation)!=DialogResult.Yes)
					return false;
			}

			return true;
		}

		private void FailoverButton_Click(object sender, EventArgs e) {

			// Saves pending edits into entry 0 so the dialog sees them.
			copy_server_GUI_to_server_0();

			using(NSFailoverDialog f = new NSFailoverDialog(servers)) {
				if(f.ShowDialog(this) == DialogResult.OK) {
					// If the dialog leaves the list empty, a new default entry is added so entry 0
					// exists for display and saving.
					if(servers.Count == 0)
						servers.Add(DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.new_CAS_SERVER());
					show_server_settings(servers[0]);
				}
			}
		}

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		/// <summary>
		/// Both link labels share one location and only one is visible at a time. The advanced
		/// panel starts hidden.
		/// </summary>
		private void InitializeComponent() {
			this.ServerAddressTextBox = new System.Windows.Forms.TextBox();
			this.AccountLabel = new System.Windows.Forms.Label();
			this.AccountTextBox = new System.Windows.Forms.TextBox();
			this.ServerAddressLabel = new System.Windows.Forms.Label();
			this.PasswordLabel = new System.Windows.Forms.Label();
			this.PasswordTextBox = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.ShowAdvancedLinkLabel = new System.Windows.Forms.LinkLabel();
			this.AdvancedPanel = new System.Windows.Forms.Panel();
			this.FailoverButton = new System.Windows.Forms.Button();
			this.ServerDomainTextBox = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.HideAdvancedLinkLabel = new System.Windows.Forms.LinkLabel();
			this.AdvancedPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// ServerAddressTextBox
			// 
			this.ServerAddressTextBox.Location = new System.Drawing.Point(129, 3);
			this.ServerAddressTextBox.Name = "ServerAddressTextBox";
			this.ServerAddressTextBox.Size = new System.Drawing.Size(333, 25);
			this.ServerAddressTextBox.TabIndex = 6;
			// 
			// AccountLabel
			// 
			this.AccountLabel.Location = new System.Drawing.Point(14, 51);
			this.AccountLabel.Name = "AccountLabel";
			this.AccountLabel.Size = new System.Drawing.Size(112, 19);
			this.AccountLabel.TabIndex = 1;
			this.AccountLabel.Text = "User name:";
			this.AccountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.AccountLabel.UseCompatibleTextRendering = true;
			// 
			// AccountTextBox
			// 
			this.AccountTextBox.Location = new System.Drawing.Point(132, 49);
			this.AccountTextBox.Name = "AccountTextBox";
			this.AccountTextBox.Size = new System.Drawing.Size(264, 25);
			this.AccountTextBox.TabIndex = 2;
			// 
			// ServerAddressLabel
			// 
			this.ServerAddressLabel.Location = new System.Drawing.Point(3, 5);
			this.ServerAddressLabel.Name = "ServerAddressLabel";
			this.ServerAddressLabel.Size = new System.Drawing.Size(120, 19);
			this.ServerAddressLabel.TabIndex = 5;
			this.ServerAddressLabel.Text = "Fax Server:";
			this.ServerAddressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.ServerAddressLabel.UseCompatibleTextRendering = true;
			// 
			// PasswordLabel
			// 
			this.PasswordLabel.Location = new System.Drawing.Point(14, 82);
			this.PasswordLabel.Name = "PasswordLabel";
			this.PasswordLabel.Size = new System.Drawing.Size(112, 19);
			this.PasswordLabel.TabIndex = 3;
			this.PasswordLabel.Text = "Password:";
			this.PasswordLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.PasswordLabel.UseCompatibleTextRendering = true;
			// 
			// PasswordTextBox
			// 
			this.PasswordTextBox.Location = new System.Drawing.Point(132, 80);
			this.PasswordTextBox.Name = "PasswordTextBox";
			this.PasswordTextBox.Size = new System.Drawing.Size(264, 25);
			this.PasswordTextBox.TabIndex = 4;
			this.PasswordTextBox.UseSystemPasswordChar = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(22, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(317, 17);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enter your fax server user name and password:";
			// 
			// ShowAdvancedLinkLabel
			// 
			this.ShowAdvancedLinkLabel.AutoSize = true;
			this.ShowAdvancedLinkLabel.Location = new System.Drawing.Point(272, 123);
			this.ShowAdvancedLinkLabel.Name = "ShowAdvancedLinkLabel";
			this.ShowAdvancedLinkLabel.Size = new System.Drawing.Size(167, 17);
			this.ShowAdvancedLinkLabel.TabIndex = 7;
			this.ShowAdvancedLinkLabel.TabStop = true;
			this.ShowAdvancedLinkLabel.Text = "Show advanced settings";
			this.ShowAdvancedLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ShowAdvancedLinkLabel_LinkClicked);
			// 
			// AdvancedPanel
			// 
			this.AdvancedPanel.Controls.Add(this.FailoverButton);
			this.AdvancedPanel.Controls.Add(this.ServerDomainTextBox);
			this.AdvancedPanel.Controls.Add(this.label2);
			this.AdvancedPanel.Controls.Add(this.ServerAddressTextBox);
			this.AdvancedPanel.Controls.Add(this.ServerAddressLabel);
			this.AdvancedPanel.Location = new System.Drawing.Point(3, 159);
			this.AdvancedPanel.Name = "AdvancedPanel";
			this.AdvancedPanel.Size = new System.Drawing.Size(506, 72);
			this.AdvancedPanel.TabIndex = 8;
			this.AdvancedPanel.Visible = false;
			// 
			// FailoverButton
			// 
			this.FailoverButton.Location = new System.Drawing.Point(470, 19);
			this.FailoverButton.Name = "FailoverButton";
			this.FailoverButton.Size = new System.Drawing.Size(30, 23);
			this.FailoverButton.TabIndex = 9;
			this.FailoverButton.Text = "...";
			this.FailoverButton.UseVisualStyleBackColor = true;
			this.FailoverButton.Click += new System.EventHandler(this.FailoverButton_Click);
			// 
			// ServerDomainTextBox
			// 
			this.ServerDomainTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
			this.ServerDomainTextBox.Location = new System.Drawing.Point(129, 34);
			this.ServerDomainTextBox.Name = "ServerDomainTextBox";
			this.ServerDomainTextBox.Size = new System.Drawing.Size(333, 25);
			this.ServerDomainTextBox.TabIndex = 8;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(3, 36);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 19);
			this.label2.TabIndex = 7;
			this.label2.Text = "Fax Domain:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.label2.UseCompatibleTextRendering = true;
			// 
			// HideAdvancedLinkLabel
			// 
			this.HideAdvancedLinkLabel.AutoSize = true;
			this.HideAdvancedLinkLabel.Location = new System.Drawing.Point(272, 123);
			this.HideAdvancedLinkLabel.Name = "HideAdvancedLinkLabel";
			this.HideAdvancedLinkLabel.Size = new System.Drawing.Size(159, 17);
			this.HideAdvancedLinkLabel.TabIndex = 9;
			this.HideAdvancedLinkLabel.TabStop = true;
			this.HideAdvancedLinkLabel.Text = "Hide advanced settings";
			this.HideAdvancedLinkLabel.Visible = false;
			this.HideAdvancedLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HideAdvancedLinkLabel_LinkClicked);
			// 
			// NSUserControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.HideAdvancedLinkLabel);
			this.Controls.Add(this.AdvancedPanel);
			this.Controls.Add(this.ShowAdvancedLinkLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.AccountTextBox);
			this.Controls.Add(this.AccountLabel);
			this.Controls.Add(this.PasswordTextBox);
			this.Controls.Add(this.PasswordLabel);
			this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Margin = new System.Windows.Forms.Padding(0);
			this.Name = "NSUserControl";
			this.Size = new System.Drawing.Size(514, 245);
			this.AdvancedPanel.ResumeLayout(false);
			this.AdvancedPanel.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		public System.Windows.Forms.TextBox ServerAddressTextBox;
		private System.Windows.Forms.Label AccountLabel;
		private System.Windows.Forms.TextBox AccountTextBox;
		private System.Windows.Forms.Label ServerAddressLabel;
		private System.Windows.Forms.Label PasswordLabel;
		private System.Windows.Forms.TextBox PasswordTextBox;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel ShowAdvancedLinkLabel;
		private System.Windows.Forms.Panel AdvancedPanel;
		private System.Windows.Forms.LinkLabel HideAdvancedLinkLabel;
		public System.Windows.Forms.TextBox ServerDomainTextBox;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button FailoverButton;
	}
}
