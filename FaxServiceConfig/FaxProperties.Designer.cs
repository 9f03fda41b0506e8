namespace TalriVia {
	partial class FaxProperties {
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		System.Windows.Forms.TabControl ConfigTabControl;
		System.Windows.Forms.TabPage SETUP_TAB;
		System.Windows.Forms.Button MyOKButton;
		System.Windows.Forms.Button MyCancelButton;
		System.Windows.Forms.ContextMenuStrip AdvancedContextMenuStrip;
		System.Windows.Forms.ToolStripMenuItem EditProviderXMLMenuItem;
		SplitButton AdvancedSettingsButton;
		System.Windows.Forms.ToolStripMenuItem SaveInstallFileMenuItem;
		System.Windows.Forms.TabPage LICENSE_TAB;
    System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
    System.Windows.Forms.Label label1;
    System.Windows.Forms.TextBox LicenseTextBox;
    System.Windows.Forms.Button ChangeLicenseButton;
		System.Windows.Forms.Label LicenseInfoLabel;
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose (bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent () {
			this.components = new System.ComponentModel.Container ();
			ConfigTabControl = new System.Windows.Forms.TabControl ();
			SETUP_TAB = new System.Windows.Forms.TabPage ();
			LICENSE_TAB = new System.Windows.Forms.TabPage ();
			LicenseInfoLabel = new System.Windows.Forms.Label ();
			flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel ();
			label1 = new System.Windows.Forms.Label ();
			LicenseTextBox = new System.Windows.Forms.TextBox ();
			ChangeLicenseButton = new System.Windows.Forms.Button ();
			MyOKButton = new System.Windows.Forms.Button ();
			MyCancelButton = new System.Windows.Forms.Button ();
			AdvancedContextMenuStrip = new System.Windows.Forms.ContextMenuStrip (this.components);
			SaveInstallFileMenuItem = new System.Windows.Forms.ToolStripMenuItem ();
			EditProviderXMLMenuItem = new System.Windows.Forms.ToolStripMenuItem ();
			AdvancedSettingsButton = new SplitButton ();
			ConfigTabControl.SuspendLayout ();
			LICENSE_TAB.SuspendLayout ();
			flowLayoutPanel1.SuspendLayout ();
			AdvancedContextMenuStrip.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// ConfigTabControl
			// 
			ConfigTabControl.Controls.Add (SETUP_TAB);
			ConfigTabControl.Controls.Add (LICENSE_TAB);
			ConfigTabControl.Location = new System.Drawing.Point (12, 12);
			ConfigTabControl.Name = "ConfigTabControl";
			ConfigTabControl.SelectedIndex = 0;
			ConfigTabControl.Size = new System.Drawing.Size (547, 447);
			ConfigTabControl.TabIndex = 0;
			// 
			// SETUP_TAB
			// 
			SETUP_TAB.Location = new System.Drawing.Point (4, 26);
			SETUP_TAB.Name = "SETUP_TAB";
			SETUP_TAB.Padding = new System.Windows.Forms.Padding(3);
			SETUP_TAB.Size = new System.Drawing.Size (539, 417);
			SETUP_TAB.TabIndex = 1;
			SETUP_TAB.Text = "Connection";
			SETUP_TAB.UseVisualStyleBackColor = true;
			// 
			// LICENSE_TAB
			// 
			LICENSE_TAB.Controls.Add (LicenseInfoLabel);
			LICENSE_TAB.Controls.Add (flowLayoutPanel1);
			LICENSE_TAB.Location = new System.Drawing.Point (4, 26);
			LICENSE_TAB.Name = "LICENSE_TAB";
			LICENSE_TAB.Size = new System.Drawing.Size (539, 417);
			LICENSE_TAB.TabIndex = 2;
			LICENSE_TAB.Text = "License";
			LICENSE_TAB.UseVisualStyleBackColor = true;
			// 
			// LicenseInfoLabel
			// 
			LicenseInfoLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
			LicenseInfoLabel.Location = new System.Drawing.Point (46, 67);
			LicenseInfoLabel.Name = "LicenseInfoLabel";
			LicenseInfoLabel.Size = new System.Drawing.Size (447, 45);
			LicenseInfoLabel.TabIndex = 3;
			LicenseInfoLabel.Text = ".";
			// 
			// flowLayoutPanel1
			// 
			flowLayoutPanel1.Controls.Add (label1);
			flowLayoutPanel1.Controls.Add (LicenseTextBox);
			flowLayoutPanel1.Controls.Add (ChangeLicenseButton);
			flowLayoutPanel1.Location = new System.Drawing.Point (16, 20);
			flowLayoutPanel1.Name = "flowLayoutPanel1";
			flowLayoutPanel1.Size = new System.Drawing.Size (510, 40);
			flowLayoutPanel1.TabIndex = 2;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point (3, 0);
			label1.Name = "label1";
			label1.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
			label1.Size = new System.Drawing.Size (89, 23);
			label1.TabIndex = 0;
			label1.Text = "Product key:";
			// 
			// LicenseTextBox
			// 
			LicenseTextBox.Font = new System.Drawing.Font ("Courier New", 9F);
			LicenseTextBox.Location = new System.Drawing.Point (98, 3);
			LicenseTextBox.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
			LicenseTextBox.Name = "LicenseTextBox";
			LicenseTextBox.ReadOnly = true;
			LicenseTextBox.Size = new System.Drawing.Size (266, 24);
			LicenseTextBox.TabIndex = 1;
			// 
			// ChangeLicenseButton
			// 
			ChangeLicenseButton.Location = new System.Drawing.Point (377, 2);
			ChangeLicenseButton.Margin = new System.Windows.Forms.Padding (3, 2, 3, 3);
			ChangeLicenseButton.Name = "ChangeLicenseButton";
			ChangeLicenseButton.Size = new System.Drawing.Size (97, 24);
			ChangeLicenseButton.TabIndex = 2;
			ChangeLicenseButton.Text = "Update...";
			ChangeLicenseButton.UseCompatibleTextRendering = true;
			ChangeLicenseButton.UseVisualStyleBackColor = true;
			ChangeLicenseButton.Click += new System.EventHandler (ChangeLicenseButton_Click);
			// 
			// MyOKButton
			// 
			MyOKButton.Location = new System.Drawing.Point (374, 467);
			MyOKButton.Name = "MyOKButton";
			MyOKButton.Size = new System.Drawing.Size (85, 25);
			MyOKButton.TabIndex = 1;
			MyOKButton.Text = "Save";
			MyOKButton.UseCompatibleTextRendering = true;
			MyOKButton.UseVisualStyleBackColor = true;
			MyOKButton.Click += new System.EventHandler (MyOKButton_Click);
			// 
			// MyCancelButton
			// 
			MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			MyCancelButton.Location = new System.Drawing.Point (474, 467);
			MyCancelButton.Name = "MyCancelButton";
			MyCancelButton.Size = new System.Drawing.Size (85, 25);
			MyCancelButton.TabIndex = 2;
			MyCancelButton.Text = "Cancel";
			MyCancelButton.UseCompatibleTextRendering = true;
			MyCancelButton.UseVisualStyleBackColor = true;
			// 
			// AdvancedContextMenuStrip
			// 
			AdvancedContextMenuStrip.Items.AddRange (new System.Windows.Forms.ToolStripItem[] {
            SaveInstallFileMenuItem,
            EditProviderXMLMenuItem});
			AdvancedContextMenuStrip.Name = "contextMenuStrip1";
			AdvancedContextMenuStrip.Size = new System.Drawing.Size (345, 52);
			AdvancedContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler (AdvancedContextMenuStrip_Opening);
			// 
			// SaveInstallFileMenuItem
			// 
			SaveInstallFileMenuItem.Name = "SaveInstallFileMenuItem";
			SaveInstallFileMenuItem.Size = new System.Drawing.Size (344, 24);
			SaveInstallFileMenuItem.Text = "Create automated setup properties file...";
			SaveInstallFileMenuItem.Click += new System.EventHandler (SaveInstallFileMenuItem_Click);
			// 
			// EditProviderXMLMenuItem
			// 
			EditProviderXMLMenuItem.Name = "EditProviderXMLMenuItem";
			EditProviderXMLMenuItem.Size = new System.Drawing.Size (344, 24);
			EditProviderXMLMenuItem.Text = "Edit plug-in service XML...";
			EditProviderXMLMenuItem.Click += new System.EventHandler (EditProviderXMLMenuItem_Click);
			// 
			// AdvancedSettingsButton
			// 
			AdvancedSettingsButton.AutoSize = true;
			AdvancedSettingsButton.ContextMenuStrip = AdvancedContextMenuStrip;
			AdvancedSettingsButton.Location = new System.Drawing.Point (12, 467);
			AdvancedSettingsButton.Name = "AdvancedSettingsButton";
			AdvancedSettingsButton.Size = new System.Drawing.Size (170, 25);
			AdvancedSettingsButton.TabIndex = 6;
			AdvancedSettingsButton.Text = "Advanced Setup...";
			AdvancedSettingsButton.UseCompatibleTextRendering = true;
			AdvancedSettingsButton.UseVisualStyleBackColor = true;
			AdvancedSettingsButton.Click += new System.EventHandler (AdvancedSettingsButton_Click);
			// 
			// FaxProperties
			// 
			this.AcceptButton = MyOKButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF (8F, 17F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = MyCancelButton;
			this.ClientSize = new System.Drawing.Size (574, 499);
			this.Controls.Add (MyCancelButton);
			this.Controls.Add (AdvancedSettingsButton);
			this.Controls.Add (ConfigTabControl);
			this.Controls.Add (MyOKButton);
			this.Font = new System.Drawing.Font ("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte) (0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FaxProperties";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Properties";
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler (this.FaxProperties_HelpRequested);
			ConfigTabControl.ResumeLayout (false);
			LICENSE_TAB.ResumeLayout (false);
			flowLayoutPanel1.ResumeLayout (false);
			flowLayoutPanel1.PerformLayout ();
			AdvancedContextMenuStrip.ResumeLayout (false);
			this.ResumeLayout (false);
			this.PerformLayout ();
		}

		#endregion
	}
}
