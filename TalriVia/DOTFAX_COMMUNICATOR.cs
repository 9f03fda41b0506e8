/*
 * Manages the pool of fax ports drawn from up to three backends: network ports, PORTA_FAX ports
 * and ports on directly loaded driver DLLs. init records the settings and callbacks, then builds
 * every port on a worker thread and reports the outcome through init_done_callback. Each port sits
 * in one free list chosen by its send/receive ability, and it leaves that list while busy.
 * start_send and the receive callbacks installed by set_send_receive_ready claim ports under a
 * lock on the DOTFAX_COMMUNICATOR type and then on the port. uninit tears everything down on
 * another thread and reports through the same done callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using TalriVia;

namespace TalriVia
{
	/// <summary>
	/// Port counts for the network backend. init_net_client numbers the send ports first, then the
	/// send-and-receive ports, then the receive ports, and opens the client with the
	/// receive-capable total.
	/// </summary>
	public class DOTFAX_COMMUNICATOR_NET_SETTINGS
	{
		public int  send_and_receive_port_count;
		public int  send_port_count;
		public int  receive_port_count;
		public string debug_show_output_str = "NONE"; // possible values are NONE, AVALANCHE, DEBUG_FILE, BOTH
		public string debug_show_file_path = String.Empty;
		public DOTFAX_COMMUNICATOR_NET_SETTINGS()
		{
		}
	}

	/// <summary>
	/// Settings passed to DOTFAX_COMMUNICATOR.init. They choose which backends to load, the DNIS
	/// options and firewall name passed to PORTA_FAX, and the four filter strings given to
	/// DOTFAX_FILTERS.
	/// </summary>
	public class DOTFAX_COMMUNICATOR_SETTINGS
	{
		public bool load_and_use_direct_drivers;
		public string[] driver_names_to_load;
		public bool use_net_client;
		public DOTFAX_COMMUNICATOR_NET_SETTINGS net_settings;
		public bool use_porta_fax;
		public PORTA_FAX_CONFIG porta_fax_config;
		public bool use_diversion_as_dnis = true;
		public bool use_to_as_dnis;
		public string firewall_name = "PORTA_FAX";
		public string send_phone_number_filter_str;
		public string send_caller_id_filter_str;
		public string receive_phone_number_filter_str;
		public string receive_caller_id_filter_str;
		public DOTFAX_COMMUNICATOR_SETTINGS()
		{
		}
	}

	/// <summary>
	/// Each backend gets one instance holding its three free lists. add_port_to_lists puts a port
	/// into exactly one of them, based on its FAX_IN and FAX_OUT bits.
	/// </summary>
	class DOTFAX_COMMUNICATOR_LINKED_LISTS
	{
		public LinkedList<DOTFAX_COMMUNICATOR_PORT> send_only_capable_free_list = new LinkedList<DOTFAX_COMMUNICATOR_PORT>();
		public LinkedList<DOTFAX_COMMUNICATOR_PORT> send_and_receive_capable_free_list = new LinkedList<DOTFAX_COMMUNICATOR_PORT>();
		public LinkedList<DOTFAX_COMMUNICATOR_PORT> receive_only_capable_free_list = new LinkedList<DOTFAX_COMMUNICATOR_PORT>();
	};

	/// <summary>
	/// P/Invoke declarations used to load a driver DLL and call its exported init_overlay. Strings
	/// are marshalled as ANSI pointers. The display callback uses cdecl, while init_overlay itself
	/// uses stdcall.
	/// </summary>
	class DOTFAX_COMMUNICATOR_INTEROP
	{
		[System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Auto)]
		public unsafe delegate void INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK(IntPtr app_void_ptr, UInt32 message_type, [MarshalAs(UnmanagedType.LPStr)] String message_str, UInt32 wparam);

		[System.Runtime.InteropServices.UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Auto)]
		public unsafe delegate UInt32 INIT_OVERLAY_UNMANAGED(INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK display_proc, IntPtr app_void_ptr, [MarshalAs(UnmanagedType.LPStr)] String cmd_line_str);

		[DllImport("Kernel32.dll", SetLastError = true)]
		static public extern unsafe IntPtr LoadLibrary(String dllname);
	    [DllImport("Kernel32.dll")]
		static public extern unsafe void FreeLibrary(IntPtr instance);
		[DllImport("Kernel32.dll", SetLastError = true)]
		static public extern unsafe IntPtr GetProcAddress(IntPtr instance, String proc_name);

	};



	/// <summary>
	/// Wraps one driver DLL from its load through init_overlay to its unload.
	/// </summary>
	class DOTFAX_COMMUNICATOR_DRIVER
	{
		internal String driver_name;
		internal IntPtr hinst = IntPtr.Zero;
		internal DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_UNMANAGED init_overlay_unmanaged;
		/// <summary>
		/// Holds the last value returned by init_overlay, where a zero low byte means success. The
		/// starting value 0xFFFFFFFF has low byte 0xFF, so uninit skips the "/u" call if
		/// init_overlay was never reached.
		/// </summary>
		internal uint init_overlay_return_value = 0xFFFFFFFF;

		public DOTFAX_COMMUNICATOR_DRIVER(String driver_name)
		{
			this.driver_name = driver_name;
		}

		/// <summary>
		/// Loads the DLL named after the driver from FB_PATH.fb_utils_dir_name and resolves
		/// init_overlay. It then calls it with an empty command line and a zero app pointer. A
		/// failed load or lookup throws with the Win32 last error, and the return value is stored
		/// as well as returned.
		/// </summary>
		public unsafe UInt32 init(DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK init_overlay_display_proc_unmanaged_callback)
		{
			String full_dll_path = System.IO.Path.Combine(TalriVia.FB_PATH.fb_utils_dir_name, this.driver_name + ".dll");

			if((this.hinst = DOTFAX_COMMUNICATOR_INTEROP.LoadLibrary(full_dll_path)) == IntPtr.Zero)
				FB_EXCEPTION.throw_fb_win32_last_error_exception("LoadLibrary " + this.driver_name + ".dll");

			IntPtr pProc;
			if((pProc = DOTFAX_COMMUNICATOR_INTEROP.GetProcAddress(this.hinst, "init_overlay")) == IntPtr.Zero)
				FB_EXCEPTION.throw_fb_win32_last_error_exception("GetProcAddresss (\"init_overlay\"");

			this.init_overlay_unmanaged = (DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_UNMANAGED) Marshal.GetDelegateForFunctionPointer(
																 pProc, typeof(DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_UNMANAGED));

			return this.init_overlay_return_value = this.init_overlay_unmanaged(init_overlay_display_proc_unmanaged_callback, IntPtr.Zero, "");
		}

		/// <summary>
		/// Calls init_overlay with "/u" only when the earlier call succeeded, for example
		/// 0x00000100 (low byte 0). It then frees the library and clears hinst, so a second call
		/// does nothing.
		/// </summary>
		public unsafe void uninit(DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK init_overlay_display_proc_unmanaged_callback)
		{
			if((this.init_overlay_unmanaged != null) && ((this.init_overlay_return_value & 0xFF) == 0))
				this.init_overlay_unmanaged(init_overlay_display_proc_unmanaged_callback, IntPtr.Zero, "/u");

			if(this.hinst != IntPtr.Zero)
			{	
				DOTFAX_COMMUNICATOR_INTEROP.FreeLibrary(this.hinst);
				this.hinst = IntPtr.Zero;
			}
		}
	};

	public static class DOTFAX_COMMUNICATOR
	{	
		/// <summary>
		/// All ports, rebuilt by init_success in send-priority order. release_loaded closes every
		/// port in this list.
		/// </summary>
		public static LinkedList<DOTFAX_COMMUNICATOR_PORT> port_list;
		/// <summary>
		/// Read by set_send_receive_ready to decide whether to raise available_send_ports_callback.
		/// It goes down when a send-capable port is claimed for sending or receiving, and back up
		/// when a claimed receive is declined.
		/// </summary>
		public static int available_send_port_count = 0;
		internal static DOTFAX_NET_COMMUNICATOR net_client;
		internal static DOTFAX_DIRECT direct;
		public static DOTFAX_PORTA_FAX dotfax_porta_fax;
		/// <summary>
		/// Set by init before its thread starts and cleared once a load fails or an unload
		/// finishes. It blocks a second init and makes uninit answer at once when nothing is
		/// loaded.
		/// </summary>
		private static bool running = false;
		private static List<DOTFAX_COMMUNICATOR_DRIVER> driver_list;

		private static DOTFAX_COMMUNICATOR_INIT_OUTPUT_CALLBACK init_output_callback;
		private static DOTFAX_COMMUNICATOR_INIT_DONE_CALLBACK init_done_callback;
		private static String[] driver_names_to_load;

		internal static DOTFAX_COMMUNICATOR_SETTINGS settings;
		internal static XmlNode ipfs_cfg_node;
		private static PORTA_FAX_INIT_PARAMS porta_fax_init_params;
		private static DOTFAX_COMMUNICATOR_START_RECEIVE_CALLBACK start_receive_callback;
		internal static DOTFAX_COMMUNICATOR_AVAILABLE_SEND_PORTS_CALLBACK available_send_ports_callback;

		internal static DOTFAX_COMMUNICATOR_GLOBAL_DEBUG_CALLBACK global_debug_callback;

		private static DOTFAX_COMMUNICATOR_LINKED_LISTS direct_linked_lists;
		private static DOTFAX_COMMUNICATOR_LINKED_LISTS net_linked_lists;
		private static DOTFAX_COMMUNICATOR_LINKED_LISTS porta_fax_linked_lists;

		/// <summary>
		/// Reads four bytes at offset with BitConverter, in machine byte order, and swaps them. On
		/// a little-endian machine the bytes 00 00 01 02 give 0x02010000, which is swapped to
		/// 0x00000102 = 258, so the buffer is read as big-endian.
		/// </summary>
		internal static UInt32 get_reversed_dword_from_buffer(byte[] buffer, UInt32 offset)
		{
			return reverse_dword(BitConverter.ToUInt32(buffer, (int) offset));
		}

		/// <summary>
		/// Byte swap. For example, 0x11223344 becomes 0x44332211.
		/// </summary>
		internal static UInt32 reverse_dword(UInt32 dword_to_reverse)
		{
			return (dword_to_reverse >> 24) |
				   ((dword_to_reverse & 0x00FF0000) >> 8) |
				   ((dword_to_reverse & 0x0000FF00) << 8) |
				   ((dword_to_reverse) << 24);
		}

		/// <summary>
		/// Returns the first port in the list that matches the requested driver and device names. A
		/// null or empty name matches any port. A direct port is skipped if the direct layer
		/// already has a session on it. Otherwise it is taken out of the direct layer's send free
		/// list, so the direct layer cannot also hand it out. The callers already hold the type
		/// lock, and this method locks the direct free list before the port.
		/// </summary>
		private static DOTFAX_COMMUNICATOR_PORT find_send_port(DOTFAX_START_SEND_PORT start_send_port, LinkedList<DOTFAX_COMMUNICATOR_PORT> linked_list)
		{
			foreach(DOTFAX_COMMUNICATOR_PORT port in linked_list)
			{
				if(start_send_port.desired_driver_name != null && start_send_port.desired_driver_name != String.Empty && start_send_port.desired_driver_name != port.driver_name)
					continue;
				if(start_send_port.desired_device_name != null && start_send_port.desired_device_name != String.Empty && start_send_port.desired_device_name != port.port_name)
					continue;
				if(port.direct_port != null)
				{
					lock(direct.send_capable_free_list)
					{
						lock(port.direct_port)
						{
							// Continuing from inside the two lock blocks releases both locks
							// before the next port is tried.
							if(port.direct_port.direct_session != null)	// allow lock hole
								continue;
							LinkedListNode<DOTFAX_DIRECT_PORT> node;
							node = direct.send_capable_free_list.Find(port.direct_port);
							direct.send_capable_free_list.Remove(node);
						}
					}
				}
				return port;
			}
			return null;
		}

		/// <summary>
		/// Claims a free send-capable port and starts sending on it. The port is filled in as an
		/// out value, and the application reaches the send through the callbacks given here. When
		/// no port matches, throws DOTFAX_ERR_NO_FAX_DEVICE_AVAILABLE.
		/// </summary>
		public static void start_send(object app_object, DOTFAX_START_SEND_PORT start_send_port,
				DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK status_changed_callback,
				DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done_callback,
				DOTFAX_COMMUNICATOR_DEBUG_CALLBACK debug_callback,
				DOTFAX_COMMUNICATOR_START_SEND_PAGE_CALLBACK start_send_page_callback,
				DOTFAX_COMMUNICATOR_READ_SEND_HEADER_IMAGE_CALLBACK read_send_header_image_callback,
				DOTFAX_COMMUNICATOR_READ_SEND_PAGE_IMAGE_CALLBACK read_send_page_image_callback,
				out DOTFAX_COMMUNICATOR_PORT	dotfax_communicator_port)
		{
			DOTFAX_COMMUNICATOR_PORT port;

			lock(typeof(DOTFAX_COMMUNICATOR))
			{
				// Send-only ports are tried before send-and-receive ports, each in the order
				// PORTA_FAX, direct, network. This keeps dual-use ports free for receiving.
				// Receive-only lists are never searched.
				if((port = find_send_port(start_send_port, porta_fax_linked_lists.send_only_capable_free_list)) == null)
					if((port = find_send_port(start_send_port, direct_linked_lists.send_only_capable_free_list)) == null)
						if((port = find_send_port(start_send_port, net_linked_lists.send_only_capable_free_list)) == null)
							if((port = find_send_port(start_send_port, porta_fax_linked_lists.send_and_receive_capable_free_list)) == null)
								if((port = find_send_port(start_send_port, direct_linked_lists.send_and_receive_capable_free_list)) == null)
									if((port = find_send_port(start_send_port, net_linked_lists.send_and_receive_capable_free_list)) == null)
										FB_EXCEPTION.throw_fb_exception(DOTFAX_MSG_CLASS.DOTFAX_ERR_NO_FAX_DEVICE_AVAILABLE);
				available_send_port_count--;
				// Removing the node marks the port busy. Ports are free exactly while their node
				// is in their capable list.
				port.capable_free_list.Remove(port.capable_free_list_node); 

				lock(port)
				{
					port.app_object = app_object;
					port.mode |= DOTFAX_COMMUNICATOR_PORT_MODE.SENDING;
					dotfax_communicator_port = port;
				}
			}

			// Runs outside the type lock. The port is already off its free list, so no other
			// caller can claim it.
			port.start_send(start_send_port, status_changed_callback, fax_done_callback, debug_callback,
							start_send_page_callback, read_send_header_image_callback, read_send_page_image_callback);
		}


		/// <summary>
		/// Finds the port whose direct port carries the given session. It is used only on direct
		/// lists, whose ports are all opened with a direct port.
		/// </summary>
		private static DOTFAX_COMMUNICATOR_PORT get_port_for_direct_session(LinkedList<DOTFAX_COMMUNICATOR_PORT> linked_list, DOTFAX_SESSION direct_session)
		{
			foreach(DOTFAX_COMMUNICATOR_PORT port in linked_list)
			{
				if(port.direct_port.direct_session == direct_session)
					return port;
			}
			return null;		
		}
		/// <summary>
		/// Shared body of the three per-backend receive callbacks. It claims a port for an incoming
		/// session and asks the application, through start_receive_callback, whether to accept the
		/// session. On success it hands the backend the port's callbacks through the out
		/// parameters. A false return, with all out values null, means the call is not taken:
		/// receiving is disabled, no port is free, or the application declined.
		/// </summary>
		private static bool start_receive_port_callback(DOTFAX_COMMUNICATOR_LINKED_LISTS linked_lists, DOTFAX_SESSION session,
					out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback)
		{
			DOTFAX_COMMUNICATOR_PORT port = null;

			lock(typeof(DOTFAX_COMMUNICATOR))
			{
				status_changed_callback = null;
				process_callback = null;
				debug_callback = null;
				if(start_receive_callback == null)
					return false;
				// The direct layer has already bound the session to its own port, so the matching
				// communicator port must be found. Other backends can take any free
				// receive-capable port.
				if(linked_lists == direct_linked_lists)
				{
					if((port = get_port_for_direct_session(linked_lists.receive_only_capable_free_list, session)) == null)
						if((port = get_port_for_direct_session(linked_lists.send_and_receive_capable_free_list, session)) == null)
						{
							return false;
						}
				}
				else
				{
					LinkedListNode<DOTFAX_COMMUNICATOR_PORT> node;

					if((node = linked_lists.receive_only_capable_free_list.First) == null)
						if((node = linked_lists.send_and_receive_capable_free_list.First) == null)
							return false;
					port = node.Value;
				}
				lock(port)
				{
					port.capable_free_list.Remove(port.capable_free_list_node); 
					// A send-and-receive port in use for receiving can no longer send, so the
					// available send count drops with it.
					if((port.mode & DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT) != 0)
						available_send_port_count--;
					port.mode |= DOTFAX_COMMUNICATOR_PORT_MODE.RECEIVING;
					port.session = session;
				}
			}
			// The application callback runs outside the type lock and fills the port's fields
			// directly through out arguments.
			port.dotfax_port = session.port;
			if(start_receive_callback(port, out port.app_object, out port.accept_receive,
				out port.status_changed_callback, out port.fax_done_callback,
				out port.debug_callback, out port.start_receive_page_callback, out port.write_receive_page_image_callback) == false) 
			{
				// Declined: the port is cleared, RECEIVING is dropped, and the port goes back on
				// its free list with its send count restored. That happens only if the node is not
				// already in a list, which stops a port from being inserted or counted twice.
				port.session = null;
				port.dotfax_port = null;
				lock(typeof(DOTFAX_COMMUNICATOR))
				{
					lock(port)
					{
						port.mode &= ~DOTFAX_COMMUNICATOR_PORT_MODE.RECEIVING;
						if(port.capable_free_list_node.List == null)	// we may have been inserted as a result of a callback during the start_receive_callback call
						{
							port.insert_in_capable_list();
							if((port.mode & DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT) != 0)
								available_send_port_count++;
						}
					}
				}
				return false;
			}
			port.start_receive(session, out status_changed_callback, out process_callback, out debug_callback);
			return true;
		}

		/// <summary>
		/// The three wrappers below bind the shared receive logic to one backend's lists, so each
		/// backend's callback only claims its own ports.
		/// </summary>
		private static bool direct_start_receive_port_callback_func(DOTFAX_SESSION session,
					out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback)
		{
			return start_receive_port_callback(direct_linked_lists, session, out status_changed_callback, out process_callback, out debug_callback);
		}

		private static bool porta_fax_start_receive_port_callback_func(DOTFAX_SESSION session,
					out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback)
		{
			return start_receive_port_callback(porta_fax_linked_lists, session, out status_changed_callback, out process_callback, out debug_callback);
		}

		private static bool net_client_start_receive_port_callback_func(DOTFAX_SESSION session,
					out DOTFAX_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_PROCESS_CALLBACK process_callback, out DOTFAX_DEBUG_CALLBACK debug_callback)
		{
			return start_receive_port_callback(net_linked_lists, session, out status_changed_callback, out process_callback, out debug_callback);
		}

		/// <summary>
		/// Installs or, with nulls, removes the application's receive and send-available callbacks,
		/// and points each loaded backend's receive hook at its wrapper. The network client is also
		/// told whether to accept calls. If any send port is free, the new send callback fires at
		/// once. uninit calls this with nulls to stop new receives before unloading.
		/// </summary>
		public static void set_send_receive_ready(DOTFAX_COMMUNICATOR_START_RECEIVE_CALLBACK start_receive_callback, DOTFAX_COMMUNICATOR_AVAILABLE_SEND_PORTS_CALLBACK available_send_ports_callback)
		{
			DOTFAX_COMMUNICATOR.start_receive_callback = start_receive_callback;
			DOTFAX_COMMUNICATOR.available_send_ports_callback = available_send_ports_callback;
			if(direct != null)
				direct.start_receive_port_callback = (start_receive_callback != null) ? new DOTFAX_START_RECEIVE_PORT_CALLBACK(direct_start_receive_port_callback_func) : null;
			if(dotfax_porta_fax != null)
				dotfax_porta_fax.start_receive_port_callback = (start_receive_callback != null) ? new DOTFAX_START_RECEIVE_PORT_CALLBACK(porta_fax_start_receive_port_callback_func) : null;
			if(net_client != null)
			{
				net_client.set_start_receive_port_callback((start_receive_callback != null) ? new DOTFAX_START_RECEIVE_PORT_CALLBACK(net_client_start_receive_port_callback_func) : null);
				net_client.set_receive_state(start_receive_callback != null);
			}
			if(available_send_port_count > 0)
				if(available_send_ports_callback != null)
					available_send_ports_callback();
		}

		/// <summary>
		/// Receives text from a driver's init_overlay and passes only the message string to
		/// init_output_callback. The message type and wparam are dropped.
		/// </summary>
		private unsafe static void init_overlay_display_proc_unmanaged(IntPtr app_void_ptr, UInt32 message_type, [MarshalAs(UnmanagedType.LPStr)] String message_str, UInt32 wparam)
		{
			init_output_callback(message_str);
		}

		private static void dotfax_direct_init_output_callback(String str)
		{
			init_output_callback(str);
		}

		/// <summary>
		/// Appends the port to port_list, gives it its 1-based position as its channel number, and
		/// files it under its mode. For example, FAX_OUT alone goes to the send-only list and
		/// FAX_IN|FAX_OUT to the send-and-receive list. A mode with neither bit throws, which fails
		/// the whole load.
		/// </summary>
		private static void add_port_to_lists(DOTFAX_COMMUNICATOR_PORT port, DOTFAX_COMMUNICATOR_LINKED_LISTS linked_lists)
		{
			port_list.AddLast(port);
			port.channel_number = port_list.Count;

			port.capable_free_list_node = new LinkedListNode<DOTFAX_COMMUNICATOR_PORT>(port);
			if((port.mode & (DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT)) == 0)
				FB_EXCEPTION.throw_fb_exception("Cant have a port that is not set for send or receive");
			else if((port.mode & (DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT)) == (DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT))
				port.capable_free_list = linked_lists.send_and_receive_capable_free_list;
			else if((port.mode & (DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT)) == DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT)
				port.capable_free_list = linked_lists.send_only_capable_free_list;
			else if((port.mode & (DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT)) == DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN)
				port.capable_free_list = linked_lists.receive_only_capable_free_list;
			port.capable_free_list.AddLast(port.capable_free_list_node);
		}

		/// <summary>
		/// Names ports with a zero-padded four-digit number, so port 7 becomes PF_0007.
		/// </summary>
		private static DOTFAX_COMMUNICATOR_PORT create_porta_fax_port(DOTFAX_COMMUNICATOR_PORT_MODE mode, int port_number)
		{
			String port_name = String.Format("PF_{0:D4}", port_number);
			DOTFAX_COMMUNICATOR_PORT port = new DOTFAX_COMMUNICATOR_PORT();

			port.open(mode, null, DOTFAX_COMMUNICATOR.dotfax_porta_fax, "PORTA_FAX", port_name);
			return port;
		}

		/// <summary>
		/// Network ports are named the same way, for example NET_PORT_0012, with no direct port and
		/// no PORTA_FAX object.
		/// </summary>
		private static DOTFAX_COMMUNICATOR_PORT create_net_port(DOTFAX_COMMUNICATOR_PORT_MODE mode, int port_number)
		{
			String port_name = String.Format("NET_PORT_{0:D4}", port_number);
			DOTFAX_COMMUNICATOR_PORT port = new DOTFAX_COMMUNICATOR_PORT();

			port.open(mode, null, null, "IPFS", port_name);
			return port;
		}
		/// <summary>
		/// Does nothing unless use_net_client is set and net_settings is present. Numbering runs
		/// across the three groups: with 2 send, 1 send-and-receive and 3 receive ports, the
		/// numbers are 1-2, 3 and 4-6, and open receives 4 as the count of receive-capable ports.
		/// </summary>
		private static void init_net_client()
		{
			DOTFAX_COMMUNICATOR_NET_SETTINGS net_settings;
			int i;

			if((DOTFAX_COMMUNICATOR.settings.use_net_client == false) || ((net_settings = DOTFAX_COMMUNICATOR.settings.net_settings) == null))
				return;
			net_client = new DOTFAX_NET_COMMUNICATOR();
			net_client.open(net_settings.receive_port_count + net_settings.send_and_receive_port_count, ipfs_cfg_node);
			for(i = 1; i <= net_settings.send_port_count; i++)
				add_port_to_lists(create_net_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT, i), net_linked_lists);
			for(i = 1; i <= net_settings.send_and_receive_port_count; i++)
				add_port_to_lists(create_net_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN, net_settings.send_port_count + i), net_linked_lists);
			for(i = 1; i <= net_settings.receive_port_count; i++)
				add_port_to_lists(create_net_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN, net_settings.send_port_count +net_settings.send_and_receive_port_count + i), net_linked_lists);
		}

		private static void copy_list(LinkedList<DOTFAX_COMMUNICATOR_PORT> list_to_copy)
		{
			foreach(DOTFAX_COMMUNICATOR_PORT port in list_to_copy)
				port_list.AddLast(port);
		}

		/// <summary>
		/// Rebuilds port_list in the same backend and capability order that start_send searches,
		/// followed by the receive-only ports, then reports success. A port taken off its free list
		/// before this point would be left out of the new list. Channel numbers keep the load
		/// order, in which network ports come first, then PORTA_FAX ports, then direct ports.
		/// </summary>
		private static void init_success()
		{
			port_list = new LinkedList<DOTFAX_COMMUNICATOR_PORT>();

			copy_list(porta_fax_linked_lists.send_only_capable_free_list);
			copy_list(direct_linked_lists.send_only_capable_free_list);
			copy_list(net_linked_lists.send_only_capable_free_list);
			copy_list(porta_fax_linked_lists.send_and_receive_capable_free_list);
			copy_list(direct_linked_lists.send_and_receive_capable_free_list);
			copy_list(net_linked_lists.send_and_receive_capable_free_list);
			copy_list(porta_fax_linked_lists.receive_only_capable_free_list);
			copy_list(direct_linked_lists.receive_only_capable_free_list);
			copy_list(net_linked_lists.receive_only_capable_free_list);

			init_done_callback(null);
		}

		/// <summary>
		/// Releases what a load opened, also when the load failed part way (no direct layer yet).
		/// </summary>
		private unsafe static void release_loaded()
		{
			DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK init_overlay_display_proc_unmanaged_callback = init_overlay_display_proc_unmanaged;

			// Only this step runs before the backends are torn down. Errors from it or later steps
			// go to the caller, while errors from closing the network client are ignored.
			foreach(DOTFAX_COMMUNICATOR_PORT port in port_list)
				port.close();
			if(net_client != null)
			{
				try
				{
					net_client.close();
				}
				catch
				{
				}
				net_client = null;
			}

			// Driver teardown runs only when drivers were listed. The direct layer is
			// uninitialised before its drivers are unloaded.
			if((driver_list != null) && (driver_list.Count > 0))
			{
				if(direct != null)
				{
					direct.uninit_dotfax_direct();
					direct = null;
				}

				foreach(DOTFAX_COMMUNICATOR_DRIVER driver in driver_list)
					driver.uninit(init_overlay_display_proc_unmanaged_callback);
			}
			driver_list = null;
			if(dotfax_porta_fax != null)
			{
				dotfax_porta_fax.uninit();
				dotfax_porta_fax = null;
			}
		}

		/// <summary>
		/// Unload worker started by uninit. running is cleared on both paths before the done
		/// callback runs, so init may be called again from within that callback.
		/// </summary>
		private unsafe static void unload_client_thread_proc()
		{
			try
			{
				release_loaded();
				running = false;
				init_done_callback(null);
			} 
			catch(Exception e)
			{
				running = false;
				FB_ERROR err = DOTFAX.get_fb_error_from_exception(e);
				init_done_callback(err);
			}

		}

		private static void global_debug_callback_func(DOTFAX_SESSION session, String debug_str)
		{
			global_debug_callback(debug_str);
		}

		/// <summary>
		/// Load worker started by init. It builds the filters, then the network ports, the
		/// PORTA_FAX ports and the direct driver ports in that order, and finishes with
		/// init_success. Any exception ends in one init_done_callback carrying the error.
		/// </summary>
		private unsafe static void load_client_thread_proc()
		{
			try
			{
				DOTFAX.filters = new DOTFAX_FILTERS(settings.send_phone_number_filter_str, settings.send_caller_id_filter_str,
													settings.receive_phone_number_filter_str, settings.receive_caller_id_filter_str);
				init_net_client();

				// PORTA_FAX loads only when it is enabled and both its config and init params are
				// given. Its ports are then numbered send, then send-and-receive, then receive,
				// continuing across the groups.
				if(settings.use_porta_fax == true && settings.porta_fax_config != null && porta_fax_init_params != null)
				{
					dotfax_porta_fax = new DOTFAX_PORTA_FAX();

					dotfax_porta_fax.init(settings.porta_fax_config, porta_fax_init_params, 
						(global_debug_callback != null) ? new DOTFAX_DEBUG_CALLBACK(global_debug_callback_func) : null, settings.use_diversion_as_dnis,
						settings.use_to_as_dnis, settings.firewall_name);

					int count = (int) settings.porta_fax_config.config_unmanaged.send_device_count;
					for(int i = 1; i <= count; i++)
						add_port_to_lists(create_porta_fax_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT, i), porta_fax_linked_lists);
					count = (int) settings.porta_fax_config.config_unmanaged.send_and_receive_device_count;
					for(int i = 1; i <= count; i++)
						add_port_to_lists(create_porta_fax_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN | DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT, ((int) settings.porta_fax_config.config_unmanaged.send_device_count + i)), porta_fax_linked_lists);
					count = (int) settings.porta_fax_config.config_unmanaged.receive_device_count;
					for(int i = 1; i <= count; i++)
						add_port_to_lists(create_porta_fax_port(DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN, ((int) (settings.porta_fax_config.config_unmanaged.send_device_count + settings.porta_fax_config.config_unmanaged.send_and_receive_device_count) + i)), porta_fax_linked_lists);
				}

				if(driver_names_to_load != null && driver_names_to_load.Length > 0)
				{
					DOTFAX_COMMUNICATOR_INTEROP.INIT_OVERLAY_DISPLAY_PROC_UNMANAGED_CALLBACK init_overlay_display_proc_unmanaged_callback = init_overlay_display_proc_unmanaged;

					driver_list = new List<DOTFAX_COMMUNICATOR_DRIVER>();
					foreach(String driver_name in driver_names_to_load)
					{
						DOTFAX_COMMUNICATOR_DRIVER driver = new DOTFAX_COMMUNICATOR_DRIVER(driver_name);

						// The driver joins the list before init, so release_loaded can free a DLL
						// whose init_overlay failed or threw.
						driver_list.Add(driver);
						driver.init(init_overlay_display_proc_unmanaged_callback);
						// A nonzero low byte from init_overlay is turned into an FB_ERROR carrying
						// the full return value, which stops the load.
						if((driver.init_overlay_return_value & 0xFF) != 0)
							FB_EXCEPTION.throw_fb_exception(new FB_ERROR(driver.init_overlay_return_value));
					}
					DOTFAX_COMMUNICATOR.direct = new DOTFAX_DIRECT();
					direct.init_dotfax_direct(dotfax_direct_init_output_callback, driver_names_to_load);

					foreach(DOTFAX_DIRECT_PORT direct_port in direct.ports)
					{

						// The port mode comes from the device's SEND_ALLOWED and RECEIVE_ALLOWED
						// bits. A device with neither bit makes add_port_to_lists throw.
						DOTFAX_COMMUNICATOR_PORT_MODE port_mode = 0;
						if((direct_port.port.device.fax_device.mode & FAX_DEVICE_MODE_IN_OUT.SEND_ALLOWED) != 0)
							port_mode |= DOTFAX_COMMUNICATOR_PORT_MODE.FAX_OUT;
						if((direct_port.port.device.fax_device.mode & FAX_DEVICE_MODE_IN_OUT.RECEIVE_ALLOWED) != 0)
							port_mode |= DOTFAX_COMMUNICATOR_PORT_MODE.FAX_IN;

						DOTFAX_COMMUNICATOR_PORT port = new DOTFAX_COMMUNICATOR_PORT();
						port.open(port_mode, direct_port, null, direct_port.port.device.driver_name, direct_port.port.device.fax_device.fax_device_name);
						add_port_to_lists(port, direct_linked_lists);
					}
				}

				init_success();
			} 
			catch(Exception e)
			{
				FB_ERROR err = DOTFAX.get_fb_error_from_exception(e);
				// The direct port threads end only once they see doing_uninit; the next init clears it.
				DOTFAX.doing_uninit = true;
				// Errors during cleanup are swallowed so that the original load error is the one
				// reported.
				try
				{
					release_loaded();
				}
				catch
				{
				}
				running = false;
				init_done_callback(err);
			}
		}
		/// <summary>
		/// Starts an unload on a new thread and returns. The result arrives once through
		/// uninit_done_callback, at once with null if nothing is running. The new output and done
		/// callbacks replace the init ones, so driver messages sent during unload go to the uninit
		/// caller.
		/// </summary>
		public static void uninit(DOTFAX_COMMUNICATOR_INIT_OUTPUT_CALLBACK uninit_output_callback, DOTFAX_COMMUNICATOR_INIT_DONE_CALLBACK uninit_done_callback)
		{
			try
			{
				if(running == false)
				{
					uninit_done_callback(null);
					return;
				}
				DOTFAX_COMMUNICATOR.init_output_callback = uninit_output_callback;
				DOTFAX_COMMUNICATOR.init_done_callback = uninit_done_callback;
				DOTFAX.doing_uninit = true;

				set_send_receive_ready(null, null);
				new System.Threading.Thread(new System.Threading.ThreadStart(DOTFAX_COMMUNICATOR.unload_client_thread_proc)).Start();
			}
			catch(Exception e)
			{
				FB_ERROR err = DOTFAX.get_fb_error_from_exception(e);
				running = false;
				uninit_done_callback(err);
			}

		}
		/// <summary>
		/// Throws if already running. Otherwise it records the settings and callbacks, resets the
		/// port lists and send count, and starts the load on a new thread. The outcome is reported
		/// later, once, through init_done_callback. The catch here covers only failures before the
		/// thread starts.
		/// </summary>
		public static void init(DOTFAX_COMMUNICATOR_INIT_OUTPUT_CALLBACK init_output_callback,
				DOTFAX_COMMUNICATOR_INIT_DONE_CALLBACK init_done_callback,
				DOTFAX_COMMUNICATOR_SETTINGS settings, PORTA_FAX_INIT_PARAMS porta_fax_init_params,
			    DOTFAX_COMMUNICATOR_GLOBAL_DEBUG_CALLBACK global_debug_callback, XmlNode ipfs_cfg_node)
		{

			if(running != false)
				throw new Exception("Dotfax Communicator already running");

			running = true;
			DOTFAX_COMMUNICATOR.init_output_callback = init_output_callback;
			DOTFAX_COMMUNICATOR.init_done_callback = init_done_callback;
			DOTFAX_COMMUNICATOR.settings = settings;
			DOTFAX_COMMUNICATOR.ipfs_cfg_node = ipfs_cfg_node;
			DOTFAX_COMMUNICATOR.porta_fax_init_params = porta_fax_init_params;
			DOTFAX_COMMUNICATOR.global_debug_callback = global_debug_callback;
			DOTFAX.doing_uninit = false;

			// Direct drivers are loaded only when load_and_use_direct_drivers is set. Otherwise
			// the driver list is ignored even if it is filled in.
			if(settings.load_and_use_direct_drivers)
				driver_names_to_load = settings.driver_names_to_load;
			else
				driver_names_to_load = null;
			try
			{
				port_list = new LinkedList<DOTFAX_COMMUNICATOR_PORT>();
				direct_linked_lists = new DOTFAX_COMMUNICATOR_LINKED_LISTS();
				net_linked_lists = new DOTFAX_COMMUNICATOR_LINKED_LISTS();
				porta_fax_linked_lists = new DOTFAX_COMMUNICATOR_LINKED_LISTS();

				available_send_port_count = 0;

				new System.Threading.Thread(new System.Threading.ThreadStart(load_client_thread_proc)).Start();
			}
			catch(Exception e)
			{
				FB_ERROR err = DOTFAX.get_fb_error_from_exception(e);
				running = false;
				init_done_callback(err);
			}
		}
	}
}
