/*
 * Runs a small BOOTP/DHCP server and encodes and decodes its messages. BOOTP_DHCP.open binds UDP
 * port 67 and starts a background thread that polls the socket, parses each datagram with
 * BOOTP_DHCP_PKT.parse and passes requests to answer; close stops that thread before closing the
 * socket. answer reads and calls into the shared AUDIOCODES.audiocodes object, locking it while it
 * searches the board list. It then builds a reply packet, serializes it with to_bytes and sends it
 * to port 68. Addresses are held as host-order UInt32 values and read and written big-endian.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TalriVia
{
    public enum BOOTP_DHCP_OP : byte
    {
        REQUEST = 1,
        REPLY = 2
    };

    [Flags]
    public enum BOOTP_DHCP_FLAGS : ushort
    {
        BROADCAST = 0x8000
    }

    public enum DHCP_TYPE : byte
    {
        DISCOVER = 1,
        OFFER = 2,
        REQUEST = 3,
        DECLINE = 4,
        ACK = 5,
        NAK = 6,
        RELEASE = 7,
        INFORM = 8
    };

    /// <summary>
    /// Option codes as they appear on the wire. PAD and END are single bytes with no length; every
    /// other option is code, length, value.
    /// </summary>
    public enum BOOTP_DHCP_OPTION_CODE : byte
    {
        PAD = 0,
        SUBNET_MASK = 1,
        TIME_OFFSET = 2,
        GATEWAY = 3,
        TIME_SERVER = 4,
        NAME_SERVER = 5,
        DOMAIN_SERVER = 6,
        LOG_SERVER = 7,
        COOKIE_SERVER = 8,
        LPR_SERVER = 9,
        IMPRESS_SERVER = 10,
        RESOURCE_LOCATION_SERVER = 11,
        HOSTNAME = 12,
        BOOTSIZE = 13,
        DUMP_FILE = 14,
        DNSDOMAIN = 15,
        SWAP_SERV = 16,
        ROOT_PATH = 17,
        EXTEND_PATH = 18,
        IP_FORWARDING_ON = 19,
        NON_LCL_ROUTE_ON = 20,
        POLICY_FILTER = 21,
        MAXIPSIZE = 22,
        IPTTL = 23,
        PATH_MTU_TIMEOUT = 24,
        PATH_MTU_TABLE_SZ = 25,
        MTU = 26,
        ALL_SUBNETS_LCL_ON = 27,
        BROADCASTADDR = 28,
        MASK_DISCVRY_ON = 29,
        MASK_SUPPLIER_ON = 30,
        ROUTER_DISCVRY_ON = 31,
        ROUTER_SOLICIT_SERV = 32,
        STATIC_ROUTE = 33,
        TRAILER_ENCAPS_ON = 34,
        ARP_TIMEOUT = 35,
        ETHERNET_ENCAPS_ON = 36,
        TCP_TTL = 37,
        TCP_KALIVE_INTVL = 38,
        TCP_KALIVE_GRBG_ON = 39,
        NIS_DOMAIN = 40,
        NIS_SERV = 41,
        NTP_SERV = 42,
        VENDOR_SPECIFIC_INFO = 43,
        NETBIOS_NAME_SERV = 44,
        NETBIOS_DIST_SERV = 45,
        NETBIOS_NODE_TYPE = 46,
        NETBIOS_SCOPE = 47,
        XWIN_FONT_SERV = 48,
        XWIN_DISP_SERV = 49,
        REQUESTED_IP_ADDR = 50,
        LEASE_TIME = 51,
        OPTION_OVERLOAD = 52,
        DHCP_TYPE = 53,
        SERVER_ID = 54,
        REQUEST_LIST = 55,
        MESSAGE = 56,
        MAX_DHCP_SIZE = 57,
        T1_TIME = 58,
        T2_TIME = 59,
        CLASS_ID = 60,
        CLIENT_ID = 61,
        NW_IP_DOMAIN = 62,
        NW_IP_OPTIONS = 63,
        NISPLUS_DMAIN = 64,
        NISPLUS_SERVS = 65,
        TFTP_SERV_NAME = 66,
        OPT_BOOTFILE_NAME = 67,
        MOBILE_IP_AGENT = 68,
        SMTP_SERVS = 69,
        POP3_SERVS = 70,
        NNTP_SERVS = 71,
        WWW_SERVS = 72,
        FINGER_SERVS = 73,
        IRC_SERVS = 74,
        STREETTALK_SERVS = 75,
        STREETTALK_DA_SERVS = 76,
        USER_CLASS_ID = 77,
        SLPDA = 78,
        SLPSS = 79,
        AGENTOPT = 82,
        FQDN = 89,
        PXEARCHi = 93,
        PXENIIi = 94,
        PXECID = 95,
        MULTICST = 107,
        END = 255
    };

    /// <summary>
    /// One BOOTP/DHCP message (RFC 951/2131): the fixed header, then the magic cookie and the
    /// options. Addresses are kept in host order, as AUDIOCODES keeps them.
    /// </summary>
    public class BOOTP_DHCP_PKT
    {
        /// <summary>
        /// 236 bytes of fixed header plus the 4-byte magic cookie.
        /// </summary>
        private const Int32 OPTIONS_OFFSET = 240;
        /// <summary>
        /// Replies are padded with zeros to at least 300 bytes, the size of a classic BOOTP
        /// message.
        /// </summary>
        private const Int32 MIN_PKT_SIZE = 300;
        /// <summary>
        /// Marks that options follow the fixed header; parse and to_bytes both expect it at offsets
        /// 236 to 239.
        /// </summary>
        private static readonly Byte[] magic_cookie = { 99, 130, 83, 99 };

        public BOOTP_DHCP_OP op;
        /// <summary>
        /// The defaults describe Ethernet: hardware type 1 and a 6-byte address.
        /// </summary>
        public Byte htype = 1;
        public Byte hlen = 6;
        public Byte hops;
        public UInt32 xid;
        public UInt16 secs;
        public BOOTP_DHCP_FLAGS flags;
        public UInt32 ciaddr;
        public UInt32 yiaddr;
        public UInt32 siaddr;
        public UInt32 giaddr;
        public Byte[] chaddr = new Byte[16];
        public String sname = String.Empty;
        public String file = String.Empty;
        /// <summary>
        /// Keyed by code, so each option appears at most once. The value excludes the code and
        /// length bytes and must be at most 255 bytes to fit the one-byte length.
        /// </summary>
        public Dictionary<BOOTP_DHCP_OPTION_CODE, Byte[]> options = new Dictionary<BOOTP_DHCP_OPTION_CODE, Byte[]>();

        public String mac_addr_str
        {
            get
            {
                return AUDIOCODES.mac_addr_bytes_to_str(chaddr, hlen);
            }
        }

        /// <summary>
        /// The DHCP message type, or 0 for a plain BOOTP message.
        /// </summary>
        public DHCP_TYPE dhcp_type
        {
            get
            {
                Byte[] value;
                if (options.TryGetValue(BOOTP_DHCP_OPTION_CODE.DHCP_TYPE, out value) && value.Length == 1)
                    return (DHCP_TYPE)value[0];
                return 0;
            }
        }

        /// <summary>
        /// Reads the first four value bytes big-endian; a missing or shorter option gives 0.
        /// </summary>
        public UInt32 get_option_ip_addr(BOOTP_DHCP_OPTION_CODE code)
        {
            Byte[] value;
            if (options.TryGetValue(code, out value) && value.Length >= 4)
                return get_uint32(value, 0);
            return 0;
        }

        /// <summary>
        /// Replaces any earlier value for the code.
        /// </summary>
        public void set_option_uint32(BOOTP_DHCP_OPTION_CODE code, UInt32 value)
        {
            Byte[] b = new Byte[4];
            put_uint32(b, 0, value);
            options[code] = b;
        }

        /// <summary>
        /// Returns null for anything shorter than the fixed header. Options are read only after
        /// the magic cookie and up to END or the end of the buffer.
        /// </summary>
        public static BOOTP_DHCP_PKT parse(Byte[] buf, Int32 len)
        {
            // 236 bytes cover the header up to the end of file; the cookie and options are
            // optional.
            if (len < OPTIONS_OFFSET - magic_cookie.Length)
                return null;

            BOOTP_DHCP_PKT pkt = new BOOTP_DHCP_PKT();
            pkt.op = (BOOTP_DHCP_OP)buf[0];
            pkt.htype = buf[1];
            pkt.hlen = buf[2];
            pkt.hops = buf[3];
            pkt.xid = get_uint32(buf, 4);
            pkt.secs = (UInt16)((buf[8] << 8) | buf[9]);
            pkt.flags = (BOOTP_DHCP_FLAGS)((buf[10] << 8) | buf[11]);
            pkt.ciaddr = get_uint32(buf, 12);
            pkt.yiaddr = get_uint32(buf, 16);
            pkt.siaddr = get_uint32(buf, 20);
            pkt.giaddr = get_uint32(buf, 24);
            Buffer.BlockCopy(buf, 28, pkt.chaddr, 0, 16);
            pkt.sname = get_str(buf, 44, 64);
            pkt.file = get_str(buf, 108, 128);

            if (len >= OPTIONS_OFFSET && buf[236] == magic_cookie[0] && buf[237] == magic_cookie[1] &&
                buf[238] == magic_cookie[2] && buf[239] == magic_cookie[3])
            {
                Int32 i = OPTIONS_OFFSET;
                while (i < len && buf[i] != (Byte)BOOTP_DHCP_OPTION_CODE.END)
                {
                    if (buf[i] == (Byte)BOOTP_DHCP_OPTION_CODE.PAD)
                    {
                        i++;
                        continue;
                    }
                    // A missing length byte, or one that points past len, ends option reading and
                    // keeps what was read before it. A repeated code keeps its last value.
                    if (i + 1 >= len || i + 2 + buf[i + 1] > len)
                        break;
                    Byte[] value = new Byte[buf[i + 1]];
                    Buffer.BlockCopy(buf, i + 2, value, 0, value.Length);
                    pkt.options[(BOOTP_DHCP_OPTION_CODE)buf[i]] = value;
                    i += 2 + value.Length;
                }
            }

            return pkt;
        }

        public Byte[] to_bytes()
        {
            // The size is 240 header bytes, one END byte, and code, length and value for each
            // option. For example, three 4-byte options give 259, which is padded up to 300.
            Int32 len = OPTIONS_OFFSET + 1;
            foreach (Byte[] value in options.Values)
                len += 2 + value.Length;
            Byte[] buf = new Byte[Math.Max(len, MIN_PKT_SIZE)];

            buf[0] = (Byte)op;
            buf[1] = htype;
            buf[2] = hlen;
            buf[3] = hops;
            put_uint32(buf, 4, xid);
            buf[8] = (Byte)(secs >> 8);
            buf[9] = (Byte)secs;
            buf[10] = (Byte)((UInt16)flags >> 8);
            buf[11] = (Byte)flags;
            put_uint32(buf, 12, ciaddr);
            put_uint32(buf, 16, yiaddr);
            put_uint32(buf, 20, siaddr);
            put_uint32(buf, 24, giaddr);
            Buffer.BlockCopy(chaddr, 0, buf, 28, Math.Min(chaddr.Length, 16));
            // At most 63 and 127 characters are written, so each field keeps a terminating zero
            // from the zeroed buffer. Longer names are cut, and this also limits the ';'-joined
            // file list.
            Encoding.ASCII.GetBytes(sname, 0, Math.Min(sname.Length, 63), buf, 44);
            Encoding.ASCII.GetBytes(file, 0, Math.Min(file.Length, 127), buf, 108);
            Buffer.BlockCopy(magic_cookie, 0, buf, 236, 4);

            Int32 i = OPTIONS_OFFSET;
            // Options are written in dictionary enumeration order, which parse does not depend on.
            foreach (KeyValuePair<BOOTP_DHCP_OPTION_CODE, Byte[]> option in options)
            {
                buf[i++] = (Byte)option.Key;
                buf[i++] = (Byte)option.Value.Length;
                Buffer.BlockCopy(option.Value, 0, buf, i, option.Value.Length);
                i += option.Value.Length;
            }
            buf[i] = (Byte)BOOTP_DHCP_OPTION_CODE.END;

            return buf;
        }

        private static UInt32 get_uint32(Byte[] buf, Int32 offset)
        {
            return ((UInt32)buf[offset] << 24) | ((UInt32)buf[offset + 1] << 16) |
                ((UInt32)buf[offset + 2] << 8) | buf[offset + 3];
        }

        private static void put_uint32(Byte[] buf, Int32 offset, UInt32 value)
        {
            buf[offset] = (Byte)(value >> 24);
            buf[offset + 1] = (Byte)(value >> 16);
            buf[offset + 2] = (Byte)(value >> 8);
            buf[offset + 3] = (Byte)value;
        }

        private static String get_str(Byte[] buf, Int32 offset, Int32 size)
        {
            // The string ends at the first zero byte inside the field, or fills the whole field
            // when there is none.
            Int32 end = Array.IndexOf(buf, (Byte)0, offset, size);
            return Encoding.ASCII.GetString(buf, offset, (end < 0 ? offset + size : end) - offset);
        }
    }

    /// <summary>
    /// The BOOTP/DHCP server a board asks at start. A request is matched by MAC address to a
    /// board of AUDIOCODES.audiocodes (else a new board with the client's address), shown to the
    /// found board callback, which may set the board's address, and answered with the board's
    /// address, subnet mask, default gateway and DNS server. With do_bootp_download the reply also
    /// names the files to load by TFTP from this host: the firmware (followed by " -fb" when
    /// do_bootp_download_burn_firmware asks to burn it to flash) and the ini file, separated by
    /// ';'. A DHCP message is left to the network's DHCP server unless the bypass DHCP callback
    /// returns true for the board; then it gets an OFFER or ACK.
    /// </summary>
    public class BOOTP_DHCP
    {
        public static UInt16 server_port_number = 67;
        public static UInt16 client_port_number = 68;
        /// <summary>
        /// Where the reply to a client without an address goes.
        /// </summary>
        public static IPAddress broadcast_ip_address = IPAddress.Broadcast;

        private UdpClient udp_client;
        private Thread receive_thread;
        private volatile Boolean closing;

        public void open()
        {
            closing = false;
            // Port 67 is bound on every local address; if another server already holds it the
            // constructor throws and open fails.
            udp_client = new UdpClient(new IPEndPoint(IPAddress.Any, server_port_number));
            udp_client.EnableBroadcast = true;
            receive_thread = new Thread(receive_thread_proc);
            // A background thread does not keep the process alive if close is never called.
            receive_thread.IsBackground = true;
            receive_thread.Start();
        }

        public void close()
        {
            closing = true;
            // Join comes before Close: the thread notices closing within one poll, so the socket
            // is closed only after the thread has left its loop.
            receive_thread.Join();
            udp_client.Close();
        }

        private void receive_thread_proc()
        {
            while (!closing)
            {
                try
                {
                    // Poll waits 250000 microseconds, a quarter second, so the loop rechecks
                    // closing at least that often instead of blocking in Receive.
                    if (!udp_client.Client.Poll(250000, SelectMode.SelectRead))
                        continue;
                    IPEndPoint remote_ip_end_point = new IPEndPoint(IPAddress.Any, 0);
                    Byte[] buf = udp_client.Receive(ref remote_ip_end_point);
                    BOOTP_DHCP_PKT request = BOOTP_DHCP_PKT.parse(buf, buf.Length);
                    // Only op REQUEST is answered, so replies from other servers are ignored. Any
                    // exception, including one from answer or the callbacks, is swallowed so that
                    // one bad datagram does not stop the server.
                    if (request != null && request.op == BOOTP_DHCP_OP.REQUEST)
                        answer(request, remote_ip_end_point);
                }
                catch
                {
                }
            }
        }

        private void answer(BOOTP_DHCP_PKT request, IPEndPoint remote_ip_end_point)
        {
            AUDIOCODES audiocodes = AUDIOCODES.audiocodes;
            // The last argument tells received packets (false) from sent ones (true).
            if (audiocodes.bootp_pkt_callback != null)
                audiocodes.bootp_pkt_callback(request, server_port_number, remote_ip_end_point, false);

            String mac_addr_str = request.mac_addr_str;
            AUDIOCODES_BOARD board = null;
            // The lock keeps the board list from changing while it is searched; MAC strings are
            // compared ignoring case, and the callbacks below run outside the lock.
            lock (audiocodes)
            {
                foreach (AUDIOCODES_BOARD b in audiocodes.audiocodes_board_list)
                    if (String.Compare(b._mac_addr_str, mac_addr_str, true) == 0)
                    {
                        board = b;
                        break;
                    }
            }
            if (board == null)
            {
                // A board built here is only passed to the callbacks; this method does not add it
                // to audiocodes_board_list. Its address is the client's ciaddr, else its
                // requested-address option, else 0.
                board = new AUDIOCODES_BOARD();
                board.mac_addr_str = mac_addr_str;
                board.ip_addr = request.ciaddr != 0 ? request.ciaddr :
                    request.get_option_ip_addr(BOOTP_DHCP_OPTION_CODE.REQUESTED_IP_ADDR);
            }

            if (audiocodes.found_bootp_board_callback != null)
                audiocodes.found_bootp_board_callback(board);

            DHCP_TYPE dhcp_type = request.dhcp_type;
            // Plain BOOTP (type 0) always goes on. A DHCP message goes on only when it is a
            // DISCOVER or REQUEST and the bypass callback returns true for the board, so a DHCP
            // INFORM or RELEASE is never answered.
            if (dhcp_type != 0 && (dhcp_type != DHCP_TYPE.DISCOVER && dhcp_type != DHCP_TYPE.REQUEST ||
                audiocodes.bootp_bypass_dhcp_callback == null || !audiocodes.bootp_bypass_dhcp_callback(board)))
                return;
            // Without an address, either from the request or set by the found-board callback,
            // there is nothing to offer.
            if (board.ip_addr == 0)
                return;

            BOOTP_DHCP_PKT reply = new BOOTP_DHCP_PKT();
            reply.op = BOOTP_DHCP_OP.REPLY;
            reply.htype = request.htype;
            reply.hlen = request.hlen;
            reply.xid = request.xid;
            reply.flags = request.flags;
            reply.ciaddr = request.ciaddr;
            reply.giaddr = request.giaddr;
            reply.chaddr = request.chaddr;
            reply.yiaddr = board.ip_addr;

            // A client that already has an address is answered by unicast; one without an address
            // gets the reply on broadcast_ip_address.
            IPAddress reply_ip_address = request.ciaddr != 0 ?
                IPAddress.Parse(AUDIOCODES.ip_uint_to_str(request.ciaddr)) : broadcast_ip_address;
            // This host's address toward the board also becomes the DHCP server id below.
            reply.siaddr = AUDIOCODES.IPAddress_to_ip_uint(local_ip_address_to(board.ip_addr));

            // The subnet mask is always sent, even when it is 0; the gateway and DNS server are
            // sent only when set.
            reply.set_option_uint32(BOOTP_DHCP_OPTION_CODE.SUBNET_MASK, board.subnet_addr);
            if (board.gateway_addr != 0)
                reply.set_option_uint32(BOOTP_DHCP_OPTION_CODE.GATEWAY, board.gateway_addr);
            if (board.primary_dns_addr != 0)
                reply.set_option_uint32(BOOTP_DHCP_OPTION_CODE.DOMAIN_SERVER, board.primary_dns_addr);
            if (dhcp_type != 0)
            {
                // DISCOVER gets OFFER and REQUEST gets ACK; a lease time of 0xFFFFFFFF means an
                // infinite lease in DHCP.
                reply.options[BOOTP_DHCP_OPTION_CODE.DHCP_TYPE] = new Byte[] {
                    (Byte)(dhcp_type == DHCP_TYPE.DISCOVER ? DHCP_TYPE.OFFER : DHCP_TYPE.ACK) };
                reply.set_option_uint32(BOOTP_DHCP_OPTION_CODE.SERVER_ID, reply.siaddr);
                reply.set_option_uint32(BOOTP_DHCP_OPTION_CODE.LEASE_TIME, UInt32.MaxValue);
            }

            if (audiocodes.do_bootp_download)
            {
                List<String> files = new List<String>();
                if (!String.IsNullOrEmpty(board.firmware_file_name))
                    files.Add(audiocodes.do_bootp_download_burn_firmware ?
                        board.firmware_file_name + " -fb" : board.firmware_file_name);
                if (!String.IsNullOrEmpty(board.ini_file_name))
                    files.Add(board.ini_file_name);
                // For example, firmware fw.cmp with burning and ini b.ini give "fw.cmp -fb;b.ini";
                // with neither name set the field stays empty.
                reply.file = String.Join(";", files.ToArray());
            }

            IPEndPoint reply_ip_end_point = new IPEndPoint(reply_ip_address, client_port_number);
            Byte[] buf = reply.to_bytes();
            udp_client.Send(buf, buf.Length, reply_ip_end_point);
            if (audiocodes.bootp_pkt_callback != null)
                audiocodes.bootp_pkt_callback(reply, server_port_number, reply_ip_end_point, true);
        }

        /// <summary>
        /// The address of this host on the way to ip_addr: the TFTP server the board is sent to.
        /// </summary>
        private static IPAddress local_ip_address_to(UInt32 ip_addr)
        {
            try
            {
                // Connecting a UDP socket sends nothing; it only lets the system pick the route,
                // and with it the local address.
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(IPAddress.Parse(AUDIOCODES.ip_uint_to_str(ip_addr)), client_port_number);
                    return ((IPEndPoint)s.LocalEndPoint).Address;
                }
            }
            catch
            {
                // Any failure, such as an unparsable address, gives IPAddress.Any.
                return IPAddress.Any;
            }
        }
    }
}
