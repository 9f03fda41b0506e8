/*
 * Reads service log entries, written as XML elements into a pair of alternating log files,
 * resuming each call where the previous one stopped. FSP_LOG_CONTINUE carries the file index and
 * byte offset between calls. FSP_LOG_FILE reads from that point and parses each element into an
 * FSP_LOG_RECORD, and when both files hold data it joins them in time order. Each record carries
 * its own linked-list node, so lists are merged by moving nodes rather than copying records. A
 * ToolStrip subclass that draws a bottom border is also defined here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Specialized;
using System.Drawing;
using System.Windows.Forms;

namespace TalriVia
{
    public class FSP_LOG_RECORD
    {
        public enum TYPE
        {
            General = 0,
            Debug,
            SendStarted,
            SendCompleted,
            ReceiveDetected,
            ReceiveStarted,
            ReceiveCompleted,
            Error
        }

        /// <summary>
        /// Stays DEBUG unless read_one_log maps the record's type to a level; General and
        /// ReceiveDetected keep this default.
        /// </summary>
        public Utils.LogLevels level = Utils.LogLevels.DEBUG;
        public TYPE type;
        public DateTime time = DateTime.Now;
        /// <summary>
        /// Holds every attribute other than Time and Type, keyed by attribute name, with the raw
        /// string as value.
        /// </summary>
        public LOG_INFO info = new LOG_INFO();

        /// <summary>
        /// Created once and reused, so it must be removed from one list before AddLast puts it into
        /// another.
        /// </summary>
        public LinkedListNode<FSP_LOG_RECORD> node;

        public FSP_LOG_RECORD()
        {
            this.node = new LinkedListNode<FSP_LOG_RECORD>(this);
        }

        public class LOG_INFO : ListDictionary
        {
            /// <summary>
            /// Returns 0 when the property is absent, is not a string or does not parse as an int.
            /// </summary>
            public int get_int(string prop_name)
            {
                try
                {
                    string rs = this[prop_name] as string;
                    if (rs != null)
                        return int.Parse(rs);
                }
                catch
                {
                }
                return 0;
            }

            public string get_str(string prop_name)
            {
                try
                {
                    string rs = this[prop_name] as string;
                    if (rs != null)
                        return rs;
                }
                catch
                {
                }
                return string.Empty;
            }
        }
    }

    public class FSP_LOG_CONTINUE
    {
        // -1 means need to try both
        public int log_index;
        /// <summary>
        /// Byte offset where the next read of the current file starts; read_one_log moves it to the
        /// end of what it parsed.
        /// </summary>
        public long position;

        public FSP_LOG_CONTINUE()
        {
            this.set_to_unknown_log();
        }

        /// <summary>
        /// The next read_log_records call will then scan both files from their start.
        /// </summary>
        public void set_to_unknown_log()
        {
            this.position = 0;
            this.log_index = -1;
        }

        public void copy_to(FSP_LOG_CONTINUE lc)
        {
            lc.position = this.position;
            lc.log_index = this.log_index;
        }
    }

    public class FSP_LOG_FILE
    {
        /// <summary>
        /// When the read position reaches this size, the file is treated as full and reading moves
        /// to the other file at offset 0.
        /// </summary>
        private const int MAX_LOG_FILE_SIZE = 96 * 1024;
        private string log_path;
        private string log_name;

        /// <summary>
        /// A failure to create the directory is ignored; read_one_log then returns null because the
        /// file is missing.
        /// </summary>
        public FSP_LOG_FILE(FAXSVC_UTILS fsu)
        {
            this.log_path = fsu.cfg_fsp_log_path;
            this.log_name = fsu.cfg_fsp_log_name;
            try
            {
                if (!Directory.Exists(this.log_path))
                    Directory.CreateDirectory(this.log_path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the records written since the last call and advances lc. With an unknown index
        /// both files are read in full. With a known index the current file is read from
        /// lc.position, and if it has reached the limit the other file is appended from its start.
        /// If a file has vanished, lc is reset and the method calls itself; that call takes the
        /// unknown-index branch, which never recurses, so the depth is at most one.
        /// </summary>
        public LinkedList<FSP_LOG_RECORD> read_log_records(FSP_LOG_CONTINUE lc)
        {
            LinkedList<FSP_LOG_RECORD> res = null;
            if (lc.log_index == -1)
            {
                // need to find
                for (int i = 0; i < 2; i++)
                {
                    FSP_LOG_CONTINUE lc_tmp = new FSP_LOG_CONTINUE();
                    lc_tmp.log_index = i;
                    LinkedList<FSP_LOG_RECORD> rs;
                    // A null result means the file does not exist, and an empty list means no
                    // records were parsed; neither changes res.
                    if ((rs = this.read_one_log(lc_tmp)) != null)
                    {
                        if (res == null)
                        {
                            if (rs.Count > 0)
                            {
                                res = rs;
                                lc_tmp.copy_to(lc);
                            }
                        }
                        else
                        {
                            if (rs.Count > 0)
                            {
                                // Example: file 0 ends at 10:05 and file 1 starts at 10:06, so
                                // file 1 is newer; its records follow file 0's and lc continues in
                                // file 1. Otherwise file 1 is older, res is appended to it, and lc
                                // stays on file 0.
                                if (rs.First.Value.time >= res.Last.Value.time)
                                {
                                    this.copy_LOG_RECORD_list(rs, res);
                                    lc_tmp.copy_to(lc);
                                }
                                else
                                {
                                    this.copy_LOG_RECORD_list(res, rs);
                                    res = rs;
                                }
                            }
                        }
                    }
                }
                if (res == null)
                    res = new LinkedList<FSP_LOG_RECORD>();
            }
            else
            {
                // add all records of one or two log files
                if ((res = this.read_one_log(lc)) == null)
                {
                    // seems the file was removed, we need to do it again
                    lc.set_to_unknown_log();
                    res = this.read_log_records(lc);
                }
                else
                {
                    if (lc.position >= MAX_LOG_FILE_SIZE)
                    {
                        // should be the end of the file
                        lc.position = 0;
                        // Toggles between 0 and 1.
                        lc.log_index ^= 1;
                        LinkedList<FSP_LOG_RECORD> rs;
                        if ((rs = this.read_one_log(lc)) == null)
                        {
                            // something went wrong here too, start from beginning
                            lc.set_to_unknown_log();
                            res = this.read_log_records(lc);
                        }
                        else
                        {
                            // The other file was started after this one filled up, so its records
                            // go after the current file's.
                            this.copy_LOG_RECORD_list(rs, res);
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Moves every node from src to the end of dst, leaving src empty. RemoveFirst must come
        /// first because a node can belong to only one list.
        /// </summary>
        private void copy_LOG_RECORD_list(LinkedList<FSP_LOG_RECORD> src, LinkedList<FSP_LOG_RECORD> dst)
        {
            while (src.Count > 0)
            {
                FSP_LOG_RECORD t = src.First.Value;
                src.RemoveFirst();
                dst.AddLast(t.node);
            }
        }

        /// <summary>
        /// Returns null only when the file is missing, resetting lc.position to 0. Any read or
        /// parse error, such as a half-written final element or an unknown Type name, discards the
        /// whole read and leaves lc.position unchanged, so the same bytes are read again next time.
        /// </summary>
        private LinkedList<FSP_LOG_RECORD> read_one_log(FSP_LOG_CONTINUE lc)
        {
            string fn = get_index_name(lc.log_index);
            if (!File.Exists(fn))
            {
                lc.position = 0;
                return null;
            }

            LinkedList<FSP_LOG_RECORD> res = new LinkedList<FSP_LOG_RECORD>();

            try
            {
                long pos = lc.position;

                // read file to memory
                MemoryStream ms = new MemoryStream(MAX_LOG_FILE_SIZE / 2);

                // make it look like an XML file without start line <xml>
                StreamWriter sw = new StreamWriter(ms);
                // The file is a run of sibling elements with no single root, so it is wrapped in
                // an xml root to make it parseable.
                sw.Write("<xml>");

                using (FileStream file = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.Position = lc.position;
                    StreamReader sr = new StreamReader(file, Encoding.UTF8);
                    sw.Write(sr.ReadToEnd());
                    // Held until parsing succeeds, and only then stored in lc.position.
                    pos = file.Position;
                    sr.Close();
                }
                sw.Write("</xml>");
                sw.Flush();

                // read to LinkedList<FSP_LOG_RECORD>
                ms.Position = 0;
                {
                    XmlTextReader tr = new XmlTextReader(ms);
                    // Moves onto the first child of the wrapper; with no children Depth is 0 and
                    // no records are produced.
                    if (tr.ReadToFollowing("xml") && tr.Read() && tr.Depth > 0)
                    {
                        do
                        {
                            FSP_LOG_RECORD rec = new FSP_LOG_RECORD();
                            if (tr.MoveToFirstAttribute())
                            {
                                do
                                {
                                    switch (tr.Name)
                                    {
                                        case "Time":
                                            try
                                            {
                                                rec.time = DateTime.Parse(tr.Value);
                                            }
                                            catch
                                            {
                                                // time remains the default
                                            }
                                            break;
                                        case "Type":
                                            rec.type = (FSP_LOG_RECORD.TYPE)Enum.Parse(typeof(FSP_LOG_RECORD.TYPE), tr.Value);
                                            break;
                                        default:
                                            rec.info[tr.Name] = tr.Value;
                                            break;
                                    }
                                }
                                while (tr.MoveToNextAttribute());
                                tr.MoveToElement();
                            }
                            // Start, completion and error records become INFO.
                            switch (rec.type)
                            {
                                case FSP_LOG_RECORD.TYPE.SendStarted:
                                case FSP_LOG_RECORD.TYPE.SendCompleted:
                                case FSP_LOG_RECORD.TYPE.ReceiveStarted:
                                case FSP_LOG_RECORD.TYPE.ReceiveCompleted:
                                case FSP_LOG_RECORD.TYPE.Error:
                                    rec.level = Utils.LogLevels.INFO;
                                    break;
                                case FSP_LOG_RECORD.TYPE.Debug:
                                    rec.level = Utils.LogLevels.DEBUG;
                                    break;
                            }
                            // The loop then continues with the next sibling that has the same
                            // element name as the current one.
                            res.AddLast(rec.node);
                        }
                        while (tr.ReadToNextSibling(tr.Name));
                    }
                    lc.position = pos;
                }
            }
            catch
            {
                res.Clear();
            }
            return res;
        }

        private string get_index_name(int index)
        {
            // Example: log_path "logs", log_name "fsp" and index 1 give logs\fsp-1.log on Windows.
            return Path.Combine(this.log_path, this.log_name + "-" + index + ".log");
        }
    }

    class MyToolStrip : ToolStrip
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel bottom line after the normal painting.
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, this.Height - 1, this.Width, this.Height - 1);
        }
    }
}
