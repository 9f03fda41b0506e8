/*
 * Runs a modal dialog that waits for gateways to send BOOTP/DHCP requests after a reset, lists
 * each one by MAC and IP, checks it with an asynchronous info query, and lets the user accept a
 * checked board with OK. Load opens the listener on the shared browse object and starts a
 * one-second timer; each tick reads the device list, adds or updates rows, and moves each row's
 * state forward. That state lives in the row Tag: -1 for the waiting placeholder, 0 to 2 for retry
 * counts while checking, 100 for a usable board and 200 for a failed or unsupported one. A
 * context-menu option switches to a two-reset firmware download flow. The Change button picks
 * static IP settings that are handed to the listener before it reopens.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace TalriVia {
   class ACBootpDialog :Form {
      /// <summary>
      /// Holds the IP of the last board sent to BOOTP firmware download; it is static, so it keeps
      /// its value after this dialog closes.
      /// </summary>
      public static string soft_fw_upgrade_ip_addr = string.Empty;
      /// <summary>
      /// Set in the tick when a new device row is started, copying desired_static_ip_settings at
      /// that moment; ip_addr_is_assigned_static compares against it.
      /// </summary>
      public static AUDIOCODES_BOARD assigned_static_ip_settings = null;
      /// <summary>
      /// Filled by OK from the IP column of the chosen row, for the caller to read after
      /// DialogResult.OK.
      /// </summary>
      public string           assigned_ip_address;
      /// <summary>
      /// Null means DHCP and is shown as use_dhcp_str; this file only ever assigns it null, and it
      /// is public so other code can set it.
      /// </summary>
      public AUDIOCODES_BOARD desired_static_ip_settings;
      VOIPFAX_SETUP.AC_BROWSE acb;
      /// <summary>
      /// Holds the designer's IP box caption, read before any change, so Change can show it again
      /// when the settings go back to null.
      /// </summary>
      string use_dhcp_str;
      /// <summary>
      /// True while the BOOTP/DHCP listener is open, so stop_bootp closes it only once and the
      /// download handler knows whether to reopen it.
      /// </summary>
      bool   bootp_on;
      /// <summary>
      /// Set while a firmware transfer is reported, so the tick can spot the moment the transfer
      /// ends and drop the row.
      /// </summary>
      bool   have_seen_firmware_download;
      /// <summary>
      /// Re-entry guard: setting DownloadMenuItem.Checked from code raises CheckStateChanged again,
      /// and the handler would otherwise clear the list and show messages.
      /// </summary>
      bool   busy_in_DownloadMenuItem_CheckStateChanged;

      public ACBootpDialog (Font font) {
         InitializeComponent ();
         Font                                = font;
         acb                                 = VOIPFAX_SETUP.ac_browse;
         desired_static_ip_settings          = null;
         // Must run after InitializeComponent, because the designer sets this text.
         use_dhcp_str                        = IPAddressTextBox.Text;
         // TrimEnd drops trailing periods from the localized string before it is used as the
         // window caption.
         this.Text                           = VoIPFaxSetupLib.vfs.get_string (VoIPFaxSetupLib.Strings.AssignAddrToGateway).TrimEnd ('.');
      }

      /// <summary>
      /// True only when static settings were recorded for a device and their IP string equals
      /// ip_addr exactly; with none recorded the result is false.
      /// </summary>
      public static bool ip_addr_is_assigned_static (string ip_addr) {
         return assigned_static_ip_settings != null && ip_addr == assigned_static_ip_settings.ip_addr_str;
      }

      void BootpDialog_Load (object sender, EventArgs e) {
         // MAC and IP columns are sized to fit 17 and 12 'X' characters in the list font; the
         // status column takes the rest of the client width less one 3D border, replacing the
         // designer widths.
         using (var g = GatewayListView.CreateGraphics ()) {
            columnHeader1.Width               = (int)g.MeasureString (new string ('X', 17), GatewayListView.Font).Width;
            columnHeader2.Width               = (int)g.MeasureString (new string ('X', 12), GatewayListView.Font).Width;
            columnHeader3.Width               = GatewayListView.ClientRectangle.Width - (columnHeader1.Width + columnHeader2.Width) - SystemInformation.Border3DSize.Width;
         }
         // The placeholder row is added before the timer starts, so the first device found can
         // take it over.
         add_Waiting_lvi (null);
         CheckForDeviceTimer.Start ();
         // The device list is cleared before the listener opens, so boards left from an earlier
         // use of the shared object are not shown.
         acb.clear_bootp_device_list ();
         acb.open_bootp_dhcp ();
         bootp_on                            = true;
      }

      /// <summary>
      /// Adds a row with empty MAC and IP and a status text (default "Waiting for reset..."); Tag
      /// -1 marks it as the slot the tick reuses for the next new device.
      /// </summary>
      void add_Waiting_lvi (string alternate_str) {
         ListViewItem lvi                    = new ListViewItem (new string[] {
            string.Empty, string.Empty,
            alternate_str == null ?
            "Waiting for reset..." : alternate_str
         }
         );

         lvi.Tag                             = -1;
         lvi.ImageIndex                      = 0;
         // Off so a single status cell can get its own back color (see the Info highlight in the
         // tick).
         lvi.UseItemStyleForSubItems         = false;
         GatewayListView.Items.Add (lvi);
      }

      void BootpDialog_FormClosing (object sender, FormClosingEventArgs e) {
         stop_bootp ();
         CheckForDeviceTimer.Stop ();
      }

      /// <summary>
      /// Does nothing if the listener is already closed; otherwise closes it, clears both download
      /// flags and resets the board settings to null.
      /// </summary>
      void stop_bootp () {
         if (bootp_on) {
            bootp_on                         = false;
            acb.close_bootp_dhcp ();
            acb.do_bootp_download            = acb.do_bootp_download_burn_firmware = false;
            acb.set_bootp_board_settings (null);
         }
      }

      /// <summary>
      /// Runs once a second; for each device the listener reports, finds the row whose first column
      /// equals its MAC, or starts a new row if none matches.
      /// </summary>
      void CheckForDeviceTimer_Tick (object sender, EventArgs e) {
         foreach (AUDIOCODES_BOARD board in acb.get_bootp_device_list ()) {
            bool is_new_device               = true;
            foreach (ListViewItem lvi in GatewayListView.Items) {
               if (lvi.Text == board.mac_addr_str) {
                  is_new_device              = false;
                  // Rows in states 0 to 2 poll their query result; rows at 100 or 200 skip to the
                  // firmware progress check.
                  int retry_number           = (int)lvi.Tag;
                  if (retry_number < 3) {
                     // A null result means the asynchronous query has not finished, so the row is
                     // left unchanged until a later tick.
                     var err                 = acb.get_asynch_update_status (board);
                     if (err != null) {
                        string status_msg;
                        // Error number 0 means the query worked; the board type check then decides
                        // between usable (100, check image, OK enabled) and unsupported (200, red
                        // image).
                        if (err.error_number == 0) {
                           if (VOIPFAX_SETUP.ac_allowed_type (board.board_info)) {
                              status_msg     = "Ok";
                              retry_number   = 100;
                              lvi.ImageIndex = 1;
                              MyOKButton.Enabled = true;
                           }
                           else { 
                              status_msg     = "Gateway not supported";
                              retry_number   = 200;
                              lvi.ImageIndex = 2;
                           }
                        }
                        else if (++retry_number < 3) {
                           board.timeout_secs = 15;
                           acb.update_board_info_asynch (board, true);
                           // Each retry adds " ..." to the current status, so the text grows as
                           // the retries pile up.
                           status_msg        = lvi.SubItems [2].Text + " ...";
                        }
                        else {
                           status_msg        = "Failed!";
                           retry_number      = 200;
                           lvi.ImageIndex    = 2;
                        }
                        lvi.SubItems [2].Text = status_msg;
                        lvi.Tag              = retry_number;
                        // Once the row reaches a final state it drops the Info highlight given
                        // when checking began.
                        if (retry_number >= 3) {
                           lvi.SubItems [2].BackColor = lvi.BackColor;
                        }
                     }
                  }
                  // Progress is read from the shared browse object and shown on the matching row
                  // whatever its Tag.
                  if (acb.current_tftp_is_firmware) {
                     have_seen_firmware_download      = true;
                     lvi.SubItems [2].Text            = "Firmware download "+acb.current_tftp_percent+"%";
                  }
                  else if (have_seen_firmware_download) {
                     have_seen_firmware_download      = false;
                     GatewayListView.Items.Remove (lvi);
                  }
                  // MACs are unique per row, so the search ends at the first match.
                  break;
               }
            }
            if (is_new_device) {
               // The first placeholder row (Tag -1) is reused; only if there is none is a blank
               // row added.
               ListViewItem found_lvi = null;
               foreach (ListViewItem lvi in GatewayListView.Items) {
                  if ((int)lvi.Tag == -1) {
                     found_lvi            = lvi;
                     break;
                  }
               }
               if (found_lvi == null) {
                  found_lvi = new ListViewItem (new string [] {
                     string.Empty, string.Empty, string.Empty
                  }
                  );
                  found_lvi.ImageIndex    = 0;
                  found_lvi.UseItemStyleForSubItems = false;
                  GatewayListView.Items.Add (found_lvi);
               }

               // Tag 0 starts the retry count used by the checking branch above.
               found_lvi.Tag              = 0;
               found_lvi.Text             = board.mac_addr_str;
               found_lvi.SubItems[1].Text = board.ip_addr_str;
               // Once any device has been seen, Change is disabled, so the static settings
               // recorded below stay in step with that device.
               ChangeButton.Enabled       = false;
               assigned_static_ip_settings        = desired_static_ip_settings;
               // Normal path: the listener is closed before the 15-second asynchronous query
               // starts, and the row is highlighted until a final state clears it.
               if (!DownloadMenuItem.Checked) {
                  stop_bootp ();
                  found_lvi.SubItems [2].Text       = "Verify connection...";
                  found_lvi.SubItems [2].BackColor  = SystemColors.Info;
                  board.timeout_secs                = 15;
                  acb.update_board_info_asynch (board, true);
               }
               else {
                  // Download path: Tag 100 keeps the retry polling off this row while the firmware
                  // flow runs.
                  found_lvi.Tag              = 100;
                  using (var ssfd            = new SelectFirmwareDialog ()) {
                     if (ssfd.ShowDialog (this) == DialogResult.OK) {
                        // The ini file name is cleared, so only the chosen firmware file goes with
                        // the BOOTP download.
                        board.ini_file_name  = string.Empty;
                        board.firmware_file_name   = ssfd.selected_firmware_file;
                        soft_fw_upgrade_ip_addr    = board.ip_addr_str;
                        acb.board_download_on_bootp (board);
                        found_lvi.SubItems [2].Text        = "Waiting for SECOND reset...";
                        // The menu item is unchecked under the guard, so the handler does not wipe
                        // the row that now shows "Waiting for SECOND reset...".
                        busy_in_DownloadMenuItem_CheckStateChanged   = true;
                        DownloadMenuItem.Checked           = false;
                        busy_in_DownloadMenuItem_CheckStateChanged   = false;
                     }
                     else {
                        // On cancel the device list is cleared, and the unchecking then runs the
                        // handler unguarded, which resets the rows to the placeholder and reports
                        // that download is disabled.
                        acb.clear_bootp_device_list ();
                        DownloadMenuItem.Checked         = false;
                        ChangeButton.Enabled             = true;
                     }
                  }
               }
            }
         }
      }

      void MyCancelButton_Click (object sender, EventArgs e) {
         DialogResult                        = DialogResult.Cancel;
      }

      /// <summary>
      /// Takes the selected row if its Tag is 100, otherwise the first row with Tag 100; with no
      /// such row it returns and the dialog stays open.
      /// </summary>
      void MyOKButton_Click (object sender, EventArgs e) {
         ListViewItem lvi                    = null;
         if (GatewayListView.SelectedItems.Count > 0 && (int)GatewayListView.SelectedItems [0].Tag == 100)
            lvi                              = GatewayListView.SelectedItems [0];
         else {
            foreach (ListViewItem lvi_temp in GatewayListView.Items) {
               if ((int)lvi_temp.Tag == 100) {
                  lvi                        = lvi_temp;
                  break;
               }
            }
         }
         if (lvi == null)
            return;
         assigned_ip_address                 = lvi.SubItems [1].Text;
         // The note about making settings permanent appears only when static settings are in use.
         if (desired_static_ip_settings != null)
            MessageBox.Show (this,
               "Static IP settings have been stored in the active memory of the gateway.  To make static IP settings permanent, you will need to send an updated configuration to the gateway.  You will have the option to do this in a future menu, as long as you don't cancel setup.",
               "Setup", MessageBoxButtons.OK, MessageBoxIcon.Information
            );
         DialogResult                        = DialogResult.OK;
      }

      /// <summary>
      /// Toggled by a click (CheckOnClick) or from code; the guard lets changes made from code pass
      /// with no side effects.
      /// </summary>
      void DownloadMenuItem_CheckStateChanged (object sender, EventArgs e) {
         if (!busy_in_DownloadMenuItem_CheckStateChanged) {
            busy_in_DownloadMenuItem_CheckStateChanged   = true;
            // The menu is hidden first, so it does not stay open behind the message box.
            ListContextMenuStrip.Hide ();
            if (DownloadMenuItem.Checked) {
               if (MessageBox.Show (this, "To download firmware to the active memory of a gateway follow this two step procedure.\r\n\r\n"+
               "  1) Reset the gateway so that setup can detect the gateway MAC address.\r\n\r\n  2) Following the reset, select the firmware to download from the list that appears, and then reset the gateway a second time.\r\n\r\n"+
               "NOTE: If the current firmware is not functioning, the gateway will reset itself automatically.\r\n\r\nContinue?",
               "Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
                  // Declining unchecks the item while the guard is set, so the unchecked branch
                  // does not run here.
                  DownloadMenuItem.Checked      = false;
               }
               else {
                  // The list restarts with a placeholder telling the user to do the first reset.
                  GatewayListView.Items.Clear ();
                  add_Waiting_lvi ("Waiting for FIRST reset...");
                  // If the listener was closed (for example after a device was checked), it
                  // reopens with the current static settings.
                  if (!bootp_on) {
                     bootp_on                   = true;
                     acb.set_bootp_board_settings (desired_static_ip_settings);
                     acb.open_bootp_dhcp ();
                  }
               }
            }
            else {
               // Reached when unchecked by a click or by the cancel path in the tick; the list
               // goes back to the default placeholder.
               GatewayListView.Items.Clear ();
               add_Waiting_lvi (null);
               MessageBox.Show (this, "Firmware download disabled", "Setup");
            }
            busy_in_DownloadMenuItem_CheckStateChanged   = false;
         }
      }

      /// <summary>
      /// The listener is closed while the IP dialog is open and reopened whatever that dialog
      /// returns.
      /// </summary>
      void ChangeButton_Click (object sender, EventArgs e) {
         bootp_on                            = false;
         acb.close_bootp_dhcp ();
         using (var acbid                    = new ACBootpIpDialog (this.Font, this)) {
            if (acbid.ShowDialog (this) == DialogResult.OK) {
               // On OK the box shows the static IP, or the saved DHCP caption if the settings are
               // null, and the same settings go to the listener.
               IPAddressTextBox.Text         = desired_static_ip_settings == null ? use_dhcp_str : desired_static_ip_settings.ip_addr_str;
               acb.set_bootp_board_settings (desired_static_ip_settings);
            }
            bootp_on                         = true;
            acb.open_bootp_dhcp ();
         }
      }

      #region { Windows Form Designer generated code }
      /// <summary>
      /// Releases the container that owns the timer, image list and context menu when disposing is
      /// true.
      /// </summary>
      protected override void Dispose (bool disposing) {
         if (disposing && components != null) {
            components.Dispose ();
         }
         base.Dispose (disposing);
      }

      /// <summary>
      /// Builds the controls, layout and event wiring; the constructor calls it before changing the
      /// font or caption.
      /// </summary>
      void InitializeComponent () {
         this.components = new System.ComponentModel.Container();
      	System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ACBootpDialog));
      	this.CheckForDeviceTimer = new System.Windows.Forms.Timer(this.components);
      	this.GatewayListView = new System.Windows.Forms.ListView();
      	this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      	this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
      	this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
      	this.imageList1 = new System.Windows.Forms.ImageList(this.components);
      	this.ListContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
      	this.DownloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      	this.label1 = new System.Windows.Forms.Label();
      	this.label2 = new System.Windows.Forms.Label();
      	this.MyOKButton = new System.Windows.Forms.Button();
      	this.MyCancelButton = new System.Windows.Forms.Button();
      	this.label3 = new System.Windows.Forms.Label();
      	this.label4 = new System.Windows.Forms.Label();
      	this.IPAddressTextBox = new System.Windows.Forms.TextBox();
      	this.ChangeButton = new System.Windows.Forms.Button();
      	this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
      	this.ListContextMenuStrip.SuspendLayout();
      	this.flowLayoutPanel1.SuspendLayout();
      	this.SuspendLayout();
      	// 
      	// CheckForDeviceTimer
      	// 
      	this.CheckForDeviceTimer.Interval = 1000;
      	// The timer ticks every 1000 ms, so the device list and query results are read once a
      	// second.
      	this.CheckForDeviceTimer.Tick += new System.EventHandler(this.CheckForDeviceTimer_Tick);
      	// 
      	// GatewayListView
      	// 
      	this.GatewayListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
      				this.columnHeader1,
      				this.columnHeader2,
      				this.columnHeader3});
      	this.GatewayListView.FullRowSelect = true;
      	this.GatewayListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
      	this.GatewayListView.HideSelection = false;
      	this.GatewayListView.Location = new System.Drawing.Point(17, 223);
      	this.GatewayListView.MultiSelect = false;
      	this.GatewayListView.Name = "GatewayListView";
      	this.GatewayListView.Size = new System.Drawing.Size(550, 64);
      	this.GatewayListView.SmallImageList = this.imageList1;
      	this.GatewayListView.TabIndex = 4;
      	this.GatewayListView.UseCompatibleStateImageBehavior = false;
      	this.GatewayListView.View = System.Windows.Forms.View.Details;
      	// 
      	// columnHeader1
      	// 
      	this.columnHeader1.Text = "MAC Address";
      	// Designer widths are only a starting point; Load recomputes all three from the font.
      	this.columnHeader1.Width = 145;
      	// 
      	// columnHeader2
      	// 
      	this.columnHeader2.Text = "IP Address";
      	this.columnHeader2.Width = 105;
      	// 
      	// columnHeader3
      	// 
      	this.columnHeader3.Text = "Status";
      	this.columnHeader3.Width = 260;
      	// 
      	// imageList1
      	// 
      	this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
      	this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
      	// The key order gives the image indices used by rows: 0 waiting, 1 usable, 2 failed or
      	// unsupported.
      	this.imageList1.Images.SetKeyName(0, "LogMsg.gif");
      	this.imageList1.Images.SetKeyName(1, "check.gif");
      	this.imageList1.Images.SetKeyName(2, "excl_red.gif");
      	// 
      	// ListContextMenuStrip
      	// 
      	this.ListContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
      				this.DownloadMenuItem});
      	this.ListContextMenuStrip.Name = "ListContextMenuStrip";
      	this.ListContextMenuStrip.Size = new System.Drawing.Size(400, 26);
      	// 
      	// DownloadMenuItem
      	// 
      	this.DownloadMenuItem.CheckOnClick = true;
      	this.DownloadMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
      	this.DownloadMenuItem.Name = "DownloadMenuItem";
      	this.DownloadMenuItem.Size = new System.Drawing.Size(399, 22);
      	this.DownloadMenuItem.Text = "Download firmware on gateway reset (BOOTP)";
      	// With CheckOnClick set, each click flips Checked and raises this event, which starts or
      	// ends the download flow.
      	this.DownloadMenuItem.CheckStateChanged += new System.EventHandler(this.DownloadMenuItem_CheckStateChanged);
      	// 
      	// label1
      	// 
      	this.label1.Location = new System.Drawing.Point(20, 17);
      	this.label1.Name = "label1";
      	this.label1.Size = new System.Drawing.Size(550, 64);
      	this.label1.TabIndex = 0;
      	this.label1.Text = resources.GetString("label1.Text");
      	// 
      	// label2
      	// 
      	this.label2.Location = new System.Drawing.Point(17, 153);
      	this.label2.Name = "label2";
      	this.label2.Size = new System.Drawing.Size(550, 67);
      	this.label2.TabIndex = 3;
      	this.label2.Text = resources.GetString("label2.Text");
      	// 
      	// MyOKButton
      	// 
      	this.MyOKButton.Enabled = false;
      	// OK starts disabled just above and is enabled in the tick only when a board passes the
      	// type check.
      	this.MyOKButton.Location = new System.Drawing.Point(206, 298);
      	this.MyOKButton.Name = "MyOKButton";
      	this.MyOKButton.Size = new System.Drawing.Size(75, 25);
      	this.MyOKButton.TabIndex = 5;
      	this.MyOKButton.Text = "OK";
      	this.MyOKButton.UseCompatibleTextRendering = true;
      	this.MyOKButton.UseVisualStyleBackColor = true;
      	this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
      	// 
      	// MyCancelButton
      	// 
      	this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      	// Cancel also has a DialogResult here, so clicking it closes the dialog even without the
      	// click handler.
      	this.MyCancelButton.Location = new System.Drawing.Point(303, 298);
      	this.MyCancelButton.Name = "MyCancelButton";
      	this.MyCancelButton.Size = new System.Drawing.Size(75, 25);
      	this.MyCancelButton.TabIndex = 6;
      	this.MyCancelButton.Text = "Cancel";
      	this.MyCancelButton.UseCompatibleTextRendering = true;
      	this.MyCancelButton.UseVisualStyleBackColor = true;
      	this.MyCancelButton.Click += new System.EventHandler(this.MyCancelButton_Click);
      	// 
      	// label3
      	// 
      	this.label3.AutoSize = true;
      	this.label3.Location = new System.Drawing.Point(17, 128);
      	this.label3.Name = "label3";
      	this.label3.Size = new System.Drawing.Size(97, 17);
      	this.label3.TabIndex = 2;
      	this.label3.Text = "Instructions:";
      	// 
      	// label4
      	// 
      	this.label4.AutoSize = true;
      	this.label4.Location = new System.Drawing.Point(0, 0);
      	this.label4.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
      	this.label4.Name = "label4";
      	this.label4.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
      	this.label4.Size = new System.Drawing.Size(82, 23);
      	this.label4.TabIndex = 0;
      	this.label4.Text = "IP address:";
      	this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      	// 
      	// IPAddressTextBox
      	// 
      	this.IPAddressTextBox.Location = new System.Drawing.Point(92, 3);
      	this.IPAddressTextBox.Margin = new System.Windows.Forms.Padding(7, 3, 7, 3);
      	this.IPAddressTextBox.Name = "IPAddressTextBox";
      	// Read-only, so the IP text changes only through the Change flow.
      	this.IPAddressTextBox.ReadOnly = true;
      	this.IPAddressTextBox.Size = new System.Drawing.Size(140, 25);
      	this.IPAddressTextBox.TabIndex = 1;
      	this.IPAddressTextBox.TabStop = false;
      	this.IPAddressTextBox.Text = "Use DHCP";
      	// 
      	// ChangeButton
      	// 
      	this.ChangeButton.Location = new System.Drawing.Point(242, 3);
      	this.ChangeButton.Name = "ChangeButton";
      	this.ChangeButton.Size = new System.Drawing.Size(94, 25);
      	this.ChangeButton.TabIndex = 2;
      	this.ChangeButton.Text = "Change...";
      	this.ChangeButton.UseCompatibleTextRendering = true;
      	this.ChangeButton.UseVisualStyleBackColor = true;
      	this.ChangeButton.Click += new System.EventHandler(this.ChangeButton_Click);
      	// 
      	// flowLayoutPanel1
      	// 
      	this.flowLayoutPanel1.Controls.Add(this.label4);
      	this.flowLayoutPanel1.Controls.Add(this.IPAddressTextBox);
      	this.flowLayoutPanel1.Controls.Add(this.ChangeButton);
      	this.flowLayoutPanel1.Location = new System.Drawing.Point(20, 84);
      	this.flowLayoutPanel1.Name = "flowLayoutPanel1";
      	this.flowLayoutPanel1.Size = new System.Drawing.Size(450, 39);
      	this.flowLayoutPanel1.TabIndex = 1;
      	// 
      	// ACBootpDialog
      	// 
      	this.AcceptButton = this.MyOKButton;
      	this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
      	this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      	this.CancelButton = this.MyCancelButton;
      	this.ClientSize = new System.Drawing.Size(584, 333);
      	// The context menu is attached to the whole form, so a right-click anywhere on it offers
      	// the download option.
      	this.ContextMenuStrip = ListContextMenuStrip;
      	this.Controls.Add(this.flowLayoutPanel1);
      	this.Controls.Add(this.label3);
      	this.Controls.Add(this.MyCancelButton);
      	this.Controls.Add(this.MyOKButton);
      	this.Controls.Add(this.label2);
      	this.Controls.Add(this.label1);
      	this.Controls.Add(this.GatewayListView);
      	this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      	this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      	this.MaximizeBox = false;
      	this.MinimizeBox = false;
      	this.Name = "BootpDialog";
      	this.ShowInTaskbar = false;
      	this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      	this.Text = ".";
      	// FormClosing stops the listener and timer, so a close by any route leaves BOOTP/DHCP
      	// shut.
      	this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BootpDialog_FormClosing);
      	this.Load += new System.EventHandler(this.BootpDialog_Load);
      	this.ListContextMenuStrip.ResumeLayout(false);
      	this.flowLayoutPanel1.ResumeLayout(false);
      	this.flowLayoutPanel1.PerformLayout();
      	this.ResumeLayout(false);
      	this.PerformLayout();
      }

      System.ComponentModel.IContainer  components;
      System.Windows.Forms.Timer CheckForDeviceTimer;
      ListView GatewayListView;
      ColumnHeader columnHeader1;
      ColumnHeader columnHeader2;
      ColumnHeader columnHeader3;
      Label label1;
      Label label2;
      Button MyOKButton;
      Button MyCancelButton;
      ImageList imageList1;
      Label label3;
      ContextMenuStrip ListContextMenuStrip;
      ToolStripMenuItem DownloadMenuItem;
      Label label4;
      TextBox IPAddressTextBox;
      Button ChangeButton;
      FlowLayoutPanel flowLayoutPanel1;
      #endregion
   }
}
