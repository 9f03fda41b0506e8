namespace TalriVia
{
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
/// <summary>
/// More SIP settings of the SIP page: the local IP address the SIP sessions use (empty: any).
/// </summary>
public class SIPMoreSettingsDialog : Form
{
	IContainer components = null;
	protected Label LocalIPAddressLabel;
	protected ComboBox LocalIPAddressComboBox;
	protected Button MyOKButton;
	protected Button MyCancelButton;

	public string local_ip_address
	{
		get { return LocalIPAddressComboBox.Text.Trim(); }
		set { LocalIPAddressComboBox.Text = value; }
	}
	//______________________________________________________________________________
	public SIPMoreSettingsDialog(Font font)
	{
		InitializeComponent();
		Font = font;
		// The choices are this computer's IPv4 addresses; another one may be typed.
		foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
				if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
					LocalIPAddressComboBox.Items.Add(ua.Address.ToString());
	}
	//______________________________________________________________________________
	/// <summary>
	/// Checks the entries before the dialog closes with OK; shows what is wrong and returns
	/// false otherwise.
	/// </summary>
	protected virtual bool settings_are_valid()
	{
		IPAddress ip_address;
		if (local_ip_address != String.Empty && 
			(!IPAddress.TryParse(local_ip_address, out ip_address) || ip_address.AddressFamily != AddressFamily.InterNetwork))
		{
			VoIPFaxSetupLib.vfs.show_error(this, "Invalid local IP address");
			LocalIPAddressComboBox.Focus();
			return false;
		}
		return true;
	}
	//______________________________________________________________________________
	void MyOKButton_Click(object sender, EventArgs e)
	{
		if (settings_are_valid())
			DialogResult = DialogResult.OK;
	}
	//______________________________________________________________________________
	protected override void Dispose(bool disposing)
	{
		if(disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}
	//______________________________________________________________________________
	void InitializeComponent()
	{
		LocalIPAddressLabel = new Label();
		LocalIPAddressComboBox = new ComboBox();
		MyOKButton = new Button();
		MyCancelButton = new Button();
		SuspendLayout();
		//
		// LocalIPAddressLabel
		//
		LocalIPAddressLabel.Location = new Point(12, 18);
		LocalIPAddressLabel.Name = "LocalIPAddressLabel";
		LocalIPAddressLabel.Size = new Size(180, 19);
		LocalIPAddressLabel.TabIndex = 0;
		LocalIPAddressLabel.Text = "Local IP address:";
		LocalIPAddressLabel.TextAlign = ContentAlignment.TopRight;
		//
		// LocalIPAddressComboBox
		//
		LocalIPAddressComboBox.Location = new Point(200, 15);
		LocalIPAddressComboBox.Name = "LocalIPAddressComboBox";
		LocalIPAddressComboBox.Size = new Size(190, 25);
		LocalIPAddressComboBox.TabIndex = 1;
		//
		// MyOKButton
		//
		MyOKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		MyOKButton.Location = new Point(234, 56);
		MyOKButton.Name = "MyOKButton";
		MyOKButton.Size = new Size(75, 26);
		MyOKButton.TabIndex = 10;
		MyOKButton.Text = "OK";
		MyOKButton.UseVisualStyleBackColor = true;
		MyOKButton.Click += new EventHandler(MyOKButton_Click);
		//
		// MyCancelButton
		//
		MyCancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		MyCancelButton.DialogResult = DialogResult.Cancel;
		MyCancelButton.Location = new Point(315, 56);
		MyCancelButton.Name = "MyCancelButton";
		MyCancelButton.Size = new Size(75, 26);
		MyCancelButton.TabIndex = 11;
		MyCancelButton.Text = "Cancel";
		MyCancelButton.UseVisualStyleBackColor = true;
		//
		// SIPMoreSettingsDialog
		//
		AcceptButton = MyOKButton;
		AutoScaleDimensions = new SizeF(8F, 17F);
		AutoScaleMode = AutoScaleMode.Font;
		CancelButton = MyCancelButton;
		ClientSize = new Size(404, 94);
		Controls.Add(LocalIPAddressLabel);
		Controls.Add(LocalIPAddressComboBox);
		Controls.Add(MyOKButton);
		Controls.Add(MyCancelButton);
		Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "SIPMoreSettingsDialog";
		ShowIcon = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "More SIP Settings";
		ResumeLayout(false);
	}
}
}
