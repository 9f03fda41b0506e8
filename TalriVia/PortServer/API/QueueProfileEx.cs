/*
 * Holds one fax queue profile as a dictionary of values keyed by short tag names, with typed
 * properties over it and a round trip to and from a single XML element whose attributes are those
 * tags. The string constructor reads the attributes of the first node, turning known tags into
 * ints, enums or NTF_OPTIONS and keeping unknown ones as strings. ToString writes every Data entry
 * back as an attribute of a QPXml element. Getters return a fixed default when a tag is absent,
 * and setters always store into Data, so the keys in Data alone decide what gets written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Xml;
using System.Collections;
using TalriVia.SharedUtility;
using PortServer.API;
using System.IO;
using System.Data.SqlClient;
using System.Security.Cryptography;


namespace PortServer.API
{

    /// <summary>
    /// Class for creating queue profiles.
    /// </summary>
    public class QueueProfileEx : TalriVia.SharedUtility.TL_XML_OBJ
    {
        /// <summary>
        /// Fax formats of faxes sent from this queue.
        /// </summary>
        [Flags]
        public enum FAX_IMAGE_TYPES
        {
            /// <summary>
            /// Each value is a single bit, so a profile can store any combination; the ALL_ members
            /// below are ready-made unions of these bits.
            /// </summary>
            HUFFMAN     = 0x001,
            TWO_D_HUFFMAN=0x002,
            T6          = 0x004,
            JBIG        = 0x008,
            JPEG        = 0x010,
            COLOR       = 0x020,
            BPP8        = 0x040,
            BPP24       = 0x080,
            RES_200_100 = 0x100,
            RES_200_200 = 0x200,
            RES_200_400 = 0x400,
            RES_300_300 = 0x800,
            RES_400_400 = 0x1000,
            WIDTH_255MM = 0x2000,
            WIDTH_303MM = 0x4000,
            /// <summary>
            /// 0x0307 is HUFFMAN, TWO_D_HUFFMAN and T6 (0x007) plus RES_200_100 and RES_200_200
            /// (0x300); fax_image_types returns this when no Fit tag is set.
            /// </summary>
            ALL_STANDARD = 0x0307,      // excludes color JPEG
            /// <summary>
            /// JPEG | COLOR (0x010 + 0x020).
            /// </summary>
            ALL_COLOR    = 0x0030,
            /// <summary>
            /// RES_200_400 | RES_300_300 | RES_400_400 (0x400 + 0x800 + 0x1000).
            /// </summary>
            ALL_HD       = 0x1C00,
            /// <summary>
            /// WIDTH_255MM | WIDTH_303MM (0x2000 + 0x4000).
            /// </summary>
            ALL_WIDTH    = 0x6000,
        };

        /// <summary>
        /// List of queue profile tag names.
        /// </summary>
        public const string tag_header_strip_count = "Hs";
        /// <summary>
        /// Each tag is both the key used in Data and the attribute name in the XML, so renaming one
        /// changes both the stored and the serialized form; the constructor switch and ToString
        /// branch on these constants.
        /// </summary>
        public const string tag_mail_settings_id = "Ms";
        public const string tag_fax_send_domain = "Fd";
        public const string tag_receive_type = "Rt";
        public const string tag_delivery_ntf = "Dn";
        public const string tag_non_delivery_ntf = "Ndn";
        public const string tag_email_address = "Ea";
        public const string tag_dn_email_address = "DnEa";
        public const string tag_ndn_email_address = "NdnEa";
        public const string tag_email_format = "Ef";
        public const string tag_language_code = "Ln";   // Language (for TTS or SMS notifications)
        public const string tag_timezone_id = "Tz";
        public const string tag_outbound_fax_limit = "Ofl";
        public const string tag_from_header = "Fhd";
        public const string tag_fax_image_types = "Fit";
        public const string tag_coverpage_mode = "Cpm";
        public const string tag_sip_host = "Sh";
        public const string tag_sip_username = "Su";
        public const string tag_sip_pw2 = "Sp2"; // Base64 encoded obfuscated SIP Register Password


        /// <summary>
        /// Like the other string properties, the getter returns null when the tag is absent, and
        /// setting null stores a null entry rather than removing the key, so the key stays in Data
        /// and is still passed to ToString.
        /// </summary>
        public string sip_host
        {
            // SIP Host name/IP for registration
            get {
                if (Data.ContainsKey(tag_sip_host))
                    return (string)Data[tag_sip_host];
                return (null);
            }
            set {
                Data[tag_sip_host] = value;
            }
        }

        public string sip_username
        {
            // SIP Register username
            get {
                if (Data.ContainsKey(tag_sip_username))
                    return (string)Data[tag_sip_username];
                return (null);
            }
            set {
                Data[tag_sip_username] = value;
            }
        }

        /// <summary>
        /// The getter returns the stored text as it is; nothing in this class encodes or decodes
        /// it.
        /// </summary>
        public string sip_pw2
        {
            // Base64 encoded obfuscated SIP Register Password
            get
            {
                if (Data.ContainsKey(tag_sip_pw2))
                    return (string)Data[tag_sip_pw2];
                return (null);
            }
            set
            {
                Data[tag_sip_pw2] = value;
            }
        }

        public string language_code
        {
            get {
                if (Data.ContainsKey(tag_language_code))
                    return ((string)Data[tag_language_code]);
                else
                    return (null);
            }
            set {
                Data[tag_language_code] = value;
            }
        }

        /// <summary>
        /// Holds the full name; the constructor expands each * in the XML to ' Standard Time' and
        /// ToString shrinks it back, so 'Pacific*' is read as 'Pacific Standard Time'.
        /// </summary>
        public string timezone_id
        {
            get {
                if (Data.ContainsKey(tag_timezone_id))
                    return ((string)Data[tag_timezone_id]);
                else
                    return (null);
            }
            set {
                Data[tag_timezone_id] = value;
            }
        }

        /// <summary>
        /// Send faxes from
        /// </summary>
        public string email_address
        {
            get {
                if (Data.ContainsKey(tag_email_address))
                    return ((string)Data[tag_email_address]);
                else
                    return (null);
            } set {
                Data[tag_email_address] = value;
            }
        }

        /// <summary>
        /// Reply-to address for User Delivery Notifications
        /// </summary>
        public string dn_email_address
        {
            get
            {
                if (Data.ContainsKey(tag_dn_email_address))
                    return ((string)Data[tag_dn_email_address]);
                else
                    return (null);
            } set
            {
                Data[tag_dn_email_address] = value;
            }
        }

        /// <summary>
        /// Reply to address for user Non Delivery Notifications
        /// </summary>
        public string ndn_email_address
        {
            get
            {
                if (Data.ContainsKey(tag_ndn_email_address))
                    return ((string)Data[tag_ndn_email_address]);
                else
                    return (null);
            }
            set
            {
                Data[tag_ndn_email_address] = value;
            }
        }

        /// <summary>
        /// Format of document attachments in outbound email
        /// </summary>
        public ATTACH_TYPE email_format
        {
            // An absent Ef tag yields TIFF (0); the stored value must already be an ATTACH_TYPE,
            // because it is cast directly from Data.
            get {
                if (Data.ContainsKey(tag_email_format))
                    return (ATTACH_TYPE)Data[tag_email_format];
                else
                    return (ATTACH_TYPE.TIFF);
            }
            set {
                Data[tag_email_format] = value;
            }
        }

        /// <summary>
        /// Notify that fax was sent by fax
        /// </summary>
        public bool notify_delvry_fax {
            get {
                // Depends on delivery_ntf, so an absent Dn tag reads as Fax and this returns true;
                // FaxAndEmail (3) also matches.
                return delivery_ntf == NTF_TYPE.Fax || delivery_ntf == NTF_TYPE.FaxAndEmail;
            }
        }

        /// <summary>
        /// Notify that fax was sent by email
        /// </summary>
        public bool notify_delvry_email {
            // Only Email (2) or FaxAndEmail (3) match, so the Fax default for an absent tag gives
            // false.
            get {
                return delivery_ntf == NTF_TYPE.Email || delivery_ntf == NTF_TYPE.FaxAndEmail;
            }
        }

        public bool receive_to_email {
            get {
                // Passes RECEIVE_TYPE.Email to Has on receive_type; with no Rt tag, receive_type
                // is Unknown (0).
                return receive_type.Has(RECEIVE_TYPE.Email);
            }
        }

        public bool receive_to_ata {
            get {
                return receive_type.Has(RECEIVE_TYPE.ATA);
            }
        }

        public bool delivery_ntf_attach_orig
        {
            get {
                // True for any attachment bit, for example CONFIRMATION_PAGE alone, not just
                // ORIGINAL; an absent Dn tag gives NONE and so false.
                return delivery_ntf_attachment != NTF_ATTACH_OPTIONS.NONE;
            }
        }

        
        public bool non_delivery_ntf_attach_orig
        {
            get {
                return non_delivery_ntf_attachment != NTF_ATTACH_OPTIONS.NONE;
            }
        }


        /// <summary>
        /// Notify that fax was not sent by fax
        /// </summary>
        public bool notify_non_delvry_fax {
            get {
                // Same rule as notify_delvry_fax but read from the Ndn entry, so an absent tag
                // also yields true.
                return non_delivery_ntf == NTF_TYPE.Fax || non_delivery_ntf == NTF_TYPE.FaxAndEmail;
            }
        }

        /// <summary>
        /// Notify that fax was not sent by email
        /// </summary>
        public bool notify_non_delvry_email {
            get {
                return non_delivery_ntf == NTF_TYPE.Email || non_delivery_ntf == NTF_TYPE.FaxAndEmail;
            }
        }

        /// <summary>
        /// Packs one notification's type and attachment bits into a single Data value, which
        /// ToString writes as 'type/attachment' in decimal; the delivery and non-delivery
        /// properties read and update it in place.
        /// </summary>
        public class NTF_OPTIONS
        {
            /// <summary>
            /// Fax matches the default that the delivery and non-delivery getters return for an
            /// absent tag, so a fresh instance and a missing tag read the same.
            /// </summary>
            public NTF_TYPE Type = NTF_TYPE.Fax;
            public NTF_ATTACH_OPTIONS Attachment;            

            public NTF_OPTIONS()
            {
            }

            /// <summary>
            /// Parses 'type' or 'type/attachment': '3/2' gives FaxAndEmail with ORIGINAL, and '1'
            /// gives Fax with Attachment left at NONE. A non-numeric part makes int.Parse throw,
            /// and a null val throws on Contains.
            /// </summary>
            public NTF_OPTIONS(string val)
            {
                if (val.Contains("/"))
                {
                    string[] parts = val.Split("/".ToCharArray());
                    Type = (NTF_TYPE)int.Parse(parts[0]);
                    if (parts.Length > 1)
                        Attachment = (NTF_ATTACH_OPTIONS)int.Parse(parts[1]);
                }
                else
                    Type = (NTF_TYPE)int.Parse(val);
            }

            /// <summary>
            /// Always writes both parts, so a profile read as '1' is written back as '1/0'.
            /// </summary>
            public override string ToString()
            {
                return ((int)Type).ToString() + "/" + ((int)Attachment).ToString();
            }
        }

        /// <summary>
        /// When to send the fax delivery notification
        /// </summary>
        public NTF_TYPE delivery_ntf
        {
            get {
                if (Data.ContainsKey(tag_delivery_ntf))
                {
                    NTF_OPTIONS dn = (NTF_OPTIONS)Data[tag_delivery_ntf];
                    return dn.Type;
                }
                return (NTF_TYPE.Fax);
            }
            // Reuses the stored NTF_OPTIONS when present so the attachment bits survive; because
            // it is a reference, changing Type alters the object already in Data, and the
            // assignment covers the case where a new one was created.
            set {
                NTF_OPTIONS dn = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_delivery_ntf))
                    dn = (NTF_OPTIONS)Data[tag_delivery_ntf];

                dn.Type = value;

                Data[tag_delivery_ntf] = dn;
            }
        }

        public NTF_ATTACH_OPTIONS delivery_ntf_attachment
        {
            get {
                if (Data.ContainsKey(tag_delivery_ntf))
                {
                    NTF_OPTIONS dn = (NTF_OPTIONS)Data[tag_delivery_ntf];
                    return dn.Attachment;
                }
                return (NTF_ATTACH_OPTIONS.NONE);
            }
            set {
                // A newly created entry starts with Type at Fax, so setting only the attachment on
                // an empty profile also records Fax as the delivery type.
                NTF_OPTIONS dn = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_delivery_ntf))
                    dn = (NTF_OPTIONS)Data[tag_delivery_ntf];

                dn.Attachment = value;

                Data[tag_delivery_ntf] = dn;

            }
        }


        /// <summary>
        /// When to send the fax non-delivery notification
        /// </summary>
        public NTF_TYPE non_delivery_ntf
        {
            get {
                if (Data.ContainsKey(tag_non_delivery_ntf))
                {
                    NTF_OPTIONS ndn = (NTF_OPTIONS)Data[tag_non_delivery_ntf];
                    return ndn.Type;
                }
                return (NTF_TYPE.Fax);
            }
            set {

                // Same read-modify-write as delivery_ntf but on the separate Ndn entry, so
                // delivery and non-delivery settings never affect each other.
                NTF_OPTIONS ndn = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_non_delivery_ntf))
                    ndn = (NTF_OPTIONS)Data[tag_non_delivery_ntf];

                ndn.Type = value;

                Data[tag_non_delivery_ntf] = ndn;

            }
        }

        public NTF_ATTACH_OPTIONS non_delivery_ntf_attachment
        {
            get {
                if (Data.ContainsKey(tag_non_delivery_ntf))
                {
                    NTF_OPTIONS ndn = (NTF_OPTIONS)Data[tag_non_delivery_ntf];
                    return ndn.Attachment;
                }
                return (NTF_ATTACH_OPTIONS.NONE);
            }
            set {
                NTF_OPTIONS ndn = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_non_delivery_ntf))
                    ndn = (NTF_OPTIONS)Data[tag_non_delivery_ntf];

                ndn.Attachment = value;

                Data[tag_non_delivery_ntf] = ndn;
            }
        }

        /// <summary>
        /// Type of receive processing used
        /// </summary>
        public RECEIVE_TYPE receive_type
        {
            // Unknown (0) when absent; bits such as ATA | Email (3) may be combined in one value.
            get {
                if (Data.ContainsKey(tag_receive_type))
                    return ((RECEIVE_TYPE)Data[tag_receive_type]);
                return RECEIVE_TYPE.Unknown;
            }
            set {
                Data[tag_receive_type] = value;
            }
        }

        public int header_strip_count
        {
            get {
                // The constructor stores Hs, Ms and Ofl as ints, and these getters cast directly,
                // so any value placed in Data for these tags must be a boxed int.
                if (Data.ContainsKey(tag_header_strip_count))
                    return ((int)Data[tag_header_strip_count]);
                return (0);
            }
            set {
                Data[tag_header_strip_count] = value;
            }
        }

        public string fax_send_domain
        {
            get
            {
                if (Data.ContainsKey(tag_fax_send_domain))
                    return ((string)Data[tag_fax_send_domain]);
                return (null);
            }
            set
            {
                Data[tag_fax_send_domain] = value;
            }
        }

        public int mail_settings_id
        {
            get
            {
                if (Data.ContainsKey(tag_mail_settings_id))
                    return ((int)Data[tag_mail_settings_id]);
                return (0);
            }
            set
            {
                Data[tag_mail_settings_id] = value;
            }
        }

        /// <summary>
        /// 0 when the Ofl tag is absent; in the constructor a non-numeric Ofl value lets int.Parse
        /// throw.
        /// </summary>
        public int outbound_fax_limit
        {
            // Per month 
            get
            {
                if (Data.ContainsKey(tag_outbound_fax_limit))
                    return ((int)Data[tag_outbound_fax_limit]);
                return (0);
            }
            set
            {
                Data[tag_outbound_fax_limit] = value;
            }
        }

        /// <summary>
        /// Fax image formats of outbound images
        /// </summary>
        public FAX_IMAGE_TYPES fax_image_types
        {
            get
            {
                // Stored as an enum value; the XML carries it in hexadecimal, which the
                // constructor and ToString handle directly instead of going through GetString.
                if (Data.ContainsKey(tag_fax_image_types))
                    return ((FAX_IMAGE_TYPES)Data[tag_fax_image_types]);
                return (FAX_IMAGE_TYPES.ALL_STANDARD);
            }
            set
            {
                Data[tag_fax_image_types] = value;
            }
        }

        public string from_header
        {
            get
            {
                if (Data.ContainsKey(tag_from_header))
                    return ((string)Data[tag_from_header]);
                return (null);
            }
            set
            {
                Data[tag_from_header] = value;
            }
        }

        /// <summary>
        /// Values are typed per tag: int for Hs, Ms and Ofl, enums for Rt, Ef and Fit, NTF_OPTIONS
        /// for Dn and Ndn, and strings for the other tags, including unknown ones from the XML. The
        /// key set, not the property defaults, decides which attributes ToString emits.
        /// </summary>
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        /// <summary>
        /// Converts one Data entry for serialization. Enums become their decimal number, so
        /// RECEIVE_TYPE.ATA | Email gives '3'; everything else uses its own ToString, so
        /// NTF_OPTIONS gives 'type/attachment'. Returns null for an absent tag.
        /// </summary>
        public string GetString(string tag)
        {
            if (Data.ContainsKey(tag))
            {
                object val = Data[tag];
                if (val is Enum)
                {
                    // Unboxes straight to int, which relies on each enum stored here having int as
                    // its underlying type, as every enum in this class does.
                    int n = (int)val;
                    return (n.ToString());
                }
                else
                    return (val.ToString());
            }
            else
                return (null);
        }

        /// <summary>
        /// Leaves Data empty, so every property reports its default and ToString emits a bare QPXml
        /// element.
        /// </summary>
        public QueueProfileEx()
        {
        }

        // Receive options
        public enum RECEIVE_TYPE
        {
            Unknown     = 0,    // Shouldn't happen
            ATA         = 0x01,  // Type of receive processing used (can be ORed)
            Email       = 0x02,    // Type of receive processing used (can be ORed)
            FAXAbility  = 0x4,	 // Accept outbound faxes from CSID for <sendid>@FaxServer
            ClientInbox = 0x8,	 // Recipient is xref'd to email address that has a client inbox
            Export      = 0x10,	 // Send received documents to specified network folder
        };

        // Format of document attachment to notification messages
        public enum ATTACH_TYPE
        {
            TIFF            = 0,
            PDF             = 1,
        }

        /// <summary>
        /// Shared separator for Split when parsing the Ndn attribute.
        /// </summary>
        static char[] slash_array = { '/' };

        // When to send the fax notification message
        public enum NTF_TYPE
        {
            None         = 0,
            Fax          = 0x01,
            Email        = 0x02,
            FaxAndEmail  = (Fax | Email)
        }

        // Format of document attachment to notification messages
        [Flags]
        public enum NTF_ATTACH_OPTIONS
        {
            NONE                    = 0,
            IMAGE                   = 0x01,
            ORIGINAL                = 0x02,
            CONFIRMATION_PAGE       = 0x04,
            NO_PRINTED_THUMBNAIL    = 0x08,
        }

        /// <summary>
        /// Reads the attributes of the first node only, and a null or empty string leaves Data
        /// empty. Hs and Ms silently ignore bad numbers, but Rt, Dn, Ndn, Ef, Ofl and Fit let a
        /// FormatException escape, so the object is never built.
        /// </summary>
        public QueueProfileEx(string queue_profile_xml)
        {
            if (!string.IsNullOrEmpty(queue_profile_xml))
            {
                using (XmlTextReader reader = new XmlTextReader(new StringReader(queue_profile_xml)))
                {
                    // A null resolver stops the reader from fetching external resources referenced
                    // by the XML.
                    reader.XmlResolver = null;
                    // When the first node has no attributes, the loop is skipped and the profile
                    // stays empty; child nodes are never read.
                    if (reader.Read() && reader.MoveToFirstAttribute())
                    {
                        do
                        {
                            switch (reader.Name)
                            {
                                case tag_header_strip_count:
                                    try { this.header_strip_count = Int32.Parse(reader.Value); }
                                    catch { };
                                    break;
                                case tag_mail_settings_id:
                                    try { this.mail_settings_id = Int32.Parse(reader.Value); }
                                    catch { };
                                    break;
                                case tag_receive_type:
                                    this.receive_type = (RECEIVE_TYPE)Int32.Parse(reader.Value);
                                    break;

                                case tag_delivery_ntf:
                                    // Goes through the properties, so Type and Attachment land in
                                    // one NTF_OPTIONS entry; for example '2/4' gives Email with
                                    // CONFIRMATION_PAGE.
                                    if (reader.Value.Contains("/"))
                                    {
                                        string[] parts = reader.Value.Split("/".ToCharArray());
                                        this.delivery_ntf = (NTF_TYPE)Int32.Parse(parts[0]);
                                        if (parts.Length > 1)
                                            this.delivery_ntf_attachment = (NTF_ATTACH_OPTIONS)Int32.Parse(parts[1]);
                                    }
                                    else
                                    {
                                        this.delivery_ntf = (NTF_TYPE)Int32.Parse(reader.Value);
                                    }
                                    break;
                                case tag_non_delivery_ntf:
                                    // The entry is first built directly from the text, then the
                                    // property setters below update that same object, ending with
                                    // the same Type and Attachment.
                                    NTF_OPTIONS ndn = new NTF_OPTIONS(reader.Value);
                                    Data[tag_non_delivery_ntf] = ndn;
                                    if (reader.Value.Contains("/"))
                                    {
                                        string[] parts = reader.Value.Split(slash_array);
                                        this.non_delivery_ntf = (NTF_TYPE)Int32.Parse(parts[0]);
                                        if (parts.Length > 1)
                                            this.non_delivery_ntf_attachment = (NTF_ATTACH_OPTIONS)Int32.Parse(parts[1]);
                                    }
                                    else
                                    {
                                        this.non_delivery_ntf = (NTF_TYPE)Int32.Parse(reader.Value);
                                    }
                                    break;
                                case tag_email_format:
                                    // An empty Ef attribute is skipped, so no key is added and the
                                    // getter keeps returning TIFF.
                                    if (!string.IsNullOrEmpty(reader.Value))
                                        this.email_format = (ATTACH_TYPE)Int32.Parse(reader.Value);
                                    break;
                                case tag_timezone_id:
                                    // Expands each '*' into ' Standard Time'; ToString applies the
                                    // reverse.
                                    this.timezone_id = reader.Value.Replace("*", " Standard Time");
                                    break;
                                case tag_outbound_fax_limit:
                                    this.outbound_fax_limit = Int32.Parse(reader.Value);
                                    break;
                                case tag_fax_image_types:
                                    // Parsed as hex without a prefix: '1C00' gives ALL_HD and
                                    // '307' gives ALL_STANDARD.
                                    this.fax_image_types = (FAX_IMAGE_TYPES)Int32.Parse(reader.Value, System.Globalization.NumberStyles.HexNumber);
                                    break;
                                default:
                                    // Unrecognised attributes, including Fd, Ea, Sh and the other
                                    // string tags, are kept as raw strings, so ToString writes
                                    // them back unchanged.
                                    Data.Add(reader.Name, reader.Value);
                                    break;
                            }
                        } while (reader.MoveToNextAttribute());
                    }
                }
            }
        }

        /// <summary>
        /// Return XML string for Queue Profile.
        /// </summary>
        public string ToString(bool as_DID_override)
        {
            // Builds a standalone QPXml element whose attributes are the Data entries in
            // dictionary enumeration order; only that node's XML is returned, not the whole
            // document.
            XmlDocument doc = new XmlDocument();

            XmlNode node = XmlDoc.AddElement(doc, "QPXml");

            // Adds an Op attribute carrying the numeric value of TL_XML_Op.DID_Override ahead of
            // the profile attributes.
            if (as_DID_override)
                XmlDoc.AddAttribute(node, "Op", (int)TL_XML_Op.DID_Override);

            foreach (KeyValuePair<string, object> pair in this.Data)
            {
                switch (pair.Key)
                {
                    // Handle special overrides
                    case tag_fax_image_types:
                        // Written as uppercase hex, so 0x1C00 becomes '1C00', matching the
                        // HexNumber parse in the constructor.
                        XmlDoc.AddAttribute(node, tag_fax_image_types, ((int)this.fax_image_types).ToString("X"));
                        break;

                    case tag_timezone_id:
                        // Contracts ' Standard Time' to '*', so 'Pacific Standard Time' is written
                        // as 'Pacific*'; a null value is passed through as null.
                        XmlDoc.AddAttribute(node, tag_timezone_id, this.timezone_id == null ? null : this.timezone_id.Replace(" Standard Time", "*"));
                        break;

                    default:
                        // Other tags go through GetString, which gives decimal numbers for ints
                        // and enums and 'type/attachment' for notification entries.
                        XmlDoc.AddAttribute(node, pair.Key, this.GetString(pair.Key));
                        break;
                }
            }

            return (node.OuterXml);
        }

        /// <summary>
        /// Return XML string for Queue Profile.
        /// </summary>
        public override string ToString()
        {
            // Plain serialization never adds the Op attribute.
            return (ToString(false));
        }

        /// <summary>
        /// Fulfils the base class markup contract with the same XML that ToString() returns.
        /// </summary>
        public override string GetMarkupString()
        {
           return this.ToString();
        }
    }
}
