/*
 * Lets an API handler build and send an XML reply over a connection it has taken over.
 * start_response creates a response temp stream and opens the root element. send_response appends
 * Status and StatusNum, ends the document and hands the stream to the web server. close releases
 * the connection and temp files once. start_response must succeed before send_response; if temps
 * cannot be created it returns null on a first call.
 */
using System.Xml;

namespace TalriVia
{
	public class _HTTP_DISPATCH_API : HTTP_DISPATCH_API
	{
		internal readonly WEB_SERVER web_server;
		internal readonly WEB_SERVER.API_TARGET_TYPE api_tt;

		internal bool managed_response;
		internal int managed_response_identity;

		internal TMP_FILE_INFO request_tfi;
		TMP_FILE_INFO response_tfi;
		XmlTextWriter response_tr;
		internal _FB_HTTP_CONNECTION _http_con;		// shares with http_con

		internal _HTTP_DISPATCH_API
		(
			WEB_SERVER web_server, _FB_HTTP_CONNECTION http_con,
			WEB_SERVER.API_TARGET_TYPE api_tt
		)
			: base(http_con,http_con.fb_as.socket)
		{
			this._http_con = http_con;
			this.web_server = web_server;
			this.api_tt = api_tt;
		}

		public override void manage_response(int identity)
		{
			managed_response = true;
			managed_response_identity = identity;
		}

		public override XmlTextWriter start_response()
		{
			return start_response(null,0);
		}

		public override XmlTextWriter start_response(string document_element)
		{
			return start_response(document_element,0);
		}

		public override XmlTextWriter start_response
		(
			string document_element, int assumed_content_length
		)
		{
			if (web_server.tfq.create_tmp_files
				(assumed_content_length,false,out response_tfi))
			{
				response_tr = new XmlTextWriter
					(response_tfi.response.stream,WEB_SERVER.utf8_without_bom);
				response_tr.WriteStartDocument();
				if (document_element==null)
				{
					response_tr.WriteStartElement("HttpService");
					response_tr.WriteAttributeString("version","1.0");
				}
				else
				{
					response_tr.WriteStartElement(document_element);
				}
			}
			return response_tr;
		}

		public override void send_response()
		{
			send_response("Command Complete","0");
		}

		public override void send_response(string status_str, string status_num_str)
		{
			response_tr.WriteElementString("Status",status_str);
			response_tr.WriteElementString("StatusNum",status_num_str);
			response_tr.WriteEndElement();
			response_tr.WriteEndDocument();
			response_tr.Flush();

			web_server.WriteResponse(_http_con,
				WEB_SERVER.API_TARGET_TYPE.HTTPSERVICE,
				null,
				ref response_tfi.response,
				this,
				xmlbin_send
			);
			http_con.output_stream.Flush();
		}

		public override void send_get_response
		(
			int http_status, string more_headers_or_null,
			bool keep_alive, byte[] content
		)
		{
			// Sends headers sized to content.Length, then the raw bytes, bypassing the XML writer
			// and temp files.
			http_con.keep_alive = keep_alive;
			http_con.send(http_con.make_response_headers
				(http_status,null,more_headers_or_null,content.Length));
			http_con.send(content);
		}

		bool closed;

		public override void close()
		{
			close(true);
		}

		public override void close(bool keep_alive_allowed)
		{
			// The closed flag makes repeated calls no-ops, so the connection and temps are
			// released only once.
			if (!closed)
			{
				closed = true;
				if (!keep_alive_allowed) http_con.keep_alive = false;
			
				_http_con.close_after_taking_over_http_connection();
				if (response_tfi.opened)
				{
					// Temp files are kept when configured or when debug logging is on.
					web_server.tfq.close_temp_files(ref response_tfi,
						web_server.config.keep_temp_files ||
						web_server.Log.LogDebug);
				}
			}
		}
	}
}
