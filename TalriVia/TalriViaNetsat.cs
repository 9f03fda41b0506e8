/*
 * Reads the configuration of one or more CAS servers from XML and provides the HTTP code that
 * talks to them. NETSAT_CONFIG turns a <NetSat> section into a primary config whose all_servers
 * array also holds one config per further <Server> element, and it tracks which servers fail so
 * callers can try working ones first. HTTP_TEXT_TAGLIST and CAS_HTTP_TEXT_TAGLIST post an XML body
 * built by their base class, then read and judge the XML reply. HTTP_FORM_UPLOAD posts multipart
 * form data, and HTTP_UPDATER checks in once a day (two hours after a failure) and stores any
 * binary messages that come back. THREAD_INFO, MY_WAIT_HANDLE and TIMEOUT support worker threads,
 * native events and wrap-safe time measurement, and each HTTP sender keeps a static count of
 * consecutive failures that drives forced garbage collections.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;

namespace TalriVia {

/// <summary>
/// A config built from the &lt;NetSat&gt; section (base_cfg null) is the primary one and owns
/// all_servers, which lists itself first and then one config per further &lt;Server&gt; node.
/// Configs built for those nodes copy the credentials from the primary and keep all_servers null.
/// </summary>
internal class NETSAT_CONFIG : INTERFACE_CONFIG
{
    /// <summary>
    /// get_lowest_problem_servers loops over these values as integers, so WORKING must stay
    /// numerically below NOT_WORKING.
    /// </summary>
    public enum PROBLEM_STATE
    {
        WORKING,
        NOT_WORKING
    }

    public readonly string cas_registered_name;
    /// <summary>
    /// Holds the password after PasswordScramble; the plain value read from the XML is not stored.
    /// </summary>
    public readonly string cas_registered_password_scrambled;
    public readonly string cas_domain;
    public readonly string cas_server;
    public readonly string cas_protocol;
    public readonly Uri cas_server_url;
    public readonly Uri cas_server_MIME_url;
    public readonly bool use_MIME_to_send_fax;
    /// <summary>
    /// Unlike the other fields this one changes at run time; set_problem_state changes it under the
    /// lock on the primary's all_servers array.
    /// </summary>
    public PROBLEM_STATE problem_state;
    public readonly NETSAT_CONFIG[] all_servers;

    /// <summary>
    /// Stays empty in a single-server setup; once several servers exist, each config gets '@' plus
    /// its own server URL, so handles built with it differ between servers.
    /// </summary>
    public readonly string unique_handle_suffix = String.Empty;

    /// <summary>
    /// success is true only when the constructor reaches its end. It is false after an early
    /// return, which happens when &lt;NetSat&gt; is missing, when no CAS URL can be formed, or when
    /// a secondary server fails. server_cfg_count is the number shown in the log heading, and 0
    /// means no heading is written.
    /// </summary>
    public NETSAT_CONFIG(XmlNode cfg_node, NETSAT_CONFIG base_cfg, int server_cfg_count, out bool success)
    {
        List<NETSAT_CONFIG> list = null;
        XmlNodeList server_cfg_list = null;

        success = false;

        /******************************************************/
        /* Common portion of configuration */
        if (base_cfg == null) {
            // For the primary config, cfg_node starts as the parent of <NetSat>. It is replaced by
            // the <NetSat> node itself and, further down, by its first <Server> node if there is
            // one.
            if ((cfg_node = cfg_node.SelectSingleNode("NetSat")) == null) {
                NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Missing <NetSat> section in configuration XML");
                return;
                }

            this.cas_registered_name = MAIN_CONFIG.xml_node_str(cfg_node, "UserName");
            this.cas_registered_password_scrambled = (NetSatisFAXtion.PasswordScramble(MAIN_CONFIG.xml_node_str(cfg_node, "Password")));
            NSFaxServiceProvider.log.write(@"UserName=" + this.cas_registered_name);

            // A non-null list marks this as the primary config and makes the end of the
            // constructor build all_servers.
            list = new List<NETSAT_CONFIG>();
            server_cfg_list = cfg_node.SelectNodes("Server");
            // With no <Server> nodes, the server settings are read from <NetSat> directly, giving
            // a single-server setup.
            if(server_cfg_list.Count > 0) {
                cfg_node = server_cfg_list[0];

                // The first server's log heading shows '#1' only when there are several servers;
                // secondaries are numbered 2, 3 and so on from list.Count + 1.
                if(server_cfg_list.Count > 1)
                    server_cfg_count = 1;
                }
            }
        else {
            this.cas_registered_name = base_cfg.cas_registered_name;
            this.cas_registered_password_scrambled = base_cfg.cas_registered_password_scrambled;
            }

        /******************************************************/
        /* Server specific portion of configuration */

        if (server_cfg_count > 0) 
            NSFaxServiceProvider.log.write(string.Format("--- Server Configuration #{0} ---", server_cfg_count));

        this.cas_domain = MAIN_CONFIG.xml_node_str(cfg_node, "CasDomain");
        this.cas_server = MAIN_CONFIG.xml_node_str(cfg_node, "CasServer");
        // An absent or empty CasProtocol falls back to "4".
        if((this.cas_protocol = MAIN_CONFIG.xml_node_str(cfg_node, "CasProtocol")) == string.Empty)
            this.cas_protocol = "4";

        // CasServerUrl takes priority. Otherwise a ServerUrl is converted by keeping everything up
        // to its last '/' and appending casxml.asp, so a ServerUrl ending in /dir/page.asp gives
        // one ending in /dir/casxml.asp.
        string cas_server_url_str = MAIN_CONFIG.xml_node_str(cfg_node, "CasServerUrl");
        if(cas_server_url_str != string.Empty)
            this.cas_server_url = new Uri(cas_server_url_str);
        else if ((cas_server_url_str = MAIN_CONFIG.xml_node_str(cfg_node, "ServerUrl")) != String.Empty) {
            int pos = cas_server_url_str.LastIndexOf('/');
            // A ServerUrl without any '/' leaves cas_server_url null, and the next check reports
            // it as missing.
            if (pos != -1)
                this.cas_server_url = new Uri(cas_server_url_str.Substring(0, pos + 1) + @"casxml.asp");
            }

        if (this.cas_server_url == null) {
            NSFaxServiceProvider.log.write(LOG_TYPE.Error, "Missing CasServerUrl in configuration");
            return;
            }

        // parse_bool is given true as its default here. Only when the result is true is a MIME URL
        // taken from CasServerMimeUrl or derived from the CAS URL; otherwise cas_server_MIME_url
        // stays null.
        if ((this.use_MIME_to_send_fax = MAIN_CONFIG.parse_bool(MAIN_CONFIG.xml_node_str(cfg_node, "UseMimeToSendFax"), true))) {
            string cas_server_MIME_url = MAIN_CONFIG.xml_node_str(cfg_node, "CasServerMimeUrl");
            if (String.IsNullOrEmpty(cas_server_MIME_url))
                cas_server_MIME_url = make_cas_url_a_MIME_url(this.cas_server_url.OriginalString);
            this.cas_server_MIME_url = new Uri(cas_server_MIME_url);
            }

        NSFaxServiceProvider.log.write(@"CasDomain=" + this.cas_domain);
        NSFaxServiceProvider.log.write(@"CasServer=" + this.cas_server);
        NSFaxServiceProvider.log.write(@"CasProtocol=" + this.cas_protocol);
        // Logs the text actually read, which is the ServerUrl value when the CAS URL was derived
        // from it.
        NSFaxServiceProvider.log.write(@"CasServerUrl=" + cas_server_url_str);
        NSFaxServiceProvider.log.write(@"UseMimeToSendFax=" + this.use_MIME_to_send_fax);
        if (this.cas_server_MIME_url != null)
            NSFaxServiceProvider.log.write(@"CasServerMimeUrl=" + this.cas_server_MIME_url.ToString ());

        /******************************************************/

        if (server_cfg_list != null && server_cfg_list.Count > 1 || base_cfg != null)
            this.unique_handle_suffix = @"@" + cas_server_url;

        // Secondaries are built recursively with this config as their base and list.Count + 1 as
        // their number, so with three <Server> nodes they get 2 and 3.
        if (list != null) {
            list.Add(this);

            for (int i = 1; i < server_cfg_list.Count; i++) {
                // Each secondary's result overwrites success. If it is false, the primary returns
                // at once with all_servers still unset.
                list.Add(new NETSAT_CONFIG(server_cfg_list[i], this, list.Count + 1, out success));
                if (!success)
                    return;
                }

            this.all_servers = list.ToArray();
            }

        success = true;
    }

    /// <summary>
    /// When the URL has a query string, every parameter is copied in order. A '_t' or 'target' key
    /// (any case) gets the value ns_mime, and a repeated key keeps only its first value, so
    /// '...casxml.asp?_t=cas&amp;x=1' becomes '...casxml.asp?_t=ns_mime&amp;x=1'. Without a query
    /// string, the path is dropped and MIMEService.api is appended to the scheme, host and port.
    /// </summary>
    private static string make_cas_url_a_MIME_url (string cas_url)
    {
        int pos = cas_url.IndexOf('?');
        if (pos >= 0) {
            // ParseQueryString receives the text from the '?' onward; the decoded values are
            // appended back unchanged.
            var nmv = System.Web.HttpUtility.ParseQueryString(cas_url.Substring (pos));
            var new_query = cas_url.Substring (0, pos + 1);
            int count = 0;
            foreach (var name in nmv.AllKeys) {
                string query;
                if (name.Equals (@"_t", StringComparison.OrdinalIgnoreCase) || name.Equals (@"target", StringComparison.OrdinalIgnoreCase))
                    query = @"ns_mime";
                else {
                    var vals = nmv.GetValues (name);
                    query = vals != null && vals.Length > 0 ? vals[0] : String.Empty;
                    }

                // Puts '&' between parameters but not before the first one, which directly follows
                // the '?' kept in new_query.
                if (count++ > 0)
                    new_query += @"&";

                new_query += name;
                new_query += @"=";
                new_query += query;
                }

            cas_url = new_query;
            }
        else {
            // GetLeftPart(UriPartial.Authority) keeps scheme, host and a non-default port, so a
            // URL on port 8080 keeps ':8080' before /MIMEService.api.
            Uri uri = new Uri (cas_url);
            cas_url = uri.GetLeftPart(UriPartial.Authority) + @"/MIMEService.api";
            }

        return cas_url;
    }

    /// <summary>
    /// Called on the primary config, whose all_servers array is the lock object shared with
    /// get_lowest_problem_servers, and passed the config of the server whose state changed. A debug
    /// line is logged only when the state really changes; setting the same state again just
    /// rewrites it.
    /// </summary>
    public void set_problem_state(NETSAT_CONFIG problem_config, PROBLEM_STATE current_state)
    {
        bool taken = false;

        NETSAT_CONFIG[] list = null;
        try {
            // Assigning list inside the call makes sure Monitor.Exit receives the same object that
            // was locked.
            Monitor.Enter(list = this.all_servers, ref taken);

            if (problem_config.problem_state != current_state)
                NSFaxServiceProvider.log.write(LOG_TYPE.Debug, string.Format("Changing problem state to '{0}' for '{1}'", current_state, problem_config.cas_server_url));

            problem_config.problem_state = current_state;
            }
        finally {
            if (taken)
                Monitor.Exit(list);
            }
    }

    /// <summary>
    /// Returns every server ordered by state: WORKING ones first in all_servers order, then
    /// NOT_WORKING ones. For example, A (NOT_WORKING), B (WORKING) and C (WORKING) yield B, C, A.
    /// With exactly one server, the all_servers array itself is returned rather than a new array.
    /// </summary>
    public NETSAT_CONFIG[] get_lowest_problem_servers()
    {
        NETSAT_CONFIG[] list = null;
        
        if (this.all_servers.Length == 1)
            return this.all_servers;

        var return_list = new NETSAT_CONFIG[this.all_servers.Length];
        int i = 0;
        var quit = false;

        var taken = false;
        try {
            Monitor.Enter(list = this.all_servers, ref taken);

            // Makes one pass per state value. Every server is in exactly one of the two states, so
            // each is copied once and the array is full by the end of the second pass at the
            // latest.
            for (int problem_state = (int)PROBLEM_STATE.WORKING; problem_state <= (int)PROBLEM_STATE.NOT_WORKING; problem_state++) {
                foreach (var item in this.all_servers) {
                    // if the caller is requesting working servers then select only these
                    if (
                        (problem_state == ((int)PROBLEM_STATE.WORKING)) &&
                        (item.problem_state != PROBLEM_STATE.WORKING))
                        continue;

                    // if the caller is requesting non-working servers then select only these
                    if (
                        (problem_state == ((int)PROBLEM_STATE.NOT_WORKING)) &&
                        (item.problem_state == PROBLEM_STATE.WORKING))
                        continue;

                    return_list[i++] = item;
                    // Stops once the array is full, which already happens in the first pass when
                    // all servers are working.
                    if(i == return_list.Length) {
                        quit = true;
                        break;
                        }
                    }

                if (quit)
                    break;
                }
            }
        finally {
            if (taken) 
                Monitor.Exit(list);
            }

        return return_list;
    }
}

