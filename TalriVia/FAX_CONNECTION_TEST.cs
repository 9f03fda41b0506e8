/*
 * Runs one test fax send through a SIP-configured fax driver and reports its progress as a
 * forward-moving STATE value. The constructor builds driver settings from PARAMS with a single
 * send device, loads the tone clips and starts driver initialization; the init-done callback then
 * sets InitializingDone or InitializingFailed. start_send registers for port availability, and the
 * nested SEND_FAX dials, feeds pages from an embedded TIFF, optionally records call audio and
 * advances the state from driver status callbacks. State, errors and the final XML are shared
 * between callbacks and callers under lock(this), and the log has its own lock. close
 * uninitializes the driver and can pump UI messages until that finishes.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Threading;
using System.Reflection;

namespace TalriVia
{
	public class FAX_CONNECTION_TEST : IDisposable
	{
		/// <summary>
		/// Shared between callers and driver callbacks; write_log and get_log lock on this builder
		/// itself.
		/// </summary>
		public StringBuilder log;
		/// <summary>
		/// Holds the first error from initialization or uninitialization, or the ABORTED error
		/// recorded when abort runs before any sender exists; get_state reports it ahead of the
		/// send error.
		/// </summary>
		private FB_ERROR driver_fb_err;

		private PARAMS parms;
		/// <summary>
		/// The member order matters: wait_for_state compares with &gt;= and the status callback
		/// with &lt;, so the state can only be advanced forward through this sequence.
		/// </summary>
		public enum STATE
		{
			Initializing,
			InitializingDone,
			InitializingFailed,
			Calling,
			Answering,
			Faxing,
			Disconnecting,
			Disconnected,
			Uninitializing,
			UninitializingDone
		}
		/// <summary>
		/// Starts as Initializing, the enum's zero value, so the init-done callback can tell
		/// initialization from uninitialization.
		/// </summary>
		private STATE state;
		private bool _abort;

		private SEND_FAX sf;
		public DOTFAX_COMMUNICATOR_PORT send_port_used;
		private FB_ERROR send_final_fb_err;
		public DOTFAX_PORT send_dotfax_port;
		public string send_final_xml;

		/// <summary>
		/// Makes the uninitialization in close run at most once, even when both close and Dispose
		/// are called.
		/// </summary>
		private bool _closed;

		public class PARAMS
		{
			public delegate int PROPERTIES_DIALOG(IWin32Window window, PARAMS parms);
			public PROPERTIES_DIALOG properties_dialog;

			public delegate int UPLOAD_DIALOG(IWin32Window window, PARAMS parms, string[] upload_files);
			public UPLOAD_DIALOG upload_dialog;

			public bool sip_remote_ip_address_is_proxy;
			public string dial_number;
			public string local_csid;
			public string sip_remote_ip_address;
			public string sip_from_domain;
			public string sip_phone_number;
			public string local_ip_address;
			public int sip_port_number;
			public string user_name_str;
			public string password_str;
			public string sip_registrar;
			public string sip_registrar_password;
			public string sip_registrar_user_name;
			public string sip_registrar_aor;
			public string sip_remote_serial_number;
			public string audio_output_path;
			public string log_path;

			/// <summary>
			/// Lets a SIP settings control read and write PARAMS directly; sip_remote_ip_address
			/// and sip_proxy are two views of one address field, with the is_proxy flag choosing
			/// which view shows it.
			/// </summary>
			public class PARAMS_SIP_STORAGE_2 : SIPUserControl.SIP_STORAGE_2
			{
				public PARAMS parms;

				public PARAMS_SIP_STORAGE_2(PARAMS parms)
				{
					this.parms = parms;
				}

				public override int sip_port_number
				{
					get { return parms.sip_port_number; }
					set { parms.sip_port_number = value; }
				}

				public override string sip_from_domain
				{
					get { return parms.sip_from_domain; }
					set { parms.sip_from_domain = value; }
				}

				public override string sip_phone_number
				{
					get { return parms.sip_phone_number; }
					set { parms.sip_phone_number = value; }
				}

				public override string sip_remote_ip_address
				{
					get
					{
						// Returns empty while the address is flagged as a proxy, so a given
						// address appears in only one of the two views.
						return parms.sip_remote_ip_address_is_proxy ?
							String.Empty : parms.sip_remote_ip_address;
					}
					set
					{
						if (!String.IsNullOrEmpty(value))
						{
							parms.sip_remote_ip_address = value;
							parms.sip_remote_ip_address_is_proxy = false;
						}
					}
				}

				public override string sip_remote_serial_number
				{
					get { return parms.sip_remote_serial_number; }
					set { parms.sip_remote_serial_number = value; }
				}

				public override string local_ip_address
				{
					get { return parms.local_ip_address; }
					set { parms.local_ip_address = value; }
				}

				public override string sip_proxy
				{
					get
					{
						return parms.sip_remote_ip_address_is_proxy ?
							parms.sip_remote_ip_address : String.Empty;
					}
					set
					{
						if (!String.IsNullOrEmpty(value))
						{
							parms.sip_remote_ip_address = value;
							parms.sip_remote_ip_address_is_proxy = true;
						}
					}
				}

				public override string sip_proxy_user_name
				{
					get { return parms.user_name_str; }
					set { parms.user_name_str = value; }
				}

				public override string sip_proxy_password
				{
					get { return parms.password_str; }
					set { parms.password_str = value; }
				}

				public override string sip_registrar
				{
					get { return parms.sip_registrar; }
					set { parms.sip_registrar = value; }
				}

				public override string sip_registrar_password
				{
					get { return parms.sip_registrar_password; }
					set { parms.sip_registrar_password = value; }
				}

				public override string sip_registrar_user_name
				{
					get { return parms.sip_registrar_user_name; }
					set { parms.sip_registrar_user_name = value; }
				}

				public override string sip_registrar_aor
				{
					get { return parms.sip_registrar_aor; }
					set { parms.sip_registrar_aor = value; }
				}
			}

			public PARAMS_SIP_STORAGE_2 new_PARAMS_SIP_STORAGE_2()
			{
				return new PARAMS_SIP_STORAGE_2(this);
			}
		}

		public FAX_CONNECTION_TEST(PARAMS parms)
		{
			this.parms = parms;

			log = new StringBuilder();
			log.Append("Log created ");
			log.AppendLine(DateTime.Now.ToString());
			log.AppendLine();

			DOTFAX_COMMUNICATOR_SETTINGS dc_settings = new DOTFAX_COMMUNICATOR_SETTINGS();
			dc_settings.load_and_use_direct_drivers = true;
			dc_settings.use_porta_fax = true;
			PORTA_FAX_CONFIG pf_config = new PORTA_FAX_CONFIG();
			// Configures exactly one device, used only for sending, with none for receiving or for
			// both directions.
			pf_config.config_unmanaged.send_device_count = 1;
			pf_config.config_unmanaged.receive_device_count =
				pf_config.config_unmanaged.send_and_receive_device_count = 0;
			// With no audio output path, the audio read buffer size is set to zero; otherwise the
			// configuration's own value is left.
			if (String.IsNullOrEmpty(parms.audio_output_path))
				pf_config.config_unmanaged.audio_read_buffer_size = 0;
			pf_config.config_unmanaged.allowed_image_types = IMAGE_TYPES.AT_1D | IMAGE_TYPES.AT_1D_2D | IMAGE_TYPES.AT_2D | IMAGE_TYPES.AT_2D_2 | IMAGE_TYPES.AT_2D_4 | IMAGE_TYPES.AT_RAW_200_100;
			pf_config.config_unmanaged.sip_port_number = (uint)parms.sip_port_number;
			pf_config.config_unmanaged.local_ip_address_str = parms.local_ip_address;
			pf_config.config_unmanaged.sip_domain_str = parms.sip_from_domain;
			pf_config.config_unmanaged.sip_phone_number_str = parms.sip_phone_number;
			// Registrar settings are copied only when a registrar is given, and then all four are
			// copied together.
			if (!String.IsNullOrEmpty(parms.sip_registrar))
			{
				pf_config.config_unmanaged.sip_registrar_str = parms.sip_registrar;
				pf_config.config_unmanaged.sip_registrar_user_name_str = parms.sip_registrar_user_name;
				pf_config.config_unmanaged.sip_registrar_password_str = parms.sip_registrar_password;
				pf_config.config_unmanaged.sip_registrar_aor_str = parms.sip_registrar_aor;
			}
			// The single remote entry carries the stored address, whether it was entered as a
			// proxy or a direct address, together with the proxy credentials.
			PORTA_FAX_SIP_REMOTE sip_remote = new PORTA_FAX_SIP_REMOTE();
			sip_remote.ip_address_str = parms.sip_remote_ip_address;
			sip_remote.user_name_str = parms.user_name_str;
			sip_remote.password_str = parms.password_str;
			pf_config.sip_remotes_array = new PORTA_FAX_SIP_REMOTE[] { sip_remote };
			dc_settings.porta_fax_config = pf_config;

			// Nine tone clips are passed in the constructor's argument order, so the order of
			// these calls must match it.
			PORTA_FAX_INIT_PARAMS pf_init_params = new PORTA_FAX_INIT_PARAMS(
				load_audio("cng.ulaw"), load_audio("cng.g729"),
				load_audio("ced.ulaw"), load_audio("ced.g729"),
				load_audio("ansam.ulaw"), load_audio("ansam.g729"),
				load_audio("cng.alaw"), load_audio("ced.alaw"), load_audio("ansam.alaw"));

			// Initialization finishes through the callbacks; until dotfax_init_done_callback runs,
			// the state stays Initializing.
			DOTFAX_COMMUNICATOR.init(dotfax_init_output_callback, dotfax_init_done_callback,
				dc_settings, pf_init_params, dotfax_global_debug_callback, (XmlNode)null);
		}

		/// <summary>
		/// Once sending has started, the abort is forwarded to the sender; before that, an ABORTED
		/// error is recorded unless one already exists. The _abort flag also stops start_send from
		/// creating a sender later.
		/// </summary>
		public void abort()
		{
			_abort = true;
			if (sf != null)
				sf.abort();
			else if (driver_fb_err == null)
				driver_fb_err = new FB_ERROR(FB_MSG_CLASSES.VOICE, ICANFAX_MSG_CLASS.ABORTED);
		}

		/// <summary>
		/// A file of the same name in the utilities directory takes precedence over the embedded
		/// resource named "TalriVia.Audio." plus the file name.
		/// </summary>
		private byte[] load_audio(string name)
		{
			Stream stream;
			string path = Path.Combine(FB_PATH.fb_utils_dir_name, name);
			if (File.Exists(path))
				stream = new FileStream(path, FileMode.Open, FileAccess.Read);
			else
				stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TalriVia.Audio." + name);
			using (stream)
			{
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);
				return buffer;
			}
		}

		public void Dispose()
		{
			close(true);
		}

		/// <summary>
		/// Clearing the send-ready callback first stops any new send from starting. Uninit is
		/// issued only after initialization has finished and succeeded, so the method pumps
		/// messages until init completes, then disposes the sender and uninitializes the driver.
		/// </summary>
		public void close(bool wait_for_done)
		{
			if (!_closed)
			{
				_closed = true;
				DOTFAX_COMMUNICATOR.set_send_receive_ready(null, null);
				if (wait_for_state(STATE.InitializingDone) != STATE.InitializingFailed)
				{
					if (sf != null)
					{
						sf.Dispose();
						sf = null;
					}
					DOTFAX_COMMUNICATOR.uninit(dotfax_init_output_callback, dotfax_init_done_callback);
				}
			}
			// With wait_for_done, the method blocks until the done callback reports
			// UninitializingDone. This is skipped when init failed, because no uninit was issued
			// in that case.
			if (wait_for_done && wait_for_state(STATE.InitializingDone) != STATE.InitializingFailed)
				wait_for_state(STATE.UninitializingDone);
		}

		/// <summary>
		/// Polls the state under the lock and, between polls, pumps Windows messages ten times with
		/// 25 ms sleeps, about 250 ms per round, which keeps the UI responsive. There is no
		/// timeout.
		/// </summary>
		private STATE wait_for_state(STATE this_or_above)
		{
			STATE state;
			for (; ; )
			{
				lock (this)
				{
					// Because the check uses >=, waiting for InitializingDone also returns on
					// InitializingFailed, which comes later in the enum.
					if (this.state >= this_or_above)
					{
						state = this.state;
						break;
					}
				}
				for (int i = 0; i < 10; i++)
				{
					Application.DoEvents();
					Thread.Sleep(25);
				}
			}
			return state;
		}

		/// <summary>
		/// A driver or abort error takes precedence over the error reported when the send finished.
		/// </summary>
		public STATE get_state(out FB_ERROR error)
		{
			lock (this)
			{
				if (driver_fb_err != null)
					error = driver_fb_err;
				else if (send_final_fb_err != null)
					error = send_final_fb_err;
				else
					error = null;
				return state;
			}
		}

		private void dotfax_init_output_callback(string str)
		{
			write_log(str);
		}

		/// <summary>
		/// The same callback serves both init and uninit, which it tells apart by whether the state
		/// is still Initializing. Only the first non-null error is kept.
		/// </summary>
		private void dotfax_init_done_callback(FB_ERROR fb_error)
		{
			lock (this)
			{
				if (driver_fb_err == null)
					driver_fb_err = fb_error;
				if (state == STATE.Initializing)
					state = (fb_error == null) ?
						STATE.InitializingDone : STATE.InitializingFailed;
				else
					state = STATE.UninitializingDone;
			}
		}

		private void dotfax_global_debug_callback(string debug_str)
		{
			write_log(debug_str);
		}

		/// <summary>
		/// Creates at most one sender and never after an abort; dialing waits until the driver
		/// reports that a send port is available.
		/// </summary>
		public void start_send()
		{
			if (!_abort && sf == null)
			{
				sf = new SEND_FAX(this);
				DOTFAX_COMMUNICATOR.set_send_receive_ready(null,
					dotfax_send_ports_are_available_callback);
			}
		}

		private void dotfax_send_ports_are_available_callback()
		{
			// Dials only while no port is assigned, so repeated availability notifications do not
			// start a second call.
			if (send_port_used == null)
				sf.send();
		}

		public void write_log(string msg)
		{
			lock (log)
			{
				log.AppendLine(msg);
			}
		}

		/// <summary>
		/// After the send completes, the driver's final XML dump is appended to the log text.
		/// </summary>
		public string get_log()
		{
			lock (log)
			{
				string text = log.ToString();
				if (send_final_xml != null)
				{
					text += "\r\nFax driver details:\r\n\r\n";
					text += send_final_xml;
				}
				return text;
			}
		}

		/// <summary>
		/// Owns the per-call resources, the audio file writer and the TIFF page reader; its methods
		/// are the callbacks handed to start_send.
		/// </summary>
		private class SEND_FAX : IDisposable
		{
			private WAVE_UTIL wave_util;
			private TIFF_FILE_READER tiff_file_reader;
			private FAX_CONNECTION_TEST tfc;
			private bool _abort;
			private bool _have_called_abort;
			private bool have_seen_protocol_state_other_than_IDLE;

			public SEND_FAX(FAX_CONNECTION_TEST tfc)
			{
				this.tfc = tfc;
			}

			/// <summary>
			/// While the fax has not finished (no final XML yet) and a port exists, the port is
			/// aborted instead. The files are closed only after completion or when no port was
			/// obtained, and close errors are swallowed.
			/// </summary>
			public void Dispose()
			{
				if (tfc.send_final_xml == null && tfc.send_port_used != null)
					tfc.send_port_used.abort();
				else
				{
					if (wave_util != null)
					{
						try { wave_util.close_write_file(0); }
						catch { }
						wave_util = null;
					}
					if (tiff_file_reader != null)
					{
						try { tiff_file_reader.close(); }
						catch { }
						tiff_file_reader = null;
					}
				}
			}

			public void send()
			{
				lock (tfc)
				{
					tfc.state = STATE.Calling;
				}

				DOTFAX_START_SEND_PORT dc_send_info = new DOTFAX_START_SEND_PORT();
				dc_send_info.dial_number = tfc.parms.dial_number;
				dc_send_info.local_csid = tfc.parms.local_csid;
				dc_send_info.allowed_transfer_types = FAX_TRANSFER_TYPES.SEND_RECEIVE | FAX_TRANSFER_TYPES.USE_T30_ECM | FAX_TRANSFER_TYPES.ISG;
				dc_send_info.allowed_image_types = FAX_IMAGE_TYPES.AT_1D | FAX_IMAGE_TYPES.AT_1D_2D | FAX_IMAGE_TYPES.AT_2D | FAX_IMAGE_TYPES.AT_RAW_200_100 | FAX_IMAGE_TYPES.ISG;

				// start_send stores the new port directly in tfc.send_port_used through the out
				// argument.
				DOTFAX_COMMUNICATOR.start_send(null, dc_send_info,
					dotfax_status_changed_callback_func, dotfax_fax_done_callback_func,
					dotfax_debug_callback_func,
					dotfax_start_send_page_callback_func, null,
					dotfax_read_send_page_image_callback_func, out tfc.send_port_used);
			}

			public void abort()
			{
				_abort = true;
				call_port_abort();
			}

			/// <summary>
			/// The abort is marked as done only when the port call succeeds, so a failed abort is
			/// retried on the next status change.
			/// </summary>
			private void call_port_abort()
			{
				if (!_have_called_abort && tfc.send_port_used != null)
				{
					try
					{
						tfc.send_port_used.abort();
						_have_called_abort = true;
					}
					catch
					{
					}
				}
			}

			private void dotfax_status_changed_callback_func(
				DOTFAX_COMMUNICATOR_PORT port,
				FAX_STATUS_DELTA_BITS status_delta_bits)
			{
				// Repeats an abort requested before the port existed, or one whose earlier attempt
				// failed.
				if (_abort)
					call_port_abort();

				FAX_STATUS fax_status = port.dotfax_port.fax_status;
				// Records that the call left IDLE, so the IDLE status seen before dialing is not
				// mistaken for a disconnect.
				if (fax_status.protocol_state != FAX_PROTOCOL_STATE.IDLE)
					have_seen_protocol_state_other_than_IDLE = true;

				// Each check only moves the state forward, and one status can pass several steps.
				// For example, a T30 status with connect_seconds > 0 moves Calling to Answering
				// and then to Faxing.
				lock (tfc)
				{
					if (tfc.state < STATE.Answering)
					{
						if (fax_status.protocol_state == FAX_PROTOCOL_STATE.CED ||
							fax_status.connect_seconds > 0)
						{
							tfc.state = STATE.Answering;
						}
					}

					if (tfc.state < STATE.Faxing)
					{
						if (fax_status.protocol_state == FAX_PROTOCOL_STATE.MESSAGE ||
							fax_status.protocol_state == FAX_PROTOCOL_STATE.T30 ||
							fax_status.protocol_state == FAX_PROTOCOL_STATE.ECM)
						{
							tfc.state = STATE.Faxing;
						}
					}

					if (tfc.state < STATE.Disconnecting &&
						fax_status.protocol_state == FAX_PROTOCOL_STATE.DISCONNECT)
					{
						tfc.state = STATE.Disconnecting;
					}

					if (tfc.state < STATE.Disconnected &&
						have_seen_protocol_state_other_than_IDLE &&
						fax_status.protocol_state == FAX_PROTOCOL_STATE.IDLE)
					{
						tfc.state = STATE.Disconnected;
					}
				}

				// The recording file is created on the first audio data and then kept for the rest
				// of the call.
				if (port.audio_read_buffer_count > 0)
				{
					if (wave_util == null)
					{
						wave_util = new WAVE_UTIL();
						try
						{
							WAVEFORMATEX wf = new WAVEFORMATEX();
							wf.nChannels = 1;
							wf.nBlockAlign = 1;
							wf.nSamplesPerSec = 8000;
							wf.wBitsPerSample = 8;
							if ((port.dotfax_port.fax_status.mode & FAX_MODES.G729) != 0)
								wf.wFormatTag = WAVE_FORMAT.ALAW;
							else
								wf.wFormatTag = WAVE_FORMAT.ULAW;
							// With one byte per block at 8000 samples per second, this gives 8000
							// bytes per second.
							wf.nAvgBytesPerSec = wf.nBlockAlign * wf.nSamplesPerSec;
							// The file name is stamped with the local time, to the second.
							string path = Path.Combine(tfc.parms.audio_output_path,
								"CallAudio[" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "].wav");
							wave_util.create_file(path, wf);
							wave_util.start_data_write();
						}
						catch (Exception ex)
						{
							dotfax_debug_callback_func(port, ex.ToString());
						}
					}
					byte[] buffer = port.read_audio_data();
					// Writes happen only if the file was opened; if creation failed, the error was
					// logged and the audio is still read from the port but dropped.
					if (buffer != null && wave_util.mmio_handle != IntPtr.Zero)
					{
						try { wave_util.write_file(buffer, 0, buffer.Length); }
						catch { }
					}
				}
			}

			/// <summary>
			/// Serializes the port to indented XML; if that throws, a fresh writer records a single
			/// Exception element instead.
			/// </summary>
			private void dotfax_fax_done_callback_func(DOTFAX_COMMUNICATOR_PORT port)
			{
				StringBuilder sb;
				XmlTextWriter writer = new_XmlTextWriter(out sb);
				try
				{
					writer.Formatting = Formatting.Indented;
					FB_XML_SERIALIZER.serialize_to_xml(port.dotfax_port, writer, null, null, null, null,
						FB_XML_SERIALIZER_TYPES.FORCE_UNKNOWN_IGNORE | FB_XML_SERIALIZER_TYPES.ESCAPE_STRINGS);
				}
				catch (Exception ex)
				{
					writer = new_XmlTextWriter(out sb);
					writer.WriteElementString("Exception", ex.ToString());
					writer.Flush();
				}

				// send_final_xml is set before Dispose so that Dispose closes the files rather
				// than aborting the port; the state then jumps straight to Disconnected.
				lock (tfc)
				{
					tfc.send_final_xml = sb.ToString();
					Dispose();
					tfc.send_dotfax_port = port.dotfax_port;
					tfc.send_final_fb_err = port.fb_error;
					tfc.state = STATE.Disconnected;
				}
			}

			private XmlTextWriter new_XmlTextWriter(out StringBuilder sb)
			{
				return new XmlTextWriter(new StringWriter(sb = new StringBuilder()));
			}

			private void dotfax_debug_callback_func(DOTFAX_COMMUNICATOR_PORT port, string debug_str)
			{
				tfc.write_log(debug_str);
			}

			/// <summary>
			/// Passes back the reader's byte count as an unsigned value.
			/// </summary>
			private uint dotfax_read_send_page_image_callback_func(DOTFAX_COMMUNICATOR_PORT port, byte[] buffer)
			{
				return unchecked((uint)tiff_file_reader.read_image_data(buffer, 0, buffer.Length));
			}

			/// <summary>
			/// Called once per page: the first call opens the embedded TestFax TIFF. Each page's
			/// compression is mapped to an image type, and ISG is always added, so an unmapped
			/// compression yields ISG alone. Returning false ends the document after the reader is
			/// closed.
			/// </summary>
			private bool dotfax_start_send_page_callback_func(
				DOTFAX_COMMUNICATOR_PORT port,
				out FAX_IMAGE_TYPES header_image_types,
				out FAX_IMAGE_TYPES page_image_types)
			{
				page_image_types = header_image_types = (FAX_IMAGE_TYPES)0;

				if (tiff_file_reader == null)
				{
					tiff_file_reader = new TIFF_FILE_READER();
					tiff_file_reader.open(new MemoryStream(Properties.Resources.TestFax_tif));
				}
				if (tiff_file_reader.next_read_page())
				{
					switch (tiff_file_reader.page.compression)
					{
						case TIFF_UTIL_COMPRESSION.MensorCCITT:
							page_image_types = FAX_IMAGE_TYPES.AT_1D;
							break;
						case TIFF_UTIL_COMPRESSION.MensorCCITT2D:
							page_image_types = FAX_IMAGE_TYPES.AT_2D;
							break;
						case TIFF_UTIL_COMPRESSION.MensorUncompressed:
							page_image_types = FAX_IMAGE_TYPES.AT_RAW_200_100;
							break;
					}
					page_image_types |= FAX_IMAGE_TYPES.ISG;

					return true;
				}

				tiff_file_reader.close();
				tiff_file_reader = null;
				return false;
			}
		}
	}
}
