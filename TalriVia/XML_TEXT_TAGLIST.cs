using System;
using System.IO;
using System.Text;
using System.Xml;

namespace TalriVia
{
	/// <summary>
	/// Writes nested sections, tags and attributes as XML through an XmlTextWriter, into its own
	/// memory stream or into a stream it is given.
	/// </summary>
	public class XML_TEXT_TAGLIST
	{
		public MemoryStream ms;
		public XmlTextWriter xml_text_writer;

		public XML_TEXT_TAGLIST() : this(1024, null) { }

		public XML_TEXT_TAGLIST(Encoding encoding) : this(1024, encoding) { }

		public XML_TEXT_TAGLIST(int capacity, Encoding encoding)
		{
			ms = new MemoryStream(capacity);
			xml_text_writer = new XmlTextWriter(ms, encoding ?? new UTF8Encoding(false));
		}

		public XML_TEXT_TAGLIST(Stream output, Encoding encoding)
		{
			xml_text_writer = new XmlTextWriter(output, encoding ?? new UTF8Encoding(false));
		}

		protected XML_TEXT_TAGLIST(XmlTextWriter xml_text_writer)
		{
			this.xml_text_writer = xml_text_writer;
		}

		/// <summary>The XML declaration; standalone, if given, is "yes" or "no".</summary>
		public void AddUTF8Header(string standalone)
		{
			if (standalone == null)
				xml_text_writer.WriteStartDocument();
			else
				xml_text_writer.WriteStartDocument(standalone == "yes");
		}

		public void BeginSection(string name)
		{
			xml_text_writer.WriteStartElement(name);
		}

		/// <summary>A section whose own text, value, stands before its child tags.</summary>
		public void BeginSection(string name, string value)
		{
			xml_text_writer.WriteStartElement(name);
			xml_text_writer.WriteString(value);
		}

		public void EndSection()
		{
			xml_text_writer.WriteEndElement();
		}

		public void AddTag(string name, object value)
		{
			xml_text_writer.WriteElementString(name, value == null ? string.Empty : value.ToString());
		}

		public void AddAttr(string name, string value)
		{
			xml_text_writer.WriteAttributeString(name, value);
		}

		/// <summary>Writes the text as it stands, as markup already made.</summary>
		public void AddRaw(string raw)
		{
			xml_text_writer.WriteRaw(raw);
		}

		/// <summary>Writes what has been written so far to a stream.</summary>
		public void WriteTo(Stream stream)
		{
			xml_text_writer.Flush();
			ms.WriteTo(stream);
		}

		public XmlDocument GetXmlDocument()
		{
			xml_text_writer.Flush();
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(new MemoryStream(ms.GetBuffer(), 0, (int)ms.Length));
			return doc;
		}
	}
}
