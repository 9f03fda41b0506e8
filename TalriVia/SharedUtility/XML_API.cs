using System;
using System.IO;
using System.Xml;

namespace TalriVia.SharedUtility
{
	/// <summary>
	/// Parses an API request into xml_doc. The base64 content of each element named in
	/// file_elements is decoded into a temporary file as it is read, and the element holds that
	/// file's path instead, so large uploads never sit in memory.
	/// </summary>
	public class XML_API : XML_API_BASE
	{
		public bool stream_to_doc(XmlTextReader xml_input, string[] file_elements)
		{
			return xml_text_reader_to_xml_doc(xml_input, file_elements);
		}

		protected override string extract_element(XmlTextReader xml_input, string element_name)
		{
			string path = Path.GetTempFileName();
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
			{
				byte[] buffer = new byte[8192];
				int count;
				while ((count = xml_input.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
					fs.Write(buffer, 0, count);
			}
			return path;
		}
	}
}
