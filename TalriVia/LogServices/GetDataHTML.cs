/*
 * Renders one log event as an HTML fragment of labelled div pairs and returns it in a TAGLIST
 * under the "HtmlString" property. Free-text fields are escaped by cleanHtml. XML data goes to
 * XmlRawTranslator.ToHtml, and other data is escaped into a pre block. If an exception occurs, the
 * divs built so far are kept and an error div is added after them.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    internal class GetDataHTML
    {
        private static Regex html_escape = new Regex("[&<>]");

        public static string cleanHtml(string str)
        {
            // The check skips the three Replace calls when nothing needs escaping. A null str
            // throws ArgumentNullException here.
            if (html_escape.IsMatch(str))
            {
                // Ampersand is replaced first so the "&" inside the "&lt;" and "&gt;" entities
                // added afterwards is not escaped a second time.
                return str.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
            }
            else
            {
                return str;
            }
        }

        public static TAGLIST FromLogEntry(LogEvent le)
        {
            TAGLIST response = new TAGLIST("GetDataHTMLResponse");
            StringBuilder html = new StringBuilder();

            try
            {
                html.AppendFormat("<div id='lbLevel'>Level:</div><div id='leLevel'>{0}</div>\r\n", le.EventType);
                html.AppendFormat("<div id='lbID'>ID:</div><div id='leID'>{0}</div>\r\n", le.ID);
                // Only time and month/day are shown, with no year.
                html.AppendFormat("<div id='lbTime'>Time:</div><div id='leTime'>{0}</div>\r\n", le.TimeStamp.ToString("HH:mm:ss.fff MM/dd"));
                // If Source, Class, Category or Message is null, cleanHtml throws and the catch
                // below adds the error div.
                html.AppendFormat("<div id='lbSource'>Source:</div><div id='leSource'>{0}</div>\r\n", cleanHtml(le.Source));
                html.AppendFormat("<div id='lbClass'>Class:</div><div id='leClass'>{0}</div>\r\n", cleanHtml(le.Class));
                html.AppendFormat("<div id='lbCategory'>Category:</div><div id='leCategory'>{0}</div>\r\n", cleanHtml(le.Category));
                html.AppendFormat("<div id='lbMessage'>Message:</div><div id='leMessage'>{0}</div>\r\n", cleanHtml(le.Message));
                html.AppendFormat("<div id='lbType'>Type:</div><div id='leType'>{0}</div>\r\n", le.DataType);
                html.AppendFormat("<div id='lbData'>Data:</div>");
				// The cast throws InvalidCastException if Data is not an XmlElement, which is also
				// caught below.
				if (le.DataType == LogEventDataType.Xml)
					html.Append(XmlRawTranslator.ToHtml(((XmlElement)le.Data).OuterXml));
				else
				{
					string tmp = string.Empty;
					// Null data gives an empty pre element.
					if (le.Data != null) tmp = cleanHtml(le.Data.ToString());
					html.AppendFormat("<pre id='leData'>{0}</pre>", tmp);
				}
			}
            catch (Exception x)
            {
                html.AppendFormat("<div id='leError'>Error retrieving log entry: {0}</div>", cleanHtml(x.Message));
            }

            // The property is set whether or not an error occurred.
            response.SetProperty("HtmlString", html.ToString());
            return response;
        }

    }
}
