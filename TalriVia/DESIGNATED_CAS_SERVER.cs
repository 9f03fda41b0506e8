using System;
using System.Xml;
using System.IO;

namespace TalriVia
{
    // The interface for the function processor.
    public class DESIGNATED_CAS_SERVER
    {
        // This is the interface which must be implemented by the
        // function processor.
        public interface PROCESSOR
        {
            /// <summary>
            /// Called with the dispatch info for one request, the request body stream and the
            /// stream the reply is written to; flags pick the output format.
            /// </summary>
            void process_cas_function(
                TalriVia.DISPATCH_INFO di,
                System.IO.Stream input,
                System.IO.Stream output,
                TalriVia.DESIGNATED_CAS_SERVER.ECS_FLAGS flags);
        }

        // This is the flags passed to the PROCESSOR
        // by the caller.
        [Flags]
        public enum ECS_FLAGS : uint
        {
            // The output should be XML
            Xml = 0x0001,

            // The output should be JSON
            Json = 0x0002,
        }

        // This is global environment shared by all threads
        public static DESIGNATED_CAS_SERVER.PROCESSOR processor;
    };
}
