using System;
using System.Xml;

namespace TalriVia
{
/// <summary>
/// The log of the IPFS parts. A log implements the full seven-argument write; the short forms
/// here fill in this log's class name, the level and the data type. The log level is a
/// Utils.LogLevels name ("Normal" when it names none).
/// </summary>
public abstract class IPFS_ACTIVITY_LOG
{
    protected readonly string log_name;
    protected readonly string class_name;
    protected readonly Utils.LogLevels log_level;
    public readonly bool is_debug;

    public IPFS_ACTIVITY_LOG (string log_name, string log_level, string class_name)
        {
        this.log_name = log_name;
        this.class_name = class_name;
        if (!Enum.TryParse (log_level, true, out this.log_level))
            this.log_level = Utils.LogLevels.Normal;
        is_debug = this.log_level >= Utils.LogLevels.Debug;
        }

    internal virtual void Flush ()
        {
        }

    internal virtual void logged_exception (Exception e)
        {
        }

    // Whether an event of that type passes the log level: errors, warnings and brief events from
    // Brief on, verbose ones from Verbose on, debug ones from Debug on.
    protected bool is_logged (LogEventType log_event_type)
        {
        Utils.LogLevels needed = log_event_type <= LogEventType.Brief ? Utils.LogLevels.Brief
                               : log_event_type == LogEventType.Verbose ? Utils.LogLevels.Verbose : Utils.LogLevels.Debug;
        return log_level >= needed;
        }

    public abstract void write (LogEventType log_event_type, string process, string class_str, string category,
                                string message, string debug, LogEventDataType debug_data_type);

    public virtual void write (LogEventType log_event_type, string process, string message, string debug, LogEventDataType debug_data_type)
        {
        write (log_event_type, process, class_name, string.Empty, message, debug, debug_data_type);
        }

    public virtual void write (string process, string message, string debug, bool debug_is_xml)
        {
        write (LogEventType.information, process, message, debug,
               string.IsNullOrEmpty (debug) ? LogEventDataType.none : (debug_is_xml ? LogEventDataType.xml : LogEventDataType.text));
        }

    internal virtual void write (LogEventType log_event_type, string source, string class_str, string category, string message,
                                 XmlNode xml_cfg, bool remove_xml_comments)
        {
        if (remove_xml_comments)
            xml_cfg = remove_comments (xml_cfg);
        write (log_event_type, source, class_str, category, message, xml_cfg.OuterXml, LogEventDataType.xml);
        }

    public virtual void write (LogEventType log_event_type, string source, string class_str, string category, string message)
        {
        write (log_event_type, source, class_str, category, message, null, LogEventDataType.none);
        }

    public void write (string message)
        {
        write (null, message, null, false);
        }

    public void write (string message, string debug, bool is_xml)
        {
        write (null, message, debug, is_xml);
        }

    public void write (Exception e)
        {
        write (LogEventType.Error, null, e.Message, e.ToString (), LogEventDataType.text);
        logged_exception (e);
        }

    public void write (string process, Exception e, string message, XmlNode xml)
        {
        write (LogEventType.Error, process, message + ": " + e.Message,
               e.ToString () + ((xml != null) ? IPFS_CORE.NewLine + xml.OuterXml : string.Empty), LogEventDataType.text);
        logged_exception (e);
        }

    protected static XmlNode remove_comments (XmlNode node)
        {
        XmlNode copy = node.CloneNode (true);
        foreach (XmlNode comment in copy.SelectNodes (".//comment()"))
            comment.ParentNode.RemoveChild (comment);
        return copy;
        }
}
}
