/*
 * A settings panel for a fax service account: copy_from_storage loads account, password and
 * service URL from drivers_cfg.pc_xml into the text boxes, and copy_to_storage writes the trimmed
 * text back to the same object. test_service_account sends the entered credentials to the service
 * URL and checks the reply before the settings are accepted. The URL box sits in a hidden advanced
 * panel that two link labels show and hide.
 */
namespace TalriVia
    {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    
    class ClientUserControl : UserControl
        {
        private IContainer components;
        public TextBox ServerAddressTextBox;
        private Label AccountLabel;
        private TextBox AccountTextBox;
        private Label ServerAddressLabel;
        private Label PasswordLabel;
        private TextBox PasswordTextBox;
        private Label label1;
        private LinkLabel ShowAdvancedLinkLabel;
        private Panel AdvancedPanel;
        private LinkLabel HideAdvancedLinkLabel;

        /// <summary>
        /// Counts failed validations over the control's lifetime and is never reset, so repeated
        /// failures stop blocking and start offering to continue.
        /// </summary>
        int failed_test_count = 0;

        public ClientUserControl()
            {
            InitializeComponent();
            }

        /// <summary>
        /// Values are trimmed here but copy_from_storage loads them unchanged.
        /// </summary>
        public void copy_to_storage(DRIVERS_CONFIG drivers_cfg)            
            {
            var client = drivers_cfg.pc_xml;
            
            client.account = AccountTextBox.Text.Trim();
            client.password = PasswordTextBox.Text.Trim();
            client.login_url = ServerAddressTextBox.Text.Trim();
            }

        public void copy_from_storage(DRIVERS_CONFIG drivers_cfg)
            {
            var client = drivers_cfg.pc_xml;

            AccountTextBox.Text = client.account;
            PasswordTextBox.Text = client.password;
            ServerAddressTextBox.Text = client.login_url;
            }

        /// <summary>
        /// Both link labels share one location, so swapping their visibility looks like a single
        /// toggling link.
        /// </summary>
        void HideAdvancedLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
            ShowAdvancedLinkLabel.Visible = true;
            AdvancedPanel.Visible = HideAdvancedLinkLabel.Visible = false;
            }

        void ShowAdvancedLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
            {
            ShowAdvancedLinkLabel.Visible = false;
            AdvancedPanel.Visible = HideAdvancedLinkLabel.Visible = true;
            }

        /// <summary>
        /// Returns true on a validated account, or on a failure the user chooses to continue past;
        /// every error path sets err instead of returning early.
        /// </summary>
        public bool test_service_account()
            {
            var err = (string)null;

            try
                {
                HTTP_TAGLIST http_taglist = new HTTP_TAGLIST(false);

                // Sections nest, so the two EndSection calls close ValidateAccount first and then
                // IPFSConSrv.
                http_taglist.BeginSection("IPFSConSrv");
                http_taglist.BeginSection("ValidateAccount");
                http_taglist.AddTag("AccountId", AccountTextBox.Text.Trim());
                http_taglist.AddTag("Password", PasswordTextBox.Text.Trim());
                http_taglist.EndSection();
                http_taglist.EndSection();

                // An empty or malformed URL makes the Uri constructor throw, which the catch below
                // turns into err.
                var parsed_xml = http_taglist.http_send(new Uri(ServerAddressTextBox.Text.Trim()));
                if (parsed_xml == null)
                    err = "Unable to contact the fax service:\r\n\r\n" + 
                        http_taglist.last_error_str;
                else if (http_taglist.get_status(parsed_xml, "ValidateAccountResponse") == false)
                    err = "The fax service has refused the account/password:\r\n\r\n" + 
                        http_taglist.last_error_str;
                }
            catch (Exception ex)
                {
                err = ex.Message;
                }

            if (err != null)
                {
                // Holding Shift pushes the count past the limit so the continue prompt appears at
                // once.
                if (Control.ModifierKeys == Keys.Shift)
                    failed_test_count = 1000;

                // Failures one to three only show the error; from the fourth on, the user is asked
                // whether to continue.
                if (++failed_test_count < 4)
                    { 
                    Program.show_error(this, 
                        err + "\r\n\r\nPlease enter the correct account and password.");
                    return false;
                    }

                if (MessageBox.Show(this, err + "\r\n\r\nContinue anyhow?", "Setup",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)   
                    return false;
                }

            return true;
            }
        
        protected override void Dispose(bool disposing)
            {
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        void InitializeComponent()
            {
            ServerAddressTextBox = new TextBox();
            AccountLabel = new Label();
            AccountTextBox = new TextBox();
            ServerAddressLabel = new Label();
            PasswordLabel = new Label();
            PasswordTextBox = new TextBox();
            label1 = new Label();
            ShowAdvancedLinkLabel = new LinkLabel();
            AdvancedPanel = new Panel();
            HideAdvancedLinkLabel = new LinkLabel();
            AdvancedPanel.SuspendLayout();
            SuspendLayout();
            // 
            // ServerAddressTextBox
            // 
            ServerAddressTextBox.Location = new Point(129, 3);
            ServerAddressTextBox.Name = "ServerAddressTextBox";
            ServerAddressTextBox.Size = new Size(333, 25);
            ServerAddressTextBox.TabIndex = 6;
            // 
            // AccountLabel
            // 
            AccountLabel.Location = new Point(14, 51);
            AccountLabel.Name = "AccountLabel";
            AccountLabel.Size = new Size(112, 19);
            AccountLabel.TabIndex = 1;
            AccountLabel.Text = "Account:";
            AccountLabel.TextAlign = ContentAlignment.MiddleRight;
            AccountLabel.UseCompatibleTextRendering = true;
            // 
            // AccountTextBox
            // 
            AccountTextBox.Location = new Point(132, 49);
            AccountTextBox.Name = "AccountTextBox";
            AccountTextBox.Size = new Size(264, 25);
            AccountTextBox.TabIndex = 2;
            // 
            // ServerAddressLabel
            // 
            ServerAddressLabel.Location = new Point(11, 5);
            ServerAddressLabel.Name = "ServerAddressLabel";
            ServerAddressLabel.Size = new Size(112, 19);
            ServerAddressLabel.TabIndex = 5;
            ServerAddressLabel.Text = "Service URL:";
            ServerAddressLabel.TextAlign = ContentAlignment.MiddleRight;
            ServerAddressLabel.UseCompatibleTextRendering = true;
            // 
            // PasswordLabel
            // 
            PasswordLabel.Location = new Point(14, 82);
            PasswordLabel.Name = "PasswordLabel";
            PasswordLabel.Size = new Size(112, 19);
            PasswordLabel.TabIndex = 3;
            PasswordLabel.Text = "Password:";
            PasswordLabel.TextAlign = ContentAlignment.MiddleRight;
            PasswordLabel.UseCompatibleTextRendering = true;
            // 
            // PasswordTextBox
            // 
            PasswordTextBox.Location = new Point(132, 80);
            PasswordTextBox.Name = "PasswordTextBox";
            PasswordTextBox.Size = new Size(264, 25);
            PasswordTextBox.TabIndex = 4;
            PasswordTextBox.UseSystemPasswordChar = true;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(22, 10);
            label1.Name = "label1";
            label1.Size = new Size(305, 17);
            label1.TabIndex = 0;
            label1.Text = "Enter your fax service account and password:";
            // 
            // ShowAdvancedLinkLabel
            // 
            ShowAdvancedLinkLabel.AutoSize = true;
            ShowAdvancedLinkLabel.Location = new Point(272, 123);
            ShowAdvancedLinkLabel.Name = "ShowAdvancedLinkLabel";
            ShowAdvancedLinkLabel.Size = new Size(167, 17);
            ShowAdvancedLinkLabel.TabIndex = 7;
            ShowAdvancedLinkLabel.TabStop = true;
            ShowAdvancedLinkLabel.Text = "Show advanced settings";
            ShowAdvancedLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(ShowAdvancedLinkLabel_LinkClicked);
            // 
            // AdvancedPanel
            // 
            AdvancedPanel.Controls.Add(ServerAddressTextBox);
            AdvancedPanel.Controls.Add(ServerAddressLabel);
            AdvancedPanel.Location = new Point(3, 159);
            AdvancedPanel.Name = "AdvancedPanel";
            AdvancedPanel.Size = new Size(465, 100);
            AdvancedPanel.TabIndex = 8;
            AdvancedPanel.Visible = false;
            // 
            // HideAdvancedLinkLabel
            // 
            HideAdvancedLinkLabel.AutoSize = true;
            HideAdvancedLinkLabel.Location = new Point(272, 123);
            HideAdvancedLinkLabel.Name = "HideAdvancedLinkLabel";
            HideAdvancedLinkLabel.Size = new Size(159, 17);
            HideAdvancedLinkLabel.TabIndex = 9;
            HideAdvancedLinkLabel.TabStop = true;
            HideAdvancedLinkLabel.Text = "Hide advanced settings";
            HideAdvancedLinkLabel.Visible = false;
            HideAdvancedLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(HideAdvancedLinkLabel_LinkClicked);
            // 
            // ClientUserControl
            // 
            AutoScaleDimensions = new SizeF(8F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(HideAdvancedLinkLabel);
            Controls.Add(AdvancedPanel);
            Controls.Add(ShowAdvancedLinkLabel);
            Controls.Add(label1);
            Controls.Add(AccountTextBox);
            Controls.Add(AccountLabel);
            Controls.Add(PasswordTextBox);
            Controls.Add(PasswordLabel);
            Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new Padding(0);
            Name = "ClientUserControl";
            Size = new Size(481, 294);
            AdvancedPanel.ResumeLayout(false);
            AdvancedPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
            }
        }
    }
