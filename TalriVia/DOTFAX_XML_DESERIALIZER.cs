using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;

namespace TalriVia
{
  /// <summary>
  /// Reads back, one at a time, the objects DOTFAX_XML_SERIALIZER wrote into a packet, either
  /// side by side or under one TALRIVIA root.
  /// </summary>
  public class DOTFAX_XML_DESERIALIZER
  {
    private XmlNode next_node;
    private string last_element_name;

    public DOTFAX_XML_DESERIALIZER(byte[] packet) : this(Encoding.UTF8.GetString(packet))
    {
    }

    public DOTFAX_XML_DESERIALIZER(string xml_str)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      // A fragment reader takes several objects side by side as well as one root.
      XmlReaderSettings settings = new XmlReaderSettings();
      settings.ConformanceLevel = ConformanceLevel.Fragment;
      XmlDocumentFragment fragment = doc.CreateDocumentFragment();
      // Trailing NUL padding in the packet would otherwise be read as invalid XML characters.
      using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xml_str.TrimEnd('\0')), settings))
      {
        XmlNode node;
        while ((node = doc.ReadNode(reader)) != null)
          fragment.AppendChild(node);
      }
      next_node = fragment.FirstChild;
      // A lone TALRIVIA root is unwrapped so that its children are read as the objects, e.g.
      // <TALRIVIA><A/><B/></TALRIVIA> reads like <A/><B/>.
      if (next_node != null && next_node.Name == "TALRIVIA" && next_node.NextSibling == null)
        next_node = next_node.FirstChild;
      skip_to_element();
    }

    private void skip_to_element()
    {
      while (next_node != null && next_node.NodeType != XmlNodeType.Element)
        next_node = next_node.NextSibling;
    }

    /// <summary>
    /// The next object, when it is of one of the allowed types; otherwise null, and the object
    /// stays unread.
    /// </summary>
    public object read_object(Type[] allowed_types)
    {
      if (next_node == null)
      {
        last_element_name = null;
        return null;
      }
      last_element_name = next_node.Name;
      foreach (Type type in allowed_types)
      {
        // Types are matched by short Name only, and the first match in the array wins. When
        // nothing matches, next_node stays put so the caller can retry with other types.
        if (type.Name == next_node.Name)
        {
          object obj = read_value((XmlElement) next_node, type);
          next_node = next_node.NextSibling;
          skip_to_element();
          return obj;
        }
      }
      return null;
    }

    public void show_read_object_error(SHOW show, Type[] allowed_types)
    {
      StringBuilder sb = new StringBuilder();
      foreach (Type type in allowed_types)
        sb.Append(sb.Length > 0 ? ", " : "").Append(type.Name);
      show.line_write("read_object: {0} is none of {1}", last_element_name ?? "(end of packet)", sb);
    }

    private static object read_value(XmlElement element, Type type)
    {
      if (FB_XML_SERIALIZER.is_text_type(type))
      {
        string text = element.InnerText;
        if (type == typeof(string))
          return text;
        if (type == typeof(byte[]))
          return Convert.FromBase64String(text);
        // Parsed as long. In a 32-bit process, new IntPtr(long) throws OverflowException for
        // values beyond 32 bits.
        if (type == typeof(IntPtr))
          return new IntPtr(long.Parse(text, CultureInfo.InvariantCulture));
        if (type == typeof(DateTime))
          return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
        // Enum.Parse takes member names or numbers, and is case-sensitive.
        if (type.IsEnum)
          return Enum.Parse(type, text);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
      }
      if (type.IsArray)
      {
        Type element_type = type.GetElementType();
        // Only direct children named after the element type count, e.g. three <Int32> children
        // give an int[3].
        XmlNodeList items = element.SelectNodes(element_type.Name);
        Array array = Array.CreateInstance(element_type, items.Count);
        for (int i = 0; i < items.Count; i++)
          array.SetValue(read_value((XmlElement) items[i], element_type), i);
        return array;
      }
      object obj = Activator.CreateInstance(type);
      foreach (MemberInfo member in FB_XML_SERIALIZER.get_members(type))
      {
        XmlElement child = element[member.Name];
        // A member without a child element keeps the value the parameterless constructor gave it.
        if (child == null)
          continue;
        object value = read_value(child, FB_XML_SERIALIZER.get_member_type(member));
        if (member is FieldInfo)
          ((FieldInfo) member).SetValue(obj, value);
        else
          ((PropertyInfo) member).SetValue(obj, value, null);
      }
      return obj;
    }
  }
}
