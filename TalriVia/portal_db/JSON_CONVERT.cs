using System;
using System.IO;
using System.Text;
using System.Xml;

using Newtonsoft.Json;


namespace TalriVia.portal_db
{
  /// <summary>
  /// Converts a JSON document to XML and back: a JSON object's one property is the root element
  /// ({"root":{"a":"1"}} is &lt;root&gt;&lt;a&gt;1&lt;/a&gt;&lt;/root&gt;). Json.NET does the mapping.
  /// </summary>
  public class JSON_CONVERT
  {
    public enum TYPE
    {
      JSON,
      XML
    }

    public struct CONVERT_PARAMS
    {
      public TYPE input_type;
      public Stream input_stream;
      public Encoding input_stream_encoding;
      public TYPE output_type;
      public Stream output_stream;
      public XmlWriter output_xml_writer;       // written to instead of output_stream when set
      public Encoding output_stream_encoding;
      public bool xml_space_preserve_attr_as_needed;  // marks elements whose text has outer white space with xml:space="preserve"
    }

    public string last_error_str;

    public bool convert(ref CONVERT_PARAMS cp)
    {
      try
      {
        string input = new StreamReader(cp.input_stream, cp.input_stream_encoding).ReadToEnd();

        XmlDocument doc;
        if (cp.input_type == TYPE.JSON)
        {
          doc = JsonConvert.DeserializeXmlNode(input);
        }
        else
        {
          doc = new XmlDocument();
          doc.XmlResolver = null;
          doc.LoadXml(input);
        }

        if (cp.xml_space_preserve_attr_as_needed)
        {
          foreach (XmlElement element in doc.SelectNodes("//*[not(*)]"))
          {
            if (element.InnerText.Trim().Length != element.InnerText.Length) element.SetAttribute("xml:space", "preserve");
          }
        }

        if (cp.output_type == TYPE.XML)
        {
          XmlWriter xml_writer = cp.output_xml_writer ?? XmlWriter.Create(cp.output_stream, new XmlWriterSettings { Encoding = cp.output_stream_encoding, OmitXmlDeclaration = true });
          doc.DocumentElement.WriteTo(xml_writer);
          xml_writer.Flush();
        }
        else
        {
          byte[] json = cp.output_stream_encoding.GetBytes(JsonConvert.SerializeXmlNode(doc.DocumentElement));
          cp.output_stream.Write(json, 0, json.Length);
        }
        return true;
      }
      catch (Exception e)
      {
        last_error_str = e.Message;
        return false;
      }
    }
  }
}
