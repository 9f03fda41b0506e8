using System.Xml;
using System.Net.Sockets;

namespace TalriVia
{
	/// <summary>
	/// What a service uses to answer one HTTP request. It builds an XML reply with start_response
	/// and send_response, or sends raw bytes with send_get_response, then calls close.
	/// </summary>
	public abstract class HTTP_DISPATCH_API
	{
		public class RESPONSE_INFO
		{
			public int response_code;
			public string headers;
			public string body;
		}

		public readonly Socket socket;
		public FB_HTTP_CONNECTION http_con;
		public bool take_over_session;		// if true, system will leave the socket open when all operations are complete; otherwise the socket will be put into wait mode and the session ended
		public bool empty_response;

		public string response_headers;
		public RESPONSE_INFO response_info;

		// this class generates the following only if the client specified the "x-XmlBin" header
		public XMLBIN_SEND xmlbin_send;

		internal HTTP_DISPATCH_API( Socket s )
		{
			socket = s;
			// By default the session ends when the operations are complete; a service must set
			// take_over_session to keep the socket.
			take_over_session = false;
			xmlbin_send = null;
		}

		internal HTTP_DISPATCH_API( FB_HTTP_CONNECTION http_con, Socket s ) : this( s )
		{
			this.http_con = http_con;
		}

		public abstract void manage_response( int identity );

		/// <summary>
		/// Creates a responses XML document and writes the top level element header.
		/// </summary>
		/// <returns>The resulting XmlTextWriter, or null if unable to create the response file.</returns>
		public abstract XmlTextWriter start_response();

		/// <summary>
		/// Creates a responses XML document and writes the specified top level element header.
		/// </summary>
		/// <param name="document_element"></param>
		/// <returns>The resulting XmlTextWriter, or null if unable to create the response file.</returns>
		public abstract XmlTextWriter start_response( string document_element );
		public abstract XmlTextWriter start_response( string document_element, int assumed_content_length );

		/// <summary>
		/// Send an XML response document to a client.
		/// </summary>
		public abstract void send_response();
		public abstract void send_response( string status_str, string status_num_str );

		/// <summary>
		/// content must not be null; its length is sent as the content length.
		/// </summary>
		public abstract void send_get_response( int http_status, string more_headers_or_null, bool keep_alive, byte[] content );
		
		/// <summary>
		/// This MUST be the last function called in service_user programs
		/// </summary>
		public abstract void close();
		public abstract void close( bool keep_alive_allowed );
	}
	
}
