namespace TalriVia {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Linq;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// One database reached through an ADO.NET provider: SQL_UTIL (SQL Server), ODBC_UTIL (an
    /// ODBC data source) or SQLCE_UTIL (a SQL Server Compact file). connect_to_server names the
    /// server and the account, open_connection opens one connection to a database of it, and the
    /// other calls work on that connection until close_connection. A call that fails returns
    /// false, null or -1 and leaves the reason in last_error_str.
    /// Tables, columns, column lists and where clauses are SQL text of the caller's.
    /// </summary>
    internal abstract class DATABASE_UTIL {
        public enum DATABASE_TYPE {
            SQL,
            SQLCE,
            ODBC
        }
        public readonly DATABASE_TYPE db_type;
        public string last_error_str = string.Empty;
        public bool datetime_is_local;                  //  the database holds local times, not UTC
        public bool include_milliseconds;               //  times read come with their milliseconds
        public int command_timeout_seconds = -1;        //  -1: the provider's own
        protected string server_name, user_name, password;
        protected DbConnection connection;

        protected DATABASE_UTIL(DATABASE_TYPE db_type) {
            this.db_type = db_type;
        }

        //  A connection, not yet open, to a database of the server (null: the account's own).
        protected abstract DbConnection new_connection(string database_name);

        protected bool set_error(Exception e) {
            last_error_str = e.Message;
            return false;
        }

        public virtual bool connect_to_server(string server_name, string user_name, string password, string database_name) {
            this.server_name = server_name;
            this.user_name = user_name;
            this.password = password;
            try {
                using(new_connection(database_name)) {
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        //  Connects to the server with the process's own account; returns the server's name and
        //  version, or null.
        public string init_server(string server_name) {
            if(!connect_to_server(server_name, null, null, null) || !open_connection(null)) {
                return null;
            }
            string driver = db_type + " " + connection.DataSource + " " + connection.ServerVersion;
            close_connection();
            return driver;
        }

        public bool open_connection(string database_name) {
            close_connection();
            try {
                connection = new_connection(database_name);
                connection.Open();
                return true;
            } catch(Exception e) {
                close_connection();
                return set_error(e);
            }
        }

        public bool open_connection_with_retries(string database_name, int retries) {
            for(; ; ) {
                if(open_connection(database_name)) {
                    return true;
                }
                if(--retries <= 0) {
                    return false;
                }
                Thread.Sleep(1000);
            }
        }

        public void close_connection() {
            if(connection != null) {
                connection.Dispose();
                connection = null;
            }
        }

        public bool change_database(string database_name) {
            try {
                connection.ChangeDatabase(database_name);
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        protected DbCommand new_command(string sql) {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            if(command_timeout_seconds != -1) {
                cmd.CommandTimeout = command_timeout_seconds;
            }
            return cmd;
        }

        protected bool execute(string sql) {
            try {
                using(DbCommand cmd = new_command(sql)) {
                    cmd.ExecuteNonQuery();
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        //  The start of the select list that keeps a query to count rows ("" when the reader
        //  stops at count itself).
        protected virtual string top(DbCommand cmd, int count) {
            return string.Empty;
        }

        //  Up to count records (all for a negative count), each an object[] of the columns in
        //  order: null for a NULL, a string for a time; null on error.
        public object[] query(string table, int count, string[] columns, string where, string[] order_by) {
            try {
                var records = new List<object>();
                using(DbCommand cmd = new_command(string.Empty)) {
                    cmd.CommandText = "SELECT " + top(cmd, count) + string.Join(", ", columns) + " FROM " + table +
                        (where != null ? " WHERE " + where : string.Empty) +
                        (order_by != null ? " ORDER BY " + string.Join(", ", order_by) : string.Empty);
                    using(DbDataReader reader = cmd.ExecuteReader()) {
                        while((count < 0 || records.Count < count) && reader.Read()) {
                            object[] record = new object[reader.FieldCount];
                            reader.GetValues(record);
                            for(int i = 0; i < record.Length; ++i) {
                                if(record[i] is DBNull) {
                                    record[i] = null;
                                } else if(record[i] is DateTime) {
                                    record[i] = format_datetime((DateTime)record[i]);
                                }
                            }
                            records.Add(record);
                        }
                    }
                }
                return records.ToArray();
            } catch(Exception e) {
                set_error(e);
                return null;
            }
        }

        //  UTC as "yyyy-MM-dd HH:mm:ss[.fff]Z"
        string format_datetime(DateTime t) {
            if(datetime_is_local) {
                t = DateTime.SpecifyKind(t, DateTimeKind.Local).ToUniversalTime();
            }
            return t.ToString(include_milliseconds ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss") + "Z";
        }

        //  The value of one column of the first record found; null for a NULL or no record.
        protected byte[] read_column(string table, string where, string column) {
            using(DbCommand cmd = new_command("SELECT " + column + " FROM " + table + " WHERE " + where)) {
                object value = cmd.ExecuteScalar();
                if(value == null) {
                    throw new Exception("No record in " + table + " where " + where);
                }
                return value as byte[];
            }
        }

        //  Writes a binary column as base64; a value equal to empty_value writes nothing.
        public bool read_base64_string_from_column(string table, string where, string column, XmlWriter writer, byte[] empty_value) {
            try {
                byte[] bytes = read_column(table, where, column);
                if(bytes != null && !bytes.SequenceEqual(empty_value)) {
                    writer.WriteBase64(bytes, 0, bytes.Length);
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        //  Each column: Name, Type (the database's type name) and Size.
        public SMALL_PROPS[] get_columns(string table) {
            try {
                using(DbCommand cmd = new_command("SELECT * FROM " + table + " WHERE 1=0"))
                using(DbDataReader reader = cmd.ExecuteReader()) {
                    DataTable schema = reader.GetSchemaTable();
                    SMALL_PROPS[] cols = new SMALL_PROPS[reader.FieldCount];
                    for(int i = 0; i < cols.Length; ++i) {
                        cols[i] = new SMALL_PROPS {
                            { "Name", reader.GetName(i) },
                            { "Type", reader.GetDataTypeName(i) },
                            { "Size", schema.Rows[i]["ColumnSize"] }
                        };
                    }
                    return cols;
                }
            } catch(Exception e) {
                set_error(e);
                return null;
            }
        }

        //  column: its name and definition, e.g. "Notes varchar(64) NULL"
        public bool add_column(string table, string column) {
            return execute("ALTER TABLE " + table + " ADD " + column);
        }

        public virtual bool modify_column(string table, string column) {
            return execute("ALTER TABLE " + table + " ALTER COLUMN " + column);
        }

        //  column: its name
        public bool delete_column(string table, string column) {
            return execute("ALTER TABLE " + table + " DROP COLUMN " + column);
        }

        public bool create_table(string table, string[] columns) {
            return execute("CREATE TABLE " + table + " (" + string.Join(", ", columns) + ")");
        }

        public virtual bool create_database(string database_name, string path_and_filename, GreekTools.SQL_COLLATION collation) {
            last_error_str = "A " + db_type + " database is not created here";
            return false;
        }
    }
}

namespace TalriVia.GreekTools {
    //  The SQL Server collation of a new database: case insensitive, accent sensitive.
    internal enum SQL_COLLATION {
        CI_AS
    }
}
