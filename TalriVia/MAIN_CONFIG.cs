/*
 * Loads fax service provider settings from XML, picks the fax interface and its interface-specific
 * config, and, when that config reports a match, reads device count, polling interval, paths,
 * inbound routing and string validation rules. load clears its state first and sets is_valid only
 * at the end of a complete pass; any exception is logged and leaves is_valid false. The routing
 * config built here waits in tmp_routing_cfg until the receive manager's init takes it.
 * validate_name and validate_number later apply the parsed validation actions, in file order, to
 * incoming strings.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace TalriVia
{
    // This class is not multithread safe because 
    // there is only one instance of NSFaxServiceProvider 
    class MAIN_CONFIG
    {
        /// <summary>
        /// One string rewrite step: type comes from the child element's name and s1/s2 from its
        /// attributes; s1 is the text matched or added, and s2 is read only by Replace.
        /// </summary>
        struct VALIDATION_ACTION
        {
            public enum TYPE { Unknown, TrimStart, TrimEnd, Replace, Append, Prepend }
            public TYPE type;
            public string s1, s2;
        }

        public string billing_code_delimeter;
        /// <summary>
        /// Milliseconds, taken from InboundPollSeconds (default 30, so 30000); values from 1 to
        /// 4999 are raised to 5000, while zero or negative values are kept as they are.
        /// </summary>
        public int inbound_poll_msecs;

        /// <summary>
        /// Stays "?" until a load reaches the matched branch.
        /// </summary>
        public string virtual_device_name = "?";
        public int device_count;
        public bool add_tiff_tags_on_rcv;
        public string copy_send_tiff_path;

        public FAX_INTERFACE fax_interface;
        public INTERFACE_CONFIG ic;

        public string receive_path;     // null => do not set, missing => use log path
        public bool ignore_receiving;

        /// <summary>
        /// Reads Global.xml in fb_utils_dir_name, whose FSPXmlFile element names the provider XML;
        /// if Global.xml is absent or the element is null or empty, NSDesktopService.xml is used.
        /// The same XmlDocument is reloaded with the second file, and a failing Load throws into
        /// load's handler.
        /// </summary>
        static public XmlNode get_FaxServiceProvider_node()
        {
            XmlDocument doc = new XmlDocument();
            string config_fn = Path.Combine(FB_PATH.fb_utils_dir_name, "Global.xml");
            if (File.Exists(config_fn) == false)
                config_fn = null;
            else
            {
                doc.Load(config_fn);
                config_fn = XmlDoc.GetElementText(doc.DocumentElement, "FSPXmlFile");
            }

            if (string.IsNullOrEmpty(config_fn))
                config_fn = "NSDesktopService.xml";

            doc.Load(Path.Combine(FB_PATH.fb_utils_dir_name, config_fn));
            return doc.DocumentElement.SelectSingleNode("FaxServiceProvider");
        }
        public void load()
        {
            NSFaxServiceProvider.log.write("Load Config");
            // Cleared first so that an exception or a non-matching interface config leaves the
            // configuration marked invalid.
            is_valid = false;

            // The lists stay null until the matched branch rebuilds them.
            name_validation_list = number_validation_list = null;
            billing_code_delimeter = string.Empty;

            try
            {
                XmlNode node = get_FaxServiceProvider_node();
                // NetSat stays the default whenever Interface is missing or unparseable, because
                // the inner catch swallows the parse error.
                this.fax_interface = FAX_INTERFACE.NetSat;
                try
                {
                    string fi_str = xml_node_str(node, "Interface");
                    // A leading digit means a numeric enum value; otherwise the name is parsed
                    // ignoring case, so "faxsdk" gives FaxSDK. An empty string makes char.IsNumber
                    // throw, and the catch keeps NetSat.
                    fax_interface = char.IsNumber(fi_str, 0) ? (FAX_INTERFACE)FAX_API.int_parse(fi_str) : (FAX_INTERFACE)Enum.Parse(typeof(FAX_INTERFACE), fi_str, true);
                }
                catch { }

                // Set through the out parameter of the interface config constructor; if it stays
                // false, no further settings are read and is_valid stays false. An interface
                // matching neither case also leaves ic holding its previous value.
                bool match_tag_device_count = false;
                NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "Interface=" + fax_interface.ToString());
                switch (fax_interface)
                {
                    case FAX_INTERFACE.NetSat: ic = new NETSAT_CONFIG(node, null, 0, out match_tag_device_count); break;
                    case FAX_INTERFACE.FaxSDK: ic = new FAXSDK_CONFIG(node, out match_tag_device_count); break;
                }
                if (match_tag_device_count)
                {
                    virtual_device_name = xml_node_str(node, "VirtualDeviceName");
                    // xml_node_str maps a missing element to empty, so a missing or empty element
                    // both get the default name.
                    if (virtual_device_name == string.Empty) virtual_device_name = "NET SatisFAXtion Desktop #";

                    string custom_billing_code_delimeter = xml_node_str(node, "BillingCodeDelimiter");
                    // The delimiter stays empty unless a non-empty value is configured.
                    if (custom_billing_code_delimeter != string.Empty) billing_code_delimeter = custom_billing_code_delimeter;

                    // For example, 3 seconds gives 3000, which is raised to 5000; 0 stays 0.
                    inbound_poll_msecs = XmlDoc.GetElementInt(node, "InboundPollSeconds", 30) * 1000;
                    if (inbound_poll_msecs > 0 && inbound_poll_msecs < 5000)
                        inbound_poll_msecs = 5000;

                    device_count = XmlDoc.GetElementInt(node, "DeviceCount", 1);
                    add_tiff_tags_on_rcv = parse_bool(XmlDoc.GetElementText(node, "AddTiffTags"), true);
                    copy_send_tiff_path = XmlDoc.GetElementText(node, "CopySendTiffPath");
                    // A path whose directory does not exist at load time is discarded, leaving
                    // null.
                    if (copy_send_tiff_path != null && Directory.Exists(copy_send_tiff_path) == false)
                        copy_send_tiff_path = null;
                    // Three cases: no element uses the log path, an empty element gives null, and
                    // any other text is used as is.
                    XmlNode rcv_path_node = node.SelectSingleNode("ReceivePath");
                    if (rcv_path_node == null)
                        receive_path = NSFaxServiceProvider.log.log_path;
                    else if ((receive_path = rcv_path_node.InnerText) == string.Empty)
                        receive_path = null;

                    // Parked here rather than applied, because UNPROC_RCV_MANAGER.init compares
                    // its hash with the active config and takes ownership by nulling this field.
                    tmp_routing_cfg = new UNPROC_RCV_MANAGER.ROUTING_CONFIG(device_count, node.SelectSingleNode("InboundRouting"));

                    name_validation_list = create_validation_actions(node, "NameValidation");
                    number_validation_list = create_validation_actions(node, "NumberValidation");

                    ignore_receiving = parse_bool(XmlDoc.GetElementText(node, "IgnoreReceiving"), false);

                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "BillingCodeDelimiter=" + billing_code_delimeter);
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "InboundPollSeconds=" + inbound_poll_msecs / 1000);
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "DeviceCount=" + device_count);
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "VirtualDeviceName=" + virtual_device_name);
                    if (copy_send_tiff_path != null)
                        NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "CopySendTiffPath=" + copy_send_tiff_path);
                    if (ignore_receiving)
                        NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "IgnoreReceiving=True");

                    // Reached only after every setting above was read without an exception.
                    is_valid = true;
                }
            }
            catch (Exception e)
            {
                // Fields assigned before the exception keep their new values even though is_valid
                // stays false.
                string str = e.ToString();
                Trace.WriteLine(str);
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Load Config: " + str);
            }
        }

        /// <summary>
        /// A null or empty string returns the default; only "1" or "true" in any case gives true,
        /// so "yes" gives false.
        /// </summary>
        public static bool parse_bool(string str, bool default_if_empty)
        {
            if (string.IsNullOrEmpty(str))
                return default_if_empty;
            return str == "1" || string.Compare(str, bool.TrueString, true) == 0;
        }

        /// <summary>
        /// Turns each child element of the named node into an action. Children with a missing or
        /// empty s1, or with an element name that is not a TYPE name, are skipped silently. A
        /// missing node or an exception gives an empty array, not null. An element named Unknown is
        /// kept but does nothing in validate_str.
        /// </summary>
        VALIDATION_ACTION[] create_validation_actions(XmlNode doc_node, string validation_node_name)
        {
            List<VALIDATION_ACTION> val_list = new List<VALIDATION_ACTION>();
            try
            {
                XmlNode nameval_node = doc_node.SelectSingleNode(validation_node_name);
                if (nameval_node != null)
                {
                    // Reused across iterations: s1 and s2 are set on each pass and type before
                    // each Add, and Add stores a copy of the struct.
                    VALIDATION_ACTION val;
                    foreach (XmlNode childNode in nameval_node.SelectNodes("*"))
                    {
                        XmlNode attr = childNode.Attributes["s1"];
                        val.s1 = attr != null ? attr.Value : string.Empty;
                        attr = childNode.Attributes["s2"];
                        val.s2 = attr != null ? attr.Value : string.Empty;
                        if (val.s1 != string.Empty)
                        {
                            try
                            {
                                val.type = (VALIDATION_ACTION.TYPE)Enum.Parse(typeof(VALIDATION_ACTION.TYPE), childNode.LocalName, true);
                                val_list.Add(val);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, e.ToString());
            }
            return val_list.ToArray();
        }
        /// <summary>
        /// Null until a load reaches the matched branch.
        /// </summary>
        VALIDATION_ACTION[] name_validation_list, number_validation_list;
        public UNPROC_RCV_MANAGER.ROUTING_CONFIG tmp_routing_cfg;
        public string validate_number(string str_to_validate)
        {
            return validate_str(str_to_validate, number_validation_list);
        }
        public string validate_name(string str_to_validate)
        {
            return validate_str(str_to_validate, name_validation_list);
        }
        /// <summary>
        /// A null input gives empty. Otherwise each action works on the previous result, in list
        /// order. TrimStart and TrimEnd remove a single occurrence only: TrimStart s1="+1" turns
        /// "+12345" into "2345". Replace with an empty s2 deletes every occurrence. The final Trim
        /// drops whitespace that Append or Prepend placed at either end.
        /// </summary>
        string validate_str(string str_to_validate, VALIDATION_ACTION[] validation_action_list)
        {
            if (str_to_validate == null)
                return string.Empty;

            foreach (VALIDATION_ACTION val in validation_action_list)
            {
                switch (val.type)
                {
                    case VALIDATION_ACTION.TYPE.TrimStart:
                        if (str_to_validate.StartsWith(val.s1))
                            str_to_validate = str_to_validate.Substring(val.s1.Length);
                        break;

                    case VALIDATION_ACTION.TYPE.TrimEnd:
                        if (str_to_validate.EndsWith(val.s1))
                            str_to_validate = str_to_validate.Substring(0, str_to_validate.Length - val.s1.Length);
                        break;

                    case VALIDATION_ACTION.TYPE.Replace:
                        str_to_validate = str_to_validate.Replace(val.s1, val.s2);
                        break;

                    case VALIDATION_ACTION.TYPE.Append:
                        str_to_validate = str_to_validate + val.s1;
                        break;

                    case VALIDATION_ACTION.TYPE.Prepend:
                        str_to_validate = val.s1 + str_to_validate;
                        break;
                }
            }
            return str_to_validate.Trim();
        }

        /// <summary>
        /// True only after load completes the matched branch.
        /// </summary>
        public bool is_valid;

        /// <summary>
        /// Maps a missing element to string.Empty, so callers compare against string.Empty rather
        /// than null.
        /// </summary>
        public static string xml_node_str(XmlNode node, string node_name)
        {
            string result = XmlDoc.GetElementText(node, node_name);
            if (result == null)
                return string.Empty;
            return result;
        }
    }
}
