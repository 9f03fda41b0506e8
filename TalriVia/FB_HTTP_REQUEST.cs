using System.IO;
using System.Web;
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace TalriVia
{
    // Encapsulates a request for data from the server.
    public class FB_HTTP_REQUEST
    {
        /// <summary>
        /// Shared by all requests and keyed by upper-case extension including the dot. Access is
        /// locked in process_static_file. Entries are added once and never removed.
        /// </summary>
        static Dictionary<string, FB_CACHED_EXTENSION> cached_extensions = new Dictionary<string, FB_CACHED_EXTENSION>();
        /// <summary>
        /// Rejected anywhere in the decoded uri_path by is_bad_path.
        /// </summary>
        static char[] bad_path_chars = { '%', '>', '<', '$', ':' };
        /// <summary>
        /// Shared zero-length array, so query_string_raw_bytes is never null after a successful
        /// read_request_line.
        /// </summary>
        static byte[] empty_byte_array = new byte[0];


        #region Members
        public FB_HTTP_CONNECTION http_connection;
        public FB_HTTP_STREAM_READER input_stream;
        public FB_WEB_SERVER_INTERFACE web_server;

        public String request_line;
        public String http_verb_name;
        public String raw_url;
        public String http_version;

        public String uri_path;
        public String file_path;
        public String path_info;
        public String file_path_translated;

        public String query_string;
        /// <summary>
        /// UTF-8 bytes of the still-encoded text after '?'.
        /// </summary>
        public byte[] query_string_raw_bytes;

        public int content_length;

        public String all_raw_headers;
        /// <summary>
        /// Each entry holds two strings, {name, value}, in arrival order. Duplicates are kept as
        /// separate entries.
        /// </summary>
        public String[][] unknown_request_headers;
        /// <summary>
        /// Indexed by HttpWorkerRequest header index. A slot is null when the header was absent.
        /// </summary>
        public String[] known_request_headers;

        public FB_WEB_SITE web_site;
        public FB_WEB_APP web_app;
        public FB_VIRTUAL_FOLDER virtual_folder;

        public String app_path;
        public String app_path_translated;
        #endregion

        #region Methods

        // constructor
        public FB_HTTP_REQUEST(FB_HTTP_CONNECTION http_connection)
        {
            this.http_connection = http_connection;
            this.web_server = http_connection.web_server;
            this.web_site = http_connection.web_site;
            this.input_stream = http_connection.input_stream;
        }


        /// <summary>
        /// Runs on the already %XX-decoded uri_path, so an encoded "%2e%2e" is seen here as "..".
        /// The "/bin/" test ignores case, so "/app/BIN/x.dll" is rejected too.
        /// </summary>
        private bool is_bad_path()
        {
            // Protect web server against malicious users
            if (uri_path == null) return true;
            if (uri_path.IndexOfAny(bad_path_chars) >= 0) return true;
            if (uri_path.IndexOf("..") >= 0) return true;
            if (uri_path.IndexOf("/bin/", StringComparison.InvariantCultureIgnoreCase) >= 0) return true;
            return false;
        }


        // Read and parse Request-Line and set object members accordingly
        // Request-Line = Method SP Request-URI SP HTTP-Version CRLF
        private bool read_request_line()
        {
            request_line = input_stream.read_line();
            // Splits on single spaces, so a doubled space makes an extra empty token. "GET  /
            // HTTP/1.1" has four tokens and is rejected.
            String[] tokens = request_line.Split(new Char[] { ' ' });
            int num_tokens = tokens.Length;

            if ((num_tokens < 2) || (num_tokens > 3)) return false;  // invalid request

            http_verb_name = tokens[0];
            raw_url = tokens[1];
            // A line with only a method and a URL is treated as HTTP/1.0.
            http_version = (num_tokens == 3) ? tokens[2] : "HTTP/1.0";

            // parse out query string from the URL
            int iqs = raw_url.IndexOf('?');
            if (iqs > 0)
            {
                query_string_raw_bytes = System.Text.Encoding.UTF8.GetBytes(raw_url.Substring(iqs + 1));
                uri_path = raw_url.Substring(0, iqs);
                query_string = raw_url.Substring(iqs + 1);
            }
            else
            {
                query_string_raw_bytes = empty_byte_array;
                uri_path = raw_url;
            }

            // %XX-decode the path
            if (uri_path.IndexOf('%') >= 0) uri_path = HttpUtility.UrlDecode(uri_path);

            // Find file_path and path_info
            int ppi = uri_path.LastIndexOf('.');
            // Splits at the first '/' after the last '.' when that dot is in an earlier segment.
            // "/app/page.aspx/extra/info" gives file_path "/app/page.aspx" and path_info
            // "/extra/info". With no dot, or a dot only in the last segment, path_info is empty.
            int pps = uri_path.LastIndexOf('/');
            if ((ppi >= 0) && (pps >= 0) && (ppi < pps))
            {
                int ips = uri_path.IndexOf('/', ppi);
                file_path = uri_path.Substring(0, ips);
                path_info = uri_path.Substring(ips);
            }
            else
            {
                file_path = uri_path;
                path_info = String.Empty;
            }

            return true;
        }


        private void check_keep_alive()
        {
            // Reads known_request_headers, so this must run after read_headers.
            String connection_header = known_request_headers[(int)HttpWorkerRequest.HeaderConnection];
            if (connection_header != null) connection_header = CultureInfo.InvariantCulture.TextInfo.ToLower(connection_header);

            // "close" always wins. HTTP/1.1 persists by default. HTTP/1.0 persists only with an
            // explicit keep-alive, and any other version string closes. The header is lowercased
            // above, so "Keep-Alive" matches, but http_version is compared case-sensitively.
            if ((connection_header != "close") &&
                       (((http_version == "HTTP/1.0") && (connection_header == "keep-alive")) || (http_version == "HTTP/1.1")))
            {
                http_connection.keep_alive = true;
            }
            else
            {
                http_connection.keep_alive = false;
            }
        }


        // Read "name: value" pairs and set object members accordingly
        private bool read_headers()
        {
            String header_line;

            List<string> unknown_headers = new List<string>();
            // sb is non-null only at more_output or above, and each use below repeats that level
            // check.
            StringBuilder sb = null;

            // Create stringbuilder only if logging at higher levels
            if (web_server.log_level >= FB_WEB_LOG_LEVEL.more_output)
            {
                sb = new StringBuilder(256);
                sb.AppendFormat("\r\n\t{0}", request_line);
            }


            // Sized to RequestHeaderMaximum, so every index returned by GetKnownRequestHeaderIndex
            // fits.
            known_request_headers = new String[(int)HttpWorkerRequest.RequestHeaderMaximum];
            while (true)
            {
                header_line = input_stream.read_line();
                if (header_line == String.Empty) break;         // empty line signifies end of headers

                if (web_server.log_level >= FB_WEB_LOG_LEVEL.more_output) sb.AppendFormat("\r\n\t{0}", header_line);

                int colon_pos = header_line.IndexOf(':');
                // A line without a colon is only logged, never stored.
                if (colon_pos >= 0)
                {
                    String header_name = header_line.Substring(0, colon_pos).Trim();
                    String header_value = header_line.Substring(colon_pos + 1).Trim();

                    int header_index = HttpWorkerRequest.GetKnownRequestHeaderIndex(header_name);

                    if (header_index >= 0)
                    {
                        // A repeated known header overwrites the earlier one, so the last value
                        // wins.
                        known_request_headers[header_index] = header_value;

                        // Save Content-Length for limit the w hile(read message body)
                        if (header_index == (int)HttpWorkerRequest.HeaderContentLength)
                        {
                            // content_length stays 0 when the header is absent. A value that is
                            // not a 32-bit integer makes int.Parse throw out of read_headers.
                            content_length = int.Parse(header_value);
                        }
                    }
                    else
                    {
                        // Names and values alternate in this flat list and are paired up below.
                        unknown_headers.Add(header_name);
                        unknown_headers.Add(header_value);
                    }
                }
            }


            // Count is always even, because each unknown header adds exactly two entries.
            int n = unknown_headers.Count / 2;
            unknown_request_headers = new String[n][];
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                unknown_request_headers[i] = new String[2];
                unknown_request_headers[i][0] = unknown_headers[j++];
                unknown_request_headers[i][1] = unknown_headers[j++];
            }

            if (web_server.log_level >= FB_WEB_LOG_LEVEL.more_output)
            {
                FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0} request header:{1}", null, http_connection.id, sb.ToString());
            }

            return true;
        }


        // Using a potentially long URI path, identify the web site and saved-away virtual folder
        private FB_VIRTUAL_FOLDER parse_virtual_folder(string virtual_path)
        {
            // If last character not '/' try with '/' appended
            // Hence "/dir1" and "/dir1/" are the same as "/dir1/" exists
            virtual_path = virtual_path.ToLowerInvariant();
            // Lookups use the lowercased path with a trailing '/', so virtual_folder_map keys must
            // be in that form to match.
            if (!virtual_path.EndsWith("/")) virtual_path += "/";

            // Strips one trailing segment per pass. "/app/sub/page.aspx" tries
            // "/app/sub/page.aspx/", then "/app/sub/", then "/app/". It then stops with cut_pos 0,
            // so "/" itself is never looked up.
            while (virtual_path != "/")
            {
                FB_VIRTUAL_FOLDER virtual_folder;
                // Relies on the map returning null for a missing key.
                if ((virtual_folder = (FB_VIRTUAL_FOLDER)web_site.virtual_folder_map[virtual_path]) != null)
                {
                    return virtual_folder;
                }

                // Try deleting last folder specified - note ends with '/'
                int cut_pos = virtual_path.LastIndexOf("/", virtual_path.Length - 2);
                if (cut_pos > 0)
                {
                    virtual_path = virtual_path.Substring(0, cut_pos + 1);
                }
                else
                {
                    break;
                }
            }

            // No folder matched, so the web site acts as the root virtual folder.
            return web_site;
        }


        // Special code for serving automatic directory listings
        private bool process_directory_listing_request()
        {
            // Only for GET and HEAD requests
            if (http_verb_name != "GET" && http_verb_name != "HEAD") return false;


            // Only for directories
            if (!Directory.Exists(file_path_translated)) return false;


            // Redirects "/dir" to "/dir/" so that relative links in the listing or default
            // document resolve inside the folder.
            if (!uri_path.EndsWith("/"))
            {
                // Send redirect response to client
                string new_uri_path = encode_url_path(uri_path + "/");
                // uri_path was decoded earlier, so it is re-encoded per segment before going into
                // the Location header and the HTML.
                string additional_response_header = "Location: " + new_uri_path + "\r\n";
                String response_body = "<html><head><title>Object moved</title></head><body>\r\n" +
                                       "<h2>Object moved to <a href='" + HttpUtility.HtmlAttributeEncode(new_uri_path) + "'>here</a>.</h2>\r\n" +
                                       "</body></html>\r\n";

                http_connection.keep_alive = false;
                http_connection.write_entire_response_from_string(302, additional_response_header, response_body);
            }
            else
            {
                // Search for a default document in this folder
                string default_document_file_name = virtual_folder.get_default_document(file_path_translated);
                // Returning false with the paths rewritten lets the later handlers in process()
                // serve the default document.
                if (default_document_file_name != null)
                {
                    // Rewrite file path, raw url and query string for custom Web Apps
                    string fpt_new = file_path_translated + default_document_file_name;

                    // uri_path ends with '/' here, so "/docs/" plus "index.htm" gives
                    // "/docs/index.htm".
                    uri_path += default_document_file_name;
                    file_path = uri_path;
                    raw_url = (query_string == null ? uri_path : uri_path + "?" + query_string);

                    // Assigned when Web App takes ownership of request
                    file_path_translated = fpt_new;

                    return false;
                }
                else
                {
                    if (!virtual_folder.allow_browsing)
                    {
                        http_connection.write_error_and_close(403);
                    }
                    else
                    {
                        FileSystemInfo[] file_system_info = null;
                        try
                        {
                            // A failure to enumerate is swallowed, and the listing is formatted
                            // with a null array.
                            file_system_info = (new DirectoryInfo(file_path_translated)).GetFileSystemInfos();
                        }
                        catch
                        {
                        }

                        string parent_uri = null;
                        if (uri_path.Length > 1)
                        {
                            // "/a/b/" gives parent "/a", and "/a/" gives "/". The root "/" has
                            // length 1, so parent_uri stays null.
                            int ppar = uri_path.LastIndexOf('/', uri_path.Length - 2);
                            parent_uri = (ppar > 0) ? uri_path.Substring(0, ppar) : "/";
                        }

                        String response_body = FB_HTTP_MESSAGES.format_directory_listing(web_server.server_name,
                                                               web_server.version_string, uri_path, parent_uri, file_system_info);

                        http_connection.write_entire_response_from_string(200, "Content-type: text/html; charset=utf-8\r\n", response_body);
                    }
                }
            }

            return true;
        }


        // %XX-encode each segment of a decoded path, keeping the '/' separators
        private static string encode_url_path(string path)
        {
            // Split keeps empty first and last segments, which encode to empty strings. "/my
            // docs/" becomes "/my%20docs/" with both slashes kept.
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++) segments[i] = Uri.EscapeDataString(segments[i]);
            return String.Join("/", segments);
        }


        private string content_type_for_extension(string extension)
        {
            string content_type = null;

            // Reads the "Content Type" value under HKEY_CLASSES_ROOT\<extension>. Returns null
            // when the key or the value is absent.
            RegistryKey rk = Registry.ClassesRoot.OpenSubKey(extension);
            if (rk != null)
            {
                content_type = (string)rk.GetValue("Content Type");
                rk.Close();
            }

            return content_type;
        }


        // Read and send boring old static file that is just there on the file system.
        private bool process_static_file()
        {
            // Returns false only for other verbs and for ASP.NET extensions, so process() moves
            // on. Returns true once any response, error included, has been written.
            bool is_head_request_method;
            if (http_verb_name == "GET")
            {
                is_head_request_method = false;
            }
            else if (http_verb_name == "HEAD")
            {
                is_head_request_method = true;
            }
            else
            {
                return false;           // not a GET or HEAD request
            }

            int ie = file_path_translated.LastIndexOf('.');
            // Lowercased and including the dot, such as ".aspx". Empty when the path has no '.'.
            string file_extension = ie >= 0 ? CultureInfo.InvariantCulture.TextInfo.ToLower(file_path_translated.Substring(ie)) : string.Empty;

            // NB If file name has multiple extensions, the final one is used for evaluating the extensions
            if (virtual_folder.is_deny_extension(file_extension))
            {
                // Deny is checked before allow. Both give 404, so a blocked file looks the same as
                // a missing one.
                http_connection.write_error_and_close(404);
                return true;
            }
            else if (!virtual_folder.is_allow_extension(file_extension))
            {
                http_connection.write_error_and_close(404);
                return true;
            }
            else if (virtual_folder.is_asp_net_extension(file_extension))
            {
                // Left for web_app.process at the end of process().
                return false;
            }

            try
            {
                FileInfo file_info = new FileInfo(file_path_translated);
                // A missing file reaches the catch below and gets 404.
                if (!file_info.Exists) throw new Exception();

                string if_modified_since_string = known_request_headers[(int)HttpWorkerRequest.HeaderIfModifiedSince];
                DateTime if_modified_since_date = DateTime.MinValue;
                if (if_modified_since_string != null)
                {
                    // An unparsable date leaves DateTime.MinValue, which only matches a file last
                    // written in year 1.
                    try { if_modified_since_date = DateTime.Parse(if_modified_since_string); }
                    catch { }
                }

                // HttpLastModifed strips the milliseconds, so must do something else to compare . . .
                if ((if_modified_since_date.Second == file_info.LastWriteTime.Second) &&
                    (if_modified_since_date.Minute == file_info.LastWriteTime.Minute) &&
                    (if_modified_since_date.Hour == file_info.LastWriteTime.Hour) &&
                    (if_modified_since_date.Day == file_info.LastWriteTime.Day) &&
                    (if_modified_since_date.Month == file_info.LastWriteTime.Month) &&
                    (if_modified_since_date.Year == file_info.LastWriteTime.Year))
                {
                    // Only an exact match to the second counts. A date earlier or later than the
                    // file time still sends the full file.
                    http_connection.write_entire_response_from_string(304, null, null);
                    return true;
                }


                // Buffer for sending the file body in chunks
                byte[] buffer = new byte[16384];


                // Get the content type and other options for the static file
                // Calculate it from the file extension the first time only
                string file_extension_upper = file_info.Extension.ToUpper();
                FB_CACHED_EXTENSION cached_extension;
                // The lock covers lookup, the registry read and Add together, so each extension is
                // computed once. The Add below cannot hit a duplicate key.
                lock (cached_extensions)
                {
                    // The key comes from FileInfo.Extension in upper case, so ".Html" and ".HTML"
                    // share an entry. The allow/deny checks above use the lowercase file_extension
                    // instead.
                    if (!cached_extensions.TryGetValue(file_extension_upper, out cached_extension))
                    {
                        cached_extension = new FB_CACHED_EXTENSION();

                        switch (file_extension_upper)
                        {
                            case ".HTM":
                            case ".HTML":
                                {
                                    cached_extension.content_type = "text/html";
                                    break;
                                }
                            case ".XML":
                            case ".XSL":
                                {
                                    cached_extension.content_type = "text/xml";
                                    break;
                                }
                            case ".GIF":
                                {
                                    cached_extension.content_type = "image/gif";
                                    break;
                                }
                            case ".JPG":
                                {
                                    cached_extension.content_type = "image/jpeg";
                                    break;
                                }
                            case ".CSS":
                                {
                                    cached_extension.content_type = "text/css";
                                    break;
                                }
                            case ".JS":
                                {
                                    cached_extension.content_type = "application/x-javascript";
                                    // Content-Disposition: attachment makes browsers save the file
                                    // instead of opening it.
                                    cached_extension.send_as_attachment = true;
                                    break;
                                }
                            case ".VBS":
                                {
                                    cached_extension.content_type = "application/x-vbscript";
                                    cached_extension.send_as_attachment = true;
                                    break;
                                }
                            case ".HTA":
                                {
                                    cached_extension.content_type = "application/hta";
                                    cached_extension.send_as_attachment = true;
                                    break;
                                }
                            case ".EXE":
                            case ".COM":
                                {
                                    // A null here becomes application/octet-stream below.
                                    cached_extension.content_type = null;
                                    cached_extension.send_as_attachment = cached_extension.browser_should_not_cache = true;
                                    break;
                                }
                            case ".MSI":
                            case ".MSP":
                            case ".ZIP":
                            case ".CAB":
                                {
                                    cached_extension.content_type = content_type_for_extension(file_extension_upper);
                                    cached_extension.send_as_attachment = cached_extension.browser_should_not_cache = true;
                                    break;
                                }
                            default:
                                {
                                    cached_extension.content_type = content_type_for_extension(file_extension_upper);
                                    break;
                                }
                        }

                        // If we don't know what it is, assume it's a generic byte stream
                        if (cached_extension.content_type == null) cached_extension.content_type = "application/octet-stream";
                        cached_extensions.Add(file_extension_upper, cached_extension);
                    }
                }

                // Now create the Response Headers - currently only for HTTP 1.1
                StringBuilder sb = new StringBuilder(256);

                if (cached_extension.browser_should_not_cache)
                {
                    // An Expires equal to the current time makes the response stale at once. No
                    // Last-Modified is sent, so no If-Modified-Since comes back.
                    sb.Append("Expires: " + DateTime.UtcNow.ToString("r") + "\r\n");
                }
                else
                {
                    sb.AppendFormat("Last-Modified: {0}\r\n", file_info.LastWriteTimeUtc.ToString("R", DateTimeFormatInfo.InvariantInfo));
                }

                if (cached_extension.content_type != null)
                {
                    sb.AppendFormat("Content-Type: {0}\r\n", cached_extension.content_type);
                }

                if (cached_extension.send_as_attachment)
                {
                    sb.AppendFormat("Content-Disposition: attachment; filename={0}\r\n", file_info.Name);
                }


                // The same headers, including the file length, are sent for HEAD as for GET.
                http_connection.send(http_connection.make_response_headers(200, sb.ToString(), (int)file_info.Length));
                // The headers go through output_stream, but the body is written straight to
                // network_stream. Without this flush the body could reach the client before the
                // headers.
                http_connection.output_stream.Flush();      // Force the headers

                // Now send body of file
                if (!is_head_request_method)
                {
                    int n;
                    // FileShare.ReadWrite lets the file be served while another process has it
                    // open for writing.
                    using (FileStream fs = new FileStream(file_info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        while ((n = fs.Read(buffer, 0, buffer.Length)) > 0) http_connection.network_stream.Write(buffer, 0, n);
                        fs.Close();                 // close early to release the file as soon as possible
                    }
                }
            }
            catch
            {
                // Any exception in this block, from a missing file to a failed send, is answered
                // with 404.
                http_connection.write_error_and_close(404);
            }

            return true;
        }


        // Parse raw URL and work out virtual folder, physical directory and actual file or implied default file
        public string map_path(string path)
        {
            string resolved_path;

            int path_length = path.Length;
            // Besides returning the path, this sets this.virtual_folder as a side effect.
            if (path_length == 0 || (path_length == 1 && path[0] == '/'))
            {
                // Special case for root directory, since parse_virtual_folder doesn't like it
                resolved_path = web_site.physical_path;
                this.virtual_folder = this.web_site;
            }
            else
            {
                // Find the virtual folder
                this.virtual_folder = parse_virtual_folder(path);

                // strip off virtual folder prefix from path
                // Special case for virtual folder as root of the web site
                int pos = virtual_folder.virtual_path.Length;
                // A virtual_path without a trailing '/' also skips the separator. With "/app" and
                // "/app/img/a.gif", pos is 5 and the remainder is "img/a.gif". The remainder is
                // appended directly, so physical_path needs its trailing '\\' for a well-formed
                // result.
                if (!virtual_folder.virtual_path.EndsWith("/")) ++pos;
                // A path naming the virtual folder itself, "/app" or "/app/", maps to
                // physical_path.
                if (pos >= path.Length)
                {
                    resolved_path = virtual_folder.physical_path;
                }
                else
                {
                    resolved_path = virtual_folder.physical_path + path.Substring(pos).Replace('/', '\\');
                }
            }


            // A directory request ending in '/' keeps its trailing '\\'.
            // process_directory_listing_request appends the default document name directly to it.
            if (!path.EndsWith("/"))
            {
                // Path to file
                if (resolved_path.EndsWith("\\")) resolved_path = resolved_path.Substring(0, resolved_path.Length - 1);
            }


            return resolved_path;
        }


        public void flush_response()
        {
            // Persistent connections are left open for the next request.
            if (!http_connection.keep_alive)
            {
                http_connection.close();
            }
        }


        // Completely read and parse a request from the client
        public void process()
        {
            // A malformed request line returns without writing any response.
            if (!read_request_line()) return;
            if (is_bad_path()) { http_connection.write_error_and_close(400); return; }
            if (!read_headers()) return;

            // Must run before the authentication code below, which can change keep_alive.
            check_keep_alive();

            // Work out physical file path, virtual folder, etc. from raw uri_path
            file_path_translated = map_path(file_path);

            // Preferred reference by computing the web_app object (by parent reference is simpler)
            // Either from FB_WEB_APP (in which case == virtual folder) (for additional virtual folders) . . .
            // . . . or from the the parent web_app of the virtual folder object (for the Web App itself)
            if (virtual_folder is FB_WEB_APP)
            {
                web_app = (FB_WEB_APP)virtual_folder;
            }
            else
            {
                web_app = virtual_folder.parent_web_app;
            }

            // Detailed logging
            if (web_server.log_level >= FB_WEB_LOG_LEVEL.more_output)
            {
                FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0}\r\n\tweb_app =  {1}\r\n\tvirtual_dir = {2}\r\n\tphysical_dir = {3}",
                                       null, http_connection.id, web_app.name, virtual_folder.virtual_path, virtual_folder.physical_path);
            }

            // Web app has been disabled through the admin pages
            if (!web_app.enabled)
            {
                http_connection.write_error_and_close(410);         // Gone
                return;
            }


            // New virtual folder on new TCP connection: port and web site have been
            // identified so can perform initial security screen from remote IP address
            if (http_connection.virtual_folder == null || http_connection.virtual_folder != virtual_folder)
            {
                // The IP check runs only when the folder differs from the last one on this
                // connection, so later requests to the same folder skip it. An empty
                // remote_address skips it as well.
                http_connection.virtual_folder = virtual_folder;
                if (http_connection.remote_address != String.Empty && !virtual_folder.is_ip_address_allowed(http_connection.remote_address))
                {
                    http_connection.write_error_and_close(403);
                    return;
                }
            }


            // Security handshake
            //
            //   Client --> "GET / HTTP/1.1 /r/n
            //              /r/n"
            //
            //   Server --> "HTTP/1.1 401 Unauthorized
            //               WWW-Authenticate: Negotiate
            //               WWW-Authenticate: NTLM"
            //
            //   Client --> "GET / HTTP/1.1 /r/n
            //               Authorization: NTLM TlRMTVNTUAABAAAAx4II4gAAA......"
            //
            //   Server --> "HTTP/1.1 200 Ok
            //               WWW-Authenticate: NTLM TlRMTVNTUAACAAAADgAOADAA......"
            //
            //   Client --> "GET / HTTP/1.1 /r/n
            //               Authorization: NTLM TlRMTVNTUAADAAAAGAAYAIgA......"
            //
            //   Server --> "HTTP/1.1 200 OK". . ..
            //
            // Server uses first Authorization: . . . security package to generate SSPI
            // context token, and returns it in the WWW-Authenticate: field.
            // NB SSPs may override any aspect of password and user name
            //
            // Client uses second Authorization: . . . security package to generate
            // the password from the challenge
            // NB SSPs may override the user name and domain part, but can't change the password
            //
            // Window API: IIS: authmap.cxx CredentialMapper::SspiSrvHandShake . . .
            // . . . ACCEPT_SECURITY_CONTEXT completes the following:
            //
            // 1 Obtains and optionally modifies the user name from the web browser
            // 2 Obtains and optionally modifies the domain from the web browser
            // 3 Generates challenge response
            // 4 Can modify the password
            //
            // At that point the server should be able to establish impersonation context

            StringBuilder string_builder = null;

            // processing security
            if (known_request_headers[(int)HttpWorkerRequest.HeaderAuthorization] != null)
            {
                // Cleared on each Authorization header, so the names are non-empty only after a
                // handshake completes on this connection.
                http_connection.user_name = String.Empty;
                http_connection.domain_name = String.Empty;

                string auth_wsp;
                byte[] auth_id;
                int pos;

                // The scheme is taken before the first space, and the rest is a base64 token.
                // TrimStart with an empty array trims whitespace. An invalid token makes
                // FromBase64String throw out of process().
                if ((pos = known_request_headers[(int)HttpWorkerRequest.HeaderAuthorization].IndexOf(' ')) != -1)
                {
                    auth_wsp = known_request_headers[(int)HttpWorkerRequest.HeaderAuthorization].Substring(0, pos);
                    auth_id = Convert.FromBase64String(known_request_headers[(int)HttpWorkerRequest.HeaderAuthorization].Substring(pos).TrimStart(new char[0]));
                }
                else
                {
                    auth_wsp = known_request_headers[(int)HttpWorkerRequest.HeaderAuthorization].Trim();
                    auth_id = new byte[0];
                }


                // Initialise security support provider
                if (http_connection.ssp == null)
                {
                    http_connection.ssp = new SECURITY_SUPPORT_PROVIDER();
                    http_connection.ssp.acquire_credentials_handle(auth_wsp);
                }


                // Process this step of the handshake
                byte[] outgoing_auth_id;
                // False means the handshake is not finished. A 401 carrying the next token is sent
                // below.
                if (!http_connection.ssp.accept_security_context(auth_id, out outgoing_auth_id))
                {
                    // This step has not succeeded, continue with the handshake
                    string_builder = new StringBuilder(string.Format("WWW-Authenticate: {0}", auth_wsp));
                    if (outgoing_auth_id != null && outgoing_auth_id.Length > 0)
                    {
                        string_builder.AppendFormat(" {0}\r\n", Convert.ToBase64String(outgoing_auth_id));

                        // Tell the client to keep the connection open, so that we can receive successive responses
                        if (!http_connection.keep_alive)
                        {
                            string_builder.Append("Connection: Keep-Alive\r\n");
                            http_connection.keep_alive = true;
                        }
                    }
                    else
                    {
                        // With no outgoing token, only the bare scheme is offered.
                        string_builder.Append("\r\n");
                    }
                }
                else
                {
                    // Here we have the user and domain available to us . . .
                    string user_name;
                    string domain_name;
                    http_connection.ssp.get_user_info(out user_name, out domain_name);
                    http_connection.user_name = user_name;
                    http_connection.domain_name = domain_name;

                    if (web_server.log_level >= FB_WEB_LOG_LEVEL.more_output)
                    {
                        FB_WEB_UTILS.write_log(web_server, "TCP Connection", "Session #{0}\r\n\tSecure domain/user =  {1}/{2}",
                                               null, http_connection.id, http_connection.domain_name, http_connection.user_name);
                    }
                }
            }
            // Suggest to the client to authenticate, and wait for the next interaction to occur.
            else if (http_connection.user_name == String.Empty)
            {
                // We will only send client authentication if explicitly configured to, in the corresponding .config file.
                string authentication_packages = virtual_folder.security_packages_www_authenticate;
                if (authentication_packages != null)
                {
                    // Used verbatim as header text, with Content-Type appended straight after. The
                    // configured string must therefore be complete header lines ending in "\r\n".
                    string_builder = new StringBuilder(authentication_packages);
                    // The connection closes after the challenge. The client's reply then starts a
                    // new connection with a fresh provider.
                    http_connection.keep_alive = false;
                }
            }


            if (string_builder != null)
            {
                // Add Content-Type to response headers to avoid client interrogating the response body.
                string_builder.AppendFormat("{0}: text/html\r\n", HttpWorkerRequest.GetKnownResponseHeaderName((int)HttpWorkerRequest.HeaderContentType));
                // The 401 ends this request before any content handler runs.
                http_connection.write_entire_response_from_string(401, string_builder.ToString(), FB_HTTP_MESSAGES.format_error_message_body(web_server.server_name, web_server.version_string, 401, web_app.name));
                return;
            }


            // An external processor takes the whole request and bypasses every handler below. Any
            // exception from it becomes 500.
            if(virtual_folder.external_processor != null)
            {
                try
                {
                    virtual_folder.external_processor.process(this);
                }
                catch
                {
                    http_connection.write_error_and_close(500);
                }
                return;
            }


            // Core custom processing for Web Server and Web Apps
            if (web_server.process_http_request(this)) return;


            // Runs before process_static_file because it may rewrite the paths to a default
            // document.
            if (process_directory_listing_request()) return;


            if (process_static_file()) return;


            // Restrict support to GET and POST from now on. Other HTTP verbs are handled in the Web App and Web Server above this.
            if ((http_verb_name != "GET") && (http_verb_name != "POST"))
            {
                http_connection.write_error_and_close(405);
                return;
            }


            // Normal Web Apps executable request (asp, aspx, asmx, etc.)

            app_path = virtual_folder.virtual_path;
            // Set only here, just before the web app runs the request.
            app_path_translated = virtual_folder.physical_path;

            // In the shown FB_WEB_APP.process, false comes only from a failed ApplicationHost
            // start.
            if (web_app.process(this))
            {
                // Response has been completely read from Web App and sent to client
            }
            else
            {
                http_connection.write_error_and_close(500);
            }
        }
        #endregion
    }
}
