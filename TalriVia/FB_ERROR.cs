using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace TalriVia
{
	/// <summary>
	/// An error with its status number ((class &lt;&lt; 16) | message) and texts. Public fields, so
	/// that it travels XML-serialized.
	/// </summary>
	[Serializable]
	public class FB_ERROR
	{
		public uint error_number;
		public string error_message;
		public string detailed_error_message;
		public uint extended_error_number;
		public string class_enum_name;
		public string msg_enum_name;
		[XmlIgnore]
		public object app_specific_error_object;

		public FB_ERROR() { }

		public FB_ERROR(string error_message)
		{
			// UInt32.MaxValue marks an error that has only a text and no class or message number;
			// ToString shows it as 0xFFFFFFFF.
			this.error_number = UInt32.MaxValue;
			this.error_message = error_message;
		}

		public FB_ERROR(uint error_number)
		{
			this.error_number = error_number;
			// The high 16 bits are the class and the low 16 the message within it. For example,
			// 0x00030005 is class 3, message 5.
			FB_MSG_CLASSES msg_class = (FB_MSG_CLASSES)(error_number >> 16);
			this.class_enum_name = msg_class.ToString();
			Type msg_enum = FB_MSG.get_class_enum(msg_class);
			if (msg_enum != null)
				this.msg_enum_name = Enum.GetName(msg_enum, error_number & 0xFFFF);
			set_texts(null);
		}

		public FB_ERROR(Enum msg_enum, params string[] args)
		{
			set_error(FB_MSG.get_class(msg_enum.GetType()), msg_enum, args);
		}

		public FB_ERROR(FB_MSG_CLASSES msg_class, Enum msg_enum)
		{
			set_error(msg_class, msg_enum);
		}

		public void set_error(FB_MSG_CLASSES msg_class, Enum msg_enum, params string[] args)
		{
			// Only the low 16 bits of the message value are kept, so a larger value can't spill
			// into the class bits.
			this.error_number = ((uint)msg_class << 16) | (Convert.ToUInt32(msg_enum) & 0xFFFF);
			this.class_enum_name = msg_class.ToString();
			this.msg_enum_name = msg_enum.ToString();
			set_texts(args);
		}

		private void set_texts(string[] args)
		{
			MESSAGE_DLL_RETURN mdr;
			FB_RESOURCE_MSG msg = FB_MSG.get_msg(this.error_number, out mdr);
			if (msg != null)
			{
				this.error_message = format(msg.brief_str, args);
				this.detailed_error_message = format(msg.detailed_str, args);
			}
			else
			{
				// With no resource text, the enum name or else the hex number stands in, followed
				// by the arguments, e.g. "0x00030005: a, b".
				string name = this.msg_enum_name ?? string.Format("0x{0:X8}", this.error_number);
				this.error_message = (args == null || args.Length == 0) ? name : name + ": " + string.Join(", ", args);
			}
		}

		private static string format(string text, string[] args)
		{
			if (args == null || args.Length == 0 || text == null)
				return text;
			// A text whose placeholders don't fit the arguments throws FormatException; the raw
			// text with the arguments appended is used instead.
			try { return string.Format(text, args); }
			catch (FormatException) { return text + ": " + string.Join(", ", args); }
		}

		public override string ToString()
		{
			return string.Format("0x{0:X8} {1}", error_number, error_message);
		}
	}

	public class FB_EXCEPTION : Exception
	{
		public FB_ERROR fb_error;

		/// <summary>
		/// A null fb_error throws NullReferenceException here, before the base constructor runs.
		/// </summary>
		public FB_EXCEPTION(FB_ERROR fb_error) : base(fb_error.error_message)
		{
			this.fb_error = fb_error;
		}

		public static void throw_fb_exception(FB_ERROR fb_error)
		{
			throw new FB_EXCEPTION(fb_error);
		}

		public static void throw_fb_exception(string error_message)
		{
			throw new FB_EXCEPTION(new FB_ERROR(error_message));
		}

		public static void throw_fb_exception(Enum msg_enum, params string[] args)
		{
			throw new FB_EXCEPTION(new FB_ERROR(msg_enum, args));
		}

		public static void throw_fb_exception(FB_MSG_CLASSES msg_class, Enum msg_enum)
		{
			throw new FB_EXCEPTION(new FB_ERROR(msg_class, msg_enum));
		}

		/// <summary>Throws with the calling thread's last Win32 error after what failed.</summary>
		public static void throw_fb_win32_last_error_exception(string what)
		{
			// Read first, before any other interop call can replace the thread's last error.
			int last_error = Marshal.GetLastWin32Error();
			FB_ERROR fb_error = new FB_ERROR(what + ": " + new System.ComponentModel.Win32Exception(last_error).Message);
			fb_error.extended_error_number = (uint)last_error;
			throw new FB_EXCEPTION(fb_error);
		}
	}
}
