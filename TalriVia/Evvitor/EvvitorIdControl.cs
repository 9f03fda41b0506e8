/*
 * Collects a customer ID and enables the host's Next step once the box is not empty.
 * GetServiceConfig downloads the account configuration, saves success in Valid and puts a status
 * or error message in ValidatedLabel, which validate_key_err returns.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalriVia.Evvitor
{
    public partial class EvvitorIdControl : UserControl
    {
        public bool Valid;

        public delegate void EnableDisableNextDelegate(bool Enable);
        public EnableDisableNextDelegate EnableDisableNext;

        public EvvitorIdControl()
        {
            InitializeComponent();
            // Clearing the designer text makes validate_key_err return an empty string until a
            // lookup runs.
            ValidatedLabel.Text = "";
        }

        public string validate_key_err()
        {
            return this.ValidatedLabel.Text;
        }

        public bool GetServiceConfig()
        {
            if (!String.IsNullOrEmpty(this.CustomerIDTextBox.Text))
            {
                // Valid is assigned in the condition; an empty ID skips the call and returns the
                // previous Valid.
                if (this.Valid = SelteTraAccountSettings.GetServiceConfig(this.CustomerIDTextBox.Text))
                {
                    ValidatedLabel.Text = "User configuration downloaded";
                }
                else
                {
                    ValidatedLabel.Text = SelteTraAccountSettings.LastError.Message;
                }
            }
            return this.Valid;
        }

        private void CustomerIDTextBox_TextChanged(object sender, EventArgs e)
        {
            if (EnableDisableNext != null)
            {
                EnableDisableNext(CustomerIDTextBox.Text.Length > 0 );
            }
        }
    }
}
