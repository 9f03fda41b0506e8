/*
 * Manages a set of CSV log files kept in the configured LogPath folder, opening each file at most
 * once and sharing it between callers through a usage count. Open resolves a name to a path with
 * getLogFile, then either reuses the instance found in openLogsByName or creates a CSVLog and
 * registers it in both maps; Read, Write, Clear, Close and FlushLog then address it by ID. Start
 * must run first, since it creates both maps, stores the config and opens the default log, which
 * becomes ID 0 because it is the first one registered. ID 0 is treated as the system log: writes
 * without a LogId go to it, and the close and idle-cleanup paths never remove it. When a log is
 * closed, goes idle or fails, it is removed from both maps together.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalriVia.SharedUtility;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace TalriVia.LogServices
{
    public class FileLogService : ILogService
    {
        private object logListLock = new object();
        private const int ENTRIES_PER_BLOCK = 10000;
        /// <summary>
        /// Open logs keyed by ID. The first log registered gets 0 and later ones get their hash
        /// code, so IDs are not sequential.
        /// </summary>
        private Dictionary<int, ILog> openLogsById;
        /// <summary>
        /// The same log instances, keyed by upper-cased file name with extension, such as
        /// ALARMS.FGZ. Lookups are ordinal, so a caller must pass a name in exactly that form to
        /// match.
        /// </summary>
        private Dictionary<string, ILog> openLogsByName;
        private TAGLIST config;
        /// <summary>
        /// Type name reported in every LogInfo built by GetLogList, whether or not the file is
        /// open.
        /// </summary>
        private static readonly string CSVLog_Name = (typeof(CSVLog)).Name;

        /// <summary>
        /// Turns a log name into a full upper-cased path under LogPath. A name without an extension
        /// gets .FGZ when compression is on and .LOG otherwise. Any other extension is kept and one
        /// of those is appended, so data.txt becomes DATA.TXT.LOG. If the chosen file is missing
        /// but the other format exists, that one is returned: Alarms with compression on yields
        /// ALARMS.LOG when only that file is present. Throws for an empty name or for one that
        /// resolves outside LogPath.
        /// </summary>
        private string getLogFile(string logName, FileAccess fa, bool logCompressed)
        {
            if (string.IsNullOrEmpty(logName))
            {
                throw new Exception("Invalid logName");
            }

            string logsDir = config.GetProperty<string>("LogPath");

            // Can only create logFiles, never directories
            if ((fa & FileAccess.Write) != 0 && Directory.Exists(logsDir) == false)
            {
                // A read-only resolution leaves a missing LogPath alone; the File.Exists checks
                // further down then simply report false.
                Directory.CreateDirectory(logsDir);
            }

            if (Path.HasExtension(logName) == false)
            {
                logName = Path.ChangeExtension(logName, (logCompressed == true ? ".FGZ" : ".LOG"));
            }
            else
            {
                string ext = Path.GetExtension(logName).ToUpperInvariant();
                if (ext != ".FGZ" && ext != ".LOG")
                {
                    logName = logName + (logCompressed == true ? ".FGZ" : ".LOG");
                }
            }

            // Upper-casing happens before the containment check. A rooted or ..-based name makes
            // Path.Combine leave LogPath, and isInsideFolder then rejects it.
            logName = Path.Combine(logsDir, logName.ToUpper());

            if (isInsideFolder(logsDir, logName) == false)
            {
                throw new Exception("Invalid logName");
            }

            // Allow opening of other (compression) format of log
            if (File.Exists(logName) == false)
            {
                string altFile = Path.ChangeExtension(logName, (logCompressed == false ? ".FGZ" : ".LOG"));
                if (File.Exists(altFile) == true)
                {
                    logName = altFile;
                }
            }

            return logName;
        }

        /// <summary>
        /// Compares full paths case-insensitively after giving the root a trailing separator. With
        /// root C:\Logs, C:\Logs\A.LOG passes while C:\LogsOld\A.LOG is rejected. An empty base
        /// falls back to the current directory.
        /// </summary>
        private static bool isInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #region ILogService Members

        public string Name
        {
            get
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// Must be called before any other member. It creates both maps and stores config, then
        /// opens the LogService_FileLogName log with read-write access and a full read. Because
        /// that log is the first registration, it receives ID 0.
        /// </summary>
        public void Start(TAGLIST config)
        {
            openLogsById = new Dictionary<int, ILog>();
            openLogsByName = new Dictionary<string, ILog>();

            this.config = config;

            Open(config.GetProperty<string>("LogService_FileLogName"), FileAccess.ReadWrite, true);
        }

        /// <summary>
        /// Check that logName corresponds to a currently open log.  If so, set that log's usage to +1, and return it
        /// </summary>
        /// <param name="logName"></param>
        /// <returns></returns>
        public ILog GetLogForFilter(string logName)
        {
            ILog log;
            // The name is resolved the same way Open resolves it, so the key matches the
            // upper-cased file name under which Open registered the log.
            string logFile = getLogFile(logName, FileAccess.Read, this.config.GetProperty<bool>("CompressLog"));
            string name = Path.GetFileName(logFile).ToUpper();

            lock (openLogsByName)
            {
                if (openLogsByName.TryGetValue(name, out log) == true)
                {
                    log.UsageCount += 1;
                    return log;
                }
                else
                {
                    // A file that exists but isn't open is opened read-only with a full read. Open
                    // takes the same lock again, which is allowed because lock is reentrant on the
                    // same thread. The usage count then comes from Open rather than from the
                    // increment above.
                    if (File.Exists(logFile) == true)
                    {
                        LogInfo info = this.Open(logName, FileAccess.Read, true);  // Do a full read to populate
                        // Open returns the ID it registered, so the indexer finds the instance
                        // just created.
                        log = this.openLogsById[info.ID];
                        return log;
                    }
                    else
                    {
                        throw new InvalidOperationException("Log name " + logName + " does not correspond to an open log.");
                    }
                }
            }
        }
        
        /// <summary>
        /// Get information about all currently open logs, or a specific log.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public TAGLIST GetLogList(TAGLIST request)
        {
            ILog log;
            TAGLIST resp = new TAGLIST("GetLogListResult");
            // An absent LogName lists the folder; otherwise only the named open log is reported.
            string logName = request.GetProperty<string>("LogName", string.Empty);

            List<LogInfo> openLogInfoList = new List<LogInfo>();

            if (logName == string.Empty)
            {
                string LogsDir = config.GetProperty<string>("LogPath");
                // Each file in the folder is reported. Files that aren't open get a record count
                // of -1 and a usage of 0, which sets them apart from open logs.
                string[] LogFileList = Directory.GetFiles(LogsDir);

                foreach (string Logfilename in LogFileList)
                {
                    long NumBytes;
                    try
                    {
                        FileInfo fi = new FileInfo(Logfilename);
                        NumBytes = fi.Length;
                    }
                    catch
                    {
                        // File info could not be read; report a length of 0.
                        NumBytes = 0;
                    }

                    string fileNameOnly = Path.GetFileName(Logfilename);

                    // A match needs the on-disk file name to equal the upper-cased key exactly.
                    if (openLogsByName.TryGetValue(fileNameOnly, out log) == true)
                    {
                        openLogInfoList.Add(new LogInfo(fileNameOnly, log.RecordCount, log.UsageCount, CSVLog_Name, NumBytes));
                    }
                    else
                    {
                        openLogInfoList.Add(new LogInfo(fileNameOnly, -1, 0, CSVLog_Name, NumBytes));
                    }
                }
            }
            else
            {
                // The exact key is tried first. A name without an extension is then retried with
                // .LOG and then .FGZ, and the first open one is reported, so ALARMS matches
                // ALARMS.LOG ahead of ALARMS.FGZ.
                if (openLogsByName.TryGetValue(logName, out log) == true)
                {
                    openLogInfoList.Add(new LogInfo(logName, log.RecordCount, log.UsageCount, CSVLog_Name));
                }
                else if (Path.GetExtension(logName) == string.Empty)
                {
                    foreach (string log_name in new string[] { logName + ".LOG", logName + ".FGZ" })
                    {
                        if (openLogsByName.TryGetValue(log_name, out log) == true)
                        {
                            openLogInfoList.Add(new LogInfo(log_name, log.RecordCount, log.UsageCount, CSVLog_Name));
                            break;
                        }
                    }
                }

                // TryGetValue leaves log null on every miss, so null here means no candidate name
                // was open. This includes a name with an extension that isn't open.
                if (log == null)
                {
                    throw new Exception("Log not open");
                }
            }


            resp.Add("LogInfo", openLogInfoList);
            return resp;
        }

        public string LogPath
        {
            get
            {
                return config.GetProperty<string>("LogPath");
            }
        }

        /// <summary>
        /// Request-based entry point. It passes fromHttp as true, which makes a newly created log
        /// eligible for removal by Close(TAGLIST) and CloseUnusedLogs. FileAccess defaults to Read
        /// and ReadAll to false.
        /// </summary>
        public TAGLIST Open(TAGLIST request)
        {
            string logName = request.GetProperty<string>("LogName", null);
            FileAccess fileAccess = request.GetProperty<FileAccess>("FileAccess", FileAccess.Read);

            bool readall = request.GetProperty<bool>("ReadAll", false);

            TAGLIST retVal = new TAGLIST("OpenLogResponse");

            LogInfo info = this.Open(logName, fileAccess, readall, true);

            retVal.SetProperty("LogId", info.ID);
            retVal.SetProperty("RecordCount", info.RecordCount);
            retVal.SetProperty("Active", info.Active);
            return retVal;
        }

        /// <summary>
        /// Logs created through this overload are not flagged OpenedByHttp. Only Close(int) removes
        /// them, and idle cleanup leaves them alone.
        /// </summary>
        public LogInfo Open(string logName, FileAccess fa, bool readAll)
        {
            return Open(logName, fa, readAll, false);
        }

        public LogInfo Open(string logName, FileAccess fa, bool readAll, bool fromHttp)
        {
            string logFile = getLogFile(logName, fa, this.config.GetProperty<bool>("CompressLog"));
            // The map key is the resolved file name, so Alarms and ALARMS.FGZ share one instance
            // when compression is on.
            logName = Path.GetFileName(logFile).ToUpper();

            ILog log;
            lock (openLogsByName)
            {
                if (openLogsByName.TryGetValue(logName, out log) == true)
                {
                    // Reopening an already-open read-only CSVLog for writing upgrades its access
                    // in place instead of creating a second instance. Access is never downgraded
                    // here.
                    CSVLog csv = log as CSVLog;
                    if (csv != null)
                    {
                        if (csv.fileAccess == FileAccess.Read && (fa == FileAccess.ReadWrite || fa == FileAccess.Write))
                        {
                            csv.fileAccess = FileAccess.ReadWrite;
                        }
                    }
                    log.UsageCount += 1;
                }
                else
                {
                    // Defaults of 10 apply when MaxLogSize or MaxLogCount is absent from config.
                    log = new CSVLog(logFile, fa, readAll, config.GetProperty<int>("MaxLogSize", 10), config.GetProperty<int>("MaxLogCount", 10));
                    log.OnException += this.log_OnException;
                    // A log gets 0 only when the map is empty. If every log is ever removed, the
                    // next one opened becomes ID 0 and is then treated as the system log.
                    log.ID = openLogsById.Count == 0 ? 0 : log.GetHashCode();

                    openLogsById.Add(log.ID, log);
                    openLogsByName.Add(logName, log);
                    log.OpenedByHttp = fromHttp;
                }
            }

            // LastAccess is refreshed on both paths, and CloseUnusedLogs measures idleness from
            // it.
            log.LastAccess = DateTime.Now;
            return new LogInfo(log.Name, log.RecordCount, log.UsageCount, log.GetType().Name, log.ID, true);
        }

        /// <summary>
        /// Puts a copy of the named log in a Temp folder beside the application under a random file
        /// name and returns it as a file attachment. Compressed .FGZ logs are copied unchanged.
        /// Others are zipped, and the returned LogName gains .zip. The name is upper-cased and used
        /// as given, with no extension added and no fallback to the other format.
        /// </summary>
        public TAGLIST SaveLogForDownload(string logName)
        {
            string logsDir = config.GetProperty<string>("LogPath");
            string inputFile = Path.Combine(logsDir, logName.ToUpper());

            string outputFile = Path.Combine(Application.StartupPath, "Temp");

            if (Directory.Exists(outputFile) == false)
            {
                Directory.CreateDirectory(outputFile);
            }

            outputFile = Path.Combine(outputFile, Path.GetRandomFileName());

            TAGLIST resp = new TAGLIST("DownloadLogResponse");

            // The containment check rejects names that climb out of LogPath.
            if (isInsideFolder(logsDir, inputFile) == false || File.Exists(inputFile) == false)
            {
                throw new Exception("Log not found.");
            }

            // Zip up log
            if (Path.GetExtension(inputFile).ToUpperInvariant().Contains("FGZ") == true)  // Fax go zip is raw data, no need to zip
            {
                outputFile += ".fgz";
                File.Copy(inputFile, outputFile);
            }
            else
            {
                outputFile += ".zip";
                try
                {
                    // CreateNew fails if the target already exists; the random name makes a clash
                    // unlikely.
                    using (ZIP zfile = new ZIP(outputFile, FileMode.CreateNew, FileAccess.ReadWrite))
                    {
                        zfile.copy_to_zip(Path.GetFileName(inputFile), inputFile, false);
                    }
                }
                catch (IOException)
                {
                    // Failed due to usage of the file by someone else (should only be the websites due to the statistics graphs, 
                    // which go open/get/close on the log).  AFAICT, there's no way to avoid this being possible.
                    // Retry once more from a copy of the log, and exit with success or fail.  
                    if (File.Exists(outputFile) == true)
                    {
                        // The partial archive from the failed attempt is removed first, because
                        // CreateNew would otherwise fail on the retry.
                        File.Delete(outputFile);
                    }

                    string tempfile = outputFile + ".temp";
                    // A failure on the retry propagates to the caller, while the finally block
                    // still removes the temporary copy.
                    try
                    {
                        File.Copy(inputFile, tempfile);
                        using (ZIP zfile = new ZIP(outputFile, FileMode.CreateNew, FileAccess.ReadWrite))
                        {
                            zfile.copy_to_zip(Path.GetFileName(inputFile), tempfile, false);
                        }
                    }
                    finally
                    {
                        if (File.Exists(tempfile) == true)
                        {
                            File.Delete(tempfile);
                        }
                    }
                }

                logName += ".zip";
            }

            TAGLIST_FILE o = new TAGLIST_FILE(outputFile);

            resp.Add("LogFile", o);
            resp.Add("LogName", logName);

            return resp;
        }

        /// <summary>
        /// Handler attached to every CSVLog that Open creates. It records the error in the event
        /// log. When the exception carries log identification in Data, it also disposes that log
        /// and drops it from both maps.
        /// </summary>
        private void log_OnException(Exception err)
        {
            LoggingServer.InternalExceptionToEventLog(
                "An exception was encountered by the internal log writer.  If this error is associated with a specific log, that log will be closed."
                + Environment.NewLine + err.ToString());

            
            // The check looks for the key "ILog", but the ID is then read from "LogID". The ID is
            // matched against the hash code rather than the dictionary key, and the log is removed
            // from both maps.
            if (err.Data.Contains("ILog") == true)
            {
                int id = (int)err.Data["LogID"];
                lock (openLogsByName)
                {
                    foreach (KeyValuePair<int,ILog> kvp in openLogsById)
                    {
                        if (id == kvp.Value.GetHashCode())
                        {
                            kvp.Value.Dispose();
                            // The loop stops right after removing, because continuing to enumerate
                            // openLogsById after changing it would throw.
                            openLogsById.Remove(kvp.Key);
                            openLogsByName.Remove(Path.GetFileName(kvp.Value.Name));
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns log lines as newline-separated text. It serves either an explicit
        /// comma-separated Indexes list or a range of up to ReadCount records from StartIndex. The
        /// log must already be open under LogId.
        /// </summary>
        public TAGLIST Read(TAGLIST request)
        {
            ILog log;
            int id = request.GetProperty<int>("LogId");

            if (this.openLogsById.TryGetValue(id, out log) == false)
            {
                throw new Exception("Log Not Open");
            }

            log.LastAccess = DateTime.Now;
            // DropData is compared as text, so true in any letter case enables it and any other
            // value disables it.
            bool dropData = request.GetProperty("DropData", "false").ToString().ToLowerInvariant() == "true";
            string indexes = request.GetProperty<string>("Indexes");
            TAGLIST resp = new TAGLIST("ReadLogResponse");

            StringBuilder sb = new StringBuilder(1024);

            if (String.IsNullOrEmpty(indexes) == false)
            {
                string[] indexList = indexes.Split(',');
                foreach (string index in indexList)
                {
                    // Each index must parse as an integer, or int.Parse throws. Indexes go to
                    // log.Read in the order given, duplicates included.
                    string line = log.Read(int.Parse(index.Trim()));
                    if (dropData == true)
                    {
                        // With DropData, the line is parsed into a LogEvent, its Data is cleared
                        // and the event is re-serialized, so callers get entries without their
                        // payload.
                        LogEvent le = new LogEvent(line, true);
                        le.Data = null;
                        line = le.ToString();
                    }
                    sb.AppendLine(line);
                }
            }
            else
            {
                int startIndex = request.GetProperty<int>("StartIndex");
                // A StartIndex equal to RecordCount is allowed and returns no lines; only a start
                // past the end throws.
                if (startIndex > log.RecordCount)
                {
                    throw new Exception("Invalid start index");
                }
                // The stop index is clamped to RecordCount. With 50 records, StartIndex 45 and
                // ReadCount 10 give 55, which is cut to 50, so records 45 to 49 are read.
                int stopIndex = startIndex + request.GetProperty<int>("ReadCount");
                if (stopIndex > log.RecordCount)
                {
                    stopIndex = log.RecordCount;
                }

                for (int i = startIndex; i < stopIndex; i++)
                {
                    string line = log.Read(i);
                    if (dropData == true)
                    {
                        LogEvent le = new LogEvent(line, true);
                        le.Data = null;
                        line = le.ToString();
                    }
                    sb.AppendLine(line);
                }

                // StartIndex is echoed back only in range mode.
                resp.Add("StartIndex", startIndex);
            }

            resp.Add("LogEntries", sb.ToString());
            // RecordCount is read after the lines, so a caller can use it to page onward.
            resp.Add("RecordCount", log.RecordCount);
            resp.StatusNum = 0;
            return resp;
        }

        /// <summary>
        /// Writes text to the log named by LogId, or to log 0 when the request has no LogId key.
        /// The indexer throws if log 0 is not open. LogEntry takes precedence over LogEntries.
        /// </summary>
        public TAGLIST Write(TAGLIST request)
        {
            TAGLIST resp = new TAGLIST("WriteLogResponse");
            ILog log;
            int id = 0;

            if (request.ContainsKey("LogId") == true)
            {
                id = request.GetProperty<int>("LogId", -1);
                if (id == -1 || this.openLogsById.TryGetValue(id, out log) == false)
                {
                    throw new Exception("Invalid or missing Log ID");
                }
            }
            else
            {
                log = this.openLogsById[0];
            }

            log.LastAccess = DateTime.Now;

            string writeline;

            if (request.ContainsKey("LogEntry") == true)
            {
                writeline = request.GetProperty<string>("LogEntry");
            }
            else
            {
                writeline = request.GetProperty<string>("LogEntries");
            }

            if (string.IsNullOrEmpty(writeline) == false)
            {
                // The text is split into lines, and each line is trimmed and written separately
                // with blank lines dropped: a, an empty line and "  b " write "a" and "b".
                using (StringReader sr = new StringReader(writeline))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line != string.Empty)
                        {
                            log.Write(line);
                        }
                    }
                }
            }

            return resp;
        }

        /// <summary>
        /// Overload for callers that already hold a log ID. For an unknown ID, it traces each open
        /// log's map key, internal ID, name, record count and usage count, then throws.
        /// </summary>
        public void Write(int logId, string logEntry)
        {
            ILog log;
            if (this.openLogsById.TryGetValue(logId, out log) == false)
            {
                Trace.WriteLine(string.Format("INVALID_LOG_ID:{0} :Write failed. OpenLogs are:", logId));
                lock (openLogsByName)
                {
                    foreach (KeyValuePair<int, ILog> kvp in openLogsById)
                    {
                        Trace.WriteLine(string.Format("   (id){0}    (internal id){1},(name){2},(records){3},(use){4}",
                            kvp.Key.ToString(), kvp.Value.ID, kvp.Value.Name, kvp.Value.RecordCount, kvp.Value.UsageCount));
                    }
                }

                throw new Exception("Invalid or missing Log ID");
            }

            log.LastAccess = DateTime.Now;
            log.Write(logEntry);
        }

        /// <summary>
        /// Releases one use of a log. Log 0 keeps a usage count of at least 1 and is never removed
        /// here. For any other log the count always drops, but the log is disposed and unregistered
        /// only when the count reaches 0 or below and the log was opened through the request-based
        /// Open. An unknown ID is ignored and still gets a response.
        /// </summary>
        public TAGLIST Close(TAGLIST request)
        {
            ILog log;
            int id = request.GetProperty<int>("LogId", -1);
            if (this.openLogsById.TryGetValue(id, out log) == true)
            {
                if (id == 0)
                {
                    if (log.UsageCount > 1)
                    {
                        log.UsageCount--;
                    }
                }
                else
                {
                    lock (openLogsByName)
                    {
                        if (--log.UsageCount <= 0 && log.OpenedByHttp == true)
                        {
                            this.openLogsById.Remove(id);
                            this.openLogsByName.Remove(Path.GetFileName(log.Name));
                            log.Dispose();
                        }
                    }
                }
            }

            return new TAGLIST("CloseLogResponse");
        }

        /// <summary>
        /// Works like Close(TAGLIST), except that any log other than 0 is disposed once its count
        /// reaches 0, however it was opened.
        /// </summary>
        public void Close(int logId)
        {
            ILog log;
            if (this.openLogsById.TryGetValue(logId, out log) == true)
            {
                if (logId == 0)
                {
                    if (log.UsageCount > 1)
                    {
                        log.UsageCount--;
                    }
                }
                else
                {
                    lock (openLogsByName)
                    {
                        if (--log.UsageCount <= 0)
                        {
                            this.openLogsById.Remove(logId);
                            this.openLogsByName.Remove(Path.GetFileName(log.Name));
                            log.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears an open log's contents through ILog.Clear; a missing or unknown LogId throws.
        /// </summary>
        public TAGLIST Clear(TAGLIST request)
        {
            ILog log;
            int id = request.GetProperty<int>("LogId", -1);
            if (id == -1 || this.openLogsById.TryGetValue(id, out log) == false)
            {
                throw new Exception("Log not found");
            }

            log.LastAccess = DateTime.Now;
            log.Clear();
            return new TAGLIST("ClearLogResponse");
        }

        public TAGLIST Delete(TAGLIST request)
        {
            ILog log;
            // A missing LogName yields null, which then throws at ToUpper.
            string logname = request.GetProperty<string>("LogName", null);
            // Delete upper-cases the name to compare with the keys and does not add an
            // extension.
            if (openLogsByName.TryGetValue(logname.ToUpper(), out log) == true)
            {
                throw new Exception(string.Format("Can't delete an open log. Name={0} ID={1}", logname, log.ID));
            }

            string logsDir = config.GetProperty<string>("LogPath");
            // The name is used as given, so it must include the extension. A name that leaves
            // LogPath or names a missing file throws.
            string logFile = Path.Combine(logsDir, logname);
            if (isInsideFolder(logsDir, logFile) == false || File.Exists(logFile) == false)
            {
                throw new Exception(string.Format("Log not found. Name={0}", logname));
            }

            File.Delete(logFile);
            return new TAGLIST("DeleteLogResponse");
        }

        /// <summary>
        /// Disposes every open log but leaves both maps populated, so Start has to run again before
        /// the service is reused.
        /// </summary>
        public void Stop()
        {
            foreach (KeyValuePair<int, ILog> kvp in openLogsById)
            {
                kvp.Value.Dispose();
            }
        }

        /// <summary>
        /// Disposes logs other than ID 0 that were opened through the request-based Open and not
        /// touched for minutesUnused minutes. With 30 minutes and a LastAccess of 10:00, a log is
        /// closed on the first call after 10:30.
        /// </summary>
        public void CloseUnusedLogs(double minutesUnused)
        {
            List<int> removeKeys;

            lock (openLogsByName)
            {
                // IDs are collected and removed after the loop, because removing from openLogsById
                // while enumerating it would throw. openLogsByName is a separate collection and
                // can be changed inside the loop.
                removeKeys = new List<int>();
                foreach (KeyValuePair<int, ILog> kvp in openLogsById)
                {
                    if (kvp.Key != 0) //Do not close system logs.
                    {
                        if (kvp.Value.LastAccess.AddMinutes(minutesUnused) < DateTime.Now && kvp.Value.OpenedByHttp == true)
                        {
                            removeKeys.Add(kvp.Key);
                            this.openLogsByName.Remove(Path.GetFileName(kvp.Value.Name));
                            kvp.Value.Dispose();
                        }
                    }
                }

                foreach (int id in removeKeys)
                {
                    this.openLogsById.Remove(id);
                }
            }
        }

        /// <summary>
        /// Upgrades an open CSVLog from read-only to read-write. Unknown IDs and other log types
        /// are ignored, and Write or ReadWrite access is left as it is.
        /// </summary>
        public void ConfirmLogIsWritable(int logId)
        {
            ILog log;
            if (this.openLogsById.TryGetValue(logId, out log) == true)
            {
                CSVLog csv = log as CSVLog;
                if (csv != null)
                {
                    if (csv.fileAccess == FileAccess.Read)
                    {
                        csv.fileAccess = FileAccess.ReadWrite;
                    }
                }
            }
        }

        /// <summary>
        /// Flushes one open log, found by LogName or, when no name is given, by LogId. The name is
        /// looked up as given, so it must be the upper-cased file name with extension, such as
        /// ALARMS.LOG. The cast expects a CSVLog and throws InvalidCastException for any other
        /// ILog.
        /// </summary>
        public TAGLIST FlushLog(TAGLIST request)
        {
            string logName = request.GetProperty<string>("LogName", null);
            int logid = request.GetProperty<int>("LogId", -1);
            ILog log = null;

            if (string.IsNullOrEmpty(logName) == false)
            {
                openLogsByName.TryGetValue(logName, out log);
            }
            else if (logid != -1)
            {
                openLogsById.TryGetValue(logid, out log);
            }
            else
            {
                throw new Exception("Must provide LogName or LogId");
            }

            if (log == null)
            {
                throw new Exception("Log not found");
            }

            ((CSVLog)log).Flush();

            return new TAGLIST("FlushLogResponse");
        }

        #endregion
    }
}
