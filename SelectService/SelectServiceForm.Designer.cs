namespace TalriVia.SelectService
{
	partial class SelectServiceForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.PagePanel = new System.Windows.Forms.Panel();
			this.ChoicePanel = new System.Windows.Forms.Panel();
			this.ChoiceLabel = new System.Windows.Forms.Label();
			this.FoIPRadioButton = new System.Windows.Forms.RadioButton();
			this.EvvitorRadioButton = new System.Windows.Forms.RadioButton();
			this.ProductKeyPage = new TalriVia.SelectService.GetProductKey();
			this.EvvitorIdPage = new TalriVia.Evvitor.EvvitorIdControl();
			this.EvvitorPKPanel = new System.Windows.Forms.Panel();
			this.EvvitorPKLabel = new System.Windows.Forms.Label();
			this.EvvitorPKPage = new TalriVia.SelectService.EvvitorPKControl();
			this.ButtonPanel = new System.Windows.Forms.Panel();
			this.BackButton = new System.Windows.Forms.Button();
			this.NextButton = new System.Windows.Forms.Button();
			this.CancelSetupButton = new System.Windows.Forms.Button();
			this.PagePanel.SuspendLayout();
			this.ChoicePanel.SuspendLayout();
			this.EvvitorPKPanel.SuspendLayout();
			this.ButtonPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// PagePanel
			// 
			this.PagePanel.Controls.Add(this.ChoicePanel);
			this.PagePanel.Controls.Add(this.ProductKeyPage);
			this.PagePanel.Controls.Add(this.EvvitorIdPage);
			this.PagePanel.Controls.Add(this.EvvitorPKPanel);
			this.PagePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.PagePanel.Name = "PagePanel";
			this.PagePanel.TabIndex = 0;
			// 
			// ChoicePanel
			// 
			this.ChoicePanel.Controls.Add(this.ChoiceLabel);
			this.ChoicePanel.Controls.Add(this.FoIPRadioButton);
			this.ChoicePanel.Controls.Add(this.EvvitorRadioButton);
			this.ChoicePanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ChoicePanel.Name = "ChoicePanel";
			this.ChoicePanel.TabIndex = 0;
			// 
			// ChoiceLabel
			// 
			this.ChoiceLabel.Location = new System.Drawing.Point(36, 21);
			this.ChoiceLabel.Name = "ChoiceLabel";
			this.ChoiceLabel.Size = new System.Drawing.Size(600, 40);
			this.ChoiceLabel.TabIndex = 0;
			this.ChoiceLabel.Text = "Which fax service is the plug-in to use?";
			// 
			// FoIPRadioButton
			// 
			this.FoIPRadioButton.AutoSize = true;
			this.FoIPRadioButton.Location = new System.Drawing.Point(40, 72);
			this.FoIPRadioButton.Name = "FoIPRadioButton";
			this.FoIPRadioButton.TabIndex = 1;
			this.FoIPRadioButton.Text = "IP fax through my own SIP gateway or provider";
			// 
			// EvvitorRadioButton
			// 
			this.EvvitorRadioButton.AutoSize = true;
			this.EvvitorRadioButton.Location = new System.Drawing.Point(40, 104);
			this.EvvitorRadioButton.Name = "EvvitorRadioButton";
			this.EvvitorRadioButton.TabIndex = 2;
			this.EvvitorRadioButton.Text = "SelteTra fax service";
			// 
			// ProductKeyPage
			// 
			this.ProductKeyPage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ProductKeyPage.Name = "ProductKeyPage";
			this.ProductKeyPage.TabIndex = 1;
			// 
			// EvvitorIdPage
			// 
			this.EvvitorIdPage.Dock = System.Windows.Forms.DockStyle.Fill;
			this.EvvitorIdPage.Name = "EvvitorIdPage";
			this.EvvitorIdPage.TabIndex = 2;
			// 
			// EvvitorPKPanel
			// 
			this.EvvitorPKPanel.Controls.Add(this.EvvitorPKLabel);
			this.EvvitorPKPanel.Controls.Add(this.EvvitorPKPage);
			this.EvvitorPKPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.EvvitorPKPanel.Name = "EvvitorPKPanel";
			this.EvvitorPKPanel.TabIndex = 3;
			// 
			// EvvitorPKLabel
			// 
			this.EvvitorPKLabel.Location = new System.Drawing.Point(36, 21);
			this.EvvitorPKLabel.Name = "EvvitorPKLabel";
			this.EvvitorPKLabel.Size = new System.Drawing.Size(600, 40);
			this.EvvitorPKLabel.TabIndex = 0;
			this.EvvitorPKLabel.Text = "Enter the product key of your SelteTra plug-in:";
			// 
			// EvvitorPKPage
			// 
			this.EvvitorPKPage.Location = new System.Drawing.Point(40, 64);
			this.EvvitorPKPage.Name = "EvvitorPKPage";
			this.EvvitorPKPage.Size = new System.Drawing.Size(160, 92);
			this.EvvitorPKPage.TabIndex = 1;
			// 
			// ButtonPanel
			// 
			this.ButtonPanel.Controls.Add(this.BackButton);
			this.ButtonPanel.Controls.Add(this.NextButton);
			this.ButtonPanel.Controls.Add(this.CancelSetupButton);
			this.ButtonPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.ButtonPanel.Name = "ButtonPanel";
			this.ButtonPanel.Size = new System.Drawing.Size(700, 48);
			this.ButtonPanel.TabIndex = 1;
			// 
			// BackButton
			// 
			this.BackButton.Location = new System.Drawing.Point(404, 12);
			this.BackButton.Name = "BackButton";
			this.BackButton.Size = new System.Drawing.Size(88, 26);
			this.BackButton.TabIndex = 0;
			this.BackButton.Text = "< Back";
			this.BackButton.Click += new System.EventHandler(this.BackButton_Click);
			// 
			// NextButton
			// 
			this.NextButton.Location = new System.Drawing.Point(498, 12);
			this.NextButton.Name = "NextButton";
			this.NextButton.Size = new System.Drawing.Size(88, 26);
			this.NextButton.TabIndex = 1;
			this.NextButton.Text = "Next >";
			this.NextButton.Click += new System.EventHandler(this.NextButton_Click);
			// 
			// CancelSetupButton
			// 
			this.CancelSetupButton.Location = new System.Drawing.Point(600, 12);
			this.CancelSetupButton.Name = "CancelSetupButton";
			this.CancelSetupButton.Size = new System.Drawing.Size(88, 26);
			this.CancelSetupButton.TabIndex = 2;
			this.CancelSetupButton.Text = "Cancel";
			this.CancelSetupButton.Click += new System.EventHandler(this.CancelSetupButton_Click);
			// 
			// SelectServiceForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(700, 460);
			this.Controls.Add(this.PagePanel);
			this.Controls.Add(this.ButtonPanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "SelectServiceForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.PagePanel.ResumeLayout(false);
			this.ChoicePanel.ResumeLayout(false);
			this.ChoicePanel.PerformLayout();
			this.EvvitorPKPanel.ResumeLayout(false);
			this.ButtonPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.Panel PagePanel;
		private System.Windows.Forms.Panel ChoicePanel;
		private System.Windows.Forms.Label ChoiceLabel;
		private System.Windows.Forms.RadioButton FoIPRadioButton;
		private System.Windows.Forms.RadioButton EvvitorRadioButton;
		private GetProductKey ProductKeyPage;
		private TalriVia.Evvitor.EvvitorIdControl EvvitorIdPage;
		private System.Windows.Forms.Panel EvvitorPKPanel;
		private System.Windows.Forms.Label EvvitorPKLabel;
		private EvvitorPKControl EvvitorPKPage;
		private System.Windows.Forms.Panel ButtonPanel;
		private System.Windows.Forms.Button BackButton;
		private System.Windows.Forms.Button NextButton;
		private System.Windows.Forms.Button CancelSetupButton;
	}
}
