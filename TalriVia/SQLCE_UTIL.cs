namespace TalriVia {
    using System.Data.Common;

    /// <summary>
    /// A SQL Server Compact database file through its ADO.NET provider, found by its invariant
    /// name where SQL Server Compact 4.0 is installed. The server name holds the provider's
    /// connection string ("Data Source=" the file).
    /// </summary>
    internal class SQLCE_UTIL: DATABASE_UTIL {
        const string PROVIDER = "System.Data.SqlServerCe.4.0";

        public SQLCE_UTIL()
            : base(DATABASE_TYPE.SQLCE) {
        }

        protected override DbConnection new_connection(string database_name) {
            DbConnection connection = DbProviderFactories.GetFactory(PROVIDER).CreateConnection();
            var csb = new DbConnectionStringBuilder { ConnectionString = server_name };
            if(password != null) {
                csb["Password"] = password;
            }
            connection.ConnectionString = csb.ConnectionString;
            return connection;
        }
    }
}
