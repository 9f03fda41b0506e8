/*
 * Handles a loader-service request. It gates entry through a shared API controller, parses the XML
 * request into a document, checks the caller's privilege bits, and answers each command node in
 * its own "<name>Response" section inside a "LoaderService" section. Any exception raised while
 * parsing or dispatching becomes a -1 status, so the final status, the closing section and the
 * controller exit still run.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.Web;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace TalriVia {
    internal class LOADER_SERVICE {
        /// <summary>
        /// Static, so one controller gates every dispatch; each successful enter_api_if_ok is
        /// paired with the exit_api at the end of LoaderServiceDispatch.
        /// </summary>
        internal static API_CONTROLLER api_ctl = new API_CONTROLLER();

        public LOADER_SERVICE() { }

        public static Object LoaderServiceDispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output) {
            // When entry is refused, nothing is written and null is returned; exit_api is skipped
            // because nothing was entered.
            if (!api_ctl.enter_api_if_ok()) {
                di.dont_write_response = true;
                return null;
            }

            DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_output);

            response.BeginSection("LoaderService");
            try {
                XML_API api = new XML_API();
                if (!api.stream_to_doc(xml_input)) {
                    throw new Exception(api.last_error_str);
                }

                USER_ID uid = new USER_ID(di.user_pl);
                // Every bit of COMPUTER_PRIV_REQUIRED must be set; holding only some gives the
                // insufficient-privilege status and no command runs.
                if ((uid.privileges & fb_consts.COMPUTER_PRIV_REQUIRED) != fb_consts.COMPUTER_PRIV_REQUIRED) {
                    FB_ERROR fe = new FB_ERROR(USER_SERVICE_MSG_CLASS.INSUFFICIENT_PRIVILEGE);
                    response.set_status(fe.error_number, fe.error_message);
                } else {
                    foreach (XmlNode cmd_node in api.get_cmd_nodes()) {
                        response.BeginSection(cmd_node.Name + "Response");
                        switch (cmd_node.Name) {
                            case "GetModuleInfo":
                                LOADER_SERVER.ldr_server.get_module_info(response);
                                response.AddStatus();
                                break;
                            case "QueryInfo":
                                // These are fixed values and do not reflect any running state.
                                response.AddTag("LogLevel", Utils.LogLevels.log_off.ToString());
                                response.AddTag("Stoppable", "1");
                                response.AddTag("ServiceState", Utils.ServiceState.notstarted.ToString());
                                response.AddStatus();
                                break;
                            default:
                                // An unrecognised command still gets its own Response section,
                                // with status "Unknown" and -1, and the commands after it are
                                // still handled.
                                response.AddStatus("Unknown", -1);
                                break;
                        }
                        response.EndSection();
                    }
                }
            } catch (Exception e) {
                response.set_status(-1, e.Message, e.StackTrace);
            }
            response.add_final_status();
            response.EndSection();

            api_ctl.exit_api();
            return true;
        }

        class XML_API : XML_API_BASE {
            public bool stream_to_doc(XmlTextReader xml_input) {
                return xml_text_reader_to_xml_doc(xml_input, null);
            }

            protected override string extract_element(XmlTextReader xml_input, string element_name) { return null; }
        }
    }
}
