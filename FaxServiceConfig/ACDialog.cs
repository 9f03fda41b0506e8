using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The AudioCodes gateway check of the Properties dialog: the gateway of the SIP page is read
    /// (is_gateway_pre_configured), and one that still needs setting up is offered the firmware
    /// upgrade and basic configuration of ac_uc, sent on OK.
    /// </summary>
    class ACDialog : Form
    {
        public ACUserControl ac_uc;
        public ACUserControl.GetGatewayInfo get_gateway_info_result;
        SIPUserControl sip_uc;

        public ACDialog(Font font, SIPUserControl sip_uc)
        {
            this.sip_uc = sip_uc;
            InitializeComponent();
            this.Font = font;
            this.Text = Program.strings[FaxServiceConfig_Strings.Application_title];
            this.Icon = Properties.Resources.FaxMachine;
        }

        /// <summary>
        /// Reads the gateway; true when it is already set up for this program (or is no AudioCodes
        /// gateway), so that nothing is left to offer. A gateway that could not be reached, where
        /// the user chose not to go on, gives get_gateway_info_result Cancel.
        /// </summary>
        public bool is_gateway_pre_configured()
        {
            get_gateway_info_result = ac_uc.get_gateway_info(this, sip_uc, null);
            if (get_gateway_info_result == ACUserControl.GetGatewayInfo.NonAudioCodesFailedResolve)
                get_gateway_info_result = ACUserControl.GetGatewayInfo.Cancel;
            return get_gateway_info_result != ACUserControl.GetGatewayInfo.Cancel && ac_uc.is_gateway_pre_configured();
        }

        private void MyOKButton_Click(object sender, EventArgs e)
        {
            MyOKButton.Enabled = MyCancelButton.Enabled = false;
            if (ac_uc.send_config_to_gateway())
                this.DialogResult = DialogResult.OK;
            MyOKButton.Enabled = MyCancelButton.Enabled = true;
        }

        private void InitializeComponent()
        {
            this.ac_uc = new ACUserControl();
            this.MyOKButton = new System.Windows.Forms.Button();
            this.MyCancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ac_uc
            // 
            this.ac_uc.Location = new System.Drawing.Point(8, 8);
            this.ac_uc.Name = "ac_uc";
            this.ac_uc.TabIndex = 0;
            // 
            // MyOKButton
            // 
            this.MyOKButton.Location = new System.Drawing.Point(340, 236);
            this.MyOKButton.Name = "MyOKButton";
            this.MyOKButton.Size = new System.Drawing.Size(93, 27);
            this.MyOKButton.TabIndex = 1;
            this.MyOKButton.Text = "OK";
            this.MyOKButton.UseCompatibleTextRendering = true;
            this.MyOKButton.UseVisualStyleBackColor = true;
            this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
            // 
            // MyCancelButton
            // 
            this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.MyCancelButton.Location = new System.Drawing.Point(443, 236);
            this.MyCancelButton.Name = "MyCancelButton";
            this.MyCancelButton.Size = new System.Drawing.Size(93, 27);
            this.MyCancelButton.TabIndex = 2;
            this.MyCancelButton.Text = "Cancel";
            this.MyCancelButton.UseCompatibleTextRendering = true;
            this.MyCancelButton.UseVisualStyleBackColor = true;
            // 
            // ACDialog
            // 
            this.AcceptButton = this.MyOKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCancelButton;
            this.ClientSize = new System.Drawing.Size(546, 273);
            this.Controls.Add(this.ac_uc);
            this.Controls.Add(this.MyOKButton);
            this.Controls.Add(this.MyCancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ACDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button MyOKButton;
        private System.Windows.Forms.Button MyCancelButton;
    }
}
