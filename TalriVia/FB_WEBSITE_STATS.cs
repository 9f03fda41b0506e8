/*
 * Process-wide counters for threads, TCP connections and requests, each with current and peak
 * values; code updates them while holding lock_object, which also guards the async socket lists.
 */
using System;

namespace TalriVia
{
    public class FB_WEBSITE_STATS
    {
        public static readonly object lock_object = new Object();
        
        // Web Server Statistics
        public static uint CurrentThreadCount;
        public static uint PeakThreadCount;
        public static uint CurrentTcpCount;
        public static uint PeakTcpCount;
        public static uint TcpAccepted;
        public static uint CurrentRequestCount;
        public static uint PeakRequestCount;
        public static uint RequestsProcessed;
    }
}
