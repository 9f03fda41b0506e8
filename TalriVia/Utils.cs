using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using TalriVia.SharedUtility;

namespace TalriVia
{
	/// <summary>
	/// Small helpers shared by the parts: XML reads (the same as XmlDoc's), registry reads, path
	/// expansion, XML writing and a CRC.
	/// </summary>
	public static class Utils
	{
		/// <summary>The log levels, by their names in the several parts, from least to most output.</summary>
		public enum LogLevels
		{
			log_off = 0,
			Brief = 1, INFO = Brief, WARNING = Brief,
			Normal = 2,
			Verbose = 3,
			Debug = 4, DEBUG = Debug,
			Timing = 5,
		}

		public enum ServiceState
		{
			notstarted,
			started,
			stopped,
		}

		public static string GetElementText(XmlNode node, string select)
		{
			return XmlDoc.GetElementText(node, select);
		}

		public static int GetElementInt(XmlNode node, string select, int default_value)
		{
			return XmlDoc.GetElementInt(node, select, default_value);
		}

		public static RegistryKey RegOpenSubKey(RegistryKey root_key, string key_path)
		{
			return RegOpenSubKey(root_key, key_path, false);
		}

		public static RegistryKey RegOpenSubKey(RegistryKey root_key, string key_path, bool writable)
		{
			return root_key.OpenSubKey(key_path, writable);
		}

		public static uint read_registry_uint(RegistryKey reg_key, string name, uint default_value)
		{
			object value = reg_key.GetValue(name);
			return value == null ? default_value : Convert.ToUInt32(value);
		}

		/// <summary>
		/// A number, or one of the names of named_values; an unknown name keeps the default.
		/// </summary>
		public static uint read_registry_named_value(RegistryKey reg_key, string name, uint default_value, IDictionary<string, uint> named_values)
		{
			object value = reg_key.GetValue(name);
			if (!(value is string))
				return value == null ? default_value : Convert.ToUInt32(value);
			uint result;
			return named_value((string)value, named_values, out result) ? result : default_value;
		}

		/// <summary>
		/// A number, or names of named_masks separated by commas, spaces or '|', ORed together; an
		/// unknown name adds nothing.
		/// </summary>
		public static uint read_registry_named_masks(RegistryKey reg_key, string name, uint default_value, IDictionary<string, uint> named_masks)
		{
			object value = reg_key.GetValue(name);
			if (!(value is string))
				return value == null ? default_value : Convert.ToUInt32(value);
			uint masks = 0, mask;
			foreach (string mask_name in ((string)value).Split(new char[] { ',', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
				if (named_value(mask_name, named_masks, out mask))
					masks |= mask;
			return masks;
		}

		static bool named_value(string text, IDictionary<string, uint> named_values, out uint value)
		{
			text = text.Trim();
			return named_values.TryGetValue(text, out value) || uint.TryParse(text, out value);
		}

		/// <summary>
		/// Expands %SpecialFolder% names (Environment.SpecialFolder) and environment variables in
		/// a path. Returns false if a %name% is left that names neither.
		/// </summary>
		public static bool get_SpecialFolder_path(string path, out string resolved_path)
		{
			StringBuilder sb = new StringBuilder();
			int pos = 0;
			while (true)
			{
				int start = path.IndexOf('%', pos);
				int end = start < 0 ? -1 : path.IndexOf('%', start + 1);
				if (end < 0)
					break;
				sb.Append(path, pos, start - pos);
				string name = path.Substring(start + 1, end - start - 1);
				Environment.SpecialFolder folder;
				if (Enum.TryParse(name, true, out folder))
					sb.Append(Environment.GetFolderPath(folder));
				else
					sb.Append(path, start, end - start + 1);
				pos = end + 1;
			}
			sb.Append(path.Substring(pos));
			resolved_path = Environment.ExpandEnvironmentVariables(sb.ToString());
			return resolved_path.IndexOf('%') < 0;
		}

		public static XmlWriter create_xml_writer_to_sb(StringBuilder sb, bool omit_xml_declaration, Encoding encoding, bool indent)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = omit_xml_declaration;
			settings.Encoding = encoding;
			settings.Indent = indent;
			return XmlWriter.Create(sb, settings);
		}

		/// <summary>XML-serializes an object into sb, with object_name as its root element if given.</summary>
		public static void serialize_to_sb(object obj, StringBuilder sb, bool omit_xml_declaration, Encoding encoding, bool indent, string object_name)
		{
			XmlSerializer xs = string.IsNullOrEmpty(object_name)
				? new XmlSerializer(obj.GetType())
				: new XmlSerializer(obj.GetType(), new XmlRootAttribute(object_name));
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add(string.Empty, string.Empty);
			using (XmlWriter xw = create_xml_writer_to_sb(sb, omit_xml_declaration, encoding, indent))
				xs.Serialize(xw, obj, ns);
		}

		private static uint[] crc_table;

		/// <summary>The CRC-32 (polynomial 0xEDB88320) of the bytes.</summary>
		public static uint calc_crc(byte[] bytes)
		{
			if (crc_table == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
					table[n] = c;
				}
				crc_table = table;
			}
			uint crc = 0xFFFFFFFF;
			foreach (byte b in bytes)
				crc = crc_table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFF;
		}
	}

	public static class StringFns
	{
		public static bool is_nullOrEmpty(string s)
		{
			return string.IsNullOrEmpty(s);
		}
	}

	public static class FB_PORTABLE
	{
		/// <summary>The Mono runtime's type when running under Mono, else null.</summary>
		public static readonly Type Mono_Runtime = Type.GetType("Mono.Runtime");
	}
}
