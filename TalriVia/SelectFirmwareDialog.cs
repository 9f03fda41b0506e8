using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia {
   /// <summary>
   /// Lets the user pick, for a BOOTP download, one of the firmware files in the AudioCodes
   /// folder (VOIPFAX_SETUP.ac_browse.firmware_and_config_dir).
   /// </summary>
   class SelectFirmwareDialog :Form {
      public string selected_firmware_file;

      public SelectFirmwareDialog () {
         InitializeComponent ();
         string dir                          = VOIPFAX_SETUP.ac_browse.firmware_and_config_dir;
         if (Directory.Exists (dir))
            foreach (string path in Directory.GetFiles (dir, "*" + VOIPFAX_SETUP.AC_BROWSE.FIRMWARE_EXTENSION))
               FirmwareListBox.Items.Add (Path.GetFileName (path));
      }

      void FirmwareListBox_SelectedIndexChanged (object sender, EventArgs e) {
         MyOKButton.Enabled                  = FirmwareListBox.SelectedIndex >= 0;
      }

      void MyOKButton_Click (object sender, EventArgs e) {
         selected_firmware_file              = (string)FirmwareListBox.SelectedItem;
         DialogResult                        = DialogResult.OK;
      }

      void InitializeComponent () {
         this.label1 = new System.Windows.Forms.Label();
         this.FirmwareListBox = new System.Windows.Forms.ListBox();
         this.MyOKButton = new System.Windows.Forms.Button();
         this.MyCancelButton = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(12, 12);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(400, 19);
         this.label1.TabIndex = 0;
         this.label1.Text = "Select the firmware to download to the gateway:";
         // 
         // FirmwareListBox
         // 
         this.FirmwareListBox.Location = new System.Drawing.Point(12, 36);
         this.FirmwareListBox.Name = "FirmwareListBox";
         this.FirmwareListBox.Size = new System.Drawing.Size(400, 106);
         this.FirmwareListBox.TabIndex = 1;
         this.FirmwareListBox.SelectedIndexChanged += new System.EventHandler(this.FirmwareListBox_SelectedIndexChanged);
         this.FirmwareListBox.DoubleClick += new System.EventHandler(this.MyOKButton_Click);
         // 
         // MyOKButton
         // 
         this.MyOKButton.Enabled = false;
         this.MyOKButton.Location = new System.Drawing.Point(256, 152);
         this.MyOKButton.Name = "MyOKButton";
         this.MyOKButton.Size = new System.Drawing.Size(75, 25);
         this.MyOKButton.TabIndex = 2;
         this.MyOKButton.Text = "OK";
         this.MyOKButton.UseVisualStyleBackColor = true;
         this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
         // 
         // MyCancelButton
         // 
         this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.MyCancelButton.Location = new System.Drawing.Point(337, 152);
         this.MyCancelButton.Name = "MyCancelButton";
         this.MyCancelButton.Size = new System.Drawing.Size(75, 25);
         this.MyCancelButton.TabIndex = 3;
         this.MyCancelButton.Text = "Cancel";
         this.MyCancelButton.UseVisualStyleBackColor = true;
         // 
         // SelectFirmwareDialog
         // 
         this.AcceptButton = this.MyOKButton;
         this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.CancelButton = this.MyCancelButton;
         this.ClientSize = new System.Drawing.Size(424, 189);
         this.Controls.Add(this.label1);
         this.Controls.Add(this.FirmwareListBox);
         this.Controls.Add(this.MyOKButton);
         this.Controls.Add(this.MyCancelButton);
         this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "SelectFirmwareDialog";
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
         this.Text = "Select Firmware";
         this.ResumeLayout(false);
      }

      Label label1;
      ListBox FirmwareListBox;
      Button MyOKButton;
      Button MyCancelButton;
   }
}
