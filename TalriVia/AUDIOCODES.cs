/*
 * Keeps a registry of networked gateway boards and runs the host-side services they use: syslog, a
 * native TFTP server, browse discovery and BOOTP/DHCP. Constructing AUDIOCODES publishes the
 * static instance and captures the host's IPv4 gateway, mask and DNS, which boards created later
 * copy as their defaults. open stores the user callbacks and starts the services selected by the
 * do_ flags. close stops them and sets a flag that drops TFTP events and new boards until open
 * runs again. Each AUDIOCODES_BOARD queries or configures its board over SNMP, and its board-info
 * query runs on a background thread whose result is published under the board's lock and polled.
 */
using System.Net;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.IO;
using System.Net.NetworkInformation;

namespace TalriVia
{
    /// <summary>
    /// Single owner of board discovery, TFTP, BOOTP and syslog services. The constructor sets the
    /// static audiocodes instance that boards read network defaults from.
    /// </summary>
    public class AUDIOCODES
    {
        #region Callback delegates

        /// <summary>
        /// The board is null when no listed board has the event's remote address. The object is the
        /// marshalled copy of the native structure, and it is null for an event type the handler's
        /// switch does not recognise.
        /// </summary>
        public delegate void TFTP_MESSAGE_HANDLER_CALLBACK(AUDIOCODES_BOARD board,
            acTTFTPEventMsgType event_msg_type, IntPtr event_info_ptr, object event_info_object);

        public delegate void FOUND_AUDIOCODES_BROWSE_BOARD_CALLBACK(AUDIOCODES_BOARD board);
        public delegate void BOOTP_PKT_CALLBACK(BOOTP_DHCP_PKT pkt, UInt16 local_port_number,
            IPEndPoint remote_ip_end_point, Boolean is_send);
        public delegate void FOUND_BOOTP_BOARD_CALLBACK(AUDIOCODES_BOARD board);
        public delegate Boolean BOOTP_BYPASS_DHCP_CALLBACK(AUDIOCODES_BOARD board);
        public delegate void SYSLOG_CALLBACK(String pkt_str, SYSLOG_FACILITY facility, SYSLOG_SEVERITY severity,
            IPEndPoint remote_ip_end_point);

        #endregion

        /// <summary>
        /// Set by the most recent constructor call. Board constructors read it to copy host
        /// defaults, and the board address setters read it for their zero fallback without checking
        /// it for null.
        /// </summary>
        public static AUDIOCODES audiocodes = null;
        /// <summary>
        /// Passed to the native TFTP server as its root path in open.
        /// </summary>
        public string firmware_and_config_dir = Path.Combine(FB_PATH.fb_utils_dir_name, "AudioCodes");
        /// <summary>
        /// add_audiocodes_board_to_list, delete_audiocodes_board_from_list and the TFTP handler
        /// lock on the AUDIOCODES instance while they read or change this list.
        /// </summary>
        public List<AUDIOCODES_BOARD> audiocodes_board_list = new List<AUDIOCODES_BOARD>();
        public Boolean do_bootp_download;
        public Boolean do_bootp_download_burn_firmware;

        /// <summary>
        /// When true, open creates an AUDIOCODES_BROWSE with browse_flags and starts it.
        /// </summary>
        public Boolean do_browse = true;
        public String browse_flags = "aco=1";

        public Boolean do_tftp_server = true;

        public Boolean do_bootp = true;

        public Boolean do_syslog = true;
        public UInt16 syslog_port_number = 514;

