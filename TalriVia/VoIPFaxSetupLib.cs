using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace TalriVia
{
    /// <summary>
    /// An abstract base class where the concrete classes provide functionality specific to Twilio or
    /// to a particular SIP provider.
    /// </summary>
    public abstract class VoIPFaxSetupLib
    {
        /// <summary>
        /// Must be set to a concrete instance before test_sip_host runs, since it reads
        /// vfs.logs_path.
        /// </summary>
        public static VoIPFaxSetupLib vfs = null;           // VoIPFaxSetupLib runtime instance

        public enum Strings
        {
            AssignAddrToGateway,
            Running_this_could_affect_processed_jobs,
        }

        /// <param name="str_enum">A VoIPFaxSetupLib.Strings enumeration</param>
        /// <returns>A VoIPFaxSetupLib runtime instance specific message</returns> 
        public abstract string get_string( Strings str_enum );

        public abstract string voipfax_path { get; }         // where VoIP-Fax is installed
        public abstract string logs_path { get; }            // where to write Audiocodes and VoIP-Fax logs
        public abstract string audiocodes_path { get; }      // where Audiocode CLIs reside
        public abstract string snmp_ro_community { get; }    // SNMP read-only community
        public abstract string snmp_rw_community { get; }    // SNMP read-write community
        public abstract string device_browse_flags { get; } // Flags to pass to DeviceBrowse

        /// <summary>A list of supported Audiocodes boards.</summary>
        public abstract string[] audiocodes_board_types { get; }

        /// <summary>The SIP proxy name header's URI to be created by VoIP-Fax</summary>
        public abstract string audiocodes_custom_value { get; }

        /// <param name="custom_value_from_gateway"></param>
        /// <returns>True if this VoIPFaxSetupLib derived instance thinks the passed value is
        /// a valid audiocodes_custom_value read from the gateway</returns>
        /// 
        public abstract bool is_audiocodes_custom_value( string custom_value_from_gateway );

        /// <returns>True if this VoIP-Fax instance permits a SIP registration test to be
        /// skipped</returns>
        public abstract bool skip_sip_options_test { get; }

        /// <summary>
        /// An Audiocodes TrunkGroup object must not be in the Block state. The block state occurs
        /// when SIP messages are sent to the gateway without the XGW header. Unfortunately, Twilio,
        /// resets the Audiocodes gateway, so one can experience the warning multiple times while applying
        /// Twilio setup.
        /// </summary>
        /// <returns>True if we should proceed anyway, False if we should bail out after a warning dialog or two</returns>
        public abstract bool proceed_after_warn_of_gw_resets();

        /// <summary>
        /// Passes no owner window, so the derived class shows the error without a parent.
        /// </summary>
        public void show_error( string error_msg ){ show_error( null, error_msg ); }
        public abstract void show_error(IWin32Window parent, string error_msg);

        /// <summary>Shrink a Control's child elements to fit into another Control</summary>
        public static void scale_ctl_to_fit( UserControl ctl, Size fit ) { scale_ctl_to_fit( ctl, fit, false, false ); }
        public static void scale_ctl_to_fit( UserControl ctl, Size fit, bool width_can_grow, bool height_can_grow )
        {
            // For example, fitting a 800x600 control into 640x700 gives scales 0.8 and about 1.17,
            // and the second is capped to 1.0 unless height may grow. A zero-sized control divides
            // by zero, which gives an infinite or NaN scale.
            float width_scale  = (float)fit.Width  / (float)ctl.Size.Width ;
            float height_scale = (float)fit.Height / (float)ctl.Size.Height;
            if( ! width_can_grow ) { if( width_scale  > 1.0f) width_scale  = 1.0f; }
            if( ! height_can_grow) { if( height_scale > 1.0f) height_scale = 1.0f; }
            ctl.Scale( new SizeF( width_scale, height_scale ) );
        }

        /// <summary>
        /// Call DNS to resolve the IP Address of the passed hostname
        /// </summary>
        /// <param name="host">The name of the host that needs an or IPv4 address</param>
        /// <param name="ip_address">A place to store the resolved IPAddress value</param>
        /// <returns>A localized message describing the outcome, null on success</returns>
        public static string GetHostEntryIPv4( string host, out IPAddress ip_address )
        {
            ip_address = null;
            try
            {
                // Returns the first IPv4 entry in resolver order; IPv6 entries are skipped.
                foreach( IPAddress ipAddress in Dns.GetHostEntry( host ).AddressList )
                {
                    if( ipAddress.AddressFamily == AddressFamily.InterNetwork )
                    {
                        ip_address = ipAddress;
                        return null;
                    }
                }
            }
            catch( Exception e ){ return e.Message; }
            // Reached when the lookup succeeds but returns no IPv4 address; this message is not
            // localized.
            return "Host not found";
        }

        /// <summary>If the passed string includes a port value (i.e., --host x:1234), remove it</summary>
        /// <param name="hostname_ip_addr"></param>
        private static void remove_colon_port( ref string hostname_ip_addr )
        {
            // Uses the last colon, so "gw:5060" becomes "gw", but a bare IPv6 address such as
            // "::1" is also cut at its final colon. A colon at index 0 leaves the string
            // unchanged.
            int colon = hostname_ip_addr.LastIndexOf(':');
            if( colon > 0 ) hostname_ip_addr = hostname_ip_addr.Substring( 0, colon );
        }

        /// <summary>check whether the remote Audiocodes gateway is reached through the Localhost</summary>
        /// <param name="hostname_ip_addr"></param>
        public static bool is_local_host( string hostname_ip_addr )
        {
            remove_colon_port( ref hostname_ip_addr );
            return ( string.Compare( hostname_ip_addr, "localhost", true  ) == 0 ||
                     string.Compare( hostname_ip_addr, "127.0.0.1"        ) == 0 );
        }

        /// <summary>Look at the parameter gateway_url, if a hostname resolve it and set remote_ipAddress </summary>
        /// <param name="gateway_url"></param>
        /// <param name="remote_ipAddress"></param>
        /// <returns>Either null or a message indicating why the conversion failed</returns>
        public static string gateway_url_to_ip_addr( string gateway_url, out IPAddress remote_ipAddress )
        {
            remove_colon_port( ref gateway_url );

            if( IPAddress.TryParse( gateway_url, out remote_ipAddress ) )
            {
                // It's a parsable IPv4 or IPv6 address.
                if( remote_ipAddress.AddressFamily == AddressFamily.InterNetworkV6 )
                    // setting a SIP URI to an IPv6 address hostname requires an IPv6 column in the tgto table, which Audicodes doesn't have. So disallow it.
                    return "The gateway must be reached by IPv4";

                return null;   // no error
            }
            // Host names fall back to DNS, and only an IPv4 result is accepted.
            return GetHostEntryIPv4( gateway_url, out remote_ipAddress );
        }

        public struct SIP_TEST
        {
            /// <summary>
            /// Without an owner the Yes/No prompt may open behind the setup window.
            /// </summary>
            public IWin32Window owner;                  // You probably want to pass this, so autosized modal has a parent (so won't appear to be hung
            /// <summary>
            /// The value is placed inside a quoted SIPHost= argument, so quotes and trailing
            /// backslashes are stripped before launch.
            /// </summary>
            public string sip_host;                     // As a sip host, should include a port. (i.e., -sip_host=x:5060)
            public string resolved_sip_host_ip_address; // Set if  re-resolved
            public string user_agent;
            public string server;
        }

        /// <summary>
        /// Launch SIPTester with the given SIP host
        /// </summary>
        /// <param name="sip_host">Provider's SIP host name</param>
        /// <returns>True if the SIP host accepted our test, false if not</returns>
        public static bool test_sip_host( IWin32Window owner, string sip_host, out string resolved_sip_host_ip_address )
        {
            SIP_TEST st = new SIP_TEST();
            st.owner = owner;
            st.sip_host = sip_host;
            bool rc = test_sip_host( ref st );
            resolved_sip_host_ip_address = st.resolved_sip_host_ip_address;
            return rc;
        }
        /// <summary>
        /// Returns false only when the tester reports an error and the user declines to continue;
        /// every other path returns true.
        /// </summary>
        public static bool test_sip_host( ref SIP_TEST st )
        {
            bool rc = true;
            // Clears all outputs first so a skipped or timed-out test never leaves stale values
            // from an earlier call in a reused struct.
            st.resolved_sip_host_ip_address = st.user_agent = st.server = string.Empty;

            string sip_tester_path = Path.Combine( System.Windows.Forms.Application.StartupPath, "SIPTester.exe" );
            // Without SIPTester.exe beside the application the test is skipped and reported as
            // passing, leaving the resolved address, user agent and server empty.
            if( !File.Exists( sip_tester_path ) ) return true;

            // The temp file is created empty here, so if SIPTester never writes to it the parse
            // below finds no markers and the test counts as passed.
            string tmp_file = Path.GetTempFileName();           // Create a temp file for SiptTester to write to, then read this file in our app

            string logs_path = vfs.logs_path;
            if( !Directory.Exists(logs_path) ) Directory.CreateDirectory( logs_path );

            // The log folder and temp file paths are quoted as given, so they must not end in a
            // backslash.
            ProcessStartInfo psi = new ProcessStartInfo( sip_tester_path, "xml=0 \"SIPHost=" + strip_quotes( st.sip_host ) + "\" \"LogPath=" + logs_path + "\" \"" + tmp_file + "\"" );
            // Waits at most 30 seconds; on timeout the results are not read and rc stays true, so
            // a tester that hangs does not block setup.
            if( Process.Start( psi ).WaitForExit( 30000 ) )
            {
                string file_contents;
                using( StreamReader test_results = new StreamReader( tmp_file ) )
                    file_contents = test_results.ReadToEnd();
                string error_msg = string.Empty;
                string sip_ip_addr = string.Empty;
                const string eol = "[EoL]\r\n";
                int index_eol = 0 ;
                // Stops at the first "[EoL]\r\n" found after position 0, so text after the last
                // marker is never parsed; a line that starts exactly at a marker (empty line) also
                // ends the loop.
                while( (index_eol = file_contents.IndexOf(eol)) > 0 )
                {
                    string line = file_contents.Substring(0,index_eol);
                    // Consumes the parsed line and its marker so the next search starts on the
                    // following entry.
                    file_contents = file_contents.Substring(index_eol + eol.Length);
                    int delim = line.IndexOf(':');
                    // Splits at the first colon, so values such as "host:5060" keep their own
                    // colons.
                    if( delim > 0 )
                    {
                        string param = line.Substring(0,delim);
                        string val   = line.Substring(delim+1);
                        if( string.Compare( param, "Status", true ) == 0 )
                        {
                            // A non-OK Status always overrides any message already taken from
                            // SIPStatus, because Status describes the tester run itself.
                            if( string.Compare( val, "OK", true ) != 0 )
                                error_msg = val;
                        }
                        else if( string.Compare( param, "SIPStatus", true ) == 0 )
                        {
                            // SIPStatus only supplies the message when Status has not already
                            // reported one.
                            if( string.Compare( val, "OK", true ) != 0 && error_msg == string.Empty )
                                error_msg = val;
                        }
                        else if( string.Compare( param, "SIPIPAddress", true ) == 0 )
                            sip_ip_addr = val;
                        else if( string.Compare( param, "SIPUserAgent", true ) == 0 )
                            st.user_agent = val;
                        else if( string.Compare( param, "SIPServer", true ) == 0 )
                            st.server = val;
                    }
                }

                if( error_msg == string.Empty ){
                    if( sip_ip_addr != string.Empty )
                        st.resolved_sip_host_ip_address = sip_ip_addr ;
                } else {
                    // The resolved address is still passed back when the user chooses to continue,
                    // so setup can go on with whatever address the tester found.
                    if( ! ask_about_failed_continue( st.owner, error_msg ) )
                        rc = false;
                    else
                        if( sip_ip_addr != string.Empty ) st.resolved_sip_host_ip_address = sip_ip_addr ;
                }
            }
            // Runs on both the completed and the timed-out path; the temp file is deleted even
            // when the tester did not finish.
            File.Delete( tmp_file );
            return rc;
        }

        /// <summary>Keep a value from breaking out of its quoted command line argument</summary>
        private static string strip_quotes( string value )
        {
            if( value == null ) return value;
            // Removing quotes keeps the value inside its quoted argument; trailing backslashes are
            // trimmed because a backslash before the closing quote would escape it. For example,
            // host\" becomes host.
            return value.Replace( "\"", string.Empty ).TrimEnd( '\\' );
        }

        /// <param name="error_msg"></param>
        /// <returns>True if the user chooses to proceed despite the error, else false</returns>
        internal static bool ask_about_failed_continue( IWin32Window owner, string error_msg )
        {
            string msg = string.Format( "Setup was unable to connect to the SIP host:\r\n\r\n{0}\r\n\r\nWould you like to continue anyhow?", error_msg );
            if( System.Windows.Forms.MessageBox.Show( owner, msg, "SIP Test", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes )
                return false;
            return true;
        }
    }
}
