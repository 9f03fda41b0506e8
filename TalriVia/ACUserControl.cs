/*
 * Contacts the gateway named by a SIP control's non-proxy address, shows its board details, and
 * offers a firmware upgrade and a basic configuration. It then resets the gateway, sends the
 * chosen ini file and firmware, and waits for the gateway to answer again. get_gateway_info must
 * run first: it fills contacted_gateway, firmware_file and ini_file, which send_config_to_gateway
 * and create_modified_ini_file depend on. All waiting happens on the UI thread through TIMER,
 * which pumps messages between short sleeps so progressBar1 and the labels keep repainting. When
 * support is not AudioCodes, a gateway that fails to answer as a board can instead pass a SIP
 * probe and be accepted as another type.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Linq;
using System.Text;
using W = System.Windows.Forms;
using FB = TalriVia;

namespace TalriVia {
    /// <summary>
    /// A single instance keeps the last contacted gateway between calls, so reading the same URL
    /// again skips the network work.
    /// </summary>
    public class ACUserControl : UserControl {

        /// <summary>
        /// get_gateway_info returns NonAudioCodesAdvance when the user continues past a failed
        /// resolve or a SIP probe succeeds. It returns NonAudioCodesFailedResolve when the user
        /// declines or the probe fails, and Normal otherwise, including after errors.
        /// </summary>
        public enum GetGatewayInfo { Normal, NonAudioCodesFailedResolve, NonAudioCodesAdvance, Cancel };
        /// <summary>
        /// Called with the same value as progressBar1 on each polling pass after the third second,
        /// so a non-wizard caller can mirror progress.
        /// </summary>
        internal delegate void PROGRESS_VALUE(int value);

        /// <summary>
        /// Measures real elapsed time since the last reset() while letting the message loop run
        /// during each wait.
        /// </summary>
        private class TIMER {
            DateTime start_dt;
            public int milliseconds, seconds;
            public TIMER() { reset(); }
            public void reset() { milliseconds = seconds = 0; start_dt = DateTime.Now; }
            /// <summary>
            /// Repeats the one-second wait loop times; zero or a negative count returns at once.
            /// </summary>
            public void wait_1sec_and_update(int loop) { while (loop-- > 0) wait_1sec_and_update(); }
            public void wait_1sec_and_update() {
                // Four rounds of DoEvents plus a 250 ms sleep take at least one second, and longer
                // if event handling is slow.
                for (int i = 0; i < 4; ++i) {
                    Application.DoEvents();
                    Thread.Sleep(250);
                }
                // Elapsed time is measured from start_dt instead of counted from passes, and
                // seconds truncates, so 2999 ms gives 2.
                milliseconds = Convert.ToInt32((DateTime.Now - start_dt).TotalMilliseconds);
                seconds = milliseconds / 1000;
            }
        }

        /// <summary>
        /// Null until a gateway has been read. It is cleared on read errors and failed
        /// configuration, which forces the next get_gateway_info to read again. Its
        /// original_gateway_url is compared against the SIP control's address to decide whether a
        /// read is needed.
        /// </summary>
        public SETUP_AUDIOCODES_BOARD contacted_gateway = null;
        /// <summary>
        /// is_configured stops send_config_to_gateway from sending a second time to the same
        /// gateway. cancel_pre_config is set by holding Shift and makes a pre-configured board
        /// offer its options.
        /// </summary>
        bool is_configured = false, cancel_pre_config = false;

        /// <summary>
        /// Reset to false whenever a different gateway is read.
        /// </summary>
        public bool is_registered = false;

        System.Drawing.Font normal_font, bold_font;

        /// <summary>
        /// Looked up by board type when a board is read; null when no file matches, and then no
        /// upgrade is offered.
        /// </summary>
        VOIPFAX_SETUP.AC_BROWSE.FIRMWARE_FILE firmware_file;
        /// <summary>
        /// Looked up from the board info; null means the configuration option stays disabled.
        /// </summary>
        VOIPFAX_SETUP.AC_BROWSE.INI_FILE ini_file;

        /// <summary>
        /// Taken from VOIPFAX_SETUP.ac_browse at each get_gateway_info call and reused by the send
        /// and wait methods.
        /// </summary>
        VOIPFAX_SETUP.AC_BROWSE ac_browse;

        private System.ComponentModel.IContainer components = null;
        private Label MainLabel;
        private Label RouteToIPLabel;
        private TextBox RouteToIPTextBox;
        private Panel BackPanel;
        private ProgressBar progressBar1;
        private Label CurrentFirmwareLabel;
        public CheckBox ConfigGatewayCheckBox;
        public CheckBox UpgradeFirmwareCheckBox;
        private TextBox NameTextBox;
        private Label NameLabel;

        public ACUserControl() {
            InitializeComponent();
        }

        //####################################################################
        private void ACUserControl_Load(object sender, EventArgs e) {
            // The bold variant is used while the main label shows centered status or error text.
            normal_font = this.Font;
            bold_font = new System.Drawing.Font(normal_font, FontStyle.Bold);
            // The labels size themselves to their text, so each text box is moved to sit just past
            // its label's right edge.
            RouteToIPTextBox.Location = new Point(RouteToIPLabel.Right + SystemInformation.Border3DSize.Width, RouteToIPTextBox.Top);
            NameTextBox.Location = new Point(NameLabel.Right + SystemInformation.Border3DSize.Width, NameTextBox.Top);
        }
        public bool contacted_gateway_is_not_ac_type() {
            // True only when a gateway was recorded with no board attached, which happens when it
            // was accepted without being read as an AudioCodes board.
            return contacted_gateway != null && contacted_gateway.ac_board == null;
        }
        public bool is_gateway_pre_configured() {
            // This check must come first, because the checks below dereference ac_board.
            if (contacted_gateway_is_not_ac_type())
                return true;
            // A Shift override, no gateway, or an address assigned as static by ACBootpDialog all
            // count as not pre-configured.
            if (cancel_pre_config || contacted_gateway == null || ACBootpDialog.ip_addr_is_assigned_static(contacted_gateway.ac_board.ip_addr_str))
                return false;
            // Otherwise the custom value stored on the board decides; send_config_to_gateway
            // stores that value after a successful configuration.
            return VoIPFaxSetupLib.vfs.is_audiocodes_custom_value(contacted_gateway.ac_board.board_info.custom_value);
        }
        public GetGatewayInfo get_gateway_info(SIPUserControl sip_uc) {
            // The wizard path has no parent form to lower and no progress callback.
            return get_gateway_info(null, sip_uc, null);
        }
        internal GetGatewayInfo get_gateway_info(Form non_wizard_parent_form, SIPUserControl sip_uc, PROGRESS_VALUE pv) {
            System.Net.IPAddress gateway_ip_addr, local_ip_addr;
            string msg = null;
            GetGatewayInfo ret = GetGatewayInfo.Normal;

            // This address is both what gets resolved and the cache key kept in
            // original_gateway_url.
            string non_proxy_gateway_url = sip_uc.get_non_proxy_ip_address();

            ac_browse = VOIPFAX_SETUP.ac_browse;

            try {

                //  only read the gateway info if we haven't already got it for the same gateway
                if (contacted_gateway == null || contacted_gateway.original_gateway_url != non_proxy_gateway_url) {

                    // State is cleared before reading, so any failure below leaves
                    // contacted_gateway null unless a branch sets it.
                    contacted_gateway = null;
                    is_configured = is_registered = cancel_pre_config = false;
                    BackPanel.Visible = false;
                    MainLabel.Text = "Reading Gateway Information...";  MainLabel.TextAlign = ContentAlignment.MiddleCenter;  MainLabel.Font = bold_font;
                    // Lets the label repaint before the blocking resolve.
                    Application.DoEvents();

                    // A non-null return is an error message, and the URL is appended to it for
                    // display.
                    if ((msg = VoIPFaxSetupLib.gateway_url_to_ip_addr(non_proxy_gateway_url, out gateway_ip_addr)) != null) {
                        msg += string.Format(" ({0})", non_proxy_gateway_url);
                        // In AudioCodes support mode there is no prompt: the message is shown as
                        // an error after the try block and Normal is returned.
                        if (VOIPFAX_SETUP.get_support() != VOIPFAX_SETUP.SUPPORT.AudioCodes) {
                            if (non_wizard_parent_form != null) {
                                // The parent form stops being TopMost before the prompt, so the
                                // prompt is not kept behind it.
                                non_wizard_parent_form.TopMost = false;
                                Application.DoEvents();
                            }
                            if (VoIPFaxSetupLib.ask_about_failed_continue(this, msg)) {
                                ret = GetGatewayInfo.NonAudioCodesAdvance;
                                // A record with an empty URL and no board makes
                                // contacted_gateway_is_not_ac_type true. Because the URL differs,
                                // the next call reads the gateway again.
                                contacted_gateway = new SETUP_AUDIOCODES_BOARD(string.Empty);
                            }
                            else
                                ret = GetGatewayInfo.NonAudioCodesFailedResolve;
                        }
                    }
                    else {
                        string tmp_ip_addr_str = gateway_ip_addr.ToString();
                        // Reuses a board already in the browse list for this address; otherwise a
                        // new board carrying only the address is queried.
                        AUDIOCODES_BOARD update_board = ac_browse.get_ac_board(tmp_ip_addr_str);
                        if (update_board == null) {
                            update_board = new AUDIOCODES_BOARD();
                            update_board.ip_addr_str = tmp_ip_addr_str;
                        }

                        // Both the query timeout and the progress scale are 10 seconds.
                        progressBar1.Maximum = update_board.timeout_secs = 10;              //### wait 10 secs ###
                        ac_browse.update_board_info_asynch(update_board, false);

                        TIMER timer = new TIMER();

                        // Each pass takes about a second. The loop ends only through the breaks
                        // below or an exception, that is, once an asynchronous status arrives or
                        // the local address lookup fails.
                        while (true) {
                            FB.FB_ERROR fb_error;
                            timer.wait_1sec_and_update();
                            // Status is first checked about two seconds in.
                            if (timer.milliseconds >= 2000) {
                                if ((fb_error = ac_browse.get_asynch_update_status(update_board)) != null) {
                                    // An error number of zero means the board answered.
                                    if (fb_error.error_number == 0) {
                                        contacted_gateway = new SETUP_AUDIOCODES_BOARD(non_proxy_gateway_url);
                                        // A board already in the list takes the fresh info;
                                        // otherwise the queried board is added, so later lookups
                                        // by address find it.
                                        if ((contacted_gateway.ac_board = ac_browse.get_ac_board(tmp_ip_addr_str)) == null) {
                                            ac_browse.add_audiocodes_board_to_list(contacted_gateway.ac_board = update_board);
                                        }
                                        else
                                            contacted_gateway.ac_board.copy_board_info(update_board);

                                        AUDIOCODES_BOARD_INFO ac_board_info = contacted_gateway.ac_board.board_info;

                                        // contacted_gateway is cleared before throwing, so the
                                        // catch shows the message and the next call reads again.
                                        if (!VOIPFAX_SETUP.ac_allowed_type(ac_board_info)) {
                                            contacted_gateway = null;
                                            throw new Exception("The specified gateway type is not supported.");
                                        }

                                        // When the local IPv4 lookup fails, its message ends the
                                        // loop and is displayed by the error code after the try
                                        // block.
                                        if ((msg = VoIPFaxSetupLib.GetHostEntryIPv4(string.Empty, out local_ip_addr)) != null)
                                            break;

                                        string routing_address = null;

                                        // The routing address is the machine name, plus the DNS
                                        // suffix of the first non-loopback IPv4 interface; for a
                                        // machine FAXPC with suffix lan it is FAXPC.lan.
                                        // GetHostEntry throws when the name does not resolve, and
                                        // any exception falls back to the local IPv4 address. If
                                        // no interface qualifies, the same fallback applies.
                                        try {
                                            foreach (System.Net.NetworkInformation.NetworkInterface i in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                                                if (i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                                                    i.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4)) {
                                                    System.Net.NetworkInformation.IPInterfaceProperties ip_properties = i.GetIPProperties();
                                                    if (string.IsNullOrEmpty(ip_properties.DnsSuffix))
                                                        routing_address = Environment.MachineName;
                                                    else
                                                        routing_address = Environment.MachineName + "." + i.GetIPProperties().DnsSuffix;
                                                    System.Net.Dns.GetHostEntry(routing_address);

                                                    break;
                                                }
                                            }
                                        }
                                        catch {
                                            routing_address = null;
                                        }
                                        if (routing_address == null)
                                            routing_address = local_ip_addr.ToString();

                                        RouteToIPTextBox.Text = routing_address;
                                        CurrentFirmwareLabel.Text = "The current firmware version is " + contacted_gateway.ac_board.firmware_version_str;
                                        NameTextBox.Text = contacted_gateway.ac_board.board_info.gateway_name;

                                        if ((firmware_file = ac_browse.get_firmware_file(ac_board_info.board_type)) != null)
                                            UpgradeFirmwareCheckBox.Text = "Upgrade the firmware on this gateway to version " + firmware_file.version;

                                        // Holding Shift at this moment makes a pre-configured
                                        // board offer its options anyway.
                                        if (Control.ModifierKeys == Keys.Shift)
                                            cancel_pre_config = true;

                                        // Upgrade is offered only if the gateway is not
                                        // pre-configured and a firmware file exists. It also needs
                                        // the current version to sort below the file's version.
                                        // The compare is numeric per dotted part, so "7.4" sorts
                                        // below "7.20". At the soft
                                        // upgrade address the version check is skipped and upgrade
                                        // is always offered.
                                        if (is_gateway_pre_configured() || firmware_file == null ||
                                            (tmp_ip_addr_str != ACBootpDialog.soft_fw_upgrade_ip_addr &&
                                            compare_versions(contacted_gateway.ac_board.firmware_version_str, firmware_file.version) >= 0))
                                            UpgradeFirmwareCheckBox.Checked = UpgradeFirmwareCheckBox.Visible = CurrentFirmwareLabel.Visible = false;
                                        else
                                            CurrentFirmwareLabel.Visible = UpgradeFirmwareCheckBox.Visible = UpgradeFirmwareCheckBox.Checked = true;

                                        // ini_file is only looked up when the gateway is not
                                        // pre-configured, because the || stops at the first true
                                        // operand.
                                        if (is_gateway_pre_configured() || (ini_file = ac_browse.get_ini_file(ac_board_info)) == null)
                                            ConfigGatewayCheckBox.Enabled = ConfigGatewayCheckBox.Checked = RouteToIPLabel.Enabled = RouteToIPTextBox.Enabled = NameTextBox.Enabled = false;
                                        else
                                            ConfigGatewayCheckBox.Enabled = ConfigGatewayCheckBox.Checked = RouteToIPLabel.Enabled = RouteToIPTextBox.Enabled = NameTextBox.Enabled = true;

                                        MainLabel.TextAlign = ContentAlignment.MiddleLeft;  MainLabel.Font = normal_font;
                                        MainLabel.Text = string.Format("The {0} gateway at {1} was contacted successfully.", ac_board_info.board_name, non_proxy_gateway_url);
                                        // The options panel is shown only when it has something to
                                        // offer.
                                        if (CurrentFirmwareLabel.Visible || ConfigGatewayCheckBox.Enabled) {
                                            MainLabel.Text += "  You can choose to configure the gateway as follows:";
                                            BackPanel.Visible = true;
                                        }
                                        else {
                                            MainLabel.Text += "  There are no configuration options available for this gateway.";
                                            BackPanel.Visible = false;
                                        }
                                    }
                                    else {
                                        // A failed query in non-AudioCodes support mode falls back
                                        // to a SIP probe of the resolved address.
                                        if (VOIPFAX_SETUP.get_support() != VOIPFAX_SETUP.SUPPORT.AudioCodes) {
                                            if (non_wizard_parent_form != null) {
                                                non_wizard_parent_form.TopMost = false;
                                                Application.DoEvents();
                                            }
                                            VoIPFaxSetupLib.SIP_TEST sip_test = new VoIPFaxSetupLib.SIP_TEST();
                                            sip_test.owner = this;
                                            sip_test.sip_host = gateway_ip_addr.ToString();
                                            if (VoIPFaxSetupLib.test_sip_host(ref sip_test)) {
                                                contacted_gateway = new SETUP_AUDIOCODES_BOARD(non_proxy_gateway_url);
                                                // The user agent names the gateway type when
                                                // present; otherwise the server header is used.
                                                contacted_gateway.non_ac_gateway_type_str = sip_test.user_agent == string.Empty ? sip_test.server : sip_test.user_agent;
                                                ret = GetGatewayInfo.NonAudioCodesAdvance;
                                                // Leaves the polling loop directly, so the error
                                                // text below is not set.
                                                break;
                                            }
                                            else {
                                                ret = GetGatewayInfo.NonAudioCodesFailedResolve;
                                                // With a parent form, the loop ends without setting
                                                // the label; in the wizard the label still gets the
                                                // error.
                                                if (non_wizard_parent_form != null) break;
                                            }
                                        }
                                        MainLabel.Text = "Unable to contact the gateway. " + fb_error.error_message;
                                    }
                                    // Any status result, success or failure, ends the polling.
                                    break;
                                }
                                else if (timer.seconds >= 3) {
                                    // Shown only after three seconds without a result. The value
                                    // is clamped to Maximum, so a 12-second wait still shows 10.
                                    if (progressBar1.Visible == false)
                                        progressBar1.Visible = true;
                                    progressBar1.Value = (timer.seconds <= progressBar1.Maximum) ? timer.seconds : progressBar1.Maximum;
                                    if (pv != null)
                                        pv(progressBar1.Value);
                                }
                            }
                        };
                    }
                }
            }
            catch (Exception e) {
                // Exceptions from any step become the displayed message; ret keeps whatever value
                // it had.
                msg = e.Message;
            }
            // The board's serial number is handed to the SIP control; it is empty when no board
            // was read.
            sip_uc.remote_serial_number = (contacted_gateway != null && contacted_gateway.ac_board != null) ? contacted_gateway.ac_board.serial_number_str : string.Empty;
            progressBar1.Visible = false;
            // An error message replaces whatever the label showed, in bold and centered.
            if (msg != null) {
                MainLabel.TextAlign = ContentAlignment.MiddleCenter;  MainLabel.Font = bold_font;
                MainLabel.Text = "Error: " + msg;
            }
            return ret;
        }
        //####################################################################
        private void ConfigGatewayCheckBox_CheckedChanged(object sender, EventArgs e) {
            // The routing and name boxes follow the configuration check box.
            RouteToIPTextBox.Enabled = NameTextBox.Enabled = ConfigGatewayCheckBox.Checked;
        }
        /// <summary>
        /// Compares dotted versions part by part; leading digits compare as numbers, the rest
        /// case-insensitively as text.
        /// </summary>
        internal static int compare_versions(string a, string b) {
            // Null inputs fall back to a plain case-insensitive compare.
            if (a == null || b == null) return string.Compare(a, b, true);
            string[] pa = a.Split('.'), pb = b.Split('.');
            // A missing part counts as "0", so "7.2" equals "7.2.0". Parts are compared
            // numerically first: "7.4" against "7.20" gives 4 < 20, a negative result.
            for (int i = 0; i < pa.Length || i < pb.Length; ++i) {
                string sa = i < pa.Length ? pa[i] : "0", sb = i < pb.Length ? pb[i] : "0";
                // ta and tb hold the leading digits; the suffix after them is compared as text
                // only when the numbers tie, so "2a" sorts below "2b".
                string ta = new string(sa.TakeWhile(ch => ch >= '0' && ch <= '9').ToArray());
                string tb = new string(sb.TakeWhile(ch => ch >= '0' && ch <= '9').ToArray());
                int c;
                if (ta.Length > 0 && tb.Length > 0) {
                    c = decimal.Parse(ta).CompareTo(decimal.Parse(tb));
                    if (c == 0) c = string.Compare(sa.Substring(ta.Length), sb.Substring(tb.Length), true);
                }
                else
                    c = string.Compare(sa, sb, true);
                if (c != 0) return c;
            }
            return 0;
        }
        /// <summary>
        /// Writes a copy of ini_file next to it, named with a "-modified.ini" suffix, overwriting
        /// any earlier copy, and returns only the new file name. Comment lines and lines without a
        /// name before an '=' are copied unchanged.
        /// </summary>
        private string create_modified_ini_file() {
            string modified_ini_filename;
            using (System.IO.StreamReader sr = new System.IO.StreamReader(ini_file.path_and_filename)) {
                modified_ini_filename = System.IO.Path.GetFileNameWithoutExtension(ini_file.filename) + "-modified.ini";
                string modified_ini_path_and_filename = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ini_file.path_and_filename), modified_ini_filename);
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(modified_ini_path_and_filename, false)) {
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        if (!line.Trim().StartsWith(";")) {
                            int eq_pos = line.IndexOf('=');
                            if (eq_pos > 0) {
                                string parameter = line.Substring(0, eq_pos).Trim();
                                if (line.Contains("5.5.5.5"))
                                    line = line.Replace("5.5.5.5", RouteToIPTextBox.Text);
                                else if (string.Compare(parameter, "DHCPEnable", true) == 0) {
                                    // DHCP is switched off only when ACBootpDialog assigned this
                                    // board a static address; otherwise the line is kept.
                                    if (ACBootpDialog.ip_addr_is_assigned_static(contacted_gateway.ac_board.ip_addr_str))
                                        line = "DHCPEnable = 0";
                                }
                                else if (string.Compare(parameter, "LocalOAMIPAddress", true) == 0) {
                                    // For a static address, the original line is swapped for four
                                    // lines taken from ACBootpDialog's settings; otherwise it is
                                    // dropped and the gateway keeps its own addressing.
                                    if (ACBootpDialog.ip_addr_is_assigned_static(contacted_gateway.ac_board.ip_addr_str)) {
                                        AUDIOCODES_BOARD assigned_static_ip_settings = ACBootpDialog.assigned_static_ip_settings;
                                        sw.WriteLine("LocalOAMIPAddress = " + assigned_static_ip_settings.ip_addr_str);
                                        sw.WriteLine("LocalOAMSubnetMask = " + assigned_static_ip_settings.subnet_addr_str);
                                        sw.WriteLine("LocalOAMDefaultGW = " + assigned_static_ip_settings.gateway_addr_str);
                                        sw.WriteLine("DNSPriServerIP = " + assigned_static_ip_settings.primary_dns_addr_str);
                                    }
                                    // A null line is not written.
                                    line = null;
                                }
                                else if (string.Compare(parameter, "LocalOAMSubnetMask", true) == 0 || string.Compare(parameter, "LocalOAMDefaultGW", true) == 0)
                                    line = null;
                                else if (string.Compare(parameter, "SIPGATEWAYNAME", true) == 0)
                                    line = "SIPGATEWAYNAME = '" + NameTextBox.Text.Trim() + "'";
                            }
                        }
                        // Every line not set to null is written, whether or not it was changed.
                        if (line != null)
                            sw.WriteLine(line);
                    }
                    sw.Close();
                }
                sr.Close();
            }
            return modified_ini_filename;
        }
        /// <summary>
        /// Has two phases. It waits about two minutes for the TFTP transfer to turn into a firmware
        /// transfer, with progress measured against the Maximum set by send_config_to_gateway. Then
        /// it follows the transfer's percentage until the firmware flag clears. Returns null on
        /// success.
        /// </summary>
        private FB.FB_ERROR wait_firmware_download() {
            FB.FB_ERROR fb_error;
            TIMER timer = new TIMER();
            int max_loop = 120;
            for (int timeout = 0; timeout < max_loop; ++timeout) {
                timer.wait_1sec_and_update();
                if (ac_browse.current_tftp_is_firmware) break;
                progressBar1.Value = (timer.seconds <= progressBar1.Maximum) ? timer.seconds : progressBar1.Maximum;
            }
            if (ac_browse.current_tftp_is_firmware) {
                MainLabel.Text = "Upgrading Firmware...";
                progressBar1.Value = 0;  progressBar1.Maximum = 100;
                Application.DoEvents();
                // loop starts high so the first pass records a baseline at once. After that the
                // percentage is compared every 15 passes: if it reads 40 and then 40 again about
                // 15 seconds later, the download is reported as failed.
                int loop = 1000, last_firmware_percent = -1;
                int percent;
                do {
                    // The percentage is read under a lock on ac_browse.
                    lock (ac_browse) percent = (int)ac_browse.current_tftp_percent;
                    if (++loop >= 15) {
                        if (percent == last_firmware_percent)
                            return new FB.FB_ERROR("Firmware download failed");
                        last_firmware_percent = percent;
                        loop = 0;
                    }
                    progressBar1.Value = percent;
                    timer.wait_1sec_and_update();
                } while (ac_browse.current_tftp_is_firmware);
                // Reaching here means the flag cleared while the percentage was still moving.
                fb_error = null;
            }
            else
                fb_error = new FB.FB_ERROR("Firmware download failed to start");
            return (fb_error);
        }
        /// <summary>
        /// Waits five seconds before the first query, then restarts the timer and asks for board
        /// info with a 60-second timeout, updating progress each second until a status arrives.
        /// Returns null on success and the error otherwise.
        /// </summary>
        private FB.FB_ERROR wait_successful_contact() {
            FB.FB_ERROR fb_error;
            TIMER timer = new TIMER();
            progressBar1.Value = 0;  progressBar1.Maximum = 60;
            timer.wait_1sec_and_update(5);
            timer.reset();
            contacted_gateway.ac_board.timeout_secs = 60;              //### wait 60 secs ###
            ac_browse.update_board_info_asynch(contacted_gateway.ac_board, true);
            while (true) {
                timer.wait_1sec_and_update();
                if ((fb_error = ac_browse.get_asynch_update_status(contacted_gateway.ac_board)) != null) {
                    if (fb_error.error_number != 0)
                        break;
                    fb_error = null;
                    break;
                }
                progressBar1.Value = (timer.seconds <= progressBar1.Maximum) ? timer.seconds : progressBar1.Maximum;
            }
            return (fb_error);
        }
        //####################################################################
        public bool send_config_to_gateway() {
            // Returns true when there is nothing to send, it was already sent, or the send
            // succeeded. Returns false when the user declines or the send fails.
            bool ret = true;
            if (contacted_gateway != null && !is_configured &&
                (UpgradeFirmwareCheckBox.Checked || ConfigGatewayCheckBox.Checked)) {
                string message = string.Empty;
                if (UpgradeFirmwareCheckBox.Checked)
                    message = string.Format("You have chosen to upgrade the firmware on this gateway to version {0}.  This process can take five minutes to complete, and cannot be interrupted.", firmware_file.version);
                if (ConfigGatewayCheckBox.Checked) {
                    if (message != string.Empty)
                        message += "\r\n\r\n";
                    message += "The configuration that will be sent to this gateway will overwrite any advanced settings that you may have set previously.";
                }
                message += "\r\n\r\nContinue?";
                if (W.MessageBox.Show(this, message, "Setup", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) {
                    ret = false;
                }
                else {
                    // Configuring sends the modified ini file; an empty name means no ini file is
                    // sent.
                    if (ConfigGatewayCheckBox.Checked)
                        contacted_gateway.ac_board.ini_file_name = create_modified_ini_file();
                    else
                        contacted_gateway.ac_board.ini_file_name = string.Empty;
                    // The upgrade path uses a 120-step scale to match wait_firmware_download's
                    // first phase; configuration alone uses 60, matching wait_successful_contact.
                    if (UpgradeFirmwareCheckBox.Checked) {
                        contacted_gateway.ac_board.firmware_file_name = firmware_file.filename;
                        MainLabel.Text = "Preparing to Upgrade Firmware...";
                        progressBar1.Maximum = 120;
                    }
                    else {
                        contacted_gateway.ac_board.firmware_file_name = string.Empty;
                        MainLabel.Text = "Configuring Gateway...";
                        progressBar1.Maximum = 60;
                    }
                    progressBar1.Value = 0;
                    progressBar1.Visible = true;
                    BackPanel.Visible = false;
                    MainLabel.TextAlign = ContentAlignment.MiddleCenter;  MainLabel.Font = bold_font;
                    Application.DoEvents();
                    // A 10-second timeout applies to the reset and download request.
                    contacted_gateway.ac_board.timeout_secs = 10;
                    // BOOTP/DHCP is opened before the reset and closed afterwards on every path
                    // past the confirmation.
                    ac_browse.open_bootp_dhcp();
                    FB.FB_ERROR fb_error = ac_browse.board_reset_and_download(contacted_gateway.ac_board, UpgradeFirmwareCheckBox.Checked);
                    if (fb_error == null) {
                        // After an upgrade the gateway must finish the firmware download before
                        // contact is awaited; configuration alone goes straight to waiting for
                        // contact.
                        if (UpgradeFirmwareCheckBox.Checked)
                            if ((fb_error = wait_firmware_download()) == null)
                                MainLabel.Text = ConfigGatewayCheckBox.Checked ? "Configuring Gateway..." : "Contacting Gateway...";
                        if (fb_error == null) {
                            if ((fb_error = wait_successful_contact()) == null) {
                                is_configured = true;
                                MainLabel.Text = "Successfully Configured!";
                                progressBar1.Value = progressBar1.Maximum;
                                Application.DoEvents();
                                // The stored custom value is what later makes
                                // is_gateway_pre_configured report this board as configured.
                                if (ConfigGatewayCheckBox.Checked)
                                    ac_browse.store_custom_value(contacted_gateway.ac_board, VoIPFaxSetupLib.vfs.audiocodes_custom_value, false);
                                // Pauses a second so the success text is visible.
                                new TIMER().wait_1sec_and_update(1);
                            }
                        }
                    }
                    ac_browse.close_bootp_dhcp();
                    ac_browse.do_bootp_download = false;
                    ac_browse.set_bootp_board_settings(null);
                    // A failure clears contacted_gateway, so the next get_gateway_info reads the
                    // gateway again.
                    if (fb_error != null && fb_error.error_number != 0) {
                        ret = false;
                        contacted_gateway = null;
                        // An attached exception is shown with its stack trace before the label is
                        // updated.
                        if (fb_error.app_specific_error_object != null && fb_error.app_specific_error_object is Exception) {
                            Exception e = (Exception)fb_error.app_specific_error_object;
                            MessageBox.Show(e.Message + "\n" + e.StackTrace);
                        }
                        MainLabel.Text = "Unable to configure the gateway. " + fb_error.error_message;
                    }
                    // The browse service is restarted only after success or when nothing failed.
                    if (ret)
                        VOIPFAX_SETUP.restart_voipfax_browse(false);
                }
            }
            return ret;
        }
        //####################################################################
        private void NameTextBox_KeyPress(object sender, KeyPressEventArgs e) {
            // Control characters, '-' and '.' pass through unchanged, so editing keys like
            // Backspace still work.
            if (e.KeyChar < 0x20 ||
                e.KeyChar == '-' || e.KeyChar == '.')
                return;
            // A typed space is turned into '-'.
            if (e.KeyChar == ' ') {
                e.KeyChar = '-';
                return;
            }
            // Anything else that is not an ASCII letter, digits included, is swallowed.
            if (!is_ascii_letter(e.KeyChar))
                e.Handled = true;
        }
        private void NameTextBox_TextChanged(object sender, EventArgs e) {
            // Applies the same rule to pasted or set text: "My Fax 2" becomes "My-Fax-". Setting
            // Text fires this handler again, but the second pass finds nothing to change and
            // stops.
            StringBuilder sb = new StringBuilder();
            char chr;
            string text = NameTextBox.Text;
            for (int i = 0;  i < text.Length;  ++i) {
                chr = text[i];
                if (chr == ' ')
                    sb.Append('-');
                else if (chr == '-' || chr == '.' || is_ascii_letter(chr))
                    sb.Append(chr);
            }
            if (NameTextBox.Text != sb.ToString())
                NameTextBox.Text = sb.ToString();
        }
        private bool is_ascii_letter(char chr) {
            // Letters at code 128 or above, such as 'é', are rejected.
            return Convert.ToInt32(chr) < 128 && char.IsLetter(chr);
        }
        //####################################################################
        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Lays out the control. BackPanel holds the options and starts hidden, and progressBar1
        /// overlaps the panel's area; the code hides BackPanel while the progress bar is in use.
        /// </summary>
        private void InitializeComponent() {
            MainLabel = new Label();
            ConfigGatewayCheckBox = new CheckBox();
            UpgradeFirmwareCheckBox = new CheckBox();
            RouteToIPLabel = new Label();
            RouteToIPTextBox = new TextBox();
            BackPanel = new Panel();
            NameTextBox = new TextBox();
            NameLabel = new Label();
            CurrentFirmwareLabel = new Label();
            progressBar1 = new ProgressBar();
            BackPanel.SuspendLayout();
            this.SuspendLayout();

            MainLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            MainLabel.Location = new Point(3, 10);
            MainLabel.Name = "MainLabel";
            MainLabel.Size = new Size(522, 62);
            MainLabel.TabIndex = 0;
            MainLabel.Text = ".";
            MainLabel.TextAlign = ContentAlignment.MiddleCenter;

            ConfigGatewayCheckBox.AutoSize = true;
            ConfigGatewayCheckBox.Location = new Point(14, 4);
            ConfigGatewayCheckBox.Name = "ConfigGatewayCheckBox";
            ConfigGatewayCheckBox.Size = new Size(453, 21);
            ConfigGatewayCheckBox.TabIndex = 0;
            ConfigGatewayCheckBox.Text = "Send a basic configuration to this gateway that enables t.38 faxing";
            ConfigGatewayCheckBox.UseVisualStyleBackColor = true;
            ConfigGatewayCheckBox.CheckedChanged += new EventHandler(ConfigGatewayCheckBox_CheckedChanged);

            UpgradeFirmwareCheckBox.AutoSize = true;
            UpgradeFirmwareCheckBox.Location = new Point(14, 95);
            UpgradeFirmwareCheckBox.Name = "UpgradeFirmwareCheckBox";
            UpgradeFirmwareCheckBox.Size = new Size(31, 21);
            UpgradeFirmwareCheckBox.TabIndex = 5;
            UpgradeFirmwareCheckBox.Text = ".";
            UpgradeFirmwareCheckBox.UseVisualStyleBackColor = true;

            RouteToIPLabel.AutoSize = true;
            RouteToIPLabel.Location = new Point(39, 31);
            RouteToIPLabel.Name = "RouteToIPLabel";
            RouteToIPLabel.Size = new Size(301, 17);
            RouteToIPLabel.TabIndex = 1;
            RouteToIPLabel.Text = "Route inbound fax sessions to this computer:";
            RouteToIPLabel.TextAlign = ContentAlignment.MiddleRight;

            RouteToIPTextBox.Location = new Point(346, 28);
            RouteToIPTextBox.Name = "RouteToIPTextBox";
            RouteToIPTextBox.Size = new Size(174, 25);
            RouteToIPTextBox.TabIndex = 2;

            BackPanel.Controls.Add(NameTextBox);
            BackPanel.Controls.Add(NameLabel);
            BackPanel.Controls.Add(CurrentFirmwareLabel);
            BackPanel.Controls.Add(UpgradeFirmwareCheckBox);
            BackPanel.Controls.Add(RouteToIPLabel);
            BackPanel.Controls.Add(ConfigGatewayCheckBox);
            BackPanel.Controls.Add(RouteToIPTextBox);
            BackPanel.Location = new Point(0, 74);
            BackPanel.Name = "BackPanel";
            BackPanel.Size = new Size(528, 142);
            BackPanel.TabIndex = 1;
            BackPanel.Visible = false;

            NameTextBox.Location = new Point(306, 56);
            NameTextBox.MaxLength = 49;
            NameTextBox.Name = "NameTextBox";
            NameTextBox.Size = new Size(214, 25);
            NameTextBox.TabIndex = 4;
            NameTextBox.TextChanged += new EventHandler(NameTextBox_TextChanged);
            NameTextBox.KeyPress += new KeyPressEventHandler(NameTextBox_KeyPress);

            NameLabel.AutoSize = true;
            NameLabel.Location = new Point(39, 59);
            NameLabel.Name = "NameLabel";
            NameLabel.Size = new Size(261, 17);
            NameLabel.TabIndex = 3;
            NameLabel.Text = "Store a name in the gateway (optional):";
            NameLabel.TextAlign = ContentAlignment.MiddleRight;

            CurrentFirmwareLabel.AutoSize = true;
            CurrentFirmwareLabel.Location = new Point(39, 119);
            CurrentFirmwareLabel.Name = "CurrentFirmwareLabel";
            CurrentFirmwareLabel.Size = new Size(210, 17);
            CurrentFirmwareLabel.TabIndex = 6;
            CurrentFirmwareLabel.Text = "The current firmware version is";
            CurrentFirmwareLabel.TextAlign = ContentAlignment.MiddleLeft;

            progressBar1.Location = new Point(42, 111);
            progressBar1.Maximum = 30;
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(444, 16);
            progressBar1.TabIndex = 2;
            progressBar1.Value = 3;
            progressBar1.Visible = false;

            this.AutoScaleDimensions = new SizeF(8F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(progressBar1);
            this.Controls.Add(MainLabel);
            this.Controls.Add(BackPanel);
            this.Font = new System.Drawing.Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "ACUserControl";
            this.Size = new Size(528, 220);
            this.Load += new EventHandler(ACUserControl_Load);
            BackPanel.ResumeLayout(false);
            BackPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Pairs the URL the user gave with the board found there. ac_board stays null for a gateway
    /// that is not an AudioCodes board, and non_ac_gateway_type_str is then filled from the SIP
    /// probe.
    /// </summary>
    public class SETUP_AUDIOCODES_BOARD {
        public AUDIOCODES_BOARD ac_board = null;
        public string original_gateway_url = null;
        public string non_ac_gateway_type_str = string.Empty;
        public SETUP_AUDIOCODES_BOARD(string original_gateway_url) {
            this.original_gateway_url = original_gateway_url;
        }
    }
}
