using System;
using System.IO;

namespace TalriVia
{
    // the purpose of this class is to have the shared memory and event names in one place
    // this point is the intersection of both the loader and all processes it starts
    class LOADER_OBJ_NAMES
    {

        // base on the service name in the loader's config file, initialize the names below
        // OR if not available, base it on the loader's config file name

        public readonly string shared_mem_name;
        public readonly string unload_event_name;
        public readonly string loader_config_full_name;
        public readonly string loader_log_full_name;


        /// <summary>
        /// Every name is derived from the service name, so two loaders using the same service name
        /// share one memory block and one unload event.
        /// </summary>
        public LOADER_OBJ_NAMES(string _loader_config_full_name)
        {
            loader_config_full_name = _loader_config_full_name;
            string svc_name;

            try {
                System.Xml.XmlDocument xml_doc = new System.Xml.XmlDocument();
                xml_doc.Load(loader_config_full_name);
                svc_name = XmlDoc.GetElementText(xml_doc.DocumentElement, "Loader/ServiceName");
            } catch {
                // Any load or parse failure of the config falls back to the file name instead of
                // aborting construction.
                svc_name = null;
            }
            
            if (String.IsNullOrEmpty(svc_name))
            {
                svc_name = Path.GetFileNameWithoutExtension(loader_config_full_name);
            }
            // Upper-casing makes names independent of how the service name or file name is cased.
            svc_name = svc_name.ToUpper();

            string prefix = "";
            // The Global prefix places the objects in the machine-wide namespace, visible across
            // sessions.
            prefix = @"Global\";

            shared_mem_name = prefix + "FBLDRMEM_" + svc_name;

            if (FB_PORTABLE.Mono_Runtime == null) {
                unload_event_name = prefix + "FBLDREVT_" + svc_name;
            } else { 
                // Under Mono the event is a path in /tmp, not a named kernel object.
                unload_event_name = @"/tmp/FBLDREVT_" + svc_name;
            }

            loader_log_full_name = LOADER_SERVER.cvt_loader_cfg_name_to_log_name(loader_config_full_name);
        }
    }
}
