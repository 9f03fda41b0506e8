using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// Asks for a new product key. Each change is checked with Program.validate_key, and OK is
    /// enabled only for a key it finds valid; license_key is the key as entered.
    /// </summary>
    class LicenseDialog : Form
    {
        /// <summary>
        /// A product key's shape, as it is typed: four groups of six characters.
        /// </summary>
        const string key_mask = ">AAAAAA-AAAAAA->&&&&&&-&&&&&&";
        /// <summary>
        /// W is a wide character, so the measured sample leaves room for any key typed in the box's
        /// font.
        /// </summary>
        const string key_sample = "WWWWWW-WWWWWW-WWWWWW-WWWWWW";

        public string license_key
        {
            // With the default TextMaskFormat this text includes the mask's dashes.
            get { return LicenseTextBox.Text; }
        }

        public LicenseDialog()
        {
            InitializeComponent();
            this.Icon = Properties.Resources.FaxMachine;
            this.WizardSplashLabel.Text = Program.strings[FaxServiceConfig_Strings.I_WIZBODY_TEXT];
            this.LicenseLabel.Text = Program.strings[FaxServiceConfig_Strings.I_LICENSE];
            set_license_key_tb_width(LicenseTextBox);
        }

        /// <summary>
        /// Makes the text box just wide enough for a whole product key in its font.
        /// </summary>
        public static void set_license_key_tb_width(TextBoxBase tb)
        {
            // The extra box height leaves room for the border and margins, which MeasureText does
            // not count.
            tb.Width = TextRenderer.MeasureText(key_sample, tb.Font).Width + tb.Height;
        }

        private void LicenseTextBox_TextChanged(object sender, EventArgs e)
        {
            Program.ValidateKey vk = Program.validate_key(LicenseTextBox.Text);
            ValidatedLabel.Text = vk == Program.ValidateKey.Valid ? Program.strings[FaxServiceConfig_Strings.I_VALIDATED] : Program.validate_key_err(vk);
            // OK starts disabled and follows every edit, so neither OK nor Enter through
            // AcceptButton can close the dialog with an invalid key.
            MyOKButton.Enabled = vk == Program.ValidateKey.Valid;
        }

        private void InitializeComponent()
        {
            this.WizardSplashLabel = new System.Windows.Forms.Label();
            this.LicenseLabel = new System.Windows.Forms.Label();
            this.LicenseTextBox = new System.Windows.Forms.MaskedTextBox();
            this.ValidatedLabel = new System.Windows.Forms.Label();
            this.MyOKButton = new System.Windows.Forms.Button();
            this.MyCancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // WizardSplashLabel
            // 
            this.WizardSplashLabel.Location = new System.Drawing.Point(16, 12);
            this.WizardSplashLabel.Name = "WizardSplashLabel";
            this.WizardSplashLabel.Size = new System.Drawing.Size(420, 40);
            this.WizardSplashLabel.UseCompatibleTextRendering = true;
            // 
            // LicenseLabel
            // 
            this.LicenseLabel.AutoSize = true;
            this.LicenseLabel.Location = new System.Drawing.Point(16, 60);
            this.LicenseLabel.Name = "LicenseLabel";
            // 
            // LicenseTextBox
            // 
            this.LicenseTextBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenseTextBox.Location = new System.Drawing.Point(19, 82);
            this.LicenseTextBox.Mask = key_mask;
            this.LicenseTextBox.Name = "LicenseTextBox";
            this.LicenseTextBox.Size = new System.Drawing.Size(265, 24);
            this.LicenseTextBox.TabIndex = 0;
            this.LicenseTextBox.TextChanged += new System.EventHandler(this.LicenseTextBox_TextChanged);
            // 
            // ValidatedLabel
            // 
            this.ValidatedLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ValidatedLabel.Location = new System.Drawing.Point(16, 116);
            this.ValidatedLabel.Name = "ValidatedLabel";
            this.ValidatedLabel.Size = new System.Drawing.Size(420, 22);
            this.ValidatedLabel.UseCompatibleTextRendering = true;
            // 
            // MyOKButton
            // 
            this.MyOKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.MyOKButton.Enabled = false;
            this.MyOKButton.Location = new System.Drawing.Point(240, 150);
            this.MyOKButton.Name = "MyOKButton";
            this.MyOKButton.Size = new System.Drawing.Size(93, 27);
            this.MyOKButton.TabIndex = 1;
            this.MyOKButton.Text = "OK";
            this.MyOKButton.UseCompatibleTextRendering = true;
            this.MyOKButton.UseVisualStyleBackColor = true;
            // 
            // MyCancelButton
            // 
            this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.MyCancelButton.Location = new System.Drawing.Point(343, 150);
            this.MyCancelButton.Name = "MyCancelButton";
            this.MyCancelButton.Size = new System.Drawing.Size(93, 27);
            this.MyCancelButton.TabIndex = 2;
            this.MyCancelButton.Text = "Cancel";
            this.MyCancelButton.UseCompatibleTextRendering = true;
            this.MyCancelButton.UseVisualStyleBackColor = true;
            // 
            // LicenseDialog
            // 
            this.AcceptButton = this.MyOKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCancelButton;
            this.ClientSize = new System.Drawing.Size(452, 192);
            this.Controls.Add(this.WizardSplashLabel);
            this.Controls.Add(this.LicenseLabel);
            this.Controls.Add(this.LicenseTextBox);
            this.Controls.Add(this.ValidatedLabel);
            this.Controls.Add(this.MyOKButton);
            this.Controls.Add(this.MyCancelButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LicenseDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Change License";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label WizardSplashLabel;
        private System.Windows.Forms.Label LicenseLabel;
        private System.Windows.Forms.MaskedTextBox LicenseTextBox;
        private System.Windows.Forms.Label ValidatedLabel;
        private System.Windows.Forms.Button MyOKButton;
        private System.Windows.Forms.Button MyCancelButton;
    }
}
