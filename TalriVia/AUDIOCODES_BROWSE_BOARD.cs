using System;
using System.Xml.Serialization;

namespace TalriVia
{
    /// <summary>
    /// One device of the browse list (a &lt;Device&gt; element of the list file that
    /// BrowseForVoIPFaxDevices.dll writes), as the device announces itself.
    /// </summary>
    [XmlType("Device")]
    public class AUDIOCODES_BROWSE_BOARD
    {
        public String DeviceID = String.Empty;
        public String Capabilities = String.Empty;
        public String IPAddress = String.Empty;
        public String Platform = String.Empty;
        public String Version = String.Empty;
        public String SerialNumber = String.Empty;
    }
}
