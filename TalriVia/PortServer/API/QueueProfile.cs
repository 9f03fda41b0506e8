/*
 * Holds a queue's settings as a tag-keyed dictionary and converts them to and from one XML element
 * whose attributes are the settings. The string constructor reads the attributes of the first
 * node. Known tags go through the typed properties, and unknown ones are kept in ExtraData.
 * ToString walks Data and then ExtraData to rebuild the element. Each typed property reads and
 * writes one Data entry and returns a fixed default when its key is absent, so a missing attribute
 * and an unset property look the same. Some values change form in the XML: time zones, hexadecimal
 * image types and "Type/Attachment" notification pairs.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;

namespace PortServer.API
{
    /// <summary>
    /// Settings that were never parsed or set stay out of Data, so ToString also leaves them out of
    /// the XML it writes.
    /// </summary>
    public class QueueProfile : TalriVia.SharedUtility.TL_XML_OBJ
    {
        #region Constructor / Destructor / fields / properties
        public QueueProfile()
        {
        }

        /// <summary>
        /// A null or empty string leaves Data empty, so every property returns its default. Only
        /// the attributes of the first node read are consumed; child elements and text are not
        /// visited.
        /// </summary>
        public QueueProfile(string queue_profile_xml)
        {
            if (!String.IsNullOrEmpty(queue_profile_xml))
            {
                using (XmlTextReader reader = new XmlTextReader(new System.IO.StringReader(queue_profile_xml)))
                {
                    // Turns off resolution of external resources while the string is parsed.
                    reader.XmlResolver = null;
                    // If the first node has no attributes, the loop body never runs and the
                    // profile stays empty.
                    if (reader.Read() && reader.MoveToFirstAttribute())
                        do
                        {
                            switch (reader.Name)
                            {
                                case tag_header_strip_count:
                                    // A non-numeric Hs leaves the key absent, so
                                    // header_strip_count keeps returning 0; Ms below behaves the
                                    // same way.
                                    try { this.header_strip_count = int.Parse(reader.Value); }
                                    catch { /* GO WITH THE DEFAULT! */ }
                                    break;
                                case tag_mail_settings_id:
                                    try { this.mail_settings_id = int.Parse(reader.Value); }
                                    catch { /* GO WITH THE DEFAULT! */ }
                                    break;
                                case tag_fax_send_domain:
                                    this.fax_send_domain = reader.Value;
                                    break;
                                case tag_receive_fax:
                                    // Unlike Hs and Ms, a non-numeric Rf is not caught, and the
                                    // FormatException leaves the constructor. The integer is cast
                                    // without a range check, so a value such as 7 is stored as an
                                    // unnamed RECEIVE_TYPE.
                                    this.receive_fax = (RECEIVE_TYPE)int.Parse(reader.Value);
                                    break;
                                case tag_delivery_ntf:
                                    // Dn is either "Type" or "Type/Attachment". For example, "2/5"
                                    // gives Email with IMAGE and CONFIRMATION_PAGE (1 | 4). Going
                                    // through the setters creates the NTF_OPTIONS entry in Data
                                    // when it is absent.
                                    if (reader.Value.Contains("/"))
                                    {
                                        string[] arr = reader.Value.Split('/');
                                        this.delivery_ntf = (NTF_TYPE)int.Parse(arr[0]);
                                        // Split on a value that contains '/' always yields at
                                        // least two parts, so the text after the slash must parse
                                        // as an integer; anything after a second slash is ignored.
                                        if (arr.Length > 1)
                                            this.delivery_ntf_attachment = (NTF_ATTACH_OPTIONS)int.Parse(arr[1]);
                                    }
                                    else
                                        this.delivery_ntf = (NTF_TYPE)int.Parse(reader.Value);
                                    break;
                                case tag_non_delivery_ntf:
                                    // The parsed NTF_OPTIONS object is stored first. The setters
                                    // below then find that same object in Data and write the same
                                    // Type and Attachment into it again.
                                    NTF_OPTIONS option = new NTF_OPTIONS(reader.Value);
                                    Data[tag_non_delivery_ntf] = option;
                                    if (reader.Value.Contains("/"))
                                    {
                                        string[] arr = reader.Value.Split(slash_array);
                                        this.non_delivery_ntf = (NTF_TYPE)int.Parse(arr[0]);
                                        if (arr.Length > 1)
                                            this.non_delivery_ntf_attachment = (NTF_ATTACH_OPTIONS)int.Parse(arr[1]);
                                    }
                                    else
                                        this.non_delivery_ntf = (NTF_TYPE)int.Parse(reader.Value);
                                    break;
                                case tag_email_address:
                                    this.email_address = reader.Value;
                                    break;
                                case tag_dn_email_address:
                                    this.dn_email_address = reader.Value;
                                    break;
                                case tag_ndn_email_address:
                                    this.ndn_email_address = reader.Value;
                                    break;
                                case tag_email_format:
                                    // An empty Ef is skipped, so the key stays absent,
                                    // email_format reports TIFF and no Ef attribute is written
                                    // back.
                                    if (!String.IsNullOrEmpty(reader.Value))
                                        this.email_format = (ATTACH_TYPE)int.Parse(reader.Value);
                                    break;
                                case tag_language_code:
                                    this.language_code = reader.Value;
                                    break;
                                case tag_timezone_id:
                                    // The stored name expands the short form, so "Pacific*"
                                    // becomes "Pacific Standard Time"; ToString reverses this
                                    // replacement.
                                    this.timezone_id = reader.Value.Replace("*", " Standard Time");
                                    break;
                                case tag_outbound_fax_limit:
                                    this.outbound_fax_limit = int.Parse(reader.Value);
                                    break;
                                case tag_from_header:
                                    this.from_header = reader.Value;
                                    break;
                                case tag_fax_image_types:
                                    // The value is hexadecimal without a prefix: "707" parses to
                                    // 0x707, which is ALL_STANDARD. ToString writes it back in
                                    // uppercase hex.
                                    this.fax_image_types = (FAX_IMAGE_TYPES)int.Parse(reader.Value, System.Globalization.NumberStyles.HexNumber);
                                    break;
                                default:
                                    // THIS IS SOMETHING ELSE THAT WE DONT KNOW ABOUT (WAS IT ADDED FOR THIS VERSION OF THE SOFTWARE).
                                    this.ExtraData.Add(reader.Name, reader.Value);
                                    break;
                            }
                        }
                        while (reader.MoveToNextAttribute());
                }
            }
        }

        /// <summary>
        /// Separator used for the Ndn split; it gives the same parts as Split('/').
        /// </summary>
        private static char[] slash_array = new char[] { '/' };

        /// <summary>
        /// THE SETTINGS DATA.  IF A SETTING IS nm TO NULL, THEN USE THE GROUPS'S (or SERVER'S) DEFAULT SETTING
        /// </summary>
        public Dictionary<string, object> Data = new Dictionary<string, object>();

        /// <summary>
        /// EXTRA DATA THAT WAS INCLUDED, PROVIDED THAT IT WAS SOMETHING WE DONT ALREADY KNOW ABOUT.
        /// </summary>
        public Dictionary<string, string> ExtraData = new Dictionary<string, string>();

        /// <summary>
        /// Like the other string settings here, returns null when the tag is absent. The setter
        /// stores whatever it is given under the tag, null included, which puts the key into Data.
        /// </summary>
        public string email_address
        {
            get
            {
                if (Data.ContainsKey(tag_email_address))
                    return (string)Data[tag_email_address];
                return null;
            }
            set
            {
                Data[tag_email_address] = value;
            }
        }

        public string dn_email_address
        {
            get
            {
                if (Data.ContainsKey(tag_dn_email_address))
                    return (string)Data[tag_dn_email_address];
                return null;
            }
            set
            {
                Data[tag_dn_email_address] = value;
            }
        }

        public string ndn_email_address
        {
            get
            {
                if (Data.ContainsKey(tag_ndn_email_address))
                    return (string)Data[tag_ndn_email_address];
                return null;
            }
            set
            {
                Data[tag_ndn_email_address] = value;
            }
        }

        /// <summary>
        /// Returns TIFF when Ef is absent. The setter stores the boxed enum, which GetString later
        /// writes as its integer, so PDF becomes "1".
        /// </summary>
        public ATTACH_TYPE email_format
        {
            get
            {
                if (Data.ContainsKey(tag_email_format))
                    return (ATTACH_TYPE)Data[tag_email_format];
                return ATTACH_TYPE.TIFF;
            }
            set
            {
                Data[tag_email_format] = value;
            }
        }

        public string language_code
        {
            get
            {
                if (Data.ContainsKey(tag_language_code))
                    return (string)Data[tag_language_code];
                return null;
            }
            set
            {
                Data[tag_language_code] = value;
            }
        }

        public string timezone_id
        {
            get
            {
                if (Data.ContainsKey(tag_timezone_id))
                    return (string)Data[tag_timezone_id];
                return null;
            }
            set
            {
                Data[tag_timezone_id] = value;
            }
        }
        /// <summary>
        /// True for Fax (1) and FaxAndEmail (3); None (0) and Email (2) give false. Because
        /// delivery_ntf defaults to Fax, a profile with no Dn reports true here.
        /// </summary>
        public bool notify_delvry_fax
        {
            get { return this.delivery_ntf == NTF_TYPE.Fax || this.delivery_ntf == NTF_TYPE.FaxAndEmail; }
        }
        public bool notify_delvry_email
        {
            get { return this.delivery_ntf == NTF_TYPE.Email || this.delivery_ntf == NTF_TYPE.FaxAndEmail; }
        }
        /// <summary>
        /// RECEIVE_TYPE numbers differ from NTF_TYPE: here FaxAndEmail is 2, so an Rf of 2 makes
        /// both receive_to_email and receive_to_fax true.
        /// </summary>
        public bool receive_to_email
        {
            get { return this.receive_fax == RECEIVE_TYPE.Email || this.receive_fax == RECEIVE_TYPE.FaxAndEmail; }
        }
        public bool receive_to_fax
        {
            get { return this.receive_fax == RECEIVE_TYPE.Fax || this.receive_fax == RECEIVE_TYPE.FaxAndEmail; }
        }
        /// <summary>
        /// True for any nonzero attachment flag, not only ORIGINAL; IMAGE alone (1) also makes this
        /// true.
        /// </summary>
        public bool delivery_ntf_attach_orig
        {
            get { return this.delivery_ntf_attachment != NTF_ATTACH_OPTIONS.NONE; }
        }
        public bool non_delivery_ntf_attach_orig
        {
            get { return this.non_delivery_ntf_attachment != NTF_ATTACH_OPTIONS.NONE; }
        }
        public bool notify_non_delvry_fax
        {
            get { return this.non_delivery_ntf == NTF_TYPE.Fax || this.non_delivery_ntf == NTF_TYPE.FaxAndEmail; }
        }
        public bool notify_non_delvry_email
        {
            get { return this.non_delivery_ntf == NTF_TYPE.Email || this.non_delivery_ntf == NTF_TYPE.FaxAndEmail; }
        }


        /// <summary>
        /// Reads the Type of the NTF_OPTIONS stored under Dn and defaults to Fax. The setter
        /// changes the existing object in place, so a stored Attachment is kept. With no entry, it
        /// starts from a new object whose Attachment is NONE.
        /// </summary>
        public NTF_TYPE delivery_ntf
        {
            get
            {
                if (Data.ContainsKey(tag_delivery_ntf))
                    return ((NTF_OPTIONS)Data[tag_delivery_ntf]).Type;
                return NTF_TYPE.Fax;
            }
            set
            {
                NTF_OPTIONS opt = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_delivery_ntf))
                    opt = (NTF_OPTIONS)Data[tag_delivery_ntf];

                opt.Type = value;
                Data[tag_delivery_ntf] = opt;
            }
        }
        /// <summary>
        /// Shares the Dn entry with delivery_ntf. Setting only the attachment on an empty profile
        /// creates an entry whose Type is Fax, so Dn is then written as "1/" followed by the flag
        /// value.
        /// </summary>
        public NTF_ATTACH_OPTIONS delivery_ntf_attachment
        {
            get
            {
                if (Data.ContainsKey(tag_delivery_ntf))
                    return ((NTF_OPTIONS)Data[tag_delivery_ntf]).Attachment;
                return NTF_ATTACH_OPTIONS.NONE;
            }
            set
            {
                NTF_OPTIONS opt = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_delivery_ntf))
                    opt = (NTF_OPTIONS)Data[tag_delivery_ntf];

                opt.Attachment = value;
                Data[tag_delivery_ntf] = opt;
            }
        }
        /// <summary>
        /// Same scheme as delivery_ntf, applied to the Ndn entry, which it shares with
        /// non_delivery_ntf_attachment.
        /// </summary>
        public NTF_TYPE non_delivery_ntf
        {
            get
            {
                if (Data.ContainsKey(tag_non_delivery_ntf))
                    return ((NTF_OPTIONS)Data[tag_non_delivery_ntf]).Type;
                return NTF_TYPE.Fax;
            }
            set
            {
                NTF_OPTIONS opt = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_non_delivery_ntf))
                    opt = (NTF_OPTIONS)Data[tag_non_delivery_ntf];

                opt.Type = value;
                Data[tag_non_delivery_ntf] = opt;
            }
        }
        public NTF_ATTACH_OPTIONS non_delivery_ntf_attachment
        {
            get
            {
                if (Data.ContainsKey(tag_non_delivery_ntf))
                    return ((NTF_OPTIONS)Data[tag_non_delivery_ntf]).Attachment;
                return NTF_ATTACH_OPTIONS.NONE;
            }
            set
            {
                NTF_OPTIONS opt = new NTF_OPTIONS();

                if (Data.ContainsKey(tag_non_delivery_ntf))
                    opt = (NTF_OPTIONS)Data[tag_non_delivery_ntf];

                opt.Attachment = value;
                Data[tag_non_delivery_ntf] = opt;
            }
        }
        /// <summary>
        /// Defaults to Fax (0) when Rf is absent; the setter stores the boxed enum, which GetString
        /// writes as its integer.
        /// </summary>
        public RECEIVE_TYPE receive_fax
        {
            get
            {
                if (Data.ContainsKey(tag_receive_fax))
                    return (RECEIVE_TYPE)Data[tag_receive_fax];
                return RECEIVE_TYPE.Fax;
            }
            set
            {
                Data[tag_receive_fax] = value;
            }
        }
        /// <summary>
        /// Returns 0 when Hs is absent, including when its text failed to parse in the constructor.
        /// </summary>
        public int header_strip_count
        {
            get
            {
                if (Data.ContainsKey(tag_header_strip_count))
                    return (int)Data[tag_header_strip_count];
                return 0;
            }
            set
            {
                Data[tag_header_strip_count] = value;
            }
        }
        public string fax_send_domain
        {
            get
            {
                if (Data.ContainsKey(tag_fax_send_domain))
                    return (string)Data[tag_fax_send_domain];
                return null;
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
                    return (int)Data[tag_mail_settings_id];
                return 0;
            }
            set
            {
                Data[tag_mail_settings_id] = value;
            }
        }
        public int outbound_fax_limit
        {
            get
            {
                if (Data.ContainsKey(tag_outbound_fax_limit))
                    return (int)Data[tag_outbound_fax_limit];
                return (0);
            }
            set
            {
                Data[tag_outbound_fax_limit] = value;
            }
        }
        /// <summary>
        /// ALL_STANDARD is returned when Fit is absent, but nothing is stored in that case, so no
        /// Fit attribute is written.
        /// </summary>
        public FAX_IMAGE_TYPES fax_image_types
        {
            get
            {
                if (Data.ContainsKey(tag_fax_image_types))
                    return (FAX_IMAGE_TYPES)Data[tag_fax_image_types];
                return FAX_IMAGE_TYPES.ALL_STANDARD;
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
                    return (string)Data[tag_from_header];
                return null;
            }
            set
            {
                Data[tag_from_header] = value;
            }
        }

        /// <summary>
        /// Returns null for an absent tag or a null value. Enums are written as their integer, so
        /// ATTACH_TYPE.PDF gives "1". Anything else uses its own ToString: an NTF_OPTIONS gives
        /// "Type/Attachment" and an int gives its decimal text.
        /// </summary>
        public string GetString(string tag)
        {
            if (Data.ContainsKey(tag) && Data[tag] != null)
            {
                object obj = Data[tag];
                if (obj is Enum)
                    return ((int)obj).ToString();
                return obj.ToString();
            }
            return null;
        }

        // TAG CONSTANTS
        public const string tag_header_strip_count = "Hs";
        /// <summary>
        /// These short names serve both as XML attribute names and as Data keys, so changing one
        /// changes the stored format.
        /// </summary>
        public const string tag_mail_settings_id = "Ms";
        public const string tag_fax_send_domain = "Fd";
        public const string tag_receive_fax = "Rf";
        /// <summary>
        /// The constructor has no case for this tag, so an Rt attribute goes to ExtraData and is
        /// written back as read.
        /// </summary>
        public const string tag_receive_type = "Rt";
        public const string tag_delivery_ntf = "Dn";
        public const string tag_non_delivery_ntf = "Ndn";
        public const string tag_email_address = "Ea";
        public const string tag_dn_email_address = "DnEa";
        public const string tag_ndn_email_address = "NdnEa";
        public const string tag_email_format = "Ef";
        public const string tag_language_code = "Ln";
        public const string tag_timezone_id = "Tz";
        public const string tag_outbound_fax_limit = "Ofl";
        public const string tag_from_header = "Fhd";
        public const string tag_fax_image_types = "Fit";

        // TYPES
        public enum NTF_TYPE
        {
            /// <summary>
            /// FaxAndEmail (3) equals Fax plus Email numerically, but this is not a flags enum, and
            /// the properties compare it by equality.
            /// </summary>
            None = 0,
            Fax = 1,
            Email = 2,
            FaxAndEmail = 3
        }

        public enum RECEIVE_TYPE
        {
            Fax = 0, Email = 1, FaxAndEmail = 2, Unknown = -1
        }
        [Flags]
        public enum RECEIVE_TYPE_EX
        {
            ATA = 0x01,
            Email = 0x02,
            FAXAbility = 0x04,
            ClientInbox = 0x08
        }

        [Flags]
        public enum NTF_ATTACH_OPTIONS
        {
            /// <summary>
            /// Flags can be combined: "1/6" in Dn or Ndn means Fax with ORIGINAL and
            /// CONFIRMATION_PAGE (2 | 4).
            /// </summary>
            NONE = 0x00,
            IMAGE = 0x01,
            ORIGINAL = 0x02,
            CONFIRMATION_PAGE = 0x04,
            NO_PRINTED_THUMBNAIL = 0x08
        }

        public enum ATTACH_TYPE
        {
            TIFF = 0, PDF = 1
        }

        /// <summary>
        /// DELIVERY NOTIFICATION SETTINGS
        /// </summary>
        public class NTF_OPTIONS
        {
            /// <summary>
            /// A new object defaults to Fax with Attachment NONE, matching what the notification
            /// properties report for an absent tag.
            /// </summary>
            public NTF_TYPE Type = NTF_TYPE.Fax;
            public NTF_ATTACH_OPTIONS Attachment;
            public NTF_OPTIONS() { }
            /// <summary>
            /// Parses the same "Type" or "Type/Attachment" text as the constructor's Dn branch; a
            /// value without '/' leaves Attachment at NONE.
            /// </summary>
            public NTF_OPTIONS(string val)
            {
                if (val.Contains("/"))
                {
                    string[] arr = val.Split('/');
                    this.Type = (NTF_TYPE)int.Parse(arr[0]);
                    if (arr.Length > 1)
                        this.Attachment = (NTF_ATTACH_OPTIONS)int.Parse(arr[1]);
                }
                else
                    this.Type = (NTF_TYPE)int.Parse(val);
            }
            public override string ToString()
            {
                // Always includes the slash, so a parsed "3" is written back as "3/0".
                return ((int)this.Type).ToString() + "/" + ((int)this.Attachment).ToString();
            }
        }

        [Flags]
        public enum FAX_IMAGE_TYPES
        {
            HUFFMAN = 0x0001,
            TWO_D_HUFFMAN = 0x0002,
            T6 = 0x0004,
            JBIG = 0x0008,
            JPEG = 0x0010,
            COLOR = 0x0020,
            BPP8 = 0x0040,
            BPP24 = 0x0080,
            RES_200_100 = 0x0100,
            RES_200_200 = 0x0200,
            RES_200_400 = 0x0400,
            RES_300_300 = 0x0800,
            RES_400_400 = 0x1000,
            WIDTH_255MM = 0x2000,
            WIDTH_303MM = 0x4000,
            /// <summary>
            /// ALL_STANDARD is 0x707: HUFFMAN, TWO_D_HUFFMAN and T6 plus RES_200_100, RES_200_200
            /// and RES_200_400. ALL_COLOR is 0x30, ALL_HD is 0x1800 and ALL_WIDTH is 0x6000.
            /// </summary>
            ALL_STANDARD = (HUFFMAN | TWO_D_HUFFMAN | T6 | RES_200_100 | RES_200_200 | RES_200_400),
            ALL_COLOR = (COLOR | JPEG),
            ALL_HD = (RES_300_300 | RES_400_400),
            ALL_WIDTH = (WIDTH_255MM | WIDTH_303MM),
        }
        #endregion Constructor / Destructor / fields / properties

        #region Methods
        public override string ToString()
        {
            return ToString(false);
        }
        /// <summary>
        /// The markup is the plain form, without the Op attribute.
        /// </summary>
        public override string GetMarkupString()
        {
            return ToString();
        }
        /// <summary>
        /// Builds a QPXml element whose attributes are the Data entries, in the dictionary's
        /// enumeration order, followed by ExtraData. Only tags that were parsed or set appear. With
        /// as_DID_override, an Op attribute of 1 is added before the settings.
        /// </summary>
        public string ToString(bool as_DID_override)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.XmlNode qpXml = TalriVia.SharedUtility.XmlDoc.AddElement(xmlDoc, "QPXml");

            if (as_DID_override)
                TalriVia.SharedUtility.XmlDoc.AddAttribute(qpXml, "Op", 1);

            foreach (KeyValuePair<string, object> kvp in this.Data)
            {
                switch (kvp.Key)
                {
                    case tag_fax_image_types:
                        // Written with format "X", so ALL_STANDARD becomes "707", which the
                        // constructor parses back as hexadecimal.
                        TalriVia.SharedUtility.XmlDoc.AddAttribute(qpXml, tag_fax_image_types, ((int)this.fax_image_types).ToString("X"));
                        break;
                    case tag_timezone_id:
                        // A null timezone entry is written the same way as other null settings.
                        TalriVia.SharedUtility.XmlDoc.AddAttribute(qpXml, tag_timezone_id, this.timezone_id == null ? null : this.timezone_id.Replace(" Standard Time", "*"));
                        break;
                    default:
                        TalriVia.SharedUtility.XmlDoc.AddAttribute(qpXml, kvp.Key, this.GetString(kvp.Key));
                        break;
                }
            }

            foreach (KeyValuePair<string, string> kvp in this.ExtraData)
                TalriVia.SharedUtility.XmlDoc.AddAttribute(qpXml, kvp.Key, kvp.Value);

            // Only the element's markup is returned, without an XML declaration.
            return qpXml.OuterXml;
        }
        #endregion Methods
    }
}
