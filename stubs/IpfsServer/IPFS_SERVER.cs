// Stand-in for the IPFS fax service, which is not here: its connection server (login, send and
// receive requests) and its port server (the sessions' data), one HTTP server on 127.0.0.1 that
// answers the exchanges of the library's IPFS_CLIENT in the x-XmlBin framing, with the IPFS core's session
// packets over the project's own IPFS_SESSION. It knows the accounts it is given and refuses a
// login with a wrong account or password; it judges no licence or product key.
// Its port server is the DotFax end of a net port: the fax a DOTFAX_COMMUNICATOR sends over one
// (DOTFAX_START_SEND_PORT as the session's pre-open XML, then page data and DOTFAX_END_SEND_PAGE,
// answered with DOTFAX_PORT and FAX_STATUS) is stored as fax_<n>.tif in its folder (its pages
// in the first coding and page type the call allows, T.4 1D and A4 if it names none), and then
// handed to the receiving side: offered (RR) to a logged-in client whose receive state lets it,
// with DOTFAX_PORT as the pre-open XML, its pages, and each page's end as a DOTFAX_PORT. offer()
// hands on any fax TIFF the same way.
//   mono IpfsServer.exe <folder> <account> <password> [port]   (port 8090 by default; the
//   client's LoginUrl is http://127.0.0.1:<port>/ipfs/login)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

namespace TalriVia.Stubs
{
	public class IPFS_SERVER : IDisposable
	{
		public readonly int port;
		public readonly string folder;
		public readonly string login_url;
		/// <summary>The logins refused so far.</summary>
		public int refused_login_count;

		private const int park_seconds = 20;
		private readonly IPFS_BUF_CFG buf_cfg = new IPFS_BUF_CFG(new XmlDocument(), false, 16384, 16384);
		private readonly Dictionary<string, string> accounts = new Dictionary<string, string>();
		private readonly Dictionary<string, LOGIN> logins = new Dictionary<string, LOGIN>();
		private readonly Dictionary<string, SERVER_SESSION> sessions = new Dictionary<string, SERVER_SESSION>();
		private readonly Queue<OFFER> offers = new Queue<OFFER>();
		private readonly AutoResetEvent offer_event = new AutoResetEvent(false);
		private readonly HttpListener listener = new HttpListener();
		private readonly IPFS_ACTIVITY_LOG_SERVER log;
		private int fax_count;
		private volatile bool stopping;

		private class LOGIN
		{
			public string id, account;
			public IPFS_RECEIVE_STATE receive_state;
			public int max_receive_sessions, receive_sessions;
			public bool logged_out;
			public readonly Dictionary<string, CONNECTION> connections = new Dictionary<string, CONNECTION>();
		}

		/// <summary>A client's connection: its login and instance (CI); what the host sends on it.</summary>
		private class CONNECTION
		{
			public LOGIN login;
			public readonly List<string> requests = new List<string>();
			public readonly AutoResetEvent wake = new AutoResetEvent(false);
		}

		private class OFFER
		{
			public string tiff_path, caller_id, remote_csid;
		}

		private class SERVER_SESSION : IPFS_SESSION
		{
			private readonly IPFS_SERVER server;
			public CONNECTION conn;
			public LOGIN login;
			public OFFER offer;

			public SERVER_SESSION(IPFS_SERVER server) : base(server.buf_cfg)
			{
				this.server = server;
			}

			internal override void io_notification(IPFS_SESSION_IO io)
			{
				server.wake(conn);
			}

			public override bool flush(int wait_ms, bool wait_for_remote_receive)
			{
				server.wake(conn);
				return do_flush(wait_ms, wait_for_remote_receive);
			}

			public override void close_session(int flush_ms)
			{
				if (flush_ms > 0)
					flush(flush_ms, false);
				lock (this)
					if (_session_state != IPFS_SESSION_STATE.Closed)
					{
						_session_state = IPFS_SESSION_STATE.StartClose;
						open_close_status = flush_ms < 0 ? OC_STAT_FAST_CLOSE : OC_STAT_NO_ERROR;
					}
				server.wake(conn);
			}
		}

