/*
 * Installs, removes and queries a fax service provider with the Windows fax service, and also
 * starts and stops services, adds and removes firewall program exceptions, launches the fax client
 * and shows the telephony Locations dialog. The constructor reads a settings XML file (named by
 * Global.xml, or a default name), probes the OS version, edition and WOW64 state, and stores
 * everything in readonly cfg_ fields that later calls only read. install_fsp and uninstall_fsp
 * close the fax client, pick an FSP_SETUP subclass for the OS generation, let it register or
 * unregister the provider and its per-device registry keys, and then set the fax service start
 * type. Registry access goes through UNIREG, whose hive view follows cfg_wow64_process. Static
 * members lazily cache registry roots read from a resource XML and the product key found under
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Runtime.InteropServices;
using System.IO;
using System.ServiceProcess;

using System.Text;

using Microsoft.Win32;

namespace TalriVia
{
    /// <summary>
    /// Holds the install-time settings of one provider instance; every instance method reads the
    /// readonly fields the constructor fills, so a new instance is needed to pick up edited
    /// settings.
    /// </summary>
    public class FAXSVC_UTILS
    {
        /// <summary>
        /// Values of OSVERSIONINFOEX.wProductType, compared in the constructor and in
        /// validate_server_with_trial_key.
        /// </summary>
        private const int VER_NT_WORKSTATION = 1;
        private const int VER_NT_DOMAIN_CONTROLLER = 2;
        private const int VER_NT_SERVER = 3;

        /// <summary>
        /// Bit flags tested against OSVERSIONINFOEX.wSuiteMask when the constructor sets the device
        /// limit for server editions.
        /// </summary>
        private const int VER_SUITE_SMALLBUSINESS = 1;
        private const int VER_SUITE_ENTERPRISE = 2;
        private const int VER_SUITE_TERMINAL = 16;
        private const int VER_SUITE_DATACENTER = 128;
        private const int VER_SUITE_SINGLEUSERTS = 256;
        private const int VER_SUITE_PERSONAL = 512;
        private const int VER_SUITE_BLADE = 1024;

        /// <summary>
        /// Parsed settings document; every FSPInstall attribute read by the constructor goes
        /// through it.
        /// </summary>
        public readonly CONFIG cfg;
        /// <summary>
        /// Full path of the provider DLL that is registered with the fax service; the Win64 file
        /// name is used only when cfg_wow64_process is true.
        /// </summary>
        public readonly string cfg_fsp_dll_filename;
        /// <summary>
        /// Identifies the provider at registration, is written as the GUID value of each device,
        /// and is matched case-insensitively when checking or removing installs.
        /// </summary>
        public readonly string cfg_provider_clsid;
        /// <summary>
        /// On XP and later, each device's settings live in a subkey of the device key with this
        /// name; on older systems they sit in the device key itself.
        /// </summary>
        public readonly string cfg_device_clsid;

        public readonly string cfg_provider_name;
        public readonly string cfg_telephony_provider_name;

        /// <summary>
        /// The three OS flags are set once in the constructor and select the FSP_SETUP subclass,
        /// registry layouts, client program and firewall behaviour.
        /// </summary>
        public readonly bool cfg_Vista_or_above;
        public readonly bool cfg_XP_or_above;
        public readonly bool cfg_server_os;
        public readonly bool cfg_wow64_process;
        /// <summary>
        /// Full path of the settings XML; fax_driver_firewall also derives the driver executable
        /// path from it by swapping the extension.
        /// </summary>
        public readonly string cfg_fsp_xml_filename;
        public readonly string cfg_fsp_log_path;
        public readonly string cfg_fsp_log_name;
        /// <summary>
        /// Prefix for device names; device i is named this prefix followed by i - 1, so the first
        /// device ends in 0.
        /// </summary>
        public readonly string cfg_fsp_virtual_dev_name_base;
        public readonly string cfg_msfax_client_exe;
        public readonly string cfg_msfax_client_args;

        public readonly string cfg_msfax_service_name;
        public readonly string cfg_msfax_client_friendly_name;
        public readonly string cfg_msfax_def_CSID;
        public readonly string cfg_msfax_def_TSID;
        /// <summary>
        /// Flags value written into every device key, parsed from the DefFlags attribute with "7"
        /// as default.
        /// </summary>
        public readonly int cfg_msfax_def_Flags;

        /// <summary>
        /// A nonzero value makes install_fsp probe COM class creation before registering; defaults
        /// to 1.
        /// </summary>
        public readonly int cfg_fsp_check;
        /// <summary>
        /// Upper bound that install_fsp clamps its device count to, derived from the OS product
        /// type and suite mask.
        /// </summary>
        public readonly int cfg_msfax_max_devices;

        public readonly string cfg_fax_driver_friendly_name;

        /// <summary>
        /// Reports whether a process runs under WOW64; get_wow64_process calls it only from a
        /// 32-bit process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "IsWow64Process", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        [PreserveSig]
        private static extern bool IsWow64Process([In] IntPtr process, [Out] out bool wow64_process);

        public FAXSVC_UTILS(string source_dir)
        {
            // Global.xml is optional; when present its FSPXmlFile element names the settings file,
            // and a malformed Global.xml makes Load throw out of the constructor.
            string fxcfg = Path.Combine(source_dir, "Global.xml");
            if (!File.Exists(fxcfg)) fxcfg = null;
            else
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fxcfg);
                fxcfg = XmlDoc.GetElementText(doc.DocumentElement, "FSPXmlFile");
            }
            // A missing Global.xml or an empty or absent FSPXmlFile element falls back to the
            // default name; since Path.Combine returns a rooted second argument unchanged, an
            // absolute name in FSPXmlFile replaces source_dir.
            if (string.IsNullOrEmpty(fxcfg)) fxcfg = "NSDesktopService.xml";
            this.cfg_fsp_xml_filename = Path.Combine(source_dir, fxcfg);
            // CONFIG loads the file at once, so a missing or malformed settings file throws here
            // and no instance is created.
            this.cfg = new CONFIG(this.cfg_fsp_xml_filename);
            // Any failure of the probe is swallowed and leaves the flag false, which selects the
            // Win32 DLL name and the 32-bit registry view.
            try { this.cfg_wow64_process = this.get_wow64_process(); }
            catch { }

            this.cfg_fsp_dll_filename = Path.Combine(source_dir, this.cfg_wow64_process ? "NSFaxServiceProviderWin64.dll" : "NSFaxServiceProviderWin32.dll");
            this.cfg_provider_clsid = "{EDA39685-1322-45D2-9AD1-D7F3F553EA7C}";
            this.cfg_device_clsid = "{F10A5326-0261-4715-B367-2970427BBD99}";

            // Goes through get_attr_int, so a non-numeric FSPCheck falls back to 1 instead of
            // throwing.
            this.cfg_fsp_check = this.cfg.get_fspi_attr_int("FSPCheck", 1);
            this.cfg_provider_name = this.cfg.get_fspi_attr_text("FSPName", "NET SatisFAXtion Desktop");
            this.cfg_telephony_provider_name = this.cfg.get_fspi_attr_text("TSPName", string.Empty);
            this.cfg_msfax_service_name = this.cfg.get_fspi_attr_text("MSFaxServiceName", "Fax");
            this.cfg_msfax_def_CSID = this.cfg.get_fspi_attr_text("DefCSID", "Fax");
            this.cfg_msfax_def_TSID = this.cfg.get_fspi_attr_text("DefTSID", "Fax");
            this.cfg_fax_driver_friendly_name = this.cfg.get_fspi_attr_text("DriverName", "Fax over IP Driver");

            // Parsed with int.Parse directly, so a non-numeric DefFlags attribute throws out of
            // the constructor.
            this.cfg_msfax_def_Flags = int.Parse(this.cfg.get_fspi_attr_text("DefFlags", "7"));

            Version os_version = Environment.OSVersion.Version;
            // Both defaults hold for Vista and XP; only the pre-XP branch below clears the XP flag
            // and the arguments.
            this.cfg_XP_or_above = true;
            this.cfg_msfax_client_args = "/new";
            // The assignment inside the condition sets cfg_Vista_or_above as a side effect; any
            // major version of 6 or more, such as 6.1 or 10.0, takes this branch and leaves
            // cfg_XP_or_above true.
            if 
                (this.cfg_Vista_or_above = (os_version.Major >= 6))
            {
                this.cfg_msfax_client_exe = "WFS.exe";
                this.cfg_msfax_client_friendly_name = "Microsoft Windows Fax and Scan";
            }
            else if ((this.cfg_XP_or_above = (os_version.Major >= 5 && os_version.Minor >= 1)))
            {
                this.cfg_msfax_client_exe = "FxsClnt.exe";
                this.cfg_msfax_client_friendly_name = "Microsoft Fax Console";
            }
            else
            {
                // Pre-XP systems launch the Send Fax Wizard program with no arguments.
                this.cfg_XP_or_above = false;
                this.cfg_msfax_client_exe = "faxsend.exe";
                this.cfg_msfax_client_args = string.Empty;
                this.cfg_msfax_client_friendly_name = "Microsoft Send Fax Wizard";
            }

            // dwOSVersionInfoSize must hold the struct size before the call so the API fills the
            // extended fields; if the call fails wProductType stays 0, which is not
            // VER_NT_WORKSTATION, and the machine is handled as a server.
            OSVERSIONINFOEX os_info = new OSVERSIONINFOEX();
            os_info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref os_info);
            // A workstation allows one device regardless of edition.
            if (os_info.wProductType == VER_NT_WORKSTATION)
            {
                this.cfg_server_os = false;
                this.cfg_msfax_max_devices = 1;
            }
            else
            {
                this.cfg_server_os = true;
                if (this.cfg_XP_or_above)
                {
                    // XP-generation or later servers get 10000 devices with the Enterprise or
                    // Datacenter bit, 1 with the Blade bit and 4 otherwise; for example a server
                    // whose mask has none of these bits gets 4, and pre-XP servers get 2.
                    if ((os_info.wSuiteMask & VER_SUITE_ENTERPRISE) != 0 || (os_info.wSuiteMask & VER_SUITE_DATACENTER) != 0)
                        this.cfg_msfax_max_devices = 10000;
                    else if ((os_info.wSuiteMask & VER_SUITE_BLADE) != 0)
                        this.cfg_msfax_max_devices = 1;
                    else
                        this.cfg_msfax_max_devices = 4;
                }
                else
                    this.cfg_msfax_max_devices = 2;
            }

            // The FaxServiceProvider element under the root is optional; without it all three log
            // and device-name settings take the defaults below.
            if (this.cfg.fsp_node != null)
            {
                try
                {
                    // An empty LogPath is ignored, and any exception while resolving it is
                    // swallowed, leaving the path null so the default under source_dir applies.
                    string fsp_log_path = XmlDoc.GetElementText(this.cfg.fsp_node, "LogPath");
                    if (!string.IsNullOrEmpty(fsp_log_path))
                        Utils.get_SpecialFolder_path(fsp_log_path, out this.cfg_fsp_log_path);
                }
                catch { }
                this.cfg_fsp_log_name = XmlDoc.GetElementText(this.cfg.fsp_node, "LogName");
                this.cfg_fsp_virtual_dev_name_base = XmlDoc.GetElementText(this.cfg.fsp_node, "VirtualDeviceName");
            }
            // Any value the XML did not supply is filled here, so these three fields are non-null
            // after construction.
            if (this.cfg_fsp_log_path == null)
                this.cfg_fsp_log_path = Path.Combine(source_dir, "Logs");
            if (this.cfg_fsp_log_name == null)
                this.cfg_fsp_log_name = "NSFaxServiceProvider";
            if (this.cfg_fsp_virtual_dev_name_base == null)
                this.cfg_fsp_virtual_dev_name_base = "Virtual Fax Device #";
        }

        /// <summary>
        /// Only a process with 4-byte pointers asks the OS; a 64-bit process returns false without
        /// calling IsWow64Process.
        /// </summary>
        public bool get_wow64_process()
        {
            bool wow64_process = false;
            if (UIntPtr.Size == 4)
                IsWow64Process(Process.GetCurrentProcess().Handle, out wow64_process);
            return wow64_process;
        }

        #region FSP installation Config file class
        /// <summary>
        /// Wraps one XmlDocument: attribute reads look up an element by XPath, by default the
        /// FSPInstall element, while element text reads and writes are relative to cfg_node or,
        /// when that is null, the document root.
        /// </summary>
        public class CONFIG
        {
            public const string fsp_install_node_name = "FSPInstall";
            public const string fsp_node_name = "FaxServiceProvider";
            /// <summary>
            /// Optional base node for relative XPath queries; when null, get_cfg_node falls back to
            /// the document element.
            /// </summary>
            public XmlNode cfg_node;
            /// <summary>
            /// Captured once in the constructor, so calling load later does not refresh it.
            /// </summary>
            public readonly XmlNode fsp_node;
            public string config_filename;
            /// <summary>
            /// When true, set_text with an empty string deletes the addressed node instead of
            /// writing empty text.
            /// </summary>
            public bool delete_node_for_empty_strings;

            /// <summary>
            /// Loads first because fsp_node is selected from the freshly loaded root.
            /// </summary>
            public CONFIG(string config_filename)
            {
                this.load(config_filename);
                this.fsp_node = this.doc_node.SelectSingleNode(fsp_node_name);
            }
            /// <summary>
            /// Replaces the whole document and remembers the file name that save writes back to.
            /// </summary>
            public void load(string config_filename)
            {
                this.config_filename = config_filename;
                this.xml_doc = new System.Xml.XmlDocument();
                this.xml_doc.Load(config_filename);
            }
            private XmlNode get_cfg_node()
            {
                if (this.cfg_node != null) return this.cfg_node;
                return this.xml_doc.DocumentElement;
            }
            public System.Xml.XmlNode doc_node
            {
                get { return this.xml_doc.DocumentElement; }
            }
            /// <summary>
            /// Reads an attribute of the FSPInstall element, returning default_value when the
            /// element or attribute is missing.
            /// </summary>
            public string get_fspi_attr_text(string value_name, string default_value)
            {
                return this.get_attr_text(fsp_install_node_name, value_name, default_value);
            }
            /// <summary>
            /// Returns default_value when the node is missing, has no attributes or lacks the named
            /// one; an attribute that is present but empty returns an empty string, not the
            /// default.
            /// </summary>
            public string get_attr_text(string xpath, string value_name, string default_value)
            {
                System.Xml.XmlNode node = this.get_cfg_node().SelectSingleNode(xpath);
                if (node != null)
                {
                    System.Xml.XmlAttributeCollection attr_cltn = node.Attributes;
                    if (attr_cltn != null && attr_cltn.Count > 0)
                    {
                        System.Xml.XmlAttribute attr = attr_cltn[value_name];
                        if (attr != null)
                            return attr.Value;
                    }
                }
                return default_value;
            }
            public int get_fspi_attr_int(string value_name, int default_value)
            {
                return this.get_attr_int(fsp_install_node_name, value_name, default_value);
            }
            /// <summary>
            /// The default is passed down as text so a missing attribute parses back to itself, and
            /// a non-numeric value such as "abc" throws inside the try and also keeps the default.
            /// </summary>
            public int get_attr_int(string xpath, string value_name, int default_value)
            {
                try
                {
                    default_value = int.Parse(this.get_attr_text(xpath, value_name, default_value.ToString()));
                }
                catch { }
                return default_value;
            }
            public bool get_fspi_attr_bool(string value_name, bool default_value)
            {
                return this.get_attr_bool(fsp_install_node_name, value_name, default_value);
            }
            /// <summary>
            /// True when the text starts with '1' or equals "True" ignoring case, so "1", "10" and
            /// "true" give true and "yes" gives false; a missing attribute yields default_value's
            /// own text and thus itself, and an empty attribute makes str[0] throw, which keeps the
            /// default.
            /// </summary>
            public bool get_attr_bool(string xpath, string value_name, bool default_value)
            {
                try
                {
                    string str = this.get_attr_text(xpath, value_name, default_value.ToString());
                    default_value = (str[0] == '1' || string.Compare(str, bool.TrueString, true) == 0);
                }
                catch { }
                return default_value;
            }
            /// <summary>
            /// Writes to the path of the last load, overwriting that file.
            /// </summary>
            public void save()
            {
                this.xml_doc.Save(this.config_filename);
            }
            public string get_text(string xpath)
            {
                return this.get_text(xpath, string.Empty);
            }
            /// <summary>
            /// A null result from the element lookup maps to default_value; the one-argument
            /// overload uses an empty string.
            /// </summary>
            public string get_text(string xpath, string default_value)
            {
                string t;
                t = XmlDoc.GetElementText(this.get_cfg_node(), xpath);
                return t == null ? default_value : t;
            }

            public int get_int(string xpath, int default_value)
            {
                return XmlDoc.GetElementInt(this.get_cfg_node(), xpath, default_value);
            }
            /// <summary>
            /// Deletion happens only when the flag is set and the value is empty; otherwise the
            /// element is written, and with the flag set a null value_str throws on Length.
            /// </summary>
            public void set_text(string xpath, string value_str)
            {
                if (this.delete_node_for_empty_strings && value_str.Length == 0)   // remove an empty path
                {
                    // Only the first node matching the XPath is removed.
                    XmlNode node = get_cfg_node().SelectSingleNode(xpath);
                    if (node != null)
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }
                else
                {
                    // add the new path
                    XmlDoc.SetElementText(this.get_cfg_node(), xpath, value_str);
                }
            }
            /// <summary>
            /// Document shared by every read, write and save of this instance; load replaces it.
            /// </summary>
            private System.Xml.XmlDocument xml_doc;
        }
        #endregion

        #region FSP Setup interfaces and OS implementations
        /// <summary>
        /// Per-OS registration strategy: subclasses implement the register, unregister and query
        /// steps, and call the shared device-key helpers afterwards.
        /// </summary>
        private abstract class FSP_SETUP
        {
            public abstract void register_fsp(int device_count);
            public abstract void unregister_fsp();
            public abstract bool is_fsp_installed();
            protected FAXSVC_UTILS fsu;
            public FSP_SETUP(FAXSVC_UTILS fsu)
            {
                this.fsu = fsu;
            }

            /// <summary>
            /// Parent key of the fax service's device entries; get_dev_num_reg_path appends a
            /// zero-padded device number to it.
            /// </summary>
            string msfax_dev_path = "Software\\Microsoft\\Fax\\Devices";
            /// <summary>
            /// Writes registry keys for devices 1 to device_count; with expand true existing device
            /// keys are left as they are, and on pre-XP systems every fax device key also receives
            /// a renumbered Priority value.
            /// </summary>
            public void init_fsp_devices(UNIREG reg, int device_count, bool expand)
            {
                UNIREGKEY sub_key;
                string dev_root = string.Empty;
                int priority_value = 1;
                List<string> dev_paths = null;
                // Pre-XP devices need a routing store directory and a list of this provider's key
                // names for the priority pass at the end.
                if (!this.fsu.cfg_XP_or_above)
                {
                    dev_paths = new List<string>();
                    try
                    {
                        // Reads the fax setup's store directory; any failure, such as a missing
                        // key, is swallowed and leaves dev_root empty.
                        using (UNIREGKEY key = reg.LocalMachine.OpenSubKey("Software\\Microsoft\\Fax\\Setup\\Original Setup Data"))
                        {
                            dev_root = key.GetValue("Store Directory", string.Empty).ToString();
                            key.Close();
                        }

                    }
                    catch { }
                    // Without a stored directory the folder under the user's Personal folder is
                    // used and created, ignoring creation failures.
                    if (dev_root == string.Empty)
                    {
                        dev_root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"My Faxes\Received Faxes");
                        // MyDocuments = Personal
                        try
                        {
                            Directory.CreateDirectory(dev_root);
                        }
                        catch { }
                    }
                }
                // Device numbers start at 1, matching the Permanent Lineid value written below.
                for (int i = 1; i <= device_count; i++)
                {
                    string dev_key_path = this.get_dev_num_reg_path(i);
                    // Records the uppercased key leaf, for example "00000001" for device 1 pre-XP,
                    // so the final pass can skip this provider's own keys.
                    if (dev_paths != null) dev_paths.Add(dev_key_path.Substring(dev_key_path.LastIndexOf('\\') + 1).ToUpper());
                    // With expand, an existing device key is not rewritten; on XP and later it is
                    // skipped outright, while pre-XP it still takes the next Priority so numbering
                    // stays contiguous.
                    if (expand)
                    {
                        // don't overwrite existing devices
                        if ((sub_key = reg.LocalMachine.OpenSubKey(dev_key_path, false)) != null)
                        {
                            sub_key.Close();
                            if (fsu.cfg_XP_or_above) continue;

                            // WinNT will still need to do the priority sync
                            set_Priority_increment(reg.LocalMachine, dev_key_path, ref priority_value);
                            continue;
                        }
                    }
                    // CreateSubKey also opens an existing key, so with expand false an existing
                    // device's values are overwritten.
                    if ((sub_key = reg.LocalMachine.CreateSubKey(dev_key_path)) != null)
                    {
                        try
                        {
                            sub_key.SetValue("Permanent Lineid", i);
                            // On XP and later the settings go into the device CLSID subkey; pre-XP
                            // they go into the device key itself.
                            UNIREGKEY uuid_UNIREGKEY = this.fsu.cfg_XP_or_above ? sub_key.CreateSubKey(this.fsu.cfg_device_clsid) : sub_key;
                            if (uuid_UNIREGKEY != null)
                            {
                                try
                                {
                                    uuid_UNIREGKEY.SetValue("Flags", this.fsu.cfg_msfax_def_Flags);
                                    uuid_UNIREGKEY.SetValue("Rings", 1);
                                    // Device 1 is named with suffix 0, device 2 with suffix 1, and
                                    // so on.
                                    uuid_UNIREGKEY.SetValue("Device Name", this.fsu.cfg_fsp_virtual_dev_name_base + (i - 1).ToString());
                                    uuid_UNIREGKEY.SetValue("GUID", this.fsu.cfg_provider_clsid);
                                    uuid_UNIREGKEY.SetValue("CSID", this.fsu.cfg_msfax_def_CSID);
                                    uuid_UNIREGKEY.SetValue("TSID", this.fsu.cfg_msfax_def_TSID);

                                    // A one-byte zero binary value.
                                    byte[] untouched_reserved_value = new byte[1];
                                    uuid_UNIREGKEY.SetValue("LastDetected", untouched_reserved_value);
                                    // XP and later also take a TAPI line id equal to the device
                                    // number; older systems instead get a Priority and a Routing
                                    // subkey.
                                    if (this.fsu.cfg_XP_or_above)
                                    {
                                        uuid_UNIREGKEY.SetValue("TAPI Permanent Lineid", i);
                                        uuid_UNIREGKEY.SetValue("Description", string.Empty);
                                    }
                                    else
                                    {
                                        // Priorities count up across created devices; three new
                                        // devices get 1, 2 and 3, and the first foreign device in
                                        // the final pass then gets 4.
                                        uuid_UNIREGKEY.SetValue("Priority", priority_value++);
                                        // for early Windows OSes that require the root dev path yet
                                        UNIREGKEY routing_UNIREGKEY = uuid_UNIREGKEY.CreateSubKey("Routing");
                                        try
                                        {
                                            // Routing values point received faxes at dev_root, the
                                            // store directory found above.
                                            routing_UNIREGKEY.SetValue("Mask", 2);
                                            routing_UNIREGKEY.SetValue("Printer", string.Empty);
                                            routing_UNIREGKEY.SetValue("Profile Name", string.Empty);
                                            routing_UNIREGKEY.SetValue("Store Directory", dev_root);
                                            routing_UNIREGKEY.Close();
                                        }
                                        finally
                                        {
                                            if (routing_UNIREGKEY != null)
                                            {
                                                routing_UNIREGKEY.Dispose();
                                            }
                                        }
                                    }


                                }
                                catch { }
                                // Pre-XP the settings key is sub_key itself, which is closed after
                                // the outer try, so only the separate XP subkey is closed here.
                                if (this.fsu.cfg_XP_or_above)
                                    uuid_UNIREGKEY.Close();
                            }
                        }
                        catch { }
                        sub_key.Close();
                    }
                }
                // ensure other fax device priorities are incremented properly
                if (dev_paths != null)
                {
                    // Pre-XP only: every device key under the Devices path that does not belong to
                    // this provider gets the next priority after this provider's devices.
                    if ((sub_key = reg.LocalMachine.OpenSubKey(msfax_dev_path, false)) != null)
                    {
                        foreach (string part_name in sub_key.GetGetSubKeyNames())
                        {
                            if (!dev_paths.Contains(part_name.ToUpper()))
                                set_Priority_increment(sub_key, part_name, ref priority_value);
                        }
                        sub_key.Close();
                    }
                }
            }

            /// <summary>
            /// Opens the key writable and assigns the counter, then advances it; a missing key
            /// leaves the counter unchanged.
            /// </summary>
            private void set_Priority_increment(UNIREGKEY key, string path, ref int win2k_Priority)
            {
                UNIREGKEY xp_UNIREGKEY = key.OpenSubKey(path, true);
                if (xp_UNIREGKEY != null)
                {
                    xp_UNIREGKEY.SetValue("Priority", win2k_Priority++);
                    xp_UNIREGKEY.Close();
                }
            }
             
            
            /// <summary>
            /// Creates the device keys without expand, overwriting existing values, and on
            /// workstations writes per-user notification settings for the current user.
            /// </summary>
            protected void common_post_register_fsp(int device_count)
            {
                UNIREG reg = this.fsu.get_UNIREG();

                this.init_fsp_devices(reg, device_count, false);

                if (!this.fsu.cfg_server_os)
                {
                    UNIREGKEY user_info = reg.CurrentUser.CreateSubKey(@"Software\Microsoft\Fax\UserInfo");
                    if (user_info != null)
                    {
                        try
                        {

                            // XP and later use six separate monitor and notify values; older
                            // systems have one VisualNotification switch.
                            if (this.fsu.cfg_XP_or_above)
                            {
                                // enable notifications!!
                                user_info.SetValue("DeviceToMonitor", 1);
                                user_info.SetValue("MonitorOnReceive", 1);
                                user_info.SetValue("MonitorOnSend", 1);
                                user_info.SetValue("NotifyIncomingCompletion", 1);
                                user_info.SetValue("NotifyOutgoingCompletion", 1);
                                user_info.SetValue("NotifyProgress", 1);
                            }
                            else
                            {
                                user_info.SetValue("VisualNotification", 1);
                            }
                        }
                        catch { }
                        user_info.Close();
                    }
                }
            }

            /// <summary>
            /// Walks device numbers from 1 upward and stops at the first number whose settings key
            /// does not open, so a gap ends the scan; a device key tree is deleted only when its
            /// GUID value equals the provider CLSID ignoring case, so devices 1 and 2 of this
            /// provider with 3 missing stop the walk at 3.
            /// </summary>
            protected void common_post_unregister_fsp()
            {
                UNIREG reg = this.fsu.get_UNIREG();
                UNIREGKEY device_info_UNIREGKEY;
                for (int i = 1; i <= 1000; i++)
                {
                    try
                    {
                        string device_key_path = this.get_dev_num_reg_path(i);
                        // On XP and later the GUID value lives in the CLSID subkey, but the whole
                        // numbered device key is what gets deleted.
                        string maybe_fsp_key_path = this.fsu.cfg_XP_or_above
                            ? device_key_path + "\\" + this.fsu.cfg_device_clsid
                            : device_key_path;

                        if ((device_info_UNIREGKEY = reg.LocalMachine.OpenSubKey(maybe_fsp_key_path)) == null) break;

                        if (string.Compare(device_info_UNIREGKEY.GetValue("GUID", string.Empty).ToString(), this.fsu.cfg_provider_clsid, true) != 0)
                        {
                            // A foreign device clears the path so it is skipped while the scan
                            // continues to the next number.
                            device_key_path = null;
                        }
                        device_info_UNIREGKEY.Close();
                        if (device_key_path != null)
                            reg.LocalMachine.DeleteSubKeyTree(device_key_path);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// XP and later use 10-digit numbers and older systems 8, so device 3 maps to
            /// Devices\0000000003 on XP and Devices\00000003 before it.
            /// </summary>
            private string get_dev_num_reg_path(int device_num)
            {
                string numeric_format = (this.fsu.cfg_XP_or_above ? "D10" : "D8");
                return this.msfax_dev_path + "\\" + device_num.ToString(numeric_format);
            }
        }
        /// <summary>
        /// Pre-XP strategy that registers the provider through the winfax.dll export and finds
        /// installs through the Device Providers registry key.
        /// </summary>
        private class FSP_SETUP_W2K : FSP_SETUP
        {
            [DllImport("winfax.dll", EntryPoint = "FaxRegisterServiceProviderW", CallingConvention = CallingConvention.Winapi, SetLastError = true, CharSet = CharSet.Unicode)]
            [return: MarshalAs(UnmanagedType.Bool)]
            [PreserveSig]
            private static extern bool FaxRegisterServiceProviderW(
                [MarshalAs(UnmanagedType.LPWStr)] string DeviceProvider,
                [MarshalAs(UnmanagedType.LPWStr)] string FriendlyName,
                [MarshalAs(UnmanagedType.LPWStr)] string ImageName,
                [MarshalAs(UnmanagedType.LPWStr)] string TspName
            );

            public FSP_SETUP_W2K(FAXSVC_UTILS fsu)
                : base(fsu)
            {
            }
            public override void register_fsp(int device_count)
            {
                // Stops the fax service and waits up to 10 seconds before registering; the
                // returned exception is not used.
                this.fsu.stop_service(this.fsu.cfg_msfax_service_name, 10);

                FaxRegisterServiceProviderW(this.fsu.cfg_provider_clsid, this.fsu.cfg_provider_name, this.fsu.cfg_fsp_dll_filename, this.fsu.cfg_telephony_provider_name);
                try
                {
                    // A Fax.cpk file in the System folder is renamed to Fax.cpl; any failure, such
                    // as an existing .cpl file, is swallowed.
                    string fax_cpk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Fax.cpk");
                    if (File.Exists(fax_cpk)) File.Move(fax_cpk, Path.ChangeExtension(fax_cpk, ".cpl"));
                }
                catch { }

                this.common_post_register_fsp(device_count);
            }

            /// <summary>
            /// Deletes the provider's key under Device Providers, ignoring failures, then removes
            /// this provider's device keys.
            /// </summary>
            public override void unregister_fsp()
            {
                UNIREG unireg = this.fsu.get_UNIREG();

                this.fsu.stop_service(this.fsu.cfg_msfax_service_name, 10);

                try { unireg.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Fax\Device Providers\" + this.fsu.cfg_provider_clsid); }
                catch { }
                this.common_post_unregister_fsp();
            }
            /// <summary>
            /// Counts as installed only when the provider key exists with a non-empty ImageName;
            /// any failure returns false.
            /// </summary>
            public override bool is_fsp_installed()
            {
                bool isInstalled = false;
                try
                {
                    UNIREG unireg = this.fsu.get_UNIREG();
                    UNIREGKEY sub_key = unireg.LocalMachine.OpenSubKey(@"Software\Microsoft\Fax\Device Providers\" + this.fsu.cfg_provider_clsid);
                    if (sub_key != null)
                    {
                        if (sub_key.GetValue("ImageName", string.Empty).ToString() != string.Empty)
                            isInstalled = true;
                        sub_key.Close();
                    }
                }
                catch { }
                return isInstalled;
            }

        }

        /// <summary>
        /// XP-generation strategy that registers, unregisters and lists providers through a
        /// FaxServer connected to the local server, named by the empty string.
        /// </summary>
        private class FSP_SETUP_XP : FSP_SETUP
        {
            public FSP_SETUP_XP(FAXSVC_UTILS fsu)
                : base(fsu)
            {
            }

            public override void register_fsp(int device_count)
            {
                // Provider API version passed at registration.
                const int FSPI_API_VERSION_1 = 0x00010000;

                FAXCOMEXLib.FaxServer fax_server = null;
                try
                {
                    fax_server = new FAXCOMEXLib.FaxServerClass();
                    fax_server.Connect(string.Empty);

                    // Exceptions from Connect or RegisterDeviceProvider propagate after the
                    // finally block, so the service stop and device keys below are skipped.
                    fax_server.RegisterDeviceProvider(
                        this.fsu.cfg_provider_clsid,
                        this.fsu.cfg_provider_name,
                        this.fsu.cfg_fsp_dll_filename,
                        this.fsu.cfg_telephony_provider_name,
                        FSPI_API_VERSION_1
                    );
                    fax_server.Disconnect();
                }
                finally
                {
                    // A FaxServer that is no COM object (the stand-in off Windows) has nothing to release.
                    if (fax_server != null && Marshal.IsComObject(fax_server))
                    {
                        Marshal.ReleaseComObject(fax_server);
                    }
                }

                // Here the fax service is stopped after registration, whereas the W2K strategy
                // stops it before.
                this.fsu.stop_service(this.fsu.cfg_msfax_service_name, 10);

                this.common_post_register_fsp(device_count);
            }

            /// <summary>
            /// Errors from the FaxServer calls are only traced, so the service stop and device key
            /// cleanup run even when unregistration fails.
            /// </summary>
            public override void unregister_fsp()
            {
                FAXCOMEXLib.FaxServer fax_server = null;
                try
                {
                    fax_server = new FAXCOMEXLib.FaxServerClass();
                    fax_server.Connect(string.Empty);
                    fax_server.UnregisterDeviceProvider(this.fsu.cfg_provider_clsid);
                    fax_server.Disconnect();
                }
                catch (Exception fx) { Trace.WriteLine(fx.ToString()); }
                finally
                {
                    if (fax_server != null && Marshal.IsComObject(fax_server))
                    {
                        Marshal.ReleaseComObject(fax_server);
                    }
                }

                this.fsu.stop_service(this.fsu.cfg_msfax_service_name, 10);

                this.common_post_unregister_fsp();
            }


            /// <summary>
            /// Matches provider UniqueName against the CLSID ignoring case and stops at the first
            /// hit; unlike the W2K version, connection errors propagate to the caller instead of
            /// returning false.
            /// </summary>
            public override bool is_fsp_installed()
            {
                bool isInstalled = false;
                FAXCOMEXLib.FaxServer fax_server = null;
                try
                {
                    fax_server = new FAXCOMEXLib.FaxServerClass();
                    fax_server.Connect(string.Empty);
                    foreach (FAXCOMEXLib.FaxDeviceProvider device_provider in fax_server.GetDeviceProviders())
                    {
                        if (string.Compare(device_provider.UniqueName, this.fsu.cfg_provider_clsid, true) == 0)
                        {
                            isInstalled = true;
                            break;
                        }
                    }

                    fax_server.Disconnect();
                }
                finally
                {
                    if (fax_server != null && Marshal.IsComObject(fax_server))
                    {
                        Marshal.ReleaseComObject(fax_server);
                    }
                }
                return isInstalled;
            }
        }
        /// <summary>
        /// Vista and later strategy: the XP registration plus a per-user fax account named after
        /// the machine.
        /// </summary>
        private class FSP_SETUP_VISTA : FSP_SETUP_XP
        {
            public FSP_SETUP_VISTA(FAXSVC_UTILS fsu)
                : base(fsu)
            {
            }
            
            /// <summary>
            /// The base runs first, so if it throws the account keys are not written.
            /// </summary>
            public override void register_fsp(int device_count)
            {
                base.register_fsp(device_count);
                UNIREG unireg = this.fsu.get_UNIREG();
                UNIREGKEY sub_key = unireg.CurrentUser.CreateSubKey(@"Software\Microsoft\Fax\FaxAccounts");
                if (sub_key != null)
                {
                    try
                    {
                        // Makes the machine-named account the default and gives it the provider
                        // name as its display name.
                        sub_key.SetValue("DefaultAccount", System.Environment.MachineName);
                        UNIREGKEY account_key = sub_key.CreateSubKey(System.Environment.MachineName);
                        if (account_key != null)
                        {
                            using (account_key)
                            {
                                account_key.SetValue("FaxAccountName", this.fsu.cfg_provider_name);
                            }
                            account_key.Close();
                        }
                    }
                    catch { }
                    sub_key.Close();
                }
            }

            public override void unregister_fsp()
            {
                base.unregister_fsp();
                UNIREG unireg = this.fsu.get_UNIREG();
                // CreateSubKey is used so the key is opened or created before deleting; failures
                // in the deletes are swallowed.
                UNIREGKEY sub_key = unireg.CurrentUser.CreateSubKey(@"Software\Microsoft\Fax\FaxAccounts");
                if (sub_key != null)
                {
                    try
                    {
                        sub_key.DeleteValue("DefaultAccount");
                        sub_key.DeleteSubKey(System.Environment.MachineName);
                    }
                    catch { }
                    sub_key.Close();
                }
            }
            public override bool is_fsp_installed()
            {
                return base.is_fsp_installed();
            }
        }
        #endregion

        /// <summary>
        /// Builds a new strategy on each call, checking Vista first, then XP, otherwise W2K.
        /// </summary>
        private FSP_SETUP get_FSP_SETUP()
        {
            if (this.cfg_Vista_or_above)
                return new FSP_SETUP_VISTA(this);
            else if (this.cfg_XP_or_above)
                return new FSP_SETUP_XP(this);
            return new FSP_SETUP_W2K(this);
        }

        public void install_fsp()
        {
            this.install_fsp(1);
        }
        /// <summary>
        /// Clamps the requested count to 1..cfg_msfax_max_devices; 0 becomes 1, and 6 on a server
        /// limited to 4 becomes 4.
        /// </summary>
        public void install_fsp(int device_count)
        {
            if (device_count <= 0)
                device_count = 1;
            else if (device_count > this.cfg_msfax_max_devices)
                device_count = this.cfg_msfax_max_devices;

            // Running fax client windows are asked to close before registration starts.
            this.close_msfax_client();

            // When FSPCheck is nonzero and the process is not under WOW64, the COM class is
            // created in-process as a probe and discarded; any failure becomes one generic
            // exception that aborts the install.
            if (this.cfg_fsp_check != 0 && !this.cfg_wow64_process)
            {
                try
                {
                    object o = CoCreateInstance(
                        new System.Guid("{A90227FE-12C4-4529-B2E7-1759729EA341}"),
                        UIntPtr.Zero, 1, new System.Guid("{ACD4B3DC-D12C-4b57-B265-9181F91038B9}")
            );
                }
                catch { throw new System.Exception("The fax service provider control is either not registered, or not installed correctly."); }
            }

            // Registration also writes the device keys and, on workstations, the user notification
            // settings.
            this.get_FSP_SETUP().register_fsp(device_count);

            // Vista and later set the fax service to automatic start, older systems to demand
            // start; a failure is only traced.
            Win32SCManager sc_manager = new Win32SCManager();
            if (!sc_manager.cfg_service(this.cfg_msfax_service_name, 
                this.cfg_Vista_or_above ? Win32SCManager.START_TYPE.Automatic : Win32SCManager.START_TYPE.Demand))
            {
                Trace.WriteLine(sc_manager.m_last_error_str);
            }
        }

        /// <summary>
        /// Adds missing device keys up to device_count without overwriting existing ones; unlike
        /// install_fsp it does not clamp the count or touch the service.
        /// </summary>
        public void expand_fsp_device_count(int device_count)
        {
            this.get_FSP_SETUP().init_fsp_devices(this.get_UNIREG(), device_count, true);
        }
        public bool is_fsp_installed()
        {
            return this.get_FSP_SETUP().is_fsp_installed();
        }
        /// <summary>
        /// Unregisters, sets the fax service to demand start, then deletes log files whose names
        /// start with the log name, so a log name of "X" matches both "X.log" and "X_1.txt"; each
        /// delete failure is ignored.
        /// </summary>
        public void uninstall_fsp()
        {
            this.close_msfax_client();

            this.get_FSP_SETUP().unregister_fsp();

            Win32SCManager sc_manager = new Win32SCManager();
            if (!sc_manager.cfg_service(this.cfg_msfax_service_name, Win32SCManager.START_TYPE.Demand))
            {
                Trace.WriteLine(sc_manager.m_last_error_str);
            }

            if (Directory.Exists(this.cfg_fsp_log_path))
            {
                foreach (string log_filename in Directory.GetFiles(cfg_fsp_log_path, cfg_fsp_log_name + "*.*"))
                {
                    try { File.Delete(log_filename); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Creates a new UNIREG per call, using the 64-bit root under WOW64 and the 32-bit root
        /// otherwise.
        /// </summary>
        private UNIREG get_UNIREG()
        {
            return new UNIREG(this.cfg_wow64_process ? UNIREG.HIVE.ROOT_64 : UNIREG.HIVE.ROOT_32);
        }

        /// <summary>
        /// The firewall helpers return the error instead of throwing; null means success or a
        /// pre-XP system, where nothing is done.
        /// </summary>
        public System.Exception firewall_add_msfax_client_exception()
        {
            return this.msfax_client_firewall(true);
        }
        public System.Exception firewall_remove_msfax_client_exception()
        {
            return this.msfax_client_firewall(false);
        }
        private Exception msfax_client_firewall(bool add)
        {
            Exception ex = null;
            if (this.cfg_XP_or_above)
            {
                WINDOWS_FIREWALL_CONFIG wfc = null;
                try
                {
                    wfc = new WINDOWS_FIREWALL_CONFIG();
                    // A failed open records its error and clears wfc so close is not attempted.
                    if (!wfc.open())
                    {
                        ex = new System.Exception(wfc.last_error_str);
                        wfc = null;
                    }
                    else
                    {
                        // The client program is expected in the System folder.
                        string msfax_client_exe_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), this.cfg_msfax_client_exe);
                        if (add)
                        {
                            if (!wfc.add_allowed_program(msfax_client_exe_path, this.cfg_msfax_client_friendly_name))
                                ex = new System.Exception(wfc.last_error_str);
                        }
                        else if (!wfc.remove_allowed_program(msfax_client_exe_path, this.cfg_msfax_client_friendly_name))
                            ex = new System.Exception(wfc.last_error_str);
                    }
                }
                catch (Exception fx) { ex = fx; }
                if (wfc != null)
                {
                    try { wfc.close(); }
                    catch { }
                }
            }
            return ex;
        }

        public System.Exception firewall_add_fax_driver_exception()
        {
            return this.fax_driver_firewall(true);
        }
        public System.Exception firewall_remove_fax_driver_exception()
        {
            return this.fax_driver_firewall(false);
        }
        private Exception fax_driver_firewall(bool add)
        {
            Exception ex = null;
            if (this.cfg_XP_or_above)
            {
                WINDOWS_FIREWALL_CONFIG wfc = null;
                try
                {
                    wfc = new WINDOWS_FIREWALL_CONFIG();
                    if (!wfc.open())
                    {
                        ex = new System.Exception(wfc.last_error_str);
                        wfc = null;
                    }
                    else
                    {
                        // The driver executable sits next to the settings file with its extension
                        // swapped, so Dir\Name.xml gives Dir\Name.exe.
                        string instance_copy_fax_driver_exe = Path.ChangeExtension(this.cfg_fsp_xml_filename, ".exe");
                        if (add)
                        {
                            if (!wfc.add_allowed_program(instance_copy_fax_driver_exe, this.cfg_fax_driver_friendly_name))
                                ex = new System.Exception(wfc.last_error_str);
                        }
                        else if (!wfc.remove_allowed_program(instance_copy_fax_driver_exe, this.cfg_fax_driver_friendly_name))
                            ex = new System.Exception(wfc.last_error_str);
                    }
                }
                catch (Exception fx) { ex = fx; }
                if (wfc != null)
                {
                    try { wfc.close(); }
                    catch { }
                }
            }
            return ex;
        }

        /// <summary>
        /// Before Vista it can reset the fax wizard flags so the client shows its setup wizards,
        /// then it launches the client through the shell and returns without waiting for it to
        /// exit.
        /// </summary>
        public void run_msfax_client(bool user_wizard_first, bool device_wizard_first)
        {
            if (this.cfg_msfax_client_exe != string.Empty)
            {
                UNIREG reg = this.get_UNIREG();
                UNIREGKEY sub_key;
                string key_path,
                       key_value_name;

                if (!this.cfg_Vista_or_above)
                {
                    if (user_wizard_first)
                    {
                        sub_key = null;
                        try
                        {
                            if (this.cfg_XP_or_above)
                            {
                                // XP keeps the user wizard flag under Fax\Setup and earlier
                                // systems under Fax\UserInfo; 0 is written in both cases.
                                key_path = @"Software\Microsoft\Fax\Setup";
                                key_value_name = "CfgWzdrUserInfo";
                            }
                            else
                            {
                                key_path = @"Software\Microsoft\Fax\UserInfo";
                                key_value_name = "WizardInitialized";
                            }
                            if ((sub_key = reg.CurrentUser.CreateSubKey(key_path)) != null)
                                sub_key.SetValue(key_value_name, 0);
                        }
                        catch { }
                        if (sub_key != null)
                            sub_key.Close();
                    }
                    if (device_wizard_first)
                    {
                        sub_key = null;
                        try
                        {
                            if (this.cfg_XP_or_above)
                            {
                                // Only XP has a device wizard flag; earlier systems skip this
                                // step.
                                if ((sub_key = reg.LocalMachine.CreateSubKey(@"Software\Microsoft\Fax")) != null)
                                    sub_key.SetValue("CfgWzdrDevice", 0);
                            }
                        }
                        catch { }
                        if (sub_key != null)
                            sub_key.Close();
                    }
                }
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(
                    this.cfg_msfax_client_exe,
                    this.cfg_msfax_client_args
                );
                psi.UseShellExecute = true;
                // Under WOW64 the start runs inside a SUSPEND_WOW64_FS_REDIR scope, which is
                // disposed right after the process starts.
                if (!this.cfg_wow64_process)
                {
                    using (System.Diagnostics.Process.Start(psi)) { }
                }
                else
                {
                    using (new SUSPEND_WOW64_FS_REDIR())
                    {
                        using (System.Diagnostics.Process.Start(psi)) { }
                    }
                }
            }
        }

        /// <summary>
        /// Asks each process with the client's name to close its main window and sleeps one second
        /// per process; nothing is forced to exit, and errors are swallowed.
        /// </summary>
        public void close_msfax_client()
        {
            if (this.cfg_msfax_client_exe != string.Empty)
            {
                try
                {
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(this.cfg_msfax_client_exe)))
                    {
                        p.CloseMainWindow();
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch { }
            }
        }

        public bool signal_fsp_cfg_change_event()
        {
            return this.fsp_change_event(true);
        }
        public bool is_fsp_running()
        {
            return this.fsp_change_event(false);
        }

        /// <summary>
        /// Opens the named global event; signalling needs all-access rights and sets it, while a
        /// query opens it with READ_CONTROL only, so true just means the event exists.
        /// </summary>
        private bool fsp_change_event(bool signal)
        {
            IntPtr event_handle = KERNEL32_IMPORTS.OpenEvent(
                signal
                    ? ACCESS_TYPES.EVENT_ALL_ACCESS
                    : ACCESS_TYPES.READ_CONTROL,
                false,
                @"Global\TALRIVIA_NSFSP_ACTION_EVENT"
            );
            if (event_handle != IntPtr.Zero)
            {
                if (signal)
                    KERNEL32_IMPORTS.SetEvent(event_handle);
                KERNEL32_IMPORTS.CloseHandle(event_handle);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the status name, or null when the service cannot be queried, for example when it
        /// does not exist.
        /// </summary>
        public string get_service_status(string service_name)
        {
            try
            {
                using (ServiceController service = new ServiceController(service_name))
                {
                    return service.Status.ToString();
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Waits up to half the timeout for a stopping service to stop, starts it if stopped, then
        /// waits up to the full timeout for Running; with 10 seconds that is 5 and then 10 seconds,
        /// and zero waits not at all.
        /// </summary>
        public Exception start_service(string service_name, int wait_for_start_seconds)
        {
            Exception ex = null;
            int retries = 3;
            while (true)
            {
                bool retry = false;

                try
                {
                    using (ServiceController service = new ServiceController(service_name))
                    {
                        if (service.Status == ServiceControllerStatus.StopPending && wait_for_start_seconds > 0)
                        {
                            service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, wait_for_start_seconds / 2));
                            service.Refresh();
                        }
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            // retry stays true only when Start itself throws; those failures are
                            // retried up to three times, five seconds apart, giving at most four
                            // Start attempts.
                            retry = true;
                            service.Start();
                            retry = false;
                            if (wait_for_start_seconds > 0)
                            {
                                service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, wait_for_start_seconds));
                            }
                        }
                    }
                }
                catch (Exception fx)
                {
                    Trace.WriteLine(fx.ToString());
                    try
                    {
                        // Each failure is also written to the Application event log under the
                        // driver friendly name as source; logging errors are ignored.
                        using (System.Diagnostics.EventLog el = new System.Diagnostics.EventLog())
                        {
                            el.Log = "Application";
                            el.Source = this.cfg_fax_driver_friendly_name;
                            el.WriteEntry(fx.Message + "\r\n\r\n" + fx.ToString(), EventLogEntryType.Error);
                            el.Close();
                        }
                    }
                    catch { }

                    if (retry)
                    {
                        if (retries-- > 0)
                        {
                            System.Threading.Thread.Sleep(5000);
                            continue;
                        }
                    }
                    // Non-retryable failures, such as a wait that timed out, and the last
                    // retryable one are returned rather than thrown.
                    ex = fx;
                }
                break;
            }
            return ex;
        }
        /// <summary>
        /// Waits up to half the timeout for a starting service to reach Running, issues Stop unless
        /// a stop is already pending, then waits up to the full timeout for Stopped; any exception
        /// is returned.
        /// </summary>
        public Exception stop_service(string service_name, int wait_for_stop_seconds)
        {
            Exception ex = null;
            try
            {
                using (ServiceController service = new ServiceController(service_name))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        if (service.Status == ServiceControllerStatus.StartPending && wait_for_stop_seconds > 0)
                        {
                            service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, wait_for_stop_seconds / 2));
                            service.Refresh();
                        }
                        if (service.Status != ServiceControllerStatus.StopPending)
                            service.Stop();
                        if (wait_for_stop_seconds > 0)
                        {
                            service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, wait_for_stop_seconds));
                        }
                    }
                }
            }
            catch (Exception fx)
            {
                ex = fx;
            }
            return ex;
        }

        /// <summary>
        /// Registry roots cached after the first successful set_reg_roots; null until then.
        /// </summary>
        static string HKLM_reg_root = null;
        static string HKCU_reg_root = null;
        /// <summary>
        /// Created on the first get_product_key call and reused afterwards.
        /// </summary>
        private static UNIREG product_key_unireg_32;
        /// <summary>
        /// Set by get_product_key as a side effect; validate_server_with_trial_key reads it right
        /// after fetching the key.
        /// </summary>
        private static bool is_ipfax_version;
        public static string get_HKLM_reg_root()
        {
            if (HKLM_reg_root == null)
                FAXSVC_UTILS.set_reg_roots();
            return HKLM_reg_root;
        }
        public static string get_HKCU_reg_root()
        {
            if (HKCU_reg_root == null)
                FAXSVC_UTILS.set_reg_roots();
            return HKCU_reg_root;
        }

        /// <summary>
        /// Loads a branded message file from the Resources folder of FB_PATH.fb_utils_dir_name,
        /// falling back to messages.xml, and reads both roots from it; any failure is rethrown with
        /// the message prefixed.
        /// </summary>
        private static void set_reg_roots()
        {
            try
            {
                XmlDocument message_xml = new XmlDocument();
                string brand_msg_path = Path.Combine(FB_PATH.fb_utils_dir_name, "Resources\\GENERIC_MSG_CLASS.xml");
                if (!File.Exists(brand_msg_path))
                    brand_msg_path = Path.Combine(FB_PATH.fb_utils_dir_name, "Resources\\messages.xml");
                message_xml.Load(brand_msg_path);
                HKLM_reg_root = get_fixed_reg_path(message_xml, @"*/class_x00000000/x0000000F", Registry.LocalMachine.Name);
                HKCU_reg_root = get_fixed_reg_path(message_xml, @"*/class_x00000000/x00000011", Registry.CurrentUser.Name);
            }
            catch (Exception fx)
            {
                throw new Exception("Unable to locate registry paths:\r\n\r\n" + fx.Message);
            }
        }

        /// <summary>
        /// Removes the hive name and outer backslashes, so "HKEY_LOCAL_MACHINE\Software\Vendor\"
        /// becomes "Software\Vendor"; a missing node throws NullReferenceException, which the
        /// caller wraps.
        /// </summary>
        private static string get_fixed_reg_path(XmlDocument xml_doc, string xpath, string reg_key_name)
        {
            return xml_doc.SelectSingleNode(xpath)
                    .InnerText.Replace(reg_key_name, "").Trim('\\');
        }

        /// <summary>
        /// Reads the product key value under the local machine root, or returns an empty string
        /// when the key is absent; it also sets is_ipfax_version, which is true when
        /// ClientInstalled is missing or "0".
        /// </summary>
        public static string get_product_key()
        {
            string product_key = string.Empty;
            if (product_key_unireg_32 == null)
                product_key_unireg_32 = new UNIREG(IntPtr.Size == 4 ? UNIREG.HIVE.ROOT_32 : UNIREG.HIVE.WOW64_32KEY);
            UNIREGKEY key;
            if ((key = product_key_unireg_32.LocalMachine.OpenSubKey(get_HKLM_reg_root(), false)) != null)
            {
                product_key = key.GetValue("product key", string.Empty).ToString();
                is_ipfax_version = key.GetValue("ClientInstalled", "0").ToString() == "0";
                key.Close();
            }
            return product_key;
        }

        /// <summary>
        /// Returns true for non-server machines and when GetVersionEx fails; on a server or domain
        /// controller an empty product key fails, and when is_ipfax_version holds and NoTestKey is
        /// not "1" the result of CASFAX.convert_tiff must succeed with a positive value.
        /// </summary>
        public static bool validate_server_with_trial_key()
        {
            OSVERSIONINFOEX os_info = new OSVERSIONINFOEX();
            os_info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            if (GetVersionEx(ref os_info))
            {
                if (os_info.wProductType == VER_NT_SERVER || os_info.wProductType == VER_NT_DOMAIN_CONTROLLER)
                {
                    string product_key = get_product_key();
                    if (string.IsNullOrEmpty(product_key))
                        return false;
                    if (is_ipfax_version && CASFAX.get_license_param(product_key, "NoTestKey") != "1")
                    {
                        uint license_value = 0;
                        if (CASFAX.convert_tiff(new StringBuilder(product_key, 64), ref license_value, 0) && license_value > 0)
                            return true;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Managed copy of the native OSVERSIONINFOEX; field order and sizes follow the native
        /// layout, with szCSDVersion as an inline 128-character buffer.
        /// </summary>
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;

            [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Fills the struct passed by reference; the caller must set dwOSVersionInfoSize first.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.Winapi)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        /// <summary>
        /// With PreserveSig false a failing HRESULT is thrown as an exception, which install_fsp
        /// turns into its own message.
        /// </summary>
        [DllImport("ole32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        private static extern object CoCreateInstance(
            [MarshalAs(UnmanagedType.LPStruct)]Guid rclsid,
            UIntPtr pUnkOuter,
            UInt32 dwClsContext,
            [MarshalAs(UnmanagedType.LPStruct)]Guid riid
        ); 

        /// <summary>
        /// Telephony helpers: checks for a current dialing location and shows the location settings
        /// dialog.
        /// </summary>
        public class TAPI
        {
            private FAXSVC_UTILS fsu;

            [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern uint GetModuleHandle(string lpModuleName);

            /// <summary>
            /// Signature for the line callback that lineInitialize keeps for the session.
            /// </summary>
            private delegate void lineCallbackFunc(uint hDevice, uint dwMsg, uint dwCallbackInstance, uint dwParam1, uint dwParam2, uint dwParam3);

            [DllImport("tapi32.dll", EntryPoint = "lineInitialize")]
            private static extern uint lineInitialize(
                ref uint hLineApp,
                uint ModuleHandle,
                lineCallbackFunc tapiCallback,
                string AppName,
                ref uint AvailDevices);
            
            [DllImport("tapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, ExactSpelling=true)]
            private static extern uint lineTranslateDialog(
                uint hLineApp, 
                uint dwDeviceID, 
                uint dwAPIVersion, 
                IntPtr hwndOwner,
                [MarshalAs(UnmanagedType.LPWStr)]string AddressIn
            );

            [DllImport("tapi32.dll", CharSet=System.Runtime.InteropServices.CharSet.Auto, ExactSpelling=true)]
            private static extern uint lineClose(uint hLine);

            public TAPI(FAXSVC_UTILS fsu)
            {
                this.fsu = fsu;
            }

            /// <summary>
            /// Reads CurrentID under the telephony Locations key and checks that the matching
            /// subkey exists, so CurrentID 1 requires "Location1"; any failure returns false.
            /// </summary>
            public bool Location_exists()
            {
                bool retVal = false;
                try
                {
                    UNIREG unireg = this.fsu.get_UNIREG();
                    UNIREGKEY sub_key = unireg.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Telephony\Locations");
                    if (sub_key != null)
                    {
                        object id = sub_key.GetValue("CurrentID", null);
                        if (id != null)
                        {
                            UNIREGKEY location_sub_key = sub_key.OpenSubKey("Location" + id.ToString());
                            if (location_sub_key != null)
                            {
                                retVal = true;
                                location_sub_key.Close();
                            }
                        }
                        sub_key.Close();
                    }
                }
                catch { }
                return retVal;
            }
            public Exception setup_gui(System.IntPtr parent_window)
            {
                return this.setup_gui(parent_window, -1);
            }

            /// <summary>
            /// Initializes a line application, shows the translate dialog for device 0 with TAPI
            /// 2.0 owned by parent_window, and closes the line application; a nonzero
            /// lineInitialize result and any exception come back as the returned exception.
            /// </summary>
            public Exception setup_gui(System.IntPtr parent_window, int wait_ms)
            {
                Exception final_exception = null;
                try
                {
                    uint hLineApp;
                    uint AvailDevices;
                    hLineApp = AvailDevices = 0;
                    uint err = lineInitialize(
                        ref hLineApp,
                        GetModuleHandle(null),
                        lineCallback,
                        "FSU",
                        ref AvailDevices
                    );
                    if (err != 0)
                        final_exception = new System.Exception("Unable to show Locations dialog");
                    else
                    {
                        const uint TAPI_VERSION_2_0 = 0x00020000;
                        err = lineTranslateDialog(
                            hLineApp,
                            0,
                            TAPI_VERSION_2_0,
                            parent_window,
                            string.Empty  // not used
                        );
                        lineClose(hLineApp);
                    }
                }
                catch (Exception fx)
                {
                    final_exception = fx;
                }
                return final_exception;
            }
            /// <summary>
            /// Empty handler passed to lineInitialize; line messages are not processed.
            /// </summary>
            public static void lineCallback(uint hDevice, uint dwMsg, uint dwCallbackInstance, uint dwParam1, uint dwParam2, uint dwParam3)
            {
            }
        }
    }

}
