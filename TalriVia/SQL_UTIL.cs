namespace TalriVia {
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using System.IO;

    /// <summary>
    /// A SQL Server database through System.Data.SqlClient. With no user name the connection
    /// signs on with the process's Windows account.
    /// </summary>
    internal class SQL_UTIL: DATABASE_UTIL {
        readonly bool encrypt;

        public SQL_UTIL(bool encrypt)
            : base(DATABASE_TYPE.SQL) {
            this.encrypt = encrypt;
        }

        protected override DbConnection new_connection(string database_name) {
            var csb = new SqlConnectionStringBuilder();
            csb.DataSource = server_name;
            if(user_name != null) {
                csb.UserID = user_name;
                csb.Password = password ?? string.Empty;
            } else {
                csb.IntegratedSecurity = true;
            }
            if(database_name != null) {
                csb.InitialCatalog = database_name;
            }
            csb.Encrypt = encrypt;
            return new SqlConnection(csb.ConnectionString);
        }

        protected override string top(DbCommand cmd, int count) {
            if(count < 0) {
                return string.Empty;
            }
            cmd.Parameters.Add(new SqlParameter("@count", count));
            return "TOP (@count) ";
        }

        static string quote_name(string name) {
            return "[" + name.Replace("]", "]]") + "]";
        }

        //  A string as a SQL literal; NULL for null.
        public string format_data(string data) {
            return data == null ? "NULL" : "'" + data.Replace("'", "''") + "'";
        }

        //  path_and_filename: the data file, without its extension
        public override bool create_database(string database_name, string path_and_filename, GreekTools.SQL_COLLATION collation) {
            return execute("CREATE DATABASE " + quote_name(database_name) +
                " ON (NAME = " + format_data(database_name) + ", FILENAME = " + format_data(path_and_filename + ".mdf") + ")" +
                " COLLATE SQL_Latin1_General_CP1_" + collation);
        }

        public bool delete_database(string database_name) {
            return execute("DROP DATABASE " + quote_name(database_name));
        }

        //  values: SQL literals (format_data); returns the new record's identity, or -1.
        public int add_record(string table, string[] columns, string[] values) {
            try {
                using(DbCommand cmd = new_command("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" +
                        string.Join(", ", values) + "); SELECT CAST(SCOPE_IDENTITY() AS int)")) {
                    object id = cmd.ExecuteScalar();
                    return id is int ? (int)id : -1;
                }
            } catch(Exception e) {
                set_error(e);
                return -1;
            }
        }

        public int get_record_count(string table, string where) {
            try {
                using(DbCommand cmd = new_command("SELECT COUNT(*) FROM " + table + " WHERE " + where)) {
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            } catch(Exception e) {
                set_error(e);
                return -1;
            }
        }

        public bool delete_record(string table, string where) {
            return execute("DELETE FROM " + table + " WHERE " + where);
        }

        //  Deletes the count records lowest in order_column among those where.
        public bool delete_ordered_records(string table, string order_column, int count, string where) {
            try {
                using(DbCommand cmd = new_command("DELETE FROM " + table + " WHERE " + order_column + " IN (SELECT " +
                        "TOP (@count) " + order_column + " FROM " + table + " WHERE " + where + " ORDER BY " + order_column + ")")) {
                    cmd.Parameters.Add(new SqlParameter("@count", count));
                    cmd.ExecuteNonQuery();
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        public bool read_stream_from_column(string table, string where, string column, Stream stream) {
            try {
                byte[] bytes = read_column(table, where, column);
                if(bytes != null) {
                    stream.Write(bytes, 0, bytes.Length);
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }

        //  Stores the rest of the stream from its position.
        public bool save_stream_to_column(string table, string where, string column, Stream stream) {
            try {
                var data = new MemoryStream();
                stream.CopyTo(data);
                using(DbCommand cmd = new_command("UPDATE " + table + " SET " + column + " = @data WHERE " + where)) {
                    cmd.Parameters.Add(new SqlParameter("@data", SqlDbType.Image) { Value = data.ToArray() });
                    cmd.ExecuteNonQuery();
                }
                return true;
            } catch(Exception e) {
                return set_error(e);
            }
        }
    }
}
