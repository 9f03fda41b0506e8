/*
 * Carries out SQL service commands described by XML nodes: reading rows, listing a table's
 * columns, and adding, modifying or deleting a column. Each command picks a database helper with
 * open_target_api (a mapped SQL CE file, ODBC or SQL Server) and checks its required fields. It
 * then opens the connection inside a DB_TRANSACTION, which also takes one of four throttle slots
 * and gives back both on dispose. Rows, columns and status go to the DISPATCH_RESPONSE, and
 * API_LOG records entry, exit and errors. read_config must run first to load the defaults, the SQL
 * CE map and the command timeout.
 */
namespace TalriVia {
    using System;
    using System.Xml;
    using System.Data.Odbc;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    internal class SQL_SERVICE_MAIN: IDisposable {
        /// <summary>
        /// These fallbacks, set by read_config, are used when a request gives no Server element.
        /// </summary>
        string DefaultSqlServer = string.Empty, DefaultOdbcDsn = string.Empty;
        bool DefaultToOdbc;
        /// <summary>
        /// Maps upper-cased database names to SQL CE data source paths. It stays null until the
        /// configuration has at least one usable SqlCeMap entry.
        /// </summary>
        Dictionary<string, string> SqlCeMap;
        /// <summary>
        /// At most four commands hold a connection at once; further callers block in
        /// DB_TRANSACTION.init until a slot is released.
        /// </summary>
        Semaphore throttle = new Semaphore(4, 4);
        /// <summary>
        /// -1 means no timeout is configured. The value is copied to the helper only in Query.
        /// </summary>
        int CommandTimeout = -1;
        /// <summary>
        /// One zero byte, created once and passed to every binary column read.
        /// </summary>
        readonly byte[] byte_array_of_zero = new byte[1];
        public HTTP_SVC_EVENT_LOG Log;
        /// <summary>
        /// Each column's Type element is parsed case-insensitively into these values. BINARY and
        /// IMAGE columns are fetched separately, XML is inserted as raw markup, and all other
        /// values are written as tag text.
        /// </summary>
        enum SQL_QUERY_DATA_TYPE {
            INT,
            STRING,
            XML,
            BINARY,
            IMAGE,
            UNKNOWN
        }
        public void Dispose() {
            if(throttle != null) {
                throttle.Close();
                throttle = null;
            }
        }
        /// <summary>
        /// Reads up to Count rows (default 10000) from Table. Each Column node's Sql expression, or
        /// its Name when Sql is absent, is selected. One Record section is written per row, with
        /// one entry per column named by the column's Name. Checks stop at the first missing or
        /// invalid field, and that error becomes the response status.
        /// </summary>
        public void Query(XmlNode cmd_node, DISPATCH_RESPONSE response) {
            DATABASE_UTIL db = null;
            API_LOG al = new API_LOG(Log);
            al.enter("Query");
            try {
                FB_ERROR err = null;
                string server_name = xml_node_str(cmd_node, "Server", "");
                var odbc_dsn = xml_node_str(cmd_node, "OdbcDsn", "");
                string database_name = xml_node_str(cmd_node, "Database", "");
                string table = xml_node_str(cmd_node, "Table", "");
                string where_str = xml_node_str(cmd_node, "Select", "");
                string orderby_str = xml_node_str(cmd_node, "OrderBy", "");
                var datetime_is_local = xml_node_int(cmd_node, "DateTimeIsLocal", 0);
                XmlNodeList columns = cmd_node.SelectNodes("Column");
                // May rewrite server_name and database_name, so the logging and the checks below
                // see the resolved values. For example, with no Server and ODBC as the default
                // API, the server becomes the default DSN and the database becomes "ODBC".
                db = open_target_api(ref server_name, odbc_dsn, ref database_name);
                if(Log.LogDebug) {
                    al.WriteEvent("Server: " + server_name, null);
                    al.WriteEvent("Database: " + database_name, null);
                    al.WriteEvent("Table: " + table, null);
                    al.WriteEvent("Select: " + where_str, null);
                    al.WriteEvent("OrderBy: " + orderby_str, null);
                    al.WriteEvent("DateTimeIsLocal: " + datetime_is_local, null);
                }
                // A server name is required only for the SQL Server helper. ODBC takes its server
                // from the DSN, and SQL CE builds it from the mapped path.
                if(server_name.Length == 0 && db.db_type == DATABASE_UTIL.DATABASE_TYPE.SQL) {
                    err = new FB_ERROR("Missing 'Server' name");
                } else if(database_name.Length == 0) {
                    err = new FB_ERROR("Missing 'Database' name");
                } else if(table.Length == 0) {
                    err = new FB_ERROR("Missing 'Table' name");
                } else if(columns.Count == 0) {
                    err = new FB_ERROR("Missing 'Column' definitions");
                } else if(!validate_sql_syntax(where_str)) {
                    err = new FB_ERROR("Invalid 'Select'");
                } else {
                    string[] column_names = new string[columns.Count];
                    string[] column_selects = new string[columns.Count];
                    SQL_QUERY_DATA_TYPE[] types = new SQL_QUERY_DATA_TYPE[columns.Count];
                    // key holds the index of the last non-binary column whose Unique or Identity
                    // value is non-zero. Binary columns are fetched again by this column's value.
                    int key = -1;
                    bool has_bits = false;
                    int i = 0;
                    // Example: columns Id (Type INT, Unique 1) and Photo (Type IMAGE) give key 0
                    // and has_bits true.
                    foreach(XmlNode node in columns) {
                        column_names[i] = xml_node_str(node, "Name", "");
                        // An empty Sql element yields an empty string rather than the Name,
                        // because the default applies only when the element is absent.
                        column_selects[i] = xml_node_str(node, "Sql", column_names[i]);
                        try {
                            string type_str = xml_node_str(node, "Type", SQL_QUERY_DATA_TYPE.UNKNOWN.ToString());
                            SQL_QUERY_DATA_TYPE type = (SQL_QUERY_DATA_TYPE)Enum.Parse(typeof(SQL_QUERY_DATA_TYPE), type_str, true);
                            types[i] = type; 
                            if(type == SQL_QUERY_DATA_TYPE.BINARY || type == SQL_QUERY_DATA_TYPE.IMAGE) {
                                has_bits = true;
                            } else if(xml_node_int(node, "Unique", 0) != 0 || xml_node_int(node, "Identity", 0) != 0) {
                                key = i;
                            }
                        } catch {
                            types[i] = SQL_QUERY_DATA_TYPE.UNKNOWN;
                        }
                        ++i;
                    }
                    // Binary data is fetched by matching the key column, so it cannot be returned
                    // without one.
                    if(has_bits && key == -1) {
                        err = new FB_ERROR("A 'Unique' column must be specified to retrieve binary data");
                    } else {
                        using(var db_transaction = new DB_TRANSACTION()) {
                            if(!db_transaction.init(this, db, server_name, database_name, cmd_node)) {
                                err = new FB_ERROR(db.last_error_str);
                            } else {
                            db.datetime_is_local = datetime_is_local != 0;
                            db.command_timeout_seconds = CommandTimeout;
                            // An empty Select or OrderBy is passed as null. OrderBy is split on
                            // commas, so "Name,Id DESC" becomes two entries.
                            object[] output_record_array = db.query(
                                    table,
                                    xml_node_int(cmd_node, "Count", 10000),
                                    column_selects,
                                    where_str.Length > 0 ? where_str : null,
                                    orderby_str.Length > 0 ? orderby_str.Split(new char[] { ',' }) : null);
                                if(output_record_array == null) {
                                    err = new FB_ERROR(db.last_error_str);
                                } else {
                                    foreach(object[] returned_record in output_record_array) {
                                        response.BeginSection("Record");
                                        i = 0;
                                        // Values arrive in column order, so i indexes column_names
                                        // and types in parallel.
                                        foreach(object val in returned_record) {
                                            if(val == null) {
                                                // A database null is written as the literal text
                                                // null.
                                                response.AddTag(column_names[i], "null");
                                            } else {
                                                switch(types[i]) {
                                                    case SQL_QUERY_DATA_TYPE.XML:
                                                        // An XML column is written unescaped and without a
                                                        // tag named after the column.
                                                        response.AddRaw(val.ToString());
                                                        break;
                                                    case SQL_QUERY_DATA_TYPE.BINARY:
                                                    case SQL_QUERY_DATA_TYPE.IMAGE:
                                                        response.BeginSection(column_names[i]);
                                                        // The binary value is read with a separate where
                                                        // clause on the key column, and single quotes in the
                                                        // key value are doubled. For example, the key value
                                                        // O'Brien gives Id='O''Brien'. The base64 text goes
                                                        // inside a section named after the column.
                                                        if(!db.read_base64_string_from_column(
                                                                table,
                                                                column_names[key] + "='" + returned_record[key].ToString().Replace("'", "''") + "'",
                                                                column_names[i],
                                                                response.xml_text_writer,
                                                                byte_array_of_zero)) {
                                                            err = new FB_ERROR(db.last_error_str);
                                                        }
                                                        response.EndSection();
                                                        break;
                                                    default:
                                                        response.AddTag(column_names[i], val.ToString());
                                                        break;
                                                }
                                            }
                                            ++i;
                                        }
                                        response.EndSection();
                                        // After a failed binary read, this record is closed and no
                                        // further records are written; records already written
                                        // stay in the output.
                                        if(err != null)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                if(err == null) {
                    // On success, the response's current status text is kept, with number 0.
                    response.AddStatus(response.Status, 0);
                } else {
                    al.set_dbg_str(err.error_message);
                    response.AddStatus(err.error_message, (int)err.error_number);
                }
            } catch(Exception e) {
                response.set_status(-1, e.Message, e.StackTrace);
                al.set_exception_dbg_str(e.ToString());
            }
            al.leave();
        }

        /// <summary>
        /// Scans character by character and tracks whether the position is inside a single-quoted
        /// literal, treating a doubled quote inside a literal as an escaped quote. Example:
        /// name='a;b' passes, name='a'';x' passes, and id=1;x fails.
        /// </summary>
        bool validate_sql_syntax(string where_str) {
            bool inside_q = false;
            char[] chars = where_str.ToCharArray();
            int num_chars = chars.Length;
            for(int i = 0; i < num_chars; ) {
                char ch = chars[i++];
                if(ch == '\'') {
                    if(!inside_q) {
                        inside_q = true;
                    } else {
                        if(i >= num_chars) {
                            //  this migh only happen because of 
                            //  'where foo='adskl;aksld;''
                            //  so it's not serious at this point
                            break;
                        }
                        // A doubled quote is consumed as one escaped character, so the scan stays
                        // inside the literal.
                        if(chars[i] == '\'') {
                            ++i;
                        } else {
                            inside_q = false;
                        }
                    }
                } else if(ch == ';' && !inside_q) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one Column section per table column, with its Name, Type and Length; Length comes
        /// from the helper's Size property. This command needs no Column definitions and no Select.
        /// </summary>
        public void QueryColumns(XmlNode cmd_node, DISPATCH_RESPONSE response) {
            DATABASE_UTIL db = null;
            API_LOG al = new API_LOG(Log);
            al.enter("QueryColumns");
            try {
                FB_ERROR err = null;
                string server_name = xml_node_str(cmd_node, "Server", "");
                var odbc_dsn = xml_node_str(cmd_node, "OdbcDsn", "");
                string database_name = xml_node_str(cmd_node, "Database", "");
                string table = xml_node_str(cmd_node, "Table", "");

                db = open_target_api(ref server_name, odbc_dsn, ref database_name);
                if(Log.LogDebug) {
                    al.WriteEvent("Server: " + server_name, null);
                    al.WriteEvent("Database: " + database_name, null);
                    al.WriteEvent("Table: " + table, null);
                }
                if(server_name.Length == 0 && db.db_type == DATABASE_UTIL.DATABASE_TYPE.SQL) {
                    err = new FB_ERROR("Missing 'Server' name");
                } else if(database_name.Length == 0) {
                    err = new FB_ERROR("Missing 'Database' name");
                } else if(table.Length == 0) {
                    err = new FB_ERROR("Missing 'Table' name");
                } else {
                    using(var db_transaction = new DB_TRANSACTION()) {
                        if(!db_transaction.init(this, db, server_name, database_name, cmd_node)) {
                            err = new FB_ERROR(db.last_error_str);
                        } else {
                            SMALL_PROPS[] cols = db.get_columns(table);
                            if(cols == null) {
                                err = new FB_ERROR(db.last_error_str);
                            } else {
                                foreach(var col in cols) {
                                    response.BeginSection("Column");
                                    response.AddTag("Name", col.get_str("Name"));
                                    response.AddTag("Type", col.get_str("Type"));
                                    response.AddTag("Length", col.get_int("Size").ToString());
                                    response.EndSection();
                                }
                            }
                        }
                    }
                }
                if(err == null) {
                    response.AddStatus(response.Status, 0);
                } else {
                    al.set_dbg_str(err.error_message);
                    response.AddStatus(err.error_message, (int)err.error_number);
                }
            } catch(Exception e) {
                response.set_status(-1, e.Message, e.StackTrace);
                al.set_exception_dbg_str(e.ToString());
            }
            al.leave();
        }

        public enum COLUMN_FUNCTION {
            Add, Modify, Delete
        }
        /// <summary>
        /// Requires both low privilege bits, then checks the required fields and applies the single
        /// requested change to Table using the Column text. The status is written the same way as
        /// in Query.
        /// </summary>
        public void ColumnFunctions(XmlNode cmd_node, USER_ID user_id, COLUMN_FUNCTION cf, DISPATCH_RESPONSE response) {
            DATABASE_UTIL db = null;
            API_LOG al = new API_LOG(Log);
            if(cf == COLUMN_FUNCTION.Add) {
                al.enter("AddColumn");
            } else if(cf == COLUMN_FUNCTION.Modify) {
                al.enter("ModifyColumn");
            } else {
                al.enter("DeleteColumn");
            }
            try {
                FB_ERROR err = null;
                // For example, privileges of 1 or 2 are refused, and 3 or 7 are allowed.
                if((user_id.privileges & 3) != 3) {                                             //  must have admin rights to do this
                    err = new FB_ERROR("Access denied");
                } else {
                    string server_name = xml_node_str(cmd_node, "Server", "");
                    var odbc_dsn = xml_node_str(cmd_node, "OdbcDsn", "");
                    string database_name = xml_node_str(cmd_node, "Database", "");
                    string table = xml_node_str(cmd_node, "Table", "");
                    // The Column text is passed unchanged to the helper for all three operations.
                    string column = xml_node_str(cmd_node, "Column", "");
                    db = open_target_api(ref server_name, odbc_dsn, ref database_name);
                    if(Log.LogDebug) {
                        al.WriteEvent("Server: " + server_name, null);
                        al.WriteEvent("Database: " + database_name, null);
                        al.WriteEvent("Table: " + table, null);
                        al.WriteEvent("Column: " + column, null);
                    }
                    if(server_name.Length == 0 && db.db_type == DATABASE_UTIL.DATABASE_TYPE.SQL) {
                        err = new FB_ERROR("Missing 'Server' name");
                    } else if(database_name.Length == 0) {
                        err = new FB_ERROR("Missing 'Database' name");
                    } else if(table.Length == 0) {
                        err = new FB_ERROR("Missing 'Table' name");
                    } else if(column.Length == 0) {
                        err = new FB_ERROR("Missing 'Column' definition");
                    } else {
                        using(var db_transaction = new DB_TRANSACTION()) {
                            if(!db_transaction.init(this, db, server_name, database_name, cmd_node)) {
                                err = new FB_ERROR(db.last_error_str);
                            } else {
                                bool result;
                                if(cf == COLUMN_FUNCTION.Add) {
                                    result = db.add_column(table, column);
                                } else if(cf == COLUMN_FUNCTION.Modify) {
                                    result = db.modify_column(table, column);
                                } else {
                                    result = db.delete_column(table, column);
                                }
                                if(!result) {
                                    err = new FB_ERROR(db.last_error_str);
                                }
                            }
                        }
                    }
                }
                if(err == null) {
                    response.AddStatus(response.Status, 0);
                } else {
                    al.set_dbg_str(err.error_message);
                    response.AddStatus(err.error_message, (int)err.error_number);
                }
            } catch(Exception e) {
                response.set_status(-1, e.Message, e.StackTrace);
                al.set_exception_dbg_str(e.ToString());
            }
            al.leave();
        }

        /// <summary>
        /// The SQL CE map is checked first, by the upper-cased database name, whatever server was
        /// given. An empty server then selects ODBC when ODBC is the default or a DSN was given,
        /// and otherwise the default SQL server. A non-empty server always gives SQL Server, and
        /// any DSN is ignored. Example: Database "sales" with a map key SALES gives SQLCE_UTIL, and
        /// database_name becomes the mapped path.
        /// </summary>
        DATABASE_UTIL open_target_api(ref string server_name, string odbc_dsn, ref string database_name) {
            string ce_path;
            if(SqlCeMap != null && SqlCeMap.TryGetValue(database_name.ToUpper(), out ce_path)) {
                database_name = ce_path;
                return new SQLCE_UTIL();
            }
            if(server_name.Length == 0) {
                if(DefaultToOdbc || odbc_dsn.Length != 0) {
                    server_name = odbc_dsn.Length != 0 ? odbc_dsn : DefaultOdbcDsn;
                    database_name = "ODBC";
                    return new ODBC_UTIL();
                } else {
                    server_name = DefaultSqlServer;
                }
            }
            return new SQL_UTIL(false);
        }

        /// <summary>
        /// Loads LOADER_SERVER.config_filename. Up to six attempts are made, 100 ms apart, while
        /// the file cannot be loaded or parsed. A missing SqlService section is not an error.
        /// Errors found inside the section are returned without a retry. Returns the last error, or
        /// null on success.
        /// </summary>
        public FB_ERROR read_config(string override_config_file_name) {
            FB_ERROR err = null;
            string config_file;
            config_file = LOADER_SERVER.config_filename;
            int retries = 6;
            for(; ; ) {
                try {
                    err = null;
                    var d = new XmlDocument();
                    d.Load(config_file);
                    XmlNode node;
                    if((node = d.DocumentElement.SelectSingleNode("SqlService")) != null) {
                        try {
                            DefaultSqlServer = xml_node_str(node, "SqlServer", string.Empty);
                            DefaultOdbcDsn = xml_node_str(node, "OdbcDsn", string.Empty);
                            DefaultToOdbc = xml_node_str(node, "DefaultApi", "SQL").ToUpper() == "ODBC";
                            // This error is recorded, but loading the map and the timeout still
                            // goes on.
                            if(DefaultToOdbc && DefaultOdbcDsn.Length == 0) {
                                err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.SQL_NO_DEFAULT_ODBC, "Must provide OdbcDsn if DefaultApi is ODBC");
                            }
                            foreach(XmlNode smap in node.SelectNodes("SqlCeMap")) {
                                XmlAttribute a = smap.Attributes["Db"];
                                if(a != null & smap.InnerText.Length > 0) {
                                    if(SqlCeMap == null)
                                        SqlCeMap = new Dictionary<string, string>();
                                    // Entries without a Db attribute or with empty text are
                                    // skipped. A later entry with the same Db, compared
                                    // case-insensitively, replaces the earlier one.
                                    SqlCeMap[a.Value.ToUpper()] = smap.InnerText.Trim();
                                }
                            }
                            // A missing or non-numeric CommandTimeout leaves -1, and only a
                            // configured value is logged.
                            if((CommandTimeout = xml_node_int(node, "CommandTimeout", -1)) != -1) {
                                HTTP_INIT_OVERLAY.loader_log("SQL CommandTimeout = " + CommandTimeout + Environment.NewLine);
                            }
                        } catch(Exception e) {
                            err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.SQL_CONFIG_ERR, e.ToString());
                        }
                    }
                    // Any successful load ends the loop, even when err was set by a settings
                    // error.
                    break;
                } catch {
                    err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.SQL_CANNOT_READ_CONFIG, config_file);
                }
                // Six attempts means five waits, about half a second in all, before the read error
                // is returned.
                if(--retries > 0) {
                    Thread.Sleep(100);
                } else break;
            }
            return err;
        }
        
        /// <summary>
        /// Uses the first node that the XPath expression matches and returns its trimmed inner
        /// text. A missing node or an invalid expression gives default_value, while a node that is
        /// present but empty gives "".
        /// </summary>
        internal static string xml_node_str(XmlNode node, string select, string default_value) {
            try {
                if((node = node.SelectSingleNode(select)) != null) {
                    return node.InnerText.Trim();
                }
            } catch {
            }
            return default_value;
        }

        /// <summary>
        /// A missing node or text that is not an integer gives default_value; for example, a Count
        /// of "abc" gives 10000.
        /// </summary>
        internal int xml_node_int(XmlNode node, string select, int default_value) {
            try {
                var s = xml_node_str(node, select, null);
                int i;
                if(s != null && int.TryParse(s, out i))
                    return i;
            } catch {
            }
            return default_value;
        }

        /// <summary>
        /// Pairs a throttle slot with an open connection for the length of a using block. Dispose
        /// closes the connection only if init connected and opened it, and releases the slot only
        /// if WaitOne succeeded. So a failed connect still gives its slot back.
        /// </summary>
        class DB_TRANSACTION: IDisposable {
            DATABASE_UTIL db;
            SQL_SERVICE_MAIN sql_main;
            internal bool init(SQL_SERVICE_MAIN sql_main, DATABASE_UTIL db, string server_name, string database_name, XmlNode cmd_node) {
                // UserName and Password come from the command node, and both default to empty.
                return init(sql_main, db, server_name, database_name, SQL_SERVICE_MAIN.xml_node_str(cmd_node, "UserName", string.Empty), SQL_SERVICE_MAIN.xml_node_str(cmd_node, "Password", string.Empty));
            }
            internal bool init(SQL_SERVICE_MAIN sql_main, DATABASE_UTIL db, string server_name, string database_name, string user_name, string password) {
                try {
                    // Waits with no timeout for one of the four slots.
                    if(sql_main.throttle.WaitOne()) {
                        this.sql_main = sql_main;
                        if(db.db_type == DATABASE_UTIL.DATABASE_TYPE.SQLCE) {
                            server_name = "Data Source=" + database_name;                          //  SQLCE UTIL uses the server name to hold the provider string
                        }
                        // An empty user name sends null for both the user name and the password,
                        // so any password given is dropped.
                        if(user_name.Length == 0) {
                            password = null;
                            user_name = null;
                        }
                        if(	db.connect_to_server(server_name, user_name, password, database_name) &&
                            db.open_connection(database_name) ) {
                            // db is stored only after both steps succeed, so Dispose never closes
                            // a connection that was not opened.
                            this.db = db;
                            return true;
                        }
                    }
                } catch(Exception e) {
                    // Exceptions become last_error_str, which the commands read to build their
                    // FB_ERROR.
                    db.last_error_str = e.Message;
                }
                return false;
            }
            public void Dispose() {
                if(db != null) {
                    try {
                        db.close_connection();
                    } catch {
                    }
                    db = null;
                }
                if(sql_main != null) {
                    try {
                        sql_main.throttle.Release();
                    } catch {
                    }
                    sql_main = null;
                }
            }
        }
        /// <summary>
        /// Logs ENTER and LEAVE events when the log level is at least the given threshold, which
        /// defaults to Timing. Below the threshold, leave writes an event only after
        /// set_exception_dbg_str, and set_dbg_str alone only attaches detail to a LEAVE that is
        /// already logged.
        /// </summary>
        class API_LOG {
            private HTTP_SVC_EVENT_LOG m_ls;
            private bool m_do_logging;
            private bool m_exception = false;
            private string m_function_name_str;
            private string m_dbg_str_xml = null;
            public API_LOG(HTTP_SVC_EVENT_LOG ls) {
                init(ls, Utils.LogLevels.Timing);
            }
            public API_LOG(HTTP_SVC_EVENT_LOG ls, Utils.LogLevels log_at_or_above_this_level) {
                init(ls, log_at_or_above_this_level);
            }
            void init(HTTP_SVC_EVENT_LOG ls, Utils.LogLevels log_at_or_above_this_level) {
                m_ls = ls;
                m_do_logging = m_ls.LogLevel >= log_at_or_above_this_level;
            }
            public void enter(string function_name_str) {
                m_function_name_str = function_name_str;
                if(m_do_logging) {
                    WriteEvent("ENTER " + function_name_str, null);
                }
            }
            public void leave() {
                leave(null);
            }
            public void leave(string extra_stuff) {
                if(m_do_logging) {
                    WriteEvent("LEAVE " + m_function_name_str + (extra_stuff != null ? extra_stuff : ""), m_dbg_str_xml);
                } else if(m_exception) {
                    WriteEvent("EXCEPTION in " + m_function_name_str + (extra_stuff != null ? extra_stuff : ""), m_dbg_str_xml);
                }
            }
            /// <summary>
            /// Wraps the text in a Debug element and lets XmlDocument escape it; for example,
            /// a&lt;b gives &lt;Debug&gt;a&amp;lt;b&lt;/Debug&gt;. A null input, or any failure,
            /// gives null.
            /// </summary>
            public static string str_to_dbg_xml(string dbg_str) {
                if(dbg_str != null) {
                    try {
                        XmlDocument d = new XmlDocument();
                        XmlNode n = d.AppendChild(d.CreateElement("Debug"));
                        n.AppendChild(d.CreateTextNode(dbg_str));
                        return d.InnerXml;
                    } catch {
                    }
                }
                return null;
            }
            public void set_dbg_str(string dbg_str) {
                m_dbg_str_xml = str_to_dbg_xml(dbg_str);
            }
            public void set_exception_dbg_str(string dbg_str) {
                m_exception = true;
                m_dbg_str_xml = str_to_dbg_xml(dbg_str);
            }
            public void WriteEvent(string msg, string dbg_xml_or_null) {
                m_ls.WriteEvent("SqlService", msg, dbg_xml_or_null);
            }
        }
    }
}
