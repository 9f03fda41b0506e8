using System.Collections.Generic;

namespace TalriVia
{
    /// <summary>
    /// A virtual folder's request handler in an assembly of its own (external_processor_name):
    /// the folder builds the first exported class deriving from this one and hands it every
    /// request for the folder.
    /// </summary>
    public abstract class FB_WEB_EXTERNAL_PROCESSOR
    {
        // startup_config_info is null, or holds "IpcBaseName" (proxy_server_ipc_base_name).
        public abstract void startup(Dictionary<string, object> startup_config_info);

        // Answers the request on request.http_connection.
        public abstract void process(FB_HTTP_REQUEST request);
    }
}
