using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using TalriVia.Stubs;
using Xunit;

namespace TalriVia.Tests
{
	/// <summary>
	/// The IPFS client against the IPFS service stand-in (stubs/IpfsServer), and
	/// DotFax's net ports over it.
	/// </summary>
	public class IpfsTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own folder and server.
		/// </summary>
		string dir = Path.Combine(Path.GetTempPath(), "ipfs_" + Guid.NewGuid().ToString("N"));
		IPFS_SERVER server;

		public IpfsTests()
		{
			server = new IPFS_SERVER(Path.Combine(dir, "server"), 0, "port-server-1", "secret");
		}

		public void Dispose()
		{
			ManualResetEvent done = new ManualResetEvent(false);
			// The communicator is static, so it is stopped and waited for before the server goes,
			// and before the folder is deleted.
			DOTFAX_COMMUNICATOR.uninit(s => { }, e => done.Set());
			done.WaitOne(20000);
			server.Dispose();
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// The IPFS section of a configuration (the ProductKey is the customer ID SelectService
		/// writes there), its login pointed at the stand-in.
		/// </summary>
		XmlNode ipfs_config(string password, string more = "", string product_key = "<ProductKey>4711</ProductKey>")
		{
			string file = Path.Combine(dir, "FaxOverIPPlugin.xml");
			File.WriteAllText(file, "<Configuration><IPFS><LogLevel>Debug</LogLevel><LogName>" + Path.Combine(dir, "client.log") + "</LogName>"
				+ "<Client>" + product_key + "<LoginUrl>" + server.login_url + "</LoginUrl>"
				+ "<Account>port-server-1</Account><Password>" + password + "</Password>"
				+ more
				+ "</Client></IPFS></Configuration>");
			FB_ERROR err;
			// Each call rewrites the same file, so only the last configuration written is loaded.
			return IPFS_CORE.load_ipfs_config(file, out err);
		}

		FB_ERROR init_net_ports(XmlNode ipfs_cfg_node, int send_port_count, int receive_port_count)
		{
			DOTFAX_COMMUNICATOR_SETTINGS dc_settings = new DOTFAX_COMMUNICATOR_SETTINGS();
			dc_settings.use_net_client = true;
			dc_settings.net_settings = new DOTFAX_COMMUNICATOR_NET_SETTINGS();
			dc_settings.net_settings.send_port_count = send_port_count;
			dc_settings.net_settings.receive_port_count = receive_port_count;
			// A non-null default means a callback that never comes cannot pass as success, which
			// is null.
			FB_ERROR init_error = new FB_ERROR("no answer");
			ManualResetEvent done = new ManualResetEvent(false);
			DOTFAX_COMMUNICATOR.init(s => { }, e => { init_error = e; done.Set(); }, dc_settings, null, s => { }, ipfs_cfg_node);
			Assert.True(done.WaitOne(20000));
			return init_error;
		}

		[Fact]
		public void A_fax_sent_over_a_net_port_is_stored_by_the_service_and_received_when_it_offers_it()
		{
			Assert.Null(init_net_ports(ipfs_config("secret"), 1, 1));
			string sent = DotFaxTests.make_tiff(Path.Combine(dir, "sent.tif"), 2);
			List<MemoryStream> received_pages = new List<MemoryStream>();
			List<uint> page_lines = new List<uint>();
			FB_ERROR receive_error = new FB_ERROR("no fax done");
			DOTFAX_PORT received_port = null;
			ManualResetEvent received = new ManualResetEvent(false);

			DOTFAX_ACCEPT_RECEIVE accept_receive = new DOTFAX_ACCEPT_RECEIVE();
			accept_receive.local_csid = "5551000 RECEIVER";

			DOTFAX_PORT sent_port;
			FB_ERROR send_error = DotFaxTests.send(sent, "5551234", out sent_port, DotFaxTests.receive(accept_receive,
				(p, types) => received_pages.Add(new MemoryStream()),
				(p, buffer, count, lines, bad_lines) =>
				{
					// A null buffer ends the page with its line count; otherwise the bytes go to
					// the page started last.
					if (buffer != null)
						received_pages[received_pages.Count - 1].Write(buffer, 0, (int)count);
					else
						page_lines.Add(lines);
				},
				p => { receive_error = p.fb_error; received_port = p.dotfax_port; received.Set(); }));

			Assert.Null(send_error);
			Assert.Equal(2, sent_port.fax_status.page_count);
			// The service stores the first fax as fax_1.tif, and its pages must match the sent
			// ones byte for byte.
			List<byte[]> sent_pages = DotFaxTests.read_pages(sent), stored_pages = DotFaxTests.read_pages(Path.Combine(server.folder, "fax_1.tif"));
			Assert.Equal(sent_pages, stored_pages);

			Assert.True(received.WaitOne(30000), "the receive never ended");
			Assert.Null(receive_error);
			Assert.Equal("port-server-1", received_port.fax_comm.caller_id);
			Assert.Equal("5551999 LOCAL", received_port.fax_comm.remote_csid);
			Assert.Equal(new uint[] { 120, 120 }, page_lines);
			Assert.Equal(sent_pages, received_pages.ConvertAll(ms => ms.ToArray()));
		}
	
		[Fact]
		public void A_login_with_a_wrong_password_is_refused_and_the_client_stops_or_tries_again_as_StopOnInitError_says()
		{
			// Stopped: the net ports do not open, with the service's refusal.
			FB_ERROR err = init_net_ports(ipfs_config("wrong", "<StopOnInitError>1</StopOnInitError>"), 1, 0);
			Assert.Equal((uint)IPFS_MSG_CLASS.UnknownIpfsRemoteErr, err.error_number);
			Assert.Equal("Login refused: wrong account or password", err.error_message);
			Assert.Equal(1, server.refused_login_count);

			// Not stopped: the login is tried again every PreLoginDelay, and a send session waits
			// CreateSendSessionTimeoutMs for it, then fails with the refusal.
			IPFS_CLIENT client = new IPFS_CLIENT(null);
			// With logins 100 ms apart and a 1500 ms wait, at most about 15 attempts fit; more
			// than 4 leaves room for a slow run.
			Assert.Null(client.set_config(ipfs_config("wrong", "<PreLoginDelay>100</PreLoginDelay><CreateSendSessionTimeoutMs>1500</CreateSendSessionTimeoutMs>")));
			client.run(IPFS_RECEIVE_STATE.off, 0, false);
			FB_EXCEPTION e = Assert.Throws<FB_EXCEPTION>(() => client.create_send_session("", "<DOTFAX_START_SEND_PORT/>", false));
			// Disposed before asserting, so the client stops logging in again.
			client.Dispose();
			Assert.Equal("Login refused: wrong account or password", e.fb_error.error_message);
			Assert.True(server.refused_login_count > 4);
		}

		[Fact]
		public void Without_a_product_key_the_net_ports_do_not_open()
		{
			FB_ERROR err = init_net_ports(ipfs_config("secret", "", ""), 1, 0);
			Assert.Equal(new FB_ERROR(IPFS_MSG_CLASS.IPFS_INVALID_PRODUCT_KEY).error_number, err.error_number);
		}

		[Fact]
		public void A_client_in_the_loader_takes_the_ipfs_overlays_configuration_and_logs_through_its_log()
		{
			ipfs_config("secret");
			string loader_config = LOADER_SERVER.config_filename;
			// config_filename is static; the finally block restores it for other tests.
			LOADER_SERVER.config_filename = Path.Combine(dir, "FaxOverIPPlugin.xml");
			try
			{
				Assert.Equal(new FB_ERROR(GENERIC_MSG_CLASS.Loaded).error_number, IPFS_CLIENT_INIT_OVERLAY.init_overlay(null, "").error_number);
				IPFS_CLIENT client = new IPFS_CLIENT(null);
				Assert.Null(client.set_config());
				client.run(IPFS_RECEIVE_STATE.off, 0, false);
				client.Dispose();
				Assert.Equal(new FB_ERROR(GENERIC_MSG_CLASS.Unloaded).error_number, IPFS_CLIENT_INIT_OVERLAY.init_overlay(null, "/U").error_number);
			}
			finally
			{
				LOADER_SERVER.config_filename = loader_config;
			}
			string log = File.ReadAllText(Path.Combine(dir, "client.log"));
			Assert.Contains("Logged in as port-server-1", log);
			Assert.True(log.IndexOf("Logged in") < log.IndexOf("Client log closed"));
		}

		/// <summary>One end of a session, its packets exchanged through the x-XmlBin framing.</summary>
		class PEER : IPFS_SESSION
		{
			public IPFS_SESSION_IO notified;

			/// <summary>
			/// Both buffers of this end have buffer_size; remote_buffer_size is what this end
			/// believes the other end can hold.
			/// </summary>
			public PEER(string sid, IPFS_SESSION_STATE state, int buffer_size, int remote_buffer_size) : base(new IPFS_BUF_CFG(new XmlDocument(), true, buffer_size, buffer_size))
			{
				init_remote_started(null, null, sid, state, remote_buffer_size, false, new IPFS_ACTIVITY_LOG_SERVER(null, "Normal", "Test"), TRACE_MODE.None);
			}

			/// <summary>
			/// Notifications are OR-ed together so a test can check afterwards which ones came.
			/// </summary>
			internal override void io_notification(IPFS_SESSION_IO io) { notified |= io; }
			public override bool flush(int wait_ms, bool wait_for_remote_receive) { return do_flush(wait_ms, wait_for_remote_receive); }
			public override void close_session(int flush_ms) { }

			public XMLBIN_RECEIVE send(bool close = false)
			{
				XML_TEXT_TAGLIST tl = new XML_TEXT_TAGLIST();
				XMLBIN_SEND xmlbs = new XMLBIN_SEND();
				IPFS_SESSION_IO flags = 0;
				tl.BeginSection("IPFS");
				// The XML goes to the text writer and the binary data to xmlbs. The header below
				// carries both lengths, so the body is split again as text followed by binary.
				export_xml_data_and_receive_freed(tl.xml_text_writer, xmlbs, ref flags);
				if (close)
					emit_CloseSession_xml(tl);
				tl.EndSection();
				tl.xml_text_writer.Flush();
				MemoryStream body = new MemoryStream();
				tl.WriteTo(body);
				xmlbs.get_stream().Position = 0;
				xmlbs.get_stream().CopyTo(body);
				XMLBIN_RECEIVE packets = XMLBIN.parse_x_xmlbin(XMLBIN.make_x_xmlbin_header_value((int)tl.ms.Length, (int)xmlbs.get_stream().Length)) ?? new XMLBIN_RECEIVE();
				body.Position = 0;
				Assert.True(packets.stream_to_doc(body));
				return packets;
			}

			/// <summary>The other end's packets, those with the numbers given (all when none are).</summary>
			public void receive(XMLBIN_RECEIVE packets, params int[] only)
			{
				int n = 0;
				foreach (XmlNode node in packets.DocumentElement.ChildNodes)
					if (only.Length == 0 || Array.IndexOf(only, n++) >= 0)
						lock (this)
						{
							IPFS_SESSION_IO flags = 0;
							if (node.Name == "SW")
								import_xml_data(packets, node, ref flags);
							else if (node.Name == "SU")
								notified |= add_remote_freed_this_much(int.Parse(node.Attributes["FB"].Value)) ? IPFS_SESSION_IO.OUT_BUF : 0;
							else if (node.Name == "CS")
								parse_CloseSession_node(node);
						}
			}

			public byte[] read_all()
			{
				MemoryStream ms = new MemoryStream();
				IPFS_DATA_TYPE type;
				byte[] buffer = new byte[1000];
				for (int n; (n = read(buffer, 0, buffer.Length, out type)) > 0; )
					ms.Write(buffer, 0, n);
				return ms.ToArray();
			}
		}

		static string sw_bytes(XMLBIN_RECEIVE packets)
		{
			XmlNode d = packets.DocumentElement.SelectSingleNode("SW/D");
			// The result joins F and B, as "SB8192" below; it is null when the packet holds no
			// data.
			return d == null ? null : d.Attributes["F"].Value + d.Attributes["B"].Value;
		}

		[Fact]
		public void A_session_sends_while_the_remote_has_over_a_quarter_of_its_buffer_free_and_frees_it_in_steps_of_2048()
		{
			// Each end's remote size is the other's own size: a thinks b holds 8192, and b thinks
			// a holds 16384.
			PEER a = new PEER("S", IPFS_SESSION_STATE.Connected, 16384, 8192), b = new PEER("S", IPFS_SESSION_STATE.Connected, 8192, 16384);
			byte[] data = new byte[10000];
			new Random(1).NextBytes(data);
			Assert.Equal(10000, a.write(data, 0, data.Length, IPFS_DATA_TYPE.fax_comm_page));

			// A stream is cut to the remote's free space; then nothing goes until it frees some.
			XMLBIN_RECEIVE first = a.send();
			// Of 10000 bytes, only the 8192 the remote can hold go; 1808 wait.
			Assert.Equal("SB8192", sw_bytes(first));
			Assert.Null(sw_bytes(a.send()));
			b.receive(first);
			byte[] got = new byte[2047];
			IPFS_DATA_TYPE type;
			// 2047 bytes read stay below the 2048 step, so IN_BUF is not raised until the next
			// byte.
			Assert.Equal(2047, b.read(got, 0, got.Length, out type));
			Assert.Equal(0, (int)(b.notified & IPFS_SESSION_IO.IN_BUF));
			Assert.Equal(1, b.read(got, 0, 1, out type));
			Assert.NotEqual(0, (int)(b.notified & IPFS_SESSION_IO.IN_BUF));

			// 2048 freed leave the remote a quarter of its buffer: not yet worth a block.
			a.notified = 0;
			// 2048 of 8192 is exactly a quarter, and sending needs more than a quarter free.
			a.receive(b.send());
			Assert.Equal(0, (int)a.notified);
			Assert.Null(sw_bytes(a.send()));
			b.read_all();
			a.receive(b.send());
			Assert.NotEqual(0, (int)(a.notified & IPFS_SESSION_IO.OUT_BUF));
			XMLBIN_RECEIVE second = a.send();
			// 1808 is 10000 - 8192, the rest of the first write.
			Assert.Equal("SB1808", sw_bytes(second));
			b.receive(second);
			Assert.Equal(new ArraySegment<byte>(data, 8192, 1808), b.read_all());

			// A packet goes whole or waits: 7000 bytes do not go into the 6384 free.
			Assert.Equal(7000, a.write(new byte[7000], 0, 7000, IPFS_DATA_TYPE.xml));
			Assert.Null(sw_bytes(a.send()));
			a.receive(b.send());
			Assert.Equal("PX7000", sw_bytes(a.send()));
		}

		[Fact]
		public void A_close_waits_for_the_blocks_before_it_unless_fast_and_refuses_a_session_not_yet_connected()
		{
			PEER a = new PEER("S", IPFS_SESSION_STATE.Connected, 8192, 8192), b = new PEER("S", IPFS_SESSION_STATE.Connected, 8192, 8192);
			a.write(new byte[] { 1, 2 }, 0, 2, IPFS_DATA_TYPE.fax_comm_page);
			XMLBIN_RECEIVE block0 = a.send();
			a.write(new byte[] { 3 }, 0, 1, IPFS_DATA_TYPE.fax_comm_page);
			XMLBIN_RECEIVE block1_and_close = a.send(true);

			// Block 1 and the close come before block 0: both wait for it, and the close for the
			// reader too.
			b.receive(block1_and_close);
			Assert.Equal(IPFS_SESSION_STATE.Connected, b.session_state);
			Assert.Equal(0, b.read_bytes_in_buffer);
			b.receive(block0);
			Assert.Equal(IPFS_SESSION_STATE.Connected, b.session_state);
			Assert.Equal(new byte[] { 1, 2, 3 }, b.read_all());
			Assert.Equal(IPFS_SESSION_STATE.Closed, b.session_state);
			Assert.NotEqual(0, (int)(b.notified & IPFS_SESSION_IO.DELAYED_CLOSE));
			Assert.Equal("Ok", b.close_status_str);

			// A fast close does not wait for the reader.
			PEER c = new PEER("T", IPFS_SESSION_STATE.Connected, 8192, 8192), d = new PEER("T", IPFS_SESSION_STATE.Connected, 8192, 8192);
			c.write(new byte[] { 1 }, 0, 1, IPFS_DATA_TYPE.fax_comm_page);
			// With a fast close, d closes at once though its byte is still unread.
			c.open_close_status = IPFS_SESSION.OC_STAT_FAST_CLOSE;
			d.receive(c.send(true));
			Assert.Equal(IPFS_SESSION_STATE.Closed, d.session_state);

			// A close that answers a session still waiting to connect refuses it.
			PEER e = new PEER("U", IPFS_SESSION_STATE.WaitOutboundConnect, 8192, 0), f = new PEER("U", IPFS_SESSION_STATE.Connected, 8192, 8192);
			e.receive(f.send(true));
			Assert.Equal(IPFS_SESSION_STATE.Closed, e.session_state);
			Assert.Equal(IPFS_SESSION.OC_STAT_SESSION_REJECTED, e.open_close_status);
			Assert.Equal((uint)IPFS_MSG_CLASS.UnknownIpfsRemoteErr, e.close_status_num);
		}
	}
}
