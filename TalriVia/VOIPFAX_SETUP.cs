using System;
using System.Collections.Generic;
using System.IO;

namespace TalriVia
{
	/// <summary>
	/// The device browse behind the setup pages: the VoIP gateways that announce themselves on the
	/// network and, where AudioCodes gateways are supported, the AudioCodes services in ac_browse
	/// (board list, SNMP, BOOTP and TFTP). Paths, communities and flags come from
	/// VoIPFaxSetupLib.vfs.
	/// </summary>
	public static class VOIPFAX_SETUP
	{
		[Flags]
		public enum SUPPORT
		{
			AudioCodes = 1,
			AC402_FXS_BOARD = 2,
			PlusServers = 4
		}

		/// <summary>
		/// The edition: its product keys are the desktop and server ones (Program.validate_key).
		/// </summary>
		public static SUPPORT support = SUPPORT.PlusServers;

		/// <summary>Set while browsing with AudioCodes support, else null.</summary>
		public static AC_BROWSE ac_browse = null;
		public static DateTime start_scan_time = DateTime.Now;

		static AUDIOCODES browse = null;
		static List<VOIPFAX_DEVICE> detected_devices = new List<VOIPFAX_DEVICE>();
		static bool devices_changed;

		/// <returns>The edition, with AudioCodes support when the program names the AudioCodes
		/// board types it sets up.</returns>
		public static SUPPORT get_support()
		{
			SUPPORT s = support;
			if (VoIPFaxSetupLib.vfs.audiocodes_board_types != null)
				s |= SUPPORT.AudioCodes;
			return s;
		}

		/// <returns>True if the board is of one of the AudioCodes board types the program names.</returns>
		public static bool ac_allowed_type(AUDIOCODES_BOARD_INFO board_info)
		{
			string[] board_types = VoIPFaxSetupLib.vfs.audiocodes_board_types;
			if (board_info == null || board_types == null)
				return false;
			foreach (string board_type in board_types)
				if (String.Compare(board_type.Trim(), board_info.board_type.ToString(), true) == 0)
					return true;
			return false;
		}

		/// <summary>
		/// Starts the browse unless it runs already; on failure the error is shown and false
		/// returned.
		/// </summary>
		public static bool start_voipfax_browse()
		{
			if (browse != null)
				return true;
			try
			{
				if ((get_support() & SUPPORT.AudioCodes) != 0)
					browse = ac_browse = new AC_BROWSE();
				else
				{
					browse = new AUDIOCODES();
					browse.do_tftp_server = false;
				}
				// BOOTP is opened only while a page assigns addresses or loads a gateway.
				browse.do_bootp = browse.do_syslog = false;
				if (!String.IsNullOrEmpty(VoIPFaxSetupLib.vfs.device_browse_flags))
					browse.browse_flags = VoIPFaxSetupLib.vfs.device_browse_flags;
				start_scan_time = DateTime.Now;
				if (ac_browse != null)
					browse.open(ac_browse.tftp_message, found_browse_board, null, ac_browse.found_bootp_board, ac_browse.bypass_dhcp, null);
				else
					browse.open(null, found_browse_board, null, null, null, null);
			}
			catch (Exception e)
			{
				browse = ac_browse = null;
				VoIPFaxSetupLib.vfs.show_error(e.Message);
				return false;
			}
			return true;
		}

		public static void stop_voipfax_browse()
		{
			if (browse != null)
			{
				browse.close();
				browse = ac_browse = null;
			}
		}

		/// <summary>
		/// Browses again, so gateways that were reset or given an address are seen anew.
		/// </summary>
		/// <param name="clear_devices">Forget the gateways found so far and count the browse seconds from now</param>
		public static void restart_voipfax_browse(bool clear_devices)
		{
			stop_voipfax_browse();
			if (clear_devices)
				lock (detected_devices)
				{
					detected_devices.Clear();
					devices_changed = true;
				}
			start_voipfax_browse();
		}

		/// <returns>True once after the list of detected devices changed.</returns>
		public static bool new_devices_detected()
		{
			lock (detected_devices)
			{
				bool changed = devices_changed;
				devices_changed = false;
				return changed;
			}
		}

		public static VOIPFAX_DEVICE[] get_detected_devices()
		{
			lock (detected_devices)
				return detected_devices.ToArray();
		}

