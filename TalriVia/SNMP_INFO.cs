/*
 * Describes an SNMP request as a flat list of entries, each with a nesting level, an ASN.1 type
 * byte and a value; SNMP_ENCODE later turns the levels into nested BER sequences. SNMP_MESSAGE
 * seeds the header entries and appends one three-entry group per variable. finish closes the list
 * with a level -1 sentinel, which the encoder needs in order to stop.
 */
using System.Collections.Generic;

namespace TalriVia
{
    public struct SNMP_INFO
    {
        public const byte ASN1_INT       = 0x02;
        public const byte ASN1_BIT_STRING = 0x03;
        public const byte ASN1_STRING    = 0x04;
        public const byte ASN1_NULL      = 0x05;
        public const byte ASN1_OID       = 0x06;
        public const byte ASN1_SEQUENCE  = 0x30;
        public const byte ASN1_IP_ADDRESS = 0x40;
        public const byte ASN1_UINT = 0x42/*Counter*/;

        public int level;
        public byte type;
        /// <summary>
        /// For a SEQUENCE entry, data holds the tag byte to write (0x30 or the PDU type). INT data
        /// must be a boxed int and 0x42 data a boxed uint, because the encoder unboxes them with
        /// exactly those types. An IP address is a dotted string, and an OID is a string or a
        /// pre-encoded byte[].
        /// </summary>
        public object data;

        public SNMP_INFO(int level, byte type, object data)
        {
            this.level = level;
            this.type = type;
            this.data = data;
        }
    }

    public class SNMP_MESSAGE : List<SNMP_INFO> // list of SNMP_INFO
    {
        /// <summary>
        /// Interlocked.Increment keeps ids distinct across threads; the first message gets 0x21.
        /// </summary>
        private static int next_req = 0x20;

        public const byte GET = 0xA0;
        public const byte GET_NEXT = 0xA1;
        public const byte SET = 0xA3;
        public int request_id;

        public SNMP_MESSAGE(byte snmp_message_type, string community) // start SMTP_MESSAGE
        {
            request_id = System.Threading.Interlocked.Increment(ref next_req);
            start(snmp_message_type, community);
        }

        public SNMP_MESSAGE(byte snmp_message_type, string community, int request_id) // start SMTP_MESSAGE
        {
            // force request_id
            this.request_id = request_id;
            start(snmp_message_type, community);
        }

        private void start(byte snmp_message_type, string community)
        {
            Add(new SNMP_INFO(0, SNMP_INFO.ASN1_SEQUENCE, SNMP_INFO.ASN1_SEQUENCE));
            Add(new SNMP_INFO(0, SNMP_INFO.ASN1_INT, 1)); // SNMPv2 = 1
            Add(new SNMP_INFO(0, SNMP_INFO.ASN1_STRING, community)); // community

            Add(new SNMP_INFO(1, SNMP_INFO.ASN1_SEQUENCE, snmp_message_type)); // SNMP_GET,SNMP_GET_NEXT_ or SNMP_SET
            Add(new SNMP_INFO(1, SNMP_INFO.ASN1_INT, request_id)); // request id
            Add(new SNMP_INFO(1, SNMP_INFO.ASN1_INT, 0)); // error code = 0
            Add(new SNMP_INFO(1, SNMP_INFO.ASN1_INT, 0)); // error index = 0

            Add(new SNMP_INFO(2, SNMP_INFO.ASN1_SEQUENCE, SNMP_INFO.ASN1_SEQUENCE));
        }

        public void add_get_oid(object oid)
        {
            add_set_oid(oid, SNMP_INFO.ASN1_NULL, null);
        }

        public void add_set_oid(object oid, byte data_type, object data)
        {
            Add(new SNMP_INFO(3, SNMP_INFO.ASN1_SEQUENCE, SNMP_INFO.ASN1_SEQUENCE));
            Add(new SNMP_INFO(3, SNMP_INFO.ASN1_OID, oid));
            Add(new SNMP_INFO(3, data_type, data));
        }

        public SNMP_INFO[] finish() // finalise SMTP_MESSAGE
        {
            // Call finish once and add nothing after it: the encoder stops at the first negative
            // level, so entries after the sentinel are not encoded.
            Add(new SNMP_INFO(-1, 0, null));
            return ToArray();
        }
    }
}
