using System;
using System.Collections.Generic;

namespace TalriVia
{
    /// <summary>
    /// Logging through the web server's own log, and the list parsing of the folder settings.
    /// </summary>
    public static class FB_WEB_UTILS
    {
        // The message is a format string only when arguments follow it.
        public static void write_log(FB_WEB_SERVER_INTERFACE web_server, string process, string message, string debug, params object[] args)
        {
            if (args != null && args.Length > 0)
                message = string.Format(message, args);
            web_server.write_log(process, message, debug);
        }

        public static void write_brief_log(FB_WEB_SERVER_INTERFACE web_server, string process, string message, params object[] args)
        {
            if (web_server.log_level >= FB_WEB_LOG_LEVEL.info)
                write_log(web_server, process, message, null, args);
        }

        public static void write_verbose_log(FB_WEB_SERVER_INTERFACE web_server, string process, string message, params object[] args)
        {
            if (web_server.log_level >= FB_WEB_LOG_LEVEL.verbose)
                write_log(web_server, process, message, null, args);
        }

        public static void write_log_exception(FB_WEB_SERVER_INTERFACE web_server, string process, string message, Exception e)
        {
            web_server.write_log(process, message + ": " + e.Message, str_to_dbg_xml(e.ToString()));
        }

        public static string str_to_dbg_xml(string dbg_str)
        {
            return EVENT_LOG_SERVICE_API.str_to_dbg_xml(dbg_str);
        }

        // "a, b,,c" gives a, b and c; null when there is no item.
        public static List<string> build_array_list_from_comma_delimited_string(string s)
        {
            if (s == null)
                return null;

            List<string> list = new List<string>();
            foreach (string item in s.Split(','))
            {
                string trimmed = item.Trim();
                if (trimmed.Length > 0)
                    list.Add(trimmed);
            }
            return list.Count > 0 ? list : null;
        }
    }
}
