namespace TalriVia {
    using System.Data.Common;
    using System.Data.Odbc;

    /// <summary>
    /// An ODBC data source through System.Data.Odbc. The server name is the DSN, or a whole ODBC
    /// connection string (one with an '='); the data source names the database. Column changes
    /// are in standard SQL.
    /// </summary>
    internal class ODBC_UTIL: DATABASE_UTIL {
        public ODBC_UTIL()
            : base(DATABASE_TYPE.ODBC) {
        }

        protected override DbConnection new_connection(string database_name) {
            var csb = new OdbcConnectionStringBuilder(server_name.Contains("=") ? server_name : string.Empty);
            if(csb.Dsn.Length == 0 && csb.Driver.Length == 0) {
                csb.Dsn = server_name;
            }
            if(user_name != null) {
                csb["UID"] = user_name;
                csb["PWD"] = password ?? string.Empty;
            }
            return new OdbcConnection(csb.ConnectionString);
        }

        //  column: its name and new type, e.g. "Notes varchar(128)"
        public override bool modify_column(string table, string column) {
            string[] name_type = column.Trim().Split(new char[] { ' ' }, 2);
            return execute("ALTER TABLE " + table + " ALTER COLUMN " + name_type[0] + " SET DATA TYPE " + (name_type.Length > 1 ? name_type[1] : string.Empty));
        }
    }
}
