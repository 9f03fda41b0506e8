/*
 * Stores SIP settings as VALUE entries under the IP_FAX driver KEY of a DRIVERS_CONFIG, through
 * the SIP_STORAGE_2 property overrides. Instances come only from new_IPFAX_CONFIG, which returns
 * null when that KEY or the document root is missing, so callers never hold an object whose reads
 * return empty and whose writes do nothing.
 */
using System.Xml;
using System.Windows.Forms;

namespace TalriVia
{
	class IPFAX_CONFIG : SIPUserControl.SIP_STORAGE_2 
	{
		IPFAX_REG reg;

		/// <summary>
		/// Private so that new_IPFAX_CONFIG, which checks the node, is the only way to build one.
		/// </summary>
		IPFAX_CONFIG( DRIVERS_CONFIG drivers_cfg )
		{
			reg = new IPFAX_REG( drivers_cfg );
		}

		public static IPFAX_CONFIG new_IPFAX_CONFIG( DRIVERS_CONFIG drivers_cfg )
		{
			IPFAX_CONFIG new_me = new IPFAX_CONFIG( drivers_cfg );
			return new_me.reg.ipfax_node != null ? new_me : null;
		}

		/// <summary>
		/// Looks up the IP_FAX node once, when constructed, so a KEY added afterwards is not seen.
		/// </summary>
		struct IPFAX_REG
		{
			public DRIVERS_CONFIG drivers_cfg;
			public XmlNode ipfax_node;
			public IPFAX_REG( DRIVERS_CONFIG drivers_cfg ) 
			{
				this.drivers_cfg = drivers_cfg;
				this.ipfax_node = drivers_cfg.DocumentElement != null ? drivers_cfg.GetDriverNode( FaxHardwareTypes.IP_FAX ) : null;
			}
			public void set( string reg_val_name, string value )
			{
				DRIVERS_CONFIG.SetRegistryStr( ipfax_node, reg_val_name, value );
			}
			/// <summary>
			/// A missing value reads as an empty string, never null.
			/// </summary>
			public string get( string reg_val_name )
			{
				string sVal = DRIVERS_CONFIG.GetRegistryValue( ipfax_node, reg_val_name );
				return sVal == null ? string.Empty : sVal;
			}
			/// <summary>
			/// "5070" gives 5070, while an empty or non-numeric value such as "abc" gives
			/// default_value.
			/// </summary>
			public int get( string reg_val_name, int default_value )
			{
				string sVal = get( reg_val_name );
				int parsed;
				return string.IsNullOrEmpty( sVal ) ? default_value : 
					int.TryParse( sVal, out parsed ) ? parsed : default_value;
			}
		}

		public override string sip_remote_ip_address { get { return reg.get( "sip_remote_ip_address" ); } set { reg.set( "sip_remote_ip_address", value ); } }
		public override string local_ip_address { get { return reg.get( "local_ip_address" ); } set { reg.set( "local_ip_address", value ); } }
		/// <summary>
		/// Defaults to 5060 when the value is missing or not a number, and is stored as decimal
		/// text.
		/// </summary>
		public override int sip_port_number { get { return reg.get( "sip_port_number", 5060 ); } set { reg.set( "sip_port_number", value.ToString() ); } }
		public override string sip_from_domain { get { return reg.get( "sip_from_domain" ); } set { reg.set( "sip_from_domain", value ); } }
		/// <summary>
		/// The stored value name is "phone_number", unlike the property name.
		/// </summary>
		public override string sip_phone_number { get { return reg.get( "phone_number" ); } set { reg.set( "phone_number", value ); } }
		public override string sip_remote_serial_number { get { return reg.get( "sip_remote_serial_number" ); } set { reg.set( "sip_remote_serial_number", value ); } }
		public override string sip_proxy { get { return reg.get( "sip_proxy" ); } set { reg.set( "sip_proxy", value ); } }
		public override string sip_proxy_user_name { get { return reg.get( "sip_proxy_user_name" ); } set { reg.set( "sip_proxy_user_name", value ); } }
		public override string sip_proxy_password { get { return reg.get( "sip_proxy_password" ); } set { reg.set( "sip_proxy_password", value ); } }
		public override string sip_registrar { get { return reg.get( "sip_registrar" ); } set { reg.set( "sip_registrar", value ); } }
		public override string sip_registrar_password { get { return reg.get( "sip_registrar_password" ); } set { reg.set( "sip_registrar_password", value ); } }
		public override string sip_registrar_user_name { get { return reg.get( "sip_registrar_user_name" ); } set { reg.set( "sip_registrar_user_name", value ); } }
		public override string sip_registrar_aor { get { return reg.get( "sip_registrar_aor" ); } set { reg.set( "sip_registrar_aor", value ); } }


	}
}
