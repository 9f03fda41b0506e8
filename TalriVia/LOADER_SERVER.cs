using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace TalriVia
{
   // The loader server: loads the modules its config names, calls each overlay's init_overlay,
   // keeps their output, writes its log (<config>.log.xml, read by LOADER_CLIENT) and unloads them
   // in reverse order when its unload event is set.
   //
   // Config: <root><Loader>[<ServiceName/>]<Module><FileName/>[<Overlay/>][<CmdLine/>]</Module>...
   // FileName is the module's assembly, beside the config; Overlay its overlay class, when the
   // assembly holds more than one.
   public class LOADER_SERVER
   {
      public static string config_filename = String.Empty;
      public static LOADER_SERVER ldr_server;

      public static class AUX_LOADER_FUNCTIONS
      {
         // A CAS export file a module hands the other modules; its module clears it on unload.
         public static object static_cas_export_file;
      }

      // The state the exported log tells (the same numbers as LOADER_SERVER_STATE):
      public enum EXPORT_STATE
      {
         NotLoaded   = LOADER_SERVER_STATE.NotLoaded,
         Loaded      = LOADER_SERVER_STATE.Loaded,
         Loading     = LOADER_SERVER_STATE.Loading,
         Unloading   = LOADER_SERVER_STATE.Unloading
      }

      public LOADER_SERVER_STATE m_loader_state = LOADER_SERVER_STATE.NotLoaded;

      List<LOADER_MODULE_INTERFACE> m_modules = new List<LOADER_MODULE_INTERFACE>();
      string m_config_full_name;
      IntPtr m_unload_event = IntPtr.Zero;

      /* ================== names shared with LOADER_CLIENT: ================== */

      public static string cvt_loader_cfg_name_to_log_name(string loader_config_full_name)
      {
         return Path.ChangeExtension(loader_config_full_name, ".log.xml");
      }

      public static string get_ldr_console_splash_event_name(string global_xml_full_name)
      {
         byte[] name_bytes = Encoding.UTF8.GetBytes(Path.GetFullPath(global_xml_full_name).ToUpperInvariant());
         return @"Global\FBLDRSPLASH_" + Utils.calc_crc(name_bytes).ToString("X8");
      }

      public static bool event_exists(string event_name)
      {
         IntPtr h_event = KERNEL32_IMPORTS.OpenEvent(ACCESS_TYPES.EVENT_ALL_ACCESS, false, event_name);
         if (h_event == IntPtr.Zero)
            return false;

         KERNEL32_IMPORTS.CloseHandle(h_event);
         return true;
      }

      public static void set_named_event(string event_name)
      {
         IntPtr h_event = KERNEL32_IMPORTS.OpenEvent(ACCESS_TYPES.EVENT_ALL_ACCESS, false, event_name);
         if (h_event != IntPtr.Zero)
         {
            KERNEL32_IMPORTS.SetEvent(h_event);
            KERNEL32_IMPORTS.CloseHandle(h_event);
         }
      }

      /* ================== config and log: ================== */

      public void load_loader_config(string loader_config_full_name, string cmd_line)
      {
         XmlDocument xml_doc = new XmlDocument();
         xml_doc.Load(loader_config_full_name);

         m_config_full_name = loader_config_full_name;
         m_modules.Clear();
         foreach (XmlNode module_node in xml_doc.DocumentElement.SelectNodes("Loader/Module"))
         {
            LOADER_MODULE_INTERFACE lmi = new LOADER_MODULE_INTERFACE();
            lmi.file_name = XmlDoc.GetElementText(module_node, "FileName", "");
            lmi.overlay_name = XmlDoc.GetElementText(module_node, "Overlay", "");
            // The loader's own command line goes to every module after the module's own:
            lmi.cmd_line = (XmlDoc.GetElementText(module_node, "CmdLine", "") + " " + cmd_line).Trim();
            lmi.server_output = server_output;
            m_modules.Add(lmi);
         }
      }

      // The loader's state and its modules, as children of the caller's section. (level is the
      // callers' detail level; all is given at every level.)
      public void get_module_info(XML_TEXT_TAGLIST tl, int level = 0)
      {
         tl.AddTag("State", m_loader_state.ToString());
         tl.AddTag("LoadFailed", m_modules.Exists(m => m.load_failed) ? "1" : "0");

         foreach (LOADER_MODULE_INTERFACE lmi in m_modules)
         {
            tl.BeginSection("Module");
            tl.AddTag("FileName", lmi.file_name);
            tl.AddTag("Description", lmi.description);
            tl.AddTag("Version", lmi.version);
            tl.AddTag("State", lmi.state.ToString());
            lock (lmi.output)
               tl.AddTag("Output", lmi.output.ToString());
            tl.AddTag("LoadFailed", lmi.load_failed ? "1" : "0");
            tl.EndSection();
         }
      }

      // Opens the log with its first byte locked (the caller unlocks it); for reading, null when
      // there is no log.
      public FileStream open_and_lock_log_file(string log_full_name, bool for_reading)
      {
         for (int retry = 0; ; retry++)
         {
            FileStream fs = null;
            try
            {
               if (for_reading && !File.Exists(log_full_name))
                  return null;

               // Opened for writing in both cases: under Mono a lock needs it.
               fs = new FileStream(log_full_name, for_reading ? FileMode.Open : FileMode.OpenOrCreate,
                                   FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
               fs.Lock(0, 1);
               return fs;
            }
            catch (IOException)
            {
               if (fs != null)
                  fs.Close();
               // The other side holds the lock while it reads or writes, which takes moments:
               if (retry >= 100)
                  throw;
               Thread.Sleep(50);
            }
         }
      }

      public void export_loader_log(XML_TEXT_TAGLIST tags, string log_full_name, EXPORT_STATE state)
      {
         using (FileStream fs = open_and_lock_log_file(log_full_name, false))
         {
            fs.SetLength(0);
            tags.WriteTo(fs);
            fs.Flush();
            fs.Unlock(0, 1);
         }
         m_loader_state = (LOADER_SERVER_STATE)state;
      }

      void export_loader_log(EXPORT_STATE state)
      {
         m_loader_state = (LOADER_SERVER_STATE)state;

         XML_TEXT_TAGLIST tags = new XML_TEXT_TAGLIST();
         tags.BeginSection("ModuleInfo");
         get_module_info(tags, 0);
         tags.EndSection();
         export_loader_log(tags, cvt_loader_cfg_name_to_log_name(m_config_full_name), state);
      }

      /* ================== load and unload: ================== */

      // Loads the modules of the config read by load_loader_config, in their order. The unload
      // event exists from here on, telling LOADER_CLIENT the server is in memory.
      public void load_all_modules()
      {
         ldr_server = this;
         config_filename = m_config_full_name;
         m_unload_event = KERNEL32_IMPORTS.CreateEvent(IntPtr.Zero, true, false,
                                                       new LOADER_OBJ_NAMES(m_config_full_name).unload_event_name);
         export_loader_log(EXPORT_STATE.Loading);

         foreach (LOADER_MODULE_INTERFACE lmi in m_modules)
         {
            lmi.state = LOADER_MODULE_STATE.Loading;
            FB_ERROR fb_error = null;
            try
            {
               Assembly assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_config_full_name)), lmi.file_name));
               lmi.version = assembly.GetName().Version.ToString();
               lmi.overlay_type = find_overlay(assembly, lmi.overlay_name);
               lmi.description = lmi.overlay_type.FullName;
               fb_error = call_init_overlay(lmi, lmi.cmd_line);
            }
            catch (Exception e)
            {
               fb_error = new FB_ERROR(lmi.file_name + ": " + e.Message);
               LOADER_INTERFACE.loader_output(lmi, 0, fb_error);
            }

            lmi.load_failed = !is_loaded_result(fb_error);
            lmi.state = lmi.load_failed ? LOADER_MODULE_STATE.Unloaded : LOADER_MODULE_STATE.Loaded;
         }

         export_loader_log(EXPORT_STATE.Loaded);
      }

      public void wait_for_unload_event()
      {
         KERNEL32_IMPORTS.WaitForSingleObject(m_unload_event, KERNEL32_IMPORTS.INFINITE);
      }

      // Unloads the loaded modules in reverse order, then gives up the unload event.
      public void unload_all_modules()
      {
         export_loader_log(EXPORT_STATE.Unloading);

         for (int i = m_modules.Count - 1; i >= 0; i--)
         {
            LOADER_MODULE_INTERFACE lmi = m_modules[i];
            if (lmi.state != LOADER_MODULE_STATE.Loaded)
               continue;

            lmi.state = LOADER_MODULE_STATE.Unloading;
            try
            {
               call_init_overlay(lmi, "/U");
            }
            catch (Exception e)
            {
               LOADER_INTERFACE.loader_output(lmi, 0, new FB_ERROR(lmi.file_name + ": " + e.Message));
            }
            lmi.state = LOADER_MODULE_STATE.Unloaded;
         }

         export_loader_log(EXPORT_STATE.NotLoaded);
         KERNEL32_IMPORTS.CloseHandle(m_unload_event);
         m_unload_event = IntPtr.Zero;
      }

      static Type find_overlay(Assembly assembly, string overlay_name)
      {
         if (overlay_name.Length > 0)
         {
            Type type = assembly.GetType(overlay_name, true);
            if (!type.IsSubclassOf(typeof(LOADER_INTERFACE)))
               throw new Exception(overlay_name + " is no overlay");
            return type;
         }

         foreach (Type type in assembly.GetExportedTypes())
            if (type.IsSubclassOf(typeof(LOADER_INTERFACE)))
               return type;

         throw new Exception("no overlay in " + assembly.GetName().Name);
      }

      static FB_ERROR call_init_overlay(LOADER_MODULE_INTERFACE lmi, string cmd_line)
      {
         MethodInfo init_overlay = lmi.overlay_type.GetMethod("init_overlay", BindingFlags.Public | BindingFlags.Static,
                                                              null, new Type[] { typeof(object), typeof(string) }, null);
         try
         {
            return (FB_ERROR)init_overlay.Invoke(null, new object[] { lmi, cmd_line });
         }
         catch (TargetInvocationException e)
         {
            throw e.InnerException;
         }
      }

      // The generic results an overlay gives when it is in memory after the call:
      static bool is_loaded_result(FB_ERROR fb_error)
      {
         if (fb_error == null)
            return false;

         switch (fb_error.error_number)
         {
            case ((uint)FB_MSG_CLASSES.GENERIC_MSG << 16) | (uint)GENERIC_MSG_CLASS.OK:
            case ((uint)FB_MSG_CLASSES.GENERIC_MSG << 16) | (uint)GENERIC_MSG_CLASS.LOADED:
            case ((uint)FB_MSG_CLASSES.GENERIC_MSG << 16) | (uint)GENERIC_MSG_CLASS.ALREADY_LOADED:
            case ((uint)FB_MSG_CLASSES.GENERIC_MSG << 16) | (uint)GENERIC_MSG_CLASS.LOAD_SUCCESSFUL:
               return true;
         }
         return false;
      }

      static void server_output(LOADER_MODULE_INTERFACE lmi, uint message_type, string message, uint param)
      {
         Console.Write(message);
      }
   }
}
