/*
 * Provides log classes for the client: an abstract log whose overloads all forward to a single
 * seven-argument write supplied by a subclass, and a log-server class used for the client's own
 * activity log. Flush and exception notification are empty in both.
 */
#region Using directives

using System;
using System.Xml;

#endregion

namespace TalriVia
{
public abstract class IPFS_CLIENT_EXPORT_LOG : IPFS_ACTIVITY_LOG
{
/// <summary>
/// Passes empty strings for the base's first and third arguments.
/// </summary>
public IPFS_CLIENT_EXPORT_LOG (string log_level) : base (string.Empty, log_level, String.Empty) 
    {
    }

    internal override void Flush ()
    {
    }

    internal override void logged_exception (Exception e)
    {
    }

    public override void write (
        LogEventType            log_event_type, 
        string                  Process,
        string                  Message,
        string                  Debug, 
        LogEventDataType        debug_data_type)
        {
        write (log_event_type, Process, string.Empty, string.Empty, Message, Debug, debug_data_type);
        }

    public override void write (
        string  Process, 
        string  Message, 
        string  Debug, 
        bool    DebugIsXML)
        {
        // The DebugIsXML flag is not used: non-empty debug text is logged as text and empty debug
        // text as none.
        write (LogEventType.information, Process, string.Empty, string.Empty, Message, Debug, 
               string.IsNullOrEmpty (Debug) ? (LogEventDataType.none) : (LogEventDataType.text));
        }

    /// <summary>
    /// Throws when xml_cfg is null, because OuterXml is read. The node is logged as XML with a null
    /// process and empty class and category, so source, class_str and category are not passed on.
    /// </summary>
    internal override void write (
        LogEventType    log_event_type,
        string          source,
        string          class_str,
        string          category,
        string          message, 
        XmlNode         xml_cfg,
        bool            remove_xml_comments)
        {
        if (remove_xml_comments)
            xml_cfg = remove_comments (xml_cfg);
        write (log_event_type, null, string.Empty, string.Empty, message, xml_cfg.OuterXml, LogEventDataType.xml);
        }

    public override void write (
        LogEventType    log_event_type,
        string          source,
        string          class_str,
        string          category,
        string          message)
        {
        write (log_event_type, source, class_str, category, message, null, LogEventDataType.none);
        }
    }

internal class CLIENT_ACTIVITY_LOG_SERVER : IPFS_ACTIVITY_LOG_SERVER
{
/// <summary>
/// The fixed "Client" argument is passed to the base for every instance.
/// </summary>
public CLIENT_ACTIVITY_LOG_SERVER (string log_file_name, string log_level) : base (log_file_name, log_level, "Client") {}

internal override void logged_exception (Exception e) {}

public class CLASS
    {
    public const string Configuration = "Configuration";
    }
}

}
