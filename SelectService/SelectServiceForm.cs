using System;
using System.Windows.Forms;
using TalriVia.Evvitor;

namespace TalriVia.SelectService
{
	/// <summary>
	/// Lets the user choose the service the plug-in runs, then shows that service's pages: the
	/// product key (GetProductKey) for IP fax; the customer ID (EvvitorIdControl), whose settings
	/// are downloaded, and the product key (EvvitorPKControl) for SelteTra. Finish configures the
	/// service through ConfigureService, which starts FaxServiceConfig.
	/// </summary>
	public partial class SelectServiceForm : Form
	{
		private ConfigureService cfg = new ConfigureService();
		private int page_index;
		private bool evvitor_files_prepared;

		public SelectServiceForm()
		{
			InitializeComponent();
			Text = ConfigureService.StaticProgramName = Program.strings[FaxServiceConfig_Strings.Product_name];
			ProductKeyPage.SetupMode = SETUP_MODE.IPFax;
			EvvitorIdPage.WizardSplashLabel.Text = "Enter the customer ID of your SelteTra account. Its settings are downloaded when you click Next.";
			EvvitorIdPage.EnableDisableNext = EnableDisableNext;
			EvvitorPKPage.EnableDisableNext = EnableDisableNext;
			EvvitorRadioButton.Checked = ConfigureService.GetInstalledProduct() == ConfigureService.INSTALLED_PRODUCT.EVVITOR;
			FoIPRadioButton.Checked = !EvvitorRadioButton.Checked;
			show_page(0);
		}

		/// <summary>
		/// The pages of the chosen service, the choice first.
		/// </summary>
		private Control[] pages
		{
			get
			{
				if (FoIPRadioButton.Checked)
					return new Control[] { ChoicePanel, ProductKeyPage };
				return new Control[] { ChoicePanel, EvvitorIdPage, EvvitorPKPanel };
			}
		}

		private void show_page(int index)
		{
			page_index = index;
			Control page = pages[index];
			foreach (Control c in PagePanel.Controls)
				c.Visible = c == page;
			BackButton.Enabled = index > 0;
			NextButton.Text = index == pages.Length - 1 ? "Finish" : "Next >";
			// The customer ID and SelteTra key pages enable Next themselves as they are filled in.
			if (page == EvvitorIdPage)
				NextButton.Enabled = EvvitorIdPage.Valid;
			else if (page == EvvitorPKPanel)
				NextButton.Enabled = EvvitorPKPage.ValidKey;
			else
				NextButton.Enabled = true;
		}

		private void EnableDisableNext(bool Enable)
		{
			NextButton.Enabled = Enable;
		}

		private void BackButton_Click(object sender, EventArgs e)
		{
			show_page(page_index - 1);
		}

		private void NextButton_Click(object sender, EventArgs e)
		{
			Control page = pages[page_index];
			if (page == ProductKeyPage)
			{
				// An invalid key is shown as such on the page, which stays.
				if (!ProductKeyPage.IsLicenseKeyValid())
					return;
				ProductKeyPage.SaveProductKey();
			}
			else if (page == EvvitorIdPage)
			{
				// The settings are written into the IP fax files, so those are put in place first,
				// once a run. A failed download shows its error on the page, which stays; a retry
				// only downloads again.
				if (!evvitor_files_prepared)
					cfg.PrepareEvvitorFiles();
				evvitor_files_prepared = true;
				if (!EvvitorIdPage.GetServiceConfig())
					return;
			}
			else if (page == EvvitorPKPanel)
			{
				ConfigureService.SaveProductKey(EvvitorPKPage.LicenseTextBox.Text);
			}

			if (page_index < pages.Length - 1)
			{
				show_page(page_index + 1);
				return;
			}

			cfg.SetConfigured();
			if (FoIPRadioButton.Checked)
				cfg.ConfigureForFoIP(ConfigureService.GetInstalledService() == SETUP_MODE.IPFax, true);
			else
				cfg.ConfigureForEvvitor();
			Close();
		}

		private void CancelSetupButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
