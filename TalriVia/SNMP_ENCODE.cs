/*
 * Encodes an SNMP_MESSAGE into BER bytes by recursive construction. Each SNMP_ENCODE instance
 * encodes one run of entries into its own pdu buffer, and its parent copies that buffer in: behind
 * a tag and length when it is a sequence, plainly when it follows sibling values. The levels in
 * the flat entry list decide nesting, and continue_ber_list tells the caller where the next
 * sibling SEQUENCE starts, with 0 meaning none. The result of the public constructor is
 * pdu[0..pdu_size) together with the message's request_id.
 */
using System;
using System.Net;
using System.Text;

namespace TalriVia
{
    public class SNMP_ENCODE
    {
        /// <summary>
        /// PDU tag parts: REQUEST | GET_REQUEST gives SNMP_MESSAGE.GET (0xA0), REQUEST |
        /// SET_REQUEST gives SNMP_MESSAGE.SET (0xA3).
        /// </summary>
        public enum TypeData : byte
        {
            REQUEST = 0xA0,
            GET_REQUEST = 0x00,
            SET_REQUEST = 0x03
        }

        /// <summary>
        /// Value type bytes of a set varbind, as SNMP_INFO names them.
        /// </summary>
        public enum ValueTypeDataType : byte
        {
            TYPE_INTEGER = SNMP_INFO.ASN1_INT,
            TYPE_OCTET_STRING = SNMP_INFO.ASN1_STRING,
            TYPE_GAUGE32 = SNMP_INFO.ASN1_UINT
        }

        public int request_id;
        public int pdu_size;

        private static int not_used = 0;
        /// <summary>
        /// Every instance, nested ones too, gets this fixed buffer, so the encoding at each level
        /// must fit in 1536 bytes.
        /// </summary>
        public byte[] pdu = new byte[1536];

        public SNMP_ENCODE(SNMP_MESSAGE msg)
            : this(msg.finish(), 0, out not_used, true)
        {
            request_id = msg.request_id;
        }

        /// <summary>
        /// For the header entries (0 SEQ 30)(0 INT 1)(0 STRING)(1 SEQ A0)…, the first-in-level call
        /// at index 0 takes the SEQUENCE and builds a child from index 1. That child writes version
        /// and community, meets level 1 and recurses for the PDU sequence; the first call then
        /// wraps the child as 30 len. Each level-3 varbind group returns at the next same-level
        /// SEQUENCE with its index, and the loop wraps each group until 0 comes back.
        /// </summary>
        private SNMP_ENCODE(SNMP_INFO[] ber_list, int ber_list_index, out int continue_ber_list, bool first_in_level)
        {
            pdu_size = continue_ber_list = 0;
            int cur_level = ber_list[ber_list_index].level;

            if (first_in_level)
            {
                do
                {
                    SNMP_INFO cur = ber_list[ber_list_index++];
                    SNMP_INFO next = ber_list[ber_list_index];
                    // The level -1 sentinel ends the run; a SEQUENCE with nothing after it adds
                    // nothing, not even an empty wrapper.
                    if (next.level < 0)
                        break;

                    // The child is first-in-level only when the next entry is deeper, so a
                    // SEQUENCE that directly holds another SEQUENCE (VarBindList holding VarBinds)
                    // recurses as a wrapper again.
                    SNMP_ENCODE pdu_ptr = new SNMP_ENCODE(ber_list, ber_list_index, out ber_list_index, (next.level != cur_level) ? true : false);
                    add_sequence(pdu_ptr, Convert.ToByte(cur.data));
                }
                while (ber_list_index != 0);
            }
            else
            {
                SNMP_INFO cur = ber_list[ber_list_index];
                for (; ; )
                {
                    switch (cur.type)
                    {
                        case SNMP_INFO.ASN1_INT:
                            add_num(SNMP_INFO.ASN1_INT, (int)cur.data, false);
                            break;
                        case SNMP_INFO.ASN1_UINT:
                            add_num(SNMP_INFO.ASN1_UINT, (int)(uint)cur.data, true);
                            break;
                        case SNMP_INFO.ASN1_IP_ADDRESS:
                            add_ip4_address((string)cur.data);
                            break;
                        case SNMP_INFO.ASN1_STRING:
                            add_string((string)cur.data);
                            break;
                        case SNMP_INFO.ASN1_OID:
                            add_oid(cur.data);
                            break;
                        case SNMP_INFO.ASN1_NULL:
                            add_null();
                            break;
                        case SNMP_INFO.ASN1_BIT_STRING: // not used
                        case 65 /*ASN_COUNTER*/: // not used
                            break;
                    }
                    // Reading one entry ahead is why the list needs the sentinel: the last real
                    // entry is always followed by one more.
                    cur = ber_list[++ber_list_index];
                    if (cur.level != cur_level)
                        break;
                    if (cur.type == SNMP_INFO.ASN1_SEQUENCE)
                    {
                        // A same-level SEQUENCE starts the next sibling group; its index goes back
                        // to the parent, which wraps this group and resumes there.
                        continue_ber_list = ber_list_index;
                        return;
                    }
                }
                // A deeper level follows this run: it is encoded as a new first-in-level subtree
                // and appended after this run's values, with no wrapper of its own here.
                if (cur.level >= 0)
                {
                    SNMP_ENCODE pdu_ptr = new SNMP_ENCODE(ber_list, ber_list_index, out ber_list_index, true);
                    add_blob(pdu_ptr);
                }
            }
        }

        private void add_blob(SNMP_ENCODE pdu_ptr)
        {
            Buffer.BlockCopy(pdu_ptr.pdu, 0, pdu, pdu_size, pdu_ptr.pdu_size);
            pdu_size += pdu_ptr.pdu_size;
        }

