/*
 * Implements a WebSocket endpoint with a line-based framing of its own: each message is a
 * slash-separated resource, an optional "?query", a line feed, then a text or binary payload.
 * receive runs one loop that joins fragments into whole messages, parses them into
 * FB_WEB_SOCKET_PACKET objects and hands each to the subclass's received_pkt. send builds the same
 * framing under a lock. cancellation_token_source is the shared stop signal: receive cancels it
 * when it ends, close cancels it first, and send returns quietly once it is set. Static helpers
 * convert between JSON and XML through JSON_CONVERT, deserialize packet payloads, pretty-print
 * JSON, pack big-endian integers and build request and response resource strings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO;
using System.Net.WebSockets;
using System.Xml;
using TalriVia.portal_db;
using TalriVia.LogServices;
using System.Xml.Serialization;


namespace TalriVia.web_sockets
{
  /// <summary>
  /// Pairs an auto-reset signal with a packet queue. Both fields stay null until open runs. close
  /// disposes the event and clears the queue, so any later use of the queue throws
  /// NullReferenceException.
  /// </summary>
  internal class CLIENT_INSTANCE
  {
    #region call from received web socket thread!!!!!!

    public AutoResetEvent received_event;
    public Queue<FB_WEB_SOCKET_PACKET> received_pkt_queue;

    #endregion


    public void open()
    {
      // Created unsignaled, so a waiter blocks until Set; each Set releases a single waiter and
      // then resets by itself.
      received_event = new AutoResetEvent(false);
      received_pkt_queue = new Queue<FB_WEB_SOCKET_PACKET>();
    } // open

    public void close()
    {
      // Guards against close being called before open.
      if (received_event != null)
      {
        received_event.Close();
      }
      received_pkt_queue = null;
    } // close

  } // CLIENT_INSTANCE



  /// <summary>
  /// Subclasses must assign web_socket before receive or send runs, and must implement
  /// received_pkt, which receive calls synchronously for each complete text or binary message.
  /// </summary>
  public abstract class FB_WEB_SOCKET
  {
    /// <summary>
    /// Interlocked.Increment on the shared static counter gives each instance a distinct id,
    /// starting at 1, even when instances are built concurrently; it tags every log line.
    /// </summary>
    public string id = Interlocked.Increment(ref global_id).ToString();
    protected WebSocket web_socket;
    /// <summary>
    /// These defaults hold until the peer sends a Close frame, when receive overwrites both fields
    /// with the peer's values.
    /// </summary>
    public WebSocketCloseStatus close_status = WebSocketCloseStatus.NormalClosure;
    public string close_status_description = "Server stopped";
    public CancellationTokenSource cancellation_token_source = new CancellationTokenSource();
    /// <summary>
    /// Starts as the shared NULL_LOGGING instance, so every write_log call below runs without a
    /// null check.
    /// </summary>
    internal FB_WEB_SOCKET_LOGGING_INTERFACE logging = null_logging;

    /// <summary>
    /// Refreshed on every received fragment and on every send that gets past the cancellation
    /// check.
    /// </summary>
    internal DateTime last_activity_date_time = DateTime.Now;

    /// <summary>
    /// Runs on the receive loop. An exception thrown here lands in receive's catch, is logged, and
    /// the loop goes on while the socket is still open.
    /// </summary>
    protected abstract void received_pkt (FB_WEB_SOCKET_PACKET pkt);



    // *************************************************************
    #region utils

    static int global_id = 0;
    static NULL_LOGGING null_logging = new NULL_LOGGING();
    static Encoding utf8_without_bom = new UTF8Encoding(false);

    /// <summary>
    /// Writes the value big-endian (network order). On a little-endian host GetBytes(0x1234) gives
    /// 34 12; reversing it stores 12 34 at buffer[offset] and buffer[offset+1].
    /// </summary>
    public static void set_buffer_word (byte[] buffer, int offset, UInt16 value)
    // http://tools.ietf.org/html/rfc6455#section-5.2
    {
      byte[] value_bytes = BitConverter.GetBytes(value);
      if (BitConverter.IsLittleEndian)
      {
        Array.Reverse(value_bytes);
      }
      Buffer.BlockCopy(value_bytes, 0, buffer, offset, value_bytes.Length);
    }

    /// <summary>
    /// Reads two bytes big-endian. On little-endian hosts it swaps them into a temporary array
    /// first, so stored bytes 12 34 read back as 0x1234.
    /// </summary>
    public static UInt16 get_buffer_word (byte[] buffer, int offset)
    {
      if (BitConverter.IsLittleEndian)
      {
        return BitConverter.ToUInt16(new byte[2] { buffer[offset + 1], buffer[offset + 0] }, 0);
      }
      return BitConverter.ToUInt16(buffer, offset);
    }

    /// <summary>
    /// Four-byte form of set_buffer_word: 0x01020304 is stored as 01 02 03 04.
    /// </summary>
    public static void set_buffer_dword (byte[] buffer, int offset, UInt32 value)
    // http://tools.ietf.org/html/rfc6455#section-5.2
    {
      byte[] value_bytes = BitConverter.GetBytes(value);
      if (BitConverter.IsLittleEndian)
      {
        Array.Reverse(value_bytes);
      }
      Buffer.BlockCopy(value_bytes, 0, buffer, offset, value_bytes.Length);
    }

    /// <summary>
    /// The cast keeps the bit pattern, so -1 is written as FF FF FF FF.
    /// </summary>
    public static void set_buffer_int (byte[] buffer, int offset, int value)
    {
      set_buffer_dword(buffer, offset, (UInt32) value);
    }

    public static UInt32 get_buffer_dword(byte[] buffer, int offset)
    {
      if (BitConverter.IsLittleEndian)
      {
        return BitConverter.ToUInt32(new byte[4] { buffer[offset + 3], buffer[offset + 2], buffer[offset + 1], buffer[offset + 0] }, 0);
      }
      return BitConverter.ToUInt32(buffer, offset);
    }

    /// <summary>
    /// Reverses set_buffer_int: FF FF FF FF reads as 4294967295 and the unchecked cast turns it
    /// back into -1.
    /// </summary>
    public static int get_buffer_int (byte[] buffer, int offset)
    {
      return (int) get_buffer_dword(buffer, offset);
    }


    /// <summary>
    /// A null value yields an empty segment instead of an exception. EscapeDataString
    /// percent-encodes '/', so "a/b" becomes "a%2Fb" and a name cannot add extra resource segments
    /// when receivers split on '/'.
    /// </summary>
    public static string encode_uri (string uri)
    {
      if (uri == null)
      {
        return "";
      }
      return Uri.EscapeDataString(uri);
    }


    /// <summary>
    /// Feeds the JSON text as UTF-8 bytes into JSON_CONVERT, which writes the XML through an
    /// XmlWriter into the StringBuilder. On failure the error passed to FB_EXCEPTION carries the
    /// converter's last error plus the full JSON text.
    /// </summary>
    public static string json_to_xml (string json_str)
    {
      StringBuilder xml = new StringBuilder();

      using (MemoryStream input_json_stream = new MemoryStream(Encoding.UTF8.GetBytes(json_str)))
      {
        XmlWriter xml_writer = Utils.create_xml_writer_to_sb(xml, true, Encoding.UTF8, true);

        JSON_CONVERT.CONVERT_PARAMS cp = new JSON_CONVERT.CONVERT_PARAMS();
        cp.input_type = JSON_CONVERT.TYPE.JSON;
        cp.input_stream = input_json_stream;
        cp.input_stream_encoding = utf8_without_bom;
        cp.output_type = JSON_CONVERT.TYPE.XML;
        cp.output_xml_writer = xml_writer;
        cp.output_stream_encoding = utf8_without_bom;
        cp.xml_space_preserve_attr_as_needed = true;

        JSON_CONVERT converting_mgr = new JSON_CONVERT();
        if (!converting_mgr.convert(ref cp))
        {
          FB_ERROR error = new FB_ERROR(FB_WEB_SOCKETS_MSG_CLASS.FB_ERROR_FB_INVALID_XML_PACKET, converting_mgr.last_error_str);
          error.detailed_error_message = "JSON = \"" + json_str + "\"";
          FB_EXCEPTION.throw_fb_exception(error);
        }
      }
      return xml.ToString();
    } // json_to_xml


    /// <summary>
    /// Strips status elements, converts the XML to JSON, then drops the first and last characters
    /// of the result. That lets build_response_payload_for_request_pkt wrap the output in its own
    /// braces.
    /// </summary>
    public static string xml_to_json (string xml_str)
    {
      // remove StatusNum and Status because not in JSON RESPONSE
      int status_num_index, status_num_final_tag_index;
      string orig_xml_str = xml_str;
      // Only the first occurrence is removed. The span runs from the opening tag through the end
      // of the matching closing tag, so "<a><StatusNum>0</StatusNum><b/></a>" becomes
      // "<a><b/></a>".
      if ((status_num_index = xml_str.IndexOf("<StatusNum>")) != -1)
      {
        if ((status_num_final_tag_index = xml_str.IndexOf("/StatusNum>", status_num_index + "<StatusNum>".Length)) != -1)
        {
          xml_str = xml_str.Remove(status_num_index, (status_num_final_tag_index + "/StatusNum>".Length) - status_num_index);
        }
      }
      int status_index, status_final_tag_index;
      // "<Status>" needs a '>' right after the name, so it matches neither "<StatusNum>" nor
      // "<StatusExt>", and StatusExt survives into the JSON.
      if ((status_index = xml_str.IndexOf("<Status>")) != -1)
      {
        if ((status_final_tag_index = xml_str.IndexOf("/Status>", status_index + "<Status>".Length)) != -1)
        {
          xml_str = xml_str.Remove(status_index, (status_final_tag_index + "/Status>".Length) - status_index);
        }
      }


      using (MemoryStream input_xml_stream = new MemoryStream(utf8_without_bom.GetBytes(xml_str)))
      {
        using (MemoryStream output_json_stream = new MemoryStream(1024))
        {
          JSON_CONVERT converting_mgr = new JSON_CONVERT();
          JSON_CONVERT.CONVERT_PARAMS cp = new JSON_CONVERT.CONVERT_PARAMS();
          cp.input_type = JSON_CONVERT.TYPE.XML;
          cp.input_stream = input_xml_stream;
          cp.input_stream_encoding = utf8_without_bom;
          cp.output_type = JSON_CONVERT.TYPE.JSON;
          cp.output_stream = output_json_stream;
          cp.output_stream_encoding = utf8_without_bom;

          if (!converting_mgr.convert(ref cp))
          {
            FB_ERROR error = new FB_ERROR(FB_WEB_SOCKETS_MSG_CLASS.FB_ERROR_FB_INVALID_JSON_PACKET, converting_mgr.last_error_str);
            error.detailed_error_message = "XML = \"" + orig_xml_str + "\"";
            FB_EXCEPTION.throw_fb_exception(error);
          }
          string json = Encoding.UTF8.GetString(output_json_stream.ToArray());
          // Output shorter than two characters makes Substring throw ArgumentOutOfRangeException.
          return json.Substring(1, json.Length - 2);
        }
      }
    } // xml_to_json



    /// <summary>
    /// Serializes the object to XML with object_name as the root element, then passes it through
    /// xml_to_json, so StatusNum and Status are dropped and the outer characters trimmed.
    /// </summary>
    public static string serialize_to_json (object object_to_serialize, string object_name)
    {
      StringBuilder xml = new StringBuilder();
      Utils.serialize_to_sb(object_to_serialize, xml, true, Encoding.UTF8, false, object_name);
      return FB_WEB_SOCKET.xml_to_json(xml.ToString());
    }


    /// <summary>
    /// Pretty-prints JSON in one pass. quote tracks whether the scan is inside a string, and ignore
    /// skips the character after a backslash so \" does not end the string. For example {"a":1}
    /// becomes "  {", a line "  \"a\": 1" and a line "  }". Whitespace outside strings is copied
    /// unchanged.
    /// </summary>
    public static string format_json (string json)
    {
      var sb = new StringBuilder();
      bool quote = false;
      bool ignore = false;
      int offset = 0;
      char last = ' ';

      for (int i = 0; i < json.Length; i++)
      {
        var ch = json[i];

        if (ignore)
        {
          ignore = false;
          sb.Append(ch);
        }
        else if (ch == '\\')
        {
          ignore = true;
          sb.Append(ch);
        }
        else if (ch == '"')
        {
          quote = !quote;
          sb.Append(ch);
        }
        else if (!quote)
        {
          if (ch == ',')
          {
            sb.Append(ch);
            sb.Append("\r\n");
            sb.Append(' ', offset * 2);
          }
          else if ((ch == '[') || (ch == '{'))
          {
            // No line break before the first bracket, so the output never starts with an empty
            // line.
            if (sb.Length>0)
            {
              sb.Append("\r\n");
            }
            sb.Append(' ', ++offset * 2);
            sb.Append(ch);
            sb.Append("\r\n");
            sb.Append(' ', offset * 2);
          }
          else if ((ch == ']') || (ch == '}'))
          {
            // When the previous character was a closing bracket, that bracket already wrote the
            // line break and indent, so only the bracket is appended.
            switch (last)
            {
              case ']': case '}':
                {
                  sb.Append(ch);
                  break;
                }

              default:
                {
                  sb.Append("\r\n");
                  sb.Append(' ', offset * 2);
                  sb.Append(ch);
                  break;
                }
            }
            // When offset drops to zero, the outermost closing bracket ends the text with no
            // trailing line break.
            if (--offset > 0)
            {
              sb.Append("\r\n");
              sb.Append(' ', offset * 2);
            }
          }
          else if (ch == ':')
          {
            sb.Append(ch);
            sb.Append(' ');
          }
          else
          {
            sb.Append(ch);
          }
        }
        else
        {
          sb.Append(ch);
        }

        last = ch;
      }

      return sb.ToString();
    } // format_json


    /// <summary>
    /// Only packets whose payload-type segment parses to JSON are deserialized; others give null,
    /// or a new instance when dont_return_null_object is set. The root element name is read from
    /// the first '&lt;'...'&gt;' span of the converted XML, so XmlSerializer accepts whatever root
    /// the converter produced.
    /// </summary>
    public static object get_deserialized_object_from_pkt (FB_WEB_SOCKET_PACKET pkt, Type object_type, bool dont_return_null_object)
    {
      object response = null;
      // Int32.Parse throws FormatException when the payload-type segment is not numeric.
      if (Int32.Parse(pkt.resource_parts[(int)FB_WEB_SOCKET_PACKET.RESOURCE_PART.payload_type]) == (int) FB_WEB_SOCKET_PAYLOAD_TYPE.JSON)
      {
        string xml_str = json_to_xml(pkt.payload_str);

        int root_element_start_index, root_element_end_index;
        string root_element_name = "root";
        if ((root_element_start_index = xml_str.IndexOf('<')) != -1)
        {
          if ((root_element_end_index = xml_str.IndexOf('>', root_element_start_index)) != -1)
          {
            root_element_name = xml_str.Substring(root_element_start_index+1, root_element_end_index - (root_element_start_index+1));
          }
        }


        XmlSerializer serializer = new XmlSerializer(object_type, new XmlRootAttribute(root_element_name));
        response = serializer.Deserialize(new XmlTextReader(new StringReader(xml_str)));
      }
      if (response == null)
      {
        if (dont_return_null_object)
        {
          // Activator.CreateInstance needs a public parameterless constructor on object_type.
          response = Activator.CreateInstance(object_type);
        }
      }
      return response;
    } // get_deserialized_object_from_pkt


    /// <summary>
    /// The response type comes from the requester's own resource. EMPTY or BINARY means no body
    /// (null) unless StatusExt has text; then JSON is forced so the extended status still reaches
    /// the caller. The out parameter reports the type actually produced.
    /// </summary>
    public static string build_response_payload_for_request_pkt(FB_WEB_SOCKET_PACKET pkt, RESPONSE response, out FB_WEB_SOCKET_PAYLOAD_TYPE response_payload_type)
    {
      FB_WEB_SOCKET_PAYLOAD_TYPE requested_response_payload_type = (FB_WEB_SOCKET_PAYLOAD_TYPE) Int32.Parse(pkt.resource_parts[(int)FB_WEB_SOCKET_PACKET.RESOURCE_PART.response_payload_type]);
      response_payload_type = requested_response_payload_type;
      if ((requested_response_payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.EMPTY) || (requested_response_payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.BINARY))
      {
        if (string.IsNullOrEmpty(response.StatusExt))
        {
          return null;
        }
        response_payload_type = FB_WEB_SOCKET_PAYLOAD_TYPE.JSON;
      }
      if (response_payload_type == FB_WEB_SOCKET_PAYLOAD_TYPE.JSON)
      {
        // Braces are added back around xml_to_json's trimmed output to form a complete JSON
        // object.
        StringBuilder sb = new StringBuilder("{");
        sb.Append(serialize_to_json(response, "root"));
        sb.Append("}");
        return sb.ToString();
      }
      return response_payload_type + " response payload type not implemented????";
    } // build_response_payload_for_request_pkt


    /// <summary>
    /// Builds "payload_type/response_payload_type/client_id/service/function[/extra]" with the enum
    /// values as unsigned decimals. The three names are percent-encoded, for example client "c 1"
    /// becomes "c%201". extra is appended unencoded and may hold more slash-separated segments.
    /// </summary>
    public static string build_request_resource (FB_WEB_SOCKET_PAYLOAD_TYPE payload_type, FB_WEB_SOCKET_PAYLOAD_TYPE response_payload_type, string client_id, string service, string function, string extra)
    {
      StringBuilder request_resource = new StringBuilder();
      request_resource.AppendFormat("{0}/{1}/{2}/{3}/{4}", 
        ((uint)payload_type).ToString(), 
        ((uint)response_payload_type).ToString(), 
        encode_uri(client_id), 
        encode_uri(service), 
        encode_uri(function));
      if (!string.IsNullOrEmpty(extra))
      {
        request_resource.AppendFormat("/{0}", extra);
      }
      return request_resource.ToString();
    } // build_request_resource


    /// <summary>
    /// Six fixed segments: the response type, the three encoded names, the numeric status and the
    /// status text. A null or empty status is sent as the literal "Success".
    /// </summary>
    public static string build_response_resource(FB_WEB_SOCKET_PAYLOAD_TYPE response_payload_type, string client_id, string service, string function, uint status_num, string status, string extra = null)
    {
      StringBuilder request_resource = new StringBuilder();
      request_resource.AppendFormat("{0}/{1}/{2}/{3}/{4}/{5}",
        ((uint)response_payload_type).ToString(),
        encode_uri(client_id),
        encode_uri(service),
        encode_uri(function),
        status_num,
        string.IsNullOrEmpty(status) ? "Success" : encode_uri(status));
      if (!string.IsNullOrEmpty(extra))
      {
        request_resource.AppendFormat("/{0}", extra);
      }
      return request_resource.ToString();
    } // build_response_resource

    #endregion


    protected FB_WEB_SOCKET()
    {
    } // FB_WEB_SOCKET

    #region call from one thread only!!!!!!

    /// <summary>
    /// Loops until cancelled: each pass collects one whole message, then parses it by message type.
    /// Callers cannot await an async void method, so they learn that it has ended only through
    /// cancellation_token_source, which it cancels on every exit from the loop.
    /// </summary>
    internal async void receive()
    {
      const int max_buf_len = 64 * 1024;
      // One 64 KiB buffer is reused for every receive; larger messages are collected in a
      // MemoryStream.
      ArraySegment<byte> buffer = WebSocket.CreateServerBuffer(max_buf_len);
      while (!cancellation_token_source.IsCancellationRequested)
      {
        try
        {
          UInt32 message_len = 0;
          // Reset for each message, because a previous multi-fragment message replaced
          // buffer_array with the MemoryStream's array.
          byte[] buffer_array = buffer.Array;
          MemoryStream ms = null;
          WebSocketReceiveResult result;
          while (true)
          {
            result = await web_socket.ReceiveAsync(buffer, CancellationToken.None);
            last_activity_date_time = DateTime.Now;
            // A single-fragment message never creates ms and is parsed straight from the receive
            // buffer.
            message_len += (uint)result.Count;
            if (result.EndOfMessage)
            {
              if (ms != null)
              {
                ms.Write(buffer_array, 0, result.Count);
                // GetBuffer can return an array longer than the data written, so message_len, not
                // the array length, limits all parsing below.
                buffer_array = ms.GetBuffer();
              }
              break;
            }
            else
            {
              if (ms == null)
              {
                ms = new MemoryStream(result.Count * 2);
              }
              ms.Write(buffer_array, 0, result.Count);
            }
          }
          if (ms != null) ms.Close();
          if (cancellation_token_source.IsCancellationRequested)
          {
            break;
          }
          else if (result.MessageType == WebSocketMessageType.Close)
          {
            // The peer's close code and text replace the defaults before the loop stops.
            close_status = result.CloseStatus.Value;
            close_status_description = result.CloseStatusDescription;
            // Normal closure is logged as Information; any other close status is logged as Error.
            logging.write_log(((web_socket.CloseStatus == WebSocketCloseStatus.NormalClosure) && (web_socket.CloseStatus != null)) ? LogEventType.Information : LogEventType.Error, string.Format("WebSocket CloseStatus={0} CloseStatusDescription={1}", web_socket.CloseStatus, web_socket.CloseStatusDescription), id);
            cancellation_token_source.Cancel();
            return;
          }
          else if (result.MessageType == WebSocketMessageType.Text)
          {
            string text_str = Encoding.UTF8.GetString(buffer_array, 0, (int)message_len);
            int payload_index = -1;
            int query_index = -1;
            int line_feed_index = -1;
            int temp_index_count = 0;
            // Finds the first '?' and the first line feed; anything after the line feed is never
            // scanned. payload_index marks where the resource ends: at the '?' if one comes first,
            // otherwise at the line feed. For "1/1/c/s/f?x=1\nbody" the '?' is at 9 and the line
            // feed at 13, giving five resource parts, query "?x=1" and payload "body".
            foreach (char c in text_str)
            {
              if (c == '?')
              {
                if (query_index == -1)
                {
                  query_index = temp_index_count;
                  payload_index = temp_index_count;         
                }
              }
              else if (c == '\n')
              {
                line_feed_index = temp_index_count;
                if (payload_index != -1)
                {
                  break;
                }
                payload_index = temp_index_count;         
                break;
              }
              temp_index_count += 1;
            }
            if (line_feed_index == -1)
            {
              // Thrown into the catch below, which logs it and keeps the loop going while the
              // socket is open.
              throw new Exception("missing line feed");
            }
            string payload_str = text_str.Substring(line_feed_index + 1);
            FB_WEB_SOCKET_PACKET pkt = new FB_WEB_SOCKET_PACKET(this, text_str.Substring(0, payload_index).Split('/'), query_index != -1 ? System.Web.HttpUtility.ParseQueryString(text_str.Substring(query_index, line_feed_index - query_index)) : null, payload_str, null);
            if (logging.log_level >= LogEventType.Information)
            {
              string service_str;
              // Client sockets read the operation name from the service segment, other sockets
              // from the function segment; verify_login and ReadLog are then logged only at Debug.
              if (this is FB_CLIENT_WEB_SOCKET)
              {
                service_str = pkt.resource_parts[(int)FB_WEB_SOCKET_PACKET.RESOURCE_PART.service];
              }
              else
              {
                service_str = pkt.resource_parts[(int)FB_WEB_SOCKET_PACKET.RESOURCE_PART.function];
              }
              LogEventType log_level = service_str.Equals("verify_login", StringComparison.OrdinalIgnoreCase) || service_str.Equals("ReadLog", StringComparison.OrdinalIgnoreCase) ? LogEventType.Debug : LogEventType.Information;
              if (logging.log_level >= log_level)
              {
                logging.write_log(log_level, "Received Text: " + text_str.Substring(0, line_feed_index), payload_str, id);
              }
            }
            received_pkt(pkt);
          }
          else
          {
            // For binary messages the line feed (byte 10) is searched in the raw bytes, so only
            // the header is decoded as UTF-8 and the payload stays raw.
            int line_feed_pos = -1;
            int query_pos = -1;
            int sep_pos = -1;
            for (int i = 0; i < message_len; i++)
            {
              if (buffer_array[i] == 10)
              {
                line_feed_pos = i;
                break;
              }
            }
            if (line_feed_pos==-1)
            {
              throw new Exception("missing line feed");
            }
            string resource_and_query = Encoding.UTF8.GetString(buffer_array, 0, line_feed_pos);
            for (int i = 0; i < resource_and_query.Length; i++)
            {
              if ((sep_pos == -1) && (resource_and_query[i] == '?'))
              {
                query_pos = i + 1;
                sep_pos = i;
                break;
              }
            }
            // With no '?', the resource runs up to the line feed.
            if (sep_pos == -1)
            {
              sep_pos = line_feed_pos;
            }
            // The payload is whatever follows the line feed. For a 20-byte message with the line
            // feed at 9 that is 10 bytes; an empty payload becomes null.
            int payload_length = (int)message_len - (line_feed_pos + 1);
            byte[] payload_data;
            if (payload_length > 0)
            {
              payload_data = new byte[payload_length];
              Buffer.BlockCopy(buffer_array, line_feed_pos + 1, payload_data, 0, payload_length);
            }
            else
            {
              payload_data = null;
            }
            FB_WEB_SOCKET_PACKET pkt = new FB_WEB_SOCKET_PACKET(this, resource_and_query.Substring(0, sep_pos).Split('/'), query_pos != -1 ? System.Web.HttpUtility.ParseQueryString(resource_and_query.Substring(query_pos, line_feed_pos - query_pos)) : null, null, payload_data);
            if (logging.log_level >= LogEventType.Information)
            {
              logging.write_log(LogEventType.Information, "Received Binary: " + resource_and_query.Substring(0, line_feed_pos), "Payload data len: " + (payload_data != null ? payload_data.Length : 0), id);
            }
            received_pkt(pkt);
          }
        }
        catch (Exception e)
        {
          // Errors raised after cancellation are not logged. While the socket stays Open, a bad
          // message drops only that message and the loop continues.
          if (!cancellation_token_source.IsCancellationRequested)
          {
            logging.write_log(LogEventType.Error, e.Message, e, id);
          }
          if (web_socket.State != WebSocketState.Open)
          {
            break;
          }
        }
      }
      // Cancelling here makes later send calls return without sending.
      cancellation_token_source.Cancel();
    } // receive 
    #endregion


    #region send methods - one thread at a time

    /// <summary>
    /// Frames the message as resource, optional "?query" and a line feed, then the payload. A
    /// non-null payload_data sends a binary frame and payload_str is ignored; otherwise a text
    /// frame is sent. lock(this) keeps sends one at a time, because a WebSocket allows only one
    /// pending send, and GetResult blocks until each send completes. Failures are logged and
    /// rethrown.
    /// </summary>
    public void send (string resource, string query, string payload_str, byte[] payload_data)
    {
      try
      {
        lock (this)
        {
          if (cancellation_token_source.IsCancellationRequested)
          {
            return;
          }
          last_activity_date_time = DateTime.Now;
          StringBuilder resource_payload_query = new StringBuilder(resource);
          if (!string.IsNullOrEmpty(query))
          {
            resource_payload_query.Append('?');
            resource_payload_query.Append(query);
          }
          resource_payload_query.Append('\n');
          if (payload_data != null)
          {
            byte[] resource_b = Encoding.UTF8.GetBytes(resource_payload_query.ToString());
            byte[] buffer = new byte[resource_b.Length + payload_data.Length];
            resource_b.CopyTo(buffer, 0);
            payload_data.CopyTo(buffer, resource_b.Length);
            if (logging.log_level >= LogEventType.Information)
            {
              logging.write_log(LogEventType.Debug, "Send Binary: " + resource_payload_query.ToString(), "Payload data len: " + payload_data.Length, id);
            }
            web_socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
          }
          else
          {
            if (logging.log_level >= LogEventType.Information)
            {
              // Matching includes the surrounding slashes, so a name only counts as a whole
              // resource segment.
              if (resource.IndexOf("/verify_login/", StringComparison.OrdinalIgnoreCase) != -1 || resource.IndexOf("/ReadLog/", StringComparison.OrdinalIgnoreCase) != -1)
              {
                if (logging.log_level >= LogEventType.Debug)
                {
                  logging.write_log(LogEventType.Debug, "Send Text: " + resource_payload_query.ToString(), payload_str, id);
                }
              }
              else
              {
                logging.write_log(LogEventType.Information, "Send Text: " + resource_payload_query.ToString(), payload_str, id);
              }
            }
            // A null or empty payload sends just the header and the line feed.
            if (!string.IsNullOrEmpty(payload_str))
            {
              resource_payload_query.Append(payload_str);
            }
            web_socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(resource_payload_query.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
          }
        }
      }
      catch (Exception e)
      {
        logging.write_log(LogEventType.Error, e.Message, e, id);
        throw e;
      }
    } // send


    /// <summary>
    /// A string payload goes out as a text frame and a byte[] as a binary frame; a null byte[]
    /// falls through to a text frame with no payload.
    /// </summary>
    public void send(string resource, string query, string payload_str)
    {
      send(resource, query, payload_str, null);
    } // send

    public void send (string resource, string payload_str)
    {
      send(resource, null, payload_str, null);
    } // send


    public void send(string resource, string query, byte[] payload_data)
    {
      send(resource, query, null, payload_data);
    } // send

    public void send(string resource, byte[] payload_data)
    {
      send(resource, null, null, payload_data);
    } // send


    /// <summary>
    /// Cancelling first makes receive and send stop. CloseOutputAsync sends the close frame without
    /// waiting for the peer's reply, and the wait is capped at one second. The parameters hide the
    /// fields of the same name, so close_status and close_status_description are not updated, and
    /// errors are swallowed.
    /// </summary>
    public void close (WebSocketCloseStatus close_status, string close_status_description)
    {
      cancellation_token_source.Cancel();
      logging.write_log(LogEventType.Information, "close", id);
      try
      {
        web_socket.CloseOutputAsync(close_status, close_status_description, CancellationToken.None).Wait(1000);
      }
      catch { }
    } // close

    #endregion
  } // FB_WEB_SOCKET

}
