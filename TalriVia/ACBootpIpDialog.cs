using System;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia {
   /// <summary>
   /// Chooses the address a gateway answered by BOOTP is given: DHCP (the network's DHCP server
   /// gives it), or static settings, which go to the owner's desired_static_ip_settings.
   /// </summary>
   class ACBootpIpDialog :Form {
      ACBootpDialog owner;

      public ACBootpIpDialog (Font font, ACBootpDialog owner) {
         InitializeComponent ();
         // The given font replaces the Arial 9 set in InitializeComponent. With
         // AutoScaleMode.Font, the layout scales from the 8 by 17 design font.
         Font                                = font;
         this.owner                          = owner;
         // Without earlier static settings the fields start from this computer's network.
         AUDIOCODES_BOARD settings           = owner.desired_static_ip_settings;
         // Setting Checked raises common_RadioButton_CheckedChanged, so StaticPanel's enabled
         // state matches the starting choice. Settings the owner already holds select static; null
         // selects DHCP.
         StaticRadioButton.Checked           = settings != null;
         DhcpRadioButton.Checked             = settings == null;
         if (settings == null)
            settings                         = new AUDIOCODES_BOARD ();
         else
            IPAddressTextBox.Text            = settings.ip_addr_str;
         SubnetTextBox.Text                  = settings.subnet_addr_str;
         GatewayTextBox.Text                 = settings.gateway_addr_str;
         DnsTextBox.Text                     = settings.primary_dns_addr_str;
      }

      /// <summary>
      /// Both radio buttons share this handler, so it runs for the one being cleared as well as the
      /// one being checked. The fields can be edited only while static is chosen.
      /// </summary>
      void common_RadioButton_CheckedChanged (object sender, EventArgs e) {
         StaticPanel.Enabled                 = StaticRadioButton.Checked;
      }

      /// <summary>
      /// An empty optional field is left to the computer's own setting; others must be IPv4
      /// addresses.
      /// </summary>
      bool is_ip_address (TextBox tb, bool optional) {
         IPAddress ip_address;
         string text                         = tb.Text.Trim ();
         // && binds tighter than ||, so an empty optional field passes without parsing. Anything
         // else must parse as IPv4, so IPv6 text fails. TryParse also takes short forms, e.g.
         // "10.1" gives 10.0.0.1.
         if (optional && text == string.Empty ||
             IPAddress.TryParse (text, out ip_address) && ip_address.AddressFamily == AddressFamily.InterNetwork)
            return true;
         VoIPFaxSetupLib.vfs.show_error (this, "Invalid IP address: " + text);
         // Focus goes to the failing box so it can be corrected at once.
         tb.Focus ();
         return false;
      }

      void MyOKButton_Click (object sender, EventArgs e) {
         // Null tells the owner to use DHCP and drops any earlier static settings.
         if (DhcpRadioButton.Checked)
            owner.desired_static_ip_settings = null;
         else {
            // The checks short-circuit, so only the first invalid field is reported. Address and
            // subnet are required; gateway and DNS may be empty.
            if (!is_ip_address (IPAddressTextBox, false) || !is_ip_address (SubnetTextBox, false) ||
                !is_ip_address (GatewayTextBox, true) || !is_ip_address (DnsTextBox, true))
               return;
            // A new object is built, so the owner's earlier settings object is left untouched when
            // a check fails or the dialog is cancelled.
            AUDIOCODES_BOARD settings        = new AUDIOCODES_BOARD ();
            settings.ip_addr_str             = IPAddressTextBox.Text.Trim ();
            settings.subnet_addr_str         = SubnetTextBox.Text.Trim ();
            // A blank gateway or DNS leaves that field as a new AUDIOCODES_BOARD has it.
            if (GatewayTextBox.Text.Trim () != string.Empty)
               settings.gateway_addr_str     = GatewayTextBox.Text.Trim ();
            if (DnsTextBox.Text.Trim () != string.Empty)
               settings.primary_dns_addr_str = DnsTextBox.Text.Trim ();
            owner.desired_static_ip_settings = settings;
         }
         // Setting DialogResult closes the modal dialog. The early return above leaves it open for
         // correction.
         DialogResult                        = DialogResult.OK;
      }

      void InitializeComponent () {
         this.DhcpRadioButton = new System.Windows.Forms.RadioButton();
         this.StaticRadioButton = new System.Windows.Forms.RadioButton();
         this.StaticPanel = new System.Windows.Forms.TableLayoutPanel();
         this.label1 = new System.Windows.Forms.Label();
         this.IPAddressTextBox = new System.Windows.Forms.TextBox();
         this.label2 = new System.Windows.Forms.Label();
         this.SubnetTextBox = new System.Windows.Forms.TextBox();
         this.label3 = new System.Windows.Forms.Label();
         this.GatewayTextBox = new System.Windows.Forms.TextBox();
         this.label4 = new System.Windows.Forms.Label();
         this.DnsTextBox = new System.Windows.Forms.TextBox();
         this.MyOKButton = new System.Windows.Forms.Button();
         this.MyCancelButton = new System.Windows.Forms.Button();
         this.StaticPanel.SuspendLayout();
         this.SuspendLayout();
         // 
         // DhcpRadioButton
         // 
         this.DhcpRadioButton.AutoSize = true;
         this.DhcpRadioButton.Location = new System.Drawing.Point(17, 12);
         this.DhcpRadioButton.Name = "DhcpRadioButton";
         this.DhcpRadioButton.TabIndex = 0;
         this.DhcpRadioButton.Text = "Use DHCP";
         this.DhcpRadioButton.UseVisualStyleBackColor = true;
         this.DhcpRadioButton.CheckedChanged += new System.EventHandler(this.common_RadioButton_CheckedChanged);
         // 
         // StaticRadioButton
         // 
         this.StaticRadioButton.AutoSize = true;
         this.StaticRadioButton.Location = new System.Drawing.Point(17, 38);
         this.StaticRadioButton.Name = "StaticRadioButton";
         this.StaticRadioButton.TabIndex = 1;
         this.StaticRadioButton.Text = "Use these static IP settings:";
         this.StaticRadioButton.UseVisualStyleBackColor = true;
         this.StaticRadioButton.CheckedChanged += new System.EventHandler(this.common_RadioButton_CheckedChanged);
         // 
         // StaticPanel
         // 
         this.StaticPanel.ColumnCount = 2;
         // The label column of 150 and the field column of 160 fill 310 of the panel's 320 pixel
         // width.
         this.StaticPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
         this.StaticPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 160F));
         this.StaticPanel.Controls.Add(this.label1, 0, 0);
         this.StaticPanel.Controls.Add(this.IPAddressTextBox, 1, 0);
         this.StaticPanel.Controls.Add(this.label2, 0, 1);
         this.StaticPanel.Controls.Add(this.SubnetTextBox, 1, 1);
         this.StaticPanel.Controls.Add(this.label3, 0, 2);
         this.StaticPanel.Controls.Add(this.GatewayTextBox, 1, 2);
         this.StaticPanel.Controls.Add(this.label4, 0, 3);
         this.StaticPanel.Controls.Add(this.DnsTextBox, 1, 3);
         this.StaticPanel.Location = new System.Drawing.Point(37, 64);
         this.StaticPanel.Name = "StaticPanel";
         this.StaticPanel.RowCount = 4;
         this.StaticPanel.Size = new System.Drawing.Size(320, 124);
         this.StaticPanel.TabIndex = 2;
         // 
         // label1
         // 
         this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
         this.label1.Text = "IP address:";
         this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
         this.IPAddressTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
         this.IPAddressTextBox.Name = "IPAddressTextBox";
         this.label2.Dock = System.Windows.Forms.DockStyle.Fill;
         this.label2.Text = "Subnet mask:";
         this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
         this.SubnetTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
         this.SubnetTextBox.Name = "SubnetTextBox";
         this.label3.Dock = System.Windows.Forms.DockStyle.Fill;
         this.label3.Text = "Default gateway:";
         this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
         this.GatewayTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
         this.GatewayTextBox.Name = "GatewayTextBox";
         this.label4.Dock = System.Windows.Forms.DockStyle.Fill;
         this.label4.Text = "DNS server:";
         this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
         this.DnsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
         this.DnsTextBox.Name = "DnsTextBox";
         // 
         // MyOKButton
         // 
         this.MyOKButton.Location = new System.Drawing.Point(201, 200);
         this.MyOKButton.Name = "MyOKButton";
         this.MyOKButton.Size = new System.Drawing.Size(75, 25);
         this.MyOKButton.TabIndex = 3;
         this.MyOKButton.Text = "OK";
         this.MyOKButton.UseVisualStyleBackColor = true;
         this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
         // 
         // MyCancelButton
         // 
         this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.MyCancelButton.Location = new System.Drawing.Point(282, 200);
         this.MyCancelButton.Name = "MyCancelButton";
         this.MyCancelButton.Size = new System.Drawing.Size(75, 25);
         this.MyCancelButton.TabIndex = 4;
         this.MyCancelButton.Text = "Cancel";
         this.MyCancelButton.UseVisualStyleBackColor = true;
         // 
         // ACBootpIpDialog
         // 
         this.AcceptButton = this.MyOKButton;
         this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.CancelButton = this.MyCancelButton;
         this.ClientSize = new System.Drawing.Size(374, 237);
         this.Controls.Add(this.DhcpRadioButton);
         this.Controls.Add(this.StaticRadioButton);
         this.Controls.Add(this.StaticPanel);
         this.Controls.Add(this.MyOKButton);
         this.Controls.Add(this.MyCancelButton);
         this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "ACBootpIpDialog";
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
         this.Text = "Gateway IP Address";
         this.StaticPanel.ResumeLayout(false);
         this.StaticPanel.PerformLayout();
         this.ResumeLayout(false);
         this.PerformLayout();
      }

      RadioButton DhcpRadioButton;
      RadioButton StaticRadioButton;
      TableLayoutPanel StaticPanel;
      Label label1;
      TextBox IPAddressTextBox;
      Label label2;
      TextBox SubnetTextBox;
      Label label3;
      TextBox GatewayTextBox;
      Label label4;
      TextBox DnsTextBox;
      Button MyOKButton;
      Button MyCancelButton;
   }
}
