using System;
using System.IO;
using System.Reflection;

namespace TalriVia
{
   // The loader program: loads the modules its config (the .xml of the same base name beside it)
   // names and unloads them when its unload event is set. "/U" on the command line sets the
   // unload event of the running loader, as LOADER_CLIENT.unload_server_exe starts it.
   class LOADER_MAIN
   {
      static int Main(string[] args)
      {
         string cmd_line = String.Join(" ", args);
         string config_full_name = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".xml");
         LOADER_CLIENT loader_client = new LOADER_CLIENT(config_full_name);

         if (cmd_line.IndexOf("/U", StringComparison.OrdinalIgnoreCase) >= 0)
         {
            loader_client.signal_server_to_unload();
            return 0;
         }
         if (loader_client.is_server_in_memory())
         {
            Console.WriteLine(config_full_name + ": " + LOADER_SERVER_STATE.Running);
            return 1;
         }

         LOADER_SERVER ldr_server = new LOADER_SERVER();
         ldr_server.load_loader_config(config_full_name, cmd_line);
         ldr_server.load_all_modules();
         Console.WriteLine("Loader: " + ldr_server.m_loader_state + ", log " + LOADER_SERVER.cvt_loader_cfg_name_to_log_name(config_full_name));

         ldr_server.wait_for_unload_event();
         ldr_server.unload_all_modules();
         Console.WriteLine("Loader: " + ldr_server.m_loader_state);
         return 0;
      }
   }
}