/* ************************************************************************/
/* Used to assemble an XML document the simple way and send it via HTTP */

internal class HTTP_UPDATER
{
    /*********************************************************************/
    /* TAGLIST derive to allow easy override of the header for MSGUPD.
       Additionally, the sender should always set this flag to avoid
       performance issues when the receiver starts disconnecting
       clients that take too long to send data */

    private class MSG_UPDATE_TAGLIST : XML_TEXT_TAGLIST
    {
        /// <summary>
        /// http_send fills these on failure: the exception message, last_error_num set to -1, and
        /// web_exception_status left at UnknownError unless the failure was a WebException.
        /// </summary>
        public string last_error_str;
        public int last_error_num;
        public System.Net.WebExceptionStatus web_exception_status;

        /// <summary>
        /// Counts consecutive failed sends across all instances of this class and is updated with
        /// Interlocked, so concurrent sends keep it consistent.
        /// </summary>
        private static int failed_send_count = 0;
        /// <summary>
        /// UTF-8 without a byte order mark, so the request body begins directly with the XML
        /// header.
        /// </summary>
        private static System.Text.Encoding utf8_without_bom = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// Starts the XML body with the UTF-8 header written by the base class; callers then add
        /// sections and tags before calling http_send.
        /// </summary>
        public MSG_UPDATE_TAGLIST() : base(1024, utf8_without_bom)
        {
            this.AddUTF8Header(null);
        }

