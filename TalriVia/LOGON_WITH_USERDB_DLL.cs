/*
 * Looks up users and checks passwords and privileges through the native UserDB library. Each
 * lookup builds a CAS tag list naming the user and the wanted fields, passes it to ParseDBstuff2
 * and frees the input list. The returned list becomes either an error property list or a
 * SMALL_PROPS with Id, UserName, Password, Privileges, UserType and BillingCode. Alias lookups
 * first resolve the alias to a numeric id and then reuse the id lookup. CAS is started in the
 * constructor and shut down in Dispose.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TalriVia
{
	internal class LOGON_WITH_USERDB_DLL : USER_LIST_PROVIDER
	{
		public LOGON_WITH_USERDB_DLL()
		{
			CAS.StartUp();
		}

		public override void Dispose()
		{
			CAS.ShutDown();
		}

		[ DllImport("UserDB.dll", EntryPoint = "ParseDBstuff2" ) ]
		public static extern IntPtr ParseDBstuff2(IntPtr InputTl);

		public override bool dispatch( DISPATCH_INFO di, System.Xml.XmlTextReader xml_input, System.Xml.XmlTextWriter xml_output )
		{
			return false;
		}
		/// <summary>
		/// If either side is null, the check fails. PW2 input is converted by from_pw2 and then
		/// scrambled, and PlainText input is scrambled, so both are compared in the stored
		/// scrambled form; any other format is compared unchanged.
		/// </summary>
		public override bool test_password( string configured_pw1, string passed_in_pw2, USER_SERVICE_API.PASSWORD_FORMAT format )
		{
			if (configured_pw1 == null || passed_in_pw2 == null)
				return false;
			if (format == USER_SERVICE_API.PASSWORD_FORMAT.PW2)
				passed_in_pw2 = CAS.ScrambleToNonUnicode(from_pw2(passed_in_pw2));
			else if (format == USER_SERVICE_API.PASSWORD_FORMAT.PlainText)
				passed_in_pw2 = CAS.ScrambleToNonUnicode( passed_in_pw2 );

			if (string.Compare(configured_pw1, passed_in_pw2) != 0)
				return false;

			return true;
		}
		/// <summary>
		/// Every bit of pr2 must be present in pr1. pr1 = 0x03 passes SUPERVISOR (0x03) and USER
		/// (0x01), while pr1 = 0x01 fails SUPERVISOR. NONE passes for any pr1.
		/// </summary>
		public override bool test_privileges( int pr1, USER_PRIVILEGES pr2 )
		{
			return (pr1 & (int)pr2) == (int)pr2;
		}
		public override SMALL_PROPS get_user_from_name( string name )
		{
			return get_user_from_name_or_id( name, null );
		}
		public override SMALL_PROPS get_user_from_id( string id )
		{
			return get_user_from_name_or_id( null, id );
		}
		private SMALL_PROPS get_user_from_name_or_id( string name, string id_str )
		{
			int unique_id;

			CASTAGLIST InputTl = CAS.New();
			CAS.AddTag( InputTl, CAS.CAS_FORWARD );
			if (name != null)
				CAS.AddTag( InputTl, CAS.CAS_CURUSER_NAME, name );
			else
			{
				unique_id = 0;
				try
				{
					// Only the last eight characters are read, as hex: "12121212000000FF" gives
					// 255. A shorter string, non-hex text or a null id leaves the id at 0, because
					// the catch swallows the failure.
					if (id_str.Length >= 8)
						unique_id = Convert.ToInt32( id_str.Substring(id_str.Length - 8), 16 );
				}
				catch
				{
				}

				CAS.AddTag( InputTl, CAS.CAS_CURUSER_ID, unique_id );
			}


			CAS.BeginSection( InputTl, CAS.CAS_SECTGLOBAL, 0 );
			CAS.AddTag( InputTl, CAS.CAS_CURUSER_NAME );
			CAS.AddTag( InputTl, CAS.CAS_CURUSER_ID );
			CAS.AddTag( InputTl, CAS.CAS_CURUSER_PASSWORD );
			CAS.AddTag( InputTl, CAS.CAS_USER_ATTRIBS );
			CAS.AddTag( InputTl, CAS.CAS_USER_TYPE );
			CAS.AddTag( InputTl, CAS.CAS_USER_OTHERINFO );
			CAS.EndSection( InputTl );

			// The returned list is native memory and is freed by CAS.Delete at the end on both the
			// success and error paths. A zero pointer means the library gave no answer.
			CASTAGLIST ReturnTl = new CASTAGLIST( ParseDBstuff2( InputTl.m_Tl ) );

			CAS.Delete(InputTl);

			if (ReturnTl.m_Tl == IntPtr.Zero)
				return get_service_unavailable_prop_list();

			SMALL_PROPS pl = new SMALL_PROPS();

			if (create_error_pl_on_error( ReturnTl, pl ) == false)
			{
				CASTAGLIST Sect100 = CAS.GetSection( ReturnTl, 0, CAS.CAS_CURUSER_NAME );

				if (Sect100 != null)
				{
					
					unique_id = CAS.GetTagNumber(Sect100,CAS.CAS_CURUSER_ID,0,0);

					pl.Add( "Id",  cvt_cas_unique_id_to_new_id_str( unique_id ) );
					pl.Add( "UserName", CAS.GetTag( Sect100, CAS.CAS_CURUSER_NAME, 0 ) );
					pl.Add( "Password", CAS.GetTag( Sect100, CAS.CAS_CURUSER_PASSWORD, 0 ) );

					int CAS_CURUSER_ATTRIBS = CAS.GetTagNumber( Sect100, CAS.CAS_USER_ATTRIBS, 0, 0 );
					USER_PRIVILEGES PrivilegeInt = USER_PRIVILEGES.NONE;
					// Tested from the widest pattern down, because all bits set also matches 0x41
					// and 0x41 also matches 0x01. Attribs -1 gives SUPERVISOR, 0x41 gives
					// SYSTEM_USER, 0x01 gives USER, and 0x40 alone leaves NONE.
					if ((CAS_CURUSER_ATTRIBS&0xFFFFffff) == 0xFFFFffff)
					{
						PrivilegeInt = USER_PRIVILEGES.SUPERVISOR;
					}
					else if ((CAS_CURUSER_ATTRIBS&0x41) == 0x41)
					{
						PrivilegeInt = USER_PRIVILEGES.SYSTEM_USER;
					}
					else if ((CAS_CURUSER_ATTRIBS&0x01) == 0x01)
					{
						PrivilegeInt = USER_PRIVILEGES.USER;
					}
					pl.Add( "Privileges", (int) PrivilegeInt );

					int CAS_CURUSER_TYPE = CAS.GetTagNumber( Sect100, CAS.CAS_USER_TYPE, 0, 0 );
					USER_TYPE TypeInt = USER_TYPE.USER;
					// Bit 0x04 of the native type marks a gateway; any other value is stored as
					// USER.
					if ((CAS_CURUSER_TYPE&0x04) == 0x04)
					{
						TypeInt = USER_TYPE.GATEWAY;
					}
					pl.Add( "UserType", (int) TypeInt );
					
					pl.Add( "BillingCode", CAS.GetTag( Sect100, CAS.CAS_USER_OTHERINFO, 0 ) );

					CAS.Delete(Sect100);

				}
			}
			
			CAS.Delete(ReturnTl);

			return pl;
		}

		private bool create_error_pl_on_error( CASTAGLIST ReturnTl, SMALL_PROPS pl )
		{
			// A non-zero last-error number marks the reply as failed. Three native numbers map to
			// one of this layer's codes and the rest pass through unchanged. An empty error text
			// is reported as "User not found". The method sets pl.error and returns true.
			int error = CAS.GetTagNumber( ReturnTl, CAS.CAS_LASTERROR, 0, -1 );
			if (error != 0)
			{
				switch (error)
				{
					case 4131:
					case 4174:
						error = 0x010E0028;
						break;

					case 4139:
						error = 0x010E0029;
						break;

					case 4132:
						error = 0x010E002A;
						break;

					default:
						break;
				}

				string s = CAS.GetTag( ReturnTl, CAS.CAS_LASTERRORSTR, 0 );
				pl.Add( "LastErrorStr", s.Length==0 ? "User not found" : s );
				pl.Add("LastErrorNum", error);
				return pl.error = true;
			}
			return false;
		}

		string cvt_cas_unique_id_to_new_id_str( int cas_unique_id )
		{
			// Reverses the id parsing above: 255 gives "12121212000000FF", whose last eight hex
			// digits read back as 255.
			return "12121212" + cas_unique_id.ToString( "X8" );
		}

		public override SMALL_PROPS get_user_from_alias( string alias )
		{
			CASTAGLIST InputTl = CAS.New();
			CAS.AddTag( InputTl, "GET_USER_ALIASES_INFO", "" );
			CAS.AddTag( InputTl, "USER_ALIAS_NAME", alias );

			CASTAGLIST ReturnTl = new CASTAGLIST( ParseDBstuff2( InputTl.m_Tl ) );

			CAS.Delete(InputTl);

			if (ReturnTl.m_Tl == IntPtr.Zero)
				return get_service_unavailable_prop_list();

			SMALL_PROPS pl = new SMALL_PROPS();

			if (create_error_pl_on_error( ReturnTl, pl ) == false)
			{
				int unique_id = CAS.GetTagNumber( ReturnTl, CAS.CAS_CURUSER_ID, 0, 0 );
				pl = get_user_from_name_or_id( null, cvt_cas_unique_id_to_new_id_str( unique_id ) );
			}
			
			CAS.Delete(ReturnTl);

			return pl;
		}
	}
}