		/// <summary>Serves on 127.0.0.1:port (0 takes a free one), storing into folder.</summary>
		public IPFS_SERVER(string folder, int port, string account, string password)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			this.port = port;
			this.folder = folder;
			login_url = "http://127.0.0.1:" + port + "/ipfs/login";
			accounts[account] = password;
			Directory.CreateDirectory(folder);
			log = new IPFS_ACTIVITY_LOG_SERVER(Path.Combine(Path.GetFullPath(folder), "server.log"), "Normal", "Server");
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			new Thread(serve) { IsBackground = true }.Start();
			new Thread(hand_on_offers) { IsBackground = true }.Start();
		}

		/// <summary>Hands a fax TIFF to the receiving side.</summary>
		public void offer(string tiff_path, string caller_id, string remote_csid)
		{
			lock (offers)
				offers.Enqueue(new OFFER { tiff_path = tiff_path, caller_id = caller_id, remote_csid = remote_csid });
			offer_event.Set();
		}

		public void Dispose()
		{
			stopping = true;
			listener.Close();
			offer_event.Set();
			lock (logins)
				foreach (LOGIN login in logins.Values)
					foreach (CONNECTION conn in login.connections.Values)
						conn.wake.Set();
			log.Dispose();
		}

		public static void Main(string[] args)
		{
			using (IPFS_SERVER server = new IPFS_SERVER(args[0], args.Length > 3 ? int.Parse(args[3]) : 8090, args[1], args[2]))
			{
				Console.WriteLine("IPFS server stand-in at " + server.login_url + ", storing into " + server.folder);
				Thread.Sleep(Timeout.Infinite);
			}
		}