        /// <summary>
        /// Runs once before first use and replaces the certificate callback in ServicePointManager,
        /// a process-wide setting that affects every HttpWebRequest in the process.
        /// HTTP_TEXT_TAGLIST sets the same callback too.
        /// </summary>
        static MSG_UPDATE_TAGLIST ()
        {
            ServicePointManager.ServerCertificateValidationCallback = validate_certificate;
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors.
        /// </summary>
        private static bool validate_certificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// POSTs the XML body to uri and returns the parsed reply, or null on any failure with the
        /// error kept in the fields. While the request runs it is stored in the caller's variable
        /// so another thread can abort it, and that variable is cleared on both success and
        /// failure. A seconds_timeout of -1 keeps the default timeout; 30 gives 30000 ms. msg_path
        /// is the folder that receives binary messages carried after the XML.
        /// </summary>
        public XmlDocument http_send(ref HttpWebRequest http, Uri uri, int seconds_timeout, string msg_path)
        {
            this.web_exception_status = WebExceptionStatus.UnknownError;
            try {
                XmlDocument response_doc = null;

                http = (HttpWebRequest)HttpWebRequest.Create(uri);
                // Keep-alive and Expect: 100-continue are off, so each send uses a fresh
                // connection and writes the body without waiting for an interim reply.
                http.KeepAlive = false;
                http.ContentType = "text/xml";
                http.Method = "POST";
                http.UserAgent = "NSFSU/1.0";

                http.ServicePoint.Expect100Continue = false;

                if (seconds_timeout != -1)
                    http.Timeout = seconds_timeout * 1000;


                using (Stream request_stream = http.GetRequestStream()) {
                    this.WriteTo(request_stream);
                    request_stream.Close();

                    using (WebResponse response = http.GetResponse()) {
                        response_doc = new XmlDocument();
                        string x_xmlbin = response.Headers["x-XmlBin"];
                        int xml_size;
                        int bin_size;
                        // Without a usable x-XmlBin header, the whole response is XML. With one of
                        // the form '...,xml_size,bin_size', the first xml_size bytes are XML and
                        // the bytes after them are message files.
                        if (String.IsNullOrEmpty(x_xmlbin) || !XMLBIN.parse_x_xmlbin (x_xmlbin, out xml_size, out bin_size))
                            response_doc.Load(response.GetResponseStream());
                        else {
                            Stream response_stream = response.GetResponseStream();

                            // the XML portion is limited to its announced size, the binary messages follow it
                            response_doc.Load(new LIMIT_READ_STREAM(response_stream, xml_size));

                            byte[] buffer = new byte[8192];

                            // Each <Message> element's Size gives the length of the next block in
                            // the stream, in document order. Every block must therefore be read to
                            // its end, whether stored or not, so the stream is positioned on the
                            // next one.
                            foreach (XmlNode message in response_doc.DocumentElement.SelectNodes("Message")) {
                                string msg_file = Path.Combine(msg_path, message.Attributes["Name"].Value);
                                int size = int.Parse(message.Attributes["Size"].Value);
                                bool in_msg_path = is_inside_folder(msg_path, msg_file);

                                // a message named outside of the message folder is read past but not stored
                                using (Stream msg_file_stream = in_msg_path ? (Stream)new FileStream(msg_file, FileMode.Create) : Stream.Null)
                                {
                                    // Copies in chunks of at most 8192 bytes; if the stream ends
                                    // early, the loop stops and the file keeps whatever was read.
                                    while (size > 0)
                                    {
                                        int read;
                                        if ((read = response_stream.Read(buffer, 0, size > buffer.Length ? buffer.Length : size)) > 0)
                                        {
                                            msg_file_stream.Write(buffer, 0, read);
                                            size -= read;
                                        }
                                        else
                                            break;
                                    }
                                    msg_file_stream.Close();
                                }

                                if (!in_msg_path)
                                    continue;

                                // The message's XML element is saved next to its file with the
                                // extension changed, so fax1.bin gets fax1.msgxml.
                                using (FileStream msg_xml_file_stream = new FileStream(Path.ChangeExtension(msg_file, ".msgxml"), FileMode.Create))
                                {
                                    var writer = new StreamWriter(msg_xml_file_stream, System.Text.Encoding.UTF8);
                                    writer.Write(message.OuterXml);
                                    writer.Close();
                                    msg_xml_file_stream.Close();
                                }
                                
                                }
                            }
                            
                        response.Close();
                        }
                    }

                // Clearing the caller's reference means a later abort cannot reach a finished
                // request. The failure counter is then reset, and a garbage collection runs only
                // if at least one failure came before this success.
                http = null;        // success new representation be gone

                // if an error is being recovered from free memory as it is all cleaned up now
                if (Interlocked.Exchange(ref failed_send_count, 0) > 0)
                    GC.Collect();

                return response_doc;
                }
            catch (WebException we) {
                // Keeps the WebException status, such as Timeout or ConnectFailure, so callers can
                // tell network failures apart from other errors.
                this.web_exception_status = we.Status;
                this.last_error_str = we.Message;
                this.last_error_num = -1;
                }
            catch (Exception e) {
                this.last_error_str = e.Message;
                this.last_error_num = -1;
                }

            http = null;        // error new representation must be created

            // in case there is a fatal error we force garbage collection after so many
            // failed attempts to fix them
            if (Interlocked.Increment(ref failed_send_count) >= 10) {
                // The tenth consecutive failure resets the count to zero and forces a collection,
                // so while sends keep failing a collection runs every ten failures.
                Interlocked.Exchange(ref failed_send_count, 0);
                GC.Collect();
                }

            return null;
        }

        /// <summary>
        /// Resolves both paths to full form and requires the file to lie strictly below the folder,
        /// comparing without regard to case. A Name of '..\x.bin' resolves beside the folder and
        /// fails, and a path resolving to the folder itself fails because it is not longer. An
        /// empty folder stands for the current directory.
        /// </summary>
        private static bool is_inside_folder(string folder, string file)
        {
            string folder_full = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator stops a sibling such as 'msgs2' from matching a folder named
            // 'msgs'.
            if (!folder_full.EndsWith(Path.DirectorySeparatorChar.ToString()))
                folder_full += Path.DirectorySeparatorChar;

            string file_full = Path.GetFullPath(file);
            return file_full.Length > folder_full.Length && file_full.StartsWith(folder_full, StringComparison.OrdinalIgnoreCase);
        }
    }

