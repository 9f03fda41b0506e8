using System.Xml;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TalriVia
{
    public abstract class LOADER_SYNCHRONIZE
    {
        /// <summary>
        /// Returns false on failure; last_error_str then holds the reason.
        /// </summary>
        public abstract bool synchronize(XmlDocument config_xml_doc, XmlNode loader_node, string config_file_name, string product_id_str, // in params not changed - used to update registry params
                    out bool save_changed_xml); // out params - the program's sync local XML with reg. if changed, we must save
        public string last_error_str;
    }
}
