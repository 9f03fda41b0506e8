namespace TalriVia
{
    // Content type and sending options remembered per static file extension
    internal class FB_CACHED_EXTENSION
    {
        public string content_type;
        public bool send_as_attachment;
        /// <summary>
        /// When true, an Expires header set to the current time is sent in place of Last-Modified.
        /// </summary>
        public bool browser_should_not_cache;
    }
}
