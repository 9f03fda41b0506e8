// Stand-in for an AudioCodes media gateway, the device that the gateway tools (AUDIOCODES, AUDIOCODES_BOARD)
// talks to. On 127.0.0.1 it answers SNMP v2c get and set from a table of typed values it keeps
// (a set is stored, so the next get reads it back), sends syslog lines once a set has enabled
// syslog, asks for BOOTP and loads its boot files by TFTP, and announces itself to the device
// browse. Every port is a parameter or a public field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GatewayStandIn
{
    public class GATEWAY_STAND_IN : IDisposable
    {
        // The AudioCodes MIB objects the gateway keeps (enterprise 5003).
        public const string acSysTypeProduct = "1.3.6.1.4.1.5003.9.10.10.2.1.1.0";
        public const string acSysIdName = "1.3.6.1.4.1.5003.9.10.10.2.3.1.0";
        public const string acSysIdSerialNumber = "1.3.6.1.4.1.5003.9.10.10.2.3.2.0";
        public const string acSysCountChannels = "1.3.6.1.4.1.5003.9.10.10.2.4.2.0";
        public const string acSysVersionSoftware = "1.3.6.1.4.1.5003.9.10.10.2.2.1.0";
        public const string acSysVersionIniFile = "1.3.6.1.4.1.5003.9.10.10.2.2.3.0";
        public const string acSysIPSubNetAddress = "1.3.6.1.4.1.5003.9.10.10.1.3.1.2.0";
        public const string acSysIPDefaultGatewayAddress = "1.3.6.1.4.1.5003.9.10.10.1.3.1.3.0";
        public const string acSyslogServerIPAddress = "1.3.6.1.4.1.5003.9.10.10.1.3.2.1.0";
        public const string acSyslogEnable = "1.3.6.1.4.1.5003.9.10.10.1.3.2.2.0";
        public const string acSysActionSetReset = "1.3.6.1.4.1.5003.9.10.10.3.1.1.1.0";
        public const string acSysActionSetResetControl = "1.3.6.1.4.1.5003.9.10.10.3.1.1.2.0";
        public const string acSysActionSetSaveConfig = "1.3.6.1.4.1.5003.9.10.10.3.1.1.4.0";
        public const string acAnalogFxsFxoType = "1.3.6.1.4.1.5003.9.10.8.2.20.1.1.2."; // + channel
        public const string sipMiscGatewayName = "1.3.6.1.4.1.5003.9.10.3.1.2.7.4.0";
        public const string sysLocation = "1.3.6.1.2.1.1.6.0";

        /// <summary>
        /// OID → value: int (INTEGER), uint (Gauge32), string (OCTET STRING), IPAddress.
        /// </summary>
        public Dictionary<string, object> mib = new Dictionary<string, object>();
        /// <summary>
        /// Every set applied, as "oid=value", oldest first.
        /// </summary>
        public List<string> sets = new List<string>();
        public string ro_community = "public";
        public string rw_community = "private";
        /// <summary>
        /// Cleared, the gateway is down: it answers nothing.
        /// </summary>
        public bool answering = true;
        public int syslog_port = 514;
        public string device_id = "AudioCodes";
        public string capabilities = "Gateway";

        public readonly IPEndPoint snmp_end_point;
        private UdpClient snmp_udp_client;
        private Thread snmp_thread;
        private volatile bool stopping;

        public GATEWAY_STAND_IN(int snmp_port)
        {
            snmp_udp_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, snmp_port));
            snmp_end_point = (IPEndPoint)snmp_udp_client.Client.LocalEndPoint;
            snmp_thread = new Thread(snmp_thread_proc);
            snmp_thread.IsBackground = true;
            snmp_thread.Start();
        }

        /// <summary>
        /// Fills the table as a board of the given type reports it; line_types holds one
        /// acAnalogFxsFxoType value per channel (1 = FXS, 2 = FXO).
        /// </summary>
        public void load_board(int board_type, string board_name, uint serial_number, int[] line_types, string software_version)
        {
            mib[acSysTypeProduct] = board_type;
            mib[acSysIdName] = board_name;
            mib[acSysIdSerialNumber] = (int)serial_number;
            mib[acSysCountChannels] = line_types.Length;
            mib[acSysVersionSoftware] = software_version;
            mib[acSysVersionIniFile] = 1;
            mib[acSysIPSubNetAddress] = IPAddress.Parse("255.255.255.0");
            mib[acSysIPDefaultGatewayAddress] = IPAddress.Parse("127.0.0.254");
            mib[acSyslogServerIPAddress] = IPAddress.Any;
            mib[acSyslogEnable] = 0;
            mib[acSysActionSetReset] = 0;
            mib[acSysActionSetResetControl] = 0;
            mib[acSysActionSetSaveConfig] = 0;
            mib[sipMiscGatewayName] = string.Empty;
            mib[sysLocation] = string.Empty;
            for (int i = 0; i < line_types.Length; i++)
                mib[acAnalogFxsFxoType + i] = line_types[i];
        }

        public string mac_addr_str
        {
            get
            {
                uint serial = (uint)(int)mib[acSysIdSerialNumber];
                return string.Format("00-90-8F-{0:X2}-{1:X2}-{2:X2}", (serial >> 16) & 255, (serial >> 8) & 255, serial & 255);
            }
        }

        #region SNMP agent

        private void snmp_thread_proc()
        {
            while (!stopping)
            {
                try
                {
                    if (!snmp_udp_client.Client.Poll(250000, SelectMode.SelectRead))
                        continue;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = snmp_udp_client.Receive(ref from);
                    byte[] response = answering ? answer(request) : null;
                    if (response != null)
                        snmp_udp_client.Send(response, response.Length, from);
                }
                catch
                {
                }
            }
        }

        private byte[] answer(byte[] request)
        {
            BER message = new BER(request, 0, request.Length).read_sequence();
            int version = (int)message.read_value();
            string community = (string)message.read_value();
            byte pdu_type;
            BER pdu = message.read_tlv(out pdu_type);
            int request_id = (int)pdu.read_value();
            pdu.read_value();
            pdu.read_value();
            BER varbind_list = pdu.read_sequence();
            List<KeyValuePair<string, object>> varbinds = new List<KeyValuePair<string, object>>();
            while (!varbind_list.at_end)
            {
                BER varbind = varbind_list.read_sequence();
                string oid = (string)varbind.read_value();
                varbinds.Add(new KeyValuePair<string, object>(oid, varbind.read_value()));
            }

            // An agent drops a request of the wrong community without an answer.
            bool is_set = pdu_type == 0xA3;
            if (community != rw_community && (is_set || community != ro_community))
                return null;

            int error_status = 0, error_index = 0;
            lock (mib)
            {
                // Every request but a set, GetNext and GetBulk included, is answered as a get of
                // the OIDs it names. A real agent answers those with the objects that follow.
                for (int i = 0; i < varbinds.Count && error_status == 0; i++)
                {
                    object value;
                    // A missing OID gives noSuchName here for get and set alike. A real SNMPv2c
                    // agent answers such a get with a noSuchObject value and error status 0, and
                    // refuses such a set with another error status.
                    if (!mib.TryGetValue(varbinds[i].Key, out value))
                        error_status = 2; // noSuchName
                    else if (is_set && BER.encode(varbinds[i].Value, false)[0] != BER.encode(value, false)[0])
                        error_status = 7; // wrongType
                    else if (!is_set)
                        varbinds[i] = new KeyValuePair<string, object>(varbinds[i].Key, value);
                    if (error_status != 0)
                        error_index = i + 1;
                }
                // A set is applied whole or not at all.
                if (is_set && error_status == 0)
                    foreach (KeyValuePair<string, object> varbind in varbinds)
                    {
                        mib[varbind.Key] = varbind.Value;
                        sets.Add(varbind.Key + "=" + varbind.Value);
                    }
            }

            List<byte> varbind_bytes = new List<byte>();
            foreach (KeyValuePair<string, object> varbind in varbinds)
                varbind_bytes.AddRange(BER.tlv(0x30, BER.concat(BER.encode(varbind.Key, true), BER.encode(varbind.Value, false))));
            return BER.tlv(0x30, BER.concat(BER.encode(version, false), BER.encode(community, false),
                BER.tlv(0xA2, BER.concat(BER.encode(request_id, false), BER.encode(error_status, false),
                    BER.encode(error_index, false), BER.tlv(0x30, varbind_bytes.ToArray())))));
        }

        /// <summary>
        /// Reads and writes the BER the SNMP messages are made of.
        /// </summary>
        private class BER
        {
            private byte[] buf;
            private int index, end;

            public BER(byte[] buf, int index, int end)
            {
                this.buf = buf;
                this.index = index;
                this.end = end;
            }

            public bool at_end { get { return index >= end; } }

            public BER read_tlv(out byte tag)
            {
                tag = buf[index++];
                int len = buf[index++];
                if ((len & 0x80) != 0)
                {
                    int count = len & 0x7F;
                    for (len = 0; count-- > 0; )
                        len = (len << 8) | buf[index++];
                }
                if (index + len > end)
                    throw new InvalidDataException("BER length past the end");
                BER content = new BER(buf, index, index + len);
                index += len;
                return content;
            }

            public BER read_sequence()
            {
                byte tag;
                BER content = read_tlv(out tag);
                if (tag != 0x30)
                    throw new InvalidDataException("SEQUENCE expected");
                return content;
            }

            /// <summary>
            /// INTEGER as int, Gauge32 as uint, OCTET STRING as string, OID as dotted string,
            /// IpAddress as IPAddress, NULL as null.
            /// </summary>
            public object read_value()
            {
                byte tag;
                BER v = read_tlv(out tag);
                int len = v.end - v.index;
                switch (tag)
                {
                    case 0x02:
                        long n = len > 0 && (buf[v.index] & 0x80) != 0 ? -1 : 0;
                        for (int i = v.index; i < v.end; i++)
                            n = (n << 8) | buf[i];
                        return (int)n;
                    case 0x42:
                        ulong u = 0;
                        for (int i = v.index; i < v.end; i++)
                            u = (u << 8) | buf[i];
                        return (uint)u;
                    case 0x04:
                        return Encoding.ASCII.GetString(buf, v.index, len);
                    case 0x40:
                        byte[] ip = new byte[4];
                        Buffer.BlockCopy(buf, v.index, ip, 0, 4);
                        return new IPAddress(ip);
                    case 0x06:
                        StringBuilder sb = new StringBuilder();
                        sb.Append(buf[v.index] / 40).Append('.').Append(buf[v.index] % 40);
                        for (int i = v.index + 1, sub = 0; i < v.end; i++)
                        {
                            sub = (sub << 7) | (buf[i] & 0x7F);
                            if ((buf[i] & 0x80) == 0)
                            {
                                sb.Append('.').Append(sub);
                                sub = 0;
                            }
                        }
                        return sb.ToString();
                }
                return null;
            }

            public static byte[] encode(object value, bool is_oid)
            {
                if (is_oid)
                {
                    string[] parts = ((string)value).Split('.');
                    List<byte> b = new List<byte>();
                    b.Add((byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])));
                    for (int i = 2; i < parts.Length; i++)
                    {
                        uint sub = uint.Parse(parts[i]);
                        List<byte> groups = new List<byte>();
                        do
                        {
                            groups.Insert(0, (byte)((sub & 0x7F) | (groups.Count > 0 ? 0x80 : 0)));
                            sub >>= 7;
                        }
                        while (sub != 0);
                        b.AddRange(groups);
                    }
                    return tlv(0x06, b.ToArray());
                }
                if (value is int || value is uint)
                {
                    long n = value is int ? (int)value : (long)(uint)value;
                    List<byte> b = new List<byte>();
                    do
                    {
                        b.Insert(0, (byte)n);
                        n >>= 8;
                    }
                    while (!(n == 0 && (b[0] & 0x80) == 0) && !(n == -1 && (b[0] & 0x80) != 0));
                    return tlv(value is int ? (byte)0x02 : (byte)0x42, b.ToArray());
                }
                if (value is string)
                    return tlv(0x04, Encoding.ASCII.GetBytes((string)value));
                if (value is IPAddress)
                    return tlv(0x40, ((IPAddress)value).GetAddressBytes());
                return tlv(0x05, new byte[0]);
            }

            public static byte[] tlv(byte tag, byte[] content)
            {
                List<byte> b = new List<byte>();
                b.Add(tag);
                if (content.Length < 128)
                    b.Add((byte)content.Length);
                else
                {
                    b.Add(0x82);
                    b.Add((byte)(content.Length >> 8));
                    b.Add((byte)content.Length);
                }
                b.AddRange(content);
                return b.ToArray();
            }

            public static byte[] concat(params byte[][] parts)
            {
                List<byte> b = new List<byte>();
                foreach (byte[] part in parts)
                    b.AddRange(part);
                return b.ToArray();
            }
        }

        #endregion

        /// <summary>
        /// Sends "&lt;pri&gt;text" to the syslog server that a set named, once a set has enabled
        /// syslog; false when it is not enabled.
        /// </summary>
        public bool send_syslog(int facility, int severity, string text)
        {
            IPAddress server;
            lock (mib)
            {
                if ((int)mib[acSyslogEnable] != 1)
                    return false;
                server = (IPAddress)mib[acSyslogServerIPAddress];
            }
            byte[] line = Encoding.ASCII.GetBytes(string.Format("<{0}>{1}\r\n", facility * 8 + severity, text));
            using (UdpClient udp_client = new UdpClient())
                udp_client.Send(line, line.Length, new IPEndPoint(server, syslog_port));
            return true;
        }

        /// <summary>
        /// Announces the gateway to a device browse listening at browse_end_point.
        /// </summary>
        public void announce(IPEndPoint browse_end_point)
        {
            string text;
            lock (mib)
                text = string.Format("DeviceID={0}\nCapabilities={1}\nPlatform={2}\nVersion=SW Version: {3}\nSerialNumber={4}\n",
                    device_id, capabilities, mib[acSysIdName], mib[acSysVersionSoftware], mib[acSysIdSerialNumber]);
            byte[] b = Encoding.ASCII.GetBytes(text);
            using (UdpClient udp_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                udp_client.Send(b, b.Length, browse_end_point);
        }

        /// <summary>
        /// What the BOOTP server answered: the address given, the server to load from, the boot
        /// file field and the subnet mask option.
        /// </summary>
        public class BOOTP_ANSWER
        {
            public IPAddress your_ip_address;
            public IPAddress server_ip_address;
            public string file;
            public IPAddress subnet_mask;
        }

        /// <summary>
        /// Asks for BOOTP as a gateway does at start, from the BOOTP client port to server_end_point,
        /// without an address of its own; returns the answer, or null after timeout_ms.
        /// </summary>
        public BOOTP_ANSWER request_bootp(IPEndPoint server_end_point, int client_port, int timeout_ms)
        {
            byte[] request = new byte[300];
            uint xid = (uint)new Random().Next();
            request[0] = 1; // BOOTREQUEST
            request[1] = 1; // Ethernet
            request[2] = 6;
            for (int i = 0; i < 4; i++)
                request[4 + i] = (byte)(xid >> (24 - 8 * i));
            request[10] = 0x80; // broadcast reply
            string[] mac = mac_addr_str.Split('-');
            for (int i = 0; i < 6; i++)
                request[28 + i] = Convert.ToByte(mac[i], 16);
            new byte[] { 99, 130, 83, 99, 255 }.CopyTo(request, 236);

            using (UdpClient udp_client = new UdpClient(new IPEndPoint(IPAddress.Any, client_port)))
            {
                udp_client.Send(request, request.Length, server_end_point);
                DateTime give_up = DateTime.Now.AddMilliseconds(timeout_ms);
                while (DateTime.Now < give_up)
                {
                    if (!udp_client.Client.Poll(100000, SelectMode.SelectRead))
                        continue;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = udp_client.Receive(ref from);
                    if (reply.Length < 240 || reply[0] != 2 || reply[4] != request[4] || reply[5] != request[5] ||
                        reply[6] != request[6] || reply[7] != request[7])
                        continue;
                    BOOTP_ANSWER answer = new BOOTP_ANSWER();
                    answer.your_ip_address = new IPAddress(new byte[] { reply[16], reply[17], reply[18], reply[19] });
                    answer.server_ip_address = new IPAddress(new byte[] { reply[20], reply[21], reply[22], reply[23] });
                    int file_end = Array.IndexOf(reply, (byte)0, 108, 128);
                    answer.file = Encoding.ASCII.GetString(reply, 108, (file_end < 0 ? 236 : file_end) - 108);
                    for (int i = 240; i + 1 < reply.Length && reply[i] != 255; i += reply[i] == 0 ? 1 : 2 + reply[i + 1])
                        if (reply[i] == 1)
                            answer.subnet_mask = new IPAddress(new byte[] { reply[i + 2], reply[i + 3], reply[i + 4], reply[i + 5] });
                    return answer;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads a file by TFTP (octet mode) as a gateway loads its boot files.
        /// </summary>
        public byte[] tftp_read(IPEndPoint server_end_point, string file_name)
        {
            MemoryStream file = new MemoryStream();
            using (UdpClient udp_client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp_client.Client.ReceiveTimeout = 5000;
                byte[] request = BER.concat(new byte[] { 0, 1 }, Encoding.ASCII.GetBytes(file_name + "\0octet\0"));
                udp_client.Send(request, request.Length, server_end_point);
                for (int expected = 1; ; expected++)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp_client.Receive(ref from);
                    if (data[1] == 5)
                        throw new IOException("TFTP error: " + Encoding.ASCII.GetString(data, 4, data.Length - 5));
                    if (data[1] != 3 || ((data[2] << 8) | data[3]) != (expected & 0xFFFF))
                        continue;
                    file.Write(data, 4, data.Length - 4);
                    udp_client.Send(new byte[] { 0, 4, data[2], data[3] }, 4, from);
                    if (data.Length < 516)
                        return file.ToArray();
                }
            }
        }

        public void Dispose()
        {
            stopping = true;
            snmp_thread.Join();
            snmp_udp_client.Close();
        }

        /// <summary>
        /// GatewayStandIn.exe [snmp_port [browse_port [syslog_port [bootp_server_port
        /// [bootp_client_port [tftp_port]]]]]]: a MediaPack 114 on 127.0.0.1 that asks for BOOTP at
        /// start and again until answered, then loads by TFTP from the server that answered the
        /// boot files the answer names; it announces itself (and, once syslog is enabled, sends a
        /// syslog line) every five seconds until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            int snmp_port = args.Length > 0 ? int.Parse(args[0]) : 161;
            int browse_port = args.Length > 1 ? int.Parse(args[1]) : 5075;
            GATEWAY_STAND_IN gateway = new GATEWAY_STAND_IN(snmp_port);
            gateway.load_board(57, "MP-114 FXS", 0x012345, new int[] { 1, 1, 1, 1 }, "6.60A.001.004");
            if (args.Length > 2)
                gateway.syslog_port = int.Parse(args[2]);
            int bootp_server_port = args.Length > 3 ? int.Parse(args[3]) : 67;
            int bootp_client_port = args.Length > 4 ? int.Parse(args[4]) : 68;
            int tftp_port = args.Length > 5 ? int.Parse(args[5]) : 69;
            BOOTP_ANSWER answer = null;
            Console.WriteLine("Gateway stand-in: SNMP on {0}, announcing to port {1}.", gateway.snmp_end_point, browse_port);
            for (; ; )
            {
                if (answer == null && (answer = gateway.request_bootp(new IPEndPoint(IPAddress.Loopback, bootp_server_port), bootp_client_port, 1000)) != null)
                {
                    Console.WriteLine("BOOTP answered by {0}: address {1}, boot files \"{2}\".", answer.server_ip_address, answer.your_ip_address, answer.file);
                    // The files are separated by ';', a firmware to burn to flash followed by " -fb".
                    foreach (string file in answer.file.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                        Console.WriteLine("Loaded {0} by TFTP: {1} bytes.", file.Split(' ')[0],
                            gateway.tftp_read(new IPEndPoint(answer.server_ip_address, tftp_port), file.Split(' ')[0]).Length);
                }
                gateway.announce(new IPEndPoint(IPAddress.Loopback, browse_port));
                gateway.send_syslog(16, 6, "Gateway running");
                Thread.Sleep(5000);
            }
        }
    }
}
