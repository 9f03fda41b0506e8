/*
 * Renders an object by reflection as indented lines of name and value for the debug output.
 * serialize_object_to_string writes an optional message line and starts serialize_object_to_sb at
 * indent zero. That method prints a name followed by null, a value, or the object's members
 * through serialize_object_members_to_sb. That helper visits public instance fields and properties
 * and calls back into it two spaces deeper.
 */
using System;
using System.Text;
using System.Reflection;

namespace TalriVia {
public class STRING_SERIALIZER {
	
	public static void serialize_object_members_to_sb(object serialize_from_object, StringBuilder sb, int indent, Type serialize_from_object_type)
	{
		object value;
		Type value_type;

		foreach (MemberInfo member in serialize_from_object_type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetField | BindingFlags.GetProperty))
		{
			if ((member.MemberType & MemberTypes.Field) != 0)
			{
				FieldInfo field_info = (FieldInfo) member;

				try
				{
					value = field_info.GetValue(serialize_from_object);
					value_type = field_info.FieldType;
				}
				catch
				{
					continue;
				}
			}
			else if ((member.MemberType & MemberTypes.Property) != 0)
			{
				PropertyInfo property_info = (PropertyInfo) member;

				// A field or property read that throws, including an indexed property read without
				// arguments, just drops that member.
				try
				{
					value = property_info.GetValue(serialize_from_object, null);
					value_type = property_info.PropertyType;
				}
				catch
				{
					continue;
				}
			}
			else
				continue;

			// The value's runtime type is used when there is one, so a base-typed field holding a
			// derived object shows the derived members.
			serialize_object_to_sb(value, sb, indent, member.Name, value==null ? value_type : value.GetType());
		}
	}

	public static void serialize_object_to_sb(object serialize_from_object, StringBuilder sb, int indent, string object_name, Type serialize_from_object_type)
	{
		sb.Append(String.Empty.PadLeft(indent));

		if (serialize_from_object_type == null)
			serialize_from_object_type = serialize_from_object.GetType();

		sb.Append(object_name==null ? serialize_from_object_type.Name : object_name);

		if (serialize_from_object == null)
		{
			sb.Append("=null\r\n");
			return;
		}

		// Non-primitive types other than string and DateTime recurse when they are non-array
		// classes or have ValueType, object or MarshalByRefObject as their direct base; enums,
		// whose base is Enum, and primitives take the ToString branch, so a field Count holding 5
		// at indent 2 yields "  Count=5".
		if ((serialize_from_object_type.IsPrimitive==false) &&
			(serialize_from_object_type != typeof(string)) &&
			(serialize_from_object_type != typeof(DateTime)) &&
			((serialize_from_object_type.IsClass == true && serialize_from_object_type.IsArray == false) ||
			 (serialize_from_object_type.BaseType == typeof(ValueType)) ||
			 (serialize_from_object_type.BaseType == typeof(object)) ||
			 (serialize_from_object_type.BaseType == typeof(MarshalByRefObject))))
		{	// Object

			sb.Append("\r\n");
			serialize_object_members_to_sb(serialize_from_object, sb, indent+2, serialize_from_object_type);
		}
		else if (serialize_from_object_type.IsArray)
		{
			// Arrays print only their name, and their elements are not listed.
			sb.Append("\r\n");
		}
		else
		{
			sb.AppendFormat("={0}\r\n", (serialize_from_object).ToString());
		}
	}

	public static string serialize_object_to_string(string message_str, object serialize_from_object, Type serialize_from_object_type)
	{
		StringBuilder sb = new StringBuilder();

		if (message_str!=null)
			sb.Append(message_str + "\r\n");

		serialize_object_to_sb(serialize_from_object, sb, 0, serialize_from_object_type.Name, serialize_from_object_type);

		string str;

		// Remove extra trailing new line
		if ((str = sb.ToString()).EndsWith("\r\n"))
		{
			// Every entry ends with CRLF, so the last one is trimmed; line_write supplies its own
			// line break before the next entry.
			sb = sb.Remove(sb.Length -2, 2); // strip off extra new line at end
			str = sb.ToString();
		}

		return str;
	}
}
}
