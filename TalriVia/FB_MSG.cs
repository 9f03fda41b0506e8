using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Xml.Serialization;

namespace TalriVia
{
	/// <summary>
	/// The message classes. A status number is (class &lt;&lt; 16) | message, and the text of each
	/// message stands in Resources\messages.xml as class_xCCCCCCCC/xMMMMMMMM.
	/// </summary>
	public enum FB_MSG_CLASSES : uint
	{
		FBCORE = 0,
		GENERIC_MSG = FBCORE,
		DOT = 1,
		WE = 2,
		HTTP_SERVER_MSGS = 3,
		IPFS_CLIENT_DLL = 4,
		VOICE = 5,
		GEN_FTD = 6,
		PLUGIN_FAX = 7,
		USER_SERVICE_MSGS = 0x010E,	// the class the loader protocol answers an invalid password with (0x010E002A)
	}

	/// <summary>
	/// Names the message class of a *_MSG_CLASS enum, so that an error made from one of its
	/// members alone gets its full status number.
	/// </summary>
	[AttributeUsage(AttributeTargets.Enum)]
	public class FB_MSG_CLASS : Attribute
	{
		public FB_MSG_CLASSES msg_class;
		public FB_MSG_CLASS(FB_MSG_CLASSES msg_class) { this.msg_class = msg_class; }
	}

	[FB_MSG_CLASS(FB_MSG_CLASSES.FBCORE)]
	public enum GENERIC_MSG_CLASS : uint
	{
		OK = 0,
		LOADED = 1, Loaded = LOADED,
		NOT_LOADED = 2,
		UNLOADED = 3, Unloaded = UNLOADED,
		ALREADY_LOADED = 4, Already_Loaded = ALREADY_LOADED,
		UNLOAD_COUNT = 5,
		UNLOAD_INVOKED = 6,
		LOAD_SUCCESSFUL = 7,
		Unloadable = 8,
		LOGGING_LOADER_INITIALIZATION_MSG = 9,
	}

	public class FB_RESOURCE_MSG
	{
		public string brief_str;
		public string detailed_str;
	}

	public enum MESSAGE_DLL_RETURN
	{
		Loaded = 0,
		DLL_FOUND = Loaded,
		MSG_NOT_FOUND,
		DLL_NOT_FOUND,
	}

	/// <summary>
	/// How a send error is to be handled; a message may name its type with the attribute
	/// send_error_type in messages.xml.
	/// </summary>
	public enum FB_SEND_ERROR_TYPE
	{
		none,
		fbser_SUCCESS_CC_POS,
		fbser_HARD_NO_RETRY_SC,
		fbser_SOFT_RETRY_APC,
		fbser_WEAK_CONTACT_RETRY,
		fbser_FAXSERVICE_ABORT_SC,
		fbser_FAXSERVICE_BAD_MESSAGE,
		fbser_SERVER_INTERNAL,
		fbser_UNKNOWN_ERROR,
		READ_RETRY,
	}

	/// <summary>
	/// Reads message texts: from Resources\messages.xml under FB_PATH.fb_utils_dir_name by status
	/// number, and from a program's resources by name.
	/// </summary>
	public static class FB_MSG
	{
		private static XmlDocument messages_xml;
		private static Dictionary<FB_MSG_CLASSES, Type> class_enums;

		public static XmlDocument messages
		{
			get
			{
				if (messages_xml == null)
				{
					XmlDocument doc = new XmlDocument();
					doc.XmlResolver = null;
					string path = Path.Combine(FB_PATH.fb_utils_dir_name, "Resources", "messages.xml");
					if (File.Exists(path))
						doc.Load(path);
					messages_xml = doc;
				}
				return messages_xml;
			}
		}

		public static FB_MSG_CLASSES get_class(Type msg_enum_type)
		{
			FB_MSG_CLASS a = (FB_MSG_CLASS)Attribute.GetCustomAttribute(msg_enum_type, typeof(FB_MSG_CLASS));
			return a != null ? a.msg_class : FB_MSG_CLASSES.GENERIC_MSG;
		}

		/// <summary>The *_MSG_CLASS enum that holds the messages of a class, or null.</summary>
		public static Type get_class_enum(FB_MSG_CLASSES msg_class)
		{
			if (class_enums == null)
			{
				Dictionary<FB_MSG_CLASSES, Type> map = new Dictionary<FB_MSG_CLASSES, Type>();
				foreach (Type t in typeof(FB_MSG).Assembly.GetTypes())
				{
					FB_MSG_CLASS a;
					if (t.IsEnum && (a = (FB_MSG_CLASS)Attribute.GetCustomAttribute(t, typeof(FB_MSG_CLASS))) != null && !map.ContainsKey(a.msg_class))
						map[a.msg_class] = t;
				}
				class_enums = map;
			}
			Type type;
			return class_enums.TryGetValue(msg_class, out type) ? type : null;
		}

		private static XmlElement find(uint status_num)
		{
			XmlElement root = messages.DocumentElement;
			if (root == null)
				return null;
			return root.SelectSingleNode(string.Format("class_x{0:X8}/x{1:X8}", status_num >> 16, status_num & 0xFFFF)) as XmlElement;
		}

		public static FB_RESOURCE_MSG get_msg(uint status_num, out MESSAGE_DLL_RETURN mdr)
		{
			if (messages.DocumentElement == null)
			{
				mdr = MESSAGE_DLL_RETURN.DLL_NOT_FOUND;
				return null;
			}
			XmlElement msg = find(status_num);
			if (msg == null)
			{
				mdr = MESSAGE_DLL_RETURN.MSG_NOT_FOUND;
				return null;
			}
			mdr = MESSAGE_DLL_RETURN.Loaded;
			return read_msg(msg.InnerXml.TrimStart().StartsWith("<") ? msg.InnerXml : msg.InnerText);
		}

		public static string get_brief_msg_string(uint status_num)
		{
			MESSAGE_DLL_RETURN mdr;
			FB_RESOURCE_MSG msg = get_msg(status_num, out mdr);
			return msg != null ? msg.brief_str : string.Format("Error 0x{0:X8}", status_num);
		}

		public static FB_SEND_ERROR_TYPE get_send_error_type(uint status_num)
		{
			if (status_num == 0)
				return FB_SEND_ERROR_TYPE.fbser_SUCCESS_CC_POS;
			XmlElement msg = find(status_num);
			string type = msg != null ? msg.GetAttribute("send_error_type") : string.Empty;
			return type.Length > 0 ? (FB_SEND_ERROR_TYPE)Enum.Parse(typeof(FB_SEND_ERROR_TYPE), type) : FB_SEND_ERROR_TYPE.fbser_UNKNOWN_ERROR;
		}

		/// <summary>
		/// A resource string is either a serialized FB_RESOURCE_MSG or the brief text itself.
		/// </summary>
		public static FB_RESOURCE_MSG read_and_deserialize_msg(ResourceManager rm, string name)
		{
			return read_msg(rm.GetString(name));
		}

		private static FB_RESOURCE_MSG read_msg(string text)
		{
			if (text != null && text.TrimStart().StartsWith("<"))
			{
				XmlSerializer xs = new XmlSerializer(typeof(FB_RESOURCE_MSG));
				using (StringReader sr = new StringReader(text))
					return (FB_RESOURCE_MSG)xs.Deserialize(sr);
			}
			FB_RESOURCE_MSG msg = new FB_RESOURCE_MSG();
			msg.brief_str = msg.detailed_str = text ?? string.Empty;
			return msg;
		}
	}
}
