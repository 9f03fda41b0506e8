using System;
using System.Xml;
using System.IO;

namespace TalriVia {
using UINT = System.UInt16;
using DWORD = System.UInt32;

	//============================================================================
	//
	// class GLOBAL_LOAD_STATE
	// 	Simple class to return load state for each config file for kernel server,
	//	and local state for a locall config file. 
	//	
	//============================================================================
	public class GLOBAL_LOAD_STATE {
		/// <summary>
		/// With no Global.xml path set, set_state passes null to read_global_cfg; this object is
		/// only useful built from a directory.
		/// </summary>
		public GLOBAL_LOAD_STATE() {
			m_global_xml_full_name = null;
		}

		public GLOBAL_LOAD_STATE(string global_xml_directory) {
			m_global_xml_full_name = Path.Combine(global_xml_directory, "Global.xml");
		}

		//
		// reads global.xml file and fills in state information.
		//
		public FB_ERROR set_state() {
			XmlNode module_node_of_first_error;
			return set_state(out module_node_of_first_error);
		}

		/// <summary>
		/// Resets every output first, so a failed read leaves NotLoaded, index -1 and a null module
		/// node rather than stale values.
		/// </summary>
		public FB_ERROR set_state(out XmlNode module_node_of_first_error) {
			// start assuming no loaders are loaded:
			load_state = LOAD_STATE.NotLoaded;
			cfg_index_of_first_error = -1;
			highest_in_memory_cfg_index = 0;
			module_node_of_first_error = null;

			// create new object to hold cfg info:
			xml_cfg = new GLOBAL_XML_CFG();
			FB_ERROR err;
			// The lock is static, so reads of Global.xml are serialized across all instances in
			// the process.
			lock(lock_obj) {
				err = xml_cfg.read_global_cfg(m_global_xml_full_name);
			}

			// initialize status counts:
			if (err == null) {
				int num_kernel_module_not_avail = 0;
				int num_kernel_module_loaded = 0;
				int num_kernel_module_loading = 0;
				int curr_cfg_index = 0;

				// query kernel info for each cfg file:
				foreach (String cfg_file in xml_cfg.all_cfg_file_names) {
					XmlNode tmp_module_node;
					bool got_info;
					LOADER_SERVER_STATE li_state = LOADER_CLIENT.get_load_state(cfg_file,
																				out got_info,
																				out tmp_module_node);
					// save of first one we find that has an error.
					if (tmp_module_node != null && cfg_index_of_first_error == -1) {
						cfg_index_of_first_error = curr_cfg_index;
						module_node_of_first_error = tmp_module_node;
					}

					if (!got_info) {
						++num_kernel_module_not_avail;
					} else {
						switch((LOADER_SERVER_STATE)li_state) {
							case LOADER_SERVER_STATE.Loaded:
								++num_kernel_module_loaded;
								break;
							case LOADER_SERVER_STATE.Loading:
							case LOADER_SERVER_STATE.Unloading:
								++num_kernel_module_loading;
								break;
						}
						// Records the last cfg index that answered, so with files 0..4 where only
						// 1 and 3 answer, this ends as 3.
						highest_in_memory_cfg_index = curr_cfg_index;
					}
					++curr_cfg_index;
				}

				// determine our load state:
				if (num_kernel_module_loaded == xml_cfg.all_cfg_file_names.Length) {
					if (num_kernel_module_loaded == 0) {
						load_state = LOAD_STATE.NotLoaded;
					} else {
						load_state = (cfg_index_of_first_error == -1) ? LOAD_STATE.Loaded :
																		LOAD_STATE.PartiallyLoaded;
					}
				} else {
					// If some answered but not all are Loaded, any Loading or Unloading file makes
					// the whole LoadingOrUnloading, otherwise PartiallyLoaded.
					if (num_kernel_module_not_avail == xml_cfg.all_cfg_file_names.Length) {
						load_state = LOAD_STATE.NotLoaded;
					} else {
						load_state = (num_kernel_module_loading > 0) ? LOAD_STATE.LoadingOrUnloading :
																		LOAD_STATE.PartiallyLoaded;
					}
				}
			}

			return err;
		} // end of set_state()

		public enum LOAD_STATE {
			Loaded,
			PartiallyLoaded,
			LoadingOrUnloading,
			NotLoaded
		}

		// ************** member variables **************
		//
		private static Object lock_obj = new Object();

		public GLOBAL_XML_CFG		xml_cfg = null;

		public LOAD_STATE	load_state;
		public int 		cfg_index_of_first_error;

		public int		highest_in_memory_cfg_index = 0;

		private String		m_global_xml_full_name;

	} // end of class GLOBAL_LOAD_STATE


} // end of namespace TalriVia
