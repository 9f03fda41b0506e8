/*
 * Enumerates the kinds of payload a log event can carry; the lowercase none, text and xml members
 * are aliases holding the same values as None, Text and Xml.
 */
using TalriVia.SharedUtility;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Windows.Forms;


namespace TalriVia.LogServices
{
    public enum LogEventDataType
    {
        None = 00,
        Text = 01,
        Xml = 02,
        Binary = 03,
        Json = 04,
        Html = 05,

        // The names the IPFS parts use:
        none = None, text = Text, xml = Xml
    };
}
