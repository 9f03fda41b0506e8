using System;
using System.Xml;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Windows.Forms;
using TalriVia.LogServices;  // The new Universal Log Writer

namespace TalriVia
{
    //---------------- Event Log Service API base class ----------------
    public abstract class EVENT_LOG_SERVICE_API
    {
        /// <summary>
        /// Filled in by set_config; in the file service it always ends with a directory separator.
        /// </summary>
        public string m_log_path;

        //-------- API functions

        // Open /close activity files
        public abstract FB_ERROR open(string log_base_name, int max_file_size, int max_file_count);
        public abstract FB_ERROR open(string log_base_name);
        public abstract void close(string log_base_name);

        // Write an event to the activity log
        public abstract FB_ERROR write_event(string log_base_name, string process, string message, Stream xml_debug);
        public abstract FB_ERROR write_event(string log_base_name, string process, string message, string xml_debug);
        public abstract FB_ERROR write_event(string log_base_name, string process, string message);

        // Query the log with commands from a xml command
        public abstract FB_ERROR query_events(XmlTextReader xml_input, XmlTextWriter xml_output);

        // Dispatch xml command to appropriate functions
        public abstract void dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output);

        // Install service application (register event sources, files, etc.)
        public abstract FB_ERROR install(string ConfigName, Boolean DestroyAnyExistingData);

        // Uninstall service application (register event sources, files, etc.)
        public abstract FB_ERROR uninstall(Boolean DestroyAnyExistingData);

        // Release all resources used by the log service.  This is
        // used so we can support inproc and outofproc use without the need
        // to also implement IDisposable or other interface.
        public abstract void close_all();

        // Flush all logs used for a db
        public abstract void flush(string log_base_name);

        // Read in configuration file
        public abstract FB_ERROR set_config(XmlDocument cfg_xml_doc);

        // Open log files for Extraction
        public abstract FB_ERROR open_log_file_extraction(out ArrayList file_list);

        // Close log files after Extraction
        public abstract void close_log_file_extraction(ArrayList file_list);

        //-------- Static functions

        public static string str_to_dbg_xml(string dbg_str)
        {
            // A null input gives null, not an empty Debug element.
            if (dbg_str == null)
                return null;

            // Any failure building the document also gives null, so callers only need to check for
            // null.
            try
            {
                XmlDocument doc = new XmlDocument();

                XmlNode root = doc.AppendChild(doc.CreateElement("Debug"));
                root.AppendChild(doc.CreateTextNode(dbg_str));

                // The text is escaped as element content, e.g. "a<b" becomes
                // "<Debug>a&lt;b</Debug>".
                return doc.OuterXml;
            }
            catch
            {
            }

            return null;
        }

        // create a new event log service object
        public static EVENT_LOG_SERVICE_API new_event_log_service(string config_name, out FB_ERROR out_fb_err)
        {
            try
            {
                string cfg_file;
                // Without a loader config file the config sits beside the executable: a null name
                // swaps the extension, e.g. C:\app\svc.exe becomes C:\app\svc.xml.
                if (String.IsNullOrEmpty(LOADER_SERVER.config_filename))
                {
                    // assume this is an in-proc service so use the exe path instead
                    cfg_file = (config_name == null) ? Path.ChangeExtension(Application.ExecutablePath, ".xml") : Path.Combine(Application.StartupPath, config_name);
                }
                else
                {
                    // With a loader config file, a named config is looked up in that file's
                    // folder, and a null name reuses the loader file itself.
                    cfg_file = (config_name == null) ? LOADER_SERVER.config_filename : Path.Combine(Path.GetDirectoryName(LOADER_SERVER.config_filename), config_name);
                }

                XmlDocument cfg_xml_doc = null;
                // Up to four load attempts, 250 ms apart (at most 750 ms of waiting), for a file
                // that may be held open by another process.
                for (int i = 0; i <= 3; i++)
                {
                    try
                    {
                        cfg_xml_doc = new XmlDocument();
                        cfg_xml_doc.Load(cfg_file);
                        break;
                    }
                    catch (Exception e)
                    {
                        // A missing file fails at once, since retrying cannot help; other errors
                        // fail only after the fourth attempt.
                        if (i >= 3 || e is FileNotFoundException)
                        {
                            out_fb_err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.UNABLE_TO_LOAD_CONFIG_FILE, cfg_file);
                            out_fb_err.detailed_error_message = e.Message;
                            return null;
                        }

                        Thread.Sleep(250);
                    }
                }

                EVENT_LOG_SERVICE_API event_log_service;
                // Any LogPath element selects the file service, whatever its value; without one
                // the SQL service is used.
                if (cfg_xml_doc.DocumentElement.SelectSingleNode("EventLogService/LogPath") != null)
                {
                    event_log_service = new EVENT_LOG_SERVICE_FILE();
                }
                else
                {
                    event_log_service = new EVENT_LOG_SERVICE_SQL();
                }

                // The service is returned even when set_config reports an error, so callers must
                // check out_fb_err as well as the return value.
                out_fb_err = event_log_service.set_config(cfg_xml_doc);

                return event_log_service;
            }
            catch (Exception e)
            {
                // Any other exception, such as a config with no root element, gives a null service
                // with this error.
                out_fb_err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.CONFIG_FILE_ERROR, e.Message);
                out_fb_err.detailed_error_message = e.ToString();
            }

            return null;
        }

    }   // end of EVENT_LOG_SERVICE_API
} // end of namespace TalriVia
