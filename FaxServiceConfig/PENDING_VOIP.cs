// TEMPORARY: declarations of 023 (VoIPFaxSetupLib, branch voip) and of ACDialog/AC_UTILS, so that
// the rest of 006 builds and runs until the voip branch lands. Removed when it is merged.
using System;
using System.Drawing;
using System.Windows.Forms;
namespace TalriVia
{
    public abstract class VoIPFaxSetupLib
    {
        public static VoIPFaxSetupLib vfs = null;
        public enum Strings { Running_this_could_affect_processed_jobs }
        public abstract string get_string(Strings str_enum);
        public abstract string voipfax_path { get; }
        public abstract string logs_path { get; }
        public abstract string audiocodes_path { get; }
        public abstract string snmp_ro_community { get; }
        public abstract string snmp_rw_community { get; }
        public abstract string device_browse_flags { get; }
        public abstract string[] audiocodes_board_types { get; }
        public abstract string audiocodes_custom_value { get; }
        public abstract bool is_audiocodes_custom_value(string custom_value_from_gateway);
        public abstract bool skip_sip_options_test { get; }
        public abstract bool proceed_after_warn_of_gw_resets();
        public abstract void show_error(IWin32Window parent, string error_msg);
    }
    public class SIPUserControl : UserControl
    {
        public TextBox ProxyAddressTextBox = new TextBox();
        public RadioButton ProxyRadioButton = new RadioButton(), GatewayRadioButton = new RadioButton();
        public CheckBox SameLogonAsProxyCheckBox = new CheckBox();
        public Button MoreSettingsButton = new Button();
        public abstract class SIP_STORAGE
        {
            public abstract string sip_remote_ip_address { get; set; }
            public abstract string sip_remote_serial_number { get; set; }
            public abstract string local_ip_address { get; set; }
            public abstract string sip_proxy { get; set; }
            public abstract string sip_proxy_user_name { get; set; }
            public abstract string sip_proxy_password { get; set; }
            public abstract string sip_registrar { get; set; }
            public abstract string sip_registrar_password { get; set; }
            public abstract string sip_registrar_user_name { get; set; }
            public abstract string sip_registrar_aor { get; set; }
        }
        public abstract class SIP_STORAGE_2 : SIP_STORAGE
        {
            public abstract int sip_port_number { get; set; }
            public abstract string sip_from_domain { get; set; }
            public abstract string sip_phone_number { get; set; }
        }
        public void only_show_advanced() { }
        public bool test_sip_gateway() { return false; }
        public void copy_to_storage_2(SIP_STORAGE_2 ss2) { }
        public void copy_from_storage_2(SIP_STORAGE_2 ss2) { }
        public bool advanced_proxy_or_localhost_selected() { return false; }
        public bool is_properties_config_ok_to_test() { return false; }
    }
    public class ACUserControl : UserControl
    {
        public enum GetGatewayInfo { Normal, NonAudioCodesFailedResolve, NonAudioCodesAdvance, Cancel };
    }
    public static class VOIPFAX_SETUP
    {
        [Flags] public enum SUPPORT { AudioCodes = 1, AC402_FXS_BOARD = 2, PlusServers = 4 }
        public static SUPPORT support;
        public static bool start_voipfax_browse() { return false; }
        public static void stop_voipfax_browse() { }
    }
    public class FAX_CONNECTION_TEST
    {
        public class PARAMS
        {
            public SIPUserControl.SIP_STORAGE_2 new_PARAMS_SIP_STORAGE_2() { return null; }
        }
    }
    class ACDialog : Form
    {
        public ACUserControl ac_uc;
        public ACUserControl.GetGatewayInfo get_gateway_info_result;
        public ACDialog(Font font, SIPUserControl sip_uc) { }
        public bool is_gateway_pre_configured() { return false; }
    }
    static class AC_UTILS
    {
        public struct SHOW_ERROR { public SHOW_ERROR(int i) { } public void copy_from(ACUserControl ac_uc) { } }
        public static bool show_error(ref SHOW_ERROR se, out string license_key) { license_key = null; return false; }
    }
}
