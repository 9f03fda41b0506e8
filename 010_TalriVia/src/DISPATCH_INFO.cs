using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Web.Caching;

namespace TalriVia
{
	// Information about the request; this is more than passed to a service_user in the past
	public class DISPATCH_INFO
	{
		///////////////////////////////////////////////
		// Properties WRITE (read?)
		public SMALL_PROPS user_pl;	// user information
		public HTTP_DISPATCH_API http;

		public XMLBIN_RECEIVE xmlbin_receive;
		public XMLBIN_SEND xmlbin_send;

		internal FB_HTTP_REQUEST http_request;								// You should always use the properties below
		
		///////////////////////////////////////////////
		// Properties read-only
		public int    content_length		{ get { return http_request.content_length; } }
		public string remote_address		{ get { return http_request == null ? string.Empty : http_request.http_connection.remote_address; } }
		public string raw_url				{ get { return http_request == null ? string.Empty : http_request.raw_url; } }
		public string query_str				{ get { return http_request == null ? string.Empty : http_request.query_string; } }
		public string verb					{ get { return http_request == null ? string.Empty : http_request.http_verb_name; } }

		public string[] known_request_headers
		{
			get
			{
				if (http_request == null)
					return null;

				return http_request.known_request_headers;
			}
		}

		public string[][] unknown_request_headers
		{
			get
			{
				if (http_request == null)
					return null;

				return http_request.unknown_request_headers;
			}
		}

		public string all_headers
		{
			get
			{
				StringBuilder sb = new StringBuilder();

				if (http_request != null)
				{
					if (http_request.known_request_headers != null)
					{
						int index = 0;
						foreach (string s in http_request.known_request_headers)
						{
							if (!string.IsNullOrEmpty( s ))
							{
								sb.Append( HttpWorkerRequest.GetKnownRequestHeaderName( index ) );
								sb.Append( ": " );
								sb.AppendLine( s );
							}
							index++;
						}
					}
					string[][] x = http_request.unknown_request_headers;
					if (x != null)
					{
						foreach( string[] s in x )
						{
							sb.Append( s[ 0 ] );
							sb.Append( ": " );
							sb.AppendLine( s[ 1 ] );
						}
					}
				}
				return sb.ToString();
			}
		}

	}
}
