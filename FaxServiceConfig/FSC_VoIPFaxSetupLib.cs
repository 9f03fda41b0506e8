/*
 * Supplies the shared VoIPFax setup library with this program's settings, text, folders and error
 * display. Values come from Program.program_cfg, Program.fsu and Program.setup_props, and folders
 * are resolved under the application's startup folder.
 */
using System.Windows.Forms;
using System.IO;

namespace TalriVia
{
	internal class FSC_VoIPFaxSetupLib : VoIPFaxSetupLib
	{
		public override string[] audiocodes_board_types { get { return Program.program_cfg.ACBoardTypes; } }
		public override string device_browse_flags { get { return Program.program_cfg.DeviceBrowseFlags; } }
		/// <summary>
		/// Only one string is mapped; every other enum value gets an empty string.
		/// </summary>
		public override string get_string( Strings str_enum )
		{
			switch( str_enum )
			{
				case Strings.Running_this_could_affect_processed_jobs:
					return Program.strings[FaxServiceConfig_Strings.Running_this_could_affect_processed_jobs];
			}
			return string.Empty;
		}

		public override string logs_path { get { return Program.fsu.cfg_fsp_log_path; } }
		public override string audiocodes_path { get { return Path.Combine( Application.StartupPath, "AudioCodes" ); } }
		public override void show_error( IWin32Window parent, string error_msg ) { Program.show_error( parent, error_msg ); }
		public override string snmp_ro_community
		{
			get { return Program.program_cfg.SnmpROCommunity; }
		}

		public override string snmp_rw_community
		{
			get { return Program.program_cfg.SnmpRWCommunity; }
		}

		public override string voipfax_path
		{
			get { return Path.Combine( Application.StartupPath, "VoIPFax" ); }
		}
		public override bool skip_sip_options_test
		{
			get
			{
				// get_prop returns string.Empty rather than null for an empty property, so this is
				// true only when setup properties are loaded and name a gateway host.
				return Program.setup_props != null && Program.setup_props.get_prop( INSTALL_PROP.SIPGatewayHost ) != string.Empty;
			}
		}

		public override string audiocodes_custom_value
		{
			get { return "ACFAX"; }
		}

		/// <summary>
		/// Exact, case-sensitive match against the same literal that audiocodes_custom_value
		/// returns.
		/// </summary>
		public override bool is_audiocodes_custom_value( string custom_value_from_gateway )
		{
			return custom_value_from_gateway == "ACFAX";
		}

		public override bool proceed_after_warn_of_gw_resets()
		{
			// Continues without asking the user.
			return true;
		}
	}

}
