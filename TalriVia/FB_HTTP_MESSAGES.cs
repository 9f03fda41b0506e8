using System;
using System.IO;
using System.Text;
using System.Web;

namespace TalriVia
{
    /// <summary>
    /// The HTML pages the server writes itself: error pages and directory listings.
    /// </summary>
    public static class FB_HTTP_MESSAGES
    {
        public static string format_error_message_body(string server_name, string version_string, int status_code, string app_name)
        {
            // Every text put into the page is HTML-encoded, so names holding < or & can't alter
            // the markup.
            string description = HttpWorkerRequest.GetStatusDescription(status_code);

            return string.Format(
                "<html>\r\n<head><title>{0}</title></head>\r\n<body>\r\n" +
                "<h1>Server Error in '{1}' Application.</h1>\r\n" +
                "<h2><i>HTTP Error {2} - {0}.</i></h2>\r\n<hr>\r\n" +
                "<b>Version Information:</b>&nbsp;{3}&nbsp;{4}\r\n</body>\r\n</html>\r\n",
                HttpUtility.HtmlEncode(description),
                HttpUtility.HtmlEncode(app_name),
                status_code,
                HttpUtility.HtmlEncode(server_name),
                HttpUtility.HtmlEncode(version_string));
        }

        // One line a folder or file, folders first as the file system gives them; parent_uri
        // null at the root.
        public static string format_directory_listing(string server_name, string version_string, string uri_path, string parent_uri, FileSystemInfo[] entries)
        {
            StringBuilder sb = new StringBuilder(1024);
            string title = HttpUtility.HtmlEncode(uri_path);

            sb.AppendFormat("<html>\r\n<head><title>Directory Listing -- {0}</title></head>\r\n<body>\r\n", title);
            sb.AppendFormat("<h2>Directory Listing -- {0}</h2>\r\n<hr>\r\n<pre>\r\n", title);

            if (parent_uri != null)
            {
                // The trailing slash makes the link open the parent as a folder.
                string parent = parent_uri.EndsWith("/") ? parent_uri : parent_uri + "/";
                sb.AppendFormat("<a href=\"{0}\">[To Parent Directory]</a>\r\n\r\n", HttpUtility.HtmlAttributeEncode(parent));
            }

            if (entries != null)
            {
                // There are two passes over the same array, directories first and then files. The
                // order within each pass is the array's own.
                foreach (bool directories in new bool[] { true, false })
                {
                    foreach (FileSystemInfo fsi in entries)
                    {
                        bool is_directory = (fsi.Attributes & FileAttributes.Directory) != 0;
                        if (is_directory != directories)
                            continue;

                        // Only the entry name is escaped; uri_path goes in as given, so it has to
                        // end in '/' for the link to resolve inside the listed folder.
                        string href = uri_path + Uri.EscapeDataString(fsi.Name) + (is_directory ? "/" : string.Empty);
                        // The date is left-aligned in 22 columns and the size right-aligned in 12,
                        // so the names line up.
                        sb.AppendFormat("{0,-22} {1,12} <a href=\"{2}\">{3}</a>\r\n",
                            fsi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                            is_directory ? "&lt;dir&gt;" : ((FileInfo)fsi).Length.ToString(),
                            HttpUtility.HtmlAttributeEncode(href),
                            HttpUtility.HtmlEncode(fsi.Name));
                    }
                }
            }

            sb.AppendFormat("</pre>\r\n<hr>\r\n<b>Version Information:</b>&nbsp;{0}&nbsp;{1}\r\n</body>\r\n</html>\r\n",
                HttpUtility.HtmlEncode(server_name), HttpUtility.HtmlEncode(version_string));
            return sb.ToString();
        }
    }
}
