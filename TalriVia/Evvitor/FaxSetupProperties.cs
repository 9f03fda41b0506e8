/*
 * Exposes the setup program's settings as string properties over an XML file whose settings are
 * direct children of the root element. Each getter reads a child element's text through
 * XmlConfig.GetSetting and returns an empty string when the element is absent. Each setter finds
 * or creates that element and replaces its text, but nothing reaches disk until Save is called.
 * SelteTraAccountSettings.UpdateXmlFiles uses it to store the downloaded SIP host and credentials.
 */
using System.Windows.Forms;
using TalriVia.FaxClient;


namespace TalriVia.Evvitor
{
    /// <summary>
    /// The base constructor throws when the file does not exist and loads it otherwise, so an
    /// instance always wraps a parsed document.
    /// </summary>
    public class FaxSetupProperties : XmlConfig
    {
        /// <summary>
        /// Values are kept as element text and no property checks or converts them, so any string,
        /// including an empty one, is stored as given.
        /// </summary>
        public string LicenseKey
        {
            get { return GetSetting("LicenseKey"); }
            set { UpdateSetting(ConfigurationNode, "LicenseKey", value); }
        }

        public string SIPGatewayHost
        {
            get { return GetSetting("SIPGatewayHost"); }
            set { UpdateSetting(ConfigurationNode, "SIPGatewayHost", value); }
        }

        public string SIPProxyHost
        {
            get { return GetSetting("SIPProxyHost"); }
            set { UpdateSetting(ConfigurationNode, "SIPProxyHost", value); }
        }

        public string SIPProxyUserName
        {
            get { return GetSetting("SIPProxyUserName"); }
            set { UpdateSetting(ConfigurationNode, "SIPProxyUserName", value); }
        }

        public string SIPProxyUserPassword
        {
            get { return GetSetting("SIPProxyUserPassword"); }
            set { UpdateSetting(ConfigurationNode, "SIPProxyUserPassword", value); }
        }

        /// <summary>
        /// UpdateXmlFiles assigns SIPTarget to this property and to SIPProxyHost in one statement,
        /// so after that call both hold the same host.
        /// </summary>
        public string SIPRegistrarHost
        {
            get { return GetSetting("SIPRegistrarHost"); }
            set { UpdateSetting(ConfigurationNode, "SIPRegistrarHost", value); }
        }

        public string SIPRegistrarUserName
        {
            get { return GetSetting("SIPRegistrarUserName"); }
            set { UpdateSetting(ConfigurationNode, "SIPRegistrarUserName", value); }
        }

        public string SIPRegistrarUserPassword
        {
            get { return GetSetting("SIPRegistrarUserPassword"); }
            set { UpdateSetting(ConfigurationNode, "SIPRegistrarUserPassword", value); }
        }

        public string SIPRegistrarAOR
        {
            get { return GetSetting("SIPRegistrarAOR"); }
            set { UpdateSetting(ConfigurationNode, "SIPRegistrarAOR", value); }
        }

        public string ShowSetupWizard
        {
            get { return GetSetting("ShowSetupWizard"); }
            set { UpdateSetting(ConfigurationNode, "ShowSetupWizard", value); }
        }

        public string RunFaxClientAfterGoodSetup
        {
            get { return GetSetting("RunFaxClientAfterGoodSetup"); }
            set { UpdateSetting(ConfigurationNode, "RunFaxClientAfterGoodSetup", value); }
        }

        public string RunAfterGoodSetupProgram
        {
            get { return GetSetting("RunAfterGoodSetupProgram"); }
            set { UpdateSetting(ConfigurationNode, "RunAfterGoodSetupProgram", value); }
        }

        public string RunAfterGoodSetupArgs
        {
            get { return GetSetting("RunAfterGoodSetupArgs"); }
            set { UpdateSetting(ConfigurationNode, "RunAfterGoodSetupArgs", value); }
        }

        public string RunAfterBadSetupProgram
        {
            get { return GetSetting("RunAfterBadSetupProgram"); }
            set { UpdateSetting(ConfigurationNode, "RunAfterBadSetupProgram", value); }
        }

        public string RunAfterBadSetupArgs
        {
            get { return GetSetting("RunAfterBadSetupArgs"); }
            set { UpdateSetting(ConfigurationNode, "RunAfterBadSetupArgs", value); }
        }


        public FaxSetupProperties(string XmlFilename) : base(XmlFilename) 
        {
            // The root element itself is the settings node, unlike ClientConfig, which works under
            // IPFS/Client; a setting missing from the root is appended after its last child.
            ConfigurationNode = ConfigurationDocument.DocumentElement;
        }
    }
}
