using System.Xml;
using System.Windows.Forms;
using TalriVia.FaxClient;

namespace TalriVia.Evvitor
{
    /// <summary>
    /// Wraps the &lt;Client&gt; element of FaxOverIPPlugin.xml; every property reads and writes a
    /// child of that element.
    /// </summary>
    internal class ClientConfig : XmlConfig
    {

        public string SendingOutBufferBytes
        {
            get { return GetSetting("Sending/OutBufferBytes"); }
            set { UpdateSetting(ConfigurationNode, "Sending/OutBufferBytes", value); }
        }

        public string SendingInBufferBytes
        {
            get { return GetSetting("Sending/InBufferBytes"); }
            set { UpdateSetting(ConfigurationNode, "Sending/InBufferBytes", value); }
        }

        public string ReceivingOutBufferBytes
        {
            get { return GetSetting("Receiving/OutBufferBytes"); }
            set { UpdateSetting(ConfigurationNode, "Receiving/OutBufferBytes", value); }
        }

        public string ReceivingInBufferBytes
        {
            get { return GetSetting("Receiving/InBufferBytes"); }
            set { UpdateSetting(ConfigurationNode, "Receiving/InBufferBytes", value); }
        }

        public string LoginUrl
        {
            get { return GetSetting("LoginUrl"); }
            set { UpdateSetting(ConfigurationNode, "LoginUrl", value); }
        }

        public string TrustAllCertificates
        {
            get { return GetSetting("TrustAllCertificates"); }
            set { UpdateSetting(ConfigurationNode, "TrustAllCertificates", value); }
        }

        public string ExtendedSIPCallId
        {
            get { return GetSetting("ExtendedSIPCallId"); }
            set { UpdateSetting(ConfigurationNode, "ExtendedSIPCallId", value); }
        }

        public string Account
        {
            get { return GetSetting("Account"); }
            set { UpdateSetting(ConfigurationNode, "Account", value); }
        }

        public string Password
        {
            get { return GetSetting("Password"); }
            set { UpdateSetting(ConfigurationNode, "Password", value); }
        }

        private string ParkKeepAlive
        {
            get { return GetSetting("ParkKeepAlive"); }
            set { UpdateSetting(ConfigurationNode, "ParkKeepAlive", value); }
        }

        public string ProductKey
        {
            get { return GetSetting("ProductKey"); }
            set { UpdateSetting(ConfigurationNode, "ProductKey", value); }
        }


        /// <summary>
        /// Create an instance of the base class and then locate
        /// the client settings node
        /// </summary>
        /// <param name="XmlFilename"></param>
        public ClientConfig(string XmlFilename) : base(XmlFilename) 
        {
            // Older files lack <Client>; it is added in memory and written to disk only when Save
            // is called. It is the IPFS client's, under <IPFS>, where the client reads it.
            if ((ConfigurationNode = ConfigurationDocument.DocumentElement.SelectSingleNode("IPFS/Client")) == null)
            {
                XmlNode ipfs = ConfigurationDocument.DocumentElement.SelectSingleNode("IPFS")
                    ?? ConfigurationDocument.DocumentElement.AppendChild(ConfigurationDocument.CreateElement("IPFS"));
                // This is an older Fax Client XML FILE
                // create the necessary XML tag so that it plays nice 
                ConfigurationNode = ConfigurationDocument.CreateElement("Client");
                ipfs.InsertAfter(ConfigurationNode, ipfs.LastChild);
            }

        }







    }
}
