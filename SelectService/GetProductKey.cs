/*
 * A wizard page that takes a product key in a masked text box, checks it while the user edits, and
 * shows the result in ValidatedLabel. KeyUp and TextChanged both run the KeyUp handler. It tidies
 * text that starts with a blank, calls validate_key (which asks CASFAX.parse_license_key), stores
 * the result in vk and updates the label. The host calls IsLicenseKeyValid before SaveProductKey,
 * which passes the text to ConfigureService. A clickable picture swaps images on hover and opens
 * the link chosen by SetupMode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;

namespace TalriVia.SelectService
    {
    public class GetProductKey : System.Windows.Forms.UserControl
        {
        private System.Windows.Forms.Label ValidatedLabel;
        private System.Windows.Forms.Label LicenseLabel;
        private System.Windows.Forms.PictureBox PhoneNumberPictureBox;
        private System.ComponentModel.IContainer components;
        private Label WizardSplashLabel;

        /// <summary>
        /// The mask asks for four groups of six characters separated by dashes, uppercased. The
        /// first two groups accept letters and digits only, and the last two accept any character.
        /// </summary>
        public MaskedTextBox LicenseTextBox;
        /// <summary>
        /// BadSyntax, BadProduct and NeedServer take the implicit values 1, 2 and 3 after Valid.
        /// </summary>
        public enum ValidateKey : uint
            {
            Valid = 0,
            BadSyntax,
            BadProduct,
            NeedServer,
            }
        /// <summary>
        /// This is set-only. A mode not listed keeps the previous images and link.
        /// </summary>
        public SETUP_MODE SetupMode
            {
            set
                {
                switch(value)
                    {
                    // IPFax uses the trial-key images, and PortServer uses the trial-account
                    // images. Both update the hover pair and the current image together, so the
                    // next mouse leave does not bring back an image from the other mode.
                    case SETUP_MODE.IPFax:
                        PictureBoxMouseEnterImage = Properties.Resources.GetTrialKey_hover;
                        PictureBoxMouseLeaveImage = Properties.Resources.GetTrialKey;
                        Get.Image = Properties.Resources.GetTrialKey;
                        PictureBoxLink = "http://www.products.example/Products/WindowsFaxandScan.html?source=productkeyrequest";
                        break;

                    case SETUP_MODE.PortServer:
                        PictureBoxMouseEnterImage = Properties.Resources.GetTrialAccount_hover;
                        PictureBoxMouseLeaveImage = Properties.Resources.GetTrialAccount;
                        Get.Image = Properties.Resources.GetTrialAccount;
                        PictureBoxLink = "http://www.products.example/Products/MSFaxwithHTTPSFaxTrunk.html?source=productkeyrequest";
                        // Update repaints invalidated areas at once instead of waiting for the
                        // message loop.
                        this.Update();
                        break;
                    }
                }
            }

        /// <summary>
        /// This default matches the PortServer link until SetupMode is set.
        /// </summary>
        string PictureBoxLink = "http://www.products.example/Products/MSFaxwithHTTPSFaxTrunk.html?source=productkeyrequest";

        /// <summary>
        /// These two images are swapped in by the MouseEnter and MouseLeave handlers on Get.
        /// </summary>
        private Image PictureBoxMouseEnterImage;
        private Image PictureBoxMouseLeaveImage;

        public static SETUP_MODE setup_mode;
        /// <summary>
        /// Holds the last validation result. IsLicenseKeyValid and the KeyUp handler write it, and
        /// validate_key_err reads it.
        /// </summary>
        public ValidateKey vk;
		private System.Windows.Forms.PictureBox Get;

        public GetProductKey()
            {
            // InitializeComponent must run before SetStrings, because SetStrings writes to labels
            // created there.
            InitializeComponent();
            PictureBoxMouseEnterImage = Properties.Resources.GetTrialKey_hover;
            PictureBoxMouseLeaveImage = Properties.Resources.GetTrialKeyButton;

            SetStrings();
            }

        /// <summary>
        /// base.DesignMode is still false inside the constructor because no site is set yet. The
        /// LicenseManager check covers that case.
        /// </summary>
        protected bool DesignMode
            {
            get
                {
                if (base.DesignMode)
                    {
                    return true;
                    }
                // LicenseManager reports Designtime while the designer is constructing the
                // control.
                return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
                }
            }

        /// <summary>
        /// Program.strings is not read in the designer.
        /// </summary>
        void SetStrings()
            {
            if(!DesignMode)
                {
                WizardSplashLabel.Text     = Program.strings[FaxServiceConfig_Strings.I_WIZBODY_TEXT];
                LicenseLabel.Text          = Program.strings[FaxServiceConfig_Strings.I_LICENSE];
                }
            }


        /// <summary>
        /// Only Valid or BadSyntax come from here. BadProduct and NeedServer are never produced by
        /// this method.
        /// </summary>
        static internal ValidateKey validate_key(string key)
            {
            // The buffer is not read after the call, so only the boolean result decides the
            // outcome.
            StringBuilder Reason = new StringBuilder(512); 
            var good = CASFAX.parse_license_key(key, Reason);

            if(good)
                {
                return ValidateKey.Valid;
                }
            return ValidateKey.BadSyntax;
            }
 
        /// <summary>
        /// Reads the last result stored in vk. Valid gives null, so callers show I_VALIDATED
        /// instead.
        /// </summary>
        public string validate_key_err()
            {
  
            switch(vk)
                {
                // This message is a fixed English string, while the other two come from
                // Program.strings.
                case ValidateKey.BadSyntax:     return "Invalid key";
                case ValidateKey.BadProduct:    return Program.strings[FaxServiceConfig_Strings.E_PRODUCT_MISMATCH];
                case ValidateKey.NeedServer:    return Program.strings[FaxServiceConfig_Strings.E_SERVER_NEEDED ];
                }
            return null;
            }

        /// <summary>
        /// Unlike KeyUp, this always shows the label, with a message for bad syntax as well.
        /// </summary>
        public bool IsLicenseKeyValid()
            {
            // The current text is validated again rather than reusing vk, so edits made since the
            // last KeyUp are included.
            vk = validate_key(LicenseTextBox.Text);
            if(vk==ValidateKey.Valid)
                {
                ValidatedLabel.Text = Program.strings[FaxServiceConfig_Strings.I_VALIDATED];
                }
            else
                {
                ValidatedLabel.Text = validate_key_err();
                }
            ValidatedLabel.Visible = true;

            return vk==ValidateKey.Valid;
            }

        #region Dispose & InitializeComponent

        void pictureBox1_Click(object sender, EventArgs e)
            {
            // The link string goes to Process.Start, which opens it through the shell in .NET
            // Framework, so the default browser shows the page.
            Process.Start(PictureBoxLink);
            }

        private void LicenseTextBox_KeyPress(object sender, KeyPressEventArgs e)
            {
            if (e.KeyChar == ' ')
                {
                // A typed space is swapped for the null character, so the keystroke does not add a
                // blank.
                e.KeyChar = '\0';
                }
            }

        private void LicenseTextBox_TextChanged(object sender, EventArgs e)
            {
            // KeyUp ignores its arguments, so passing nulls is harmless.
            LicenseTextBox_KeyUp(null, null);
            }

        /// <summary>
        /// KeyUp and TextChanged both route here. A BadSyntax result returns before the label is
        /// touched, so a partial key shows no error and the previous message stays.
        /// </summary>
        private void LicenseTextBox_KeyUp(object sender, KeyEventArgs e)
            {
            // A leading blank means input landed after an empty slot. The dashes are stripped and
            // the text trimmed, then the caret goes to the first blank in that compact string, or
            // to its end if there is none. Assigning Text raises TextChanged and can re-enter this
            // method.
            if (LicenseTextBox.Text.StartsWith(" "))
                {
                string text = LicenseTextBox.Text.Replace("-", "").Trim();
                LicenseTextBox.Text = text;
                // Example: Text " AB CD" becomes "AB CD" after stripping and trimming. The loop
                // stops at the blank, so the caret lands at index 2.
                int newpos = 0;
                foreach (char n in text.ToCharArray() )
                    {
                    if (n == ' ')
                        break;
                    ++newpos;
                    }

                LicenseTextBox.SelectionStart = newpos;
                LicenseTextBox.SelectionLength = 0;
                }


            // vk is stored even for BadSyntax, so validate_key_err and later readers see the
            // latest result.
            vk = validate_key(LicenseTextBox.Text);
            if (vk == ValidateKey.BadSyntax) 
                return;
            ValidatedLabel.Visible = true;
            if (vk == ValidateKey.Valid)
                ValidatedLabel.Text = Program.strings[FaxServiceConfig_Strings.I_VALIDATED];
            else
                ValidatedLabel.Text = validate_key_err();
            }

        /// <summary>
        /// The key is not validated here, so the caller should check IsLicenseKeyValid first.
        /// </summary>
        public void SaveProductKey()
            {
            // The default TextMaskFormat is left unchanged in InitializeComponent, so Text
            // includes the mask's dashes.
            ConfigureService.SaveProductKey(LicenseTextBox.Text);
            }
 
   
        void pictureBox1_MouseEnter(object sender, EventArgs e)
            {
            // Before SetupMode is set, the constructor has already supplied the trial-key hover
            // image.
            Get.Image = PictureBoxMouseEnterImage;
            }

        void pictureBox1_MouseLeave(object sender, EventArgs e)
            {
            Get.Image = PictureBoxMouseLeaveImage;
            }

        /// <summary>
        /// base.Dispose disposes the child controls in Controls. components covers only non-control
        /// parts.
        /// </summary>
        protected override void Dispose(bool disposing )
            {
            if( disposing )
                {
                if(components != null)
                    {
                    components.Dispose();
                    }
                }
            base.Dispose( disposing );
            }

        /// <summary>
        /// BeginInit/EndInit and SuspendLayout/ResumeLayout bracket the property setup, so layout
        /// runs once at the end. The KeyUp and TextChanged handlers that drive validation are wired
        /// here.
        /// </summary>
        private void InitializeComponent()
            {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GetProductKey));
            this.ValidatedLabel = new System.Windows.Forms.Label();
            this.LicenseLabel = new System.Windows.Forms.Label();
            this.LicenseTextBox = new System.Windows.Forms.MaskedTextBox();
            this.PhoneNumberPictureBox = new System.Windows.Forms.PictureBox();
            this.WizardSplashLabel = new System.Windows.Forms.Label();
            this.Get = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.PhoneNumberPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.Get)).BeginInit();
            this.SuspendLayout();
            // 
            // ValidatedLabel
            // 
            this.ValidatedLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.ValidatedLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ValidatedLabel.Location = new System.Drawing.Point(31, 144);
            this.ValidatedLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.ValidatedLabel.Name = "ValidatedLabel";
            this.ValidatedLabel.Size = new System.Drawing.Size(633, 22);
            this.ValidatedLabel.TabIndex = 0;
            this.ValidatedLabel.Text = "Validated";
            this.ValidatedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.ValidatedLabel.Visible = false;
            // 
            // LicenseLabel
            // 
            this.LicenseLabel.AutoSize = true;
            this.LicenseLabel.Location = new System.Drawing.Point(36, 82);
            this.LicenseLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.LicenseLabel.Name = "LicenseLabel";
            this.LicenseLabel.Size = new System.Drawing.Size(92, 17);
            this.LicenseLabel.TabIndex = 0;
            this.LicenseLabel.Text = "LicenseLabel";
            // 
            // LicenseTextBox
            // 
            this.LicenseTextBox.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenseTextBox.Location = new System.Drawing.Point(40, 102);
            this.LicenseTextBox.Margin = new System.Windows.Forms.Padding(4);
            this.LicenseTextBox.Mask = ">AAAAAA-AAAAAA->&&&&&&-&&&&&&";
            this.LicenseTextBox.Name = "LicenseTextBox";
            this.LicenseTextBox.Size = new System.Drawing.Size(265, 24);
            this.LicenseTextBox.TabIndex = 1;
            this.LicenseTextBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.LicenseTextBox_KeyUp);
            this.LicenseTextBox.TextChanged += new System.EventHandler(this.LicenseTextBox_TextChanged);
            // 
            // PhoneNumberPictureBox
            // 
            this.PhoneNumberPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("PhoneNumberPictureBox.Image")));
            this.PhoneNumberPictureBox.InitialImage = ((System.Drawing.Image)(resources.GetObject("PhoneNumberPictureBox.InitialImage")));
            this.PhoneNumberPictureBox.Location = new System.Drawing.Point(28, 170);
            this.PhoneNumberPictureBox.Margin = new System.Windows.Forms.Padding(4);
            this.PhoneNumberPictureBox.Name = "PhoneNumberPictureBox";
            this.PhoneNumberPictureBox.Size = new System.Drawing.Size(637, 217);
            this.PhoneNumberPictureBox.TabIndex = 0;
            this.PhoneNumberPictureBox.TabStop = false;
            // 
            // WizardSplashLabel
            // 
            this.WizardSplashLabel.Location = new System.Drawing.Point(36, 21);
            this.WizardSplashLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.WizardSplashLabel.Name = "WizardSplashLabel";
            this.WizardSplashLabel.Size = new System.Drawing.Size(641, 52);
            this.WizardSplashLabel.TabIndex = 0;
            this.WizardSplashLabel.Text = "Splash text";
            // 
            // Get
            // 
            this.Get.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.Get.Image = global::TalriVia.SelectService.Properties.Resources.GetTrialKey;
            this.Get.Location = new System.Drawing.Point(397, 70);
            this.Get.Margin = new System.Windows.Forms.Padding(4);
            this.Get.Name = "Get";
            this.Get.Size = new System.Drawing.Size(189, 47);
            this.Get.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.Get.TabIndex = 0;
            this.Get.TabStop = false;
            this.Get.MouseLeave += new System.EventHandler(this.pictureBox1_MouseLeave);
            this.Get.Click += new System.EventHandler(this.pictureBox1_Click);
            this.Get.MouseEnter += new System.EventHandler(this.pictureBox1_MouseEnter);
            // 
            // GetProductKey
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.Get);
            this.Controls.Add(this.WizardSplashLabel);
            this.Controls.Add(this.PhoneNumberPictureBox);
            this.Controls.Add(this.ValidatedLabel);
            this.Controls.Add(this.LicenseLabel);
            this.Controls.Add(this.LicenseTextBox);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "GetProductKey";
            this.Size = new System.Drawing.Size(693, 404);
            ((System.ComponentModel.ISupportInitialize)(this.PhoneNumberPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.Get)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        }
    }
