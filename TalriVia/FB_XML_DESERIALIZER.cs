using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// Fills an object's public fields from the child elements of an XML element, by field name.
    /// A class-typed field is filled from its element's children; an array field takes one item
    /// for each child element, or, for an element holding only text, one item for each time the
    /// element stands. Unknown elements are passed over.
    /// </summary>
    public static class FB_XML_DESERIALIZER
    {
        public static void deserialize_from_xml(object target, XmlReader xml_reader)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, no external DTD or entity named in the document is fetched.
            doc.XmlResolver = null;
            // MoveToContent skips the declaration, comments and whitespace, so ReadNode reads the
            // root element and its whole subtree.
            xml_reader.MoveToContent();
            XmlNode node = doc.ReadNode(xml_reader);
            if (node != null)
                fill_object(target, node);
        }

        static void fill_object(object target, XmlNode node)
        {
            Type type = target.GetType();

            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType != XmlNodeType.Element)
                    continue;

                // The exact-case match is tried first, so a field whose name differs only in case
                // loses to one spelled the same as the element.
                FieldInfo fi = type.GetField(child.LocalName, BindingFlags.Public | BindingFlags.Instance)
                    ?? type.GetField(child.LocalName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Read-only fields and names with no public field are skipped, and so are their
                // children.
                if (fi == null || fi.IsInitOnly)
                    continue;

                if (fi.FieldType.IsArray)
                {
                    Type item_type = fi.FieldType.GetElementType();
                    List<object> items = new List<object>();
                    Array old_items = (Array)fi.GetValue(target);
                    bool item_elements = has_element_children(child);
                    // An element of text alone stands once per item, so each one adds to what the
                    // array already holds. For example, <tags>a</tags><tags>b</tags> gives
                    // {"a","b"}. An element with child elements replaces the whole array.
                    if (old_items != null && !item_elements)
                    {
                        foreach (object old_item in old_items)
                            items.Add(old_item);
                    }

                    if (item_elements)
                    {
                        foreach (XmlNode item in child.ChildNodes)
                        {
                            if (item.NodeType == XmlNodeType.Element)
                                items.Add(read_value(item_type, item, null));
                        }
                    }
                    else if (child.InnerText.Trim().Length > 0)
                    {
                        items.Add(read_value(item_type, child, null));
                    }

                    Array array = Array.CreateInstance(item_type, items.Count);
                    for (int i = 0; i < items.Count; i++)
                        array.SetValue(items[i], i);
                    fi.SetValue(target, array);
                }
                else
                {
                    // The field's current object is passed in, so a class-typed field that is
                    // already set is filled in place, not replaced.
                    fi.SetValue(target, read_value(fi.FieldType, child, fi.GetValue(target)));
                }
            }
        }

        static object read_value(Type type, XmlNode node, object current)
        {
            string text = node.InnerText.Trim();

            // Strings keep their untrimmed text.
            if (type == typeof(string))
                return node.InnerText;
            // Only "1" and "true" in any case give true; any other text gives false without an
            // error.
            if (type == typeof(bool))
                return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            // An unknown name throws ArgumentException.
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            // The invariant culture reads "1.5" the same on every machine. Empty text throws
            // FormatException.
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

            // Any other type needs a public parameterless constructor unless the field already
            // holds a value.
            object value = current ?? Activator.CreateInstance(type);
            fill_object(value, node);
            return value;
        }

        static bool has_element_children(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                    return true;
            }
            return false;
        }
    }
}