		/// <summary>
		/// A device announced itself: it is listed, or its entry takes the newer details and is
		/// marked updated_info.
		/// </summary>
		static void found_browse_board(AUDIOCODES_BOARD board)
		{
			AUDIOCODES_BROWSE_BOARD browse_board = board.browse_board;
			lock (detected_devices)
			{
				VOIPFAX_DEVICE device = detected_devices.Find(d => d.IPAddress == browse_board.IPAddress);
				if (device == null)
					detected_devices.Add(device = new VOIPFAX_DEVICE());
				else if (device.DeviceID == browse_board.DeviceID && device.Capabilities == browse_board.Capabilities &&
					device.Platform == browse_board.Platform && device.Version == browse_board.Version &&
					device.SerialNumber == browse_board.SerialNumber)
					return;
				else
					device.updated_info = true;
				device.DeviceID = browse_board.DeviceID;
				device.Capabilities = browse_board.Capabilities;
				device.IPAddress = browse_board.IPAddress;
				device.Platform = browse_board.Platform;
				device.Version = browse_board.Version;
				device.SerialNumber = browse_board.SerialNumber;
				devices_changed = true;
			}
		}

		/// <summary>
		/// The AudioCodes services of the setup: gateways read and set over SNMP, addresses given
		/// and files loaded on a gateway's reset by BOOTP and TFTP from vfs.audiocodes_path, where
		/// the firmware ("&lt;board type&gt;-&lt;version&gt;.cmp") and configuration
		/// ("&lt;board type&gt;.ini") files of each board type lie.
		/// </summary>
		public class AC_BROWSE : AUDIOCODES
		{
			public const string FIRMWARE_EXTENSION = ".cmp";

			public class FIRMWARE_FILE
			{
				public string version;
				public string filename;
			}

			public class INI_FILE
			{
				public string path_and_filename;
				public string filename;
			}

			public bool current_tftp_is_firmware;
			public uint current_tftp_percent;
			long tftp_file_size;

			AUDIOCODES_BOARD bootp_board_settings = null;
			List<AUDIOCODES_BOARD> bootp_device_list = new List<AUDIOCODES_BOARD>();

			public AC_BROWSE()
			{
				firmware_and_config_dir = VoIPFaxSetupLib.vfs.audiocodes_path;
				if (!String.IsNullOrEmpty(VoIPFaxSetupLib.vfs.snmp_ro_community))
					snmp_ro_community = VoIPFaxSetupLib.vfs.snmp_ro_community;
				if (!String.IsNullOrEmpty(VoIPFaxSetupLib.vfs.snmp_rw_community))
					snmp_rw_community = VoIPFaxSetupLib.vfs.snmp_rw_community;
			}

			public AUDIOCODES_BOARD get_ac_board(string ip_addr_str)
			{
				lock (this)
					return audiocodes_board_list.Find(b => b.ip_addr_str == ip_addr_str);
			}

			public void update_board_info_asynch(AUDIOCODES_BOARD board, bool ignore_socket_errors)
			{
				board.update_board_info_asynch(ignore_socket_errors);
			}

			/// <returns>Null while the read runs, then its result (error_number 0 on success).</returns>
			public FB_ERROR get_asynch_update_status(AUDIOCODES_BOARD board)
			{
				return board.get_asynch_update_status();
			}

			/// <summary>
			/// The address settings given to the gateways that ask by BOOTP; null leaves them to
			/// the network's DHCP server.
			/// </summary>
			public void set_bootp_board_settings(AUDIOCODES_BOARD settings)
			{
				lock (this)
					bootp_board_settings = settings;
			}

			/// <returns>The gateways that asked by BOOTP or DHCP with an address, one per MAC address.</returns>
			public AUDIOCODES_BOARD[] get_bootp_device_list()
			{
				lock (this)
					return bootp_device_list.ToArray();
			}

			public void clear_bootp_device_list()
			{
				lock (this)
					bootp_device_list.Clear();
			}

			internal void found_bootp_board(AUDIOCODES_BOARD board)
			{
				lock (this)
				{
					if (bootp_board_settings != null)
					{
						board.ip_addr = bootp_board_settings.ip_addr;
						board.subnet_addr = bootp_board_settings.subnet_addr;
						board.gateway_addr = bootp_board_settings.gateway_addr;
						board.primary_dns_addr = bootp_board_settings.primary_dns_addr;
					}
					if (board.ip_addr == 0)
						return;
					AUDIOCODES_BOARD listed = bootp_device_list.Find(b => b.mac_addr_str == board.mac_addr_str);
					if (listed == null)
						bootp_device_list.Add(board);
					else
						listed.ip_addr = board.ip_addr;
				}
			}

