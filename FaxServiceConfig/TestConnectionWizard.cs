using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The VoIP Fax Support Test (main window, /ratestfax): with the fax services stopped
    /// (UnloadReload), it sends the test page through FAX_CONNECTION_TEST over the IP fax
    /// settings to the number the user enters, shows each stage of the call (STAGE_LABEL) and the
    /// result, writes the test's log beside the fax service provider's logs and offers it for
    /// upload. Settings changed for the test (Settings..., FaxProperties in test mode) are saved
    /// before the services start again.
    /// </summary>
    class TestConnectionWizard : Form
    {
        FAX_CONNECTION_TEST.PARAMS parms = new FAX_CONNECTION_TEST.PARAMS();
        FAX_CONNECTION_TEST test;
        STAGE_LABEL[] stage_labels;
        /// <summary>
        /// Hash of the IP fax settings in Program.drivers_cfg when the wizard is built;
        /// test_callout saves the drivers config only if the hash differs afterwards.
        /// </summary>
        int settings_hashcode;
        DateTime started;
        string log_file;
        Form unload_reload;

        public static void run_inside_unload_reload(Form owner)
        {
            using (TestConnectionWizard tcw = new TestConnectionWizard())
            {
                UnloadReload.CALLOUTS callouts;
                callouts.save_config = tcw.test_callout;
                callouts.after_save = null;
                using (UnloadReload ur = new UnloadReload(ref callouts, 0))
                {
                    // Set before ShowDialog, because test_callout runs inside it and shows the
                    // wizard over this window.
                    tcw.unload_reload = ur;
                    ur.ShowDialog(owner);
                }
            }
        }

        /// <summary>
        /// UnloadReload's step between stopping the services and starting them again: false runs
        /// the test, true gives the text shown after it.
        /// </summary>
        string test_callout(bool get_prompt)
        {
            if (get_prompt)
                return "The VoIP Fax Support Test is done.";
            // Blocks until the wizard closes, so any changed settings are saved before
            // UnloadReload starts the services again.
            ShowDialog(unload_reload);
            if (IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg).total_hashcode() != settings_hashcode)
                Program.save_configs(Program.SAVE_CONFIG_FLAGS.Drivers);
            return null;
        }

        public TestConnectionWizard()
        {
            InitializeComponent();
            this.Text = "VoIP Fax Support Test";
            this.Icon = Properties.Resources.FaxMachine;
            stage_labels = new STAGE_LABEL[] { InitializingStageLabel, CallingStageLabel, AnsweringStageLabel, FaxingStageLabel, DisconnectedStageLabel };
            foreach (STAGE_LABEL sl in stage_labels)
                sl.InnerColor = Color.Gray;

            IPFAX_CONFIG ipfc = IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg);
            ipfc.copy(parms.new_PARAMS_SIP_STORAGE_2());
            settings_hashcode = ipfc.total_hashcode();
            parms.properties_dialog = FaxProperties.fax_connection_test_properties;
            parms.upload_dialog = InspectionWizard.fax_connection_test_upload;
            // Both point to the fax service provider's log folder, and UploadButton collects the
            // call audio from there.
            parms.log_path = parms.audio_output_path = Program.fsu.cfg_fsp_log_path;
            show_settings();
        }

        void show_settings()
        {
            SettingsLabel.Text = (parms.sip_remote_ip_address_is_proxy ? "SIP proxy: " : "Gateway: ") + parms.sip_remote_ip_address;
        }

        private void SettingsButton_Click(object sender, EventArgs e)
        {
            parms.properties_dialog(this, parms);
            show_settings();
        }

        private void StartButton_Click(object sender, EventArgs e)
        {
            // These are never enabled again, so a wizard runs at most one test.
            StartButton.Enabled = SettingsButton.Enabled = DialNumberTextBox.Enabled = false;
            parms.dial_number = DialNumberTextBox.Text.Trim();
            parms.local_csid = parms.sip_phone_number;
            // Marks which CallAudio*.wav files belong to this test.
            started = DateTime.Now;
            test = new FAX_CONNECTION_TEST(parms);
            StageTimer.Start();
        }

        /// <summary>
        /// Follows the test: its send starts once the engine is up, the stage reached is lit, and
        /// at the end the result is shown and the log written.
        /// </summary>
        private void StageTimer_Tick(object sender, EventArgs e)
        {
            FB_ERROR error;
            FAX_CONNECTION_TEST.STATE state = test.get_state(out error);
            if (state == FAX_CONNECTION_TEST.STATE.InitializingDone)
                test.start_send();
            // This is an index into the five stage_labels. States between InitializingFailed and
            // Disconnecting must land on 0 through 3 after subtracting 2, so reordering the enum
            // shifts the lit labels or overruns the array.
            int stage = state <= FAX_CONNECTION_TEST.STATE.InitializingFailed ? 0
                : state >= FAX_CONNECTION_TEST.STATE.Disconnecting ? 4 : (int)state - 2;
            // Done when initialization fails, initialization ends with an error, or the call has
            // disconnected and the final send XML is available.
            bool done = state == FAX_CONNECTION_TEST.STATE.InitializingFailed
                || state == FAX_CONNECTION_TEST.STATE.InitializingDone && error != null
                || state >= FAX_CONNECTION_TEST.STATE.Disconnected && test.send_final_xml != null;
            for (int i = 0; i < stage; i++)
                stage_labels[i].InnerColor = Color.LimeGreen;
            // The current stage is gold while running, then green or red by outcome.
            stage_labels[stage].InnerColor = !done ? Color.Gold : error == null ? Color.LimeGreen : Color.Red;
            if (!done)
            {
                stage_labels[stage].animate();
                return;
            }
            StageTimer.Stop();
            stage_labels[stage].anim_reset();
            stage_labels[stage].Invalidate();
            // This overwrites the previous run's log, and log_file is kept for Upload.
            File.WriteAllText(log_file = Path.Combine(parms.log_path, "FaxConnectionTest.log"), test.get_log());
            // Read before Dispose, since the page count comes from the test's own port.
            string result = error == null
                ? string.Format("The test fax was sent: {0} page(s).", test.send_dotfax_port.fax_status.page_count)
                : "The test fax failed: " + error.error_message;
            test.Dispose();
            test = null;
            UploadButton.Enabled = true;
            ResultLabel.Text = result;
        }

        private void UploadButton_Click(object sender, EventArgs e)
        {
            List<string> files = new List<string>();
            files.Add(log_file);
            // Only audio written since Start belongs to this test; older files in the same folder
            // are left out.
            foreach (string wav in Directory.GetFiles(parms.audio_output_path, "CallAudio*.wav"))
                if (File.GetLastWriteTime(wav) >= started)
                    files.Add(wav);
            parms.upload_dialog(this, parms, files.ToArray());
        }

        private void TestConnectionWizard_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (test != null)
            {
                // The timer stops before Dispose, so no later tick can reach a disposed test.
                StageTimer.Stop();
                test.abort();
                test.Dispose();
                test = null;
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SettingsLabel = new System.Windows.Forms.Label();
            this.SettingsButton = new System.Windows.Forms.Button();
            this.DialNumberLabel = new System.Windows.Forms.Label();
            this.DialNumberTextBox = new System.Windows.Forms.TextBox();
            this.StartButton = new System.Windows.Forms.Button();
            this.InitializingStageLabel = new TalriVia.STAGE_LABEL();
            this.CallingStageLabel = new TalriVia.STAGE_LABEL();
            this.AnsweringStageLabel = new TalriVia.STAGE_LABEL();
            this.FaxingStageLabel = new TalriVia.STAGE_LABEL();
            this.DisconnectedStageLabel = new TalriVia.STAGE_LABEL();
            this.ResultLabel = new System.Windows.Forms.Label();
            this.UploadButton = new System.Windows.Forms.Button();
            this.MyCloseButton = new System.Windows.Forms.Button();
            this.StageTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // SettingsLabel
            // 
            this.SettingsLabel.Location = new System.Drawing.Point(12, 16);
            this.SettingsLabel.Name = "SettingsLabel";
            this.SettingsLabel.Size = new System.Drawing.Size(400, 20);
            this.SettingsLabel.UseCompatibleTextRendering = true;
            // 
            // SettingsButton
            // 
            this.SettingsButton.Location = new System.Drawing.Point(422, 12);
            this.SettingsButton.Name = "SettingsButton";
            this.SettingsButton.Size = new System.Drawing.Size(93, 27);
            this.SettingsButton.TabIndex = 2;
            this.SettingsButton.Text = "Settings...";
            this.SettingsButton.UseCompatibleTextRendering = true;
            this.SettingsButton.UseVisualStyleBackColor = true;
            this.SettingsButton.Click += new System.EventHandler(this.SettingsButton_Click);
            // 
            // DialNumberLabel
            // 
            this.DialNumberLabel.AutoSize = true;
            this.DialNumberLabel.Location = new System.Drawing.Point(12, 53);
            this.DialNumberLabel.Name = "DialNumberLabel";
            this.DialNumberLabel.Text = "Send the test fax to:";
            // 
            // DialNumberTextBox
            // 
            this.DialNumberTextBox.Location = new System.Drawing.Point(160, 50);
            this.DialNumberTextBox.Name = "DialNumberTextBox";
            this.DialNumberTextBox.Size = new System.Drawing.Size(252, 24);
            this.DialNumberTextBox.TabIndex = 0;
            // 
            // StartButton
            // 
            this.StartButton.Location = new System.Drawing.Point(422, 48);
            this.StartButton.Name = "StartButton";
            this.StartButton.Size = new System.Drawing.Size(93, 27);
            this.StartButton.TabIndex = 1;
            this.StartButton.Text = "Start";
            this.StartButton.UseCompatibleTextRendering = true;
            this.StartButton.UseVisualStyleBackColor = true;
            this.StartButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // the stage labels
            // 
            this.InitializingStageLabel.Location = new System.Drawing.Point(12, 92);
            this.InitializingStageLabel.Name = "InitializingStageLabel";
            this.InitializingStageLabel.Text = "Initializing";
            this.CallingStageLabel.Location = new System.Drawing.Point(114, 92);
            this.CallingStageLabel.Name = "CallingStageLabel";
            this.CallingStageLabel.Text = "Calling";
            this.AnsweringStageLabel.Location = new System.Drawing.Point(216, 92);
            this.AnsweringStageLabel.Name = "AnsweringStageLabel";
            this.AnsweringStageLabel.Text = "Answering";
            this.FaxingStageLabel.Location = new System.Drawing.Point(318, 92);
            this.FaxingStageLabel.Name = "FaxingStageLabel";
            this.FaxingStageLabel.Text = "Faxing";
            this.DisconnectedStageLabel.Location = new System.Drawing.Point(420, 92);
            this.DisconnectedStageLabel.Name = "DisconnectedStageLabel";
            this.DisconnectedStageLabel.Text = "Done";
            foreach (STAGE_LABEL sl in new STAGE_LABEL[] { InitializingStageLabel, CallingStageLabel, AnsweringStageLabel, FaxingStageLabel, DisconnectedStageLabel })
            {
                sl.Size = new System.Drawing.Size(95, 32);
                sl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                sl.UseCompatibleTextRendering = true;
            }
            // 
            // ResultLabel
            // 
            this.ResultLabel.Location = new System.Drawing.Point(12, 138);
            this.ResultLabel.Name = "ResultLabel";
            this.ResultLabel.Size = new System.Drawing.Size(503, 40);
            this.ResultLabel.UseCompatibleTextRendering = true;
            // 
            // UploadButton
            // 
            this.UploadButton.Enabled = false;
            this.UploadButton.Location = new System.Drawing.Point(319, 188);
            this.UploadButton.Name = "UploadButton";
            this.UploadButton.Size = new System.Drawing.Size(93, 27);
            this.UploadButton.TabIndex = 3;
            this.UploadButton.Text = "Upload...";
            this.UploadButton.UseCompatibleTextRendering = true;
            this.UploadButton.UseVisualStyleBackColor = true;
            this.UploadButton.Click += new System.EventHandler(this.UploadButton_Click);
            // 
            // MyCloseButton
            // 
            this.MyCloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.MyCloseButton.Location = new System.Drawing.Point(422, 188);
            this.MyCloseButton.Name = "MyCloseButton";
            this.MyCloseButton.Size = new System.Drawing.Size(93, 27);
            this.MyCloseButton.TabIndex = 4;
            this.MyCloseButton.Text = "Close";
            this.MyCloseButton.UseCompatibleTextRendering = true;
            this.MyCloseButton.UseVisualStyleBackColor = true;
            // 
            // StageTimer
            // 
            this.StageTimer.Interval = 250;
            this.StageTimer.Tick += new System.EventHandler(this.StageTimer_Tick);
            // 
            // TestConnectionWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCloseButton;
            this.ClientSize = new System.Drawing.Size(530, 227);
            this.Controls.Add(this.SettingsLabel);
            this.Controls.Add(this.SettingsButton);
            this.Controls.Add(this.DialNumberLabel);
            this.Controls.Add(this.DialNumberTextBox);
            this.Controls.Add(this.StartButton);
            this.Controls.Add(this.InitializingStageLabel);
            this.Controls.Add(this.CallingStageLabel);
            this.Controls.Add(this.AnsweringStageLabel);
            this.Controls.Add(this.FaxingStageLabel);
            this.Controls.Add(this.DisconnectedStageLabel);
            this.Controls.Add(this.ResultLabel);
            this.Controls.Add(this.UploadButton);
            this.Controls.Add(this.MyCloseButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TestConnectionWizard";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TestConnectionWizard_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label SettingsLabel;
        private System.Windows.Forms.Button SettingsButton;
        private System.Windows.Forms.Label DialNumberLabel;
        private System.Windows.Forms.TextBox DialNumberTextBox;
        private System.Windows.Forms.Button StartButton;
        private STAGE_LABEL InitializingStageLabel;
        private STAGE_LABEL CallingStageLabel;
        private STAGE_LABEL AnsweringStageLabel;
        private STAGE_LABEL FaxingStageLabel;
        private STAGE_LABEL DisconnectedStageLabel;
        private System.Windows.Forms.Label ResultLabel;
        private System.Windows.Forms.Button UploadButton;
        private System.Windows.Forms.Button MyCloseButton;
        private System.Windows.Forms.Timer StageTimer;
    }
}
