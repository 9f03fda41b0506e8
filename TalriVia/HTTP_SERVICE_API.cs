/*
 * Contract for the server-wide service: it turns an XML request into an XML reply, reports the
 * server's name, URLs, host and ports, and registers or removes service users by name and
 * password.
 */
using System.Xml;

namespace TalriVia
{
	public abstract class HTTP_SERVICE_API
	{
		// The running service, and what it was started with (filled when it starts)
		public static HTTP_SERVICE_API http_service;
		public string server_url;
		public string server_ssl_url;
		public string server_host_address;
		public int server_port_number;
		public int server_ssl_port_number;

		public abstract void dispatch( XmlTextReader xml_input, XmlTextWriter xml_output );

		public abstract string get_server_name();
		public abstract string get_server_url();
		public abstract string get_server_ssl_url();
		public abstract string get_server_api_path();
		public abstract string get_server_host_name();
		public abstract string get_server_host_address();
		public abstract int get_server_port_number();
		public abstract int get_server_ssl_port_number();

		public abstract bool register_service_user( string user_name, string password );
		public abstract bool unregister_service_user( string user_name );
	}
}
