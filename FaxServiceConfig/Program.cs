/*
 * Entry point and shared state for the fax service setup tool. Main lets only one instance run,
 * loads resource strings and the command line, and picks a setup mode (NetSat, PortServer or
 * IPFax) from the fsp config and the registry. It then uninstalls, runs the config window, runs
 * the wizard or calls NonGuiInstall; when administrator rights are missing, it records arguments
 * and relaunches itself elevated through RUNAS_FORM after cleanup. The static fields hold the
 * configs, mode and helpers that load_configs, save_configs and the other classes read and change,
 * so load_configs must run before anything uses drivers_cfg or program_cfg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using static TalriVia.SIPUserControl;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Resources;
using System.Diagnostics;

namespace TalriVia
{
    static class Program
    {
        [DllImport("kernel32")]
        internal static extern IntPtr LoadLibrary(string dllname);
        [DllImport("kernel32")]
        internal static extern void FreeLibrary(IntPtr instance);
        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Only a file with this fixed name is loaded as setup properties; Main keeps just the
        /// directory of the path it is given.
        /// </summary>
        internal const string SETUP_PROPERTIES_NAME_str = "FaxSetupProperties.xml";
        /// <summary>
        /// Win32 error code left by CreateMutex when the named mutex already existed, meaning
        /// another instance is running.
        /// </summary>
        internal const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// Set by step_4_finalize; when true, Main starts the fax client after cleanup, and this
        /// takes precedence over exit_runas_args.
        /// </summary>
        internal static bool exit_to_fax_client = false;
        /// <summary>
        /// Non-null means this run lacked administrator rights; Main relaunches the executable
        /// elevated with these arguments after cleanup.
        /// </summary>
        internal static string exit_runas_args = null;
        internal static bool show_key = false;
        internal static bool autonext_on_product_key_enter = false;
        /// <summary>
        /// Stays Unknown until Main picks a mode; load_configs, save_configs, validate_key and the
        /// uninstall steps all branch on it.
        /// </summary>
        internal static SETUP_MODE setup_mode = SETUP_MODE.Unknown;
        internal static SETUP_PROPERTIES setup_props = null;
        internal static DRIVERS_CONFIG drivers_cfg;
        internal static PROGRAM_CONFIG program_cfg;
        internal static FAXSVC_UTILS fsu;
        /// <summary>
        /// Holds an entry for each FaxServiceConfig_Strings value once load_resource_strings has
        /// run; a lookup before that throws KeyNotFoundException.
        /// </summary>
        internal static Dictionary<FaxServiceConfig_Strings, string> strings = new Dictionary<FaxServiceConfig_Strings, string>();

        [STAThread]
        static int Main(string[] args)
        {
            int retval = 0;
            IntPtr hMutex = IntPtr.Zero;

            try
            {
                // A false result means the service selector was started instead, so this run ends
                // and returns 0.
                if (!ServiceIsConfigured())
                    return retval;

                VoIPFaxSetupLib.vfs = new FSC_VoIPFaxSetupLib();

                // Named mutex used to detect a second instance; the handle is closed in finally.
                hMutex = KERNEL32_IMPORTS.CreateMutex(IntPtr.Zero, false, "FBFAX_357D4F0B3A3D424dA26D5F99C1DBEA96");
                // A second launch brings every other process with the same executable name to the
                // foreground and exits without doing any setup.
                if (Marshal.GetLastWin32Error() == ERROR_ALREADY_EXISTS)
                {
                    // The program was already running - quit after signaling other process
                    try
                    {
                        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath)))
                        {
                            if (p.Id != Process.GetCurrentProcess().Id)
                                SetForegroundWindow(p.MainWindowHandle);
                        }
                        goto done;
                    }
                    catch { }
                    goto done;
                }

                load_resource_strings();

                CMD_LINE cl = new CMD_LINE(args);


                if (!string.IsNullOrEmpty(cl.possible_props_filename))
                {
                    try
                    {
                        if (File.Exists(cl.possible_props_filename))
                        {
                            // Only the directory of an existing argument is used: the properties
                            // file must carry SETUP_PROPERTIES_NAME_str in that folder, otherwise
                            // setup_props stays null. Errors here are only traced.
                            cl.possible_props_filename = Path.Combine(Path.GetDirectoryName(cl.possible_props_filename), SETUP_PROPERTIES_NAME_str);
                            if (File.Exists(cl.possible_props_filename))
                                setup_props = new SETUP_PROPERTIES(cl.possible_props_filename);
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e.ToString());
                    }
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // fsu must exist before the mode test that follows, which reads its fsp node: an
                // Interface value of 0 selects NetSat. Otherwise a ClientInstalled registry value
                // other than "0" selects PortServer, and a missing value or "0" selects IPFax.
                fsu = new FAXSVC_UTILS(Application.StartupPath);

                /* *****************************************************/
                /* CHECKS IF THIS IS NETSAT (MODEMLESS SATELLITE FAX)  */
                /* ***************************************************/

                if (XmlDoc.GetElementInt(fsu.cfg.fsp_node, "Interface", -1) == 0)
                    setup_mode = SETUP_MODE.NetSat;  // No Installation / No Configureation
                else
                    setup_mode = get_reg_str(Registry.LocalMachine, FAXSVC_UTILS.get_HKLM_reg_root(), "ClientInstalled", "0") != "0" ? SETUP_MODE.PortServer : SETUP_MODE.IPFax;

                // Outside NetSat a CASFAX instance is opened here; load_configs reads driver
                // settings only through a non-zero instance, and finally closes it.
                if (setup_mode != SETUP_MODE.NetSat)
                    CASFAX.cas_instance = CASFAX.Open(0, string.Empty, 0);	/* No passcoding */

                /*************************************
                 * END NETSAT FAX CONFIGURATION CODE *
                 *************************************/


                if (cl.do_uninstall)
                {
                    // Without admin rights the uninstall is not attempted here; the /uninstall
                    // switch is queued for the elevated relaunch after cleanup.
                    if (is_elevation_required())
                        exit_runas_args = "/" + CMD_LINE.UNINSTALL_str;
                    else
                    {
                        // Defaults are not merged for an uninstall, so only the settings read from
                        // CASFAX are loaded.
                        load_configs(false);
                        uninstall_fsp();
                    }
                    goto done;
                }

                load_configs(true);
                // Holding Shift at launch acts like /installkey: it forces the wizard and shows
                // the key.
                if (Control.ModifierKeys == Keys.Shift)
                    show_key = cl.do_install = true;

                if (cl.do_install)
                {
                    // Clearing the flag sends this run down the wizard path below; it is saved now
                    // only when the process has the rights to write it.
                    program_cfg.wizard_is_complete = false;

                    if (!is_elevation_required())
                        save_configs(SAVE_CONFIG_FLAGS.Program);
                }

                /* If the wizard is completed lets run the config window, otherwise run the install wizard. */
                if (program_cfg.wizard_is_complete)
                {
                    /* Check if the license key is now invalid, i.e. this version doesn't support telecoms faxing */
                    if ((setup_mode != SETUP_MODE.NetSat && validate_key(drivers_cfg.license_key) != ValidateKey.Valid)
                        || (new VAL_KEY_FOR_SERVERS(drivers_cfg.license_key)).is_ok() == false)
                        show_error("Re-installation required");
                    else
                        Application.Run(new FaxServiceConfig(ref cl));
                }
                else
                {
                    // Rebuilds the switches for the elevated relaunch: /install, /autonext if it
                    // was given, and the properties path in quotes.
                    if (is_elevation_required())
                    {
                        exit_runas_args = "/" + CMD_LINE.INSTALL_str;
                        if (autonext_on_product_key_enter)
                            exit_runas_args += " /" + CMD_LINE.AUTONEXT_str;
                        if (setup_props != null)
                            exit_runas_args += " \"" + setup_props.xml_filename + "\"";
                    }
                    else
                    {
                        // Values from the properties file override the loaded settings before
                        // setup runs. IPFax takes the licence key and the SIP gateway, proxy and
                        // registrar fields; PortServer takes the fax server account and password.
                        if (setup_props != null)
                        {
                            if (setup_mode == SETUP_MODE.IPFax)
                            {
                                SIP_STORAGE ipfc = IPFAX_CONFIG.new_IPFAX_CONFIG(Program.drivers_cfg);
                                drivers_cfg.license_key = setup_props.get_prop(INSTALL_PROP.LicenseKey);
                                ipfc.sip_remote_ip_address = setup_props.get_prop(INSTALL_PROP.SIPGatewayHost);
                                ipfc.sip_proxy = setup_props.get_prop(INSTALL_PROP.SIPProxyHost);
                                ipfc.sip_proxy_user_name = setup_props.get_prop(INSTALL_PROP.SIPProxyUserName);
                                ipfc.sip_proxy_password = setup_props.get_prop(INSTALL_PROP.SIPProxyUserPassword);
                                ipfc.sip_registrar = setup_props.get_prop(INSTALL_PROP.SIPRegistrarHost);
                                ipfc.sip_registrar_user_name = setup_props.get_prop(INSTALL_PROP.SIPRegistrarUserName);
                                ipfc.sip_registrar_password = setup_props.get_prop(INSTALL_PROP.SIPRegistrarUserPassword);
                                ipfc.sip_registrar_aor = setup_props.get_prop(INSTALL_PROP.SIPRegistrarAOR);
                            }
                            else if (setup_mode == SETUP_MODE.PortServer)
                            {
                                drivers_cfg.pc_xml.account = setup_props.get_prop(INSTALL_PROP.FaxServerAccount);
                                drivers_cfg.pc_xml.password = setup_props.get_prop(INSTALL_PROP.FaxServerPassword);
                            }
                        }

                        // The path without the GUI is used only when a properties file is present
                        // and sets ShowSetupWizard to "0"; anything else runs the wizard.
                        if (setup_props != null
                            && setup_props.get_prop(INSTALL_PROP.ShowSetupWizard) == "0")
                            NonGuiInstall.install_all_steps();
                        else
                            Application.Run(new FaxServiceWizard());
                    }
                }
            done: ;
            }
            catch (Exception e)
            {
                // Any unhandled error is shown to the user and makes Main return 1.
                show_error(e.ToString());
                retval = 1;
            }


            finally
            {
                // Cleanup runs on every path through the try, including the early return and each
                // goto done.
                if (hMutex != IntPtr.Zero)
                    KERNEL32_IMPORTS.CloseHandle(hMutex);
                VOIPFAX_SETUP.stop_voipfax_browse();
                if (CASFAX.cas_instance != 0)
                    CASFAX.Close(CASFAX.cas_instance);
            }

            // Both follow-up actions run after the mutex is released; launching the fax client
            // wins over an elevated relaunch.
            if (exit_to_fax_client)
            {
                try
                {
                    fsu.run_msfax_client(true, true);
                }
                catch (Exception e)
                {
                    show_error("Error: " + e.Message + "\r\n\r\nUnable to launch " + fsu.cfg_msfax_client_friendly_name + " client: " + fsu.cfg_msfax_client_exe);
                }
            }
            else if (exit_runas_args != null)
            {
                try
                {
                    Application.Run(new RUNAS_FORM(Application.ExecutablePath, exit_runas_args));
                }
                catch { }
            }

            if (setup_props != null)
                setup_props.on_program_exit();
            return retval;
        }

        internal static void show_error(string error)
        {
            show_error(null, error);
        }

        internal static void show_error(IWin32Window parent, string error)
        {
            MessageBox.Show(parent, error, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Fills strings with the brief text of each FaxServiceConfig_Strings member, looked up by
        /// the member's name in the resource set named after the enum. A second call would throw on
        /// the duplicate keys.
        /// </summary>
        static void load_resource_strings()
        {
            Type t = typeof(FaxServiceConfig_Strings);
            ResourceManager rm = new ResourceManager(t.Name, t.Assembly);
            foreach (FaxServiceConfig_Strings s in Enum.GetValues(t))
                strings.Add(s, FB_MSG.read_and_deserialize_msg(rm, s.ToString()).brief_str);
        }

        /// <summary>
        /// Only on Windows major version 6 or later is a non-administrator treated as needing
        /// elevation; older versions return false.
        /// </summary>
        static internal bool is_elevation_required()
        {
            if (Environment.OSVersion.Version.Major >= 6)
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                if (principal.IsInRole(WindowsBuiltInRole.Administrator) == false)
                    return true;
            }
            return false;
        }

        internal static void uninstall_fsp()
        {
            // Shows the uninstall sequence of UNINSTALL_CLASS modally and disposes the dialog when
            // it closes.
            using (ActionDialog ad = new ActionDialog(new UNINSTALL_CLASS(), 0))
                ad.ShowDialog();
        }

        /// <summary>
        /// program_cfg comes from an XML file beside the executable with the same base name.
        /// drivers_cfg starts empty and is filled from CASFAX only when an instance is open. When
        /// ok_to_set_defaults is true and the mode is not NetSat, default IcanFax settings are
        /// merged in, plus IP_FAX settings in IPFax mode or DotFaxPlugin settings otherwise.
        /// </summary>
        internal static void load_configs(bool ok_to_set_defaults)
        {
            program_cfg = new PROGRAM_CONFIG(Path.ChangeExtension(Application.ExecutablePath, ".xml"));
            drivers_cfg = new DRIVERS_CONFIG();

            if (CASFAX.cas_instance != 0)
                drivers_cfg.LoadXml(CASFAX.ProcessXML(CASFAX.cas_instance, drivers_cfg.READ_CONFIG_SETTINGS_cmd_xml));

            if (ok_to_set_defaults && setup_mode != SETUP_MODE.NetSat)
            {
                add_default_driver_config(FaxHardwareTypes.IcanFax);
                if (setup_mode == SETUP_MODE.IPFax)
                    add_default_driver_config(FaxHardwareTypes.IP_FAX);
                else
                    add_default_driver_config(FaxHardwareTypes.DotFaxPlugin);
            }
        }

        /// <summary>
        /// Does nothing when drivers_cfg already has a node for fht. Otherwise the children of
        /// DefaultRegistry/&lt;driver name&gt; in program_cfg are imported and appended directly
        /// under the drivers_cfg root; a missing template adds nothing.
        /// </summary>
        private static void add_default_driver_config(FaxHardwareTypes fht)
        {
            XmlNode driver_node = drivers_cfg.GetDriverNode(fht);

            if (driver_node == null)
            {
                string driver_name = drivers_cfg.GetDriverName(fht);
                XmlNode xn = XmlDoc.GetElement(program_cfg.DocumentElement, "DefaultRegistry/" + driver_name);
                if ((driver_node = xn) != null)
                {
                    foreach (XmlNode nChild in driver_node.SelectNodes("*"))
                    {
                        XmlNode ireg = drivers_cfg.ImportNode(nChild, true);
                        drivers_cfg.DocumentElement.AppendChild(ireg);
                    }
                }
            }
        }

        /// <summary>
        /// All sets every bit, so it selects both the Drivers and the Program blocks of
        /// save_configs.
        /// </summary>
        [FlagsAttribute]
        internal enum SAVE_CONFIG_FLAGS : uint { All = 0xFFFFFFFF, Drivers = 0x01, Program = 0x02 };

        internal static void save_configs(SAVE_CONFIG_FLAGS scf)
        {
            if ((scf & SAVE_CONFIG_FLAGS.Drivers) != 0)
            {
                // NetSat skips the port and device updates but still saves fsu.cfg and refreshes
                // setup_props.
                if (setup_mode != SETUP_MODE.NetSat)
                {
                    // The licensed port count drives both the port lists and the fax service
                    // device count below.
                    int ip_fax_count = Program.drivers_cfg.licensed_ip_fax_port_count;

                    if (setup_mode == SETUP_MODE.IPFax)
                    {
                        XmlNode icanfax = drivers_cfg.CreateRegistryKey(drivers_cfg.DocumentElement, "IcanFax");
                        XmlNode ip_fax = drivers_cfg.GetDriverNode(FaxHardwareTypes.IP_FAX);

                        if (ip_fax != null)
                        {
                            int ip_fax_port_count = drivers_cfg.GetPortCount(ip_fax);
                            // If the IcanFax and IP_FAX nodes disagree on port count, counting
                            // restarts at zero, so every licensed port name is added again from
                            // IPF_PORT_0001.
                            if (!(drivers_cfg.GetPortCount(icanfax) == ip_fax_port_count))
                                ip_fax_port_count = 0;

                            // Example: 3 licensed ports with 1 present adds IPF_PORT_0002 and
                            // IPF_PORT_0003 to both nodes.
                            while (ip_fax_port_count < ip_fax_count)
                                drivers_cfg.AddFaxPort(FaxHardwareTypes.IP_FAX, ip_fax, icanfax, ipf_name(++ip_fax_port_count));

                            // Ports above the licence are then removed in order from count plus
                            // one until RemoveFaxPort returns false. With 3 licensed and 5
                            // present, it removes IPF_PORT_0004 and IPF_PORT_0005 and stops at
                            // IPF_PORT_0006.
                            int next_port = ip_fax_count;
                            while (drivers_cfg.RemoveFaxPort(ip_fax, icanfax, ipf_name(++next_port))) ;

                            update_ip_fax_node_phone_numbers(ip_fax);
                        }
                    }
                    else
                    {
                        XmlNode obj_drv_node = drivers_cfg.GetDriverNode(FaxHardwareTypes.DotFaxPlugin);

                        // For PortServer the licensed count is written as the plugin's
                        // send_and_receive_port_count value.
                        if (obj_drv_node != null)
                            DRIVERS_CONFIG.SetRegistryStr(obj_drv_node,
                                /* value_name  */"send_and_receive_port_count",
                                /* value_data  */ ip_fax_count.ToString());
                    }


                    // Generate a configuration xml doc
                    XmlDocument cfg = new XmlDocument();
                    // A copy of drivers_cfg gets the first child of the write-settings command
                    // prepended, and the combined XML is sent to CASFAX; drivers_cfg itself is
                    // left unchanged.
                    cfg.LoadXml(drivers_cfg.OuterXml);

                    XmlDocument tmp = new XmlDocument();
                    tmp.LoadXml(drivers_cfg.WRITE_CONFIG_SETTINGS_cmd_xml);
                    cfg.DocumentElement.InsertBefore(cfg.ImportNode(tmp.DocumentElement.FirstChild, true), cfg.DocumentElement.FirstChild);
                    CASFAX.ProcessCMD(cfg.OuterXml);

                    // The fax service device count is the licensed count capped at
                    // cfg_msfax_max_devices; for example, 12 licensed with a maximum of 8 gives 8.
                    // It is stored in the fsp node and applied through expand_fsp_device_count.
                    int msfax_device_count = (ip_fax_count <= fsu.cfg_msfax_max_devices ? ip_fax_count : fsu.cfg_msfax_max_devices);
                    XmlDoc.SetElementText(fsu.cfg.fsp_node, "DeviceCount", msfax_device_count.ToString());
                    fsu.expand_fsp_device_count(msfax_device_count);
                }   // End of "if (setup_mode != SETUP_MODE.NetSat)"

                // fsu.cfg is saved in every mode, NetSat included.
                fsu.cfg.save();

                if (setup_props != null)
                    setup_props.set_dynamic_value_list();
            }	// end of if ((scf & SAVE_CONFIG_FLAGS.Drivers) != 0)


            if ((scf & SAVE_CONFIG_FLAGS.Program) != 0)
            {
                program_cfg.Save(program_cfg.xml_filename);
            }
        }
        /// <summary>
        /// Acts only when both sip_proxy and sip_proxy_user_name are set. It then copies the user
        /// name into phone_number and into sip_registrar_aor wherever those are empty, and never
        /// overwrites a value that is set.
        /// </summary>
        internal static void update_ip_fax_node_phone_numbers(XmlNode ipfax_node)
        {
            string registrar = DRIVERS_CONFIG.GetRegistryValue(ipfax_node, "sip_proxy");

            if (!string.IsNullOrEmpty(registrar))
            {
                string user_name = DRIVERS_CONFIG.GetRegistryValue(ipfax_node, "sip_proxy_user_name");

                if (!string.IsNullOrEmpty(user_name))
                {
                    if (string.IsNullOrEmpty(DRIVERS_CONFIG.GetRegistryValue(ipfax_node, "phone_number")))
                        DRIVERS_CONFIG.SetRegistryStr(ipfax_node, "phone_number", user_name);

                    /* Enforce backward compatibility */
                    if (string.IsNullOrEmpty(DRIVERS_CONFIG.GetRegistryValue(ipfax_node, "sip_registrar_aor")))
                        DRIVERS_CONFIG.SetRegistryStr(ipfax_node, "sip_registrar_aor", user_name);
                }
            }
        }

        /// <summary>
        /// Zero-pads to four digits: 7 gives IPF_PORT_0007, while 12345 keeps all five digits.
        /// </summary>
        static string ipf_name(int num)
        {
            return string.Format("IPF_PORT_{0:0000}", num);
        }

        /// <summary>
        /// Reads ServiceName under the HKLM root; the result is an empty string when the value is
        /// absent.
        /// </summary>
        public static string get_service_name()
        {
            return get_reg_str(Registry.LocalMachine, FAXSVC_UTILS.get_HKLM_reg_root(), "ServiceName", "");
        }

        /// <summary>
        /// Returns the value as a trimmed string, or default_value when the key or value is missing
        /// or reading throws. The key is closed on every path, and null comes back only for a null
        /// default.
        /// </summary>
        static string get_reg_str(RegistryKey root_key, string key_path, string value_name, string default_value)
        {
            RegistryKey key = null;
            string retval = default_value;

            try
            {
                if ((key = Setup_utils.Utils.RegOpenSubKey(root_key, key_path)) != null)
                {
                    object r_value;
                    if ((r_value = key.GetValue(value_name)) != null)
                        retval = r_value.ToString();
                }
            }
            catch { }

            if (key != null)
                key.Close();

            return retval == null ? null : retval.Trim();
        }


        public enum HELP_TOPIC { AutomatedSetupEditor = 1000, GatewayConnection = 1001, };
        /// <summary>
        /// The topic's numeric value is passed as the topic id; for example, GatewayConnection
        /// opens topic "1001" in program_cfg.help_file.
        /// </summary>
        public static void show_help(System.Windows.Forms.Control ctl, HELP_TOPIC ht)
        {
            Help.ShowHelp(ctl, program_cfg.help_file, HelpNavigator.TopicId, ((int)ht).ToString());
        }

        internal enum ValidateKey : uint { Valid, BadSyntax, BadProduct, NeedServer }
        /// <summary>
        /// A key whose CustomerId parameter cannot be read is BadSyntax. Only when support is
        /// PlusServers is the first character of that id checked: anything other than 'S' or 'D' is
        /// BadProduct, and 'D' on a server OS is NeedServer. All other readable keys are Valid.
        /// </summary>
        internal static ValidateKey validate_key(string key)
        {
            string cust_id = CASFAX.get_license_param(key, LICENSE_PARM.CustomerId);
            if (cust_id != null)
            {
                if (VOIPFAX_SETUP.support == VOIPFAX_SETUP.SUPPORT.PlusServers)
                {
                    // First idetify the product version

                    char prod_id = cust_id[0];

                    // This version only supports desktop and server, which are 'D' and 'S'
                    // Marked as BadProduct because it is a regklanbart key for the wrong product version.
                    if (prod_id != 'S' && prod_id != 'D')
                    {
                        return ValidateKey.BadProduct;
                    }

                    // If we are running on a server operating system then this version NEEDS to be the server version
                    // desktop OS not allowed in server mode
                    if (fsu.cfg_server_os && prod_id != 'S')
                    {
                        return ValidateKey.NeedServer;
                    }
                }


                return ValidateKey.Valid;
            }

            return ValidateKey.BadSyntax;
        }
        /// <summary>
        /// Valid, and any value not listed, maps to null, so a null text means there is no error to
        /// show.
        /// </summary>
        internal static string validate_key_err(ValidateKey vk)
        {
            switch (vk)
            {
                case ValidateKey.BadSyntax: return "Invalid key";
                case ValidateKey.BadProduct: return Program.strings[FaxServiceConfig_Strings.Product_not_supported];
                case ValidateKey.NeedServer: return Program.strings[FaxServiceConfig_Strings.Server_Key_in_Desktop_error];
            }
            return null;
        }

        /// <summary>
        /// On success u0 may hold a packed date: bits 16-23 are years after 2000, bits 8-15 the
        /// month and bits 0-7 the day. dt is set only when u0 is non-zero, so 0 leaves dt
        /// untouched. A month or day byte outside the calendar range makes the DateTime constructor
        /// throw.
        /// </summary>
        internal static bool convert_tiff(StringBuilder key, ref DateTime dt, ref uint u0)
        {
            if (CASFAX.convert_tiff(key, ref u0, 0))
            {
                if (u0 > 0)
                {
                    dt = new DateTime((int)(2000 + ((u0 & 0xFF0000) >> 16)), (int)((u0 & 0xFF00) >> 8), (int)(u0 & 0xFF));
                }

                return true;
            }
            return false;
        }


        /// <summary>
        /// Loads a bitmap from the resource set named after FaxServiceConfig_Bitmaps, using the
        /// enum member's name as the key.
        /// </summary>
        internal static Bitmap get_resource_bitmap(FaxServiceConfig_Bitmaps bm)
        {
            Type t = typeof(FaxServiceConfig_Bitmaps);
            ResourceManager rm = new ResourceManager(t.Name, t.Assembly);
            return (Bitmap)rm.GetObject(bm.ToString());
        }

        static System.Text.Encoding utf8_encoding = System.Text.Encoding.UTF8;
        /// <summary>
        /// Reversible byte transform. With yes true, the UTF-8 bytes are transformed and returned
        /// as Base64; with yes false, the Base64 input is decoded, transformed and read back as
        /// UTF-8. Bytes are processed from last to first, each XORed with a key byte that grows by
        /// 141 modulo 256 before each use (141 for the last byte, then 26), so a call with the
        /// opposite flag restores the input.
        /// </summary>
        internal static string pw2(string str, bool yes)
        {
            byte[] buffer = yes ? utf8_encoding.GetBytes(str) : Convert.FromBase64String(str);
            int i = buffer.Length;
            byte a = 0;

            while (--i >= 0)
                buffer[i] ^= a += 141;

            if (yes)
                return Convert.ToBase64String(buffer);
            return utf8_encoding.GetString(buffer);
        }

        /// <summary>
        /// When SelectService.exe sits beside this program and the registry value Configured is
        /// exactly "false", that program is started, elevated through RUNAS_FORM if needed, and
        /// false is returned so Main exits. A missing program, or any other value including a
        /// missing one, returns true.
        /// </summary>
        static bool ServiceIsConfigured()
        {
            bool retval = true;
            string requirements_program = Path.Combine(Application.StartupPath, "SelectService.exe");
            if (File.Exists(requirements_program))
            {
                string service_configured = Program.get_reg_str(Registry.LocalMachine, FAXSVC_UTILS.get_HKLM_reg_root(), "Configured", string.Empty);
                if (service_configured == "false")
                {
                    if (!is_elevation_required())
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = requirements_program;
                        using (Process p = Process.Start(psi))
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            Application.Run(new RUNAS_FORM(requirements_program, string.Empty));
                        }
                        catch { }
                    }
                    retval = false;
                }
            }
            return retval;
        }

        /// <summary>
        /// Opens the URL through the shell; if starting it fails, the URL is shown in a message box
        /// instead.
        /// </summary>
        internal static void launch_url(string url)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                using (Process p = Process.Start(psi))
                {
                }
            }
            catch
            {
                MessageBox.Show(url);
            }
        }

        /// <summary>
        /// Licence check used for servers. expires_dt starts at DateTime.MaxValue and trial_expires
        /// at 0. The key is held in a StringBuilder with capacity 64 so that convert_tiff can
        /// rewrite it and get_trialized_key can return the result.
        /// </summary>
        internal class VAL_KEY_FOR_SERVERS
        {
            public DateTime expires_dt;
            StringBuilder sb;
            uint trial_expires;
            public VAL_KEY_FOR_SERVERS(string license_key)
            {
                this.sb = new StringBuilder(license_key, 64);
                this.expires_dt = DateTime.MaxValue;
                this.trial_expires = 0;
            }

            /// <summary>
            /// Returns false only for an IPFax setup on a server OS whose key has no NoTestKey
            /// parameter equal to "1", when the Server_Key_in_Desktop_error text is non-empty and
            /// convert_tiff accepts the key while leaving trial_expires at 0. Every other case
            /// passes.
            /// </summary>
            public bool is_ok()
            {
                // The sb built in the constructor was the license_key as passed by the executable
                if (Program.setup_mode == SETUP_MODE.IPFax
                    && Program.fsu.cfg_server_os
                    && CASFAX.get_license_param(sb.ToString(), "NoTestKey") != "1")
                {
                    if (!StringFns.is_nullOrEmpty(Program.strings[FaxServiceConfig_Strings.Server_Key_in_Desktop_error]))
                    {
                        DateTime dt = this.expires_dt;

                        if (Program.convert_tiff(sb, ref dt, ref this.trial_expires)
                            && this.trial_expires == 0)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// Packs expires_dt in the same year, month and day byte layout that
            /// Program.convert_tiff unpacks, and hands it to CASFAX.convert_tiff. Returns the
            /// rewritten key on success and null otherwise.
            /// </summary>
            public string get_trialized_key()
            {
                uint expires;
                expires = (uint)((expires_dt.Year - 2000) << 16 | expires_dt.Month << 8 | (expires_dt.Day));
                if (CASFAX.convert_tiff(this.sb, ref this.trial_expires, expires))
                    return this.sb.ToString();
                return null;
            }
        }
        /// <summary>
        /// Invisible helper form. Once shown, it starts exe_to_run with the runas verb, which asks
        /// Windows for elevation, then closes, which ends its Application.Run.
        /// </summary>
        class RUNAS_FORM : Form
        {
            private string exe_to_run;
            private string cmd_line_args;

            public RUNAS_FORM(string exe_to_run, string cmd_line_args)
            {
                this.exe_to_run = exe_to_run;
                this.cmd_line_args = cmd_line_args;
                // A borderless 1x1 window placed off-screen and kept out of the taskbar, so
                // nothing visible appears.
                this.FormBorderStyle = FormBorderStyle.None;
                this.MinimumSize = this.ClientSize = new Size(1, 1);
                this.StartPosition = FormStartPosition.Manual;
                this.Location = new Point(-10, -10);
                this.ShowInTaskbar = false;
                this.Shown += new EventHandler(HIDDEN_FORM_Shown);
            }

            private void HIDDEN_FORM_Shown(object sender, EventArgs e)
            {
                SetForegroundWindow(this.Handle);
                SendKeys.Send("1");
                try
                {
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    psi.FileName = exe_to_run;
                    psi.Verb = "runas";
                    psi.Arguments = cmd_line_args;
                    using (Process p = Process.Start(psi))
                    {
                    }
                }
                catch
                {
                }
                // Errors from the start, such as a declined elevation prompt, are ignored, and the
                // form closes either way.
                this.Close();
            }
        }
    }


    /// <summary>
    /// Parsed command line. Switches start with '-' or '/' and match case-insensitively; some set
    /// Program flags directly, and unknown switches are ignored.
    /// </summary>
    struct CMD_LINE
    {
        public const string UNINSTALL_str = "uninstall";
        public const string RUNASPROPS_str = "raprops";
        public const string RUNASDIAGS_str = "radiags";
        public const string RUNASTESTFAX_str = "ratestfax";
        public const string INSTALL_str = "install";
        public const string INSTALLKEY_str = "installkey";
        public const string AUTONEXT_str = "autonext";
        public string possible_props_filename;
        public bool do_uninstall;
        public bool do_cfg_props;
        public bool do_cfg_diags;
        public bool do_cfg_testfax;
        public bool do_install;

        public CMD_LINE(string[] args)
        {
            this.possible_props_filename = null;
            this.do_uninstall = this.do_cfg_props = this.do_install = this.do_cfg_diags = this.do_cfg_testfax = false;

            foreach (string arg in args)
            {
                // An argument that starts with '-' or '/' but names an existing file counts as a
                // path. Each non-switch argument overwrites possible_props_filename, so the last
                // one wins.
                if ((arg[0] == '-' || arg[0] == '/') && !File.Exists(arg))
                {
                    string argKeyword = arg.Substring(1);
                    if (string.Compare(argKeyword, UNINSTALL_str, true) == 0)
                        this.do_uninstall = true;
                    else if (string.Compare(argKeyword, RUNASPROPS_str, true) == 0)
                        this.do_cfg_props = true;
                    else if (string.Compare(argKeyword, RUNASDIAGS_str, true) == 0)
                        this.do_cfg_diags = true;
                    else if (string.Compare(argKeyword, RUNASTESTFAX_str, true) == 0)
                        this.do_cfg_testfax = true;
                    else if (string.Compare(argKeyword, INSTALL_str, true) == 0)
                        this.do_install = true;
                    else if (string.Compare(argKeyword, INSTALLKEY_str, true) == 0)
                        Program.show_key = this.do_install = true;
                    else if (string.Compare(argKeyword, AUTONEXT_str, true) == 0)
                        Program.autonext_on_product_key_enter = true;

                }
                else
                    this.possible_props_filename = arg;
            }
        }
    }   // End of class CMD_LINE

    /// <summary>
    /// Uninstall sequence for ActionDialog: index 0 returns the confirmation text, and any other
    /// index performs the removal and returns null.
    /// </summary>
    class UNINSTALL_CLASS : ActionDialog.GetNextAction
    {
        string ActionDialog.GetNextAction.get_next_message(int action_index)
        {
            try
            {
                FAXSVC_UTILS fsu = Program.fsu;

                if (action_index == 0)
                {
                    return Program.strings[FaxServiceConfig_Strings.Please_Confirm_Removal_of_FaxServiceProvider];
                }
                else
                {
                    // The service is stopped (limit 30) before the provider is removed; NetSat has
                    // no service to stop.
                    if (Program.setup_mode != SETUP_MODE.NetSat)
                        fsu.stop_service(Program.get_service_name(), 30);
                    fsu.uninstall_fsp();

                    fsu.firewall_remove_msfax_client_exception();

                    if (Program.setup_mode == SETUP_MODE.IPFax)
                        fsu.firewall_remove_fax_driver_exception();

                    // Driver registry trees and modified AudioCodes ini files are removed only
                    // outside NetSat; the second tree matches the mode's driver, IP_FAX or
                    // DOTFAX_PLUGIN.
                    if (Program.setup_mode != SETUP_MODE.NetSat)
                    {
                        del_hklm_sub_tree("IcanFax");
                        del_hklm_sub_tree(Program.setup_mode == SETUP_MODE.IPFax ? "IP_FAX" : "DOTFAX_PLUGIN");
                        del_hklm_sub_tree("WLoader");
                        del_files_in_dir(Path.Combine(Application.StartupPath, "AudioCodes"), "*-modified.ini");
                    }
                    // Log files are cleared in every mode. An exception in any earlier step skips
                    // the remaining steps without notice, because the outer catch is empty.
                    del_files_in_dir(fsu.cfg_fsp_log_path, "*.*");
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Deletes the files in path that match search; a missing directory is ignored, and a
        /// delete error ends the loop at that file.
        /// </summary>
        void del_files_in_dir(string path, string search)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (string file in Directory.GetFiles(path, search))
                        File.Delete(file);
                }
            }
            catch { }
        }
        /// <summary>
        /// Deletes the named subtree under the HKLM root from get_HKLM_reg_root; a missing key or
        /// an access error is ignored.
        /// </summary>
        void del_hklm_sub_tree(string path)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(
                    FAXSVC_UTILS.get_HKLM_reg_root() + "\\" + path);
            }
            catch { }
        }
    }
}
