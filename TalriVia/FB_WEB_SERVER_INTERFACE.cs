namespace TalriVia
{
    /// <summary>
    /// What the connection, request and web-site classes need of the server that runs them.
    /// </summary>
    public abstract class FB_WEB_SERVER_INTERFACE
    {
        // Numbered as Utils.LogLevels, from least to most output.
        public enum FB_WEB_LOG_LEVEL
        {
            none = 0,
            info = 1,
            normal = 2,
            verbose = 3,
            FB_WEB_LOG_HTTP_HEADERS = 4,
            more_output = FB_WEB_LOG_HTTP_HEADERS,
        }

        public FB_WEB_LOG_LEVEL log_level;
        public string server_name = string.Empty;
        public string version_string = string.Empty;
        public string server_hdr_value = string.Empty;
        public FB_WEB_SITE web_site;

        /// <summary>
        /// Called once the request line is read. True if the request is for the server's own
        /// API, which then skips the path checks and folder mapping.
        /// </summary>
        public abstract bool process_http_request_pre(_FB_HTTP_REQUEST request, out FB_HTTP_REQUEST_PRE pre);

        /// <summary>
        /// Called once the headers are read and checked. True if the server answered the request.
        /// </summary>
        public abstract bool process_http_request(_FB_HTTP_REQUEST request, ref FB_HTTP_REQUEST_PRE pre);

        public abstract void write_log(string process, string message, string debug);
    }

    // What process_http_request_pre found, handed on to process_http_request.
    public struct FB_HTTP_REQUEST_PRE
    {
        public WEB_SERVER.API_TARGET_TYPE api_tt;
    }
}