    private class XMLBIN
    {
        public const string x_xmlbin_header = @"x-XmlBin";
        private static char[] comma_array = {','};

        /// <summary>
        /// Reads the last two comma-separated fields as xml_size and bin_size, so 'a,120,4096'
        /// gives 120 and 4096. At least one character must precede the second-to-last comma, so
        /// '120,4096' fails. A non-numeric field also fails, and on failure both sizes are 0.
        /// </summary>
        public static bool parse_x_xmlbin (string x_xmlbin, out int xml_size, out int bin_size)
        {
            try {
                int last_comma_pos = x_xmlbin.LastIndexOf(',');
                if (last_comma_pos > 0) {
                    bin_size = int.Parse(x_xmlbin.Substring(last_comma_pos + 1));
                    int prev_comma_pos = x_xmlbin.LastIndexOf(',', last_comma_pos - 1);
                    if (prev_comma_pos > 0) {
                        xml_size = int.Parse(x_xmlbin.Substring(prev_comma_pos + 1, last_comma_pos - prev_comma_pos - 1));
                        return true;
                        }
                    }
                }
            catch {
                }

            xml_size = bin_size = 0;
            return false;
        }

        }

    /// <summary>
    /// A read-only view of the first size_limit bytes of base_stream. XmlDocument.Load sees end of
    /// data where the XML part ends, and no read goes past that point in the underlying stream, so
    /// the binary part stays in place for the message loop.
    /// </summary>
    private class LIMIT_READ_STREAM : Stream
    {
        private Stream base_stream;
        /// <summary>
        /// Counts the bytes handed out so far; Read and ReadByte keep it at or below size_limit.
        /// </summary>
        private int position;
        private int size_limit;

        public LIMIT_READ_STREAM (Stream base_stream, int size_limit)
        {
            this.base_stream = base_stream;
            this.size_limit = size_limit;
            this.position = 0;
        }

        public override bool CanRead {
            get { return true; }
            }

        public override bool CanSeek {
            get { return false; }
            }

        public override bool CanWrite {
            get { return false; }
            }

        public override long Length {
            // Reports the limit, not the number of bytes actually left to read.
            get { return this.size_limit; }
            }

        public override long Position {
            get { return this.position; }
            set { throw new NotSupportedException(); }
            }

        /// <summary>
        /// Trims count so position never passes size_limit: at position 100 with a limit of 120, a
        /// request for 4096 bytes reads at most 20. Once the limit is reached it returns 0, which
        /// readers treat as end of stream.
        /// </summary>
        public override int Read (byte[] buffer, int offset, int count)
        {
            int bytes_read = 0;

            if (this.position < this.size_limit) {
                int count_plus_position = this.position + count;
                if (count_plus_position > this.size_limit) 
                    count -= count_plus_position - this.size_limit;

                if (count > 0) {
                    bytes_read = this.base_stream.Read(buffer, offset, count);
                    this.position += bytes_read;
                    }
                }

            return bytes_read;
        }

        public override int ReadByte ()
        {
            int byte_read = -1;

            if (position < size_limit) {
                if ((byte_read = base_stream.ReadByte()) != -1)
                    position++;
                }

            return byte_read;
        }

