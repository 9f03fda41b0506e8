/*
 * Exposes the web server's shared counters in FB_WEBSITE_STATS: get_stats copies them into a
 * caller-supplied GET_STATS snapshot, and reset_stats zeroes the totals and peaks.
 */
using TalriVia;

namespace TalriVia
   {
   public class WEB_SERVER_STATS
      {
      /// <summary>
      /// A snapshot of the counters at one moment; the peak and total fields are the ones
      /// reset_stats clears.
      /// </summary>
      public struct GET_STATS
         {
         public uint current_thread_count;
         public uint peak_thread_count;
         public uint current_connection_count;
         public uint peak_connection_count;
         public uint connections_accepted;
         
         public uint current_request_count;
         public uint peak_request_count;
         public uint requests_processed;
         }
      public static void reset_stats()
         {
         lock (typeof(WEB_SERVER_STATS))
            {
            // Only totals and peaks are zeroed; the current thread, connection and request counts
            // are left as they are, so right after a reset a peak can read lower than its current
            // count.
            FB_WEBSITE_STATS.RequestsProcessed = FB_WEBSITE_STATS.PeakRequestCount = 
            FB_WEBSITE_STATS.TcpAccepted = FB_WEBSITE_STATS.PeakTcpCount = FB_WEBSITE_STATS.PeakThreadCount = 0;
            }
         }
      public static void get_stats(ref GET_STATS gs)
         {
         // Copying all eight fields under one lock keeps the snapshot consistent with code that
         // updates the counters under the same lock.
         lock (FB_WEBSITE_STATS.lock_object)
            {
            gs.current_thread_count = FB_WEBSITE_STATS.CurrentThreadCount;
            gs.peak_thread_count = FB_WEBSITE_STATS.PeakThreadCount;
            gs.current_connection_count = FB_WEBSITE_STATS.CurrentTcpCount;
            gs.peak_connection_count = FB_WEBSITE_STATS.PeakTcpCount;
            gs.connections_accepted = FB_WEBSITE_STATS.TcpAccepted;
            gs.current_request_count = FB_WEBSITE_STATS.CurrentRequestCount;
            gs.peak_request_count = FB_WEBSITE_STATS.PeakRequestCount;
            gs.requests_processed = FB_WEBSITE_STATS.RequestsProcessed;
            }
         }
      }
   }
