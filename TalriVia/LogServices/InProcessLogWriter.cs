/*
 * A log writer that parses each entry into a LogEvent, drops it if its level is above LogLevel,
 * and passes it to LocalLoggingClient.WriteToLog. When InProcessLogTarget is set, it first
 * prefixes the event's source with that target.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Xml.XPath;
using System.Xml.Xsl;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
    {
    public class InProcessLogWriter : RootLogWriter
        {
        public string InProcessLogTarget
            {
            get;
            set;
            }

        public InProcessLogWriter()
            {
            }
        public InProcessLogWriter(LogEventType logLevel, string source,
            string classStr) : base(logLevel, source, classStr)
            {
            }

        /// <summary>
        /// The only constructor that sets InProcessLogTarget; the other two leave it null, so no
        /// tagging is done.
        /// </summary>
        public InProcessLogWriter(string logName, LogEventType logLevel, string source,
            string classStr)
            : base(logLevel, source, classStr)
            {
            this.InProcessLogTarget = logName;
            }

        /// <summary>
        /// Log a message
        /// </summary>
        /// <param name="entry"></param>
        public override void Write(string entry)
            {
            LogEvent log = new LogEvent(entry);
            // Only events whose EventType is at or below LogLevel are written.
            if(log.EventType <= LogLevel)
                {
                // hook the log so the container will know where to put it
                if(!string.IsNullOrEmpty(InProcessLogTarget) &&
                   ((log.Source == null) || !log.Source.Contains("$")))
                    {
                    // Example: target "Audit" and source "App" give "$Audit$App", and a null
                    // source gives "$Audit$". A source that already has a "$" is left alone, so it
                    // is never tagged twice.
                    log.Source = "$" + this.InProcessLogTarget + "$" + log.Source;
                    }
                LocalLoggingClient.WriteToLog(log);
                }
            }
        }
    }
