using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TalriVia {
	//============================================================================
	//
	// class GLOBAL_XML_CFG
	// 	Reads Global.xml: the loader config files it names (FSPXmlFile, beside
	//	Global.xml; NSDesktopService.xml when it names none, as the fax service
	//	provider's own reading of it does).
	//
	//============================================================================
	public class GLOBAL_XML_CFG {
		public String[]	all_cfg_file_names = new String[0];

		public FB_ERROR read_global_cfg(String global_xml_full_name) {
			try {
				XmlDocument xml_doc = new XmlDocument();
				xml_doc.Load(global_xml_full_name);

				String dir = Path.GetDirectoryName(Path.GetFullPath(global_xml_full_name));
				List<String> names = new List<String>();
				foreach (XmlNode node in xml_doc.DocumentElement.SelectNodes("FSPXmlFile")) {
					if (node.InnerText.Trim().Length > 0)
						names.Add(Path.Combine(dir, node.InnerText.Trim()));
				}
				if (names.Count == 0)
					names.Add(Path.Combine(dir, "NSDesktopService.xml"));

				all_cfg_file_names = names.ToArray();
			}
			catch (Exception e) {
				return new FB_ERROR(global_xml_full_name + ": " + e.Message);
			}
			return null;
		}
	} // end of class GLOBAL_XML_CFG
} // end of namespace TalriVia
