/*
 * Treats an XmlDocument as a copy of registry data, with KEY elements named by a name attribute
 * and VALUE elements holding text, and reads and edits the fax driver and port entries in it. A
 * fax port is kept in three places that must stay in step: a KEY under its driver type's node, a
 * KEY under the IcanFax node, and the comma-separated "order" value on the IcanFax node.
 * AddFaxPort and RemoveFaxPort update all three, through AddRemovePortOrder. The nested classes
 * edit client settings in the document held by Program.fsu.cfg, not in this one.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;

namespace TalriVia
{
	internal class DRIVERS_CONFIG : XmlDocument
	{
		#region Definitions

		/// <summary>
		/// Name of the VALUE under the document root that holds the license key read and written by
		/// license_key.
		/// </summary>
		public const string Product_Key = "product key";

		/// <summary>
		/// Binds to the IPFS/Client node once, when constructed, so Program.fsu.cfg must be loaded
		/// first; each property reads or writes the text of one child element of that node.
		/// </summary>
		public class PROXY_CLIENT_XML
		{
			public XmlNode client_node;
			public PROXY_CLIENT_XML()
			{
				client_node = Program.fsu.cfg.doc_node.SelectSingleNode( "IPFS/Client" );
			}
			public string login_url
			{
				get { return XmlDoc.GetElementText( client_node, "LoginUrl" ); }
				set { XmlDoc.SetElementText( client_node, "LoginUrl", value ); }
			}
			public string account
			{
				get { return XmlDoc.GetElementText( client_node, "Account" ); }
				set { XmlDoc.SetElementText( client_node, "Account", value ); }
			}
			public string password
			{
				get { return XmlDoc.GetElementText( client_node, "Password" ); }
				set { XmlDoc.SetElementText( client_node, "Password", value ); }
			}
			public string license_key
			{
				get { return XmlDoc.GetElementText( client_node, "LicenseKey" ); }
				set { XmlDoc.SetElementText( client_node, "LicenseKey", value ); }
			}
		};

		/// <summary>
		/// Binds to the NetSat node under Program.fsu.cfg.fsp_node when constructed; the user name,
		/// password and list of CAS servers are stored under it.
		/// </summary>
		public class NS_CLIENT_XML
		{
			public XmlNode ns_node;
			public NS_CLIENT_XML()
			{
				ns_node = Program.fsu.cfg.fsp_node.SelectSingleNode( "NetSat" );
			}

			public string user_name
			{
				get { return XmlDoc.GetElementText( ns_node, "UserName" ); }
				set { XmlDoc.SetElementText( ns_node, "UserName", value ); }
			}
			public string password
			{
				get { return XmlDoc.GetElementText( ns_node, "Password" ); }
				set { XmlDoc.SetElementText( ns_node, "Password", value ); }
			}
			/// <summary>
			/// Reading this property changes the document: the older flat settings are moved into a
			/// new Server entry that comes first in the list, followed by one copy for each Server
			/// child. For example, NetSat with CasServerUrl and two Server children yields three
			/// entries, and an empty NetSat yields one blank entry. Only the setter writes Server
			/// elements back.
			/// </summary>
			public List<CAS_SERVER> cas_servers
			{
				get
				{
					List<CAS_SERVER> servers = new List<CAS_SERVER>();
					CAS_SERVER upgrade_me_server = CAS_SERVER.upgrade_pre_Server_node_config( ns_node );
					if( upgrade_me_server != null )
						servers.Add( upgrade_me_server );
					foreach( XmlNode n in ns_node.SelectNodes( "Server" ) )
						servers.Add( new CAS_SERVER( n ) );
					if( servers.Count == 0 ) // always have one extra
						servers.Add( CAS_SERVER.new_CAS_SERVER() );
					return servers;
				}
				set
				{
					foreach( XmlNode n in ns_node.SelectNodes( "Server" ) )
						ns_node.RemoveChild( n );
					foreach( CAS_SERVER server in value )
						ns_node.AppendChild( ns_node.OwnerDocument.ImportNode( server.independent_Server_node, true ) );
				}
			}

			/// <summary>
			/// Holds a detached copy of one Server element in a private XmlDocument. Edits made
			/// through its properties reach the configuration only when a list containing it is
			/// assigned to cas_servers.
			/// </summary>
			public class CAS_SERVER
			{
				public XmlNode independent_Server_node;
				public CAS_SERVER( XmlNode Server_node )
				{
					// Reparsing OuterXml gives a copy that is independent of the configuration
					// document.
					XmlDocument doc = new XmlDocument();
					doc.LoadXml( Server_node.OuterXml );
					this.independent_Server_node = doc.DocumentElement;
				}
				private CAS_SERVER() { } // use " new_CAS_SERVER " as needed
				public static CAS_SERVER new_CAS_SERVER()
				{
					XmlDocument doc = new XmlDocument();
					doc.LoadXml("<Server />");
					CAS_SERVER new_me = new CAS_SERVER();
					new_me.independent_Server_node = doc.DocumentElement;
					return new_me;
				}
				/// <summary>
				/// Runs only when CasServerUrl is a direct child of the NetSat node. Each of the
				/// listed children that is present is copied into the new Server node and removed
				/// from NetSat, so a later read returns null.
				/// </summary>
				public static CAS_SERVER upgrade_pre_Server_node_config( XmlNode ns_node )
				{
					// if the node doesn't exist, we want to return nothing - the list will ALWAYS have one empty guy
					if( ns_node.SelectSingleNode( "CasServerUrl" ) != null )
					{
						CAS_SERVER server = new_CAS_SERVER(); // then it MUST be upgraded
						foreach( string pre_Server_node_name in new string[] { "CasServerUrl", "CasDomain", "CasServer", "CasProtocol", "UseMimeToSendFax", "CasServerMimeUrl" } )
						{
							XmlNode another_ns_child = ns_node.SelectSingleNode( pre_Server_node_name );
							if( another_ns_child != null )
							{
								XmlDoc.SetElementText( server.independent_Server_node, pre_Server_node_name, another_ns_child.InnerText );
								ns_node.RemoveChild( another_ns_child );
							}
						}
						return server;
					}
					return null;
				}
				// NEW WAY OF DOING THINGS - Server child node
				public string server_url
				{
					get { return XmlDoc.GetElementText( independent_Server_node, "CasServerUrl" ); }
					set { XmlDoc.SetElementText( independent_Server_node, "CasServerUrl", value ); }
				}
				public string cas_server
				{
					get { return XmlDoc.GetElementText( independent_Server_node, "CasServer" ); }
					set { XmlDoc.SetElementText( independent_Server_node, "CasServer", value ); }
				}
				public string cas_protocol
				{
					get
					{
						string protocol = XmlDoc.GetElementText( independent_Server_node, "CasProtocol" );
						if( string.IsNullOrEmpty( protocol ) )
						{
							// The default is returned only; nothing is written, so the stored
							// element stays empty or missing.
							protocol = "4"; // default is 4
						}
						return protocol;
					}
					set { XmlDoc.SetElementText( independent_Server_node, "CasProtocol", value ); }
				}
				public string cas_domain
				{
					get { return XmlDoc.GetElementText( independent_Server_node, "CasDomain" ); }
					set { XmlDoc.SetElementText( independent_Server_node, "CasDomain", value ); }
				}
				/// <summary>
				/// Accepts only strings that start with two backslashes and have another backslash
				/// after them. For \\dom\srv the last backslash is at index 5, so domain gets the
				/// whole string and server gets "srv". Both \\srv (last backslash at index 1) and
				/// dom\srv give two empty strings.
				/// </summary>
				public struct CAS_DOMAIN
				{
					public string domain, server;
					public CAS_DOMAIN( string from_this_cas_domain )
					{
						int last_back_slash = from_this_cas_domain.LastIndexOf( '\\' );
						if( last_back_slash < 2 || !from_this_cas_domain.StartsWith( "\\\\" ) )
							domain = server = string.Empty;
						else
						{
							domain = from_this_cas_domain;
							server = from_this_cas_domain.Substring( last_back_slash + 1 );
						}
					}
				}
			}
		}

		#endregion

		#region Variables

		public string HKLM_reg_root;

		public string READ_CONFIG_SETTINGS_cmd_xml;
		public string WRITE_CONFIG_SETTINGS_cmd_xml;

		public PROXY_CLIENT_XML pc_xml;
		public NS_CLIENT_XML ns_xml;

		#endregion

		/// <summary>
		/// Exactly one of pc_xml and ns_xml is created, chosen by Program.setup_mode, and in any
		/// other mode both stay null. Both depend on Program.fsu.cfg having been set up before this
		/// runs.
		/// </summary>
		public DRIVERS_CONFIG()
		{
			HKLM_reg_root = FAXSVC_UTILS.get_HKLM_reg_root();
			READ_CONFIG_SETTINGS_cmd_xml = CASFAX.get_TAGLIST( "READ_CONFIG_SETTINGS" );
			WRITE_CONFIG_SETTINGS_cmd_xml = CASFAX.get_TAGLIST( "WRITE_CONFIG_SETTINGS" );
			if( Program.setup_mode == SETUP_MODE.PortServer )
				pc_xml = new PROXY_CLIENT_XML();
			else if( Program.setup_mode == SETUP_MODE.NetSat )
				ns_xml = new NS_CLIENT_XML();
		}

		#region Properties

		/// <summary>
		/// Returns null when the document has no root or no "product key" value; the setter does
		/// nothing when there is no root.
		/// </summary>
		public string license_key
		{
			get
			{
				return GetRegistryValue( this.DocumentElement, Product_Key );
			}
			set
			{
				SetRegistryStr( this.DocumentElement, Product_Key, value );
			}
		}

		/// <summary>
		/// Retrieve the licensed IP fax port count
		/// </summary>
		public int licensed_ip_fax_port_count
		{
			get
			{
				// int.TryParse sets maxPorts to 0 when it fails, so "8" gives 8, while "abc" or a
				// missing parameter gives 0.
				int maxPorts = 0;
				string nPorts_str = get_license_param( "IPFaxPorts" );
				if( !string.IsNullOrEmpty( nPorts_str ) )
					int.TryParse( nPorts_str, out maxPorts );
				return maxPorts;
			}
		}

		public string get_license_param( string param )
		{
			return CASFAX.get_license_param( license_key, param );
		}
		#endregion
		#region Driver Util
		/// <summary>
		/// The returned string is the name attribute of the driver's KEY under the root; any other
		/// hardware type throws.
		/// </summary>
		public string GetDriverName( FaxHardwareTypes driverType )
		{
			switch( driverType )
			{
				case FaxHardwareTypes.IcanFax:
					return "IcanFax";

				case FaxHardwareTypes.IP_FAX:
					return "IP_FAX";

				case FaxHardwareTypes.DotFaxPlugin:
					return "DOTFAX_PLUGIN";

				default:
					throw new Exception( "Unknown Type" );
			}
		}

		#endregion
		#region Port Util
		public XmlNode GetDriverNode( FaxHardwareTypes fht )
		{
			return XmlDoc.GetElement( this.DocumentElement, "KEY[@name='" + GetDriverName( fht ) + "']" );
		}

		/// <summary>
		/// Checks only the IcanFax list for an existing port. CreateRegistryKey reuses a KEY that
		/// already exists, so the driver-type entry is never duplicated. Only the IcanFax entry
		/// gets the mode and fax_driver_name values.
		/// </summary>
		public void AddFaxPort( FaxHardwareTypes fht, XmlNode driverNode, XmlNode icanFaxNode, string portName )
		{
			if( GetPortNode( icanFaxNode, portName ) == null )
			{
				// add to DriverType list of fax ports
				XmlNode portNode = CreateRegistryKey( driverNode, portName );
				// add to icanfax fax port list
				portNode = CreateRegistryKey( icanFaxNode, portName );
				SetRegistryStr( portNode, "mode", "fax_in, fax_out" );
				SetRegistryStr( portNode, "fax_driver_name", GetDriverName( fht ) );
				AddRemovePortOrder( portName, true );
			}
		}
		/// <summary>
		/// Always looks up the IcanFax node itself. For order "A,B", adding C gives "A,B,C", adding
		/// B leaves it unchanged, and removing A gives "B". List.Remove drops only the first match,
		/// and removing from an empty order leaves it empty.
		/// </summary>
		public void AddRemovePortOrder( string PortName, bool add  )
		{
			XmlNode IcaFaxNode = GetDriverNode( FaxHardwareTypes.IcanFax );

			//update port order
			string port_order_string = DRIVERS_CONFIG.GetRegistryValue( IcaFaxNode, "order" ), port_order_new;
			if( port_order_string == null )
				port_order_string = string.Empty;
			port_order_new = port_order_string;
			if( add )
			{
				if( port_order_string == string.Empty )
					port_order_new = PortName;
				else if( !new List<string>( port_order_string.Split( ',' ) ).Contains( PortName ) ) //check to avoid multiple vals
					port_order_new = port_order_string + "," + PortName;
			}
			else
			{
				if( port_order_string != string.Empty )
				{
					List<string> strlst = new List<string>( port_order_string.Split( ',' ) );
					strlst.Remove( PortName );
					port_order_new = string.Join( ",", strlst.ToArray() );
				}
			}

			// Writes even when nothing changed, which creates an "order" value (possibly empty) if
			// there was none.
			UpdateOrderedPortList( GetDriverNode( FaxHardwareTypes.IcanFax ), port_order_new );
		}

		public void UpdateOrderedPortList( XmlNode icanFaxNode, string order )
		{
			//update port order
			SetRegistryStr( icanFaxNode, "order", order );
		}

		/// <summary>
		/// Removes the port from whichever of the two lists holds it, and updates the order only if
		/// at least one KEY was removed.
		/// </summary>
		public bool RemoveFaxPort( XmlNode driverNode, XmlNode icanFaxNode, string portName )
		{
			XmlNode portNode;
			bool removed = false;

			if( ( portNode = GetPortNode( icanFaxNode, portName ) ) != null )
			{
				portNode.ParentNode.RemoveChild( portNode );
				removed = true;
			}
			if( ( portNode = GetPortNode( driverNode, portName ) ) != null )
			{
				portNode.ParentNode.RemoveChild( portNode );
				removed = true;
			}
			if( removed )
				AddRemovePortOrder( portName, false );
			return removed;
		}

		/// <summary>
		/// Counts every KEY child of the node; a null node gives 0.
		/// </summary>
		public int GetPortCount( XmlNode driverNode )
		{
			int ports = 0;
			if( driverNode != null )
			{
				ports = driverNode.SelectNodes( "KEY" ).Count;
			}
			return ports;
		}

		public XmlNode GetPortNode( XmlNode driverNode, string portName )
		{
			if( driverNode == null )
				return null;
			return driverNode.SelectSingleNode( "KEY[@name='" + portName + "']" );
		}

		#endregion

		#region Util


		/// <summary>
		/// Returns the existing KEY with that name when there is one, so repeated calls don't add
		/// duplicates.
		/// </summary>
		public XmlNode CreateRegistryKey( XmlNode pNode, string Name )
		{
			XmlNode node = XmlDoc.GetElement( pNode, "KEY[@name='" + Name + "']" );
			if( node == null )
			{
				node = XmlDoc.AddElement( pNode, "KEY" );
				XmlDoc.AddAttribute( node, "name", Name );
			}

			return node;
		}

		/// <summary>
		/// Static so that IPFAX_REG can use it without a DRIVERS_CONFIG instance; returns null for
		/// a null parent or a missing value.
		/// </summary>
		public static string GetRegistryValue( XmlNode pNode, string Name )
		{
			if( pNode == null )
				return null;
			XmlNode node = XmlDoc.GetElement( pNode, "VALUE[@name='" + Name + "']" );
			return node == null ? null : node.InnerText;
		}

		/// <summary>
		/// A new value is tagged with type REG_SZ, while an existing value keeps its attributes and
		/// only its text changes. Nothing happens when the parent is null.
		/// </summary>
		public static void SetRegistryStr( XmlNode pNode, string Name, string Data )
		{
			if( pNode != null )
			{
				XmlNode node = XmlDoc.GetElement( pNode, "VALUE[@name='" + Name + "']" );
				if( node == null )
				{
					node = XmlDoc.AddElement( pNode, "VALUE", Data );
					XmlDoc.AddAttribute( node, "name", Name );
					XmlDoc.AddAttribute( node, "type", "REG_SZ" );
				}
				else
				{
					node.InnerText = Data;
				}
			}
		}

		#endregion
	}
}