        /// <summary>
        /// Filled by the constructor through IPAddress_to_ip_uint. Boards copy it as their default
        /// mask and also fall back to it when given a zero mask.
        /// </summary>
        internal UInt32 subnet_addr;
        public String subnet_addr_str
        {
            get
            {
                return ip_uint_to_str(subnet_addr);
            }
            set
            {
                // An input that fails to parse leaves the previous value unchanged.
                try
                {
                    this.subnet_addr = str_to_ip_uint(value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Filled the same way as subnet_addr, from an interface's first IPv4 gateway. Board
        /// gateway setters fall back to it when their parsed value is zero.
        /// </summary>
        internal UInt32 gateway_addr;
        public String gateway_addr_str
        {
            get
            {
                return ip_uint_to_str(gateway_addr);
            }
            set
            {
                try
                {
                    this.gateway_addr = str_to_ip_uint(value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Taken from the first IPv4 DNS server with a non-zero value on the interface being
        /// scanned. Board DNS setters use it as their zero fallback.
        /// </summary>
        internal UInt32 primary_dns_addr;
        public String primary_dns_addr_str
        {
            get
            {
                return ip_uint_to_str(primary_dns_addr);
            }
            set
            {
                try
                {
                    this.primary_dns_addr = str_to_ip_uint(value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Holds IPv6 as well as IPv4 addresses, because the constructor adds every unicast address
        /// without checking its family. This class only ever appends to it.
        /// </summary>
        internal List<IPAddress> local_ip_addresses = new List<IPAddress>();

        /// <summary>
        /// Set by close and cleared at the start of open. The TFTP handler and
        /// add_audiocodes_board_to_list read it without taking the lock.
        /// </summary>
        Boolean closing = false;

        /// <summary>
        /// Non-null only while browse is running: open creates and starts it, and close stops it
        /// and clears it. update_browse checks it before it calls into native code.
        /// </summary>
        internal AUDIOCODES_BROWSE audiocodes_browse = null;

        /// <summary>
        /// open_bootp_dhcp and close_bootp_dhcp treat null as the closed state, so a second call to
        /// either one does nothing.
        /// </summary>
        internal BOOTP_DHCP bootp_dhcp = null;

        /// <summary>
        /// open_syslog and close_syslog treat null as the closed state. The listener's bound
        /// endpoint is read through this object in open_syslog.
        /// </summary>
        internal SYSLOG syslog = null;

        #region Private callbacks

        /// <summary>
        /// Called by tftp_message_handler_callback_proc for each event that is not dropped. The
        /// catch around that call absorbs any exception it throws.
        /// </summary>
        internal TFTP_MESSAGE_HANDLER_CALLBACK tftp_message_handler_callback = null;
        internal FOUND_AUDIOCODES_BROWSE_BOARD_CALLBACK found_audiocodes_browse_board_callback = null;
        internal BOOTP_PKT_CALLBACK bootp_pkt_callback = null;
        internal FOUND_BOOTP_BOARD_CALLBACK found_bootp_board_callback = null;
        internal BOOTP_BYPASS_DHCP_CALLBACK bootp_bypass_dhcp_callback = null;
        internal SYSLOG_CALLBACK syslog_callback = null;
        /// <summary>
        /// Wraps tftp_message_handler_callback_proc in the native callback type. It is assigned in
        /// open before start_tftp_server receives it.
        /// </summary>
        private INTEROP_IMPORTS.TFTP_MESSAGE_HANDLER_CALLBACK interop_tftp_message_handler_callback; 

        #endregion

        /// <summary>
        /// These statics are copied into each board's own SNMP fields when the board is
        /// constructed. Changing them affects only boards created afterwards.
        /// </summary>
        public static String snmp_ro_community = "public";
        public static String snmp_rw_community = "private";
        public static Int32 snmp_port = 161;

        /// <summary>
        /// Publishes this instance before scanning the interfaces. A board constructed on another
        /// thread during the scan could therefore copy values that are still incomplete.
        /// </summary>
        public AUDIOCODES()
        {
            audiocodes = this;

            try
            {
                // Scans interfaces in order, skipping loopback, and takes the first IPv4 gateway, the
                // first non-zero IPv4 mask and the first non-zero IPv4 DNS. It stops once all
                // three are found. Later interfaces overwrite the gateway only until then, and any
                // failure leaves the values as found so far.
                NetworkInterface[] network_interfaces = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < network_interfaces.Length; i++)
                {
                    NetworkInterface network_interface = network_interfaces[i];
                    if (network_interface.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        IPInterfaceProperties ip_properties = network_interface.GetIPProperties();

                        // Addresses from every IPv4-capable interface, loopback included, are
                        // collected.
                        foreach (UnicastIPAddressInformation unicast_address in ip_properties.UnicastAddresses)
                            local_ip_addresses.Add(unicast_address.Address);

                        // The index of the interface array is compared with the loopback interface
                        // index.
                        if (i != NetworkInterface.LoopbackInterfaceIndex)
                        {
                            // Only the inner loop is left at the first IPv4 gateway, so a later
                            // interface can still replace it while the outer loop keeps running.
                            if (ip_properties.GatewayAddresses.Count > 0)
                            {
                                foreach (GatewayIPAddressInformation gateway_address in ip_properties.GatewayAddresses)
                                    if (gateway_address.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        gateway_addr = IPAddress_to_ip_uint(gateway_address.Address);
                                        break;
                                    }
                            }

                            if (ip_properties.UnicastAddresses.Count > 0)
                            {
                                foreach (UnicastIPAddressInformation unicast_address in ip_properties.UnicastAddresses)
                                    if (unicast_address.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // Each IPv4 address on this interface overwrites
                                        // subnet_addr, including a value found on an earlier
                                        // interface. The inner loop stops at the first non-zero
                                        // mask, and if every mask is zero the field ends at zero.
                                        subnet_addr = IPAddress_to_ip_uint(unicast_address.IPv4Mask);
                                        if (subnet_addr != 0)
                                            break;
                                    }
                            }

                            if (ip_properties.DnsAddresses.Count > 0)
                            {
                                foreach (IPAddress dns_address in ip_properties.DnsAddresses)
                                    if (dns_address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        // Like the mask, each IPv4 DNS entry overwrites the field
                                        // until one is non-zero, so a zero entry can replace a
                                        // value from an earlier interface.
                                        primary_dns_addr = IPAddress_to_ip_uint(dns_address);
                                        if (primary_dns_addr != 0)
                                            break;
                                    }
                            }

                            // The outer loop ends early only when all three values are non-zero.
                            // Otherwise it runs to the last interface, and whatever was written
                            // last remains.
                            if (gateway_addr != 0 && subnet_addr != 0 && primary_dns_addr != 0)
                                break;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delegates formatting to the native ip_to_str, which writes into a StringBuilder with
        /// capacity 32.
        /// </summary>
        public static String ip_uint_to_str(UInt32 ip)
        {
            StringBuilder ip_addr_str = new StringBuilder(32);

            INTEROP_IMPORTS.ip_to_str(ip, ip_addr_str);

            return ip_addr_str.ToString();
        }

        /// <summary>
        /// Parsing is done natively. The string setters wrap this call in try/catch, so an
        /// exception from it leaves their field unchanged.
        /// </summary>
        public static UInt32 str_to_ip_uint(String ip_addr_str)
        {
            return INTEROP_IMPORTS.str_to_ip(ip_addr_str);
        }

        public static UInt32 IPAddress_to_ip_uint(IPAddress ip_address)
        {
            return unchecked((UInt32)IPAddress.NetworkToHostOrder(
                BitConverter.ToInt32(ip_address.GetAddressBytes(), 0)));
        }

        /// <summary>
        /// A null array, or a len of zero or less, gives an empty string. For example,
        /// {0x00,0x90,0x8F,0x01,0x23,0x45} with len 6 gives "00-90-8F-01-23-45", and with len 3 it
        /// gives "00-90-8F".
        /// </summary>
        public static String mac_addr_bytes_to_str(Byte[] mac_addr, Int32 len)
        {
            if (mac_addr == null)
                return String.Empty;

            StringBuilder mac_addr_str = new StringBuilder();

            // Stops at the shorter of the array and len; bytes are written as upper-case hex
            // separated by dashes.
            for (int i = 0; i < mac_addr.Length && i < len; i++)
            {
                if (i != 0)
                    mac_addr_str.Append('-');

                mac_addr_str.AppendFormat("{0:X2}", mac_addr[i]);
            }

            return mac_addr_str.ToString();
        }

        /// <summary>
        /// Entry point given to the native TFTP server. It copies the event structure for the four
        /// known event types, finds the board whose address matches the event's remote address,
        /// then forwards everything to the user's tftp_message_handler_callback. ThreadID is not
        /// used.
        /// </summary>
        private void tftp_message_handler_callback_proc(Int32 ThreadID,
            acTTFTPEventMsgType TFTPEventMsgType, IntPtr TFTPEventInfo_ptr)
        {
            try
            {
                AUDIOCODES_BOARD board = null;
                Object event_info_object = null;
                UInt32 event_info_ip_addr = 0u;

                // Events arriving after close has started are dropped without calling the user
                // callback.
                if (closing)
                    return;

                lock (this)
                {
                    // An unrecognised event type leaves event_info_object null and the address at
                    // zero. The user callback then still runs, with a null board, unless some
                    // listed board has ip_addr 0.
                    switch (TFTPEventMsgType)
                    {
                        case acTTFTPEventMsgType.TFTP_MSG_REQUEST:
                            // PtrToStructure copies the native data into a managed struct. The raw
                            // pointer is still passed on, so the callback can read either form.
                            event_info_object = (acTTFTPRequestReport)Marshal.PtrToStructure(
                                TFTPEventInfo_ptr, typeof(acTTFTPRequestReport));
                            event_info_ip_addr = ((acTTFTPRequestReport)event_info_object).saRemote.sin_addr;
                            break;

                        case acTTFTPEventMsgType.TFTP_MSG_PROGRESS:
                            event_info_object = (acTTFTPProgress)Marshal.PtrToStructure(
                                TFTPEventInfo_ptr, typeof(acTTFTPProgress));
                            event_info_ip_addr = ((acTTFTPProgress)event_info_object).saRemote.sin_addr;
                            break;

                        case acTTFTPEventMsgType.TFTP_MSG_ERROR:
                            event_info_object = (acTTFTPErrorMessage)Marshal.PtrToStructure(
                                TFTPEventInfo_ptr, typeof(acTTFTPErrorMessage));
                            event_info_ip_addr = ((acTTFTPErrorMessage)event_info_object).saRemote.sin_addr;
                            break;

                        case acTTFTPEventMsgType.TFTP_MSG_FINISHED:
                            event_info_object = (sockaddr_in)Marshal.PtrToStructure(
                                TFTPEventInfo_ptr, typeof(sockaddr_in));
                            event_info_ip_addr = ((sockaddr_in)event_info_object).sin_addr;
                            break;
                    }

                    // sin_addr is in network byte order while ip_addr is host order, so it is
                    // swapped before comparing. A board stays null when no listed IP matches.
                    for (int i = 0; i < audiocodes_board_list.Count; i++)
                        if (unchecked((UInt32)IPAddress.NetworkToHostOrder((Int32)event_info_ip_addr)) ==
                            audiocodes_board_list[i].ip_addr)
                        {
                            board = audiocodes_board_list[i];
                            break;
                        }
                }

                // The user callback runs outside the lock, so it can call back into this object
                // without deadlocking on the list.
                tftp_message_handler_callback(board, TFTPEventMsgType, TFTPEventInfo_ptr, event_info_object);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the board before taking the lock and removing it. A board that is not in the list
        /// is still closed, and List.Remove simply returns false for it.
        /// </summary>
        public void delete_audiocodes_board_from_list(AUDIOCODES_BOARD board)
        {
            board.close();

            lock (this)
            {
                audiocodes_board_list.Remove(board);
            }
        }
        
        public AUDIOCODES_BOARD add_audiocodes_board_to_list(AUDIOCODES_BOARD board)
        {
            // Returns null while closing, so callers must handle a null board.
            if (closing)
                return null;

            lock (this)
            {
                // Boards are matched by IP address. A duplicate is not added: the existing entry
                // takes the newer browse data and non-empty MAC, and is returned instead.
                foreach (AUDIOCODES_BOARD b in audiocodes_board_list)
                    if (board.ip_addr == b.ip_addr)
                    {
                        if (board.browse_board != null)
                            b.browse_board = board.browse_board;
                        if (!String.IsNullOrEmpty(board._mac_addr_str))
                            b._mac_addr_str = board._mac_addr_str;
                        return b;
                    }

                // Only a board with a new IP is appended. As long as every addition goes through
                // this method, the list holds at most one entry per ip_addr.
                audiocodes_board_list.Add(board);
            }

            return board;
        }

        public void close_bootp_dhcp()
        {
            if (bootp_dhcp != null)
            {
                bootp_dhcp.close();
                bootp_dhcp = null;
            }
        }

        /// <summary>
        /// Creates and opens a BOOTP_DHCP only when none is held. A second call leaves the existing
        /// instance running.
        /// </summary>
        public void open_bootp_dhcp()
        {
            if (bootp_dhcp == null)
            {
                bootp_dhcp = new BOOTP_DHCP();
                bootp_dhcp.open();
            }
        }

        public void close_syslog()
        {
            if (syslog != null)
            {
                syslog.close();
                syslog = null;
            }
        }

        /// <summary>
        /// Unlike open, which starts syslog only when do_syslog is set, this starts the listener on
        /// demand and reuses one that is already open.
        /// </summary>
        public IPEndPoint open_syslog()
        {
            if (syslog == null)
            {
                syslog = new SYSLOG();
                syslog.open();
            }

            // Reports the bound local endpoint so boards can be pointed at this host's syslog
            // listener.
            return (IPEndPoint)syslog.syslog_udp_client.Client.LocalEndPoint;
        }

        /// <summary>
        /// Asks the native browse layer to refresh, but only while a browse session started by open
        /// exists. Otherwise it does nothing.
        /// </summary>
        public void update_browse()
        {
            if (audiocodes_browse != null)
                INTEROP_IMPORTS.update_browse();
        }

        /// <summary>
        /// Shuts down in a fixed order: boards, BOOTP/DHCP, browse, TFTP server, then syslog.
        /// stop_tftp_server is called even when do_tftp_server was false. Boards are closed but
        /// stay in audiocodes_board_list.
        /// </summary>
        public void close()
        {
            // Repeated calls do nothing. closing stays set until open is called again, which
            // blocks adding boards and handling TFTP events.
            if (closing)
                return;
            closing = true;

            foreach (AUDIOCODES_BOARD board in audiocodes_board_list)
                board.close();

            close_bootp_dhcp();

            if (audiocodes_browse != null)
            {
                audiocodes_browse.stop();
                audiocodes_browse = null;
            }

            INTEROP_IMPORTS.stop_tftp_server();

            if (syslog != null)
            {
                syslog.close();
                syslog = null;
            }
        }

        /// <summary>
        /// Callbacks and the interop delegate are stored before any service starts, so events
        /// raised as soon as a service is running find them set. Services then start in the order
        /// syslog, TFTP, browse, BOOTP/DHCP, each gated by its do_ flag.
        /// </summary>
        public void open(TFTP_MESSAGE_HANDLER_CALLBACK tftp_message_handler_callback,
            FOUND_AUDIOCODES_BROWSE_BOARD_CALLBACK found_audiocodes_browse_board_callback,
            BOOTP_PKT_CALLBACK bootp_pkt_callback,
            FOUND_BOOTP_BOARD_CALLBACK found_bootp_board_callback,
            BOOTP_BYPASS_DHCP_CALLBACK bootp_bypass_dhcp_callback,
            SYSLOG_CALLBACK syslog_callback)
        {
            try
            {
                // Cleared first, so TFTP events and board additions are accepted while the
                // services are starting, including after an earlier close.
                this.closing = false;

                this.tftp_message_handler_callback = tftp_message_handler_callback;
                this.found_audiocodes_browse_board_callback = found_audiocodes_browse_board_callback;
                this.bootp_pkt_callback = bootp_pkt_callback;
                this.found_bootp_board_callback = found_bootp_board_callback;
                this.bootp_bypass_dhcp_callback = bootp_bypass_dhcp_callback;
                this.syslog_callback = syslog_callback;

                // The delegate is kept in a field so it stays alive for as long as native code
                // holds the callback pointer.
                this.interop_tftp_message_handler_callback = tftp_message_handler_callback_proc;

                if (this.do_syslog)
                {
                    syslog = new SYSLOG();
                    syslog.open();
                }

                if (do_tftp_server)
                {
                    acTTFTPParams tftp_params = new acTTFTPParams();
                    // Starts from the native library's default parameters, then replaces only the
                    // server path and the timeout.
                    INTEROP_IMPORTS.get_default_tftp_params(ref tftp_params);
                    tftp_params.TftpServerPath = this.firmware_and_config_dir;
                    // The TFTP timeout is raised to at least 10000.
                    if (tftp_params.Timeout < 10000)
                        tftp_params.Timeout = 10000;

                    Int32 rc = INTEROP_IMPORTS.start_tftp_server(ref tftp_params, interop_tftp_message_handler_callback);
                    // Any non-zero return code counts as failure, and the code's value goes into
                    // the exception message.
                    if (rc != 0)
                        throw new Exception("Start tftp server error: " + rc.ToString());
                }

                if (do_browse)
                {
                    // browse_flags is passed unchanged to the browse session. Its default of
                    // "aco=1" is used when the caller has not changed it.
                    audiocodes_browse = new AUDIOCODES_BROWSE(browse_flags);

                    audiocodes_browse.start();
                }

                if (do_bootp)
                    this.open_bootp_dhcp();
            }
            catch (Exception ex)
            {
                // Any failure during start undoes the parts already opened before rethrowing.
                close();
                throw ex;
            }
        }
    }

    /// <summary>
    /// Holds one board's addressing and identity data and performs its SNMP queries and settings.
    /// Address fields are UInt32 values converted through the AUDIOCODES helpers. board_info,
    /// last_error and snmp_com are changed under the board's own lock by the background query.
    /// Identity properties fall back from SNMP results to browse data, then to "Unknown".
    /// </summary>
    public class AUDIOCODES_BOARD
    {
        public String ini_file_name;
        public String firmware_file_name;
        internal UInt32 ip_addr;
        /// <summary>
        /// The default mask stays in place when no AUDIOCODES instance exists, and on boards built
        /// from browse data, because that constructor copies no host values. On such boards
        /// gateway_addr and primary_dns_addr remain zero.
        /// </summary>
        internal UInt32 subnet_addr = 0xFFFFFF00u;
        internal UInt32 gateway_addr;
        internal UInt32 primary_dns_addr;

        /// <summary>
        /// Unlike the three setters below, this one has no fallback, so a parsed zero is stored as
        /// the address.
        /// </summary>
        public String ip_addr_str
        {
            get
            {
                return AUDIOCODES.ip_uint_to_str(ip_addr);
            }
            set
            {
                try
                {
                    this.ip_addr = AUDIOCODES.str_to_ip_uint(value);
                }
                catch
                {
                }
            }
        }

        public String subnet_addr_str
        {
            get
            {
                return AUDIOCODES.ip_uint_to_str(subnet_addr);
            }
            set
            {
                try
                {
                    // A zero result falls back to the host mask. With no AUDIOCODES instance, that
                    // fallback throws; the catch absorbs the exception and the field stays zero.
                    this.subnet_addr = AUDIOCODES.str_to_ip_uint(value);
                    if (this.subnet_addr == 0)
                        this.subnet_addr = AUDIOCODES.audiocodes.subnet_addr;
                }
                catch
                {
                }
            }
        }

        public String gateway_addr_str
        {
            get
            {
                return AUDIOCODES.ip_uint_to_str(gateway_addr);
            }
            set
            {
                try
                {
                    // Same zero fallback and the same behaviour without an AUDIOCODES instance as
                    // subnet_addr_str, using the host gateway.
                    this.gateway_addr = AUDIOCODES.str_to_ip_uint(value);
                    if (this.gateway_addr == 0)
                        this.gateway_addr = AUDIOCODES.audiocodes.gateway_addr;
                }
                catch
                {
                }
            }
        }

        public String primary_dns_addr_str
        {
            get
            {
                return AUDIOCODES.ip_uint_to_str(primary_dns_addr);
            }
            set
            {
                try
                {
                    // Same zero fallback as the other setters, using the host's primary DNS.
                    this.primary_dns_addr = AUDIOCODES.str_to_ip_uint(value);
                    if (this.primary_dns_addr == 0)
                        this.primary_dns_addr = AUDIOCODES.audiocodes.primary_dns_addr;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The raw MAC text, where an empty string means unknown. update_board_info_ep also treats
        /// the text "Unknown", in any case, as unknown when deciding whether to derive a MAC.
        /// </summary>
        internal String _mac_addr_str = String.Empty;
        public String mac_addr_str
        {
            get
            {
                // An empty value is shown as "Unknown"; a null assignment is ignored.
                if (_mac_addr_str != String.Empty)
                    return _mac_addr_str;

                return "Unknown";
            }
            set
            {
                if (value != null)
                    _mac_addr_str = value;
            }
        }

        /// <summary>
        /// Filled by the browse constructor or by the duplicate merge in
        /// add_audiocodes_board_to_list. It is the fallback source for the board type, serial
        /// number and firmware version.
        /// </summary>
        public AUDIOCODES_BROWSE_BOARD browse_board;

        private String _firmware_version_str;
        /// <summary>
        /// Prefers the board name from the last successful SNMP query, then the browse Platform,
        /// then "Unknown". An empty string at either source moves on to the next one.
        /// </summary>
        public String board_type_str
        {
            get
            {
                if (board_info != null && !String.IsNullOrEmpty(board_info.board_name))
                    return board_info.board_name;

                if (browse_board != null && !String.IsNullOrEmpty(browse_board.Platform))
                    return browse_board.Platform;

                return "Unknown";
            }
        }

        /// <summary>
        /// Once board_info exists, its serial string is returned even when it is empty. There is no
        /// "Unknown" fallback here: with neither source available, the result is an empty string.
        /// </summary>
        public String serial_number_str
        {
            get
            {
                if (board_info != null)
                    return board_info.serial_number_str;

                if (browse_board != null)
                    return browse_board.SerialNumber;

                return String.Empty;
            }
        }

        /// <summary>
        /// The SNMP-reported version wins. Otherwise the browse Version has its prefix removed, so
        /// "SW Version: 1.2" is shown as "1.2".
        /// </summary>
        public String firmware_version_str
        {
            get
            {
                if (!String.IsNullOrEmpty(_firmware_version_str))
                    return _firmware_version_str;

                if (browse_board != null && !String.IsNullOrEmpty(browse_board.Version))
                    return browse_board.Version.Replace("SW Version: ", String.Empty);

                return "Unknown";
            }
        }

        public AUDIOCODES_BOARD_INFO board_info;

        public AUDIOCODES_BOARD()
        {
            // New boards inherit the host's network settings only when an AUDIOCODES instance was
            // created first.
            if (AUDIOCODES.audiocodes != null)
            {
                this.subnet_addr = AUDIOCODES.audiocodes.subnet_addr;
                this.gateway_addr = AUDIOCODES.audiocodes.gateway_addr;
                this.primary_dns_addr = AUDIOCODES.audiocodes.primary_dns_addr;
            }
        }

        /// <summary>
        /// Copies no host defaults. The IP comes from the browse record through the native parser
        /// with no try/catch, so a parse exception reaches the caller.
        /// </summary>
        public AUDIOCODES_BOARD(AUDIOCODES_BROWSE_BOARD browse_board)
        {
            this.browse_board = browse_board;

            this.ip_addr = INTEROP_IMPORTS.str_to_ip(browse_board.IPAddress);
        }

        /// <summary>
        /// Opaque per-board data for the caller. This class only stores it and returns it.
        /// </summary>
        private Object app_object;
        public Object get_app_object()
        {
            return app_object;
        }

        public void set_app_object(Object app_object)
        {
            this.app_object = app_object;
        }

		#region Get Board Info Stuff

        /// <summary>
        /// Copied from the AUDIOCODES statics when the board is constructed, so each board can use
        /// its own communities and port.
        /// </summary>
        public String snmp_ro_community = AUDIOCODES.snmp_ro_community;
        public String snmp_rw_community = AUDIOCODES.snmp_rw_community;
        public Int32 snmp_port = AUDIOCODES.snmp_port;

		/// <summary>
		/// Runs one request/response exchange per send against this board. It turns socket failures
		/// and SNMP error statuses into an FB_ERROR and returns null on success. It is disposed
		/// through using after each operation.
		/// </summary>
		class AC_SNMP : SNMP_COM
		{
            public Object[] output;
            IPEndPoint remote_endpoint;
            SNMP_DECODE decode;
            AUDIOCODES_BOARD acb;

            public AC_SNMP(AUDIOCODES_BOARD acb, Boolean ignore_socket_errors)
            {
                // The endpoint is fixed when the object is built, so later changes to the board's
                // ip_addr or snmp_port do not affect an instance that already exists.
                remote_endpoint = new IPEndPoint(IPAddress.Parse(AUDIOCODES.ip_uint_to_str(acb.ip_addr)), acb.snmp_port);
                this.ignore_socket_errors = ignore_socket_errors;
                this.acb = acb;
            }

            public FB_ERROR send(SNMP_MESSAGE msg, Int32 timeout_secs)
            {
                // The decoded reply is kept in a field so that send_uint_cmd can inspect
                // ErrorStatus after a failed send.
                decode = base.send(new SNMP_ENCODE(msg), remote_endpoint, timeout_secs);

                Int32 error_number;
                String msg_str;

                // Socket errors take priority over SNMP status, and their SocketError code becomes
                // the error number, so callers can compare against SocketError.TimedOut.
                if (this.socket_error != SocketError.Success)
                {
                    if (this.socket_error == SocketError.TimedOut)
                        msg_str = "The operation timed out.";
                    else
                        msg_str = String.Format("Communications error '{0}'",
                            this.socket_error == SocketError.ConnectionReset ?
                            "The remote host refused the connection" : this.socket_error.ToString());

                    // For example, a timeout gives SocketError.TimedOut, whose value is 10060.
                    // update_board_info_ep compares against that value to recognise a failed
                    // probe.
                    error_number = (Int32)this.socket_error;
                }
                else if (decode.ErrorStatus != SNMP_DECODE.ErrorValue.noError)
                {
                    error_number = (Int32)decode.ErrorStatus;
                    msg_str = String.Format("SNMP error '{0}'", decode.ErrorStatus.ToString());
                }
                else
                {
                    // output is only assigned on full success; on error it keeps any earlier
                    // value.
                    output = decode.output;

                    return null;
                }

                FB_ERROR fb_error = new FB_ERROR();
                fb_error.error_number = Convert.ToUInt32(error_number);
                fb_error.error_message = msg_str;
                return fb_error;
            }

            /// <summary>
            /// Writes the value 1 to the given OID using the read-write community. reset and
            /// save_config_to_flash use it to trigger an action on the board.
            /// </summary>
            public FB_ERROR send_uint_cmd(Byte[] oid, Int32 timeout_secs)
            {
                SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST | SNMP_ENCODE.TypeData.SET_REQUEST),
                    acb.snmp_rw_community);
                msg.add_set_oid(oid, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_GAUGE32, 1u);
                FB_ERROR fb_error = send(msg, timeout_secs);
                // Some boards reject a Gauge32 value for action objects with wrongType; the same
                // set is then retried once as an INTEGER.
                if (fb_error != null && decode.ErrorStatus == SNMP_DECODE.ErrorValue.wrongType)
                {
                    msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST | SNMP_ENCODE.TypeData.SET_REQUEST),
                        acb.snmp_rw_community);
                    msg.add_set_oid(oid, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_INTEGER, 1);
                    fb_error = send(msg, timeout_secs);
                }

                return fb_error;
            }
		}

        /// <summary>
        /// Object identifiers for the GET and SET requests below, in the byte form that add_get_oid
        /// and add_set_oid take. update_board_info_ep copies acAnalogFxsFxoType and replaces its
        /// last byte for each channel.
        /// </summary>
        private static Byte[] acSysTypeProduct = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 1, 1, 0 };
        private static Byte[] acSysCountChannels = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 4, 2, 0 };
        private static Byte[] acSysIdName = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 3, 1, 0 };
        private static Byte[] acSysIdSerialNumber = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 3, 2, 0 };
        private static Byte[] acSysIPSubNetAddress = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 1, 3, 1, 2, 0 };
        private static Byte[] acSysIPDefaultGatewayAddress = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 1, 3, 1, 3, 0 };
        private static Byte[] acAnalogFxsFxoType = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 8, 2, 20, 1, 1, 2, 0 };
        private static Byte[] acSyslogServerIPAddress = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 1, 3, 2, 1, 0 };
        private static Byte[] acSyslogEnable = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 1, 3, 2, 2, 0 };
        private static Byte[] acSysVersionIniFile = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 2, 3, 0 };
        private static Byte[] acSysVersionSoftware = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 2, 2, 1, 0 };
        private static Byte[] sysLocation = { 43, 6, 1, 2, 1, 1, 6, 0 };
        private static Byte[] acSysActionSetReset = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 3, 1, 1, 1, 0 };
        private static Byte[] acSysActionSetResetControl = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 3, 1, 1, 2, 0 };
        private static Byte[] acSysActionSetSaveConfig = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 10, 3, 1, 1, 4, 0 };
        private static Byte[] sipMiscGatewayName = { 43, 6, 1, 4, 1, 167, 11, 9, 10, 3, 1, 2, 7, 4, 0 };

        /// <summary>
        /// Points to the AC_SNMP in use during a background board-info query and is cleared under
        /// the lock when that query ends. The other operations create their own AC_SNMP and leave
        /// this field alone.
        /// </summary>
        public SNMP_COM snmp_com;

        /// <summary>
        /// Applies to each send separately. With ignore_socket_errors set, a full update can wait
        /// 10 s for the probe, sleep 2 s, then wait 10 s for the main query and 10 s for the
        /// channel query, so about 32 s plus up to 500 ms of polling.
        /// </summary>
        public Int32 timeout_secs = 10;

        /// <summary>
        /// Does nothing in this class. AUDIOCODES calls it when a board is deleted and when the
        /// manager closes.
        /// </summary>
        public void close()
        {
        }

        public void update_board_info_asynch(Boolean ignore_socket_errors)
        {
            // Clearing last_error first makes get_asynch_update_status return null while the new
            // thread is running.
            last_error = null;
            // The flag is boxed as the thread parameter. As a background thread, it does not keep
            // the process alive on exit.
            update_thread = new Thread(update_board_info_ep);
            update_thread.IsBackground = true;
            update_thread.Start(ignore_socket_errors);
        }

        /// <summary>
        /// Blocking form of the update. The returned FB_ERROR has error_number 0 on success and is
        /// never null. The earliest it can return is after one 500 ms sleep.
        /// </summary>
        public FB_ERROR update_board_info(Boolean ignore_socket_errors)
        {
            update_board_info_asynch(ignore_socket_errors);
            FB_ERROR status;
            // Polls every 500 ms until the worker thread publishes a result. There is no overall
            // time limit beyond the SNMP timeouts inside the worker.
            do
            {
                Thread.Sleep(500);
                status = get_asynch_update_status();
            }
            while (status == null);

            update_thread = null;
            
            return status;
        }

        /// <summary>
        /// Returns null while an update is running or before any update has started. After an
        /// update, error_number 0 means success.
        /// </summary>
        public FB_ERROR get_asynch_update_status()
        {
            FB_ERROR fb_error;
            lock (this)
                fb_error = this.last_error;

            return fb_error;
        }

        private FB_ERROR last_error;
        private Thread update_thread;

        /// <summary>
        /// Only an exception whose exact type is FB_EXCEPTION keeps its own FB_ERROR; any other
        /// type, including a subclass, is wrapped with its message and text. Every caller then sets
        /// error_number to UInt32.MaxValue, including for errors taken from an FB_EXCEPTION.
        /// </summary>
        private FB_ERROR get_exception_fb_error(Exception e)
        {
            FB_ERROR fb_error;

            if (e.GetType() == typeof(FB_EXCEPTION))
                fb_error = ((FB_EXCEPTION)e).fb_error;
            else
            {
                fb_error = new FB_ERROR();
                fb_error.detailed_error_message = e.ToString();
                fb_error.error_message = e.Message;
            }

            return fb_error;
        }

        private void update_board_info_ep(Object param)
        {
            FB_ERROR fb_error = null;
            AUDIOCODES_BOARD_INFO board_info = null;
            // Unboxes the flag passed by update_board_info_asynch. When it is false, first_try is
            // false too, so the loop runs exactly once.
            Boolean ignore_socket_errors = (Boolean)param;

            try
            {
                Boolean first_try = ignore_socket_errors;
                Boolean done_trying;

                do
                {
                    done_trying = true;
                    using (AC_SNMP com_handle = new AC_SNMP(this, ignore_socket_errors))
                    {
                        snmp_com = com_handle;

                        // Ten OIDs are requested in one GET with the read-only community. Their
                        // order fixes the result indexes used further down.
                        SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                            SNMP_ENCODE.TypeData.GET_REQUEST), snmp_ro_community);

                        msg.add_get_oid(acSysTypeProduct);
                        msg.add_get_oid(acSysIdName);
                        msg.add_get_oid(acSysCountChannels);
                        msg.add_get_oid(acSysIdSerialNumber);
                        msg.add_get_oid(acSysVersionIniFile);
                        msg.add_get_oid(sipMiscGatewayName);
                        msg.add_get_oid(sysLocation);
                        msg.add_get_oid(acSysVersionSoftware);
                        msg.add_get_oid(acSysIPSubNetAddress);
                        msg.add_get_oid(acSysIPDefaultGatewayAddress);

                        fb_error = com_handle.send(msg, timeout_secs);

                        // When socket errors are ignored, the first query is a probe. Any reply or
                        // non-timeout error triggers one more query after two seconds, and only
                        // that second result is used. A timeout on the probe ends the loop with
                        // the timeout error.
                        if (first_try)
                        {
                            if (fb_error == null || fb_error.error_number != (UInt32)SocketError.TimedOut)
                            {
                                first_try = false;
                                done_trying = false;
                                fb_error = null;
                                Thread.Sleep(2000);
                            }
                        }
                        else if (fb_error == null)
                        {
                            // A reply with no decoded values is treated as coming from something
                            // other than a supported gateway.
                            Object[] result = com_handle.output;

                            if (result == null)
                                fb_error = new FB_ERROR("Unrecognized SNMP response; host is not AudioCodes media gateway");
                            else
                            {
                                // The result indexes follow the order of the add_get_oid calls
                                // above; reordering those calls without changing these indexes
                                // mismatches every field.
                                board_info = new AUDIOCODES_BOARD_INFO(
                                    (acTBoardType)result[0],
                                    AUDIOCODES_BOARD_INFO.acSubType.Unknown,
                                    (String)result[1],
                                    Convert.ToInt32(result[2]),
                                    Convert.ToUInt32(result[3]),
                                    Convert.ToInt32(result[4]),
                                    (String)result[5],
                                    (String)result[6],
                                    0,
                                    0);
                                _firmware_version_str = (String)result[7];
                                // The board's own mask and gateway replace the defaults copied
                                // from the host. primary_dns_addr is not queried, so it keeps its
                                // earlier value.
                                subnet_addr = Convert.ToUInt32(result[8]);
                                gateway_addr = Convert.ToUInt32(result[9]);

                                // A MAC already learned from browse or BOOTP is kept; only an
                                // empty or "Unknown" value is replaced by the serial-derived one.
                                if (String.IsNullOrEmpty(_mac_addr_str) || String.Compare(_mac_addr_str, "Unknown", true) == 0)
                                {
                                    Byte[] b = new Byte[6];
                                    b[1] = 0x90;
                                    b[2] = 0x8F;
                                    // The low three bytes of the derived MAC come from the serial
                                    // number; e.g. serial 0x012345 gives 00-90-8F-01-23-45. Byte 0
                                    // stays zero and higher serial bits are dropped.
                                    b[3] = (Byte)((board_info.serial_number >> 16) & 0xFF);
                                    b[4] = (Byte)((board_info.serial_number >> 8) & 0xFF);
                                    b[5] = (Byte)(board_info.serial_number & 0xFF);
                                    _mac_addr_str = AUDIOCODES.mac_addr_bytes_to_str(b, 6);
                                }

                                if (AUDIOCODES_BOARD_INFO.is_analog_board(board_info.board_type))
                                {
                                    msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                                        SNMP_ENCODE.TypeData.GET_REQUEST), snmp_ro_community);

                                    // One OID per channel is built by copying the base OID and
                                    // replacing its last byte with the channel index, so channel
                                    // counts above 255 wrap around.
                                    for (Int32 i = 0; i < board_info.channel_count; i++)
                                    {
                                        // MemoryStream.ToArray returns a copy, so the shared
                                        // static OID is never modified. For example, channel 3
                                        // yields the same OID with its last byte set to 3.
                                        Byte[] b = new MemoryStream(AUDIOCODES_BOARD.acAnalogFxsFxoType).ToArray();
                                        b[b.Length - 1] = (Byte)i;
                                        msg.add_get_oid(b);
                                    }

                                    // If this channel query fails, its error becomes the result
                                    // and the board_info built above is not published, because
                                    // publishing requires fb_error to be null.
                                    fb_error = com_handle.send(msg, timeout_secs);
                                    if (fb_error == null)
                                    {
                                        // A value of 1 counts as FXS, any other value as FXO; both
                                        // flags may end up set on a mixed board.
                                        foreach (Int32 i in com_handle.output)
                                            if (i == 1)
                                            {
                                                board_info.sub_type |= AUDIOCODES_BOARD_INFO.acSubType.Fxs;
                                                board_info.fxs_count++;
                                            }
                                            else
                                            {
                                                board_info.sub_type |= AUDIOCODES_BOARD_INFO.acSubType.Fxo;
                                                board_info.fxo_count++;
                                            }
                                    }
                                }
                            }
                        }
                    }
                }
                while (!done_trying);
            }
            catch (Exception ex)
            {
                fb_error = get_exception_fb_error(ex);
                fb_error.error_number = UInt32.MaxValue;
            }
            finally
            {
                // Runs on every exit path, so last_error is always set when the thread ends and
                // polling in update_board_info stops.
                lock (this)
                {
                    snmp_com = null;

                    // last_error is never left null after the worker finishes, so a non-null value
                    // with error_number 0 is how pollers see success. board_info is only replaced
                    // on success.
                    if (fb_error == null)
                    {
                        last_error = new FB_ERROR();
                        last_error.error_number = 0;
                        this.board_info = board_info;
                    }
                    else
                        last_error = fb_error;
                }
            }
        }

