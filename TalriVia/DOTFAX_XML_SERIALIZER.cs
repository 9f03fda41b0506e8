/*
 * Serializes objects as XML into an in-memory StringBuilder through an XmlTextWriter, with each
 * object written by FB_XML_SERIALIZER. Switching on the root element option opens a TALRIVIA
 * element on the writer, and reading xml_str closes that element before returning the accumulated
 * text. The static helpers serialize one object without a root element and return the resulting
 * string.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
    
namespace TalriVia
{


/// <summary>
/// Builds XML in memory. With the root element option set, several objects are wrapped in one
/// TALRIVIA element.
/// </summary>
public class DOTFAX_XML_SERIALIZER
{

private StringBuilder sb;
public XmlTextWriter xml_writer;
private bool _write_root_element_for_multiple_objects;

public DOTFAX_XML_SERIALIZER(bool write_root_element_for_multiple_objects)
{
  sb = new StringBuilder();
  xml_writer = new XmlTextWriter(new StringWriter(sb));
  this.write_root_element_for_multiple_objects = write_root_element_for_multiple_objects;
}

public DOTFAX_XML_SERIALIZER() : this(false)
{
}

/// <summary>
/// Can only be switched on. Setting true once writes the TALRIVIA start tag, and later sets,
/// including false, are ignored until xml_str closes the element.
/// </summary>
public bool write_root_element_for_multiple_objects
{
  get {return _write_root_element_for_multiple_objects;}
  set
  {
    if (!_write_root_element_for_multiple_objects)
    {
      if (value)
      {
        _write_root_element_for_multiple_objects = true;
        xml_writer.WriteStartElement("TALRIVIA");
      }
    }
  }
}

public string xml_str
{
  get
  {
    // Clearing the flag after writing the end tag means a second read returns the same text
    // without writing another end element.
    if (_write_root_element_for_multiple_objects)
    {
      xml_writer.WriteEndElement();
      _write_root_element_for_multiple_objects = false;
    }
    return sb.ToString();
  }
}
  
public void write_object(object object_to_serialize, Type serialize_from_object_type)
{
  FB_XML_SERIALIZER.serialize_to_xml(object_to_serialize, xml_writer, null, null, null, serialize_from_object_type);
}

public void write_object(object object_to_serialize)
{
  write_object(object_to_serialize, null);
}
  
public static string write_object_to_xml_str(object object_to_serialize, Type serialize_from_object_type)
{
  DOTFAX_XML_SERIALIZER dotfax_xml_serializer = new DOTFAX_XML_SERIALIZER();
  dotfax_xml_serializer.write_object(object_to_serialize, serialize_from_object_type);
  return dotfax_xml_serializer.xml_str;
}

public static string write_object_to_xml_str(object object_to_serialize)
{
  return write_object_to_xml_str(object_to_serialize, null);
}

}

} // TalriVia
