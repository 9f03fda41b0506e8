using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using TalriVia.PluginFaxHost;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// DotFax over the PortaFax engine stand-in (stubs/native/porta_fax_linux.c), set up and driven
	/// as FAX_CONNECTION_TEST does, and over the DOTFAX_PLUGIN driver's devices.
	/// DOTFAX_COMMUNICATOR is static, so each test inits and uninits it.
	/// </summary>
	public class DotFaxTests : IDisposable
	{
		// The stand-in's remote fax machine, reached in the library the engine is loaded from.
		delegate int REMOTE_START(string ip, int port, string store_dir, string csid);
		delegate void REMOTE_STOP();
		delegate int REMOTE_OFFER(string engine_address, string tiff_path, string to, string from);
		delegate int REMOTE_OFFER_RESULT();
		static readonly REMOTE_START porta_fax_remote_start = remote<REMOTE_START>("porta_fax_remote_start");
		static readonly REMOTE_STOP porta_fax_remote_stop = remote<REMOTE_STOP>("porta_fax_remote_stop");
		static readonly REMOTE_OFFER porta_fax_remote_offer = remote<REMOTE_OFFER>("porta_fax_remote_offer");
		static readonly REMOTE_OFFER_RESULT porta_fax_remote_offer_result = remote<REMOTE_OFFER_RESULT>("porta_fax_remote_offer_result");

		[DllImport("libdl.so.2")] static extern IntPtr dlopen(string file_name, int flags);
		[DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string name);

		static T remote<T>(string name)
		{
			IntPtr library = dlopen(Path.Combine(FB_PATH.fb_utils_dir_name, "libporta_fax_linux.so"), 2);
			return (T)(object)Marshal.GetDelegateForFunctionPointer(dlsym(library, name), typeof(T));
		}

		const string REMOTE_CSID = "5550100 REMOTE";
		static readonly byte[] REMOTE_NSF = { 0xB5, 0x00, 0x51, (byte)'S', (byte)'T', (byte)'A', (byte)'N', (byte)'D', (byte)'-', (byte)'I', (byte)'N' };
		static readonly byte[] REMOTE_DIS = { 0x00, 0xCE, 0xF4, 0x80, 0x80, 0x81, 0x80, 0x80 };

		string dir = Path.Combine(Path.GetTempPath(), "dotfax_" + Guid.NewGuid().ToString("N"));
		LOOPBACK_FAX[] devices = new LOOPBACK_FAX[0];
		int remote_port, engine_port;

		public DotFaxTests()
		{
			Directory.CreateDirectory(dir);
			remote_port = porta_fax_remote_start("127.0.0.1", 0, dir, REMOTE_CSID);
			engine_port = LOADER_RUN.free_port();
		}

		public void Dispose()
		{
			uninit();
			foreach (LOOPBACK_FAX device in devices)
				device.remove_fax_device();
			porta_fax_remote_stop();
			Directory.Delete(dir, true);
		}

		/// <summary>FAX_CONNECTION_TEST's settings, with the SIP remote at the stand-in remote.</summary>
		void init(uint send_device_count, uint receive_device_count)
		{
			DOTFAX_COMMUNICATOR_SETTINGS dc_settings = new DOTFAX_COMMUNICATOR_SETTINGS();
			dc_settings.load_and_use_direct_drivers = true;
			dc_settings.use_porta_fax = true;
			PORTA_FAX_CONFIG pf_config = new PORTA_FAX_CONFIG();
			pf_config.config_unmanaged.send_device_count = send_device_count;
			pf_config.config_unmanaged.receive_device_count = receive_device_count;
			pf_config.config_unmanaged.audio_read_buffer_size = 0;
			pf_config.config_unmanaged.allowed_image_types = IMAGE_TYPES.AT_1D | IMAGE_TYPES.AT_1D_2D | IMAGE_TYPES.AT_2D | IMAGE_TYPES.AT_2D_2 | IMAGE_TYPES.AT_2D_4 | IMAGE_TYPES.AT_RAW_200_100;
			pf_config.config_unmanaged.sip_port_number = (uint)engine_port;
			pf_config.config_unmanaged.local_ip_address_str = "127.0.0.1";
			PORTA_FAX_SIP_REMOTE sip_remote = new PORTA_FAX_SIP_REMOTE();
			sip_remote.ip_address_str = "127.0.0.1:" + remote_port;
			pf_config.sip_remotes_array = new PORTA_FAX_SIP_REMOTE[] { sip_remote };
			dc_settings.porta_fax_config = pf_config;
			byte[] tone = new byte[160];
			init(dc_settings, new PORTA_FAX_INIT_PARAMS(tone, tone, tone, tone, tone, tone, tone, tone, tone));
		}

		static void init(DOTFAX_COMMUNICATOR_SETTINGS dc_settings, PORTA_FAX_INIT_PARAMS pf_init_params)
		{
			FB_ERROR init_error = new FB_ERROR("no answer");
			ManualResetEvent done = new ManualResetEvent(false);
			DOTFAX_COMMUNICATOR.init(s => { }, e => { init_error = e; done.Set(); }, dc_settings, pf_init_params, s => { }, null);
			Assert.True(done.WaitOne(20000));
			Assert.Null(init_error);
		}

		static void uninit()
		{
			ManualResetEvent done = new ManualResetEvent(false);
			DOTFAX_COMMUNICATOR.uninit(s => { }, e => done.Set());
			done.WaitOne(20000);
		}

		/// <summary>A fax TIFF: 1728-pel pages in T.4 1D, each page its own pattern of lines.</summary>
		internal static string make_tiff(string path, int page_count, Compression compression = Compression.CCITTFAX3, int rows = 120)
		{
			using (Tiff tiff = Tiff.Open(path, "w"))
			{
				for (int page = 0; page < page_count; page++)
				{
					tiff.SetField(TiffTag.IMAGEWIDTH, 1728);
					tiff.SetField(TiffTag.IMAGELENGTH, rows);
					tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
					tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
					tiff.SetField(TiffTag.COMPRESSION, compression);
					if (compression == Compression.CCITTFAX3)
						tiff.SetField(TiffTag.GROUP3OPTIONS, 0);
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
					tiff.SetField(TiffTag.ROWSPERSTRIP, rows);
					tiff.SetField(TiffTag.XRESOLUTION, 204.0);
					tiff.SetField(TiffTag.YRESOLUTION, 98.0);
					tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
					tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
					tiff.SetField(TiffTag.PAGENUMBER, page, page_count);
					byte[] line = new byte[1728 / 8];
					for (int row = 0; row < rows; row++)
					{
						for (int i = 0; i < line.Length; i++)
							line[i] = (byte)(((row / (4 + page)) + i / (3 + 2 * page)) % 3 == 0 ? 0xFF : 0x00);
						tiff.WriteScanline(line, row);
					}
					tiff.WriteDirectory();
				}
			}
			return path;
		}

		/// <summary>Each page's coded data, its strips joined.</summary>
		internal static List<byte[]> read_pages(string path)
		{
			List<byte[]> pages = new List<byte[]>();
			using (Tiff tiff = Tiff.Open(path, "r"))
			{
				do
				{
					MemoryStream ms = new MemoryStream();
					for (int strip = 0; strip < tiff.NumberOfStrips(); strip++)
					{
						byte[] buffer = new byte[tiff.RawStripSize(strip)];
						int n = tiff.ReadRawStrip(strip, buffer, 0, buffer.Length);
						ms.Write(buffer, 0, n);
					}
					pages.Add(ms.ToArray());
				}
				while (tiff.ReadDirectory());
			}
			return pages;
		}

		/// <summary>
		/// Sends a TIFF through DOTFAX_COMMUNICATOR as FAX_CONNECTION_TEST's SEND_FAX does: start
		/// on the available-send-ports callback, pages read with TIFF_FILE_READER, page types from
		/// the page's compression with ISG; with a header TIFF, its first page is each page's
		/// header and the page is not sent as it is (no ISG). Returns the port's error and
		/// DOTFAX_PORT as the fax done callback finds them. Calls that the ports are offered go to
		/// start_receive_callback.
		/// </summary>
		internal static FB_ERROR send(string tiff_path, string dial_number, out DOTFAX_PORT dotfax_port,
			DOTFAX_COMMUNICATOR_START_RECEIVE_CALLBACK start_receive_callback = null, string header_path = null)
		{
			TIFF_FILE_READER tiff_file_reader = null, header_reader = null;
			DOTFAX_COMMUNICATOR_PORT send_port_used = null;
			DOTFAX_PORT done_dotfax_port = null;
			FB_ERROR done_fb_error = null;
			ManualResetEvent done = new ManualResetEvent(false);

			DOTFAX_COMMUNICATOR.set_send_receive_ready(start_receive_callback, () =>
			{
				if (send_port_used != null)
					return;
				DOTFAX_START_SEND_PORT dc_send_info = new DOTFAX_START_SEND_PORT();
				dc_send_info.dial_number = dial_number;
				dc_send_info.local_csid = "5551999 LOCAL";
				dc_send_info.allowed_transfer_types = FAX_TRANSFER_TYPES.SEND_RECEIVE | FAX_TRANSFER_TYPES.USE_T30_ECM | FAX_TRANSFER_TYPES.ISG;
				dc_send_info.allowed_image_types = FAX_IMAGE_TYPES.AT_1D | FAX_IMAGE_TYPES.AT_1D_2D | FAX_IMAGE_TYPES.AT_2D | FAX_IMAGE_TYPES.AT_RAW_200_100 | FAX_IMAGE_TYPES.ISG;
				DOTFAX_COMMUNICATOR.start_send(null, dc_send_info,
					(port, bits) => { },
					port => { done_fb_error = port.fb_error; done_dotfax_port = port.dotfax_port; done.Set(); },
					(port, str) => { },
					(DOTFAX_COMMUNICATOR_PORT port, out FAX_IMAGE_TYPES header_image_types, out FAX_IMAGE_TYPES page_image_types) =>
					{
						page_image_types = header_image_types = (FAX_IMAGE_TYPES)0;
						if (tiff_file_reader == null)
						{
							tiff_file_reader = new TIFF_FILE_READER();
							tiff_file_reader.open(new MemoryStream(File.ReadAllBytes(tiff_path)));
						}
						if (tiff_file_reader.next_read_page())
						{
							switch (tiff_file_reader.page.compression)
							{
								case TIFF_UTIL_COMPRESSION.MensorCCITT: page_image_types = FAX_IMAGE_TYPES.AT_1D; break;
								case TIFF_UTIL_COMPRESSION.MensorCCITT2D: page_image_types = FAX_IMAGE_TYPES.AT_2D; break;
								case TIFF_UTIL_COMPRESSION.MensorUncompressed: page_image_types = FAX_IMAGE_TYPES.AT_RAW_200_100; break;
							}
							if (header_path == null)
								page_image_types |= FAX_IMAGE_TYPES.ISG;
							else
							{
								header_image_types = FAX_IMAGE_TYPES.AT_1D;
								header_reader = new TIFF_FILE_READER();
								header_reader.open(new MemoryStream(File.ReadAllBytes(header_path)));
								header_reader.next_read_page();
							}
							return true;
						}
						tiff_file_reader.close();
						tiff_file_reader = null;
						return false;
					},
					(port, buffer) => unchecked((uint)header_reader.read_image_data(buffer, 0, buffer.Length)),
					(port, buffer) => unchecked((uint)tiff_file_reader.read_image_data(buffer, 0, buffer.Length)),
					out send_port_used);
			});
			Assert.True(done.WaitOne(30000), "the send never ended");
			dotfax_port = done_dotfax_port;
			return done_fb_error;
		}

		/// <summary>
		/// A start_receive_callback that accepts each call as accept_receive says and hands its
		/// pages to the page callbacks (a null buffer at each page end) and its end to fax_done.
		/// </summary>
		internal static DOTFAX_COMMUNICATOR_START_RECEIVE_CALLBACK receive(DOTFAX_ACCEPT_RECEIVE accept,
			DOTFAX_COMMUNICATOR_START_RECEIVE_PAGE_CALLBACK start_page, DOTFAX_COMMUNICATOR_WRITE_RECEIVE_PAGE_IMAGE_CALLBACK write_page,
			DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done)
		{
			return (DOTFAX_COMMUNICATOR_PORT port, out object app_object, out DOTFAX_ACCEPT_RECEIVE accept_receive,
				out DOTFAX_COMMUNICATOR_STATUS_CHANGED_CALLBACK status_changed_callback, out DOTFAX_COMMUNICATOR_FAX_DONE_CALLBACK fax_done_callback,
				out DOTFAX_COMMUNICATOR_DEBUG_CALLBACK debug_callback, out DOTFAX_COMMUNICATOR_START_RECEIVE_PAGE_CALLBACK start_receive_page_callback,
				out DOTFAX_COMMUNICATOR_WRITE_RECEIVE_PAGE_IMAGE_CALLBACK write_receive_page_image_callback) =>
			{
				app_object = null;
				accept_receive = accept;
				status_changed_callback = (p, bits) => { };
				fax_done_callback = fax_done;
				debug_callback = (p, str) => { };
				start_receive_page_callback = start_page;
				write_receive_page_image_callback = write_page;
				return true;
			};
		}

		[Fact]
		public void A_two_page_tiff_sent_comes_back_page_for_page_and_the_remote_frames_are_captured()
		{
			init(1, 0);
			string sent = make_tiff(Path.Combine(dir, "sent.tif"), 2);

			DOTFAX_PORT dotfax_port;
			FB_ERROR fb_error = send(sent, "5551234", out dotfax_port);

			Assert.Null(fb_error);
			List<byte[]> sent_pages = read_pages(sent), received_pages = read_pages(Path.Combine(dir, "fax_1.tif"));
			Assert.Equal(2, received_pages.Count);
			Assert.Equal(sent_pages[0], received_pages[0]);
			Assert.Equal(sent_pages[1], received_pages[1]);
			// The remote's CSI, NSF and DIS, as the session captured them.
			FAX_COMM fax_comm = dotfax_port.fax_comm;
			Assert.Equal(REMOTE_CSID, fax_comm.remote_csid);
			Assert.Equal(REMOTE_NSF, new ArraySegment<byte>(fax_comm.nsf1, 0, fax_comm.nsf1_length));
			Assert.Equal(REMOTE_DIS, new ArraySegment<byte>(fax_comm.dis, 0, fax_comm.dis_length));
			Assert.Equal(2, dotfax_port.fax_status.page_count);
		}

		[Fact]
		public void A_busy_number_ends_the_send_with_the_sessions_error()
		{
			init(1, 0);
			string sent = make_tiff(Path.Combine(dir, "sent.tif"), 1);

			DOTFAX_PORT dotfax_port;
			FB_ERROR fb_error = send(sent, "4865551234", out dotfax_port);

			Assert.NotNull(fb_error);
			Assert.Equal(0x01190002u, fb_error.error_number);
			Assert.Equal(0x01190002u, dotfax_port.fax_status.error_code);
			Assert.False(File.Exists(Path.Combine(dir, "fax_1.tif")));
		}

		[Fact]
		public void A_raw_page_the_engine_cannot_take_ends_the_call_with_the_page_error()
		{
			init(1, 0);
			string sent = make_tiff(Path.Combine(dir, "raw.tif"), 1, Compression.NONE);

			DOTFAX_PORT dotfax_port;
			FB_ERROR fb_error = send(sent, "5551234", out dotfax_port);

			// A raw 200 x 100 page has a resolution the engine's coded A4 pages do not, and there
			// is no converter: the page is refused and the call dropped.
			Assert.NotNull(fb_error);
			Assert.Equal(((uint)FB_MSG_CLASSES.DOT << 16) | (uint)DOTFAX_MSG_CLASS.DOTFAX_IMAGE_WIDTH_NOT_ALLOWED, fb_error.error_number);
			Assert.False(File.Exists(Path.Combine(dir, "fax_1.tif")));
		}

		[Fact]
		public void A_fax_the_remote_offers_is_received_into_a_tiff_page_for_page()
		{
			init(0, 1);
			string offered = make_tiff(Path.Combine(dir, "offered.tif"), 2);
			string received = Path.Combine(dir, "received.tif");
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(received);
			List<FAX_IMAGE_TYPES> page_types = new List<FAX_IMAGE_TYPES>();
			List<uint> page_lines = new List<uint>();
			FB_ERROR done_fb_error = new FB_ERROR("no fax done");
			DOTFAX_PORT done_dotfax_port = null;
			ManualResetEvent done = new ManualResetEvent(false);

			DOTFAX_ACCEPT_RECEIVE accept_receive = new DOTFAX_ACCEPT_RECEIVE();
			accept_receive.local_csid = "5551999 LOCAL";
			accept_receive.allowed_transfer_types = FAX_TRANSFER_TYPES.SEND_RECEIVE;
			accept_receive.allowed_image_types = FAX_IMAGE_TYPES.FAX_A4;
			DOTFAX_COMMUNICATOR.set_send_receive_ready(receive(accept_receive,
				(p, types) =>
				{
					page_types.Add(types);
					writer.start_write_page(new TIFF_PAGE(TIFF_UTIL_COMPRESSION.MH, 1728, 1, 204, 98, "TalriVia", null));
				},
				// A null buffer ends the page, with its scan line count.
				(p, buffer, count, lines, bad_lines) =>
				{
					if (buffer != null)
						writer.write_image_data(buffer, 0, (int)count);
					else
					{
						page_lines.Add(lines);
						writer.end_write_page(lines);
					}
				},
				p => { done_fb_error = p.fb_error; done_dotfax_port = p.dotfax_port; done.Set(); }),
				null);

			Assert.Equal(0, porta_fax_remote_offer("127.0.0.1:" + engine_port, offered, "5551000", "sip:5552000@127.0.0.1"));
			Assert.True(done.WaitOne(30000), "the receive never ended");

			Assert.Null(done_fb_error);
			Assert.Equal(FAX_IMAGE_TYPES.FAX_A4, page_types[0]);
			Assert.Equal("5552000", done_dotfax_port.fax_comm.caller_id);
			Assert.Equal(REMOTE_CSID, done_dotfax_port.fax_comm.remote_csid);
			writer.update_page_counts();
			writer.close();
			Assert.Equal(new uint[] { 120, 120 }, page_lines);
			List<byte[]> offered_pages = read_pages(offered), received_pages = read_pages(received);
			Assert.Equal(2, received_pages.Count);
			Assert.Equal(offered_pages[0], received_pages[0]);
			Assert.Equal(offered_pages[1], received_pages[1]);
			for (int i = 0; i < 100 && porta_fax_remote_offer_result() < 0; i++)
				Thread.Sleep(50);
			Assert.Equal(0, porta_fax_remote_offer_result());
		}

		/// <summary>
		/// Sends a TIFF on DotFax's direct ports over the DOTFAX_PLUGIN driver, from the plug-in
		/// host's LOOPBACK_FAX device LOOP0 to LOOP1, which accepts the image types given; the
		/// TIFF LOOP1's pages are written into (T.4 1-D), each with the line count DotFax hands at
		/// its end.
		/// </summary>
		string send_on_direct_ports(string tiff_path, FAX_IMAGE_TYPES accept_image_types, string header_path = null)
		{
			devices = new LOOPBACK_FAX[] { PLUGIN_FAX_HOST.add_device(PLUGIN_FAX_HOST.SENDER), PLUGIN_FAX_HOST.add_device(PLUGIN_FAX_HOST.RECEIVER) };
			DOTFAX_COMMUNICATOR_SETTINGS dc_settings = new DOTFAX_COMMUNICATOR_SETTINGS();
			dc_settings.load_and_use_direct_drivers = true;
			dc_settings.driver_names_to_load = new string[] { "DOTFAX_PLUGIN" };
			init(dc_settings, null);
			string received = Path.Combine(dir, "received.tif");
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(received);
			FB_ERROR receive_fb_error = new FB_ERROR("no fax done");
			ManualResetEvent received_all = new ManualResetEvent(false);

			DOTFAX_ACCEPT_RECEIVE accept_receive = new DOTFAX_ACCEPT_RECEIVE();
			accept_receive.allowed_transfer_types = FAX_TRANSFER_TYPES.SEND_RECEIVE;
			accept_receive.allowed_image_types = accept_image_types;

			DOTFAX_PORT dotfax_port;
			FB_ERROR fb_error = send(tiff_path, PLUGIN_FAX_HOST.RECEIVER, out dotfax_port, receive(accept_receive,
				(p, types) => writer.start_write_page(new TIFF_PAGE(TIFF_UTIL_COMPRESSION.MH, 1728, 1, 204, 98, "TalriVia", null)),
				(p, buffer, count, lines, bad_lines) =>
				{
					if (buffer != null)
						writer.write_image_data(buffer, 0, (int)count);
					else
						writer.end_write_page(lines);
				},
				p => { receive_fb_error = p.fb_error; received_all.Set(); }), header_path);

			Assert.True(received_all.WaitOne(30000), "the receive never ended");
			writer.close();
			Assert.Null(fb_error);
			Assert.Null(receive_fb_error);
			return received;
		}

		/// <summary>A TIFF page's decoded lines.</summary>
		static List<byte[]> rows(string path, short page)
		{
			List<byte[]> rows = new List<byte[]>();
			using (Tiff tiff = Tiff.Open(path, "r"))
			{
				tiff.SetDirectory(page);
				for (int row = 0; row < tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt(); row++)
				{
					byte[] line = new byte[tiff.ScanlineSize()];
					tiff.ReadScanline(line, row);
					rows.Add(line);
				}
			}
			return rows;
		}

		/// <summary>
		/// DotFax's direct ports on the DOTFAX_PLUGIN driver: a fax sent from one port is received
		/// on the other, its pages as they are stored (ISG).
		/// </summary>
		[Fact]
		public void A_two_page_tiff_sent_from_a_direct_port_is_received_on_the_other()
		{
			string sent = make_tiff(Path.Combine(dir, "sent.tif"), 2);
			string received = send_on_direct_ports(sent, FAX_IMAGE_TYPES.AT_1D | FAX_IMAGE_TYPES.ISG);

			Assert.Equal(read_pages(sent), read_pages(received));
			Assert.Equal(rows(sent, 0), rows(received, 0));
			Assert.Equal(rows(sent, 1), rows(received, 1));
		}

		/// <summary>
		/// Pages sent with a header where the line takes T.4 1-D pages but not as they are stored:
		/// DotFax's converter (dotfax_w32 convert) lays the header's lines over each page's top and
		/// codes the page anew.
		/// </summary>
		[Fact]
		public void Pages_sent_with_a_header_arrive_with_the_header_lines_over_their_tops()
		{
			string sent = make_tiff(Path.Combine(dir, "sent.tif"), 2), header = make_tiff(Path.Combine(dir, "header.tif"), 1, rows: 20);
			string received = send_on_direct_ports(sent, FAX_IMAGE_TYPES.AT_1D, header);

			List<byte[]> expected = rows(sent, 1), header_rows = rows(header, 0);
			for (int row = 0; row < header_rows.Count; row++)
				for (int i = 0; i < expected[row].Length; i++)
					expected[row][i] |= header_rows[row][i];
			Assert.Equal(expected, rows(received, 1));
		}
	}
}