        /// <summary>
        /// Written as an INTEGER to acSysActionSetResetControl before the reset action is
        /// triggered.
        /// </summary>
        public enum ResetType
        {
            BurnStagedResetLoadFlash = 1,
            ResetLoadFlash = 2,
            ResetLoadBootp = 3
        }

        /// <summary>
        /// Sets the server address and the enable flag in one request, sent through snmp_send with
        /// socket errors not ignored.
        /// </summary>
        public FB_ERROR start_syslog(System.Net.IPAddress sys_log_ip_address)
        {
            SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                SNMP_ENCODE.TypeData.SET_REQUEST), snmp_rw_community);
            // Type byte 64 is sent for the server address, with its value passed as the dotted
            // string.
            msg.add_set_oid(acSyslogServerIPAddress, 64,
                sys_log_ip_address.ToString());
            msg.add_set_oid(acSyslogEnable, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_INTEGER, 1);

            return this.snmp_send(msg);
        }

        /// <summary>
        /// Clears only the enable flag. The configured server address is left as it was on the
        /// board.
        /// </summary>
        public FB_ERROR stop_syslog()
        {
            SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                SNMP_ENCODE.TypeData.SET_REQUEST), snmp_rw_community);
            msg.add_set_oid(acSyslogEnable, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_INTEGER, 0);

            return this.snmp_send(msg);
        }

        public FB_ERROR set_custom_value(String new_custom_value)
        {
            SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                SNMP_ENCODE.TypeData.SET_REQUEST), snmp_rw_community);
            msg.add_set_oid(sysLocation, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_OCTET_STRING, new_custom_value);
            FB_ERROR fb_error = this.snmp_send(msg);
            // The cached custom value only changes after the board accepts the set, and board_info
            // is created if no query has run yet.
            if (fb_error == null)
                lock (this)
                {
                    if (board_info == null)
                        board_info = new AUDIOCODES_BOARD_INFO();
                    board_info.custom_value = new_custom_value;
                }
            return fb_error;
        }
        
        /// <summary>
        /// Uses one AC_SNMP for both requests, which go to the same endpoint in turn. Exceptions
        /// become an FB_ERROR with error_number UInt32.MaxValue, and null means both sets
        /// succeeded.
        /// </summary>
        public FB_ERROR reset(ResetType reset_type)
        {
            FB_ERROR fb_error = null;
            try
            {
                using (AC_SNMP com_handle = new AC_SNMP(this, false))
                {
                    SNMP_MESSAGE msg = new SNMP_MESSAGE((Byte)(SNMP_ENCODE.TypeData.REQUEST |
                        SNMP_ENCODE.TypeData.SET_REQUEST), snmp_rw_community);

                    // The reset mode must be written before the reset trigger, and the trigger is
                    // only sent if the mode was accepted.
                    msg.add_set_oid(acSysActionSetResetControl, (Byte)SNMP_ENCODE.ValueTypeDataType.TYPE_INTEGER, (Int32)reset_type);

                    fb_error = com_handle.send(msg, timeout_secs);

                    if (fb_error == null)
                        fb_error = com_handle.send_uint_cmd(acSysActionSetReset, timeout_secs);
                }
            }
            catch (Exception ex)
            {
                fb_error = get_exception_fb_error(ex);
                fb_error.error_number = UInt32.MaxValue;
            }

            return fb_error;
        }

        /// <summary>
        /// A single action write with the same Gauge32-then-INTEGER retry. Null means the board
        /// accepted it.
        /// </summary>
        public FB_ERROR save_config_to_flash()
        {
            FB_ERROR fb_error = null;
            try
            {
                using (AC_SNMP com_handle = new AC_SNMP(this, false))
                    fb_error = com_handle.send_uint_cmd(acSysActionSetSaveConfig, timeout_secs);
            }
            catch (Exception ex)
            {
                fb_error = get_exception_fb_error(ex);
                fb_error.error_number = UInt32.MaxValue;
            }
            return fb_error;
        }

        /// <summary>
        /// One-shot request with socket errors not ignored. Any exception is converted into an
        /// FB_ERROR with error_number UInt32.MaxValue instead of propagating.
        /// </summary>
        private FB_ERROR snmp_send(SNMP_MESSAGE msg)
        {
            FB_ERROR fb_error = null;
            try
            {
                using (AC_SNMP com_handle = new AC_SNMP(this, false))
                    fb_error = com_handle.send(msg, timeout_secs);
            }
            catch (Exception ex)
            {
                fb_error = get_exception_fb_error(ex);
                fb_error.error_number = UInt32.MaxValue;
            }
            return fb_error;
        }

		#endregion

        /// <summary>
        /// Builds a new AUDIOCODES_BOARD_INFO from the source's fields, so later changes to the
        /// source's board_info do not show here. If the source has none, this board keeps its own.
        /// Address, MAC and firmware fields are copied unconditionally; browse_board and app_object
        /// are not, and no lock is taken.
        /// </summary>
        public void copy_board_info(AUDIOCODES_BOARD source)
        {
            AUDIOCODES_BOARD_INFO information = source.board_info;
            if (information != null)
                this.board_info = new AUDIOCODES_BOARD_INFO(
                    information.board_type,
                    information.sub_type,
                    information.board_name,
                    information.channel_count,
                    information.serial_number,
                    information.ini_version,
                    information.gateway_name,
                    information.custom_value,
                    information.fxo_count,
                    information.fxs_count);
            this._firmware_version_str = source._firmware_version_str;
            this._mac_addr_str = source._mac_addr_str;
            this.ip_addr = source.ip_addr;
            this.subnet_addr = source.subnet_addr;
            this.gateway_addr = source.gateway_addr;
            this.primary_dns_addr = source.primary_dns_addr;
        }
    }
}
