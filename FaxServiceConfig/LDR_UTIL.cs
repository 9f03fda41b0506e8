/*
 * Reads loader state through GLOBAL_LOAD_STATE and LOADER_CLIENT, using the XML in the program's
 * startup folder. It can report whether loading failed, wait for loading to finish, build readable
 * error text and find the loader's log file. Most methods catch every exception and return a
 * fallback: true, nothing, the exception text or null.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Threading;

namespace TalriVia
{
    internal class LDR_UTIL
    {
        /// <summary>
        /// The startup folder holds both the load state and Global.xml.
        /// </summary>
        static string get_global_xml_dir()
        {
            return Application.StartupPath;
        }
        /// <summary>
        /// Any failure counts as an error; only a state read without error, Loaded, and no
        /// specific loader error give false.
        /// </summary>
        public static bool is_with_error()
        {
            try
            {
                GLOBAL_LOAD_STATE global_state = new GLOBAL_LOAD_STATE(get_global_xml_dir());
                // A null result from set_state is treated as a successful read.
                if (global_state.set_state() == null && global_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.Loaded)
                    return get_specific_loader_error(Program.fsu.cfg_fsp_xml_filename) != null;
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// Returns no result, so a timeout looks the same as success; calling is_with_error
        /// afterwards tells them apart. With max_seconds 10 there are 21 checks.
        /// Application.DoEvents lets queued UI events run during the wait.
        /// </summary>
        public static void wait_for_load(int max_seconds)
        {
            try
            {
                GLOBAL_LOAD_STATE global_state = new GLOBAL_LOAD_STATE(get_global_xml_dir());
                {
                    // Polls twice a second, about max_seconds + 0.5 s in all, pumping UI messages,
                    // until a read error or PartiallyLoaded or Loaded.
                    for (int retry = max_seconds * 2; retry >= 0; retry--)
                    {
                        if (global_state.set_state() != null || global_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.PartiallyLoaded || global_state.load_state == GLOBAL_LOAD_STATE.LOAD_STATE.Loaded)
                            break;
                        Thread.Sleep( 500 );
                        Application.DoEvents();
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// The exists flag is ignored. An exception leaves the result null, which is_with_error
        /// reads as no error for that file.
        /// </summary>
        static XmlNode get_specific_loader_error(string loader_config_filename)
        {
            XmlNode iter_node = null;
            try
            {
                bool exists;
                LOADER_CLIENT.get_load_state(loader_config_filename, out exists, out iter_node);
            }
            catch
            {
            }
            return iter_node;
        }
        /// <summary>
        /// When set_state supplies a node, its five fields are written and error is not, even if
        /// both are set.
        /// </summary>
        public static string get_log_error()
        {
            StringWriter sw = new StringWriter();
            try
            {
                GLOBAL_LOAD_STATE global_state = new GLOBAL_LOAD_STATE(get_global_xml_dir());
                {
                    XmlNode iter_node;
                    FB_ERROR error = global_state.set_state( out iter_node );
                    if( iter_node != null )
                    {
                        append_node_text( iter_node, "FileName", sw );
                        append_node_text( iter_node, "Description", sw );
                        append_node_text( iter_node, "Version", sw );
                        append_node_text( iter_node, "State", sw );
                        append_node_text( iter_node, "Output", sw );
                    }
                    else if( error != null )
                    {
                        sw.WriteLine( error.error_message );
                    }
                }
            }
            catch( Exception exc )
            {
                sw.WriteLine( exc.ToString() );
            }
            return sw.ToString();
        }
        /// <summary>
        /// Writes "[FileName]", then the text on the next line, then a blank line; a missing
        /// element prints "Unknown".
        /// </summary>
        static void append_node_text( XmlNode node, string xpath, StringWriter sw )
        {
            node = node.SelectSingleNode( xpath );
            string s = node != null ? node.InnerText : "Unknown";
            sw.Write( '[' );
            sw.Write( xpath );
            sw.WriteLine( ']' );
            sw.WriteLine( s );
            sw.WriteLine();
        }
        public static string get_Global_xml_filename()
        {
            return Path.Combine(get_global_xml_dir(), "Global.xml");
        }
        /// <summary>
        /// Takes the first file name listed in Global.xml and swaps its extension, so
        /// C:\x\Loader.xml becomes C:\x\Loader.log.xml. Returns null when reading fails, or when
        /// the list is empty, because that throws and the exception is caught.
        /// </summary>
        public static string get_log_filename()
        {
            try
            {
                GLOBAL_XML_CFG global_cfg = new GLOBAL_XML_CFG();
                if (global_cfg.read_global_cfg(get_Global_xml_filename()) == null)
                    return Path.ChangeExtension(global_cfg.all_cfg_file_names[0], ".log.xml");
            }
            catch
            {
            }
            return null;
        }
    }

}
