/*
 * Loads an installer properties XML and reads its INSTALL_PROP-named elements with environment
 * variables expanded. set_dynamic_value_list applies its RegistryValue entries to the registry and
 * its XmlValue entries to other XML files. on_program_exit starts a follow-up program chosen by
 * setup_was_good, which callers must set beforehand.
 */
using System;
using System.Xml;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;

namespace TalriVia
{
	class SETUP_PROPERTIES : XmlDocument
	{

		public string xml_filename;
		public bool setup_was_good;

		public SETUP_PROPERTIES( string xml_filename )
		{
			Load( this.xml_filename = xml_filename );
		}

		public string get_prop( INSTALL_PROP prop )
		{
			// Empty text becomes string.Empty, and %NAME% references are expanded.
			return expand_env_str( XmlDoc.GetElementText( this.DocumentElement, prop.ToString() ) );
		}

		/// <summary>
		/// A RegistryValue entry has the form path;name;data[;type]. The text before the first
		/// backslash of the path goes to XmlRegistry.GetRootKey, the rest is created as a subkey,
		/// and data is written as an int when type is "dword" (any case) and as a string otherwise.
		/// A failing entry, such as a non-numeric dword, is skipped silently.
		/// </summary>
		public void set_dynamic_value_list()
		{
			foreach( XmlNode registry_valunode in this.DocumentElement.SelectNodes( INSTALL_PROP.RegistryValue.ToString() ) )
			{
				string[] strs = parse_dynamic_value( registry_valunode.InnerText );
				if( strs.Length >= 3 )
				{
					string reg_path_value = strs[0], reg_val_name = strs[1], value_data_str = expand_env_str( strs[2] ), value_type = strs.Length >= 4 ? strs[3] : string.Empty;
					int slash_pos = reg_path_value.IndexOf( '\\' );
					if( slash_pos > 0 )
					{
						RegistryKey root_key = XmlRegistry.GetRootKey( reg_path_value.Substring( 0, slash_pos ) );
						if( root_key != null )
						{
							RegistryKey subKey = null;
							try
							{
								if( ( subKey = root_key.CreateSubKey( reg_path_value.Substring( slash_pos + 1 ) ) ) != null )
								{
									if( string.Compare( value_type, "dword", true ) == 0 )
										subKey.SetValue( reg_val_name, int.Parse( value_data_str ) );
									else
										subKey.SetValue( reg_val_name, value_data_str );
								}
							}
							catch
							{
							}
							if( subKey != null )
								subKey.Close();
						}
					}
				}
			}
			// An XmlValue entry has the form file;path;attribute;value. Every element on the
			// slash-separated path is found or added, starting from the document, so the first
			// component is the root element. An empty attribute name sets the element's text. The
			// file is loaded and saved once per entry, and failures are ignored.
			foreach( XmlNode xml_valunode in this.DocumentElement.SelectNodes( INSTALL_PROP.XmlValue.ToString() ) )
			{
				string[] strs = parse_dynamic_value( xml_valunode.InnerText );
				if( strs.Length >= 4 )
				{
					try
					{
						string file_name = expand_env_str( strs[0] ),
							element_path = strs[1],
							attrib_name = strs[2],
							attrib_value = expand_env_str( strs[3] );
						{
							XmlDocument doc = new XmlDocument();
							doc.Load( file_name );
							XmlNode node = doc;
							foreach( string element_path_comp in element_path.Split( '/' ) )
							{
								XmlNode next_node = node.SelectSingleNode( element_path_comp );
								node = next_node == null ? XmlDoc.AddElement(node, element_path_comp) : next_node;
							}
							if( attrib_name == string.Empty )
								node.InnerText = attrib_value;
							else
								XmlDoc.SetAttribute(node, attrib_name, attrib_value);
							doc.Save( file_name );
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// "\;" keeps a literal semicolon. It is swapped for a new GUID string before splitting and
		/// restored afterwards, so a\;b;c gives "a;b" and "c".
		/// </summary>
		string[] parse_dynamic_value( string val_str )
		{
			string non_delim_guid = Guid.NewGuid().ToString();
			string preserved_escape_seq_str = val_str.Replace( "\\;", non_delim_guid );
			string[] output_strs = preserved_escape_seq_str.Split( ';' );
			for( int i = 0; i < output_strs.Length; i++ )
				output_strs[i] = output_strs[i].Replace( non_delim_guid, ";" );
			return output_strs;
		}

		string expand_env_str( string input )
		{
			return string.IsNullOrEmpty( input ) ? string.Empty :
				Environment.ExpandEnvironmentVariables(input);
		}

		public bool RunFaxClientAfterSetup
		{
			get
			{
				return this.get_prop( INSTALL_PROP.RunFaxClientAfterGoodSetup ) == "1";
			}
		}

		public void on_program_exit()
		{
			try
			{
				string exe, args;
				if( setup_was_good )
				{
					exe = get_prop( INSTALL_PROP.RunAfterGoodSetupProgram );
					args = get_prop( INSTALL_PROP.RunAfterGoodSetupArgs );
				}
				else
				{
					exe = get_prop( INSTALL_PROP.RunAfterBadSetupProgram );
					args = get_prop( INSTALL_PROP.RunAfterBadSetupArgs );
				}
				if( !string.IsNullOrEmpty( exe ) )
				{
					// Dispose only releases the handle; it neither waits for nor stops the started
					// program.
					using( Process process = Process.Start( exe, args ) )
					{
					}
				}
			}
			catch( Exception exc )
			{
				// Any failure to start the program is reported to the user rather than thrown.
				Program.show_error( "Unable to run specified program\r\n\r\n" + exc.Message );
			}
		}
	}
}
