using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TalriVia
{
/// <summary>
/// An IPFS log kept by this process: one line per event in the file log_file_name (beside the
/// program when not a full path), or in the trace output when no file is named. It tells when
/// it is opened and closed.
/// </summary>
public class IPFS_ACTIVITY_LOG_SERVER : IPFS_ACTIVITY_LOG, IDisposable
{
    private StreamWriter file;

    public IPFS_ACTIVITY_LOG_SERVER (string log_file_name, string log_level, string name) : base (log_file_name, log_level, name)
        {
        if (!string.IsNullOrEmpty (log_file_name))
            {
            file = new StreamWriter (new FileStream (Path.Combine (FB_PATH.fb_utils_dir_name, log_file_name),
                                                     FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding (false));
            file.AutoFlush = true;
            }
        write (LogEventType.Brief, null, name + " log opened, level " + this.log_level, null, LogEventDataType.none);
        }

    public override void write (LogEventType log_event_type, string process, string class_str, string category,
                                string message, string debug, LogEventDataType debug_data_type)
        {
        if (!is_logged (log_event_type))
            return;

        string line = string.Join ("\t", new string[] { DateTime.Now.ToString ("yyyy-MM-dd HH:mm:ss.fff"),
                                   log_event_type.ToString (), process, class_str, category, message }).TrimEnd ('\t');
        if (!string.IsNullOrEmpty (debug))
            line += IPFS_CORE.NewLine + "\t" + debug.Replace ("\n", "\n\t");

        lock (this)
            if (file != null)
                file.WriteLine (line);
            else
                Trace.WriteLine (line);
        }

    internal override void Flush ()
        {
        lock (this)
            if (file != null)
                file.Flush ();
        }

    public void Dispose ()
        {
        write (LogEventType.Brief, null, class_name + " log closed", null, LogEventDataType.none);
        lock (this)
            if (file != null)
                {
                file.Close ();
                file = null;
                }
        }
}
}