        public override long Seek (long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Closing this wrapper does not close the response stream beneath it, which still carries
        /// the binary messages.
        /// </summary>
        public override void Close ()
        {
            // ignored
        }

        public override void Flush()
        {
            // ignored
        }

        public override void SetLength(long value)
        {
            // ignored
        }

        /// <summary>
        /// Writes are discarded; CanWrite reports false.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
        }

        public override void WriteByte(byte value)
        {
        }
    }

    /// <summary>
    /// Holds the request while a check-in runs so shutdown can abort it; http_send clears it when
    /// done.
    /// </summary>
    private HttpWebRequest http_request;
    /// <summary>
    /// Once set, pulse starts no further check-ins.
    /// </summary>
    private bool has_shutdown = false;
    /// <summary>
    /// The first check-in is due one minute after construction; pulse later moves this one day or
    /// two hours ahead.
    /// </summary>
    private long next_now_ticks = DateTime.Now.AddMinutes(1).Ticks;

    /*********************************************************************/

    private Uri webservice_uri = new Uri(@"http://updates.example/VoIPUpdate/CheckForUpdate.ashx");


    /// <summary>
    /// A non-empty UpdateUrl replaces the default address; a malformed value makes the Uri
    /// constructor throw.
    /// </summary>
    public HTTP_UPDATER()
    {
        // the provider's configuration may name another check-in address
        string update_url = XmlDoc.GetElementText(MAIN_CONFIG.get_FaxServiceProvider_node(), "UpdateUrl");
        if (!String.IsNullOrEmpty(update_url))
            this.webservice_uri = new Uri(update_url);
    }

    /*********************************************************************/

    public void shutdown()
    {
        // Set before the abort, so a later pulse does not start a new request.
        this.has_shutdown = true;

        if (this.http_request != null) {
            try {
                // Aborting makes a pending GetResponse throw a WebException, which http_send
                // catches and reports as a failed send.
                this.http_request.Abort();
                }

            catch {
                }
            }
    }

    /// <summary>
    /// Meant to be called repeatedly, and does work only when not shut down and next_now_ticks has
    /// passed. It sends a CheckForUpdate section with the last stored MsgId and, if available, the
    /// product key. It then stores the MsgId of the last returned &lt;Message&gt; in MsgId.log
    /// under msg_path and schedules the next check-in a day later if StatusNum is 0, otherwise two
    /// hours later.
    /// </summary>
    public void pulse (string msg_path)
    {
        DateTime now = DateTime.Now;

        if (!this.has_shutdown && now.Ticks >= this.next_now_ticks) {
            // Set before the work, so an exception thrown below still leaves the next attempt a
            // day away; the two-hour retry is reached only when no exception occurs.
            this.next_now_ticks = now.AddDays(1).Ticks;     // schedule next update

            try {
                /*****************************************************/
                // aggregate information to send to server

                MSG_UPDATE_TAGLIST tags = new MSG_UPDATE_TAGLIST();

                // get last message id
                string msg_id_file = Path.Combine(msg_path, "MsgId.log");

                tags.BeginSection("CheckForUpdate");

                // Only the first line of MsgId.log is used; a missing or empty file means no MsgId
                // is sent.
                if (File.Exists(msg_id_file)) {
                    string last_msg_id = null;
                    using (StreamReader reader = new StreamReader(msg_id_file)) {
                        last_msg_id = reader.ReadLine();
                        reader.Close();
                        }

                    if (!String.IsNullOrEmpty (last_msg_id)) 
                        tags.AddTag("MsgId", last_msg_id);
                    }

                try {
                    // the follow item might fail due to network issues and it is not critical for it to be there
                    // so if it fails then we do not send it
                    string product_key = FAXSVC_UTILS.get_product_key();
                    tags.AddTag(@"ProductKey", product_key);
                    }
                catch {
                    }

                tags.EndSection();

                /*****************************************************/
                bool received_update_message = false;
                // Waits up to 30 seconds; any message files in the reply are written to msg_path
                // by http_send.
                XmlDocument message_doc = tags.http_send (ref this.http_request, this.webservice_uri, 30, msg_path);

                if (message_doc != null) {
                    string last_msg_id = null;

                    // With several messages the last one's MsgId wins. With none, an empty line is
                    // written, so the next check-in sends no MsgId.
                    foreach (XmlNode message_node in message_doc.DocumentElement.SelectNodes("Message")) {
                        last_msg_id = message_node.Attributes["MsgId"].Value;
                        }

                    if (last_msg_id == null) 
                        last_msg_id = String.Empty;

                    // append is false, so the file is replaced each time.
                    using (StreamWriter writer = new StreamWriter(msg_id_file, false, System.Text.Encoding.UTF8)) {
                        writer.WriteLine(last_msg_id);
                        writer.Close();
                        }

                    // if the update to the other systems worked then retry in another twenty four hours
                    if (XmlDoc.GetElementInt(message_doc.DocumentElement, "StatusNum", -1) == 0)
                        received_update_message = true;
                    }

                // GetElementInt is given -1 as its default, so a reply without StatusNum, like no
                // reply at all, leads to a retry two hours later.
                if (!received_update_message) {
                    // the update failed so retry in two hours
                    this.next_now_ticks = now.AddHours(2).Ticks;
                    }
                }
            catch (Exception ex) {
                // Errors during this check-in go to trace output and are otherwise ignored.
                Trace.WriteLine(ex.ToString());
                }
            }
    }
}

/* ************************************************************************/
/* This class sends text as the HTTP request to the server and then returns
   an XmlDocument representing the result.  It does not contain any code
   for serializing text into XML */

internal class HTTP_TEXT_TAGLIST : XML_TEXT_TAGLIST
{
    /// <summary>
    /// Set on failure with an 'HTTP send: ' prefix; for a WebException the status name follows, as
    /// in 'HTTP send: Timeout, ...'. last_exception_str holds the full exception text, including
    /// the stack trace.
    /// </summary>
    public string last_error_str;
    public int last_error_num;
    public string last_exception_str;
    public System.Net.WebExceptionStatus web_exception_status;

    /// <summary>
    /// Separate from the counter in HTTP_UPDATER's nested class, so consecutive failures are
    /// counted per class.
    /// </summary>
    private static int failed_send_count = 0;
    private static System.Text.Encoding utf8_without_bom = new System.Text.UTF8Encoding(false);

