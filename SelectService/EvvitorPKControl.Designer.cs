namespace TalriVia.SelectService
{
    partial class EvvitorPKControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LicenseTextBox = new System.Windows.Forms.MaskedTextBox();
            this.ValidatedLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LicenseTextBox
            // 
            this.LicenseTextBox.Anchor = ( ( System.Windows.Forms.AnchorStyles )( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.LicenseTextBox.Font = new System.Drawing.Font( "Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            this.LicenseTextBox.Location = new System.Drawing.Point( 0, 6 );
            this.LicenseTextBox.Mask = ">AAAA-AAAA-AAAA";
            this.LicenseTextBox.Name = "LicenseTextBox";
            this.LicenseTextBox.Size = new System.Drawing.Size( 114, 21 );
            this.LicenseTextBox.TabIndex = 2;
            this.LicenseTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler( this.EvvitorLicenseTextBox_KeyPress );
            this.LicenseTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler( this.LicenseTextBox_KeyUp );
            // 
            // ValidatedLabel
            // 
            this.ValidatedLabel.AutoSize = true;
            this.ValidatedLabel.Location = new System.Drawing.Point( 34, 43 );
            this.ValidatedLabel.Name = "ValidatedLabel";
            this.ValidatedLabel.Size = new System.Drawing.Size( 0, 13 );
            this.ValidatedLabel.TabIndex = 3;
            this.ValidatedLabel.Visible = false;
            this.ValidatedLabel.TextChanged += new System.EventHandler( this.ValidatedLabel_TextChanged );
            // 
            // EvvitorPKControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add( this.ValidatedLabel );
            this.Controls.Add( this.LicenseTextBox );
            this.Name = "EvvitorPKControl";
            this.Size = new System.Drawing.Size( 108, 92 );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        public System.Windows.Forms.MaskedTextBox LicenseTextBox;
        private System.Windows.Forms.Label ValidatedLabel;

    }
}
