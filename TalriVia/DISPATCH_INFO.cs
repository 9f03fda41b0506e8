/*
 * Carries one request through a service call: the caller's user properties, the dispatch object
 * that writes the reply, the optional XmlBin parts and the client zone. It also gives read-only
 * views of the underlying HTTP request. Every request view reads through http_request, and most
 * return an empty string or null when it is unset, so a DISPATCH_INFO can exist without a live
 * request. all_headers rebuilds the header block as text from the known-header array and the
 * unknown-header pairs.
 */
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
		/// <summary>
		/// The reply channel for this request; start_response comes first, then send_response, and
		/// close is called last.
		/// </summary>
		public HTTP_DISPATCH_API http;

		/// <summary>
		/// Parsed XML and binary tail of an XmlBin request body.
		/// </summary>
		public XMLBIN_RECEIVE xmlbin_receive;
		public XMLBIN_SEND xmlbin_send;

		public bool dont_write_response;	// set by a service that wants no reply written at all
		public USER_INFO user_info = new USER_INFO();

		// What the client tells of itself besides its account
		public class USER_INFO
		{
			public int client_zone;		// the x-RZone request header
		}

		internal FB_HTTP_REQUEST http_request;								// You should always use the properties below
		
		///////////////////////////////////////////////
		// Properties read-only
		public virtual int    content_length		{ get { return http_request.content_length; } }
		public virtual string remote_address		{ get { return http_request == null ? string.Empty : http_request.http_connection.remote_address; } }
		public virtual string raw_url				{ get { return http_request == null ? string.Empty : http_request.raw_url; } }
		public virtual string query_str				{ get { return http_request == null ? string.Empty : http_request.query_string; } }
		public virtual string verb					{ get { return http_request == null ? string.Empty : http_request.http_verb_name; } }
		public virtual string header_x_rcon		{ get { return http_request == null ? null : http_request.header_x_rcon; } }

		public virtual string get_known_header_value(int known_index)
		{
			return http_request == null ? null : http_request.get_known_header_value(known_index);
		}

		public virtual string get_unknown_header_value(string name)
		{
			return http_request == null ? null : http_request.get_unknown_header_value(name);
		}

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

		/// <summary>
		/// Known headers are stored by slot, so the loop index is the slot number. It advances even
		/// for empty slots, which keeps each value matched to its name from
		/// HttpWorkerRequest.GetKnownRequestHeaderName. Unknown headers are pairs with the name at
		/// [0] and the value at [1]. Each header becomes one "Name: value" line, and with no
		/// request the result is an empty string.
		/// </summary>
		public virtual string all_headers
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
