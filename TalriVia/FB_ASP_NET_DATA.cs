using System;

namespace TalriVia
{
    // Object used to provide access to web server at runtime
    // It is sent to the AppHost in FB_WEB_APP.start() AND sent via a method to the AppDomain
    // so handling the logging from either AppDomain
    public class FB_ASP_NET_DATA : FB_MARSHAL_BY_REF_OBJECT
    {
        /// <summary>
        /// Copied once from the server in the constructor; later changes to the server's log level
        /// are not seen through this object.
        /// </summary>
        public FB_WEB_LOG_LEVEL log_level;
        FB_WEB_SERVER_INTERFACE web_server;

        public FB_ASP_NET_DATA(FB_WEB_SERVER_INTERFACE web_server)
        {
            this.web_server = web_server;
            log_level = web_server.log_level;
        }


        public void write_log(String process, String message, string debug)
        {
            // The log takes debug text as XML: the SOAP messages go in as text
            FB_WEB_UTILS.write_log(web_server, process, message, FB_WEB_UTILS.str_to_dbg_xml(debug));
        }
    }
}
