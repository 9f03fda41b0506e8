/*
 * Loads the fax service provider settings from XML and turns configured text rules into cleanup
 * steps for names and numbers. get_FaxServiceProvider_node finds the provider file through
 * Global.xml and returns its FaxServiceProvider element. load() reads that element into the public
 * fields and builds the two rule lists, and it sets is_valid only when every step succeeds.
 * validate_name and validate_number then run input through the lists that load() built, so load()
 * has to run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace TalriVia
{
    internal class MY_CONFIG
    {
        /// <summary>
        /// Reuses one XmlDocument: the second Load replaces the Global.xml content with the
        /// provider file. The result can be null when the root has no FaxServiceProvider child.
        /// </summary>
        public static XmlNode get_FaxServiceProvider_node()
        {
            XmlDocument xml_doc = new XmlDocument();

            string config_filename = Path.Combine(FB_PATH.fb_utils_dir_name, "Global.xml");
            // If Global.xml is missing, or its FSPXmlFile element is absent or empty, the default
            // provider file name below is used.
            if (!File.Exists(config_filename))
            {
                config_filename = null;
            }
            else
            {
                xml_doc.Load(config_filename);
                config_filename = XmlDoc.GetElementText(xml_doc.DocumentElement, "FSPXmlFile");
            }

            if (string.IsNullOrEmpty(config_filename))
            {
                config_filename = "NSDesktopService.xml";
            }

            xml_doc.Load(Path.Combine(FB_PATH.fb_utils_dir_name, config_filename));
            return xml_doc.DocumentElement.SelectSingleNode("FaxServiceProvider");
        }

        public string billing_code_delimeter;
        public int inbound_poll_msecs;
        public int device_count;
        public bool add_tiff_tags_on_rcv;
        public string copy_send_tiff_path;

        public FAX_INTERFACE fax_interface;
        /// <summary>
        /// Holds whichever interface-specific config object load() builds. It is left unchanged
        /// when the interface matches no case.
        /// </summary>
        public object i;

        public string receive_path;

        private VALIDATION_ACTION[] name_validation_list, number_validation_list;

        public UNPROC_RCV_MANAGER.ROUTING_CONFIG tmp_routing_cfg;
        public string virtual_device_name = "?";
        public bool is_valid;

        public void load()
        {
            NSFaxServiceProvider.log.write("Load Config");

            // Clears validity and the rule lists first, so a failed reload does not leave the
            // previous state marked as good.
            is_valid = false;

            name_validation_list = number_validation_list = null;

            billing_code_delimeter = string.Empty;

            try
            {
                XmlNode node = get_FaxServiceProvider_node();

                fax_interface = FAX_INTERFACE.NetSat; // default
                // An empty Interface value makes char.IsNumber(s, 0) throw. That exception, like a
                // bad number or an unknown name, is swallowed here, so NetSat stays in effect.
                try
                {
                    string s = xml_node_str(node, "Interface");
                    // A leading digit is read as the enum's numeric value, for example "1". Any
                    // other text is matched to an enum member name, ignoring case.
                    fax_interface = char.IsNumber(s, 0)
                      ? (FAX_INTERFACE)FAX_API.int_parse(s)
                      : (FAX_INTERFACE)Enum.Parse(typeof(FAX_INTERFACE), s, true);
                }
                catch
                {
                }

                bool config_loaded = false;

                NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "Interface=" + fax_interface);

                // An interface with no case here leaves config_loaded false, so the rest of load()
                // is skipped and is_valid stays false.
                switch (fax_interface)
                {
                    case FAX_INTERFACE.NetSat: i = new NETSAT_CONFIG(node, null, 0, out config_loaded); break;
                    case FAX_INTERFACE.FaxSDK: i = new FAXSDK_CONFIG(node, out config_loaded); break;
                }

                if (config_loaded)
                {
                    virtual_device_name = xml_node_str(node, "VirtualDeviceName");
                    if (virtual_device_name == string.Empty)
                        virtual_device_name = "NET SatisFAXtion Desktop #";

                    string s = xml_node_str(node, "BillingCodeDelimiter");
                    if (s != string.Empty)
                    {
                        billing_code_delimeter = s;
                    }

                    // Converts the value from seconds to milliseconds. For example, 2 becomes 2000
                    // and is raised to the 5000 floor. A value of 0 gives 0, and negative values
                    // skip the clamp.
                    inbound_poll_msecs = XmlDoc.GetElementInt(node, "InboundPollSeconds", 30) * 1000;
                    if (inbound_poll_msecs > 0 && inbound_poll_msecs < 5000)
                        inbound_poll_msecs = 5000;

                    device_count = XmlDoc.GetElementInt(node, "DeviceCount", 1);

                    add_tiff_tags_on_rcv = parse_bool(XmlDoc.GetElementText(node, "AddTiffTags"), true);

                    copy_send_tiff_path = XmlDoc.GetElementText(node, "CopySendTiffPath");
                    // A path whose directory does not exist is dropped to null, just like an
                    // absent setting.
                    if (copy_send_tiff_path != null && !Directory.Exists(copy_send_tiff_path)) copy_send_tiff_path = null;

                    {
                        // Keeps three distinct outcomes. With no element, the log path is used.
                        // With an empty element, the result is null. Otherwise the element's text
                        // is used.
                        XmlNode n = node.SelectSingleNode("ReceivePath");
                        if (n == null)
                        {
                            receive_path = NSFaxServiceProvider.log.log_path;
                        }
                        else
                        {
                            receive_path = n.InnerText;
                            if (receive_path == string.Empty) receive_path = null;
                        }
                    }

                    tmp_routing_cfg = new UNPROC_RCV_MANAGER.ROUTING_CONFIG(
                        device_count,
                        node.SelectSingleNode("InboundRouting")
                      );

                    name_validation_list = create_validation_actions(node, "NameValidation");
                    number_validation_list = create_validation_actions(node, "NumberValidation");

                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "BillingCodeDelimiter=" + billing_code_delimeter);
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "InboundPollSeconds=" + (inbound_poll_msecs / 1000));
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "DeviceCount=" + device_count);
                    NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "VirtualDeviceName=" + virtual_device_name);
                    if (copy_send_tiff_path != null)
                        NSFaxServiceProvider.log.write(LOG_TYPE.Debug, "CopySendTiffPath=" + copy_send_tiff_path);

                    is_valid = true;
                }
            }
            catch (Exception ex)
            {
                string s = ex.ToString();
                Trace.WriteLine(s);
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Load Config: " + s);
            }
        }

        /// <summary>
        /// Only "1" or "true" in any letter case gives true. Other text, such as "yes", gives
        /// false, and null or empty input returns the given default.
        /// </summary>
        public static bool parse_bool(string str, bool default_if_empty)
        {
            if (string.IsNullOrEmpty(str))
            {
                return default_if_empty;
            }
            return (str == "1" || 0 == string.Compare(str, bool.TrueString, true));
        }

        private struct VALIDATION_ACTION
        {
            public enum TYPE
            {
                Unknown,
                TrimStart,
                TrimEnd,
                Replace,
                Append,
                Prepend,
            }
            public TYPE type;
            public string s1, s2;
        }

        /// <summary>
        /// Each child element of the named node becomes one rule. The element name picks the type,
        /// ignoring case, and its s1 and s2 attributes supply the strings. Elements with an empty
        /// s1 or a name that matches no type are skipped. If the named node is absent, the result
        /// is an empty array.
        /// </summary>
        private VALIDATION_ACTION[] create_validation_actions(XmlNode doc_node, string validation_node_name)
        {
            List<VALIDATION_ACTION> list = new List<VALIDATION_ACTION>();

            try
            {
                XmlNode action_list_node = doc_node.SelectSingleNode(validation_node_name);
                if (action_list_node != null)
                {
                    // One struct is reused for every child, which works because list.Add stores a
                    // copy.
                    VALIDATION_ACTION a = new VALIDATION_ACTION();
                    foreach (XmlNode n in action_list_node.SelectNodes("*"))
                    {
                        XmlNode attrib_node = n.Attributes["s1"];
                        a.s1 = attrib_node != null ? attrib_node.Value : string.Empty;
                        attrib_node = n.Attributes["s2"];
                        a.s2 = attrib_node != null ? attrib_node.Value : string.Empty;
                        // Skipping an empty s1 also keeps String.Replace from being called with an
                        // empty search string, which it rejects.
                        if (a.s1 != string.Empty)
                        {
                            try
                            {
                                a.type = (VALIDATION_ACTION.TYPE)Enum.Parse(typeof(VALIDATION_ACTION.TYPE), n.LocalName, true);
                                list.Add(a);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, ex.ToString());
            }

            return list.ToArray();
        }

        public string validate_number(string str_to_validate)
        {
            return validate_str(str_to_validate, number_validation_list);
        }

        public string validate_name(string str_to_validate)
        {
            return validate_str(str_to_validate, name_validation_list);
        }

        /// <summary>
        /// Applies the rules in file order, each one to the output of the one before. For example,
        /// a TrimStart rule with s1="9" turns "9 5551234" into " 5551234", and the final Trim gives
        /// "5551234". A null input returns empty without running the rules.
        /// </summary>
        private string validate_str(string str_to_validate, VALIDATION_ACTION[] validation_action_list)
        {
            if (str_to_validate == null)
            {
                return string.Empty;
            }
            VALIDATION_ACTION a;
            for (int i = 0; i < validation_action_list.Length; ++i)
            {
                a = validation_action_list[i];
                switch (a.type)
                {
                    case VALIDATION_ACTION.TYPE.TrimStart:
                        // Removes at most one copy of s1, so "99123" with s1 "9" becomes "9123".
                        if (str_to_validate.StartsWith(a.s1))
                        {
                            str_to_validate = str_to_validate.Substring(a.s1.Length);
                        }
                        break;
                    case VALIDATION_ACTION.TYPE.TrimEnd:
                        if (str_to_validate.EndsWith(a.s1))
                        {
                            str_to_validate = str_to_validate.Substring(0, str_to_validate.Length - a.s1.Length);
                        }
                        break;
                    case VALIDATION_ACTION.TYPE.Replace:
                        str_to_validate = str_to_validate.Replace(a.s1, a.s2);
                        break;
                    case VALIDATION_ACTION.TYPE.Append:
                        str_to_validate = str_to_validate + a.s1;
                        break;
                    case VALIDATION_ACTION.TYPE.Prepend:
                        str_to_validate = a.s1 + str_to_validate;
                        break;
                }
            }
            return str_to_validate.Trim();
        }

        /// <summary>
        /// Maps a null result from GetElementText to an empty string, so callers can compare
        /// against string.Empty.
        /// </summary>
        public static string xml_node_str(XmlNode node, string node_name)
        {
            string s = XmlDoc.GetElementText(node, node_name);
            if (s == null)
            {
                return string.Empty;
            }
            return s;
        }
    }
}