		private void serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch { return; }
				new Thread(() =>
				{
					try { answer(ctx); }
					catch (Exception e) { log.write(e); ctx.Response.StatusCode = 500; }
					try { ctx.Response.Close(); }
					catch { }
				}) { IsBackground = true }.Start();
			}
		}

		private void wake(CONNECTION conn)
		{
			if (conn != null)
				conn.wake.Set();
		}

		//---------------------------------------------------------------------------

		private void answer(HttpListenerContext ctx)
		{
			XMLBIN_RECEIVE request = XMLBIN.parse_x_xmlbin(ctx.Request.Headers[XMLBIN.x_xmlbin_header] ?? string.Empty) ?? new XMLBIN_RECEIVE();
			if (!request.stream_to_doc(ctx.Request.InputStream))
			{
				ctx.Response.StatusCode = 400;
				return;
			}
			XML_TEXT_TAGLIST tl = new XML_TEXT_TAGLIST();
			XMLBIN_SEND xmlbs = new XMLBIN_SEND();

			if (request.DocumentElement.Name == "IPFSConSrv")
				login(request.DocumentElement.SelectSingleNode("Login"), tl);
			else
			{
				CONNECTION conn = connection(request.DocumentElement);
				if (conn == null)
				{
					ctx.Response.StatusCode = 403;
					return;
				}
				host_request(conn, request);
				answer_host_request(conn, IPFS_CORE.xml_attr_int(request.DocumentElement.Attributes, IPFS_CORE.ParkSeconds_str), tl, xmlbs);
			}

			tl.xml_text_writer.Flush();
			int bin_size = xmlbs.bin_stream == null ? 0 : (int)xmlbs.bin_stream.Length;
			ctx.Response.ContentType = "application/octet-stream";
			ctx.Response.Headers.Add(XMLBIN.x_xmlbin_header, XMLBIN.make_x_xmlbin_header_value((int)tl.ms.Length, bin_size));
			ctx.Response.ContentLength64 = tl.ms.Length + bin_size;
			tl.ms.WriteTo(ctx.Response.OutputStream);
			if (bin_size > 0)
				xmlbs.bin_stream.WriteTo(ctx.Response.OutputStream);
		}

		/// <summary>
		/// Login: the account's password, as the client sends it (PW3 of its PW2), must match.
		/// </summary>
		private void login(XmlNode node, XML_TEXT_TAGLIST tl)
		{
			string account = IPFS_CORE.xml_attr_str(node.Attributes, IPFS_CORE.AccountId_str), password;
			tl.BeginSection("IPFSConSrv");
			tl.BeginSection("LoginResponse");
			if (accounts.TryGetValue(account, out password)
				&& IPFS_CORE.xml_attr_str(node.Attributes, IPFS_CORE.Password3_str) == IPFS_CORE.pw3(IPFS_CORE.pw2(password, true)))
			{
				LOGIN login = new LOGIN
				{
					id = IPFS_CORE.make_id_str(),
					account = account,
					receive_state = (IPFS_RECEIVE_STATE)IPFS_CORE.xml_attr_int(node.Attributes, IPFS_CORE.ClientRcvState_str),
					max_receive_sessions = IPFS_CORE.xml_attr_int(node.Attributes, IPFS_CORE.MaxRcvSessionCount_str),
				};
				lock (logins)
					logins[login.id] = login;
				tl.AddAttr(IPFS_CORE.Stat_str, "0");
				tl.AddAttr(IPFS_CORE.Identification_str, login.id);
				tl.AddAttr(IPFS_CORE.ConnectionServerUrl_str, "http://127.0.0.1:" + port + "/ipfs/cs");
				tl.AddAttr(IPFS_CORE.ParkSeconds_str, park_seconds.ToString());
				log.write("Login " + account);
			}
			else
			{
				Interlocked.Increment(ref refused_login_count);
				tl.AddAttr(IPFS_CORE.Stat_str, IPFS_SESSION.OC_STAT_SESSION_REJECTED.ToString());
				tl.AddTag("Status", "Login refused: wrong account or password");
				log.write("Login refused " + account);
			}
			tl.EndSection();
			tl.EndSection();
			offer_event.Set();
		}

		private CONNECTION connection(XmlNode root)
		{
			LOGIN login;
			CONNECTION conn;
			string instance = IPFS_CORE.xml_attr_str(root.Attributes, IPFS_CORE.ClientInstance_str);
			lock (logins)
			{
				if (!logins.TryGetValue(IPFS_CORE.xml_attr_str(root.Attributes, IPFS_CORE.Identification_str), out login) || login.logged_out)
					return null;
				if (!login.connections.TryGetValue(instance, out conn))
					login.connections[instance] = conn = new CONNECTION { login = login };
			}
			return conn;
		}

		/// <summary>The client's requests and session packets.</summary>
		private void host_request(CONNECTION conn, XMLBIN_RECEIVE request)
		{
			foreach (XmlNode node in request.DocumentElement.ChildNodes)
			{
				if (node.NodeType != XmlNodeType.Element)
					continue;
				XmlAttributeCollection attrs = node.Attributes;
				switch (node.Name)
				{
					case IPFS_CORE.SetReceiveState_str:
						lock (logins)
						{
							conn.login.receive_state = (IPFS_RECEIVE_STATE)IPFS_CORE.xml_attr_int(attrs, IPFS_CORE.ClientRcvState_str);
							conn.login.max_receive_sessions = IPFS_CORE.xml_attr_int(attrs, IPFS_CORE.MaxRcvSessionCount_str);
						}
						offer_event.Set();
						continue;

					case IPFS_CORE.LogOut_str:
						lock (logins)
						{
							conn.login.logged_out = true;
							logins.Remove(conn.login.id);
							foreach (CONNECTION c in conn.login.connections.Values)
								c.wake.Set();
						}
						continue;

					case IPFS_CORE.SendRequest_str:
						send_request(conn, node);
						continue;
				}

				SERVER_SESSION session;
				lock (sessions)
					sessions.TryGetValue(IPFS_CORE.xml_attr_str(attrs, IPFS_CORE.SessionId_str), out session);
				if (session == null)
					continue;

				IPFS_SESSION_IO flags = 0;
				bool queue = false;
				lock (session)
				{
					// The session's packets go over the connection they come from.
					session.conn = conn;
					switch (node.Name)
					{
						case IPFS_CORE.ReceiveRequestAck_str:
							if (session._session_state == IPFS_SESSION_STATE.WaitOutboundConnect)
							{
								session.set_remote_receive_space_in_buffer(IPFS_CORE.xml_attr_int(attrs, IPFS_CORE.MaxCliRcv_str));
								session._session_state = IPFS_SESSION_STATE.Connected;
								session.send_first_write_ack_to_remote = queue = true;
								flags |= IPFS_SESSION_IO.ACTION_EVENT;
							}
							break;

						case IPFS_CORE.ReceiveRequestNak_str:
							session._session_state = IPFS_SESSION_STATE.Closed;
							flags |= IPFS_SESSION_IO.ACTION_EVENT;
							break;

						case IPFS_CORE.SessionWrite_str:
							session.import_xml_data(request, node, ref flags);
							break;

						case IPFS_CORE.SessionUpdate_str:
							queue = session.add_remote_freed_this_much(IPFS_CORE.xml_attr_int(attrs, IPFS_CORE.FreedBytes_str));
							break;

						case IPFS_CORE.CloseSession_str:
							session.parse_CloseSession_node(node);
							break;
					}
				}
				if (session.session_state == IPFS_SESSION_STATE.Closed)
					lock (sessions)
						sessions.Remove(session.session_id_str);
				if ((flags & IPFS_SESSION_IO.ACTION_EVENT) != 0)
					session.set_action_event();
				if (queue)
					wake(conn);
			}
		}

		/// <summary>
		/// What the host has for the connection: its requests (SRA, RR) and its sessions' packets
		/// and closes. A parked request waits up to its PS seconds for something to send.
		/// </summary>
		private void answer_host_request(CONNECTION conn, int park_seconds, XML_TEXT_TAGLIST tl, XMLBIN_SEND xmlbs)
		{
			IPFS_TIMEOUT to = new IPFS_TIMEOUT(park_seconds * 1000);
			tl.BeginSection("IPFS");
			for (;;)
			{
				int length = 0;
				lock (logins)
				{
					foreach (string request in conn.requests)
						tl.AddRaw(request);
					length += conn.requests.Count;
					conn.requests.Clear();
				}

				List<SERVER_SESSION> bound = new List<SERVER_SESSION>();
				lock (sessions)
					foreach (SERVER_SESSION session in sessions.Values)
						if (session.conn == conn)
							bound.Add(session);
				foreach (SERVER_SESSION session in bound)
				{
					IPFS_SESSION_IO flags = 0;
					lock (session)
					{
						length += session.export_xml_data_and_receive_freed(tl.xml_text_writer, xmlbs, ref flags);
						if (session._session_state == IPFS_SESSION_STATE.StartClose)
						{
							session.emit_CloseSession_xml(tl);
							length++;
						}
					}
					if (session.session_state == IPFS_SESSION_STATE.Closed)
						lock (sessions)
							sessions.Remove(session.session_id_str);
					if ((flags & IPFS_SESSION_IO.ACTION_EVENT) != 0)
						session.set_action_event();
				}

				int remaining_ms = park_seconds * 1000 - to.get_elapsed_ticks();
				if (length > 0 || remaining_ms <= 0 || stopping || conn.login.logged_out)
					break;
				conn.wake.WaitOne(remaining_ms, false);
			}
			tl.EndSection();
		}

		//---------------------------------------------------------------------------

		private static string element(string name, params string[] attrs_and_children)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement e = doc.CreateElement(name);
			for (int i = 0; i + 1 < attrs_and_children.Length; i += 2)
				if (attrs_and_children[i].EndsWith("Xml"))
					e.AppendChild(doc.CreateElement(attrs_and_children[i])).InnerText = attrs_and_children[i + 1];
				else
					e.SetAttribute(attrs_and_children[i], attrs_and_children[i + 1]);
			return e.OuterXml;
		}

		private string port_server_url
		{
			get { return "http://127.0.0.1:" + port + "/ipfs/ps"; }
		}

		/// <summary>A fax the client sends: taken at once, its data on the port server.</summary>
		private void send_request(CONNECTION conn, XmlNode node)
		{
			SERVER_SESSION session = new SERVER_SESSION(this);
			session.init_remote_started(IPFS_CORE.xml_node_str(node, IPFS_CORE.ConServPreOpenXml_str, null),
				IPFS_CORE.xml_node_str(node, IPFS_CORE.EndPointPreOpenXml_str, null),
				IPFS_CORE.xml_attr_str(node.Attributes, IPFS_CORE.SessionId_str), IPFS_SESSION_STATE.WaitInboundConnect,
				IPFS_CORE.xml_attr_int(node.Attributes, IPFS_CORE.MaxCliRcv_str), false, log, IPFS_SESSION.TRACE_MODE.None);
			session.login = conn.login;
			lock (sessions)
				sessions[session.session_id_str] = session;
			lock (logins)
				conn.requests.Add(element(IPFS_CORE.SendRequestAck_str, IPFS_CORE.SessionId_str, session.session_id_str,
					IPFS_CORE.MaxSrvRcv_str, buf_cfg.in_size.ToString(), IPFS_CORE.PortServerUrl_str, port_server_url));
			new Thread(() => receive_fax(session)) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The DotFax end of a send: a port whose A4 pages go as a fax TIFF stores them; each page's
		/// end counted (page_count), the last one ending the call (all done). The fax is then
		/// stored and handed on.
		/// </summary>
		private void receive_fax(SERVER_SESSION session)
		{
			DOTFAX_NET_SESSION net = new DOTFAX_NET_SESSION(session, log);
			List<MemoryStream> pages = new List<MemoryStream>();
			MemoryStream page = new MemoryStream();
			DOTFAX_START_SEND_PORT start;
			FAX_IMAGE_TYPES coding, page_type;
			try
			{
				if (!wait_for_connect(session))
					return;
				start = (DOTFAX_START_SEND_PORT)new DOTFAX_XML_DESERIALIZER(session.endpoint_pre_open_xml).read_object(new Type[] { typeof(DOTFAX_START_SEND_PORT) });
				DOTFAX_PORT port = new_port(FAX_STATUS_MODE.SENDING, FAX_PROTOCOL_STATE.SENDING);
				coding = first(start.allowed_image_types & (FAX_IMAGE_TYPES.AT_1D_2D | FAX_IMAGE_TYPES.T6_IMAGE_TYPE_MASK), FAX_IMAGE_TYPES.AT_1D);
				port.fax_status.current_image_type = page_type = first(start.allowed_image_types & FAX_IMAGE_TYPES.ANY_PORTA_FAX_PAGE, FAX_IMAGE_TYPES.FAX_A4);
				port.fax_comm.dial_number = start.dial_number;
				port.fax_comm.local_csid = start.local_csid;
				net.ipfs_write_object(port);

				for (;;)
				{
					IPFS_DATA_TYPE type;
					byte[] data = net.ipfs_read(out type, DOTFAX_NET_SESSION.read_packet_timeout_msecs);
					if ((type & IPFS_DATA_TYPE.xml) == 0)
					{
						page.Write(data, 0, data.Length);
						continue;
					}
					DOTFAX_END_SEND_PAGE end = new DOTFAX_XML_DESERIALIZER(data).read_object(new Type[] { typeof(DOTFAX_END_SEND_PAGE) }) as DOTFAX_END_SEND_PAGE;
					if (end == null)
						continue;
					pages.Add(page);
					page = new MemoryStream();
					FAX_STATUS status = port.fax_status;
					status.page_count++;
					status.status_delta_bits = FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK;
					if (!end.more_pages_to_follow)
					{
						status.mode |= FAX_STATUS_MODE.FAX_ALL_DONE_MASK;
						status.protocol_state = FAX_PROTOCOL_STATE.IDLE;
						status.status_delta_bits |= FAX_STATUS_DELTA_BITS.MODE_DELTA_MASK | FAX_STATUS_DELTA_BITS.PROTOCOL_STATE_DELTA_MASK;
					}
					net.ipfs_write_object(status);
					if (!end.more_pages_to_follow)
						break;
				}
			}
			catch (Exception e)
			{
				log.write(e);
				session.close_session(-1);
				return;
			}

			string tiff_path = Path.Combine(folder, "fax_" + Interlocked.Increment(ref fax_count) + ".tif");
			TIFF_FILE_WRITER writer = new TIFF_FILE_WRITER();
			writer.create(tiff_path);
			foreach (MemoryStream p in pages)
			{
				writer.start_write_page(new TIFF_PAGE(coding == FAX_IMAGE_TYPES.T6_IMAGE_TYPE_MASK ? TIFF_UTIL_COMPRESSION.MMR
					: coding == FAX_IMAGE_TYPES.AT_2D ? TIFF_UTIL_COMPRESSION.MR : TIFF_UTIL_COMPRESSION.MH, 1728, 1, 204,
					(page_type & (FAX_IMAGE_TYPES.FAX_US_LETTER_HI_VERT_RES | FAX_IMAGE_TYPES.FAX_US_LEGAL_HI_VERT_RES | FAX_IMAGE_TYPES.FAX_A4_HI_VERT_RES)) != 0 ? 391u
					: (page_type & (FAX_IMAGE_TYPES.FAX_US_LETTER_VERT_RES | FAX_IMAGE_TYPES.FAX_US_LEGAL_VERT_RES | FAX_IMAGE_TYPES.FAX_A4_VERT_RES)) != 0 ? 196u : 98u,
					"TalriVia", null));
				writer.write_image_data(p.GetBuffer(), 0, (int)p.Length);
				writer.end_write_page(PAGE_LINES.count(p, coding));
			}
			writer.update_page_counts();
			writer.close();
			log.write("Stored " + tiff_path + " for " + start.dial_number);

			// The client ends the session once it has the last status.
			wait_for_close(session);
			offer(tiff_path, session.login.account, start.local_csid);
		}

		/// <summary>The lowest of the types, or otherwise when there is none.</summary>
		private static FAX_IMAGE_TYPES first(FAX_IMAGE_TYPES types, FAX_IMAGE_TYPES otherwise)
		{
			return types == 0 ? otherwise : (FAX_IMAGE_TYPES)((ulong)types & (~(ulong)types + 1));
		}

		private static DOTFAX_PORT new_port(FAX_STATUS_MODE mode, FAX_PROTOCOL_STATE protocol_state)
		{
			DOTFAX_PORT port = new DOTFAX_PORT("IPFS", new FAX_DEVICE());
			port.device.fax_device.fax_device_name = "IPFS_PORT";
			port.fax_comm = new FAX_COMM();
			port.fax_status = new FAX_STATUS();
			port.fax_status.mode = mode;
			port.fax_status.protocol_state = protocol_state;
			port.fax_status.current_image_type = FAX_IMAGE_TYPES.FAX_A4;
			port.fax_status.status_delta_bits = FAX_STATUS_DELTA_BITS.ALL;
			return port;
		}

		private bool wait_for_connect(SERVER_SESSION session)
		{
			for (int i = 0; i < 300; i++)
			{
				IPFS_SESSION_STATE state = session.session_state;
				if (state == IPFS_SESSION_STATE.Connected)
					return true;
				if (state == IPFS_SESSION_STATE.Closed || stopping)
					return false;
				session.action_event.WaitOne(100, false);
			}
			session.close_session(-1);
			return false;
		}

		private void wait_for_close(SERVER_SESSION session)
		{
			for (int i = 0; i < 300 && session.session_state != IPFS_SESSION_STATE.Closed && !stopping; i++)
				Thread.Sleep(100);
			if (session.session_state != IPFS_SESSION_STATE.Closed)
				session.close_session(-1);
		}

		//---------------------------------------------------------------------------

		/// <summary>
		/// Hands each fax on to a logged-in client whose receive state lets it and that has room
		/// for another receive session; a fax refused (RRN) waits for the next chance.
		/// </summary>
		private void hand_on_offers()
		{
			while (!stopping)
			{
				offer_event.WaitOne(1000, false);
				for (;;)
				{
					OFFER offer;
					LOGIN login = null;
					CONNECTION conn = null;
					lock (offers)
					{
						if (offers.Count == 0)
							break;
						offer = offers.Peek();
					}
					lock (logins)
						foreach (LOGIN l in logins.Values)
							if (l.receive_state != IPFS_RECEIVE_STATE.DisableReceive && l.receive_sessions < l.max_receive_sessions
								&& l.connections.TryGetValue(string.Empty, out conn))
							{
								login = l;
								login.receive_sessions++;
								break;
							}
					if (login == null)
						break;
					lock (offers)
						offers.Dequeue();

					SERVER_SESSION session = new SERVER_SESSION(this);
					DOTFAX_PORT port = new_port(FAX_STATUS_MODE.RECEIVING_MASK, FAX_PROTOCOL_STATE.RECEIVING);
					port.fax_comm.caller_id = offer.caller_id;
					port.fax_comm.remote_csid = offer.remote_csid;
					session.init_local_started(null, DOTFAX_XML_SERIALIZER.write_object_to_xml_str(port), IPFS_CORE.create_session_id(),
						false, IPFS_SESSION_STATE.WaitOutboundConnect, log, IPFS_SESSION.TRACE_MODE.None);
					session.login = login;
					session.offer = offer;
					lock (sessions)
						sessions[session.session_id_str] = session;
					lock (logins)
						conn.requests.Add(element(IPFS_CORE.ReceiveRequest_str, IPFS_CORE.SessionId_str, session.session_id_str,
							IPFS_CORE.MaxSrvRcv_str, buf_cfg.in_size.ToString(), IPFS_CORE.PortServerUrl_str, port_server_url,
							IPFS_CORE.EndPointPreOpenXml_str, session.endpoint_pre_open_xml));
					wake(conn);
					new Thread(() => send_fax(session, port)) { IsBackground = true }.Start();
				}
			}
		}

		/// <summary>
		/// The DotFax end of a receive: once the client accepts (DOTFAX_ACCEPT_RECEIVE), each page's
		/// data, then its end as the port with its scan line count, waiting for the client's
		/// DOTFAX_NEXT_RECEIVE_PAGE before the next page; the last page's end ends the call.
		/// </summary>
		private void send_fax(SERVER_SESSION session, DOTFAX_PORT port)
		{
			DOTFAX_NET_SESSION net = new DOTFAX_NET_SESSION(session, log);
			bool delivered = false;
			try
			{
				if (!wait_for_connect(session))
					return;
				IPFS_DATA_TYPE type;
				net.ipfs_read(out type, DOTFAX_NET_SESSION.read_packet_timeout_msecs);

				TIFF_FILE_READER reader = new TIFF_FILE_READER();
				reader.open(new MemoryStream(File.ReadAllBytes(session.offer.tiff_path)));
				byte[] buffer = new byte[4096];
				for (bool more = reader.next_read_page(); more; )
				{
					int n;
					while ((n = reader.read_image_data(buffer, 0, buffer.Length)) > 0)
						net.ipfs_write(buffer, 0, n, IPFS_DATA_TYPE.fax_comm_page);
					uint lines = reader.page.length;
					more = reader.next_read_page();

					FAX_STATUS status = port.fax_status;
					status.mode |= FAX_STATUS_MODE.protocol_msg_received;
					status.end_of_page_scan_line_count = lines;
					status.page_count++;
					status.status_delta_bits = FAX_STATUS_DELTA_BITS.MODE_DELTA_MASK | FAX_STATUS_DELTA_BITS.PAGE_COUNT_DELTA_MASK | FAX_STATUS_DELTA_BITS.TRANSFER_PAGE_NUMBER_DELTA_MASK;
					if (!more)
					{
						status.protocol_state = FAX_PROTOCOL_STATE.IDLE;
						status.status_delta_bits |= FAX_STATUS_DELTA_BITS.PROTOCOL_STATE_DELTA_MASK;
					}
					net.ipfs_write_object(port);
					if (more)
					{
						for (object next = null; next == null; )
							next = new DOTFAX_XML_DESERIALIZER(net.ipfs_read(out type, DOTFAX_NET_SESSION.read_packet_timeout_msecs))
								.read_object(new Type[] { typeof(DOTFAX_NEXT_RECEIVE_PAGE) });
						status.mode &= ~FAX_STATUS_MODE.protocol_msg_received;
						status.transfer_page_number++;
					}
				}
				reader.close();
				delivered = true;
				log.write("Handed on " + session.offer.tiff_path);
				wait_for_close(session);
			}
			catch (Exception e)
			{
				log.write(e);
				session.close_session(-1);
			}
			finally
			{
				lock (logins)
					session.login.receive_sessions--;
				if (!delivered && !stopping)
					lock (offers)
						offers.Enqueue(session.offer);
			}
		}
	}
}
