using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// The About box: the product's icon, name and description, and the version text it is given.
    /// </summary>
    class AboutDialog : Form
    {
        public AboutDialog(string title, string version_text)
        {
            // InitializeComponent has to run first, because it creates the labels and the picture
            // box that the following lines fill.
            InitializeComponent();
            this.Text = title;
            this.Icon = Properties.Resources.FaxMachine;
            // The picture box shows a bitmap of the form's own icon, so it always matches the
            // title-bar icon set just above.
            this.IconPictureBox.Image = this.Icon.ToBitmap();
            this.ProductNameLabel.Text = Program.strings[FaxServiceConfig_Strings.Product_name];
            this.DescriptionLabel.Text = Program.strings[FaxServiceConfig_Strings.Product_description];
            this.VersionLabel.Text = version_text;
        }

        private void InitializeComponent()
        {
            this.IconPictureBox = new System.Windows.Forms.PictureBox();
            this.ProductNameLabel = new System.Windows.Forms.Label();
            this.DescriptionLabel = new System.Windows.Forms.Label();
            this.VersionLabel = new System.Windows.Forms.Label();
            this.MyOKButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // IconPictureBox
            // 
            this.IconPictureBox.Location = new System.Drawing.Point(16, 16);
            this.IconPictureBox.Name = "IconPictureBox";
            this.IconPictureBox.Size = new System.Drawing.Size(32, 32);
            this.IconPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.IconPictureBox.TabStop = false;
            // 
            // ProductNameLabel
            // 
            this.ProductNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ProductNameLabel.Location = new System.Drawing.Point(64, 16);
            this.ProductNameLabel.Name = "ProductNameLabel";
            this.ProductNameLabel.Size = new System.Drawing.Size(320, 20);
            this.ProductNameLabel.UseCompatibleTextRendering = true;
            // 
            // DescriptionLabel
            // 
            this.DescriptionLabel.Location = new System.Drawing.Point(64, 40);
            this.DescriptionLabel.Name = "DescriptionLabel";
            this.DescriptionLabel.Size = new System.Drawing.Size(320, 36);
            this.DescriptionLabel.UseCompatibleTextRendering = true;
            // 
            // VersionLabel
            // 
            this.VersionLabel.Location = new System.Drawing.Point(64, 80);
            this.VersionLabel.Name = "VersionLabel";
            this.VersionLabel.Size = new System.Drawing.Size(320, 20);
            this.VersionLabel.UseCompatibleTextRendering = true;
            // 
            // MyOKButton
            // 
            this.MyOKButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.MyOKButton.Location = new System.Drawing.Point(291, 112);
            this.MyOKButton.Name = "MyOKButton";
            this.MyOKButton.Size = new System.Drawing.Size(93, 27);
            this.MyOKButton.TabIndex = 0;
            this.MyOKButton.Text = "OK";
            this.MyOKButton.UseCompatibleTextRendering = true;
            this.MyOKButton.UseVisualStyleBackColor = true;
            // 
            // AboutDialog
            // 
            this.AcceptButton = this.MyOKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyOKButton;
            this.ClientSize = new System.Drawing.Size(400, 152);
            this.Controls.Add(this.IconPictureBox);
            this.Controls.Add(this.ProductNameLabel);
            this.Controls.Add(this.DescriptionLabel);
            this.Controls.Add(this.VersionLabel);
            this.Controls.Add(this.MyOKButton);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.IconPictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox IconPictureBox;
        private System.Windows.Forms.Label ProductNameLabel;
        private System.Windows.Forms.Label DescriptionLabel;
        private System.Windows.Forms.Label VersionLabel;
        private System.Windows.Forms.Button MyOKButton;
    }
}
