/*
 * A wizard-page control that checks a typed license key as the user types. On each key release it
 * tidies input that begins with a blank, decodes the key with FAX_CLIENT_SER_NUM.decode, stores
 * the result in ValidKey and passes it to the host through the optional EnableDisableNext
 * callback. The label is shown only while the key decodes.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using TalriVia.FaxClient;

namespace TalriVia.SelectService
{
    public partial class EvvitorPKControl : UserControl
    {
        public bool ValidKey;

        public delegate void EnableDisableNextDelegate(bool Enable);
        public EnableDisableNextDelegate EnableDisableNext;

        public EvvitorPKControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A key counts as valid whenever decode returns anything other than -1; the decoded byte
        /// is ignored.
        /// </summary>
        internal static bool validate_key(string key)
        {
            Byte b;

            Int32 rc = FAX_CLIENT_SER_NUM.decode(key, out b);
            if (rc == -1)
            {
                return false;
            }
            return true;
        }

        private void LicenseTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // When the text starts with a blank, the dashes and outer blanks are stripped and the
            // text is set again, and the caret goes to the first remaining blank or the end.
            if (LicenseTextBox.Text.StartsWith(" "))
            {
                string s = LicenseTextBox.Text.Replace("-", "").Trim();
                LicenseTextBox.Text = s;
                int i = 0;
                foreach (char c in s.ToCharArray())
                {
                    if (c == ' ') break;
                    i++;
                }
                LicenseTextBox.SelectionStart = i;
                LicenseTextBox.SelectionLength = 0;
            }

            ValidKey = validate_key(LicenseTextBox.Text);
            if (EnableDisableNext != null)
            {
                EnableDisableNext(ValidKey);
            }
            if (!ValidKey)
            {
                ValidatedLabel.Visible = false;
                return;
            }

            ValidatedLabel.Visible = true;
            ValidatedLabel.Text = "Valid";
        }

        private void EvvitorLicenseTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Replacing the space (code 32) with the null character keeps a space from being
            // entered.
            if (e.KeyChar == 32) e.KeyChar = (char)0;
        }

        private void ValidatedLabel_TextChanged(object sender, EventArgs e)
        {
            // Passing null is fine because the key-up handler reads neither argument.
            LicenseTextBox_KeyUp(null, null);
        }
    }
}
