/*
 * A modal dialog lists the devices that a shared background scan in VOIPFAX_SETUP has found,
 * keeping only those whose capabilities name a router, gateway or switch. On OK, the chosen
 * device's IP address goes into selected_ip_address. A timer ticking every 900 ms updates the
 * elapsed-seconds label, and the list is rebuilt only when the scan reports new devices. When
 * ac_browse exists, a link opens ACBootpDialog, whose OK result also closes this dialog with its
 * address. A Shift-right-click menu item calls store_custom_value for the clicked device.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Debug = System.Diagnostics.Debug;

namespace TalriVia {
public class BrowseT38Gateway : Form {
	private IContainer components;
	private ListView DeviceListView;
	private ColumnHeader columnHeader1;
	private ColumnHeader columnHeader3;
	private ColumnHeader columnHeader5;
	private Timer UpdateTimer;
	private Label label1;
	private Label label2;
	private Label SecondsLabel;
	private Button MyOKButton;
	private Button MyCancelButton;
	private LinkLabel BootpLinkLabel;
	private ContextMenuStrip contextMenuStrip1;
	private ToolStripMenuItem ClearFlagMenuItem;
	private Label label3;

	/// <summary>
	/// Stays empty unless OK or the link dialog succeeds, so callers should read it only after a
	/// DialogResult of OK.
	/// </summary>
	public string selected_ip_address = String.Empty;

	public BrowseT38Gateway(Font font) {
		InitializeComponent();
		this.Font = font;
		// Hiding the link without ac_browse means BootpLinkLabel_LinkClicked runs only while a
		// browser exists.
		if (VOIPFAX_SETUP.ac_browse == null)
			BootpLinkLabel.Visible = false;
		else
			BootpLinkLabel.Text = VoIPFaxSetupLib.vfs.get_string(VoIPFaxSetupLib.Strings.AssignAddrToGateway);
		// The forced first call fills the list at once, without waiting 900 ms for a tick or for
		// new devices.
		UpdateTimer.Start();
		update_display(true);
	}

	private void UpdateTimer_Tick(object sender, EventArgs e) {
		update_display(false);
	}

	void update_display(bool force_list_update) {
		TimeSpan ts = DateTime.Now - VOIPFAX_SETUP.start_scan_time;
		// Whole seconds since the scan began, truncated; 12.9 shows as 12.
		SecondsLabel.Text = ((int)ts.TotalSeconds).ToString();

		// Rebuilding only on new devices keeps ticks from resetting the user's selection and
		// scroll position.
		if (force_list_update || VOIPFAX_SETUP.new_devices_detected()) {
			DeviceListView.BeginUpdate();
			// Selection is kept by row position, not by device, so a device found earlier in the
			// list can move the selection to a different gateway. With nothing selected, the first
			// listed row is picked.
			int selected_row = DeviceListView.SelectedIndices.Count > 0 ? DeviceListView.SelectedIndices[0] : 0;
			DeviceListView.Items.Clear();
			MyOKButton.Enabled = false;
			int row = 0;
			foreach (VOIPFAX_DEVICE device in VOIPFAX_SETUP.get_detected_devices()) {
				// The checks are case-insensitive substring searches, so a capability of "VoIP
				// Gateway" matches through GATEWAY.
				if (device.Capabilities.IndexOf("ROUTER", StringComparison.InvariantCultureIgnoreCase) != -1 ||
					device.Capabilities.IndexOf("GATEWAY", StringComparison.InvariantCultureIgnoreCase) != -1 ||
					device.Capabilities.IndexOf("SWITCH", StringComparison.InvariantCultureIgnoreCase) != -1) {
					ListViewItem lvi = DeviceListView.Items.Add(device.Device);
					lvi.SubItems.Add(device.IPAddress);
					lvi.SubItems.Add(device.Version);
					// row counts only listed devices, so it matches list positions. If the saved
					// row no longer exists, OK stays disabled.
					if (selected_row == row++)
						MyOKButton.Enabled = lvi.Selected = true;
					}
				}
			DeviceListView.EndUpdate();
			}
		}

	private void BrowseT38Gateway_FormClosing(object sender, FormClosingEventArgs e) {
		// Stops ticks from refreshing controls while the form closes.
		UpdateTimer.Stop();
	}

	private void MyOKButton_Click(object sender, EventArgs e) {
		selected_ip_address = get_selected_ip_addr();
		DialogResult = DialogResult.OK;
		}

	string get_selected_ip_addr() {
		// Column 1 holds the IP address added in update_display. A row must be selected.
		return DeviceListView.SelectedItems[0].SubItems[1].Text;
		}

	private void DeviceListView_SelectedIndexChanged(object sender, EventArgs e) {
		MyOKButton.Enabled = DeviceListView.SelectedIndices.Count > 0;
	}

	/// <summary>
	/// Double-clicking a row accepts it the same way OK does.
	/// </summary>
	private void DeviceListView_MouseDoubleClick(object sender, MouseEventArgs e) {
		MyOKButton_Click(null, null);
	}

	private void BrowseT38Gateway_HelpRequested(object sender, HelpEventArgs hlpevent) {
		// Marking the request handled keeps it from passing on to the parent form.
		hlpevent.Handled = true;
	}

	private void BootpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
		// Nothing happens if the user declines the warning about gateway resets.
		if (VoIPFaxSetupLib.vfs.proceed_after_warn_of_gw_resets())
			using (var dlg = new ACBootpDialog(this.Font)) {
				if (dlg.ShowDialog(this) == DialogResult.OK) {
					selected_ip_address = dlg.assigned_ip_address;
					DialogResult = DialogResult.OK;
					}
				// Restarts browsing whether or not an address was assigned.
				VOIPFAX_SETUP.restart_voipfax_browse(true);
				}
	}

	private void contextMenuStrip1_Opening(object sender, CancelEventArgs e) {
		// The menu opens only with Shift held and while ac_browse exists, which
		// ClearFlagMenuItem_Click relies on.
		if (VOIPFAX_SETUP.ac_browse == null || ModifierKeys != Keys.Shift) {
			e.Cancel = true;
			return;
			}
		Point where = DeviceListView.PointToClient(Control.MousePosition);
		ListViewItem lvi = DeviceListView.GetItemAt(where.X, where.Y);
		if (lvi == null) {
			e.Cancel = true;
			return;
			}
		// Selects the row under the cursor so ClearFlagMenuItem_Click reads the IP address of the
		// row that was right-clicked.
		lvi.Selected = true;
	}

	private void ClearFlagMenuItem_Click(object sender, EventArgs e) {
		// Only ip_addr_str is set, so the board is identified to store_custom_value by address
		// alone.
		AUDIOCODES_BOARD board = new AUDIOCODES_BOARD();
		board.ip_addr_str = get_selected_ip_addr();
		FB_ERROR fbe = VOIPFAX_SETUP.ac_browse.store_custom_value(board, null, true);
		// A null error means the flag was cleared.
		MessageBox.Show(this, fbe == null ? "Cleared" : fbe.error_message);
	}

	protected override void Dispose(bool disposing) {
		// components owns the timer and context menu, so disposing it releases both.
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary>
	/// The timer is created stopped, and the constructor starts it only after this layout is done.
	/// </summary>
	private void InitializeComponent() {
		this.components = new Container();
		this.DeviceListView = new ListView();
		this.columnHeader1 = new ColumnHeader();
		this.columnHeader3 = new ColumnHeader();
		this.columnHeader5 = new ColumnHeader();
		this.contextMenuStrip1 = new ContextMenuStrip(this.components);
		this.ClearFlagMenuItem = new ToolStripMenuItem();
		this.UpdateTimer = new Timer(this.components);
		this.label1 = new Label();
		this.label2 = new Label();
		this.SecondsLabel = new Label();
		this.MyOKButton = new Button();
		this.MyCancelButton = new Button();
		this.BootpLinkLabel = new LinkLabel();
		this.label3 = new Label();
		this.contextMenuStrip1.SuspendLayout();
		this.SuspendLayout();

		// DeviceListView
		this.DeviceListView.Columns.AddRange(new ColumnHeader[] {
			this.columnHeader1,
			this.columnHeader3,
			this.columnHeader5});
		this.DeviceListView.ContextMenuStrip = this.contextMenuStrip1;
		this.DeviceListView.FullRowSelect = true;
		this.DeviceListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
		this.DeviceListView.HideSelection = false;
		this.DeviceListView.Location = new Point(11, 89);
		this.DeviceListView.MultiSelect = false;
		this.DeviceListView.Name = "DeviceListView";
		this.DeviceListView.Size = new Size(625, 144);
		this.DeviceListView.TabIndex = 0;
		this.DeviceListView.UseCompatibleStateImageBehavior = false;
		this.DeviceListView.View = View.Details;
		this.DeviceListView.MouseDoubleClick += new MouseEventHandler(this.DeviceListView_MouseDoubleClick);
		this.DeviceListView.SelectedIndexChanged += new EventHandler(this.DeviceListView_SelectedIndexChanged);

		// columnHeader1
		this.columnHeader1.Text = "VoIP Gateway";
		this.columnHeader1.Width = 215;

		// columnHeader3
		this.columnHeader3.Text = "IP Address";
		this.columnHeader3.Width = 117;

		// columnHeader5
		this.columnHeader5.Text = "Version";
		this.columnHeader5.Width = 260;

		// contextMenuStrip1
		this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
			this.ClearFlagMenuItem});
		this.contextMenuStrip1.Name = "contextMenuStrip1";
		this.contextMenuStrip1.Size = new Size(152, 26);
		this.contextMenuStrip1.Opening += new CancelEventHandler(this.contextMenuStrip1_Opening);

		// ClearFlagMenuItem
		this.ClearFlagMenuItem.Name = "ClearFlagMenuItem";
		this.ClearFlagMenuItem.Size = new Size(151, 22);
		this.ClearFlagMenuItem.Text = "Clear flag";
		this.ClearFlagMenuItem.Click += new EventHandler(this.ClearFlagMenuItem_Click);

		// UpdateTimer
		this.UpdateTimer.Interval = 900;
		this.UpdateTimer.Tick += new EventHandler(this.UpdateTimer_Tick);

		// label1
		this.label1.AutoSize = true;
		this.label1.Location = new Point(11, 66);
		this.label1.Name = "label1";
		this.label1.Size = new Size(170, 17);
		this.label1.TabIndex = 6;
		this.label1.Text = "Detected VoIP Gateways";
		this.label1.TextAlign = ContentAlignment.MiddleLeft;

		// label2
		this.label2.Location = new Point(376, 65);
		this.label2.Name = "label2";
		this.label2.Size = new Size(210, 17);
		this.label2.TabIndex = 7;
		this.label2.Text = "Total browse seconds:";
		this.label2.TextAlign = ContentAlignment.MiddleRight;

		// SecondsLabel
		this.SecondsLabel.BorderStyle = BorderStyle.Fixed3D;
		this.SecondsLabel.Location = new Point(585, 62);
		this.SecondsLabel.Name = "SecondsLabel";
		this.SecondsLabel.Size = new Size(51, 24);
		this.SecondsLabel.TabIndex = 8;
		this.SecondsLabel.TextAlign = ContentAlignment.MiddleCenter;

		// MyOKButton
		this.MyOKButton.Enabled = false;
		this.MyOKButton.Location = new Point(470, 241);
		this.MyOKButton.Name = "MyOKButton";
		this.MyOKButton.Size = new Size(75, 26);
		this.MyOKButton.TabIndex = 3;
		this.MyOKButton.Text = "OK";
		this.MyOKButton.UseCompatibleTextRendering = true;
		this.MyOKButton.UseVisualStyleBackColor = true;
		this.MyOKButton.Click += new EventHandler(this.MyOKButton_Click);

		// MyCancelButton
		this.MyCancelButton.DialogResult = DialogResult.Cancel;
		this.MyCancelButton.Location = new Point(561, 241);
		this.MyCancelButton.Name = "MyCancelButton";
		this.MyCancelButton.Size = new Size(75, 26);
		this.MyCancelButton.TabIndex = 4;
		this.MyCancelButton.Text = "Cancel";
		this.MyCancelButton.UseCompatibleTextRendering = true;
		this.MyCancelButton.UseVisualStyleBackColor = true;

		// BootpLinkLabel
		this.BootpLinkLabel.AutoSize = true;
		this.BootpLinkLabel.Location = new Point(14, 245);
		this.BootpLinkLabel.Name = "BootpLinkLabel";
		this.BootpLinkLabel.Size = new Size(10, 23);
		this.BootpLinkLabel.TabIndex = 9;
		this.BootpLinkLabel.TabStop = true;
		this.BootpLinkLabel.Text = ".";
		this.BootpLinkLabel.UseCompatibleTextRendering = true;
		this.BootpLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.BootpLinkLabel_LinkClicked);

		// label3
		this.label3.Location = new Point(11, 13);
		this.label3.Name = "label3";
		this.label3.Size = new Size(625, 40);
		this.label3.TabIndex = 10;
		this.label3.Text = "Select the VoIP gateway from the list below that you wish to use for faxing. The list will update as new gateways are detected.  Gateways on another subnet cannot be detected.";

		// BrowseT38Gateway
		this.AcceptButton = this.MyOKButton;
		this.AutoScaleDimensions = new SizeF(8F, 17F);
		this.AutoScaleMode = AutoScaleMode.Font;
		this.CancelButton = this.MyCancelButton;
		this.ClientSize = new Size(648, 274);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.BootpLinkLabel);
		this.Controls.Add(this.MyCancelButton);
		this.Controls.Add(this.MyOKButton);
		this.Controls.Add(this.SecondsLabel);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.DeviceListView);
		this.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
		this.FormBorderStyle = FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "BrowseT38Gateway";
		this.ShowIcon = false;
		this.ShowInTaskbar = false;
		this.SizeGripStyle = SizeGripStyle.Hide;
		this.StartPosition = FormStartPosition.CenterParent;
		this.Text = "Browse for VoIP Gateways";
		this.FormClosing += new FormClosingEventHandler(this.BrowseT38Gateway_FormClosing);
		this.HelpRequested += new HelpEventHandler(this.BrowseT38Gateway_HelpRequested);
		this.contextMenuStrip1.ResumeLayout(false);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}} // namespace TalriVia
