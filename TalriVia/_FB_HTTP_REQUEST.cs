/*
 * Parses one HTTP request from a connection's input stream and routes it to whichever handler
 * takes it. process reads the request line and lets the web server claim the request first;
 * otherwise it checks the path, splits it into file path and path info, and maps it to a virtual
 * folder and physical path. It then reads the headers and applies the app-enabled check, the IP
 * filter, CORS and authentication, before trying, in order, an external processor, the web
 * server's own handler, a directory listing, a static file and finally the web app. Keep-alive,
 * the authenticated user, the security provider and the last checked virtual folder live on the
 * connection, so they carry across requests on one connection. Headers are stored as alternating
 * names and values in header_pairs, with one known-header index per pair in header_indexes.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Generic;
using Microsoft.Win32;

namespace TalriVia
{
  /// <summary>
  /// Response settings for one file extension, computed once and kept in cached_extensions.
  /// </summary>
  struct FB_CACHED_EXTENSION
  {
    public string content_type;
    public bool send_as_attachment;
    public bool browser_should_not_cache;
  }

  public class _FB_HTTP_REQUEST : FB_HTTP_REQUEST
  {
    public FB_WEB_SERVER_INTERFACE web_server;

    public MANAGED_RESPONSE managed_response;

    /// <summary>
    /// uri_path up to the end of the segment that holds the last dot; for "/app/x.aspx/extra" it is
    /// "/app/x.aspx".
    /// </summary>
    internal string file_path;

    /// <summary>
    /// The rest of uri_path after file_path, or empty when there is none.
    /// </summary>
    internal string path_info;

    /// <summary>
    /// Physical path from map_path; process_directory_listing_request may extend it with a default
    /// document name.
    /// </summary>
    internal string file_path_translated;

    public FB_WEB_SITE web_site;

    public FB_WEB_APP web_app;

    /// <summary>
    /// Set as a side effect of map_path, or set to web_site when the pre-handler claims the
    /// request.
    /// </summary>
    public FB_VIRTUAL_FOLDER virtual_folder;

    public string app_path;

    public string app_path_translated;

    internal _FB_HTTP_CONNECTION _http_connection;

    /// <summary>
    /// Shared by all requests and threads, so every access in process_static_file holds a lock on
    /// it; keys compare without regard to case.
    /// </summary>
    static readonly Dictionary<string, FB_CACHED_EXTENSION> cached_extensions = new Dictionary<string, FB_CACHED_EXTENSION>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the platform directory separator as a string; map_path uses it to drop a trailing
    /// separator.
    /// </summary>
    static readonly string drive_separator_string = System.IO.Path.DirectorySeparatorChar.ToString();

    /// <summary>
    /// Any of these in the decoded uri_path makes process reject the request with 400.
    /// </summary>
    static readonly char[] bad_path_chars = new char[] { '%', '>', '<', '$', ':' };

    public class MANAGED_RESPONSE
    {
      public int identity;

      public MemoryStream entire_response;
      
      public MANAGED_RESPONSE(int identity, MemoryStream entire_response)
      {
        this.identity = identity;
        this.entire_response = entire_response;
      }
    }

    /************************************************************
     *  FB_HTTP_REQUEST Public Methods
     ************************************************************/

    public override string get_known_header_value(int known_index)
    {
      // header_indexes has one entry per name/value pair, so pair i keeps its value at
      // header_pairs[i*2+1]; for example, a known header found as the third pair (i = 2) is read
      // from header_pairs[5]. When a header repeats, the first occurrence wins.
      int i = header_indexes.IndexOf(known_index);
      if (i >= 0)
      {
        return header_pairs[i * 2 + 1];
      }
      return null;
    }
  
    public override string get_unknown_header_value(string name)
    {
      // Walks the pairs from last to first, so with Count 6 it checks names at 4, 2 and 0, and a
      // repeated header returns its last value. Only pairs with a negative index qualify, and this
      // includes every name starting with 'x'.
      int i = header_pairs.Count;

      while ((i -= 2) >= 0)
      {
        if (header_indexes[i/2] < 0  &&
            header_pairs[i].Equals(name, StringComparison.OrdinalIgnoreCase))
        {
          return header_pairs[i+1];
        }
      }
      return null;
    }

    public override string get_any_header_value(string name)
    {
      // Same backward scan with no known/unknown filter, so the last occurrence of the name wins.
      int i = header_pairs.Count;

      while ((i -= 2) >= 0)
      {
        if (header_pairs[i].Equals(name, StringComparison.OrdinalIgnoreCase))
        {
          return header_pairs[i+1];
        }
      }
      return null;
    }

    /************************************************************
     *  FB_HTTP_REQUEST Public Constructors
     ************************************************************/

     public _FB_HTTP_REQUEST(_FB_HTTP_CONNECTION _http_connection)
     {
       // Copies the connection's server, site and input stream so later steps read them directly.
       this.http_connection = _http_connection;
       this._http_connection = _http_connection;
       web_server = _http_connection.web_server;
       web_site   = _http_connection.web_site;
       input_stream = _http_connection.input_stream;
     }

    /************************************************************
     *  FB_HTTP_REQUEST Private Methods
     ************************************************************/

    // Request Line parsing state machine.  This sucks, but its fast.

    // read and parse the HTTP request line from the input stream
    bool read_request_line()
    {
      request_line = input_stream.read_line();

      int s = 0, i = 0;
      int j, len;

      // Splits on single spaces and skips empty tokens, so runs of spaces act as one; "GET
      // /a/b.htm?x=1 HTTP/1.1" yields three tokens and i ends at 3.
      while (true)
      {
        j = request_line.IndexOf(' ', s);
        len = j - s;

        if (len < 0)
        {
          len = request_line.Length - s;
        }

        if (len > 0)
        {
          switch (i++)
          {
            // parse request method and set the verb
            case 0:
              http_verb_name = request_line.Substring(s, len);
              break;

            // parse request path and set query_string
            case 1:
              raw_url = request_line.Substring(s, len);
              break;

            // parse the protocol version
            case 2:
              http_version = request_line.Substring(s, len);
              break;
          }
        }

        // check to see if we are at the end of the request line
        if (j < 0)
        {
          break;
        }

        // move the start position up one token
        s = j + 1;
      }

      // reject missing HTTP version
      if (i < 2 || i > 3)
      {
        return false;
      }

      // fix for HTTP/0.9
      if (i == 2)
      {
        http_version = "HTTP/1.0";
      }

      // do HTTP verb mapping
      if (http_verb_name.Equals("POST", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_POST;
      }
      else if (http_verb_name.Equals("GET", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_GET;
      }
      else if (http_verb_name.Equals("OPTIONS", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_OPTIONS;
      }
      else if (http_verb_name.Equals("HEAD", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_HEAD;
      }
      else if (http_verb_name.Equals("PUT", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_PUT;
      }
      else if (http_verb_name.Equals("DELETE", StringComparison.Ordinal))
      {
        http_verb = HTTP_VERB.HTTP_DELETE;
      }

      // separate path and query
      int query_sep = raw_url.IndexOf('?');
      // Only a '?' after position 0 splits, so "/a?x=1" gives "/a" and "x=1", while "?x=1" keeps
      // the whole text as uri_path.
      if (query_sep > 0)
      {
        uri_path = raw_url.Substring(0, query_sep);
        query_string = raw_url.Substring(query_sep + 1);
      }
      else
      {
        uri_path = raw_url;
      }

      // Decoding happens here, before process checks for bad characters, so an encoded "%2e%2e" is
      // rejected as "..".
      if (uri_path.IndexOf('%') >= 0)
      {
        uri_path = HttpUtility.UrlDecode(uri_path);
      }

      return true;
    }

    // read and parese the HTTP request headers from the input stream
    void read_headers()
    {
      string line;
      System.Text.StringBuilder sb_request = null;

      if (web_server.log_level >= FB_WEB_LOG_LEVEL.FB_WEB_LOG_HTTP_HEADERS)
      {
        sb_request = new System.Text.StringBuilder(256);
        sb_request.Append("\r\n\t");
        sb_request.Append(request_line);
      }

      // Both lists are recreated for each request, so no headers carry over from an earlier
      // request on the connection.
      header_pairs = new List<string>(20);
      header_indexes = new List<int>(10);

      // process each line of the header
      for (; ; )
      {
        line = input_stream.read_line();

        if (string.IsNullOrEmpty(line))
        {
          break;
        }

        if (web_server.log_level >= FB_WEB_LOG_LEVEL.FB_WEB_LOG_HTTP_HEADERS)
        {
          sb_request.Append("\r\n\t");
          sb_request.Append(line);
        }

        // parse the header name and value
        int pos = line.IndexOf(':');
        // A line with no colon, or with the colon first, is skipped and not stored.
        if (pos >= 1)
        {
          string name = line.Substring(0, pos);
          
          // The lowercased first character lets the 'x' and 'o' branches below avoid most full
          // name comparisons.
          char name0 = char.ToLower(name[0]);
          // Trims only when an end of the name is whitespace; a name that is all whitespace is
          // dropped.
          if (is_header_whitespace(name0) || is_header_whitespace(name[pos-1]))
          {
            name = name.Trim();

            if (name.Length == 0)
            {
              continue;
            }

            name0 = char.ToLower(name[0]);
          }

          // Skips spaces and tabs after the colon, so "Host:   a " stores "a " with trailing
          // whitespace kept; a value that is missing or all whitespace is stored as "".
          for (;  ; )
          {
            if ((++pos) >= line.Length)
            {
              line = string.Empty;
              break;
            }

            if (!is_header_whitespace(line[pos]))
            {
              line = line.Substring(pos);
              break;
            }
          }

          header_pairs.Add(name);
          header_pairs.Add(line);

          // Names starting with 'x' or 'X' are never looked up as known headers, so they are
          // stored with index -1.
          int i = name0 != 'x' ? HttpWorkerRequest.GetKnownRequestHeaderIndex(name) : -1;

          header_indexes.Add(i);
       
          // Copies a few known headers that connection handling needs into dedicated fields.
          if (i >= 0)
          {
            // A known header involving networking stuff
            switch (i)
            {
              case 11:
                content_length = int.Parse(line);
                break;
              case 24:
                header_authorization = line;
                break;
              case HttpWorkerRequest.HeaderConnection:
                header_connection = line;
                break;
            }
          }
          else if (name0 == 'o' && name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
          {
            header_origin = line;
          }
          else if (name0 == 'x')
          {
            if (name.Equals("x-RCon", StringComparison.OrdinalIgnoreCase))
            {
              header_x_rcon = line;
            }
            else if (name.Equals("x-RZone", StringComparison.OrdinalIgnoreCase))
            {
              header_x_rzone = int.Parse(line);
            }
          }
        }
      }

      if (web_server.log_level >= FB_WEB_LOG_LEVEL.FB_WEB_LOG_HTTP_HEADERS)
      {
        FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} request header:{1}", null, _http_connection.id, sb_request.ToString());
      }

      // see if this is a keep alive request
      if (string.IsNullOrEmpty(this.header_connection))
      {
        _http_connection.keep_alive = http_version.Equals("HTTP/1.1", StringComparison.Ordinal);
      }
      else
      { 
        if (this.header_connection.Equals("Close", StringComparison.OrdinalIgnoreCase))
        {
          _http_connection.keep_alive = false;
        }
        else
        {
          // connection keepalive is implicit with http/1.1
          if (http_version.Equals("HTTP/1.1", StringComparison.Ordinal))
          {
            _http_connection.keep_alive = true;
          }
          else
          {
            _http_connection.keep_alive = this.header_connection.Equals("Keep-Alive", StringComparison.OrdinalIgnoreCase);
          }
        }
      }
    }

    // White space in the request headers consist of spaces (32) or tabs (9).
    bool is_header_whitespace(int ch)
    {
      return (ch == 32) || (ch == 9);
    }

    // return the first virtual folder from hashtable given the request's URL path
    FB_VIRTUAL_FOLDER parse_virtual_folder(string virtual_path)
    {
      FB_VIRTUAL_FOLDER return_value;

      virtual_path = virtual_path.ToLower();

      if (!virtual_path.EndsWith("/"))
      {
        virtual_path += "/";
      }

      while (virtual_path != "/")
      {
        if ((return_value = (FB_VIRTUAL_FOLDER)web_site.virtual_folder_map[virtual_path]) != null)
        {
          return return_value;
        }

        int last_slash = virtual_path.LastIndexOf("/", virtual_path.Length - 2);

        if (last_slash <= 0)
        {
          break;
        }

        virtual_path = virtual_path.Substring(0, last_slash + 1);
      }

      return web_site;
    }

    /// <summary>
    /// Returns true when a response has been written, and false when later stages should continue,
    /// including after a default document has been swapped in.
    /// </summary>
    bool process_directory_listing_request()
    {
      // http_verb is tested as bit flags, so only GET and HEAD pass.
      if ((this.http_verb & (HTTP_VERB.HTTP_GET | HTTP_VERB.HTTP_HEAD)) == 0)
      {
        return false;
      }

      if (!System.IO.Directory.Exists(this.file_path_translated))
      {
        return false;
      }

      // send a redirect header if the web app name does not end in '/'
      if (!this.uri_path.EndsWith("/"))
      {
        string new_location     = Uri.EscapeUriString(this.uri_path + "/");
        string extra_header     = "Location: " + new_location + "\r\n";
        string response_content = "<html><head><title>Object moved</title></head><body>\r\n" + 
                                  "<h2>Object moved to <a href='" + HttpUtility.HtmlEncode(new_location) + "'>here</a>." +
                                  "</h2>\r\n" +
                                  "</body></html>\r\n";
        _http_connection.keep_alive = false;
        _http_connection.write_entire_response_from_string(302, extra_header, response_content);
        return true;
      }

      // try and find default doc
      string id = virtual_folder.get_default_document(file_path_translated);
      if (id != null)
      {
        string new_file_path_translated = file_path_translated + id;
        this.uri_path += id;
        this.file_path = uri_path;
        this.raw_url = (query_string != null) ? (uri_path + "?" + query_string) : uri_path;
        this.file_path_translated = new_file_path_translated; 
        return false;
      }

      // send a directory listing
      if (!virtual_folder.allow_browsing)
      {
        _http_connection.write_error_and_close(403);
        return true;
      }

      System.IO.FileSystemInfo[] fsis = null;
      // If the directory cannot be read, fsis stays null and is passed to the formatter as such.
      try { fsis = (new System.IO.DirectoryInfo(file_path_translated)).GetFileSystemInfos(); }
      catch { }

      string parent_uri = null;
      // Parent link: "/a/b/" gives "/a", "/a/" gives "/", and the root "/" gives null.
      if (uri_path.Length > 1)
      {
        int i = uri_path.LastIndexOf('/', uri_path.Length - 2);
        parent_uri = (i > 0) ? uri_path.Substring(0, i) : "/";
      }

      string http_dir_list = FB_HTTP_MESSAGES.format_directory_listing(web_server.server_name,
                                                                       web_server.version_string,
                                                                       uri_path, parent_uri, fsis);

      _http_connection.write_entire_response_from_string(200, "Content-type: text/html; charset=utf-8\r\n", http_dir_list);

      return true;
    }
  
    /// <summary>
    /// Reads the "Content Type" value under HKEY_CLASSES_ROOT\&lt;extension&gt;; returns null when
    /// either the key or the value is missing.
    /// </summary>
    string content_type_for_extension(string extension)
    {
      string content_type = null;
      RegistryKey rk = Registry.ClassesRoot.OpenSubKey(extension);
      if (rk != null)
      {
        content_type = (string)rk.GetValue("Content Type", null);
        rk.Close();
      }
      return content_type;
    }

    /// <summary>
    /// Returns false for verbs other than GET and HEAD and for ASP.NET extensions so that later
    /// stages handle them; in every other case it writes a response and returns true.
    /// </summary>
    bool process_static_file()
    {
      if ((this.http_verb & (HTTP_VERB.HTTP_GET | HTTP_VERB.HTTP_HEAD)) == 0)
      {
        return false;
      }

      int ext_indx = this.file_path_translated.LastIndexOf('.');
      // The extension is taken from the last dot and lowercased, so "page.HTM" gives ".htm", and a
      // path with no dot gives "".
      string extension = (ext_indx >= 0) ? this.file_path_translated.Substring(ext_indx).ToLower() : string.Empty;

      // The deny list is checked before the allow list, and failing either one answers 404 rather
      // than 403.
      if (virtual_folder.is_deny_extension(extension))
      {
        _http_connection.write_error_and_close(404);
        return true;
      }

      if (!virtual_folder.is_allow_extension(extension))
      {
        _http_connection.write_error_and_close(404);
        return true;
      }

      if (virtual_folder.is_asp_net_extension(extension))
      {
        return false;
      }

      try
      {
        System.IO.FileInfo fi_source_file = new System.IO.FileInfo(this.file_path_translated);
        // A missing file or a folder with no physical path goes straight to the catch and answers
        // 404.
        if (!fi_source_file.Exists || virtual_folder.physical_path == string.Empty)
        {
          throw new Exception();
        }

        // compare the If-Modified-Since header with the file time
        string if_modified_since = get_known_header_value(HttpWorkerRequest.HeaderIfModifiedSince);
        // A missing or unparsable If-Modified-Since header leaves DateTime.MinValue for the
        // comparison.
        DateTime modified_since_time = DateTime.MinValue;
        if (if_modified_since != null)
        {
          try { modified_since_time = DateTime.Parse(if_modified_since); }
          catch { }
        }

        DateTime last_write_time = fi_source_file.LastWriteTime;
        // Compares the fields down to whole seconds, ignoring milliseconds; a match answers 304
        // with no body.
        if (modified_since_time.Second == last_write_time.Second &&
            modified_since_time.Minute == last_write_time.Minute &&
            modified_since_time.Hour   == last_write_time.Hour &&
            modified_since_time.Day    == last_write_time.Day &&
            modified_since_time.Month  == last_write_time.Month &&
            modified_since_time.Year   == last_write_time.Year)
        {
          _http_connection.write_entire_response_from_string(304, null, null);
          return true;
        }

        // lookup extension cache or add if not found
        FB_CACHED_EXTENSION ce;

    // The lock covers both the lookup and the insert, so two threads cannot add the same extension
    // at once.
    lock (cached_extensions)
    {
      if (!cached_extensions.TryGetValue(fi_source_file.Extension, out ce))
          {
            string ext = fi_source_file.Extension.ToLower();
            ce = new FB_CACHED_EXTENSION();
            // Script, installer, archive and executable types get Content-Disposition: attachment;
            // executables and installer or archive types also get an immediate Expires.
            switch (ext)
            {
              case ".htm":
              case ".html":
                ce.content_type = "text/html";
                break;
              case ".xml":
              case ".xsl":
                ce.content_type = "text/xml";
                break;
              case ".gif":
                ce.content_type = "image/gif";
                break;
              case ".jpg":
                ce.content_type = "image/jpeg";
                break;
              case ".css":
                ce.content_type = "text/css";
                break;
              case ".js":
                ce.content_type = "application/x-javascript";
                ce.send_as_attachment = true;
                break;
              case ".vbs":
                ce.content_type = "application/x-vbscript";
                ce.send_as_attachment = true;
                break;
              case ".hta":
                ce.content_type = "application/hta";
                ce.send_as_attachment = true;
                break;
              case ".exe":
              case ".com":
                ce.content_type = null;
                ce.send_as_attachment = ce.browser_should_not_cache = true;
                break;
              case ".msi":
              case ".msp":
              case ".zip":
              case ".cab":
                ce.content_type = content_type_for_extension(ext);
                ce.send_as_attachment = ce.browser_should_not_cache = true;
                break;
              case ".wasm":
                ce.content_type = "application/wasm";
                ce.send_as_attachment = true;
                break;
              default:
                ce.content_type = content_type_for_extension(ext);
                break;
            }

            // Anything still without a type, such as an extension with no registry entry, falls
            // back to application/octet-stream.
            if (ce.content_type == null)
            {
              ce.content_type = "application/octet-stream";
            }

            cached_extensions.Add(ext, ce);
          }
        }

        // Build the response headers
        System.Text.StringBuilder response_headers = new System.Text.StringBuilder(256);
        // Cacheable files get Last-Modified as UTC in RFC 1123 form; the others get an Expires set
        // to the current time.
        if (ce.browser_should_not_cache)
        {
          response_headers.Append("Expires: " + DateTime.UtcNow.ToString("r") + "\r\n");
        }
        else
        {
          response_headers.AppendFormat("Last-Modified: {0}\r\n", fi_source_file.LastWriteTimeUtc.ToString("R", System.Globalization.DateTimeFormatInfo.InvariantInfo));
        }

        if (ce.content_type != null)
        {
          response_headers.AppendFormat("Content-Type: {0}\r\n", ce.content_type);
        }

        if (ce.send_as_attachment)
        {
          response_headers.AppendFormat("Content-Disposition: attachment; filename={0}\r\n", fi_source_file.Name);
        }

        // send response
        int response_size = (int) fi_source_file.Length;
        _http_connection.send(_http_connection.make_response_headers(200, null, response_headers.ToString(), response_size));
        _http_connection.output_stream.Flush();

        if ((this.http_verb & HTTP_VERB.HTTP_GET) != 0)
        {
          if (response_size > 0)
          {
            // The buffer is the smaller of the file size and 16384 bytes: a 5000-byte file uses a
            // 5000-byte buffer, while a 40000-byte file is read as 16384, 16384 and 7232 bytes.
            int BUF_SIZE = 16384;

            if (response_size > BUF_SIZE)
            {
              response_size = BUF_SIZE;
            }

            byte[] buf = new byte[response_size];

            // ReadWrite sharing lets the file be served while another process has it open for
            // writing.
            using (System.IO.FileStream fs = new System.IO.FileStream(fi_source_file.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
              int by_read;
              while ((by_read = fs.Read(buf, 0, response_size)) > 0)
              {
                _http_connection.network_stream.Write(buf, 0, by_read);
              }
            }
          }
        }
      }
      catch
      { /* not found or unreadable, send a 404 */
        _http_connection.write_error_and_close(404);
      }

      return true;
    }

    /************************************************************
     *  FB_HTTP_REQUEST Public Methods
     ************************************************************/

    public string map_path(string path)
    {
      string physical_path;
      int    path_len = path.Length;

      if (path_len == 0 || (path_len == 1 && path[0] == '/'))
      {
        physical_path = web_site.physical_path;
        this.virtual_folder = web_site;
      }
      else
      {
        this.virtual_folder = parse_virtual_folder(path);
        int vf_path_len = this.virtual_folder.virtual_path.Length;

        // Adds one to the length to cover the slash after a virtual path stored without one.
        if (!this.virtual_folder.virtual_path.EndsWith("/"))
        {
          vf_path_len += 1;
        }

        physical_path = this.virtual_folder.physical_path;

        if (vf_path_len < path.Length)
        {
          // ^VIRTUAL_PATH + /x/y.zzz -> PHYSICAL_PATH_NO_SLASH + \x\y.zzz -> PHYSICAL_PATH
          if (System.IO.Path.DirectorySeparatorChar == '\\')
          {
            physical_path += path.Substring(vf_path_len).Replace('/', '\\');
          }
          else
          {
            physical_path += path.Substring(vf_path_len);
          }
        }
      }

      if (!path.EndsWith("/") && physical_path.EndsWith(drive_separator_string))
      {
        physical_path = physical_path.Substring(0, physical_path.Length - 1);
      }

      return physical_path;
    }

    /// <summary>
    /// Closes the connection only when keep-alive is off; otherwise it stays open for the next
    /// request.
    /// </summary>
    public void flush_response()
    {
      if (!_http_connection.keep_alive)
      {
        _http_connection.close();
      }
    }

    public void process()
    {
      // A request line that does not parse gets 400 before any header is read.
      if (!read_request_line())
      {
        _http_connection.write_error_and_close(400);
        return;
      }

      FB_HTTP_REQUEST_PRE http_pre_data;
      // When the pre-handler claims the request, path checks and mapping are skipped, the site
      // acts as both folder and app, and http_pre_data is handed back to process_http_request
      // later.
      if (web_server.process_http_request_pre(this, out http_pre_data))
      {
        virtual_folder = web_site;
        this.web_app = web_site;
      }
      else
      {
        // Runs on the decoded path: any bad character, "..", or "/bin/" in any case is rejected
        // with 400.
        if ((uri_path.IndexOfAny(bad_path_chars) >= 0) ||
            (uri_path.IndexOf("..") >= 0) ||
            (uri_path.IndexOf("/bin/", StringComparison.OrdinalIgnoreCase) >= 0)) // support asp.net
        {
          _http_connection.write_error_and_close(400);
          return;
        }

        int last_dot   = uri_path.LastIndexOf('.');
        int last_slash = uri_path.LastIndexOf('/');

        // A dot before the last slash marks a file followed by path info: "/app/x.aspx/extra/1"
        // gives file_path "/app/x.aspx" and path_info "/extra/1".
        if ((last_dot >= 0) &&
            (last_slash >= 0) &&
            (last_dot < last_slash))
        {
          int path_info_start_index = uri_path.IndexOf('/', last_dot);
          
          file_path = uri_path.Substring(0, path_info_start_index);
          path_info = uri_path.Substring(path_info_start_index);
        }
        else
        {
          file_path = uri_path;
          path_info = string.Empty;
        }

        this.file_path_translated = map_path(file_path);

        // The folder is the app when it is an FB_WEB_APP itself; otherwise its parent app handles
        // it.
        if (virtual_folder is FB_WEB_APP)
        {
          this.web_app = (FB_WEB_APP) virtual_folder;
        }
        else
        {
          this.web_app = virtual_folder.parent_web_app;
        }
      }

      // Headers are read only after routing, so the checks that depend on them come next.
      read_headers();

      if (web_server.log_level >= FB_WEB_LOG_LEVEL.FB_WEB_LOG_HTTP_HEADERS)
      {
        FB_WEB_UTILS.write_log(
          web_server,
          "TCP Connection",
          "Session #{0}\r\n\tweb_app =  {1}\r\n\tvirtual_dir = {2}\r\n\tphysical_dir = {3}",
          null,
          _http_connection.id,
          web_app.name,
          virtual_folder.virtual_path,
          virtual_folder.physical_path);
      }

      // A disabled app answers 410.
      if (!web_app.enabled)
      {
        _http_connection.write_error_and_close(410);
        return;
      }

      // The IP filter runs only when this connection's folder changes, so later keep-alive
      // requests to the same folder skip it; an empty remote address skips the check.
      if (_http_connection.virtual_folder == null ||
          _http_connection.virtual_folder != virtual_folder)
      {
        _http_connection.virtual_folder = virtual_folder;

        if (_http_connection.remote_address != string.Empty &&
            !virtual_folder.is_ip_address_allowed(_http_connection.remote_address))
        {
          _http_connection.write_error_and_close(403);
          return;
        }
      }

      // The first CORS record whose origin is null or equals the Origin header (any case) wins, so
      // record order matters.
      if (this.header_origin != null && virtual_folder.cors != null)
      {
        foreach (var cors_record in virtual_folder.cors)
        {
          if (cors_record.origin == null ||
              cors_record.origin.Equals(this.header_origin, StringComparison.OrdinalIgnoreCase))
          {
            _http_connection.cors_response_headers = cors_record.response_headers_str;
            break;
          }
        }
      }

      // Authentication applies only to folders that have a WWW-Authenticate challenge configured.
      if (virtual_folder.security_packages_www_authenticate != null)
      {
        // keep going until we are authenticated
        System.Text.StringBuilder response_headers = null;

        if (this.header_authorization != null)
        {
          // agent has sent an authentication header
          _http_connection.user_name = string.Empty;
          _http_connection.domain_name = string.Empty;

          // chop out the security package name
          int offset;
          string text;
          byte[] in_bytes;

          // "Negotiate abc==" splits into the scheme "Negotiate" and the base64-decoded token; a
          // header with no space gives only a scheme and an empty token.
          if ((offset = this.header_authorization.IndexOf(' ')) != -1)
          {
            text = this.header_authorization.Substring(0, offset);
            in_bytes = Convert.FromBase64String(this.header_authorization.Substring(offset).TrimStart());
          }
          else
          {
            text = this.header_authorization.Trim();
            in_bytes = new byte[0];
          }
            
          // acquire credentials only once per security package
          if (_http_connection.ssp == null)
          {
            _http_connection.ssp = new SECURITY_SUPPORT_PROVIDER();
            _http_connection.ssp.acquire_credentials_handle(text);
          }

          byte[] out_bytes;
          bool b_complete = _http_connection.ssp.accept_security_context(in_bytes, out out_bytes);

          // An unfinished handshake answers 401 with the scheme and any reply token, and forces
          // keep-alive so the next step arrives on the same connection.
          if (!b_complete)
          {
            response_headers = new System.Text.StringBuilder(string.Format("WWW-Authenticate: {0}", text));
            if (out_bytes != null && out_bytes.Length > 0)
            {
              response_headers.AppendFormat(" {0}\r\n", Convert.ToBase64String(out_bytes));
              if (!_http_connection.keep_alive)
              {
                response_headers.Append("Connection: Keep-Alive\r\n");
                _http_connection.keep_alive = true;
              }
            }
            else
            {
              response_headers.Append("\r\n");
            }
          }
          else
          {
            // try to get authenticated user information
            string user_name;
            string domain_name;

          _http_connection.ssp.get_user_info(out user_name, out domain_name);
            _http_connection.user_name = user_name;
            _http_connection.domain_name = domain_name;

            if (web_server.log_level >= FB_WEB_LOG_LEVEL.FB_WEB_LOG_HTTP_HEADERS)
            {
              FB_WEB_UTILS.write_log(
                web_server,
                "TCP Connection",
                "Session #{0}\r\n\tSecure domain/user =  {1}/{2}",
                null,
                _http_connection.id,
                _http_connection.domain_name,
                _http_connection.user_name);
            }
          }
        }
        else if (_http_connection.user_name == string.Empty)
        {
          response_headers = new System.Text.StringBuilder(virtual_folder.security_packages_www_authenticate);
          _http_connection.keep_alive = false;
        }

        // send 401 Unauthorised
        if (response_headers != null)
        {
          // Adds one more header line, naming a known response header by index, with the value
          // text/html.
          response_headers.AppendFormat("{0}: text/html\r\n", HttpWorkerRequest.GetKnownResponseHeaderName(12));
          _http_connection.write_entire_response_from_string(
                             401,
                             response_headers.ToString(),
                             FB_HTTP_MESSAGES.format_error_message_body(web_server.server_name, web_server.version_string, 401, web_app.name));
          return;
        }
      }

      // An external processor takes the request fully; if it throws, the answer is 500.
      if (virtual_folder.external_processor != null)
      {
        try
        {
          virtual_folder.external_processor.process(this);
        }
        catch
        {
          _http_connection.write_error_and_close(500);
        }
        return;
      }

      if (web_server.process_http_request(this, ref http_pre_data))
      {
        return;
      }

      // Listings and default documents are only tried for folders that have a physical path.
      if (virtual_folder.physical_path != string.Empty &&
          this.process_directory_listing_request())
      {
        return;
      }

      if (this.process_static_file())
      {
        return;
      }

      // Verbs other than GET and POST that no earlier stage took, such as PUT or DELETE, get 405.
      if ((this.http_verb & (HTTP_VERB.HTTP_GET |
                             HTTP_VERB.HTTP_POST)) == 0)
      {
        _http_connection.write_error_and_close(405);
        return;
      }

      // The request is handled by the web app
      app_path = this.virtual_folder.virtual_path;
      app_path_translated = this.virtual_folder.physical_path;

      // If the web app returns false, the request ends with 500.
      bool b_success = web_app.process(this);

      if (b_success)
      {
        return;
      }

      // if we get here then .net did not want to handle the request, send 500 error
      _http_connection.write_error_and_close(500);
    }
  }
}