    public HTTP_TEXT_TAGLIST() : base(1024, utf8_without_bom)
    {
        this.AddUTF8Header(null);
    }

    /// <summary>
    /// The first time this class is used, it changes process-wide ServicePointManager settings: the
    /// certificate callback, Nagle turned off, no 100-continue, and TLS 1.1 and 1.2 added to
    /// whichever protocols were already enabled.
    /// </summary>
    static HTTP_TEXT_TAGLIST ()
    {
        System.Net.ServicePointManager.ServerCertificateValidationCallback = validate_certificate;

        System.Net.ServicePointManager.UseNagleAlgorithm = false;
        System.Net.ServicePointManager.Expect100Continue = false;
        System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
    }

    private static bool validate_certificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
    {
        return errors == System.Net.Security.SslPolicyErrors.None;
    }

    /// <summary>
    /// For callers that do not need to abort the request from another thread.
    /// </summary>
    public XmlDocument http_send(Uri uri, bool keep_alive, int seconds_timeout)
    {
        System.Net.HttpWebRequest http = null;
        return this.http_send (ref http, uri, keep_alive, seconds_timeout);
    }

    /// <summary>
    /// The caller chooses keep-alive, the body length is declared up front, and the whole reply is
    /// parsed as one XML document. On failure it returns null with the error fields set; http is
    /// cleared afterwards either way.
    /// </summary>
    public XmlDocument http_send (ref HttpWebRequest http, Uri uri, bool keep_alive, int seconds_timeout)
    {
        this.web_exception_status = WebExceptionStatus.UnknownError;
        try {
            XmlDocument result_doc = null;

            http = (HttpWebRequest) HttpWebRequest.Create(uri);
            http.KeepAlive = keep_alive;
            http.ContentType = @"text/xml";
            http.Method = @"POST";
            http.UserAgent = @"NSFSP/1.0";

            // Force it flush - contentLength resets ms so we call it before
            this.xml_text_writer.Flush();

            // ContentLength must be the full body length, so the writer was flushed first to move
            // all buffered XML into ms. With AllowWriteStreamBuffering false, the body is streamed
            // without a second in-memory copy, which requires the declared length.
            http.ContentLength = this.ms.Length;
            http.AllowWriteStreamBuffering = false;

            // potentially override the default value set by the configuration
            if (seconds_timeout != -1)
                http.Timeout = seconds_timeout * 1000;

            using (Stream http_stream = http.GetRequestStream()) {
                this.WriteTo(http_stream);
                http_stream.Close();

                using (WebResponse http_response = http.GetResponse()) {
                    using (Stream result_stream = http_response.GetResponseStream()) {
                        result_doc = new XmlDocument();
                        result_doc.Load(result_stream);
                        }

                    http_response.Close();
                    }
                }

            http = null;        // success new representation be gone

            // if an error is being recovered from free memory as it is all cleaned up now
            if (Interlocked.Exchange(ref failed_send_count, 0) > 0)
                GC.Collect();

            return result_doc;
            }
        catch (WebException web_exc) {
            this.web_exception_status = web_exc.Status;
            this.last_error_str = @"HTTP send: " + this.web_exception_status.ToString() + @", " + web_exc.Message;
            this.last_error_num = -1;
            this.last_exception_str = web_exc.ToString ();
            }
        catch (Exception exc) {
            this.last_error_str = @"HTTP send: " + exc.Message;
            this.last_error_num = -1;
            this.last_exception_str = exc.ToString ();
            }

        http = null;        // error new representation must be created

        // in case there is a fatal error we force garbage collection after so many
        // failed attempts to fix them
        if (Interlocked.Increment(ref failed_send_count) >= 10) {
            // Ten failures in a row reset the counter and force a collection.
            Interlocked.Exchange(ref failed_send_count, 0);
            GC.Collect();
            }

        return null;
    }
}

/// <summary>
/// Adds judgement of CAS replies on top of HTTP_TEXT_TAGLIST's send.
/// </summary>
internal class CAS_HTTP_TEXT_TAGLIST : HTTP_TEXT_TAGLIST
{
    /// <summary>
    /// For callers that need only the success flag.
    /// </summary>
    public bool get_cas_status (XmlDocument response_doc)
    {
        int temp;
        return this.get_cas_status (response_doc, out temp);
    }

    /// <summary>
    /// Returns true only when the root holds TAGLIST/STATUS_NUM with the text '0'. Otherwise
    /// status_num is the parsed number, or -1 if it is absent or not numeric. last_error_str gets
    /// TAGLIST/STATUS, a root STATUS text, 'Unknown error' or 'Fatal error'. A null document
    /// returns false and leaves last_error_str as http_send set it.
    /// </summary>
    public bool get_cas_status (XmlDocument response_doc, out int status_num)
    {
        status_num = -1;

        if (response_doc != null) {
            XmlNode status_node = response_doc.DocumentElement.SelectSingleNode(@"TAGLIST/STATUS_NUM");
            if (status_node != null) {
                // protocol 4: success
                if (status_node.InnerText == @"0") {
                    status_num = 0;
                    return true;
                    }
                
                // protocol 4: failure
                else {
                    try {
                        // A non-numeric value leaves status_num at -1.
                        status_num = int.Parse(status_node.InnerText);
                        }
                    catch {
                        }

                    this.last_error_str = Utils.GetElementText(response_doc.DocumentElement, @"TAGLIST/STATUS");
                    if(this.last_error_str == null)
                        this.last_error_str = @"Unknown error";
                    }
                }

            else {
                XmlNode error_xml_node = response_doc.DocumentElement.SelectSingleNode(@"STATUS");
                if (error_xml_node != null) {
                    this.last_error_str = error_xml_node.InnerText;
                    }
                else
                    this.last_error_str = @"Fatal error";
                }
            }

        return false;
    }
}

/* ************************************************************************/
/* This class mimics BEGIN_SECTION ... TAGLIST ... END_SECTION objects for
   CAS XML TAGLIST format.  This allows every aspect to rely on this as
   the data interchange that abstracts who is parsing the information and
   what it is being sent to.  There are three implementations:

       STR_TL - creates a list of string pairs that can be used with the
                command line NSFOCLI.EXE to send messages to server

       CAS_HTTP_TEXT_TAGLIST - replaces the standard string list with a
                               .Net XmlDoc to perform direct HTTP sends

       DIRECT_TL (non-public API) - builds its own XML that simulates
                                    TAGLIST sections and sends it directly
                                    to the NSFSP pipe server */

internal class STR_TL : List<string>
{
    /// <summary>
    /// Each tag takes two entries, name then value, so readers of the list step through it in
    /// pairs.
    /// </summary>
    public void AddTag(string name, string value)
    {
        this.Add(name);
        this.Add(value);
    }

