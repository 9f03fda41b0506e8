namespace TalriVia.Evvitor
{
    partial class EvvitorIdControl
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
            this.CustomerIdLabel = new System.Windows.Forms.Label();
            this.CustomerIDTextBox = new System.Windows.Forms.TextBox();
            this.WizardSplashLabel = new System.Windows.Forms.Label();
            this.ValidatedLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // CustomerIdLabel
            // 
            this.CustomerIdLabel.AutoSize = true;
            this.CustomerIdLabel.Location = new System.Drawing.Point( 27, 67 );
            this.CustomerIdLabel.Name = "CustomerIdLabel";
            this.CustomerIdLabel.Size = new System.Drawing.Size( 121, 13 );
            this.CustomerIdLabel.TabIndex = 7;
            this.CustomerIdLabel.Text = "Enter Your Customer ID:";
            // 
            // CustomerIDTextBox
            // 
            this.CustomerIDTextBox.Location = new System.Drawing.Point( 30, 83 );
            this.CustomerIDTextBox.Name = "CustomerIDTextBox";
            this.CustomerIDTextBox.Size = new System.Drawing.Size( 225, 20 );
            this.CustomerIDTextBox.TabIndex = 6;
            this.CustomerIDTextBox.TextChanged += new System.EventHandler( this.CustomerIDTextBox_TextChanged );
            // 
            // WizardSplashLabel
            // 
            this.WizardSplashLabel.Location = new System.Drawing.Point( 27, 17 );
            this.WizardSplashLabel.Name = "WizardSplashLabel";
            this.WizardSplashLabel.Size = new System.Drawing.Size( 481, 42 );
            this.WizardSplashLabel.TabIndex = 9;
            this.WizardSplashLabel.Text = "Splash text";
            // 
            // ValidatedLabel
            // 
            this.ValidatedLabel.Anchor = ( ( System.Windows.Forms.AnchorStyles )( System.Windows.Forms.AnchorStyles.Top ) );
            this.ValidatedLabel.Font = new System.Drawing.Font( "Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( ( byte )( 0 ) ) );
            this.ValidatedLabel.Location = new System.Drawing.Point( 23, 150 );
            this.ValidatedLabel.Name = "ValidatedLabel";
            this.ValidatedLabel.Size = new System.Drawing.Size( 475, 18 );
            this.ValidatedLabel.TabIndex = 10;
            this.ValidatedLabel.Text = "Validated";
            this.ValidatedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // EvvitorIdControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add( this.ValidatedLabel );
            this.Controls.Add( this.WizardSplashLabel );
            this.Controls.Add( this.CustomerIdLabel );
            this.Controls.Add( this.CustomerIDTextBox );
            this.Name = "EvvitorIdControl";
            this.Size = new System.Drawing.Size( 520, 328 );
            this.ResumeLayout( false );
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label CustomerIdLabel;
        private System.Windows.Forms.TextBox CustomerIDTextBox;
        private System.Windows.Forms.Label ValidatedLabel;
        public System.Windows.Forms.Label WizardSplashLabel;
    }
}