        private void add_sequence(SNMP_ENCODE pdu_ptr, byte tag)
        {
            pdu[pdu_size++] = tag;
            add_len(pdu_ptr.pdu_size);
            add_blob(pdu_ptr);
        }

        private void add_oid(object OID_ptr)
        {
            ENCODE_OID oid = new ENCODE_OID(OID_ptr);
            pdu[pdu_size++] = SNMP_INFO.ASN1_OID;
            add_len(oid.oid_size);
            Buffer.BlockCopy(oid.oid, 0, pdu, pdu_size, oid.oid_size);
            pdu_size += oid.oid_size;
        }

        public class ENCODE_OID
        {
            public byte[] oid;
            public int oid_size;

            /// <summary>
            /// A string always gets 43 as its first byte, the BER form of 1.3 (40 × 1 + 3),
            /// whatever its text. A leading '.' and a leading "1.3." are stripped, and each
            /// remaining arc is written in base 128, with the top bit set on all but its last byte.
            /// Parsing stops at the first part that is not an integer. A byte[] is taken as content
            /// that is already encoded.
            /// </summary>
            public ENCODE_OID(object OID_ptr)
            {
                if (OID_ptr is string)
                {
                    string oid_str = (string)OID_ptr;
                    oid = new byte[128];

                    oid[0] = 43;
                    oid_size = 1;
                    if (oid_str[0] == '.')
                        oid_str = oid_str.Substring(1);
                    if (oid_str.StartsWith("1.3."))
                        oid_str = oid_str.Substring(4);

                    for (; ; )
                    {
                        int tmp;
                        int dot = oid_str.IndexOf('.');
                        if (!int.TryParse((dot > 0) ? oid_str.Substring(0, dot) : oid_str, out tmp))
                            break;
                        if (tmp < 128)
                            oid[oid_size++] = (byte)tmp;
                        else
                        {
                            // Arcs from 128 up take two or three bytes. For 20000, p1 is 1 (0x81),
                            // leaving 3616; p2 is 28 (0x9C), and the last byte is 32 (0x20). For
                            // 200 the bytes are 0x81 0x48.
                            int p1 = tmp / 16384/*128 * 128*/;
                            if (p1 > 0)
                            {
                                oid[oid_size++] = (byte)(p1 | 0x80);
                                tmp %= 16384/*128 * 128*/;
                            }
                            int p2 = tmp / 128;
                            if (p2 > 0 || p1 > 0)
                                oid[oid_size++] = (byte)(p2 | 0x80);
                            oid[oid_size++] = (byte)(tmp % 128);
                        }
                        if (dot < 0)
                            return;
                        oid_str = oid_str.Substring(dot + 1);
                    }
                }
                else
                {
                    oid = (byte[])OID_ptr;
                    oid_size = oid.Length;
                }
            }
        }

        /// <summary>
        /// Values 0–127 use one content byte. Otherwise leading 00 bytes are dropped, and one 00 is
        /// put back when the next byte has its top bit set (200 gives 02 02 00 C8); for negative
        /// values leading FF bytes are dropped while the next byte keeps the sign: -200
        /// gives 02 02 FF 38, and 1000 gives 02 02 03 E8.
        /// </summary>
        private void add_num(byte type, int the_num, bool unsigned)
        {
            pdu[pdu_size++] = type;
            if ((the_num & ~127) == 0)
            {
                add_len(1);
                pdu[pdu_size++] = (byte)the_num;
            }
            else
            {
                // On a little-endian machine GetBytes puts the most significant byte in bytes[3].
                // The loop stops at the first byte worth keeping, and index 0 is always written.
                byte[] bytes = BitConverter.GetBytes(the_num);
                int index = 3;
                for (; index >= 1; index--)
                {
                    byte b = bytes[index];
                    if (b != 0)
                        if (unsigned || the_num >= 0 || b != 255 || (bytes[index - 1] & 128) == 0)
                            break;
                }
                // An unsigned or positive value whose top kept byte has bit 7 set needs a leading
                // 00 to read as non-negative. For example, Gauge 3000000000 (0xB2D05E00) gives 42
                // 05 00 B2 D0 5E 00.
                bool pad = (unsigned || the_num >= 0) && (bytes[index] & 128) != 0;
                add_len(index + (pad ? 2 : 1));
                if (pad)
                    pdu[pdu_size++] = 0;
                do { pdu[pdu_size++] = bytes[index--]; } while (index >= 0);
            }
        }

        private void add_ip4_address(string ip_address)
        {
            pdu[pdu_size++] = SNMP_INFO.ASN1_IP_ADDRESS;
            add_len(4);
            Buffer.BlockCopy(IPAddress.Parse(ip_address).GetAddressBytes(), 0, pdu, pdu_size, 4);
            pdu_size += 4;
        }

        private void add_string(string str)
        {
            pdu[pdu_size++] = SNMP_INFO.ASN1_STRING;
            byte[] tempBuffer = Encoding.ASCII.GetBytes(str);
            int strLen = tempBuffer.Length;
            add_len(strLen);
            Buffer.BlockCopy(tempBuffer, 0, pdu, pdu_size, strLen);
            pdu_size += strLen;
        }

        private void add_null()
        {
            pdu[pdu_size++] = SNMP_INFO.ASN1_NULL;
            add_len(0);
        }

        /// <summary>
        /// Uses the short form below 128, otherwise 0x82 and two big-endian bytes, so lengths reach
        /// 65535: 300 gives 82 01 2C.
        /// </summary>
        private void add_len(int len)
        {
            if (len < 128)
                pdu[pdu_size++] = (byte)len;
            else
            {
                pdu[pdu_size++] = 0x82;
                pdu[pdu_size++] = (byte)(len / 256);
                pdu[pdu_size++] = (byte)(len % 256);
            }
        }
    }
}
