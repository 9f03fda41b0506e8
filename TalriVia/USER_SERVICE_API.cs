/*
 * Contract for the user service. It covers request dispatch, password and privilege checks, and
 * lookup by name or id filtered by USER_TYPE. It also converts between id strings and numeric CAS
 * ids and registers a callback that is told when a user is created, deleted or modified.
 */
using System.Net.Sockets;
using System.Xml;

namespace TalriVia
{
	public abstract class USER_SERVICE_API
	{
		public enum PASSWORD_FORMAT
		{
			PlainText,
			NetSat,
			PW2,
		}

		public enum USER_CHANGE
		{
			CREATED,
			DELETED,
			MODIFIED,
		}

		public delegate void USER_CHANGE_CALLBACK( USER_CHANGE uc, string user_name, string user_id, string old_name, XmlNode cmd_node );

		public abstract void dispatch( DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output );
		public abstract bool test_password( string configured_pw1, string passed_in_pw2, PASSWORD_FORMAT format );
		public abstract bool test_privileges( int pr1, USER_PRIVILEGES pr2 );
		public abstract SMALL_PROPS lookup_from_name( string name, USER_TYPE type_wanted );
		public abstract SMALL_PROPS lookup_from_id( string id, USER_TYPE type_wanted );

		public abstract void set_user_change_callback( USER_CHANGE_CALLBACK uccb );
		public abstract void clear_user_change_callback( USER_CHANGE_CALLBACK uccb );

		public abstract int cvt_id_str_to_cas_id( string Id_str );
		public abstract string cvt_cas_id_to_id_str( int cas_handle );

		/// <summary>
		/// Reads the LastErrorStr and LastErrorNum keys that an error property list carries. The
		/// number is cast to uint, so -1 becomes 4294967295.
		/// </summary>
		public static FB_ERROR get_fb_error_from_pl( SMALL_PROPS pl )
		{
			FB_ERROR e = new FB_ERROR();
			e.error_message = pl.get_str( "LastErrorStr" );
			e.error_number  = (uint) pl.get_int( "LastErrorNum" );

			return e;
		}
		
	}


}
