using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The setup wizard, run by Program.Main until the wizard is complete. Its pages: the product
    /// key (checked with Program.validate_key; shown when the stored key is not valid or show_key
    /// is set, and never in NetSat mode, which needs no key), then the mode's connection page
    /// (SIPUserControl, and ACUserControl for a gateway to detect, in IPFax mode; ClientUserControl
    /// in PortServer mode; NSUserControl in NetSat mode), then the install steps of NonGuiInstall,
    /// the last of which marks the wizard complete.
    /// </summary>
    class FaxServiceWizard : Form
    {
        internal UserControl page;
        internal UserControl connection_page;
        SIPUserControl sip_uc;
        ACUserControl ac_uc;
        ClientUserControl client_uc;
        NSUserControl ns_uc;
        /// <summary>
        /// The pages gone through, for Back; a page skipped on the way is not in it.
        /// </summary>
        Stack<UserControl> history = new Stack<UserControl>();

        public FaxServiceWizard()
        {
            InitializeComponent();
            this.Text = Program.strings[FaxServiceConfig_Strings.Application_title];
            this.Icon = Properties.Resources.FaxMachine;
            this.WizardSplashLabel.Text = Program.strings[FaxServiceConfig_Strings.I_WIZBODY_TEXT];
            this.LicenseLabel.Text = Program.strings[FaxServiceConfig_Strings.I_LICENSE];
            LicenseDialog.set_license_key_tb_width(LicenseTextBox);
            add_page(KeyPage, "Product Key");
            add_page(InstallPage, "Installing");
            add_page(FinishPage, "Setup Complete");

            if (Program.setup_mode == SETUP_MODE.IPFax)
            {
                // connection_page is the mode's first page. ac_uc follows it only when next_page
                // sends the wizard there.
                connection_page = add_page(sip_uc = new SIPUserControl(), "VoIP Gateway");
                add_page(ac_uc = new ACUserControl(), "VoIP Gateway");
                sip_uc.copy_from_storage_2(IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg));
                // A stored proxy is shown on the advanced page, a stored gateway in the basic list.
                if (sip_uc.ProxyRadioButton.Checked)
                    sip_uc.ShowAdvancedLinkLabel_LinkClicked(null, null);
                else if (sip_uc.GatewayAddressTextBox.Text != String.Empty)
                    sip_uc.add_gateway_to_basic_list_and_select(sip_uc.GatewayAddressTextBox.Text);
            }
            else if (Program.setup_mode == SETUP_MODE.PortServer)
            {
                connection_page = add_page(client_uc = new ClientUserControl(), "Fax Service Account");
                client_uc.copy_from_storage(Program.drivers_cfg);
            }
            else
            {
                connection_page = add_page(ns_uc = new NSUserControl(), "Fax Server");
                ns_uc.copy_from_storage(Program.drivers_cfg);
            }

            if (Program.setup_mode != SETUP_MODE.NetSat)
                LicenseTextBox.Text = Program.drivers_cfg.license_key;
        }

        /// <summary>
        /// A page stays hidden until show_page. Its Tag holds the title that show_page puts in
        /// TitleLabel, and it is scaled to the panel's client size.
        /// </summary>
        UserControl add_page(UserControl uc, string title)
        {
            uc.Tag = title;
            uc.Font = this.Font;
            uc.Location = new Point(0, 0);
            uc.Visible = false;
            VoIPFaxSetupLib.scale_ctl_to_fit(uc, PagePanel.ClientSize);
            PagePanel.Controls.Add(uc);
            return uc;
        }

        private void FaxServiceWizard_Load(object sender, EventArgs e)
        {
            // The key page is skipped in NetSat mode, or when the stored key is valid and show_key
            // is not set. && binds tighter than ||.
            if (Program.setup_mode == SETUP_MODE.NetSat
                || !Program.show_key && Program.validate_key(Program.drivers_cfg.license_key) == Program.ValidateKey.Valid)
                show_page(connection_page);
            else
                show_page(KeyPage);
        }

        /// <summary>
        /// Makes new_page the only visible page and sets the buttons for it. Entering ac_uc or
        /// InstallPage starts work at once and may move on again through a nested show_page.
        /// </summary>
        internal void show_page(UserControl new_page)
        {
            if (page != null)
                page.Visible = false;
            page = new_page;
            TitleLabel.Text = (string)page.Tag;
            page.Visible = true;
            // Back is off when history is empty and on FinishPage.
            BackButton.Enabled = history.Count > 0 && page != FinishPage;
            MyCancelButton.Enabled = page != FinishPage;
            NextButton.Text = page == FinishPage ? "Finish" : "Next >";
            if (sip_uc != null)
            {
                // The basic list follows the gateways the browse finds while the page is shown.
                if (page == sip_uc && VOIPFAX_SETUP.start_voipfax_browse())
                {
                    sip_uc.update_basic_gateway_list();
                    sip_uc.init_adv_gateway_address_if_empty();
                    sip_uc.UpdateBasicGatewayListTimer.Start();
                }
                else
                    sip_uc.UpdateBasicGatewayListTimer.Stop();
            }
            if (page == ac_uc)
                read_gateway();
            else if (page == InstallPage)
                show_page(install() ? FinishPage : history.Pop());
        }

        /// <summary>
        /// Reads the gateway of the SIP page. A gateway that answers only as a SIP host needs no
        /// configuring, so the page is passed; one that cannot be reached sends the user back.
        /// </summary>
        void read_gateway()
        {
            // Both buttons are turned off and the form is repainted before the blocking gateway
            // query, so the disabled state is drawn while it runs.
            BackButton.Enabled = NextButton.Enabled = false;
            Refresh();
            ACUserControl.GetGatewayInfo ggi = ac_uc.get_gateway_info(sip_uc);
            NextButton.Enabled = true;
            BackButton.Enabled = history.Count > 0;
            // For any other result ac_uc stays shown. On an unresolved gateway, Pop returns to the
            // SIP page, which Next pushed on the way here.
            if (ggi == ACUserControl.GetGatewayInfo.NonAudioCodesAdvance)
                show_page(InstallPage);
            else if (ggi == ACUserControl.GetGatewayInfo.NonAudioCodesFailedResolve)
                show_page(history.Pop());
        }

        /// <summary>
        /// Checks the page being left; returns the page to go to, or null to stay.
        /// </summary>
        UserControl next_page()
        {
            if (page == KeyPage)
            {
                // The key is trimmed both for the check and when stored, so surrounding spaces
                // never reach drivers_cfg.
                Program.ValidateKey vk = Program.validate_key(LicenseTextBox.Text.Trim());
                if (vk != Program.ValidateKey.Valid)
                {
                    Program.show_error(this, Program.validate_key_err(vk));
                    return null;
                }
                Program.drivers_cfg.license_key = LicenseTextBox.Text.Trim();
                return connection_page;
            }
            if (page == sip_uc)
            {
                SIPUserControl.GatewayAddressNext gan = sip_uc.gateway_address_next(this);
                // The application-wide wait cursor is turned off after the check, whatever its
                // result.
                Application.UseWaitCursor = false;
                if (gan == SIPUserControl.GatewayAddressNext.Failure)
                    return null;
                return gan == SIPUserControl.GatewayAddressNext.AdvanceToGatewayDetect ? ac_uc : InstallPage;
            }
            if (page == ac_uc)
                return ac_uc.contacted_gateway != null && ac_uc.send_config_to_gateway() ? InstallPage : null;
            if (page == client_uc)
                return client_uc.test_service_account() ? InstallPage : null;
            if (page == ns_uc)
                return ns_uc.test_server_user() ? InstallPage : null;
            return null;
        }

        /// <summary>
        /// Stores the connection page's settings and runs the install steps; false, after showing
        /// the error, when one fails.
        /// </summary>
        bool install()
        {
            // All buttons are off during the install. finally turns only Next back on, and the
            // show_page that follows sets Back and Cancel for the page it lands on.
            BackButton.Enabled = NextButton.Enabled = MyCancelButton.Enabled = false;
            UseWaitCursor = true;
            try
            {
                // The constructor sets exactly one of sip_uc, client_uc and ns_uc, by mode, so the
                // last branch is the NetSat page.
                if (sip_uc != null)
                    sip_uc.copy_to_storage_2(IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg));
                else if (client_uc != null)
                    client_uc.copy_to_storage(Program.drivers_cfg);
                else
                    ns_uc.copy_to_storage(Program.drivers_cfg);

                NonGuiInstall ngi = new NonGuiInstall();
                install_step("Installing the fax service provider...");
                ngi.step_1_install_fsp();
                install_step("Saving the configuration...");
                ngi.step_2_save_config();
                install_step("Starting the service...");
                // step_3 returns its error instead of throwing. Rethrowing it shows the error the
                // same way as the other steps' errors, and step_4 runs only after a successful
                // start.
                Exception ex = ngi.step_3_start_service();
                if (ex != null)
                    throw ex;
                ngi.step_4_finalize();
                return true;
            }
            catch (Exception e)
            {
                Program.show_error(this, e.Message);
                return false;
            }
            finally
            {
                UseWaitCursor = false;
                NextButton.Enabled = true;
            }
        }

        void install_step(string text)
        {
            InstallLabel.Text = text;
            // Refresh paints the label at once, because the install steps run on the UI thread and
            // no repaint happens until they return.
            InstallLabel.Refresh();
        }

        private void LicenseTextBox_TextChanged(object sender, EventArgs e)
        {
            Program.ValidateKey vk = Program.validate_key(LicenseTextBox.Text.Trim());
            ValidatedLabel.Text = vk == Program.ValidateKey.Valid ? Program.strings[FaxServiceConfig_Strings.I_VALIDATED] : Program.validate_key_err(vk);
            // With autonext set, a valid key typed on the key page moves on without pressing Next.
            // The page check stops the constructor's filling of the box from doing so, since no
            // page is shown yet.
            if (vk == Program.ValidateKey.Valid && Program.autonext_on_product_key_enter && page == KeyPage)
                NextButton.PerformClick();
        }

        private void NextButton_Click(object sender, EventArgs e)
        {
            // On FinishPage the button reads Finish and closes the wizard.
            if (page == FinishPage)
            {
                Close();
                return;
            }
            UserControl next = next_page();
            if (next != null)
            {
                // The page being left is pushed only when the move is allowed, so Back returns to
                // it.
                history.Push(page);
                show_page(next);
            }
        }

        private void BackButton_Click(object sender, EventArgs e)
        {
            show_page(history.Pop());
        }

        private void MyCancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.TitleLabel = new System.Windows.Forms.Label();
            this.PagePanel = new System.Windows.Forms.Panel();
            this.KeyPage = new System.Windows.Forms.UserControl();
            this.WizardSplashLabel = new System.Windows.Forms.Label();
            this.LicenseLabel = new System.Windows.Forms.Label();
            this.LicenseTextBox = new System.Windows.Forms.TextBox();
            this.ValidatedLabel = new System.Windows.Forms.Label();
            this.InstallPage = new System.Windows.Forms.UserControl();
            this.InstallLabel = new System.Windows.Forms.Label();
            this.FinishPage = new System.Windows.Forms.UserControl();
            this.FinishLabel = new System.Windows.Forms.Label();
            this.BackButton = new System.Windows.Forms.Button();
            this.NextButton = new System.Windows.Forms.Button();
            this.MyCancelButton = new System.Windows.Forms.Button();
            this.PagePanel.SuspendLayout();
            this.KeyPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // TitleLabel
            // 
            this.TitleLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TitleLabel.Location = new System.Drawing.Point(12, 10);
            this.TitleLabel.Name = "TitleLabel";
            this.TitleLabel.Size = new System.Drawing.Size(528, 24);
            this.TitleLabel.UseCompatibleTextRendering = true;
            // 
            // PagePanel
            // 
            this.PagePanel.Location = new System.Drawing.Point(12, 40);
            this.PagePanel.Name = "PagePanel";
            this.PagePanel.Size = new System.Drawing.Size(528, 402);
            // 
            // KeyPage
            // 
            this.KeyPage.Controls.Add(this.WizardSplashLabel);
            this.KeyPage.Controls.Add(this.LicenseLabel);
            this.KeyPage.Controls.Add(this.LicenseTextBox);
            this.KeyPage.Controls.Add(this.ValidatedLabel);
            this.KeyPage.Name = "KeyPage";
            this.KeyPage.Size = new System.Drawing.Size(528, 402);
            // 
            // WizardSplashLabel
            // 
            this.WizardSplashLabel.Location = new System.Drawing.Point(4, 12);
            this.WizardSplashLabel.Name = "WizardSplashLabel";
            this.WizardSplashLabel.Size = new System.Drawing.Size(520, 40);
            this.WizardSplashLabel.UseCompatibleTextRendering = true;
            // 
            // LicenseLabel
            // 
            this.LicenseLabel.AutoSize = true;
            this.LicenseLabel.Location = new System.Drawing.Point(4, 64);
            this.LicenseLabel.Name = "LicenseLabel";
            // 
            // LicenseTextBox
            // 
            this.LicenseTextBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenseTextBox.Location = new System.Drawing.Point(7, 86);
            this.LicenseTextBox.Name = "LicenseTextBox";
            this.LicenseTextBox.TabIndex = 0;
            this.LicenseTextBox.TextChanged += new System.EventHandler(this.LicenseTextBox_TextChanged);
            // 
            // ValidatedLabel
            // 
            this.ValidatedLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ValidatedLabel.Location = new System.Drawing.Point(4, 120);
            this.ValidatedLabel.Name = "ValidatedLabel";
            this.ValidatedLabel.Size = new System.Drawing.Size(520, 22);
            this.ValidatedLabel.UseCompatibleTextRendering = true;
            // 
            // InstallPage
            // 
            this.InstallPage.Controls.Add(this.InstallLabel);
            this.InstallPage.Name = "InstallPage";
            this.InstallPage.Size = new System.Drawing.Size(528, 402);
            // 
            // InstallLabel
            // 
            this.InstallLabel.Location = new System.Drawing.Point(4, 12);
            this.InstallLabel.Name = "InstallLabel";
            this.InstallLabel.Size = new System.Drawing.Size(520, 40);
            this.InstallLabel.UseCompatibleTextRendering = true;
            // 
            // FinishPage
            // 
            this.FinishPage.Controls.Add(this.FinishLabel);
            this.FinishPage.Name = "FinishPage";
            this.FinishPage.Size = new System.Drawing.Size(528, 402);
            // 
            // FinishLabel
            // 
            this.FinishLabel.Location = new System.Drawing.Point(4, 12);
            this.FinishLabel.Name = "FinishLabel";
            this.FinishLabel.Size = new System.Drawing.Size(520, 40);
            this.FinishLabel.Text = "The fax service is set up.";
            this.FinishLabel.UseCompatibleTextRendering = true;
            // 
            // BackButton
            // 
            this.BackButton.Location = new System.Drawing.Point(241, 452);
            this.BackButton.Name = "BackButton";
            this.BackButton.Size = new System.Drawing.Size(93, 27);
            this.BackButton.TabIndex = 2;
            this.BackButton.Text = "< Back";
            this.BackButton.UseCompatibleTextRendering = true;
            this.BackButton.UseVisualStyleBackColor = true;
            this.BackButton.Click += new System.EventHandler(this.BackButton_Click);
            // 
            // NextButton
            // 
            this.NextButton.Location = new System.Drawing.Point(344, 452);
            this.NextButton.Name = "NextButton";
            this.NextButton.Size = new System.Drawing.Size(93, 27);
            this.NextButton.TabIndex = 1;
            this.NextButton.UseCompatibleTextRendering = true;
            this.NextButton.UseVisualStyleBackColor = true;
            this.NextButton.Click += new System.EventHandler(this.NextButton_Click);
            // 
            // MyCancelButton
            // 
            this.MyCancelButton.Location = new System.Drawing.Point(447, 452);
            this.MyCancelButton.Name = "MyCancelButton";
            this.MyCancelButton.Size = new System.Drawing.Size(93, 27);
            this.MyCancelButton.TabIndex = 3;
            this.MyCancelButton.Text = "Cancel";
            this.MyCancelButton.UseCompatibleTextRendering = true;
            this.MyCancelButton.UseVisualStyleBackColor = true;
            this.MyCancelButton.Click += new System.EventHandler(this.MyCancelButton_Click);
            // 
            // FaxServiceWizard
            // 
            this.AcceptButton = this.NextButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(552, 491);
            this.Controls.Add(this.TitleLabel);
            this.Controls.Add(this.PagePanel);
            this.Controls.Add(this.BackButton);
            this.Controls.Add(this.NextButton);
            this.Controls.Add(this.MyCancelButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "FaxServiceWizard";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.FaxServiceWizard_Load);
            this.KeyPage.ResumeLayout(false);
            this.KeyPage.PerformLayout();
            this.PagePanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label TitleLabel;
        private System.Windows.Forms.Panel PagePanel;
        private System.Windows.Forms.UserControl KeyPage;
        private System.Windows.Forms.Label WizardSplashLabel;
        private System.Windows.Forms.Label LicenseLabel;
        private System.Windows.Forms.TextBox LicenseTextBox;
        private System.Windows.Forms.Label ValidatedLabel;
        private System.Windows.Forms.UserControl InstallPage;
        private System.Windows.Forms.Label InstallLabel;
        private System.Windows.Forms.UserControl FinishPage;
        private System.Windows.Forms.Label FinishLabel;
        private System.Windows.Forms.Button BackButton;
        private System.Windows.Forms.Button NextButton;
        private System.Windows.Forms.Button MyCancelButton;
    }
}
