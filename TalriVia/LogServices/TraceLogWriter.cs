/*
 * Sends log text to System.Diagnostics.Trace: the constructor binds the OutputWriter delegate to a
 * private write method, which calls Trace.Write under a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;


namespace TalriVia.LogServices
{
    [Serializable]
    public class TraceLogWriter : RootLogWriter
    {
        #region Private Methods
        private string getExceptionText(Exception err)
        {
            StringBuilder ret = new StringBuilder();
            // Walks the inner-exception chain outermost first, so an exception wrapping one inner
            // exception yields two blocks, each followed by a blank line.
            while(err != null)
            {
                ret.Append("Message:\t");
                ret.AppendLine(err.Message);
                ret.Append("Module:\t");
                ret.AppendLine(err.TargetSite.Module.FullyQualifiedName);
                ret.Append("Class:\t");
                ret.AppendLine(err.TargetSite.DeclaringType.FullName);
                ret.Append("Method:\t");
                ret.AppendLine(err.TargetSite.ToString());
                ret.AppendLine("Stack:");
                ret.AppendLine(err.StackTrace);
                ret.AppendLine();
                err = err.InnerException;
            }
            return ret.ToString(); ;
        }
        private void write(string entry)
        {

            // Locking on the instance keeps entries written through this writer from interleaving
            // when several threads log at once.
            lock (this)
            {
               Trace.Write(entry);
            }
        }
        #endregion Private Methods

        #region Constructors

        public TraceLogWriter(LogEventType logLevel,
            string defaultSource, string defaultClass)
            :
            base(logLevel, defaultSource, defaultClass)
        {
         
           // Text passed to OutputWriter reaches Trace through the locked write method.
           OutputWriter = new WriteStringDelegate(this.write);
      
         }


        #endregion

        #region IDisposable Members

        /// <summary>
        /// Adds nothing to the base disposal; Trace listeners are neither flushed nor closed here.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion
    }
}
