using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;

namespace TalriVia
{
  [Flags]
  public enum FB_XML_SERIALIZER_TYPES
  {
    NONE = 0,
    /// <summary>
    /// Members of a type the serializer cannot write (delegates, interfaces) are left out instead
    /// of failing the whole object.
    /// </summary>
    FORCE_UNKNOWN_IGNORE = 0x1,
    /// <summary>
    /// Characters XML cannot carry are written as \xNN, so any string can be dumped.
    /// </summary>
    ESCAPE_STRINGS = 0x2,
  }

  /// <summary>
  /// Writes an object's public fields and properties as XML: one element named after the object's
  /// type, one child element a member. Strings, numbers and enums are text, byte arrays base64,
  /// other arrays one child element an item, objects nest; null members are left out.
  /// DOTFAX_XML_DESERIALIZER reads it back.
  /// </summary>
  public static class FB_XML_SERIALIZER
  {
    public static void serialize_to_xml(object object_to_serialize, XmlWriter xml_writer, string element_name, string[] member_names, string[] ignore_member_names, Type serialize_from_object_type)
    {
      serialize_to_xml(object_to_serialize, xml_writer, element_name, member_names, ignore_member_names, serialize_from_object_type, FB_XML_SERIALIZER_TYPES.NONE);
    }

    /// <summary>
    /// element_name null names the element after the type; member_names null writes every member,
    /// and ignore_member_names, when given, are left out.
    /// </summary>
    public static void serialize_to_xml(object object_to_serialize, XmlWriter xml_writer, string element_name, string[] member_names, string[] ignore_member_names, Type serialize_from_object_type, FB_XML_SERIALIZER_TYPES types)
    {
      if (serialize_from_object_type == null)
        serialize_from_object_type = object_to_serialize.GetType();

      xml_writer.WriteStartElement(element_name ?? serialize_from_object_type.Name);
      foreach (MemberInfo member in get_members(serialize_from_object_type))
      {
        if (member_names != null && Array.IndexOf(member_names, member.Name) < 0)
          continue;
        if (ignore_member_names != null && Array.IndexOf(ignore_member_names, member.Name) >= 0)
          continue;
        object value = get_value(member, object_to_serialize);
        if (value != null)
          write_value(xml_writer, member.Name, value, types);
      }
      xml_writer.WriteEndElement();
    }

    internal static IEnumerable<MemberInfo> get_members(Type type)
    {
      foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        yield return field;
      foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
          yield return property;
    }

    internal static Type get_member_type(MemberInfo member)
    {
      return member is FieldInfo ? ((FieldInfo) member).FieldType : ((PropertyInfo) member).PropertyType;
    }

    private static object get_value(MemberInfo member, object obj)
    {
      return member is FieldInfo ? ((FieldInfo) member).GetValue(obj) : ((PropertyInfo) member).GetValue(obj, null);
    }

    internal static bool is_text_type(Type type)
    {
      return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
             type == typeof(DateTime) || type == typeof(IntPtr) || type == typeof(byte[]);
    }

    private static void write_value(XmlWriter xml_writer, string name, object value, FB_XML_SERIALIZER_TYPES types)
    {
      Type type = value.GetType();

      if (is_text_type(type))
      {
        string text;
        if (type == typeof(byte[]))
          text = Convert.ToBase64String((byte[]) value);
        else if (type == typeof(IntPtr))
          text = ((IntPtr) value).ToInt64().ToString(CultureInfo.InvariantCulture);
        else if (type == typeof(DateTime))
          text = XmlConvert.ToString((DateTime) value, XmlDateTimeSerializationMode.RoundtripKind);
        else
          text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if ((types & FB_XML_SERIALIZER_TYPES.ESCAPE_STRINGS) != 0)
          text = escape(text);
        xml_writer.WriteElementString(name, text);
      }
      else if (type.IsArray)
      {
        xml_writer.WriteStartElement(name);
        foreach (object item in (Array) value)
          if (item != null)
            write_value(xml_writer, type.GetElementType().Name, item, types);
        xml_writer.WriteEndElement();
      }
      else if ((type.IsClass || type.IsValueType) && !typeof(Delegate).IsAssignableFrom(type) && type != typeof(object))
        serialize_to_xml(value, xml_writer, name, null, null, type, types);
      else if ((types & FB_XML_SERIALIZER_TYPES.FORCE_UNKNOWN_IGNORE) == 0)
        FB_EXCEPTION.throw_fb_exception("FB_XML_SERIALIZER cannot write " + name + " of type " + type.Name);
    }

    private static string escape(string text)
    {
      StringBuilder sb = new StringBuilder(text.Length);
      foreach (char c in text)
      {
        if (XmlConvert.IsXmlChar(c) || c == '\\')
          sb.Append(c == '\\' ? "\\\\" : c.ToString());
        else
          sb.AppendFormat("\\x{0:X2}", (int) c);
      }
      return sb.ToString();
    }
  }
}
