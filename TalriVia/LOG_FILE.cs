/*
 * Writes timestamped XML event lines to a pair of rotating log files whose folder and base name
 * come from the fax service provider configuration. The constructor settles the path and name, and
 * open_log_file must run before any write takes effect, because every write is dropped while no
 * writer is open. Each write builds a one-element Event node, then appends it as a line under a
 * lock. When a line would push the current file past the size limit, the file is padded to the
 * limit, the other file is deleted, and the files are reselected.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Xml;

namespace TalriVia
{
    class LOG_FILE
    {
        /// <summary>
        /// Size limit in bytes for each of the two log files; open_log_file treats a file at or
        /// above this length as full.
        /// </summary>
        const int max_log_file_size = 98304;
        public string log_path;
        string log_root_name;
        StreamWriter log_sw;	// The log file stream writer
        int log_index;

        public LOG_FILE()
        {
            // Any failure reading the configuration is ignored, so the defaults below are used
            // instead.
            try
            {
                XmlNode provider_node = MAIN_CONFIG.get_FaxServiceProvider_node();
                if (provider_node != null)
                {
                    string path = XmlDoc.GetElementText(provider_node, "LogPath");
                    if (!string.IsNullOrEmpty(path))
                        Utils.get_SpecialFolder_path(path, out this.log_path);

                    this.log_root_name = XmlDoc.GetElementText(provider_node, "LogName");
                }
            }
            catch { }

            if (this.log_path == null)
                this.log_path = Path.Combine(FB_PATH.fb_utils_dir_name, "Logs");

            if (this.log_root_name == null)
                this.log_root_name = "NSFaxServiceProvider";

            Trace.WriteLine("NSFSP: " + this.log_path + "," + this.log_root_name);

            if (!Directory.Exists(this.log_path))
                Directory.CreateDirectory(this.log_path);
        }

        public void open_log_file()
        {
            FileInfo log_file_0 = new FileInfo(this.get_index_name(0));
            FileInfo log_file_1 = new FileInfo(this.get_index_name(1));

            // Picks the file to append to: file 0 unless it is full, or unless it is missing while
            // file 1 exists and still has room. For example, with file 0 full and file 1 deleted,
            // writing moves to a new file 1.
            this.log_index = 0;
            if (log_file_0.Exists)
            {
                if (log_file_0.Length >= max_log_file_size)
                    this.log_index = 1;
            }
            else
            {
                if (log_file_1.Exists)
                {
                    if (log_file_1.Length < max_log_file_size)
                        this.log_index = 1;
                }
            }

            try
            {
                // Append mode with shared read/write access lets other readers open the log while
                // it is being written.
                FileStream log_fs =
                    new FileStream(this.get_index_name(this.log_index),
                                   FileMode.Append,
                                   FileAccess.Write,
                                   FileShare.ReadWrite);

                this.log_sw = new StreamWriter(log_fs, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        string get_index_name(int index)
        {
            return Path.Combine(this.log_path, this.log_root_name + "-" + index + ".log");
        }

        public void close_log_file()
        {
            if (this.log_sw != null)
            {
                this.log_sw.Close();
                this.log_sw = null;
            }
        }

        /// <summary>
        /// Each event gets its own XmlDocument with an Event root carrying the local time and the
        /// integer value of the type, such as "7" for LOG_TYPE.Error.
        /// </summary>
        public XmlNode create_log_node(LOG_TYPE type)
        {
            XmlDocument doc = new XmlDocument();

            doc.LoadXml("<Event />");

            XmlDoc.AddAttribute(doc.DocumentElement, "Time", DateTime.Now.ToString());
            XmlDoc.AddAttribute(doc.DocumentElement, "Type", ((int)type).ToString());

            return doc.DocumentElement;
        }

        public void write(string str)
        {
            this.write(LOG_TYPE.General, str);
        }

        public void write(LOG_TYPE type, string str)
        {
            XmlNode log_node = this.create_log_node(type);

            XmlDoc.AddAttribute(log_node, "Message", str);

            this.write(log_node);
        }

        public void write(XmlNode log_node)
        {
            lock (this)
            {
                if (this.log_sw != null)
                {
                    // The writer is flushed after every line, so the stream length matches what is
                    // already on disk.
                    int file_len = (int)this.log_sw.BaseStream.Length;
                    string log_str = log_node.OuterXml;

                    // The added 2 allows for the line break. For example, with 98000 bytes written
                    // and a 400-character line, the total of 98402 is over the limit, so 304
                    // spaces are written first.
                    if ((file_len + log_str.Length + 2) > max_log_file_size)
                    {
                        int pad_len = max_log_file_size - file_len;
                        if (pad_len < 0)
                            pad_len = 0;
                        char[] pad_ch_array = new char[pad_len];
                        for (int i = 0; i < pad_len; i++)
                            pad_ch_array[i] = ' ';
                        // Padding takes the file to at least the limit, so open_log_file will see
                        // it as full and switch away from it.
                        this.log_sw.WriteLine(pad_ch_array);


                        this.close_log_file();

                        // Deletes the other file so that it starts fresh, trying up to three times
                        // with a 750 ms pause between attempts.
                        for (int n = 0; n < 3; n++)
                        {
                            try
                            {
                                File.Delete(this.get_index_name(this.log_index ^ 1));
                                break;
                            }
                            catch { }

                            Thread.Sleep(750);
                        }

                        this.open_log_file();
                    }

                    // Reopening can fail and leave the writer null, in which case this line is
                    // dropped.
                    if (this.log_sw != null)
                    {
                        this.log_sw.WriteLine(log_str);
                        this.log_sw.Flush();
                    }
                }
            }
        }
    }
}
