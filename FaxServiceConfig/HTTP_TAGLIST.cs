using System;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// An XML request posted to a fax server. The answer holds its status in the section the
    /// caller names: STATUS_NUM and STATUS for a CAS server (cas true), StatusNum and Status for
    /// this product's own services; a status number of 0 is success.
    /// </summary>
    class HTTP_TAGLIST : HTTP_TEXT_TAGLIST
    {
        readonly bool cas;

        public HTTP_TAGLIST(bool cas)
        {
            this.cas = cas;
        }

        /// <summary>
        /// Null when the server cannot be reached or its answer is no XML; last_error_str says why.
        /// </summary>
        public XmlDocument http_send(Uri uri)
        {
            return http_send(uri, false, -1);
        }

        public bool get_status(XmlDocument response_doc, string section)
        {
            if (XmlDoc.GetElementText(response_doc.DocumentElement, section + (cas ? "/STATUS_NUM" : "/StatusNum")) == "0")
                return true;
            last_error_str = XmlDoc.GetElementText(response_doc.DocumentElement, section + (cas ? "/STATUS" : "/Status"), "Unknown error");
            return false;
        }
    }
}
