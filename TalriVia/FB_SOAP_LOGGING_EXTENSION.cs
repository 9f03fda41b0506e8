using System;
using System.Web.Services.Protocols;
using System.IO;

namespace TalriVia
{
    // Provide logging of SOAP/XML messages for ASPX and ASMX extensions
    //
    // To see these messages in the log at runtime, must include:
    //
    // using System.Web.Services.Protocols;
    // using TalriVia;
    //
    // Then use this code in the methods exposed via the web services interface (Web Method):
    //
    // [SoapDocumentMethod("Test1", Binding = "FB_SOAP_SOAP12"), FB_SOAP_LOGGING_EXTENSION_ATTRIBUTE]
    // public void Test1()
    // {
    //     System.Web.HttpContext.Current.Response.Write("ASPX DEMO: Logging over SOAP through FB_SOAP_LOGGING_EXTENSION.");
    // }
    //
    public class FB_SOAP_LOGGING_EXTENSION : SoapExtension
    {
        /// <summary>
        /// old_stream is the stream handed in by the SOAP runtime. new_stream is the in-memory
        /// stream the runtime reads from and writes to after ChainStream.
        /// </summary>
        Stream old_stream;
        Stream new_stream;
        FB_ASP_NET_DATA asp_net_data;


        // Grabs and chains stream
        public override Stream ChainStream(Stream stream)
        {
            old_stream = stream;
            new_stream = new MemoryStream();
            return new_stream;
        }


        public override Object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return null;
        }


        public override Object GetInitializer(Type WebServiceType)
        {
            return null;
        }


        // Runtime calls this at startup
        public override void Initialize(Object initializer)
        {
            // Null when this AppDomain has no "FB_ASP_NET_DATA" slot. Logging is then skipped by
            // the null checks below.
            asp_net_data = (FB_ASP_NET_DATA)AppDomain.CurrentDomain.GetData("FB_ASP_NET_DATA");
        }


        void Copy(Stream from, Stream to)
        {
            // The reader and writer are not disposed, because disposing them would close both
            // streams. WriteLine adds a line terminator to the copied text.
            TextReader reader = new StreamReader(from);

            TextWriter writer = new StreamWriter(to);
            writer.WriteLine(reader.ReadToEnd());
            writer.Flush();
        }


        // Called at runtime
        public override void ProcessMessage(SoapMessage message)
        {
            switch (message.Stage)
            {
                // Response is about to be serialised to send to client
                // Log it and copy it back to the stream.
                case SoapMessageStage.AfterSerialize:
                    // Rewind so the log sees the whole serialized response.
                    new_stream.Position = 0;
                    if ((asp_net_data != null) && (asp_net_data.log_level >= FB_WEB_LOG_LEVEL.more_output))
                    {
                        TextReader treader = new StreamReader(new_stream);
                        asp_net_data.write_log("SOAP", "Soap Response", treader.ReadToEnd());
                    }

                    // Rewind again, because logging read new_stream to its end.
                    new_stream.Position = 0;
                    Copy(new_stream, old_stream);
                    break;


                // Request has been received, but not deserialised into STL objects
                // Log it, reset it stream, deserialise it as usual
                case SoapMessageStage.BeforeDeserialize:
                    // The request is buffered in memory so it can be read twice: once for the log
                    // and once for deserializing.
                    Copy(old_stream, new_stream);

                    new_stream.Position = 0;
                    if ((asp_net_data != null) && (asp_net_data.log_level >= FB_WEB_LOG_LEVEL.more_output))
                    {
                        TextReader treader = new StreamReader(new_stream);
                        asp_net_data.write_log("SOAP", "Soap Request", treader.ReadToEnd());
                    }

                    // The deserializer must start reading from the beginning.
                    new_stream.Position = 0;
                    break;
            }
        }
    }



    [AttributeUsage(AttributeTargets.Method)]
    public class FB_SOAP_LOGGING_EXTENSION_ATTRIBUTE : SoapExtensionAttribute
    {
        public override Type ExtensionType
        {
            get
            {
                return typeof(FB_SOAP_LOGGING_EXTENSION);
            }
        }

        public override int Priority
        {
            get
            {
                return priority;
            }
            set
            {
                priority = value;
            }
        }

        /// <summary>
        /// Default priority when the attribute sets none.
        /// </summary>
        int priority = 1;
    }
}
