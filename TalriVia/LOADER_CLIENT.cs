/*
 * Lets a client find, inspect, start and stop a separate loader server process, and checks module
 * certificates. Whether the server is in memory depends only on whether its named unload event
 * exists. Its state comes from the XML log the server writes; if that log is missing or stale, the
 * client builds a substitute report from the loader configuration. Starting and stopping both
 * launch the loader executable beside the configuration file. A service name is read through
 * shared memory on Win32 and is always null under Mono.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace TalriVia
{
   /// <summary>
   /// Channel for one string: the server side calls create to publish it, the client side calls
   /// read, and close releases the mapping.
   /// </summary>
   internal abstract class LOADER_SHARED_MEM
	{
      public abstract void create(string obj_name, string name_if_service);
      public abstract string read(string obj_name);
      public abstract void close();
   }

   class WIN32_LOADER_SHARED_MEM : LOADER_SHARED_MEM
   {
      /// <summary>
      /// Holds the mapping opened by the latest create or read; each of those calls replaces it.
      /// </summary>
      FB_SHARED_MEMORY sm;

      public override void create(string obj_name, string name_if_service)
      {
         sm = new FB_SHARED_MEMORY();
         sm.create(-1, obj_name, FILE_VIEW_PROTECT.PAGE_READWRITE, ACCESS_TYPES.FILE_MAP_ALL_ACCESS, 64);
         // The unlock sits in finally so the lock is released even if the write throws; the
         // mapping itself stays open in sm until close.
         try { sm.write(name_if_service, false); }
         finally { sm.unlock_file(); }
      }

      public override string read(string obj_name)
      {
         string name_if_service = null;
         // Any failure while opening or reading is swallowed, so a missing server gives null
         // instead of an exception.
         try
         {
            sm = new FB_SHARED_MEMORY();
            sm.open(obj_name, ACCESS_TYPES.FILE_MAP_READ);
            name_if_service = sm.read(false);
         }
         catch { }
         // The string has already been copied out, so closing here does not lose it.
         close(); // Bug#9970: Need to preserve name_if_service

         return name_if_service;
      }

      public override void close()
      {
         // Setting sm and the mutex to null makes a second close call do nothing.
         if (sm != null)
         {
            sm.close();
            if (sm.mutex != null)
            {
               sm.mutex.Close();   // Bug#9974: Prevents leak
               sm.mutex = null;
            }
            sm = null;
         }
      }
   }


   /// <summary>
   /// No shared memory on this runtime: create and close do nothing and read always returns null.
   /// </summary>
   class MONO_LOADER_SHARED_MEM : LOADER_SHARED_MEM
   {
      public override void create(string obj_name, string name_if_service) { }
      public override void close() { }
      public override string read(string obj_name) { return null; }
   }


   /// <summary>
   /// The first constructor stores an empty certificate string, so check_certificate can only
   /// succeed if the computed value is also empty.
   /// </summary>
   public class MODULE_CERTIFICATE_INFO
   {
      public string m_certificate;
      public string m_product_id;

      public MODULE_CERTIFICATE_INFO(string product_id)
      {
         m_certificate = "";
         m_product_id = product_id;
      }

      public MODULE_CERTIFICATE_INFO(string certificate, string product_id)
      {
         m_certificate = certificate;
         m_product_id = product_id;
      }

      public bool check_certificate(string file_name)
      {
         try
         {
            // The comparison is ordinal and case-sensitive, and the computed text is upper-case
            // hex, so a stored lower-case certificate never matches. Exceptions also give false.
            if (get_certificate_as_string(file_name) == m_certificate)
               return true;
         }
         catch { }

         return false;
      }

      public uint get_certificate(string file_name)
      {
         /// Bug#9785: Hash module filename to certificate.
         string hash_str = Path.GetFileName(file_name).ToUpperInvariant() + m_product_id;
         byte[] hash_bytes = System.Text.Encoding.UTF8.GetBytes(hash_str);
         uint crc = Utils.calc_crc(hash_bytes);

         return crc ^ 0xB40BBE37;
      }

      public string get_certificate_as_string(string file_name)
      {
         // Always eight upper-case hex digits, zero-padded; for example, 0x1A becomes "0000001A".
         return String.Format("{0:X8}", get_certificate(file_name));
      }
   }


   public class LOADER_CLIENT
   {
      public static bool IgnoreSync = false;

      /// <summary>
      /// Object and file names derived from the loader config path. m_ldr_utils does the log
      /// locking, config loading and module-report building.
      /// </summary>
      LOADER_OBJ_NAMES m_names;
      LOADER_SERVER m_ldr_utils = new LOADER_SERVER();

      /* ================== public methods: ================== */

      public LOADER_CLIENT(string loader_config_full_name)
      {
         m_names = new LOADER_OBJ_NAMES(loader_config_full_name);
      }

      public XmlDocument get_server_module_info()
      {
         XmlDocument xml_doc = null;

         // Used when the log cannot be opened; otherwise it is overwritten by the second check
         // below.
         bool isInMemory = is_server_in_memory();

         // Step 1: Read the info from the log the server wrote last time it has run:
         try
         {
            FileStream fs = m_ldr_utils.open_and_lock_log_file(m_names.loader_log_full_name, true);
            if (fs != null)
            {
               using (fs)
               {
                  xml_doc = new XmlDocument();
                  xml_doc.Load(fs);
                  // Releases the one-byte lock at offset 0 before the stream is disposed.
                  fs.Unlock(0, 1);
               }

               // Checked again after reading because the server may have stopped meanwhile. The
               // new value also decides the state written in step 2.
               if (!(isInMemory = is_server_in_memory()))
               {
                  // Server is not in memory: a log that doesn't say NotLoaded is stale, ignore it:
                  XmlNode rootNode = xml_doc.DocumentElement;
                  // A missing or unparseable State converts to NotLoaded, so such a log is kept.
                  if (cvt_server_state_str_to_enum(Utils.GetElementText(rootNode, "State"))
                                               != LOADER_SERVER_STATE.NotLoaded)
                     xml_doc = null;
               }
            }
         }
         catch { xml_doc = null; }

         // Step 2: If no log or invalid log - create brand new log:
         if (xml_doc == null)
         {
            // Read loader's configuration file from the original location of the loader:
            m_ldr_utils.load_loader_config(m_names.loader_config_full_name, "");

            // Enumerate the modules:
            XML_TEXT_TAGLIST tag_list = new XML_TEXT_TAGLIST(null);
            tag_list.BeginSection("ModuleInfo");

            // Set before get_module_info so the generated report shows whether the server is
            // present.
            m_ldr_utils.m_loader_state = isInMemory ? LOADER_SERVER_STATE.Running : LOADER_SERVER_STATE.NotLoaded;
            m_ldr_utils.get_module_info(tag_list, 0);

            tag_list.EndSection();
            xml_doc = tag_list.GetXmlDocument();
         }

         // Return found or the "virtual" xml doc described above:
         return xml_doc;
      }

      public LOADER_SERVER_STATE cvt_server_state_str_to_enum(string ldr_server_state_str)
      {
         // Case-insensitive; null, empty or unknown names fall back to NotLoaded. Enum.Parse also
         // accepts numeric text, so "2" yields value 2.
         try { return (LOADER_SERVER_STATE)Enum.Parse(typeof(LOADER_SERVER_STATE), ldr_server_state_str, true); }
         catch { }
         return LOADER_SERVER_STATE.NotLoaded;
      }

      public LOADER_MODULE_STATE cvt_module_state_str_to_enum(string ldr_module_state_str)
      {
         // Same rules as above, but the fallback is Unknown.
         try { return (LOADER_MODULE_STATE)Enum.Parse(typeof(LOADER_MODULE_STATE), ldr_module_state_str, true); }
         catch { }
         return LOADER_MODULE_STATE.Unknown;
      }

      public static LOADER_SERVER_STATE get_load_state(string loader_config_full_name, out bool is_in_memory, out XmlNode module_node_of_first_error)
      {
         LOADER_CLIENT loader_client = new LOADER_CLIENT(loader_config_full_name);
         is_in_memory = loader_client.is_server_in_memory();

         // If the server is not in memory, the logged State is ignored and NotLoaded is returned.
         LOADER_SERVER_STATE result = is_in_memory ? LOADER_SERVER_STATE.Running : LOADER_SERVER_STATE.NotLoaded;
         module_node_of_first_error = null;

         // Ask the loader object for server state (return NotLoaded if no server is found):
         XmlDocument xml_all_modules_info = loader_client.get_server_module_info();

         if (xml_all_modules_info != null)
         {
            XmlNode module_node = xml_all_modules_info.DocumentElement;
            // Checks for a failed module only when the root reports LoadFailed "1", then takes the
            // first Module child whose LoadFailed is '1'.
            if (Utils.GetElementText(module_node, "LoadFailed") == "1")
               module_node_of_first_error = module_node.SelectSingleNode("Module[LoadFailed='1']");

            if (is_in_memory)
               result = loader_client.cvt_server_state_str_to_enum(Utils.GetElementText(module_node, "State"));
         }

         return result;
      }

      public string get_name_if_loaded_as_service()
      {
         // Picks the no-op implementation whenever a Mono runtime is detected.
         LOADER_SHARED_MEM loader_shared_mem = FB_PORTABLE.Mono_Runtime != null
            ? (LOADER_SHARED_MEM) new MONO_LOADER_SHARED_MEM()
            : (LOADER_SHARED_MEM) new WIN32_LOADER_SHARED_MEM();

         return loader_shared_mem.read(m_names.shared_mem_name);
      }



      // Returns TRUE if service is still in memory (either running or flushing)
      public bool is_server_in_memory()
      {
         if (LOADER_SERVER.event_exists(m_names.unload_event_name))
            return true;

         return false;
      }

      public void signal_server_to_unload()
      {
         LOADER_SERVER.set_named_event(m_names.unload_event_name);
      }

      public string load_server_exe(string load_cmd_line)
      {
         string errors = null;
         try
         {
            try
            {
               // Bug9108: Must delete log to detect WHEN load finished (well "load" succeeded):
               File.Delete(m_names.loader_log_full_name);
            }
            catch { }

            errors = launch_server_exe(load_cmd_line);
         }
         catch (Exception e) { errors = e.ToString(); }

         // Null means the process was started, not that loading succeeded; otherwise this holds
         // the error text.
         return errors;
      }

      public string unload_server_exe(string unload_cmd_line)
      {
         string errors = null;
         try
         {
            // A plain substring test, so any "/U" already present counts, including inside a
            // longer switch. For example, "" becomes "/U" and "/Q" becomes "/Q /U".
            if (unload_cmd_line.IndexOf("/U", StringComparison.OrdinalIgnoreCase) < 0)
            {
               if (unload_cmd_line.Length > 0)
                  unload_cmd_line += " ";

               unload_cmd_line += "/U";
            }

            errors = launch_server_exe(unload_cmd_line);
         }
         catch (Exception e) { errors = e.ToString(); }

         return errors;
      }

      private string launch_server_exe(string cmd_line)
      {
         string errors = null;
         try
         {
            // Launch server:
            string ldr_exe_name = Path.ChangeExtension(m_names.loader_config_full_name, ".exe");

            if (!File.Exists(ldr_exe_name))
            {
               errors = "File not found: '" + ldr_exe_name + "'";
            }
            else
            {
               ProcessStartInfo psi = new ProcessStartInfo(ldr_exe_name, cmd_line);
               psi.UseShellExecute = true;

               // The process handle is disposed at once; the call does not wait for the process to
               // exit.
               using (System.Diagnostics.Process.Start(psi)) { }
            }
         }
         catch (Exception e) { errors = e.ToString(); }

         return errors;
      }

      public void save_fatal_error_to_log(string error_str)
      {
         // Save problem description:
         try
         {
            XML_TEXT_TAGLIST tags = new XML_TEXT_TAGLIST(2048, null);
            tags.BeginSection("ModuleInfo");

            // State is NotLoaded, so get_server_module_info accepts this log even when no server
            // is in memory, and Status carries the error text.
            tags.AddTag("State", LOADER_SERVER_STATE.NotLoaded.ToString());
            tags.AddTag("Status", error_str);

            tags.EndSection();
            // Any failure here is swallowed, and the caller gets no sign of it.
            m_ldr_utils.export_loader_log(tags, m_names.loader_log_full_name, LOADER_SERVER.EXPORT_STATE.NotLoaded);
         }
         catch { }
      }
   }
}