			/// <summary>
			/// A DHCP request is answered here, not by the network's DHCP server, when an address
			/// is being assigned or the gateway is to be loaded.
			/// </summary>
			internal bool bypass_dhcp(AUDIOCODES_BOARD board)
			{
				lock (this)
					return bootp_board_settings != null || do_bootp_download && audiocodes_board_list.Contains(board);
			}

			internal void tftp_message(AUDIOCODES_BOARD board, acTTFTPEventMsgType event_msg_type, IntPtr event_info_ptr, object event_info_object)
			{
				lock (this)
				{
					switch (event_msg_type)
					{
						case acTTFTPEventMsgType.TFTP_MSG_REQUEST:
							string filename = ((acTTFTPRequestReport)event_info_object).cpFilename;
							current_tftp_percent = 0;
							if (current_tftp_is_firmware = filename.EndsWith(FIRMWARE_EXTENSION, StringComparison.OrdinalIgnoreCase))
								tftp_file_size = new FileInfo(Path.Combine(firmware_and_config_dir, filename)).Length;
							break;
						case acTTFTPEventMsgType.TFTP_MSG_PROGRESS:
							// Each packet carries 512 bytes of the file.
							if (current_tftp_is_firmware && tftp_file_size > 0)
								current_tftp_percent = (uint)Math.Min(100, ((acTTFTPProgress)event_info_object).PacketsTransmitted * 512L * 100 / tftp_file_size);
							break;
						default:
							current_tftp_is_firmware = false;
							break;
					}
				}
			}

			/// <summary>
			/// Loads the board's firmware_file_name and ini_file_name on its next BOOTP request.
			/// </summary>
			public void board_download_on_bootp(AUDIOCODES_BOARD board)
			{
				do_bootp_download = true;
				AUDIOCODES_BOARD listed = add_audiocodes_board_to_list(board);
				// A board listed already at this address is the one BOOTP finds by MAC address.
				if (listed != null && listed != board)
				{
					listed.firmware_file_name = board.firmware_file_name;
					listed.ini_file_name = board.ini_file_name;
				}
			}

			/// <summary>
			/// Resets the board to ask for BOOTP, which loads its files; new firmware is burnt to
			/// flash.
			/// </summary>
			/// <returns>Null once the board took the reset</returns>
			public FB_ERROR board_reset_and_download(AUDIOCODES_BOARD board, bool firmware)
			{
				lock (this)
					current_tftp_is_firmware = false;
				do_bootp_download_burn_firmware = firmware;
				board_download_on_bootp(board);
				return board.reset(AUDIOCODES_BOARD.ResetType.ResetLoadBootp);
			}

			/// <summary>
			/// Sets the custom value (sysLocation; null clears it) and saves it to flash.
			/// </summary>
			/// <param name="read_board_first">Read the board first, as one only known by its address</param>
			/// <returns>Null once stored</returns>
			public FB_ERROR store_custom_value(AUDIOCODES_BOARD board, string custom_value, bool read_board_first)
			{
				FB_ERROR fb_error;
				if (read_board_first && (fb_error = board.update_board_info(false)).error_number != 0)
					return fb_error;
				if ((fb_error = board.set_custom_value(custom_value == null ? String.Empty : custom_value)) == null)
					fb_error = board.save_config_to_flash();
				return fb_error;
			}

			/// <returns>The newest firmware file for the board type, or null.</returns>
			public FIRMWARE_FILE get_firmware_file(acTBoardType board_type)
			{
				FIRMWARE_FILE firmware_file = null;
				string prefix = board_type.ToString() + "-";
				if (Directory.Exists(firmware_and_config_dir))
					foreach (string path in Directory.GetFiles(firmware_and_config_dir, prefix + "*" + FIRMWARE_EXTENSION))
					{
						string version = Path.GetFileNameWithoutExtension(path).Substring(prefix.Length);
						if (firmware_file == null || ACUserControl.compare_versions(version, firmware_file.version) > 0)
						{
							firmware_file = new FIRMWARE_FILE();
							firmware_file.version = version;
							firmware_file.filename = Path.GetFileName(path);
						}
					}
				return firmware_file;
			}

			/// <returns>The configuration file for the board's type, or null.</returns>
			public INI_FILE get_ini_file(AUDIOCODES_BOARD_INFO board_info)
			{
				INI_FILE ini_file = new INI_FILE();
				ini_file.filename = board_info.board_type.ToString() + ".ini";
				ini_file.path_and_filename = Path.Combine(firmware_and_config_dir, ini_file.filename);
				return File.Exists(ini_file.path_and_filename) ? ini_file : null;
			}
		}
	}
}
