using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The Inspection Wizard (main window's Diagnostics, /radiags): shows the plug-in loader's
    /// state (LDR_UTIL) and the files support needs (the fax service provider's logs, the loader's
    /// log and any files it is given), and uploads them to the program's UploadUrl, one HTTP PUT
    /// each to UploadUrl + file name, with the sender's name, e-mail and company (kept in the
    /// program's settings as UploadName, UploadEmail, UploadCompany) in the query.
    /// </summary>
    class InspectionWizard : Form
    {
        List<string> upload_files = new List<string>();

        public InspectionWizard(string[] more_upload_files)
        {
            InitializeComponent();
            this.Text = "Inspection Wizard";
            this.Icon = Properties.Resources.FaxMachine;
            LoaderStateTextBox.Text = LDR_UTIL.is_with_error()
                ? Program.strings[FaxServiceConfig_Strings.The_plug_in_service_cannot_determine_solution_detail] + "\r\n\r\n" + LDR_UTIL.get_log_error()
                : "The plug-in service reports no load error.";

            // Every file in the log folder is added; a missing folder adds none.
            if (Directory.Exists(Program.fsu.cfg_fsp_log_path))
                upload_files.AddRange(Directory.GetFiles(Program.fsu.cfg_fsp_log_path));
            string loader_log = LDR_UTIL.get_log_filename();
            if (File.Exists(loader_log))
                upload_files.Add(loader_log);
            // Files from the caller are added once. One whose path string is already in the list
            // is skipped.
            if (more_upload_files != null)
                foreach (string file in more_upload_files)
                    if (!upload_files.Contains(file))
                        upload_files.Add(file);
            FilesListBox.Items.AddRange(upload_files.ToArray());

            NameTextBox.Text = Program.program_cfg.UploadName;
            EmailTextBox.Text = Program.program_cfg.UploadEmail;
            CompanyTextBox.Text = Program.program_cfg.UploadCompany;
            // Upload stays off while no UploadUrl is set.
            UploadButton.Enabled = !string.IsNullOrEmpty(Program.program_cfg.UploadUrl);
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            Program.program_cfg.UploadName = NameTextBox.Text.Trim();
            Program.program_cfg.UploadEmail = EmailTextBox.Text.Trim();
            Program.program_cfg.UploadCompany = CompanyTextBox.Text.Trim();
            // The sender's details are saved before the upload, so they are kept even when it
            // fails.
            Program.save_configs(Program.SAVE_CONFIG_FLAGS.Program);
            UseWaitCursor = true;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.QueryString["Name"] = Uri.EscapeDataString(Program.program_cfg.UploadName);
                    wc.QueryString["Email"] = Uri.EscapeDataString(Program.program_cfg.UploadEmail);
                    wc.QueryString["Company"] = Uri.EscapeDataString(Program.program_cfg.UploadCompany);
                    foreach (string file in upload_files)
                        wc.UploadData(new Uri(new Uri(Program.program_cfg.UploadUrl), Path.GetFileName(file)), "PUT", File.ReadAllBytes(file));
                }
                MessageBox.Show(this, "The files were uploaded.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Program.show_error(this, ex.Message);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// The VoIP Fax Support Test's upload: the inspection, with the test's files added.
        /// </summary>
        public static int fax_connection_test_upload(IWin32Window window, FAX_CONNECTION_TEST.PARAMS parms, string[] upload_files)
        {
            // The test's files are shown and uploaded in the same dialog. The method returns 0
            // whatever happens there.
            using (InspectionWizard iw = new InspectionWizard(upload_files))
            {
                iw.ShowDialog(window);
            }
            return 0;
        }

        private void InitializeComponent()
        {
            this.LoaderStateLabel = new System.Windows.Forms.Label();
            this.LoaderStateTextBox = new System.Windows.Forms.TextBox();
            this.FilesLabel = new System.Windows.Forms.Label();
            this.FilesListBox = new System.Windows.Forms.ListBox();
            this.NameLabel = new System.Windows.Forms.Label();
            this.NameTextBox = new System.Windows.Forms.TextBox();
            this.EmailLabel = new System.Windows.Forms.Label();
            this.EmailTextBox = new System.Windows.Forms.TextBox();
            this.CompanyLabel = new System.Windows.Forms.Label();
            this.CompanyTextBox = new System.Windows.Forms.TextBox();
            this.UploadButton = new System.Windows.Forms.Button();
            this.MyCloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LoaderStateLabel
            // 
            this.LoaderStateLabel.AutoSize = true;
            this.LoaderStateLabel.Location = new System.Drawing.Point(12, 12);
            this.LoaderStateLabel.Name = "LoaderStateLabel";
            this.LoaderStateLabel.Text = "Plug-in service:";
            // 
            // LoaderStateTextBox
            // 
            this.LoaderStateTextBox.Location = new System.Drawing.Point(15, 32);
            this.LoaderStateTextBox.Multiline = true;
            this.LoaderStateTextBox.Name = "LoaderStateTextBox";
            this.LoaderStateTextBox.ReadOnly = true;
            this.LoaderStateTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.LoaderStateTextBox.Size = new System.Drawing.Size(500, 120);
            this.LoaderStateTextBox.TabIndex = 0;
            // 
            // FilesLabel
            // 
            this.FilesLabel.AutoSize = true;
            this.FilesLabel.Location = new System.Drawing.Point(12, 162);
            this.FilesLabel.Name = "FilesLabel";
            this.FilesLabel.Text = "Files to send to support:";
            // 
            // FilesListBox
            // 
            this.FilesListBox.HorizontalScrollbar = true;
            this.FilesListBox.Location = new System.Drawing.Point(15, 182);
            this.FilesListBox.Name = "FilesListBox";
            this.FilesListBox.Size = new System.Drawing.Size(500, 100);
            this.FilesListBox.TabIndex = 1;
            // 
            // NameLabel
            // 
            this.NameLabel.AutoSize = true;
            this.NameLabel.Location = new System.Drawing.Point(12, 297);
            this.NameLabel.Name = "NameLabel";
            this.NameLabel.Text = "Your name:";
            // 
            // NameTextBox
            // 
            this.NameTextBox.Location = new System.Drawing.Point(140, 294);
            this.NameTextBox.Name = "NameTextBox";
            this.NameTextBox.Size = new System.Drawing.Size(375, 24);
            this.NameTextBox.TabIndex = 2;
            // 
            // EmailLabel
            // 
            this.EmailLabel.AutoSize = true;
            this.EmailLabel.Location = new System.Drawing.Point(12, 327);
            this.EmailLabel.Name = "EmailLabel";
            this.EmailLabel.Text = "E-mail:";
            // 
            // EmailTextBox
            // 
            this.EmailTextBox.Location = new System.Drawing.Point(140, 324);
            this.EmailTextBox.Name = "EmailTextBox";
            this.EmailTextBox.Size = new System.Drawing.Size(375, 24);
            this.EmailTextBox.TabIndex = 3;
            // 
            // CompanyLabel
            // 
            this.CompanyLabel.AutoSize = true;
            this.CompanyLabel.Location = new System.Drawing.Point(12, 357);
            this.CompanyLabel.Name = "CompanyLabel";
            this.CompanyLabel.Text = "Company:";
            // 
            // CompanyTextBox
            // 
            this.CompanyTextBox.Location = new System.Drawing.Point(140, 354);
            this.CompanyTextBox.Name = "CompanyTextBox";
            this.CompanyTextBox.Size = new System.Drawing.Size(375, 24);
            this.CompanyTextBox.TabIndex = 4;
            // 
            // UploadButton
            // 
            this.UploadButton.Location = new System.Drawing.Point(319, 392);
            this.UploadButton.Name = "UploadButton";
            this.UploadButton.Size = new System.Drawing.Size(93, 27);
            this.UploadButton.TabIndex = 5;
            this.UploadButton.Text = "Upload";
            this.UploadButton.UseCompatibleTextRendering = true;
            this.UploadButton.UseVisualStyleBackColor = true;
            this.UploadButton.Click += new System.EventHandler(this.UploadButton_Click);
            // 
            // MyCloseButton
            // 
            this.MyCloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.MyCloseButton.Location = new System.Drawing.Point(422, 392);
            this.MyCloseButton.Name = "MyCloseButton";
            this.MyCloseButton.Size = new System.Drawing.Size(93, 27);
            this.MyCloseButton.TabIndex = 6;
            this.MyCloseButton.Text = "Close";
            this.MyCloseButton.UseCompatibleTextRendering = true;
            this.MyCloseButton.UseVisualStyleBackColor = true;
            // 
            // InspectionWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCloseButton;
            this.ClientSize = new System.Drawing.Size(530, 431);
            this.Controls.Add(this.LoaderStateLabel);
            this.Controls.Add(this.LoaderStateTextBox);
            this.Controls.Add(this.FilesLabel);
            this.Controls.Add(this.FilesListBox);
            this.Controls.Add(this.NameLabel);
            this.Controls.Add(this.NameTextBox);
            this.Controls.Add(this.EmailLabel);
            this.Controls.Add(this.EmailTextBox);
            this.Controls.Add(this.CompanyLabel);
            this.Controls.Add(this.CompanyTextBox);
            this.Controls.Add(this.UploadButton);
            this.Controls.Add(this.MyCloseButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InspectionWizard";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label LoaderStateLabel;
        private System.Windows.Forms.TextBox LoaderStateTextBox;
        private System.Windows.Forms.Label FilesLabel;
        private System.Windows.Forms.ListBox FilesListBox;
        private System.Windows.Forms.Label NameLabel;
        private System.Windows.Forms.TextBox NameTextBox;
        private System.Windows.Forms.Label EmailLabel;
        private System.Windows.Forms.TextBox EmailTextBox;
        private System.Windows.Forms.Label CompanyLabel;
        private System.Windows.Forms.TextBox CompanyTextBox;
        private System.Windows.Forms.Button UploadButton;
        private System.Windows.Forms.Button MyCloseButton;
    }
}
