using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.IO.Compression;
using TalriVia.LogServices;  // The new Universal Log Writer

namespace TalriVia
{
    //---------------- File based Event Log Service ----------------
    class EVENT_LOG_SERVICE_FILE : EVENT_LOG_SERVICE_API
    {
        // Defaults
        private int m_default_max_file_size;
        private int m_default_max_file_count;

        // static list of the open log files
        static Dictionary<string, ACTIVITY_LOG_FILE> m_log_files = new Dictionary<string, ACTIVITY_LOG_FILE>();

        UniversalLogWriter ulw;

        public override FB_ERROR install(string ConfigName, Boolean DestroyAnyExistingData)
        {
            // Nothing to register for file logs; null means success.
            return null;
        }

        public override FB_ERROR uninstall(Boolean DestroyAnyExistingData)
        {
            return null;
        }

        public override FB_ERROR set_config(XmlDocument cfg_xml_doc)
        {
            FB_ERROR fb_err = null;
            try
            {
                // Check to see if we should use Universal logging and then configure logs
                // Read from config file, scope to EventLogService section, then read LogURI config line.
                // LogURI is a string/uri to configure where the universal log server is to send log data.
                // Examples: file://c:/talrivia5/log/universal.log or udp://203.0.113.4:21003
                // URI must be in very special format. This means you can't log to a locally named instance.
                // You must use an explicit reference to the Localhost... like udp://127.0.0.1:21003.  Also note the ***
                // tripple-forward-slash to localhost. This is normally not what you would type in for a URI, but the underlying
                // code that parses URIs treats Localhost as a special host, and translates this three-slash usage properly.

                string ulLoguri = Utils.GetElementText(cfg_xml_doc.DocumentElement, "EventLogService/LogURI");
                // The universal writer is created only for a non-empty LogURI; otherwise ulw stays
                // null.
                if (!string.IsNullOrEmpty(ulLoguri)) ulw = new UniversalLogWriter(ulLoguri, LogEventType.Debug, null, null);

                m_log_path = Utils.GetElementText(cfg_xml_doc.DocumentElement, "EventLogService/LogPath");

                if (m_log_path == null || m_log_path.Length == 0)
                {
                    // Returning here leaves both default limits at 0.
                    fb_err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.MISSING_CONFIG_ENTRY, "LogPath");
                    return fb_err;
                }

                // An absolute LogPath is used as given, because Path.Combine drops the base when
                // its second part is rooted.
                m_log_path = Path.Combine(FB_PATH.fb_utils_dir_name, m_log_path);   // a relative path from the program's folder
                DirectoryInfo dir_info = new DirectoryInfo(m_log_path);
                if (!dir_info.Exists)
                    dir_info.Create();

                // add a separator if it isn't already there
                if (!m_log_path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    m_log_path = m_log_path + Path.DirectorySeparatorChar;       // append a slash if necessary

                // Attempt to get maximum number of files from config file
                m_default_max_file_count = Utils.GetElementInt(cfg_xml_doc.DocumentElement, "EventLogService/MaxFileCount", 4);

                // Attempt to get maximum size of the log files
                m_default_max_file_size = Utils.GetElementInt(cfg_xml_doc.DocumentElement, "EventLogService/MaxFileSize", 4194304);  // Default to 4 MB
            }
            catch (Exception e)
            {
                fb_err = new FB_ERROR(HTTP_SERVICE_MSG_CLASS.CONFIG_FILE_ERROR, e.Message);
                fb_err.detailed_error_message = e.ToString();
            }

            return fb_err;
        }

