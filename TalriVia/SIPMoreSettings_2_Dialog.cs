namespace TalriVia
{
using System;
using System.Drawing;
using System.Windows.Forms;
/// <summary>
/// More SIP settings for a configuration that also keeps the local SIP port, the SIP From
/// domain and the phone number (SIPUserControl.SIP_STORAGE_2).
/// </summary>
public class SIPMoreSettings_2_Dialog : SIPMoreSettingsDialog
{
	Label LocalPortLabel;
	NumericUpDown LocalPortNumericUpDown;
	Label FromDomainLabel;
	TextBox FromDomainTextBox;
	Label PhoneNumberLabel;
	TextBox PhoneNumberTextBox;

	/// <summary>0 when none is set, then the engine's default applies.</summary>
	public int local_port_number
	{
		get { return (int)LocalPortNumericUpDown.Value; }
		set { LocalPortNumericUpDown.Value = Math.Max(LocalPortNumericUpDown.Minimum, Math.Min(LocalPortNumericUpDown.Maximum, value)); }
	}
	public string sip_from_domain
	{
		get { return FromDomainTextBox.Text.Trim(); }
		set { FromDomainTextBox.Text = value; }
	}
	public string sip_phone_number
	{
		get { return PhoneNumberTextBox.Text.Trim(); }
		set { PhoneNumberTextBox.Text = value; }
	}
	//______________________________________________________________________________
	public SIPMoreSettings_2_Dialog(Font font) : base(font)
	{
		SuspendLayout();
		LocalPortLabel = add_row(1, "Local SIP port:", LocalPortNumericUpDown = new NumericUpDown());
		LocalPortNumericUpDown.Maximum = 65535;
		FromDomainLabel = add_row(2, "SIP From domain:", FromDomainTextBox = new TextBox());
		PhoneNumberLabel = add_row(3, "Phone number:", PhoneNumberTextBox = new TextBox());
		Name = "SIPMoreSettings_2_Dialog";
		ResumeLayout(false);
	}
	//______________________________________________________________________________
	/// <summary>
	/// Places a label and its box in the given row below the local IP address and makes the
	/// dialog one row taller.
	/// </summary>
	Label add_row(int row, string text, Control ctl)
	{
		int row_height = LocalIPAddressComboBox.Height + 8;
		Label label = new Label();
		label.Bounds = new Rectangle(LocalIPAddressLabel.Left, LocalIPAddressLabel.Top + row * row_height, LocalIPAddressLabel.Width, LocalIPAddressLabel.Height);
		label.Text = text;
		label.TextAlign = ContentAlignment.TopRight;
		ctl.Bounds = new Rectangle(LocalIPAddressComboBox.Left, LocalIPAddressComboBox.Top + row * row_height, LocalIPAddressComboBox.Width, LocalIPAddressComboBox.Height);
		ctl.TabIndex = 1 + row;
		ClientSize = new Size(ClientSize.Width, ClientSize.Height + row_height);
		Controls.Add(label);
		Controls.Add(ctl);
		return label;
	}
}
}
