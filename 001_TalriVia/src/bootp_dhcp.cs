using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TalriVia
{
    /// <summary>
    /// Opcode byte in the BOOTP/DHCP header: 1 is sent by a client and 2 by a server.
    /// </summary>
    public enum BOOTP_DHCP_OP : byte
    {
        REQUEST = 1,
        REPLY = 2
    };

    /// <summary>
    /// Only the top bit of the 16-bit flags field is defined; the other 15 bits stay zero.
    /// </summary>
    [Flags]
    public enum BOOTP_DHCP_FLAGS : ushort
    {
        /// <summary>
        /// A client sets this when it cannot receive a unicast reply before it has an address, so
        /// the server broadcasts the reply.
        /// </summary>
        BROADCAST = 0x8000
    }

    /// <summary>
    /// Message types carried as the one-byte value of option 53 (DHCP_TYPE below).
    /// </summary>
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
    /// Option tags as they appear in the options area. PAD and END are single bytes with no length
    /// byte; every other option is tag, length, value. Codes with no name here still fit in a byte
    /// and can be cast.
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
}
