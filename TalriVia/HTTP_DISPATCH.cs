/*
 * Builds the XML reply for a service call and hands the connection back afterwards. start_response
 * opens a temporary response file and writes the root element. send_response closes the document
 * and passes the file to the web server for sending. close releases the file and then either
 * closes the connection or restarts its asynchronous session for the next keep-alive request. tfi
 * and response_tr are shared between these steps, so send_response needs a successful
 * start_response first.
 */
using System.Net.Sockets;
using System.Xml;

namespace TalriVia
{
	internal class HTTP_DISPATCH : HTTP_DISPATCH_API
	{
		private TMP_FILE_INFO tfi;
		private XmlTextWriter response_tr;

		public WEB_SERVER web_server;
		public FB_HTTP_CONNECTION http_con;

		public HTTP_DISPATCH( WEB_SERVER web_server, FB_HTTP_CONNECTION http_con )
			: base( http_con.fb_as.socket )
		{
			this.web_server = web_server;
			this.http_con = http_con;

			tfi = null;
			response_tr = null;
		}

		public override XmlTextWriter start_response()
		{
			return start_response( null );
		}

		public override XmlTextWriter start_response( string document_element )
		{
			// When the temp-file queue cannot supply files, no writer is created and response_tr
			// is returned as it stands, which is null on a fresh dispatch.
			if ((tfi = web_server.tfq.create_tmp_files( 0, false )) != null)
			{
				response_tr = new XmlTextWriter( tfi.response.stream, WEB_SERVER.utf8_without_bom );
		        response_tr.WriteStartDocument();
				if (document_element == null)
				{
			        response_tr.WriteStartElement( "HttpService" );
					response_tr.WriteAttributeString("version", "1.0");
				}
				else
					response_tr.WriteStartElement( document_element );
			}
			return response_tr;

		}

		public override void send_response()
		{
			send_response( "Command Complete", "0" );
		}

		public override void send_response( string status_str, string status_num_str )
		{
			response_tr.WriteElementString( "Status", status_str );
			response_tr.WriteElementString( "StatusNum", status_num_str );

			response_tr.WriteEndElement();
			response_tr.WriteEndDocument();
			response_tr.Flush();

			web_server.WriteResponse( http_con, WEB_SERVER.API_TARGET_TYPE.HTTPSERVICE, null, ref tfi.response, this, xmlbin_send );
			http_con.output_stream.Flush();
		}

		/// <summary>
		/// Bypasses the XML writer and the temp file: the headers carrying the content length are
		/// sent first, then the raw bytes, straight to the connection.
		/// </summary>
		public override void send_get_response( int http_status, string more_headers_or_null, bool keep_alive, byte[] content )
		{
			http_con.keep_alive = keep_alive;
			http_con.send( http_con.make_response_headers( http_status, more_headers_or_null, content.Length ) );
			http_con.send( content );
		}

		public override void close()
		{
			FB_ASYNC_SOCKET fb_take_over_socket_session = null;

			try
			{
				if (http_con == null)
				{
					return;
				}

				if (http_con.keep_alive == false)
				{
					http_con.close();
				}
				else
				{
					fb_take_over_socket_session = http_con.fb_as;
				}


				// Cleared so that a second close returns at once.
				http_con = null;
				
				if (tfi != null)
				{
					web_server.tfq.close_temp_files( tfi, web_server.config.keep_temp_files || web_server.Log.LogDebug );
					tfi = null;
				}

			}
			finally
			{
				// Runs in finally so a keep-alive socket is handed back for its next request even
				// if temp-file cleanup throws.
				if (fb_take_over_socket_session != null)
				{
					fb_take_over_socket_session.start_async_session( null );
				}
			}
		}
	
	}
}
