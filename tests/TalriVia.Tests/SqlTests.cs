using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Xml;
using Xunit;

namespace TalriVia.Tests
{
	// The HTTP server with its SqlService going to the ODBC DSN that .ci/run makes: a PostgreSQL
	// database on 127.0.0.1 (README, "SQL service").
	public class SqlServerFixture : HttpServerFixture
	{
		public const string dsn = "TalriViaSqlService";

		public SqlServerFixture()
			: base("SqlTestRun", "<SqlService><OdbcDsn>" + dsn + "</OdbcDsn><DefaultApi>ODBC</DefaultApi></SqlService>")
		{
		}
	}

	public class SqlTests : IClassFixture<SqlServerFixture>
	{
		readonly SqlServerFixture server;

		// A table of two faxes (the first with a page), made anew for each test
		public SqlTests(SqlServerFixture server)
		{
			this.server = server;
			// xUnit builds a new SqlTests for each test, so the table is dropped and recreated
			// each time. A column left by an earlier test cannot leak into the next.
			using (OdbcConnection db = new OdbcConnection("DSN=" + SqlServerFixture.dsn))
			{
				db.Open();
				foreach (string sql in new[] { "DROP TABLE IF EXISTS sqltests_fax",
					"CREATE TABLE sqltests_fax (id int PRIMARY KEY, recipient varchar(32), sent timestamp, page bytea)",
					"INSERT INTO sqltests_fax VALUES (1, 'Alice', '2024-05-06 07:08:09', decode('49492a00', 'hex')), (2, 'Bob', NULL, NULL)" })
					using (OdbcCommand cmd = new OdbcCommand(sql, db))
						cmd.ExecuteNonQuery();
			}
		}

		// The function's response in the SqlService reply to one command on the table
		XmlNode sql_service(string function, string parameters)
		{
			using (WebClient wc = new WebClient())
			{
				XmlDocument reply = new XmlDocument();
				// The parameters go into the request as raw XML, so callers must escape markup
				// themselves, as "&gt;" in the Query test.
				reply.LoadXml(wc.UploadString(server.base_url + "HttpService.api", "<HttpService><SqlService><" + function + ">" +
					parameters + "</" + function + "></SqlService></HttpService>"));
				// The result is null when the reply has no such response element, and callers
				// indexing it then throw.
				return reply.SelectSingleNode("/HttpService/SqlService/" + function + "Response");
			}
		}

		string[] columns()
		{
			return sql_service("QueryColumns", "<Table>sqltests_fax</Table>").SelectNodes("Column")
				.Cast<XmlNode>().Select(c => c["Name"].InnerText + " " + c["Type"].InnerText + " " + c["Length"].InnerText).ToArray();
		}

		[Fact]
		public void Records_are_queried_and_columns_added_modified_and_deleted()
		{
			XmlNode query = sql_service("Query", "<Table>sqltests_fax</Table><Select>id &gt; 0</Select><OrderBy>id</OrderBy>" +
				"<Column><Name>id</Name><Unique>1</Unique></Column><Column><Name>recipient</Name></Column><Column><Name>sent</Name></Column>" +
				"<Column><Name>page</Name><Type>BINARY</Type></Column>");
			Assert.Equal("0", query["StatusNum"].InnerText);
			// InnerText joins a record's fields with no separator. A NULL field comes back as
			// "null", the timestamp gains a trailing Z, and the page's four bytes come back in
			// Base64. So record 1 reads "1" + "Alice" + "2024-05-06 07:08:09Z" + "SUkqAA==".
			Assert.Equal(new[] { "1Alice2024-05-06 07:08:09ZSUkqAA==", "2Bobnullnull" },
				query.SelectNodes("Record").Cast<XmlNode>().Select(r => r.InnerText).ToArray());

			Assert.Equal("0", sql_service("AddColumn", "<Table>sqltests_fax</Table><Column>notes varchar(16)</Column>")["StatusNum"].InnerText);
			Assert.Contains("notes varchar 16", columns());
			Assert.Equal("0", sql_service("ModifyColumn", "<Table>sqltests_fax</Table><Column>notes varchar(64)</Column>")["StatusNum"].InnerText);
			Assert.Contains("notes varchar 64", columns());
			Assert.Equal("0", sql_service("DeleteColumn", "<Table>sqltests_fax</Table><Column>notes</Column>")["StatusNum"].InnerText);
			string[] left = columns();
			// Only the first two columns are checked in order; int4 is the type name the server
			// reports for an int of length 4.
			Assert.Equal(new[] { "id int4 4", "recipient varchar 32" }, left.Take(2));
			Assert.DoesNotContain(left, c => c.StartsWith("notes "));
		}

		[Fact]
		public void Query_of_a_missing_table_gets_the_error_status()
		{
			XmlNode query = sql_service("Query", "<Table>sqltests_no_such_table</Table><Column><Name>id</Name></Column>");
			// StatusNum is parsed as a signed int and then cast, so it can be compared with the
			// unsigned error number.
			Assert.Equal(new FB_ERROR("").error_number, (uint)int.Parse(query["StatusNum"].InnerText));
			Assert.Contains("sqltests_no_such_table", query["Status"].InnerText);
		}

		[Fact]
		public void Select_with_a_second_statement_is_refused()
		{
			XmlNode query = sql_service("Query", "<Table>sqltests_fax</Table><Select>id = 1; DROP TABLE sqltests_fax</Select><Column><Name>id</Name></Column>");
			Assert.Equal("Invalid 'Select'", query["Status"].InnerText);
			// A semicolon inside a quoted literal is not a second statement, so this Select must
			// pass and match only id 1.
			Assert.Equal("1", sql_service("Query", "<Table>sqltests_fax</Table><Select>recipient = 'a;b' or id = 1</Select><Column><Name>id</Name></Column>")["Record"].InnerText);
		}
	}
}
