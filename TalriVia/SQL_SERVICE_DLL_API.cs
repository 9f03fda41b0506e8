/*
 * Reads an XML request and runs each child element as a SQL service command through
 * SQL_SERVICE_MAIN: a row query, a column listing, or adding, modifying or deleting a column. All
 * output goes into one SqlService response section that ends with a final status. open must run
 * first, because it attaches the log and reads the configuration. close shuts the API gate, so
 * later dispatches return without writing anything. Each command writes from its own rollback
 * point, so when a command fails, its partial output is replaced by a section that holds only its
 * status.
 */
namespace TalriVia {
    using System;
    using System.Xml;
    internal class SQL_SERVICE_DLL_API {
        API_CONTROLLER api_ctl = new API_CONTROLLER();
        SQL_SERVICE_MAIN ssm = new SQL_SERVICE_MAIN();
        /// <summary>
        /// Request element names are matched case-insensitively against these members. Unknown is
        /// the value kept when parsing fails, and it is never dispatched.
        /// </summary>
        enum API_FUNCTION {
            Query,
            QueryColumns,
            AddColumn,
            ModifyColumn,
            DeleteColumn,
            Unknown
        }
        public FB_ERROR open(HTTP_SVC_EVENT_LOG _Log, string override_config_file_name) {
            ssm.Log = _Log;
            return ssm.read_config(override_config_file_name);
        }
        public void close() {
            api_ctl.shutdown_api();
        }
        public void dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output) {
            // When the gate refuses entry, nothing at all is written to xml_output.
            if(!api_ctl.enter_api_if_ok()) {
                return;
            }
            try {
                DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_output);
                response.BeginSection("SqlService");
                XmlNode doc = null;
                try {
                    XmlDocument xmldoc = new XmlDocument();
                    // If the request cannot be read, the status is set to -1 and no command runs,
                    // but the final status and closing section are still written.
                    doc = xmldoc.ReadNode(xml_input);
                } catch(Exception e) {
                    response.set_status(-1, e.Message, e.StackTrace);
                }
                if(doc != null) {
                    USER_ID uid = new USER_ID(di.user_pl);
                    // No command runs unless the dispatching user has a registered id.
                    if(uid.id_str == null) {
                        response.set_status(-1, "Missing registered user information", "");
                    } else {
                        // Only element children are selected, so text and comments in the request
                        // are skipped.
                        XmlNodeList nodes = doc.SelectNodes("*");
                        foreach(XmlNode node in nodes) {
                            // Marks where this command's output begins, so that rollback below can
                            // discard it.
                            response.set_rollback_position();
                            try {
                                API_FUNCTION af = API_FUNCTION.Unknown;
                                try {
                                    af = (API_FUNCTION)Enum.Parse(typeof(API_FUNCTION), node.Name, true);
                                } catch {
                                }
                                if(af == API_FUNCTION.Unknown) {
                                    response.set_status(-1, "Unknown command: " + node.Name, "");
                                } else {
                                    response.BeginSection(node.Name + "Response");
                                    switch(af) {
                                        case API_FUNCTION.Query: ssm.Query(node, response); break;
                                        case API_FUNCTION.QueryColumns: ssm.QueryColumns(node, response); break;
                                        case API_FUNCTION.AddColumn: ssm.ColumnFunctions(node, uid, SQL_SERVICE_MAIN.COLUMN_FUNCTION.Add, response); break;
                                        case API_FUNCTION.ModifyColumn: ssm.ColumnFunctions(node, uid, SQL_SERVICE_MAIN.COLUMN_FUNCTION.Modify, response); break;
                                        case API_FUNCTION.DeleteColumn: ssm.ColumnFunctions(node, uid, SQL_SERVICE_MAIN.COLUMN_FUNCTION.Delete, response); break;
                                    }
                                    response.EndSection();
                                }
                            } catch(Exception e) {
                                response.set_status(-1, e.Message, e.StackTrace);
                            }
                            // A non-zero status from an unknown name, the command itself or an
                            // exception discards the command's output and writes a response
                            // section that holds only the status.
                            if(response.StatusNum != 0) {
                                response.rollback();
                                response.BeginSection(node.Name + "Response");
                                response.add_final_status();
                                response.EndSection();
                            }
                        }
                    }
                }
                response.add_final_status();
                response.EndSection();
            } catch(Exception e) {
                // Errors outside the per-command handling are only logged. exit_api comes after
                // this catch, so it runs on both the normal and the exception path.
                ssm.Log.WriteEvent("SqlService", "EXCEPTION:" + e.Message, EVENT_LOG_SERVICE_API.str_to_dbg_xml(e.ToString()));
            }
            api_ctl.exit_api();
        }
    }
}
