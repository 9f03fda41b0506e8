/*
 * Loads the program's own XML settings file when constructed and exposes its root-level elements
 * as properties, some with defaults. The setters for WizardStatus, PropertiesFile and the Upload
 * fields change only the in-memory document, and no method here saves it.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.IO;

namespace TalriVia
{
	class PROGRAM_CONFIG : XmlDocument
	{
		public string xml_filename;
		public PROGRAM_CONFIG(string xml_filename)
		{
			// xml_filename is assigned before Load, so it is kept even when Load throws on a
			// missing or malformed file.
			Load(this.xml_filename = xml_filename);
		}

		public bool wizard_is_complete
		{
			get
			{
				XmlNode node = this.DocumentElement.SelectSingleNode("WizardStatus");
				// Case-insensitive, so "complete" also counts; a missing element reads as false.
				return node != null && string.Compare(node.InnerText, "Complete", true) == 0;
			}
			set
			{
				// Setting false writes empty text rather than removing the element.
				prepend_node(DocumentElement, "WizardStatus", value ? "Complete" : string.Empty);
			}
		}

		public string properties_file_that_was_used
		{
			set
			{
                prepend_node(DocumentElement, "PropertiesFile", value);
			}
		}

		/// <summary>
		/// Updates an existing child in place; a new child is inserted as the first child of the
		/// node.
		/// </summary>
		void prepend_node( XmlNode node, string sub_node_name, string sub_node_value )
		{
			XmlNode sub_node = node.SelectSingleNode(sub_node_name);
			if( sub_node != null )
				sub_node.InnerText = sub_node_value;
			else
			{
				node.PrependChild( sub_node = this.CreateElement( sub_node_name ));
				sub_node.AppendChild( this.CreateTextNode( sub_node_value ) );
			}
		}
		public string[] ACBoardTypes
		{ 
			get 
			{
				string node_text = XmlDoc.GetElementText( this.DocumentElement, "ACBoardTypes" );
				// Returns null for missing or empty text. Otherwise it splits with no trimming, so
				// "A, B" gives "A" and " B".
				if( string.IsNullOrEmpty( node_text ) )
					return null;
				else
					return node_text.Split( ',' );
			}
		}
		public string DeviceBrowseFlags
		{
			get
			{
				string val = XmlDoc.GetElementText( this.DocumentElement, "DeviceBrowseFlags" );
				return !string.IsNullOrEmpty(val) ? val : string.Empty;
			}
		}

		public string help_dir
		{
			get
			{
				string val = XmlDoc.GetElementText( this.DocumentElement, "HelpDir" );
				// Falls back to a Help folder under the startup folder when HelpDir is empty.
				return !string.IsNullOrEmpty( val ) ? val : Path.Combine( Application.StartupPath, "Help" );
			}
		}
		public string help_file
		{
			get { return Path.Combine( help_dir, "FaxServiceConfig.chm" ); }
		}
		public string UploadUrl
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "UploadUrl" ); }
		}
		public string UploadName
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "UploadName" ); }
			set { XmlDoc.SetElementText( this.DocumentElement, "UploadName", value ); }
		}
		public string UploadEmail
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "UploadEmail" ); }
			set { XmlDoc.SetElementText( this.DocumentElement, "UploadEmail" , value); }
		}
		public string UploadCompany
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "UploadCompany" ); }
			set { XmlDoc.SetElementText( this.DocumentElement, "UploadCompany", value ); }
		}
		public string SnmpROCommunity
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "SnmpROCommunity" ); }
		}
		public string SnmpRWCommunity
		{
			get { return XmlDoc.GetElementText( this.DocumentElement, "SnmpRWCommunity" ); }
		}

	}
}
