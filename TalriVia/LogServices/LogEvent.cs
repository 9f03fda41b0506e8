/*
 * Models one log record and its CSV row form. A record either comes from the event constructors,
 * which stamp the current local time, or is parsed from a row by SplitCSVRow. ToString writes it
 * back through csv_encode_to_sb in the same field order. The payload is carried as base64 text:
 * encodeData produces it when a row is written and decodeData turns it back into a byte array,
 * string or XML element on parse, using DataType to choose the form. The Data setter and
 * GetDataType keep DataType in step with the payload assigned to it.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace TalriVia.LogServices
{
	public sealed class LogEvent
	{
		/// <summary>
		/// Field names of a row; All lists them in the order ToString writes them and the parsing
		/// constructors read them.
		/// </summary>
		public class Columns
		{
			public static String[] All = { "ID", "EventType", "TimeStamp", "Source", "Class", "Message", "Category", "DataType", "Data" };
			public const string ID = "ID";
			public const string EventType = "EventType";
			public const string TimeStamp = "TimeStamp";
			public const string Source = "Source";
			public const string Class = "Class";
			public const string Message = "Message";
			public const string Category = "Category";
			public const string DataType = "DataType";
			public const string Data = "Data";
		}

		#region "Fields"
		/// <summary>
		/// ToString writes the ID only when it is above zero, and parsing turns an empty field into
		/// 0, so an unset -1 comes back from a round trip as 0.
		/// </summary>
		public long ID = -1L;
		public LogEventType EventType;
		public DateTime TimeStamp;
		public string Source;
		public string Class;
		public string Message;
		public string Category;
		public LogEventDataType DataType;
		#endregion

		#region "Object Data"
		/// <summary>
		/// Holds the decoded payload, or the still-encoded base64 text of the row when
		/// skipped_data_decode is set.
		/// </summary>
		private object eData;

		///To decode data, must know DataType ahead of time
		public object decodeData(string data, LogEventDataType dt)
		{
			object Data;
			// Every type arrives as base64; Text, Json and Html decode to a UTF-8 string, Binary
			// to the raw byte array.
			switch (dt)
			{
				case LogEventDataType.Binary:
					Data = System.Convert.FromBase64String(data);
					break;
				case LogEventDataType.Text:
				case LogEventDataType.Json:
				case LogEventDataType.Html:
					Data = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(data));
					break;
				case LogEventDataType.Xml:
					// On XML that fails to load, this instance's DataType is switched to Text and
					// the decoded text is returned with a marker line appended; None and other
					// types throw.
					try
					{
						var doc = new XmlDocument();
						doc.LoadXml(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(data)));
						Data = doc.DocumentElement;
					}
					catch
					{
						DataType = LogEventDataType.Text;
						var str = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(data));
						str += Environment.NewLine + "{{unable to format xml for display}}";
						Data = str;
					}
					break;
				default:
					throw new Exception("Unsupported Data Type");
			}
			return Data;
		}

		///Encodes supported data types to string representations for transport
		internal string encodeData(object data, LogEventDataType dt)
		{
			// A byte array is checked before the type, so it always becomes plain base64 whatever
			// DataType says.
			if (data is byte[])
				return Convert.ToBase64String((byte[])data);

			switch (dt)
			{
				case LogEventDataType.Binary:
					// A TAGLIST_FILE is sent as the bytes of the file it names.
					if (data is SharedUtility.TAGLIST_FILE)
						return Convert.ToBase64String(System.IO.File.ReadAllBytes(data.ToString()));
					return Convert.ToBase64String((byte[])data);
				case LogEventDataType.Text:
				case LogEventDataType.Json:
					return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data.ToString()));
				case LogEventDataType.Xml:
				case LogEventDataType.Html:
					// Non-string values are cast to XmlNode, which covers both XmlDocument and
					// XmlElement payloads.
					if (data is string)
						return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data.ToString()));
					else
						return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
							((XmlNode)data).OuterXml));
				default:
					throw new Exception("Unsupported Data Type");
			}
		}

		///We can guess at data types based on what was given.
		public LogEventDataType GetDataType(object data)
		{
			// Order matters: a current Html type wins over every payload kind, while a current
			// Json type is kept only for payloads that match none of the earlier checks.
			if (data == null) return LogEventDataType.None;
			if (DataType == LogEventDataType.Html)
				return LogEventDataType.Html;
			if (data is XmlNode || data is XmlDocument)
				return LogEventDataType.Xml;
			if (data is SharedUtility.TAGLIST)
				return LogEventDataType.Xml;
			if (data is byte[])
				return LogEventDataType.Binary;
			if (data is SharedUtility.TAGLIST_FILE)
				return LogEventDataType.Binary;
			else
				if (DataType == LogEventDataType.Json)
				return LogEventDataType.Json;
			else
				return LogEventDataType.Text;
		}

		public static string[] SplitCSVRow(string data)
		{
			// Room for up to 100 fields per row.
			string[] split = new string[100];
			int index = 0;
			var field = new char[data.Length];
			var field_len = 0;
			var inq = false;

			// A trailing empty field is not emitted: "1,2," yields ["1","2"]. ToString ends a row
			// with a comma when there is no payload, so the parsing constructors check Length > 8
			// before reading the data field.
			for (var i = 0; i < data.Length; i++)
			{
				var fin = false;
				var c = data[i];
				switch (c)
				{
					case ',':
						if (inq == true)
							field[field_len++] = c;
						else
							fin = true;
						break;
					// Reverses the escapes csv_encode_to_sb writes; any other character after a
					// backslash is dropped along with it.
					case '\\':
						switch (data[++i])
						{
							case 'n':
								field[field_len++] = '\n';
								break;
							case '\\':
								field[field_len++] = '\\';
								break;
							case 'r':
								field[field_len++] = '\r';
								break;
						}
						break;
					// A doubled quote inside quotes adds one quote and toggles twice: "a""b"
					// parses to a"b.
					case '"':
						if (inq == true && i + 1 < data.Length && data[i + 1] == '"')
							field[field_len++] = c;
						inq = !inq;
						break;
					default:
						field[field_len++] = c;
						break;
				}
				// The last character of the row also closes the current field.
				if (fin || i == data.Length - 1)
				{
					split[index++] = new string(field, 0, field_len);
					field_len = 0;
					inq = false;
				}
			}
			String[] retVal = new String[index];
			for (var x = 0; x < index; x++)
				retVal[x] = split[x];
			return retVal;
		}

		public object Data
		{
			get
			{
				return eData;
			}
			set
			{
				// The setter receives a decoded value, so the raw-text flag no longer applies.
				skipped_data_decode = false;
                if(value != null)
				    this.DataType = GetDataType(value);
				// A TAGLIST is stored in serialized form, while the DataType derived from it above
				// is Xml.
				if (value is SharedUtility.TAGLIST)
					eData = SharedUtility.TAGLIST.Serialize((SharedUtility.TAGLIST)value, "TAGLIST");
				else
					eData = value;
			}
		}

		/// <summary>
		/// True when eData holds the row's undecoded base64, which ToString then writes back
		/// unchanged.
		/// </summary>
		bool skipped_data_decode = false;
		/// <summary>
		/// Stores the value and type exactly as given, without the type guess or TAGLIST
		/// serialization done by the Data setter.
		/// </summary>
		internal void SetData(object Data, LogEventDataType type)
		{
			skipped_data_decode = false;
			eData = Data;
			DataType = type;
		}
		#endregion

		#region "Constructors"

		public LogEvent()
		{
		}

		public LogEvent(string entry)
		{            
			try
			{
				string[] items = SplitCSVRow(entry);
				ID = items[0] == "" ? 0 : Convert.ToInt64(items[0]);
				EventType = (LogEventType)Convert.ToInt32(items[1]);
				// The row holds milliseconds; multiplying by 10000 restores ticks, so 63700000001
				// becomes 637000000010000 and sub-millisecond detail is lost.
				TimeStamp = new DateTime(Convert.ToInt64(items[2]) * 10000);
				Source = items[3];
				Class = items[4];
				Message = items[5];
				Category = items[6];
				DataType = (LogEventDataType)Convert.ToInt32(items[7]);
				// Going through the Data setter re-derives DataType from the decoded value, e.g. a
				// failed Xml decode ends as Text.
				if (DataType != LogEventDataType.None && items.Length > 8 && !string.IsNullOrEmpty(items[8]))
					Data = decodeData(items[8], DataType);
			}
			catch (Exception e)
			{
				Trace.WriteLine("Exception: " + e.Message);
				Trace.WriteLine("Entry: " + entry);
				throw e;
			}
		}

		public LogEvent(string entry, bool skipDataDecode)
		{
			try
			{
				string[] items = SplitCSVRow(entry);
				ID = items[0] == "" ? 0 : Convert.ToInt64(items[0]);
				EventType = (LogEventType)Convert.ToInt32(items[1]);
				TimeStamp = new DateTime(Convert.ToInt64(items[2]) * 10000);
				Source = items[3];
				Class = items[4];
				Message = items[5];
				Category = items[6];
				DataType = (LogEventDataType)Convert.ToInt32(items[7]);
				// Assigns eData directly, so the parsed DataType stays as read; with
				// skipDataDecode the base64 is kept for a later ToString.
				if (DataType != LogEventDataType.None) //skip data if unknown
				{
					if (items.Length > 8 && !string.IsNullOrEmpty(items[8]))
						if (skipDataDecode)
						{
							skipped_data_decode = true;
							this.eData = items[8];
						}
						else
							this.eData = decodeData(items[8], DataType);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Exception: " + e.Message);
                Trace.WriteLine("Entry: " + entry);
                throw e;
            }
		}

		public LogEvent(LogEventType EventType, string Source, string Class, string Message)
		{
			this.EventType = EventType;
			// Event constructors stamp local time, which ToString stores as milliseconds.
			this.TimeStamp = DateTime.Now;
			this.Source = Source;
			this.Class = Class;
			this.Message = Message;
			this.DataType = LogEventDataType.None;
			this.eData = null;
		}

		public LogEvent(LogEventType EventType, string Source, string Class, string Message, string Category)
		{
			this.EventType = EventType;
			this.TimeStamp = DateTime.Now;
			this.Source = Source;
			this.Class = Class;
			this.Message = Message;
			this.Category = Category;
			this.DataType = LogEventDataType.None;
			this.eData = null;
		}

		public LogEvent(LogEventType EventType, string Source, string Class, string Message,
			string Category, LogEventDataType DataType, object Data)
		{
			this.EventType = EventType;
			this.TimeStamp = DateTime.Now;
			this.Source = Source;
			this.Class = Class;
			this.Message = Message;
			this.Category = Category;
			this.DataType = DataType;
			// Assigned directly, so DataType must already describe Data; no guessing or TAGLIST
			// serialization happens here.
			this.eData = Data;
		}
		#endregion

		/// <summary>
		/// Any of these characters forces the value to be quoted and escaped.
		/// </summary>
		private static char[] csv_needed_chars = new char[]{'"', ',', '\\', '\r', '\n'};
		private void csv_encode_to_sb(StringBuilder sb, string value)
		{
			// A null value writes nothing, leaving an empty field that parses back as "" rather
			// than null.
			if (value == null)
				return;
			if (value.IndexOfAny(csv_needed_chars) < 0)
			{
				sb.Append(value);
			}
			else
			{
				// Example: a,b becomes "a,b", and a line break inside becomes the two characters
				// \n.
				sb.Append('\u0022'); //quote
				foreach (var c in value)
					switch (c)
					{
						case '\u0022':
							sb.Append("\"\"");
							break;
						case '\r':
							sb.Append("\\r");
							break;
						case '\n':
							sb.Append("\\n");
							break;
						case '\\':
							sb.Append("\\\\");
							break;
						default:
							sb.Append(c);
							break;
					}
				sb.Append('\u0022');
			}
		}

        public override String ToString()
        {
			StringBuilder sb = new StringBuilder(160);
			if (ID > 0)
				sb.Append(ID.ToString());
			sb.Append(',');
			sb.Append(((int)EventType).ToString());
			sb.Append(',');
			// Milliseconds since year one, matching the multiply by 10000 when parsing.
			sb.Append((TimeStamp.Ticks / 10000).ToString());
			sb.Append(',');
			this.csv_encode_to_sb(sb, Source);
			sb.Append(',');
			this.csv_encode_to_sb(sb, Class);
			sb.Append(',');
			this.csv_encode_to_sb(sb, Message);
			sb.Append(',');
			this.csv_encode_to_sb(sb, Category);
			sb.Append(',');
			sb.Append(((int)this.DataType).ToString());
			sb.Append(',');
			// Base64 contains none of the quoting characters, so the payload is appended without
			// escaping.
			if (this.DataType != LogEventDataType.None && this.eData != null)
			{
				if (this.skipped_data_decode)
					sb.Append(this.eData);
				else
					sb.Append(this.encodeData(this.eData, this.DataType));
			}
			return sb.ToString();
		}

	}
}
