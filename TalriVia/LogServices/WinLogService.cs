/*
 * Serves Windows event logs through ILogService's TAGLIST request and response calls. Start
 * creates the openLogs table, then opens the log named by LogService_EventLogName after date and
 * time tokens are substituted. That first log gets ID 0 and is never removed by Close or
 * CloseUnusedLogs. Open reuses an open log found by case-insensitive name and raises its usage
 * count, or wraps a new WinLog. Read, Write and Clear find logs by integer ID and refresh
 * LastAccess, which CloseUnusedLogs uses to evict idle logs. Start must run before any method that
 * touches openLogs, because it is what creates the table.
 */
using TalriVia.SharedUtility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TalriVia.LogServices
{
    public class WinLogService : ILogService
    {
        private TAGLIST config;

        /// <summary>
        /// Open logs keyed by ID: 0 for a log opened into an empty table, otherwise the ILog's hash
        /// code. Several methods lock on this dictionary itself while searching or changing it.
        /// </summary>
        private Dictionary<int, ILog> openLogs;

        //--------------------------------------------------
        private string doNameReplacements(string logName)
        //--------------------------------------------------
        {
            // The clock is read once, so every token comes from the same instant. A null name
            // throws at the first Replace.
            DateTime dt = DateTime.Now;
            // YYYY must be replaced before YY, or a four-Y token would be consumed as two
            // two-digit years. String.Replace is case-sensitive, so uppercase MM (month) and
            // lowercase mm (minute) never collide. Tokens are replaced anywhere in the name,
            // including inside ordinary words.
            logName = logName.Replace("YYYY", dt.Year.ToString());
            // Grab the last 2 digits
            logName = logName.Replace("YY", (dt.Year % 100).ToString("D2"));
            // D2 pads to two digits, so month 3 becomes 03 and hour 9 becomes 09.
            logName = logName.Replace("MM", dt.Month.ToString("D2"));
            logName = logName.Replace("DD", dt.Day.ToString("D2"));

            logName = logName.Replace("hh", dt.Hour.ToString("D2"));
            logName = logName.Replace("mm", dt.Minute.ToString("D2"));

            return logName;
        }

        //============
        #region ILogService 

        //--------------------------------------------
        public string Name
        //--------------------------------------------
        { get { return this.GetType().Name; } }

        //--------------------------------------
        public void Start(TAGLIST config)
        //--------------------------------------
        {
            this.config = config;
            this.openLogs = new Dictionary<int, ILog>();

            // This runs while the table is still empty, so the log gets ID 0, the ID that Close
            // and CloseUnusedLogs treat as permanently open.
            TAGLIST req = new TAGLIST();
            req.Add("LogName", doNameReplacements(config.GetProperty<string>("LogService_EventLogName")));
            // The call goes through the TAGLIST Open, so this startup log is also flagged
            // OpenedByHttp; its response is discarded.
            Open(req);
        }

        //---------------------------------------------------
        public ILog GetLogForFilter(string logName)
        //---------------------------------------------------
        {
            lock (this.openLogs)
            {
                foreach (KeyValuePair<int, ILog> kp in this.openLogs)
                {
                    // Names are compared case-insensitively by upper-casing both, and the first
                    // match wins.
                    if (kp.Value.Name.ToUpper() == logName.ToUpper())
                    {
                        // A lookup counts as a use, just as in Open, so the log stays counted as
                        // in use until Close brings the count down.
                        kp.Value.UsageCount++;
                        return kp.Value;
                    }
                }
            }

            // Unlike Open, an unknown name does not create a log; the caller gets an exception
            // instead.
            throw new InvalidOperationException(
                "Log name " + logName
                + " does not correspond to an open log.");
        }

        //-------------------------
        public TAGLIST GetLogList(TAGLIST request)
        //-------------------------
        {
            // A missing or empty LogName lists every event log on the machine. Otherwise only a
            // log whose EventLog.Log equals it exactly, case-sensitively, is listed.
            string requestedLog = request.GetProperty<string>("LogName", string.Empty);
            TAGLIST rsp = new TAGLIST("GetLogListResult");
            List<LogInfo> logs = new List<LogInfo>();

            foreach (EventLog l in EventLog.GetEventLogs())
            {
                if (requestedLog == string.Empty || requestedLog == l.Log)
                {
                    logs.Add(new LogInfo(l.Log, l.Entries.Count, 0, this.Name));
                }
            }

            // The whole list goes under a single LogInfo key, and it is empty when nothing
            // matched.
            rsp.Add("LogInfo", logs);
            return rsp;
        }

        //--------------------------
        public TAGLIST Open(TAGLIST request)
        //--------------------------
        {
            string logName = request.GetProperty<string>("LogName", null);
            if (logName == null || logName == string.Empty)
                throw new Exception("Invalid log name");

            TAGLIST rsp = new TAGLIST("OpenLogResponse");
            // Requests that arrive as a TAGLIST are flagged fromHttp = true. This later lets
            // Close(TAGLIST) dispose the log once its usage count falls to zero.
            LogInfo logInfo = this.Open(logName, FileAccess.ReadWrite, true, true);

            // The caller must keep this LogId for Read, Write, Clear and Close, since they all
            // look the log up by ID rather than by name.
            rsp.SetProperty("LogId", logInfo.ID);
            rsp.SetProperty("RecordCount", logInfo.RecordCount);
            rsp.SetProperty("Active", logInfo.Active);
            return rsp;
        }

        //-------------------------
        public LogInfo Open(
            string logName,
            FileAccess fa,
            bool readAll)
        //-------------------------
        {
            // Direct callers are flagged fromHttp = false, so Close(TAGLIST) never removes such
            // logs. Close(int) and CloseUnusedLogs can still remove them.
            return Open(logName, fa, readAll, false);
        }

        //-----------------------------
        public LogInfo Open(
            string logName,
            FileAccess fa,
            bool readAll,
            bool fromHttp)
        //-----------------------------
        {
            ILog log = null;

            lock (this.openLogs)
            {
                foreach (KeyValuePair<int, ILog> kp in this.openLogs)
                {
                    ILog l = kp.Value;

                    // Matching is case-insensitive, so "Application" and "APPLICATION" share one
                    // entry and one usage count.
                    if (l.Name.ToUpper() == logName.ToUpper())
                    {
                        log = l;

                        // Update the usage count now
                        log.UsageCount++;

                        break;
                    }
                }

                // Only a reused log is incremented here; a new WinLog keeps whatever UsageCount it
                // starts with.
                if (log == null)
                {
                    // NOTE: fa and readAll are unused for right now.
                    log = new WinLog(logName);

                    // Since StatusLog is the main log and is always open,
                    // it's ID will be 0, so when the first instance of
                    // WinLog is created, it will need to have 0 for its
                    // ID. In all other cases, the hash code will be used
                    // for the ID.
                    log.ID = this.openLogs.Count == 0 ? 0 : log.GetHashCode();

                    // Add this log to our collection
                    this.openLogs.Add(log.ID, log);

                    // The flag is set only when the log is created, so reopening an existing log
                    // keeps the flag of its first opener.
                    log.OpenedByHttp = fromHttp;
                }
            }

            // This runs for both new and reused logs, outside the lock, and restarts the idle
            // timer that CloseUnusedLogs checks.
            log.LastAccess = DateTime.Now;
            return new LogInfo(
                log.Name,
                log.RecordCount,
                log.UsageCount,
                log.GetType().Name,
                log.ID,
                true);
        }

        //-------------------
        public TAGLIST Read(TAGLIST request)
        //-------------------
        {
            int logId = request.GetProperty<int>("LogId");

            // An unknown ID throws rather than returning an empty response.
            if (this.openLogs.ContainsKey(logId) == false)
                throw new Exception("Log Not Open");

            ILog log = this.openLogs[logId];
            log.LastAccess = DateTime.Now;

            int requestedIndex = request.GetProperty<int>("StartIndex");

            // A StartIndex equal to RecordCount passes this check and returns no entries; only a
            // start past the end throws.
            if (requestedIndex > log.RecordCount) throw new Exception("Invalid start index");

            // endIndex is exclusive and clamped to RecordCount. For example, StartIndex 95 and
            // ReadCount 10 on a 100-record log reads indices 95 to 99.
            int endIndex = requestedIndex + request.GetProperty<int>("ReadCount");
            if (endIndex > log.RecordCount) endIndex = log.RecordCount;

            // DropData is compared as lower-cased text, so only "true" in any letter case turns it
            // on; a missing key defaults to "false".
            bool dropData = request.GetProperty("DropData", "false").ToString().ToLowerInvariant() == "true";

            TAGLIST rsp = new TAGLIST("ReadLogResponse");
            // If this log is backed by a file, this is a bad way to do because
            // we're essentially reading it into memory. But since .NET has no
            // multi-record read capability natively, there isn't much we can
            // do right now.
            StringBuilder sb = new StringBuilder();

            // Records are read one at a time and each is followed by a line break, so LogEntries
            // is a single newline-separated string.
            for (int i = requestedIndex; i < endIndex; i++)
            {
                string logEntry = log.Read(i);
                if (dropData)
                {
                    // With DropData set, each entry is parsed into a LogEvent, its Data is
                    // cleared, and the event is written back as text through LogEvent.ToString.
                    LogEvent le = new LogEvent(logEntry, true);
                    le.Data = null;
                    sb.AppendLine(le.ToString());
                }
                else
                    sb.AppendLine(logEntry);
            }

            rsp.Add("StartIndex", requestedIndex);
            rsp.Add("LogEntries", sb.ToString());
            // RecordCount is the log's current total, which lets the client tell whether records
            // remain past those returned.
            rsp.Add("RecordCount", log.RecordCount);
            rsp.StatusNum = 0;
            return rsp;
        }

        //--------------------
        public TAGLIST Write(TAGLIST request)
        //--------------------
        {
            TAGLIST rsp = new TAGLIST("WriteLogResponse");
            // A missing LogId defaults to -1 and fails the same way as an unknown ID.
            int logId = request.GetProperty<int>("LogId", -1);
            if (logId == -1 || this.openLogs.ContainsKey(logId) == false)
                throw new Exception("Invalid or missing Log ID");

            ILog log = this.openLogs[logId];
            log.LastAccess = DateTime.Now;
            string logEntry;
            // LogEntry takes precedence even when it is present but empty; LogEntries is read only
            // when LogEntry is absent.
            if (request.ContainsKey("LogEntry"))
                logEntry = request.GetProperty<string>("LogEntry");
            else
                logEntry = request.GetProperty<string>("LogEntries");

            if (string.IsNullOrEmpty(logEntry) == false)
            {
                // The text is split into lines, each line is trimmed, and blank lines are dropped.
                // For example, "a\n\n  b  " writes two records, "a" and "b".
                using (StringReader rdr = new StringReader(logEntry))
                {
                    string line;
                    while ((line = rdr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line != string.Empty)
                            log.Write(line);
                    }
                }
            }

            // The response carries no fields; failures surface as exceptions instead.
            return rsp;
        }

        //---------------------------
        public void Write(int logId, string logEntry)
        //---------------------------
        {
            ILog log;
            // Unlike the TAGLIST Write, this form passes the entry through as-is, with no
            // splitting, trimming or blank-line check.
            if (this.openLogs.TryGetValue(logId, out log) == false)
                throw new Exception("Invalid or missing Log ID");

            log.LastAccess = DateTime.Now;
            log.Write(logEntry);
        }

        //--------------------
        public TAGLIST Close(TAGLIST request)
        //--------------------
        {
            // A missing or unknown LogId is ignored and still gets an empty response.
            int logId = request.GetProperty<int>("LogId", -1);
            // The lock covers the whole if statement that follows, so lookup, count change and
            // removal happen together.
            lock (this.openLogs)
            if (this.openLogs.ContainsKey(logId) == true)
            {
                ILog log = this.openLogs[logId];
                // Log 0 is the status log, which is always open
                if (logId == 0)
                {
                    // Log 0 is never removed, and its count is not lowered when it is already 1.
                    if (log.UsageCount > 1)
                        log.UsageCount--;
                }
                else
                {
                    // Every non-zero log has its count decremented first. It is removed and
                    // disposed only when the count is at zero or below and the log was
                    // OpenedByHttp.
                    if (--log.UsageCount <= 0 && log.OpenedByHttp)
                    {
                        // Remove the log from our collection and dispose of it only
                        // if it was opened by an Http client. Otherwise, the log was
                        // opened internally and there is no need to keep it open.
                        this.openLogs.Remove(logId);
                        log.Dispose();
                    }
                }
            }

            return new TAGLIST("CloseLogResponse");
        }

        //------------------
        public void Close(int logId)
        //------------------
        {
            lock (this.openLogs)
            if (this.openLogs.ContainsKey(logId))
            {
                ILog log = this.openLogs[logId];
                // The log itself is also locked, nested inside the dictionary lock.
                lock (log)
                {
                    // Log 0 is the status log, which is always open
                    if (logId == 0)
                    {
                        if (log.UsageCount > 1)
                            log.UsageCount--;
                    }
                    else
                    {
                        // Unlike the TAGLIST Close, this ignores OpenedByHttp, so any non-zero log
                        // whose count reaches zero is disposed and dropped.
                        if (--log.UsageCount <= 0)
                        {
                            // Remove the log from our collection and dispose of it
                            log.Dispose();
                            this.openLogs.Remove(logId);
                        }
                    }
                }
            }
        }

        //---------------------
        public TAGLIST Clear(TAGLIST request)
        //---------------------
        {
            int logId = request.GetProperty<int>("LogId");
            if (this.openLogs.ContainsKey(logId) == false)
                throw new Exception("Log Not Open");

            // Clear acts on the ILog only; the log stays open and keeps its ID and usage count.
            this.openLogs[logId].LastAccess = DateTime.Now;
            this.openLogs[logId].Clear();
            return new TAGLIST("ClearLogResponse");
        }

        //-----------------------
        public TAGLIST Delete(TAGLIST request)
        //-----------------------
        {
            // The event log is deleted by name through EventLog.Delete without consulting
            // openLogs, so an ILog open under that name stays in the table.
            EventLog.Delete(request.GetProperty<string>("LogName"));
            return new TAGLIST("DeleteLogResponse");
        }

        //--------------------
        public void Stop()
        //--------------------
        {
            // Close all open logs that might be open
            foreach (KeyValuePair<int, ILog> kp in this.openLogs)
                kp.Value.Dispose();
        }

        //---------------------------------------------
        public void CloseUnusedLogs(double minutesUnused)
        //---------------------------------------------
        {
            lock (this.openLogs)
            {
                // Keys are collected here and removed after the loop, because changing a
                // Dictionary while enumerating it throws InvalidOperationException.
                List<int> removeKeys = new List<int>();

                foreach (KeyValuePair<int, ILog> kp in this.openLogs)
                {
                    // Don't include log 0 as it is always open
                    if (kp.Key != 0)
                    {
                        // A log is idle when LastAccess plus minutesUnused is earlier than now.
                        // For example, with minutesUnused 30, a log last used 31 minutes ago
                        // qualifies. UsageCount and OpenedByHttp are not checked, so a log still
                        // counted as in use is evicted too.
                        if (kp.Value.LastAccess.AddMinutes(minutesUnused) < DateTime.Now)
                        {
                            // OK to remove it
                            removeKeys.Add(kp.Key);
                            // Disposing inside the loop leaves the dictionary unchanged; only the
                            // removals are deferred.
                            kp.Value.Dispose();
                        }
                    }
                }

                foreach (int keyval in removeKeys)
                    this.openLogs.Remove(keyval);
            }
        }
        #endregion
        //============

        //=======================
        #region LogServices.ILogService Members
        //-----------------------

        //--------------------------------------------------
        public void ConfirmLogIsWritable(int logId)
        //--------------------------------------------------
        {
            
        }
        //-----------------------
        #endregion
        //=======================
    }
}
