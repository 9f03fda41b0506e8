/*
 * Keeps a registry of filtered views over logs, keyed by integer id, and answers TAGLIST requests
 * against it. The constructor points FilteredLog's shared temporary directory at a folder under
 * LogPath or the application folder and empties or creates it. OpenFilteredView reuses a view
 * whose log and filter match, or builds and registers a new one. Read, GetViewInfo and Clear look
 * a view up by LogId and refresh its LastAccess. Close lowers a view's usage count and disposes it
 * at zero, and CloseUnusedLogs disposes views idle longer than a given time. Every access to
 * openFilters happens under a lock on that dictionary.
 */
using TalriVia.SharedUtility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalriVia.LogServices
{
    public class FilterLogService
    {
        TAGLIST Config;
        /// <summary>
        /// Views by id; public, so outside code that touches it should also lock it.
        /// </summary>
        public Dictionary<int, FilteredLog> openFilters = new Dictionary<int, FilteredLog>();
        /// <summary>
        /// Decremented before each use, so issued ids run -10, -11, and so on, never colliding with
        /// key 0, which CloseUnusedLogs treats as the raw log.
        /// </summary>
        int lastId = -9;

        public FilterLogService(TAGLIST config)
        {
            Config = config;
            // With LogPath set, views go in LogPath\FilterViews, otherwise in Temp-FilteredViews
            // under the startup folder.
            string rootLogDirectory = config.GetProperty<string>("LogPath");
            if (!String.IsNullOrEmpty(rootLogDirectory))
            {
                FilteredLog.FilteredLogsTmpDirectory = System.IO.Path.Combine(rootLogDirectory, "FilterViews");
            }
            else
            {
                FilteredLog.FilteredLogsTmpDirectory = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Temp-FilteredViews");
            }
            if (!System.IO.Directory.Exists(FilteredLog.FilteredLogsTmpDirectory))
                System.IO.Directory.CreateDirectory(FilteredLog.FilteredLogsTmpDirectory);
            else
            {
                // Leftover view files are deleted; any file that cannot be deleted is skipped
                // silently.
                foreach (string fileName in System.IO.Directory.GetFiles(FilteredLog.FilteredLogsTmpDirectory))
                {
                    try { System.IO.File.Delete(fileName); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Using the specified filter creates a filtered VIEW of the specified log.
        /// </summary>
        /// <param name="log">Log to filter</param>
        /// <param name="filter">Filer to apply</param>
        public TAGLIST OpenFilteredView(ILog log, LogFilter filter)
        {
            FilteredLog iFilter = null;

            // Check for an existing view with the same filter
            lock (openFilters)
            {
                // Does a view with this log and filter already exist
                foreach (KeyValuePair<int, FilteredLog> item in openFilters)
                {
                    // The loop does not stop at a match: every matching view has its usage raised
                    // and the last one is returned. The source log's count is lowered but kept at
                    // least 1.
                    if (item.Value.CompareFilter(log, filter))
                    {
                        iFilter = item.Value;
                        if (log.UsageCount > 1)
                            log.UsageCount--;
                        iFilter.UsageCount++;
                    }
                }
            }

            // Create actual view
            if (iFilter == null)
            {
                // The view is built outside the lock and only registered under it once complete.
                iFilter = new FilteredLog(log, filter);
                lock (openFilters)
                {
                    lastId--;
                    iFilter.ID = lastId;
                    openFilters.Add(iFilter.ID, iFilter);
                }
            }
            iFilter.LastAccess = DateTime.Now;

            // Return View Attributes
            TAGLIST rVal = iFilter.GetLogInfo();
            rVal.FunctionName = "OpenFilteredViewResponse";
            return rVal;
        }
        /// <summary>
        /// Reads lines from a filtered log such as that returned from OpenFilteredView()
        /// </summary>
        public TAGLIST Read(TAGLIST request)
        {
            FilteredLog iLog;
            int id = request.GetProperty<int>("LogId");
            lock (openFilters)
            {
                if (!openFilters.TryGetValue(id, out iLog))
                    throw new Exception("FilteredView LogId " + id.ToString() + " not found.");

                iLog.LastAccess = DateTime.Now;
            }

            int StartIndex = request.GetProperty<int>("StartIndex");
            // StartIndex equal to RecordCount is allowed and returns no entries; anything larger
            // throws.
            if (StartIndex > iLog.RecordCount)
                throw new Exception("Invalid start index");

            // Any value other than "true", in any case, keeps the data; the default is "false".
            bool dropData = request.GetProperty("DropData", "false").ToString().ToLowerInvariant() == "true";

            // Example: StartIndex 90, ReadCount 20, RecordCount 100 gives 110, clamped to 100, so
            // 10 lines are returned.
            int endIndex = StartIndex + request.GetProperty<int>("ReadCount");
            if (endIndex > iLog.RecordCount)
                endIndex = iLog.RecordCount;

            TAGLIST rVal = new TAGLIST("ReadFilteredViewResponse");
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            for (int i = StartIndex; i < endIndex; i++)
            {
                string msg = iLog.Read(i);
                if (dropData)
                {
                    // Each line is parsed, stripped of its Data and re-serialized, so only the
                    // data part is dropped.
                    LogEvent le = new LogEvent(msg, true);
                    le.Data = null;
                    sb.AppendLine(le.ToString());
                }
                else
                {
                    sb.AppendLine(msg);
                }

            }

            // RecordCount is read again here, so the caller sees the current size of the view.
            rVal.Add("StartIndex", StartIndex);
            rVal.Add("LogEntries", sb.ToString());
            rVal.Add("RecordCount", iLog.RecordCount);
            rVal.StatusNum = 0;
            return rVal;
        }

        /// <summary>
        /// Gets info about the log, and resets LastAccess
        /// </summary>
        internal TAGLIST GetViewInfo(TAGLIST request)
        {
            FilteredLog iLog;
            // Unlike Read, the caller gets the view's full info rather than entries, but
            // LastAccess is still refreshed.
            int id = request.GetProperty<int>("LogId");
            lock (openFilters)
            {
                if (!openFilters.TryGetValue(id, out iLog))
                    throw new Exception("FilteredView LogId " + id.ToString() + " was not found.");
                iLog.LastAccess = DateTime.Now;
            }

            TAGLIST rVal = iLog.GetLogInfo();
            rVal.FunctionName = "FilteredViewInfoResponse";
            return rVal;
        }
        /// <summary>
        /// Reduces the usage count for log.  The log may still remain open if other services are using it
        /// </summary>
        internal TAGLIST Close(TAGLIST request)
        {
            // A missing LogId becomes -1, which this class never issues, so the lookup normally
            // fails and throws.
            int id = request.GetProperty<int>("LogId", -1);

            lock (openFilters)
            {
                FilteredLog log;
                if (openFilters.TryGetValue(id,out log))
                {
                    // Disposal happens only when the last user closes; other holders keep the view
                    // open.
                    log.UsageCount--;
                    if (log.UsageCount <= 0)
                    {
                        openFilters.Remove(id);
                        log.Dispose();
                    }
                }
                else
                    throw new Exception("FilteredView LogId " + id.ToString() + " was not found.");
            }
            return new TAGLIST("CloseFilteredViewResponse");
        }
        /// <summary>
        /// Deletes all data in a FilteredLog file.
        /// </summary>
        internal TAGLIST Clear(TAGLIST request)
        {
            int id = request.GetProperty<int>("LogId", -1);

            FilteredLog log;
            lock (openFilters)
            {
                if (openFilters.TryGetValue(id, out log))
                {
                    // The view's data is emptied but it stays registered with its usage count
                    // unchanged.
                    log.Empty();
                    log.LastAccess = DateTime.Now;
                }
                else
                    throw new Exception("FilteredView LogId " + id.ToString() + " was not found.");
            }

            return new TAGLIST("ClearFilteredViewResponse");
        }
        /// <summary>
        /// Closes filtered views that have not be accessed in the last X minutes
        /// </summary>
        /// <param name="minutesUnused">Minutes that a view can be unused before being purged</param>
        internal void CloseUnusedLogs(double minutesUnused)
        {
            lock (openFilters)
            {
                List<int> toRemove = new List<int>();
                // Find unused views
                foreach (KeyValuePair<int, FilteredLog> item in openFilters)
                {
                    if(item.Key != 0)// Don't close raw log
                        if (item.Value.LastAccess.AddMinutes(minutesUnused) < DateTime.Now)
                        {
                            // Ids are collected and removed after the loop, because removing
                            // entries while enumerating a Dictionary throws.
                            toRemove.Add(item.Key);
                            item.Value.Dispose();
                        }
                }
                // Remove unused views
                foreach (int id in toRemove)
                {
                    openFilters.Remove(id);
                }
            }
        }
    }
}