    /// <summary>
    /// A section opens with BEGIN_SECTION and an empty value, followed by its own name/value pair.
    /// BeginSection("Fax", "1"), AddTag("To", "x"), EndSection() gives BEGIN_SECTION, '', Fax, 1,
    /// To, x, END_SECTION, ''.
    /// </summary>
    public void BeginSection(string name, string value)
    {
        this.Add("BEGIN_SECTION");
        this.Add(String.Empty);

        this.AddTag (name, value);
    }

    public void EndSection()
    {
        this.Add("END_SECTION");
        this.Add(String.Empty);
    }
}

/* ************************************************************************/
/* Used to post multipart/form-data to PHP using a petite HTTP object */

internal class HTTP_FORM_UPLOAD
{
    /// <summary>
    /// Set only on failure, and not cleared by a later success.
    /// </summary>
    public string last_error_str;
    public string last_exception_str;
    public System.Net.WebExceptionStatus web_exception_status;

    const int UPLOAD_PERCENT_COMPLETE_MAX = 95;     // [1;UPLOAD_PERCENT_COMPLETE_MAX]
    const int FINAL_PERCENT_COMPLETE_MAX = 98;

    private static int failed_send_count = 0;


    /// <summary>
    /// Posts postData as form fields and, if fileData is given, its contents as a field named File.
    /// Returns the reply's Location header, or null on failure or when the header is absent.
    /// Redirects are not followed, so a redirecting reply's Location is what comes back. http holds
    /// the request while it runs and is cleared in every case by the finally block.
    /// </summary>
    public string upload(ref HttpWebRequest http, System.Uri requestUri, string[] postData, Stream fileData, string fileName, string fileContentType, int seconds_timeout)
    {
        string new_uri = null;

        try {
            // The boundary is the current UTC ticks in hexadecimal, so it differs between uploads.
            var boundary = @"------." + DateTime.UtcNow.Ticks.ToString(@"X");
            
            http = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(requestUri);

            http.Method = @"POST";
            http.ContentType = @"multipart/form-data; boundary=" + boundary;
            http.UserAgent = @"NSFSP/1.0";
            http.AllowAutoRedirect = false;

            // potentially override the default value set by the configuration
            if (seconds_timeout != -1)
                http.Timeout = seconds_timeout * 1000;

            /* Build the header */

            var postDataText = new StringBuilder();

            if (postData != null) {  /* Append the POST data */
                // postData alternates names and values; {"id","7"} gives one part named id with
                // body 7. An odd length throws when reading the missing value, and the catch turns
                // that into a null result.
                for (var i = 0; i < postData.Length; i += 2)
                    postDataText.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                        boundary, postData[i], postData[i + 1]);
                }

            if (fileData != null) /* Append the file upload headers */
                postDataText.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                        boundary, @"File", fileName, fileContentType);

            var postHeaderBytes = System.Text.Encoding.UTF8.GetBytes(postDataText.ToString());
            var boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            // Declares the exact length: UTF-8 header bytes, plus fileData.Length, plus the
            // closing boundary. The bytes read from fileData must therefore total its Length.
            http.ContentLength = postHeaderBytes.Length + (fileData == null ? 0 : fileData.Length) + boundaryBytes.Length;

            using (var stream = http.GetRequestStream()) {
                stream.Write(postHeaderBytes, 0, postHeaderBytes.Length);

                if (fileData != null) {
                    int progress_last_seconds = 0, actual_length = (int)fileData.Length;

                    // The buffer holds at most 8192 bytes. An empty file gives a zero-length
                    // buffer, Read returns 0, and nothing is copied.
                    var fileBytes = new byte[Math.Min(8192, actual_length)];
                    int bytesRead;
                
                    while ((bytesRead = fileData.Read(fileBytes, 0, fileBytes.Length)) != 0) {
                        stream.Write(fileBytes, 0, bytesRead);
                        progress_last_seconds += bytesRead;
                        }
                    }

                // The closing boundary ends with '--', which marks the last part.
                stream.Write(boundaryBytes, 0, boundaryBytes.Length);

                stream.Close();

                using (var httpResponse = http.GetResponse()) {
                    new_uri = httpResponse.Headers[@"Location"];
                    httpResponse.Close();
                    }
                }

            // if an error is being recovered from free memory as it is all cleaned up now
            if (Interlocked.Exchange(ref failed_send_count, 0) > 0)
                GC.Collect();

            return new_uri;
            }
        catch (WebException web_exc) {
            this.web_exception_status = web_exc.Status;
            this.last_error_str = @"HTTP send: " + this.web_exception_status.ToString() + @", " + web_exc.Message;
            this.last_exception_str = web_exc.ToString ();
            }
        catch (Exception exc) {
            this.last_error_str = @"HTTP send: " + exc.Message;
            this.last_exception_str = exc.ToString ();
            }
        finally {
            // Runs on success and failure alike; only failures go on to the counter below, since
            // success returned inside the try.
            http = null;
            }

        // in case there is a fatal error we force garbage collection after so many
        // failed attempts to fix them
        if (Interlocked.Increment(ref failed_send_count) >= 10) {
            // Ten failures in a row reset the counter and force a collection.
            Interlocked.Exchange(ref failed_send_count, 0);
            GC.Collect();
            }

        return null;
    }
}

/* ************************************************************************/
/* Used to monitor and control any asynchronous threads running in this
   assembly */