        public override void dispatch(DISPATCH_INFO di, XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            try
            {
                xml_input.WhitespaceHandling = WhitespaceHandling.None;

                // At the document root, step onto the EventLogService element so its children are
                // read as commands.
                if (xml_input.Depth == 0)
                    xml_input.Read();	// <EventLogService>

                int lowest_depth = xml_input.Depth;

                FB_ERROR fb_err = null;

                while (xml_input.Read())
                {
                    // Stops once the reader leaves the element it started inside.
                    if (xml_input.Depth < lowest_depth)
                        break;

                    // After the first error, later commands are read past but not run, so only one
                    // error response is written.
                    if (fb_err == null && xml_input.NodeType == XmlNodeType.Element)
                    {
                        switch (xml_input.LocalName)
                        {
                            case "OpenLog":
                                open_log(xml_input, xml_output);
                                break;

                            case "CloseLog":
                                close_log(xml_input, xml_output);
                                break;

                            case "WriteEvent":
                                write_event(xml_input, xml_output);
                                break;

                            case "QueryEvents":
                                {
                                    // Queries need both the ADMIN and SUPPORT privileges; either
                                    // one alone is refused.
                                    USER_ID acct = new USER_ID(di.user_pl);
                                    if ((acct.privileges & (USER_PRIVILEGE.ADMIN | USER_PRIVILEGE.SUPPORT)) == (USER_PRIVILEGE.ADMIN | USER_PRIVILEGE.SUPPORT))
                                    {
                                        query_events(xml_input, xml_output);
                                    }
                                    else
                                    {
                                        fb_err = new FB_ERROR(USER_SERVICE_MSG_CLASS.USER_ID_IS_NOT_AUTHORIZED);
                                    }

                                }
                                break;

                            case "QueryLogs":
                                // QueryLogs takes no parameters, so its element is consumed before
                                // the reply is written.
                                xml_input.ReadElementString();	// move to this tag's end tag
                                query_logs(xml_output);
                                break;

                            default:
                                fb_err = new FB_ERROR();
                                // Cast to int for the status this gives -1, the same code the
                                // other failures use.
                                fb_err.error_number = 0xffffffff;
                                fb_err.error_message = "Unknown command: " + xml_input.LocalName;
                                break;
                        }

                        if (fb_err != null)
                        {
                            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
                            response.set_status((int)fb_err.error_number, fb_err.error_message, null);
                            close_dispatch_response(response);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
                response.set_status(-1, e.Message, e.StackTrace);
                close_dispatch_response(response);
            }
        }

        private DISPATCH_RESPONSE open_dispatch_response(XmlTextWriter xml_output)
        {
            // Make dispatch response, and add in some default tags and values
            DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_output);
            response.BeginSection("EventLogService");

            return response;
        }

        private void close_dispatch_response(DISPATCH_RESPONSE response)
        {
            // Do final end tasks
            response.add_final_status();
            response.EndSection();
        }

        private void open_log(XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
            response.BeginSection("OpenLogResponse");

            try
            {
                int lowest_depth = xml_input.Depth;

                string log_base_name = null;
                int max_file_size = m_default_max_file_size;
                int max_file_count = m_default_max_file_count;

                // Every branch advances the reader, and the loop ends when it leaves the command
                // element, so elements after it are left for dispatch.
                while (!xml_input.EOF)
                {
                    if (xml_input.NodeType == XmlNodeType.Element)
                    {
                        switch (xml_input.LocalName)
                        {
                            case "LogFile":
                                log_base_name = xml_input.ReadElementString();
                                break;

                            case "MaxFileSize":
                                try
                                {
                                    // A value that is not a number is ignored, keeping the
                                    // default.
                                    max_file_size = Convert.ToInt32(xml_input.ReadElementString());
                                }
                                catch
                                {
                                }
                                break;

                            case "MaxFileCount":
                                try
                                {
                                    max_file_count = Convert.ToInt32(xml_input.ReadElementString());
                                }
                                catch
                                {
                                }
                                break;

                            default:
                                xml_input.Read();
                                break;
                        }
                    }
                    else
                    {
                        xml_input.Read();
                    }

                    if (xml_input.Depth < lowest_depth)
                        break;
                }

                // Without LogFile the status is set to -1; that and any exception are both
                // reported in the response rather than thrown.
                if (log_base_name == null)
                {
                    response.set_status(-1, "Missing log name", "");
                }
                else
                {
                    open(log_base_name, max_file_size, max_file_count);
                }

            }   // end of try
            catch (Exception e)
            {
                response.set_status(-1, e.Message, e.StackTrace);
            }

            response.add_final_status();
            response.EndSection();

            close_dispatch_response(response);
        }	//End of open_log

        public override FB_ERROR open(string log_base_name)
        {
            //
            //  This function is called from outside the server
            //  to open a log file.
            //
            return open(log_base_name, 0, 0);
        }

        public override FB_ERROR open(string log_base_name, int max_file_size, int max_file_count)
        {
            // Log names are plain file names inside the log folder
            if (!is_log_file_name(log_base_name))
                return null;

            // Track all files named with this root so we can grab the file size when finished.
            string[] FilesToRename = null;

            try
            {
                // ********************************
                // 2010-03-18 FB Conversion Fix
                // Problem with synchronizing log on multiple starts.
                // Issues:
                //  * Oops.  We do our names with leading zero.  Problem fixed.
                //  * Race condition on name conversion (when two seeing same file to coalesce and only one wins)
                //
                // This causes a side effect of lost logs for a day on multiple subsequent restarts.
                // Not a huge "squawk", but noticable. Could lose data if parallel servers.
                // ********************************

                FilesToRename = new string[10];
                //Rename the file and create a new one
                for (int FileCounter = 0; FileCounter < 10; FileCounter++)
                {
                    //Create the search string for standard file names
                    FilesToRename[FileCounter] = String.Format("#{0:D2}]", FileCounter);
                }

                //Search for matching files
                foreach (string FoundFile in Directory.GetFiles(m_log_path, log_base_name + "*.log"))
                {
                    //For each matching file, rename it
                    foreach (string FileIndex in FilesToRename)
                    {
                        //If we get a match
                        int FindIndex = FoundFile.IndexOf(FileIndex);
                        // Each name "#00]" to "#09]" loses the digit after '#', so "app#03].log"
                        // is moved to "app#3].log". A match at the very start of the path is not
                        // treated as a hit.
                        if (FindIndex > 0)
                        {
                            //String to get the path it incorrectly should be placed into 
                            string FixedFilePath = FoundFile.Remove(FindIndex + 1, 1);

                            //If the file exists
                            File.Delete(FixedFilePath);

                            //Move the file
                            File.Move(FoundFile, FixedFilePath);

                            //No need to evaluate any more heads can we dont care about fixing
                            //or conditions that might be hit so dont overwrite the file again
                            break;
                        }
                    }
                }
                // ********************************
                // END FB Conversion Fix
                // ********************************

            }
            catch
            {
            }

            try
            {
                // Lock for file synchronization.  This means that we now *ONLY* have
                // single thread open/dispatching file open.  This is done because it is a 2-phase process.
                // We first do a coalesce on the active file if it exists, then we return that handle to 
                // be corced to go through open_if_needed. This was done because a user ca send an atypical
                // maximum log file count.  By coalescing first, we ensure that we get the file returned
                // instead of having two reference for the file in the pool.
                lock (this)
                {
                    ACTIVITY_LOG_FILE fh = open_if_needed(log_base_name);
                    // Each limit is the larger of the requested value and the default, so smaller
                    // requests, including the 0s passed by open(name), keep the defaults. For
                    // example, asking for 1 MB with a 4 MB default keeps 4 MB.
                    if (fh != null) fh.set_log_info(max_file_size > m_default_max_file_size ? max_file_size : m_default_max_file_size,
                                                    max_file_count > m_default_max_file_count ? max_file_count : m_default_max_file_count);
                }     //Monitor
            }
            catch
            {
            }

            // Always returns null, even for an invalid name or a failed open, so callers get no
            // error from it.
            return null;
        }

        private void close_log(XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
            response.BeginSection("CloseLogResponse");

            try
            {
                int lowest_depth = xml_input.Depth;

                string log_base_name = null;

                while (!xml_input.EOF)
                {
                    if (xml_input.NodeType == XmlNodeType.Element)
                    {
                        switch (xml_input.LocalName)
                        {
                            case "LogFile":
                                log_base_name = xml_input.ReadElementString();
                                break;

                            default:
                                xml_input.Read();
                                break;
                        }
                    }
                    else
                        xml_input.Read();

                    if (xml_input.Depth < lowest_depth)
                        break;
                }

                if (log_base_name == null)
                    response.set_status(-1, "Missing log name", "");
                else
                    close(log_base_name);
            }   // end of try
            catch (Exception e)
            {
                response.set_status(-1, e.Message, e.StackTrace);
            }

            response.add_final_status();
            response.EndSection();

            close_dispatch_response(response);
        }	//End of close_log

        public override void close(string log_base_name)
        {
            try
            {
                ACTIVITY_LOG_FILE fh;
                lock (this)
                {
                    if (m_log_files.TryGetValue(log_base_name, out fh))
                    {
                        fh.close();
                        m_log_files.Remove(log_base_name);
                    }
                }     //Monitor
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers every log found on disk through open_if_needed, so callers must hold
        /// lock(this).
        /// </summary>
        void update_internal_log_list()
        {
            try
            {
                foreach (string FileCounter in Directory.GetFiles(m_log_path, "*.log"))
                {
                    string fileName = Path.GetFileName(FileCounter);
                    int index = fileName.IndexOf("[");
                    // The base name is the file name up to its first '[', e.g. "app[...].log"
                    // registers "app". Files without '[' are skipped.
                    if (index != -1) open_if_needed(fileName.Substring(0, index));
                }
            }     //Try
            catch
            {
            }
        }

        public override void close_all()
        {
            // Closes every open log in the shared static list, not just those opened by this
            // instance.
            foreach (ACTIVITY_LOG_FILE fh in m_log_files.Values)
            {
                fh.close();
            }
            m_log_files.Clear();

            // close the service log file
            try
            {
                // ulw exists only when LogURI is configured; any exception from it is ignored.
                ulw.Dispose();
            }
            catch
            {
            }
        }

        public override void flush(string log_base_name)
        {
            // flush all knowns logs for the database
            if (String.IsNullOrEmpty(log_base_name))
            {
                // A null or empty name flushes nothing, not even the universal log.
                return;
            }

            try
            {
                ACTIVITY_LOG_FILE fh;
                lock (this)
                {
                    // find the log base    
                    m_log_files.TryGetValue(log_base_name, out fh);
                }
                // flush the file
                if (fh != null)
                {
                    fh.flush();
                }
                // flush the service log file
                ulw.Flush();
            }
            catch
            {
            }
        }	//End of flush

        private void write_event(XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
            response.BeginSection("WriteEventResponse");

            try
            {
                int lowest_depth = xml_input.Depth;

                string log_base_name = null;
                string process_str = "";
                string message_str = "";

                while (!xml_input.EOF)
                {
                    if (xml_input.NodeType == XmlNodeType.Element)
                    {
                        switch (xml_input.LocalName)
                        {
                            case "LogFile":
                                log_base_name = xml_input.ReadElementString();
                                break;

                            case "Process":
                                process_str = xml_input.ReadElementString();
                                break;

                            case "Message":
                                message_str = xml_input.ReadElementString();
                                break;

                            // A Debug element writes the event at once, using the LogFile, Process
                            // and Message read so far, so these must come before it. A Debug
                            // element before any LogFile is skipped.
                            case "Debug":
                                if (log_base_name == null)
                                {
                                    xml_input.Skip();
                                    break;
                                }
                                write_event(log_base_name, process_str, message_str, xml_input);
                                // Cleared so the event is not written a second time after the
                                // loop.
                                log_base_name = null;
                                break;

                            default:
                                xml_input.Read();
                                break;
                        }
                    }
                    else
                    {
                        xml_input.Read();
                    }

                    if (xml_input.Depth < lowest_depth)
                        break;
                }

                // Without a Debug element, the event is written once the command element ends.
                if (log_base_name != null)
                    write_event(log_base_name, process_str, message_str);
            }   // end of try
            catch (Exception e)
            {
                response.set_status(-1, e.Message, e.StackTrace);
            }

            response.add_final_status();
            response.EndSection();

            close_dispatch_response(response);
        }

        public override FB_ERROR write_event(string log_base_name, string process_str, string message_str)
        {
            return write_event(log_base_name, process_str, message_str, (string)null);
        }

        public override FB_ERROR write_event(string log_base_name, string process_str, string message_str, string xml_debug)
        {
            try
            {
                ACTIVITY_LOG_FILE fh = null;
                // The lock covers only the lookup and creation; the write itself is done outside
                // it.
                lock (this)
                {
                    fh = open_if_needed(log_base_name);
                }
                if (fh != null)
                {
                    fh.write_event(DateTime.Now, process_str, message_str, null, null, xml_debug);
                }
            }
            catch
            {
            }
            // Write failures are ignored and null is always returned, so logging never raises an
            // error to the caller.
            return null;
        }

        public override FB_ERROR write_event(string log_base_name, string process_str, string message_str, Stream xml_debug)
        {
            try
            {
                ACTIVITY_LOG_FILE fh = null;
                lock (this)
                {
                    fh = open_if_needed(log_base_name);
                }
                if (fh != null)
                {
                    fh.write_event(DateTime.Now, process_str, message_str, null, xml_debug, null);
                }
            }
            catch
            {
            }

            return null;
        }

        private FB_ERROR write_event(string log_base_name, string process_str, string message_str, XmlTextReader xml_debug)
        {
            try
            {
                ACTIVITY_LOG_FILE fh = null;
                lock (this)
                {
                    fh = open_if_needed(log_base_name);
                }
                if (fh != null)
                {
                    fh.write_event(DateTime.Now, process_str, message_str, xml_debug, null, null);
                }
            }
            catch
            {
            }

            return null;
        }

        public FB_ERROR write_event(DateTime date_time, string log_base_name, string process_str, string message_str, Stream xml_debug)
        {
            try
            {
                ACTIVITY_LOG_FILE fh = null;
                lock (this)
                {
                    fh = open_if_needed(log_base_name);
                }
                if (fh != null)
                {
                    fh.write_event(date_time, process_str, message_str, null, xml_debug, null);
                }
            }
            catch
            {
            }

            return null;
        }


        public override FB_ERROR query_events(XmlTextReader xml_input, XmlTextWriter xml_output)
        {
            DISPATCH_RESPONSE response = open_dispatch_response(xml_output);
            response.BeginSection("QueryEventsResponse");

            try
            {
                int lowest_depth = xml_input.Depth;

                string log_base_name = null;
                string key = "";
                int key_count = 0;
                bool forward = true;

                while (!xml_input.EOF)
                {
                    if (xml_input.NodeType == XmlNodeType.Element)
                    {
                        switch (xml_input.LocalName)
                        {
                            case "LogFile":
                                log_base_name = xml_input.ReadElementString();
                                break;

                            case "Key":
                                key = xml_input.ReadElementString();
                                break;

                            case "Count":
                                try
                                {
                                    // A Count that is not a number leaves it at 0.
                                    key_count = Convert.ToInt32(xml_input.ReadElementString());
                                }
                                catch
                                {
                                }
                                break;

                            case "Direction":
                                // Only "-1" reverses the direction; any other value keeps the
                                // forward order.
                                if (xml_input.ReadElementString() == "-1")
                                    forward = false;
                                break;

                            default:
                                xml_input.Read();
                                break;
                        }
                    }
                    else
                    {
                        xml_input.Read();
                    }

                    if (xml_input.Depth < lowest_depth)
                        break;
                }

                if (log_base_name != null)
                {
                    ACTIVITY_LOG_FILE log_query = null;
                    lock (this)
                    {
                        // Monitor pass 1

                        bool retry_once = false;
                        // A name not yet open is looked up again after one rescan of the folder,
                        // then given up. An unknown log returns no events and no error status.
                        while (!m_log_files.TryGetValue(log_base_name, out log_query))
                        {
                            if (retry_once) break;

                            // now, do the second call to update the log file list
                            update_internal_log_list();
                            retry_once = true;
                        }

                    }     //Monitor Pass 1

                    //Perform the query at this time
                    if (log_query != null) log_query.query(key, forward, key_count, response);
                }
            }   // end of try
            catch (Exception e)
            {
                response.set_status(-1, e.Message, e.StackTrace);
            }

            response.add_final_status();
            response.EndSection();

            close_dispatch_response(response);
            return null;
        }

        private FB_ERROR query_logs(XmlTextWriter xml_text_writer)
        {
            // Written straight into the caller's writer, without the EventLogService section that
            // the other handlers add.
            DISPATCH_RESPONSE response = new DISPATCH_RESPONSE(xml_text_writer);
            response.BeginSection("QueryLogsResponse");
            //Read the list of files from the directory
            try
            {
                lock (this)
                {
                    // refresh the list of know logs then get their names.
                    // do this inside the lock because it can modify the list
                    update_internal_log_list();

                    foreach (KeyValuePair<string, ACTIVITY_LOG_FILE> kv in m_log_files)
                    {
                        response.AddTag("LogFile", kv.Key);
                    }
                }
                // Sorted by LOG_FILE_SORTER, so numbered files appear in numeric order, not text
                // order.
                SortedList<string, FileInfo> FilesSorted = new SortedList<string, FileInfo>(LOG_FILE_SORTER.lfs);
                try
                {
                    // read and order the log file list
                    foreach (FileInfo Info in new DirectoryInfo(m_log_path).GetFiles("*.log"))
                        FilesSorted.Add(Info.Name, Info);
                }
                catch
                {
                }

                // return info
                foreach (FileInfo Info in FilesSorted.Values)
                {
                    response.BeginSection("File");
                    response.AddAttr("Size", Info.Length.ToString());
                    response.AddRaw(Info.Name);
                    response.EndSection();
                }
            }     //Try
            catch
            {
            }

            response.add_final_status();
            response.EndSection();

            return null;
        }	//End of query_logs

        //Opens a file if it isnt already open and finds the next position to write to
        private ACTIVITY_LOG_FILE open_if_needed(string log_base_name)
        {
            try
            {
                if (!is_log_file_name(log_base_name))
                    return null;

                ACTIVITY_LOG_FILE FileWriteTo;
                if (!(m_log_files.TryGetValue(log_base_name, out FileWriteTo)))
                {
                    FileWriteTo = new ACTIVITY_LOG_FILE(m_log_path, log_base_name, m_default_max_file_size, m_default_max_file_count, ulw);
                    m_log_files.Add(log_base_name, FileWriteTo);
                }
                return FileWriteTo;
            }     //Try
            catch
            {
            }

            return null;
        }	//End of open_if_needed

        // A log base name may not contain folder separators or other characters invalid in a file name
        private static bool is_log_file_name(string log_base_name)
        {
            // Null is rejected here as well, so callers may pass unchecked names from requests.
            return log_base_name != null && log_base_name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public override FB_ERROR open_log_file_extraction(out ArrayList file_list)
        {
            FB_ERROR fb_err = null;
            file_list = null;
            try
            {
                //Lets make sure we are not writing to any files
                lock (this)
                {
                    //Lets make a new log file, and ask it for the file list
                    ACTIVITY_LOG_FILE LogFile = new ACTIVITY_LOG_FILE(m_log_path);
                    SortedList<string, FileInfo> AllFiles = LogFile.get_current_sorted_logs();
                    // A null list is reported as "No log files"; otherwise file_list holds full
                    // paths in the sorted order.
                    if (AllFiles == null)
                    {
                        fb_err = new FB_ERROR("No log files");
                    }
                    else
                    {
                        file_list = new ArrayList();
                        for (int file_counter = 0; file_counter < AllFiles.Count; file_counter++)
                            file_list.Add(AllFiles.Values[file_counter].FullName);
                    }
                }     //Monitor
            }
            catch (Exception e)
            {
                fb_err = new FB_ERROR(e.ToString());
                file_list = null;
            }

            return fb_err;
        }

        public override void close_log_file_extraction(ArrayList file_list)
        {
        }

        // Support class for sorting file names that have standard numbers in the name
        internal class LOG_FILE_SORTER : IComparer<string>
        {
            //Static to allow common element re-use with GC for lifetime of application
            public static LOG_FILE_SORTER lfs = new LOG_FILE_SORTER();

            public int Compare(string x, string y)
            {
                return string.Compare(correct_for_number_compare(x), correct_for_number_compare(y), StringComparison.OrdinalIgnoreCase);
            }

            private string correct_for_number_compare(string filename)
            {
                // Only a number between the last '#' and the following ']' is normalised; a '#' at
                // position 0 is ignored.
                int num_start = filename.LastIndexOf('#');
                if (num_start > 0)
                {
                    num_start++;
                    int num_end = filename.IndexOf(']', num_start);
                    if (num_end > 0)
                    {
                        int num;
                        if (Int32.TryParse(filename.Substring(num_start, num_end - num_start), out num))
                        {
                            StringBuilder sb = new StringBuilder(64);
                            sb.Append(filename.Substring(0, num_start));
                            // The decimal number is rewritten as 8 hex digits so that ordinal
                            // comparison follows numeric order: "a#9]" becomes "a#00000009]" and
                            // "a#10]" becomes "a#0000000A]", so 9 sorts before 10.
                            sb.Append(num.ToString("X8"));
                            sb.Append(filename.Substring(num_end));
                            return sb.ToString();
                        }
                    }
                }

                // Names without a parsable number compare as they are, case-insensitively.
                return filename;
            }
        }
    }
}
