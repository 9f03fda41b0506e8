/*
 * Decodes an SNMP response from a byte buffer with one read cursor, packet_index, which every get_
 * method advances past the tag, length and content it reads. parse drives the walk in this order:
 * the message SEQUENCE, version, community, and a PDU that must carry tag 0xA2. Then come the
 * request id, which must equal the one sent, the error status and index, and each VarBind's OID
 * and value, which go into output. Each reader checks its tag byte and the buffer end and returns
 * false on a mismatch. The tag byte is consumed either way, so after a false the cursor is no
 * longer at an element boundary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TalriVia
{
    public class SNMP_DECODE
    {
        /// <summary>
        /// 0xA2 is the context tag of an SNMP response PDU (GetResponse in SNMPv1, Response in
        /// SNMPv2); parse rejects any other PDU tag.
        /// </summary>
        private const byte PDU_IN_SNMPv2 = 0xA2;

        public enum ErrorValue : int
        {
            noError = 0,
            tooBig = 1,
            noSuchName = 2,
            badValue = 3,
            readOnly = 4,
            genErr = 5,
            noAccess = 6,
            wrongType = 7,
            wrongLength = 8,
            wrongEncoding = 9,
            wrongValue = 0xA,
            noCreation = 0xB,
            inconsistentValue = 0xC,
            resourceUnavailable = 0xD,
            commitFailed = 0xE,
            undoFailed = 0xF,
            authorizationError = 0x10,
            notWritable = 0x11,
            inconsistentName = 0x12,
            /// <summary>
            /// Not an agent error code: parse sets this itself when the reply's request id differs
            /// from the one expected.
            /// </summary>
            wrongRequestId = 0x7F
        }

        private byte[] packet_buf;
        private int packet_index;
        private int packet_size;

        public int Version;
        public string Community;
        public int RequestID;
        public ErrorValue ErrorStatus;
        public int ErrorIndex;
        /// <summary>
        /// VarBind values in order, boxed as int, string (also for OID values), or uint (for IP
        /// addresses and 0x42 values). This stays null unless parse succeeds.
        /// </summary>
        public object[] output;

        /// <summary>
        /// packet_size, not packet_buf.Length, bounds every read, so a reused receive buffer can be
        /// passed with the received byte count. Returns true only when the PDU tag, request id and
        /// VarBindList all check out and every value is accepted. ErrorStatus may still hold an
        /// agent error then, so callers must check it too.
        /// </summary>
        public bool parse(byte[] packet_buf, int packet_size, int request_id)
        {
            this.packet_buf = packet_buf;
            this.packet_index = 0;
            this.packet_size = packet_size;
            this.output = null;

            // SEQUENCE contains only one SEQUENCE
            if (get_sequence())
            {
                // INTEGER Version
                get_int(out Version);

                // STRING Community
                get_str(out Community);

                // PDU
                int pdu;
                if (get_pdu(out pdu) && pdu == SNMP_DECODE.PDU_IN_SNMPv2)
                {
                    // RequestID
                    if (get_int(out RequestID))
                    {
                        // On a mismatch parse returns false with output still null, so a late
                        // reply to an earlier request is not taken for this one.
                        if (RequestID != request_id)
                            ErrorStatus = ErrorValue.wrongRequestId;
                        else
                        {
                            // ErrorStatus, ErrorIndex
                            int tmp;
                            get_int(out tmp); ErrorStatus = (ErrorValue)tmp;
                            get_int(out ErrorIndex);

                            // VarBindList
                            if (get_sequence())
                            {
                                List<object> varList = new List<object>();
                                // The loop ends at the first position that does not hold a VarBind
                                // SEQUENCE followed by an OID, normally the end of the buffer;
                                // everything gathered up to then is returned.
                                for (; ; )
                                {
                                    string oid;
                                    if (!get_sequence() || !get_oid(out oid)) // VarBind
                                        break;
                                    object var = null;
                                    // The value's tag is only peeked, not consumed, so the
                                    // matching get_ method can check it again.
                                    if (packet_index >= packet_size)
                                        return false;
                                    switch (packet_buf[packet_index])
                                    {
                                        case (byte)SNMP_INFO.ASN1_INT:
                                            int int_ptr;
                                            if (get_int(out int_ptr))
                                                var = int_ptr;
                                            break;
                                        case (byte)SNMP_INFO.ASN1_STRING:
                                            string str_ptr;
                                            if (get_str(out str_ptr))
                                                var = str_ptr;
                                            break;
                                        case (byte)SNMP_INFO.ASN1_OID:
                                            if (get_oid(out oid))
                                                var = oid;
                                            break;
                                        case (byte)SNMP_INFO.ASN1_IP_ADDRESS:
                                            uint ip4_ptr;
                                            if (get_ip4_address(out ip4_ptr))
                                                var = ip4_ptr;
                                            break;
                                        case (byte)SNMP_INFO.ASN1_UINT:
                                            uint uint_ptr;
                                            if (get_uint(out uint_ptr))
                                                var = uint_ptr;
                                            break;
                                        case (byte)SNMP_INFO.ASN1_BIT_STRING:
                                        case (byte)SNMP_INFO.ASN1_NULL:
                                        case 65: // ASN_COUNTER
                                            break;
                                    }
                                    // Only int, string, OID, IP address and 0x42 values produce an
                                    // entry. A NULL, bit string, 65 or any other tag, or a failed
                                    // read, makes the whole parse return false.
                                    if (var == null)
                                        return false;
                                    else
                                        varList.Add(var);
                                }
                                this.output = varList.ToArray();
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public bool get_sequence()
        {
            int seq_length;
            return get_sequence(out seq_length);
        }

        /// <summary>
        /// seq_length is the declared content length, which parse does not use; nested content is
        /// read straight through instead.
        /// </summary>
        public bool get_sequence(out int seq_length)
        {
            // ASN1_SEQUENCE = 0x30, length
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_SEQUENCE))
                return get_data_length(out seq_length);

            seq_length = 0;
            return false;
        }

        public bool get_int(out int num_ptr)
        {
            // ASN1_INT = 0x02, 
            int num_length;
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_INT) && get_data_length(out num_length))
                return get_sized_int(num_length, out num_ptr);

            num_ptr = 0;
            return false;
        }

        /// <summary>
        /// Reads big-endian, and always at least one byte even when num_length is 0: 01 2C with
        /// num_length 2 gives 0x12C = 300.
        /// </summary>
        private bool get_sized_int(int num_length, out int int_ptr)
        {
            int_ptr = 0;
            for (; ; ) // convert to int
            {
                if (packet_index >= packet_size)
                    return false;
                int_ptr = int_ptr | packet_buf[packet_index++];
                if (--num_length <= 0) /* break when num_length <= 0 */
                    break;
                int_ptr = int_ptr << 8;
            }
            return true;
        }

        /// <summary>
        /// Same byte loop as get_sized_int but into a uint, so FF FF FF FF gives 4294967295 rather
        /// than a negative number. A five-byte form, 00 followed by four bytes, also fits, because
        /// the leading 00 is shifted out.
        /// </summary>
        public bool get_uint(out uint num_ptr)
        {
            // ASN1_UINT = 0x42, Counter
            int num_length;
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_UINT) && get_data_length(out num_length))
            {
                for (num_ptr = 0; ; ) // convert to uint
                {
                    if (packet_index >= packet_size)
                        return false;
                    num_ptr = num_ptr | packet_buf[packet_index++];
                    if (--num_length <= 0) /* break when num_length <= 0 */
                        break;
                    num_ptr = num_ptr << 8;
                }
                return true;
            }
            num_ptr = 0;
            return false;
        }

        /// <summary>
        /// The tag byte is handed back unchecked for parse to compare; the PDU length is read and
        /// discarded.
        /// </summary>
        public bool get_pdu(out int pdu_ptr)
        {
            // PDU = ((SNMPv1)0xA0, (SNMPv2)0xA2)
            int pdu_length;
            if ((packet_index < packet_size))
            {
                pdu_ptr = packet_buf[packet_index++];
                return get_data_length(out pdu_length);
            }
            pdu_ptr = 0;
            return false;
        }

        /// <summary>
        /// Bytes are taken as ASCII. A declared length reaching past packet_size fails and leaves
        /// str_ptr null.
        /// </summary>
        public bool get_str(out string str_ptr)
        {
            // ASN1_STRING = 0x04, length, ...
            str_ptr = null;
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_STRING))
            {
                int str_length;
                if (get_data_length(out str_length))
                {
                    int str_start = packet_index;
                    if (str_length <= packet_size - str_start)
                    {
                        packet_index += str_length;
                        str_ptr = Encoding.ASCII.GetString(packet_buf, str_start, str_length);
                        return true;
                    }
                }
            }
            return false;
        }

        public bool get_oid(out string oid_ptr)
        {
            // ASN1_OID = 6, length, ...
            oid_ptr = null;
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_OID))
            {
                int str_length;
                if (get_data_length(out str_length))
                {
                    int str_start = packet_index;
                    if (str_length <= packet_size - str_start)
                    {
                        packet_index += str_length;
                        StringBuilder sb = new StringBuilder();
                        byte[] str_byte = new byte[4];
                        int str_byte_index = 0;
                        while (str_length-- > 0)
                        {
                            byte b = packet_buf[str_start++];

                            if (b == 43 && sb.Length == 0) sb.Append("1.3");
                            else
                            {
                                // An arc may span at most four bytes (28 bits); a longer one fails
                                // the parse.
                                if (str_byte_index >= str_byte.Length)
                                    return false;
                                str_byte[str_byte_index++] = b;
                                if ((b & 128) == 0)
                                {
                                    int tmp = 0;
                                    int multiplier = 1;
                                    // Walks the stored bytes from last to first, weighting each by
                                    // the next power of 128.
                                    while (str_byte_index != 0)
                                    {
                                        tmp += (str_byte[--str_byte_index] & 127) * multiplier;
                                        if (str_byte_index == 0)
                                            break;
                                        multiplier *= 128;
                                    }
                                    sb.Append('.');
                                    sb.Append(tmp);
                                    str_byte_index = 0;
                                }
                            }
                        }

                        oid_ptr = sb.ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        public bool get_ip4_address(out uint ip4_ptr)
        {
            // ASN1_IP_ADDRESS = 64, length, ...
            ip4_ptr = 0;
            if ((packet_index < packet_size) && (packet_buf[packet_index++] == (byte)SNMP_INFO.ASN1_IP_ADDRESS))
            {
                int str_length;
                if (get_data_length(out str_length) && (str_length == 4))
                {
                    int str_start = packet_index;
                    if ((packet_index += str_length) <= packet_size)
                    {
                        uint ip = BitConverter.ToUInt32(packet_buf, str_start);
                        ip4_ptr = (((ip >> 24) & 255) | (((ip >> 16) & 255) << 8) | (((ip >> 8) & 255) << 16) | (((ip >> 0) & 255) << 24));
                        return true;
                    }
                }
            }
            return false;
        }

        private bool get_data_length(out int length_ptr)
        {
            if (packet_index < packet_size)
            {
                byte b = packet_buf[packet_index++];
                // In the short form, a byte below 128 is the length itself. In the long form, its
                // low 7 bits count the big-endian length bytes that follow, so 82 01 2C gives 300;
                // a result that comes out negative fails.
                if ((b & 128) == 0)
                {
                    length_ptr = b;
                    return true;
                }
                return get_sized_int(b & ~(byte)128, out length_ptr) && length_ptr >= 0;
            }
            length_ptr = 0;
            return false;
        }
    }
}