internal class THREAD_INFO
{
    /// <summary>
    /// Null before start and after stop.
    /// </summary>
    public Thread m_thread;
    /// <summary>
    /// Manual-reset, so once stop sets it, it stays signalled for every later check by the worker.
    /// </summary>
    public ManualResetEvent m_shutdown_event;
    /// <summary>
    /// Auto-reset: each Set releases one wait and then clears itself.
    /// </summary>
    public AutoResetEvent m_action_event;

    /// <summary>
    /// Must run before start so the worker has events to wait on; close_events belongs after stop.
    /// </summary>
    public void open_events ()
    {
        this.m_shutdown_event = new ManualResetEvent(false);
        this.m_action_event = new AutoResetEvent(false);
        }

    public void start (ThreadStart entry_point)
    {
        // The stack is 128 KB in a 32-bit process and 256 KB in a 64-bit one.
        this.m_thread = new Thread(entry_point, (IntPtr.Size == 4 ? 128 : 256)*1024);
        this.m_thread.Start();
        }

    /// <summary>
    /// Signals shutdown, aborts any web request the worker is blocked in, then waits up to 20
    /// seconds for the thread to end and aborts it if it has not. If the event or the thread is
    /// missing, it only clears m_thread.
    /// </summary>
    public void stop (ref HttpWebRequest http_request)
    {
        if (this.m_shutdown_event != null && this.m_thread != null) {
            this.m_shutdown_event.Set();        // use shutdown event to detect if thead has shutdown selfish

            if (http_request != null) {
                try {
                    http_request.Abort();       // in case we are blocked on a web request cancel it
                    }
                catch {
                    }
                }

            if (!m_thread.Join(20000)) {
                try {
                    m_thread.Abort();           // force thread exit if event doesn't detect exit
                    }
                catch {
                    }
                }
            }

        this.m_thread = null;
    }

    /// <summary>
    /// A second call does nothing, since each event is set to null after closing.
    /// </summary>
    public void close_events()
    {
        if (this.m_shutdown_event != null) {
            this.m_shutdown_event.Close();
            this.m_shutdown_event = null;
            }

        if (this.m_action_event != null) {
            this.m_action_event.Close();
            this.m_action_event = null;
            }
    }
}

/* ************************************************************************/
/* Used to monitor multiple incoming events without blocking the entire 
   thread - used to check for an event signal but to ignore any other
   events that may coincide */

internal class MY_WAIT_HANDLE : System.Threading.WaitHandle
{
    /// <summary>
    /// Non-zero only on Unix, where WaitOne waits on the native handle directly.
    /// </summary>
    private readonly IntPtr native_handle;

    /// <summary>
    /// On other platforms the native handle becomes this object's handle with ownsHandle false, so
    /// disposing this object does not close it.
    /// </summary>
    public MY_WAIT_HANDLE(IntPtr native_handle)
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix) {
            this.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(native_handle, false);
            return;
            }

        // Mono waits only on handles of its own: there WaitAny wakes on a managed event that is
        // set whenever the native event becomes signalled, and WaitOne asks the native event
        this.native_handle = native_handle;
        AutoResetEvent follower = new AutoResetEvent(false);
        this.SafeWaitHandle = follower.SafeWaitHandle;
        // A background thread, so it does not keep the process alive. It polls every 100 ms and
        // ends when a wait returns anything other than timeout or signalled.
        new Thread(() => {
            uint wait_result;
            while ((wait_result = KERNEL32_IMPORTS.WaitForSingleObject(native_handle, 100)) == KERNEL32_IMPORTS.WAIT_TIMEOUT || wait_result == KERNEL32_IMPORTS.WAIT_OBJECT_0) {
                if (wait_result == KERNEL32_IMPORTS.WAIT_TIMEOUT)
                    continue;
                // Sets the follower once per signal, then polls every 10 ms until the native event
                // is no longer signalled, so one long signal wakes a single WaitAny.
                follower.Set();
                while (KERNEL32_IMPORTS.WaitForSingleObject(native_handle, 0) == KERNEL32_IMPORTS.WAIT_OBJECT_0)
                    Thread.Sleep(10);
                }
            }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// A timeout of -1 becomes 0xFFFFFFFF when cast to uint, which WaitForSingleObject treats as an
    /// infinite wait.
    /// </summary>
    public override bool WaitOne(int milliseconds_timeout, bool exit_context)
    {
        if (this.native_handle == IntPtr.Zero)
            return base.WaitOne(milliseconds_timeout, exit_context);
        return KERNEL32_IMPORTS.WaitForSingleObject(this.native_handle, (uint)milliseconds_timeout) == KERNEL32_IMPORTS.WAIT_OBJECT_0;
    }
}

/* ************************************************************************/
/* Simplifies tracking timeouts */

internal struct TIMEOUT
{
    /// <summary>
    /// Masked to the range 0..int.MaxValue so the subtraction in get_elapsed_ticks cannot overflow.
    /// </summary>
    private int timeout_start_ticks;
    /// <summary>
    /// Duration in milliseconds; 0 makes timeout() true at once.
    /// </summary>
    public int timeout_tick_count;

    public TIMEOUT(int timeout_ms)
    {
        this.timeout_start_ticks = (Environment.TickCount & int.MaxValue);
        this.timeout_tick_count = timeout_ms;
    }

    /// <summary>
    /// Restarts measurement from now with a new duration.
    /// </summary>
    public void reset(int timeout_ms)
    {
        this.timeout_start_ticks = (Environment.TickCount & int.MaxValue);
        this.timeout_tick_count = timeout_ms;
    }

    public bool timeout()
    {
        return this.get_elapsed_ticks() >= this.timeout_tick_count;
    }

    /// <summary>
    /// Adds int.MaxValue back when the masked tick count has wrapped since the start. For example,
    /// a start of 2147483000 and a current value of 500 give -2147482500, and adding int.MaxValue
    /// yields 1147.
    /// </summary>
    public int get_elapsed_ticks ()
    {
        int elapsed_ticks;

        if ((elapsed_ticks = (Environment.TickCount & int.MaxValue) - this.timeout_start_ticks) < 0)
            elapsed_ticks += int.MaxValue;

        return elapsed_ticks;
    }
}

/* ************************************************************************/

}  // namespace TalriVia
