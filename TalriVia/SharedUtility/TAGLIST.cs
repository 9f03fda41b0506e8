using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization;

namespace TalriVia.SharedUtility
{

	/// <summary>
	/// TAGLIST Summary.
	/// NOTE: converted to singular instead of plural to avoid collision with the class that represents a list of TAGLISTS (not created).
	/// 
	/// Collection object that is a NameValue Collection. The tag names are stored as the object key.
	/// Values can each be individual or a list(use .ADDTAG method).
	/// 
	/// Rich support for storing many types of values as well as a readymade serialization mechanism.
	/// In its simplest form, you may ignore most of the object and serialization and use it just for its built-in generic dictionary collection.
	/// </summary>
	/// 

	#region BACKWARDS NOTES, INSERT UPDATES ON TOP
	/* ############################## NOTES ##############################
	 * 
	 * FEATURES:
	 *	- By far the most important and unique thing about TAG-LIST is that supports automatic
	 *	  two way XML serialization into XML documents. TAGLIST objects can be serialized and
	 *	  deserialized. This allows NON-STATIC objects to be serialized and deserialized. Generic
	 *	  types can also be associated with TAGLIST serialization. All primitive data types are supported
	 *	  for serialization and deserialization.  Objects derived from TAGLIST can be treated as new "object types" 
	 *	  and be passed inside taglists.  Since TAGLISTS can contain other TAGLISTS within them to any nested
	 *	  level, the serialization routines are fully recursive.
	 *	  
	 *		--Pay Attention to the format of the XML for the TAGLIST serialization.  
	 *		It looks a little odd and takes some getting used to, but it allows the developer to exactly 
	 *		represent the data being passed inside TAGLIST objects.
	 *		
	 *		--If a value is set or added to the TAGLIST that is a derivitive of the TAGLIST class, then the XML
	 *		serialization will use the type attribute of its containing tag element to indicate the name of the Derivitive.
	 *		For example:  
	 *			if you create a new class called PERSON: TAGLIST
	 *			if you then add a new person to a TAGLIST, and set "name" of the tag that holds that person
	 *			the XML that is generates would be:
	 *				<person type="MyNamespace.PERSON:TAGLIST">
	 *					...inner taglist elements
	 *				</person>
	 *			
	 *			--NOTE: the names of the elements in the serialized XML are preserved.  XML elements must follow
	 *			xml naming rules.  A folder beginning with a number is not valid as an xml element.  Therefore, a
	 *			file element named 1.pdf (a valid file name in windows) would not be valid.
	 *			
	 *			--Please use caution: This allows ANY XML FOLDER to be deserialized into a TAGLIST, if properly executed
	 *			  this could be used to an advantage if transforming from other environments.  However, if hackers have
	 *			  read the code and deduced its data serialization mechanism, they may be able to develop clever 
	 *			  xml inputs to be deserialized into gibberish taglistobjects.
	 *			 
	 *			
	 * API
	 *	- Internally Taglist is just a Dictionary with a few methods added.  There a some predefined TAGNAMES that are used with he Taglist
	 *		--Status Related Tags           (for convenience, the following items are exposed as properties of "StatusNum", etc.
	 *			-"STATUS"
	 *			-"STATUS_NUM"
	 *			-"STATUS_EXTENDED_NUM"		
	 *		--Function Tag				  Value may or may not be used too. (exposed as the property "FunctionName")
	 *			-"$FUNCTION$"		 
	 *		--Raw text that was not within a Key/ValuePair is held in the XmlTextValue property.
	 *		--Keys beginning with "~" are kept in memory only and are not serialized.
	 *
	 * ############################## NOTES ##############################
	 * 
	 * The TAGLIST was created primarily to support transferring data from one app to another 
	 * over either stdin or reading/writing of taglists from/to disk.  Sure, you can pass it in memory too.
	 */
	#endregion

	[Serializable]
	public class TAGLIST : ISerializable, IXmlSerializable
	{
		/// <summary>
		/// Set this to "Status" if working with applications from 
		/// the Port Server subsystem. (instead of "STATUS"
		/// </summary>
		/// <param name="yes"></param>
		public static void UsePortServerStatusKeys(bool yes)
		{
			// Process-wide: this renames the status keys for every taglist. Entries already stored
			// under the old names are then treated as ordinary keys.
			if (yes)
			{
				STATUS = "Status";
				STATUS_NUM = "StatusNum";
				STATUS_EXTENDED_NUM = "StatusExtendedNum";
			}
			else
			{
				STATUS = "STATUS";
				STATUS_NUM = "STATUS_NUM";
				STATUS_EXTENDED_NUM = "STATUS_EXTENDED_NUM";
			}
		}

		/// <summary>
		/// SearchAndSort struct holds a search and sort request.
		/// </summary>
		public struct SearchAndSort
		{
			private string searchFor;
			private string tagName;
			private System.Windows.Forms.SortOrder direction;

			// Constructor
			// includes a search string, no sort direction.
			public SearchAndSort(string tagName, string searchFor)
			{
				this.tagName = tagName;
				this.searchFor = searchFor;
				this.direction = System.Windows.Forms.SortOrder.None;
			}

			// Constructor
			// includes a sort direction, no search will be done.
			public SearchAndSort(string tagName, System.Windows.Forms.SortOrder direction)
			{
				this.tagName = tagName;
				this.searchFor = null;
				this.direction = direction;
			}

			// Returns true if the tag's value equals the search string.
			public bool Search(TAGLIST tl)
			{
				// This is an exact ordinal comparison of ToString. With the sort-only constructor
				// searchFor is null, so nothing with a non-null ToString matches.
				if (tl.ContainsKey(this.tagName) && tl[this.tagName].ToString() == this.searchFor)
					return true;

				return false;

			}

		}


		public string XmlTextValue { get; set; }
		public bool Modified { get; set; }

		/// <summary>
		/// The TAGLIST data represented as a dictionary.
		/// </summary>
		public Dictionary<string, object> Data;

		/// <summary>
		/// Static cache shared by all deserialization, keyed by the type name before any ':'.
		/// Entries are added when first resolved and never removed.
		/// </summary>
		private static Dictionary<string, Type> TypeDictionary;

		/// <summary>
		/// If there is a function associated with the taglist then this property returns its name.
		/// Setting it stores the name in the Taglist[FUNCTION] item; setting it to null removes it.
		/// </summary>
		public string FunctionName
		{
			get
			{
				if (this.Data.ContainsKey(FUNCTION))
					return (string)this.Data[FUNCTION];
				else
					return null;
			}
			set
			{
				if (value == null)
				{
					if (Data.ContainsKey(FUNCTION))
						this.Data.Remove(FUNCTION);
				}
				else
				{
					// Same rule as Add: the key named by the function may not hold a list.
					if (Data.ContainsKey(value) && (Data[value] is IList))
						throw new InvalidOperationException("Function name " + value + "is identified with a list. Remove the list, or change the fucntion name.");

					Data[FUNCTION] = value;
				}

			}
		}

		public int Count { get { return this.Data.Count; } }

		/// <summary>
		/// Gets or sets the STATUS_NUM portion of the taglist.
		/// </summary>
		public int StatusNum
		{
			get
			{
				// Convert.ToInt64 accepts numeric or string values, so "12" gives 12. A missing
				// key gives 0.
				if (this.ContainsKey(STATUS_NUM))
					return (int)Convert.ToInt64(this[STATUS_NUM]);
				else
					return 0;
			}
			set
			{
				this[STATUS_NUM] = value;
			}
		}

		/// <summary>
		/// Gets or sets the STATUS portion of the taglist.
		/// </summary>
		public string StatusMsg
		{
			get
			{
				if (this.ContainsKey(STATUS))
					return (string)this[STATUS];
				else
					return null;
			}
			set
			{
				if (value == null || value == "")
					value = "Command Complete"; // Danger note: be careful. TAGLIST by itself with a valued STATUS could look complete when it really overwrote a failure message. Not sure what the best behavior is here.
				this[STATUS] = value;
			}
		}

		/// <summary>
		/// TAGLIST constructor
		/// </summary>
		public TAGLIST()
		{
			this.Data = new Dictionary<string, object>(); ;
		}

		/// <summary>
		/// Constructor that re-uses a dictionary
		/// Very obscure use case. Not well tested.
		/// </summary>
		/// <param name="tl"></param>
		public TAGLIST(Dictionary<string, object> tl)
		{
			// The taglist shares the caller's dictionary.
			this.Data = tl;
		}

		/// <summary>
		/// TAGLIST constructor
		/// </summary>
		/// <param name="functionName"></param>
		public TAGLIST(string functionName)
			: this()
		{
			this[FUNCTION] = functionName;
		}

		public bool ContainsKey(string key)
		{
			return this.Data.ContainsKey(key);
		}

		public object this[string key]
		{
			get
			{
				return this.Data[key];
			}

			set
			{
				// Modified is set only through this setter, Add and Remove. Writes through Data or
				// the implicit dictionary conversion bypass it.
				this.Modified = true;
				this.Data[key] = value;
			}

		}

		public Dictionary<string, object>.Enumerator GetEnumerator()
		{
			return Data.GetEnumerator();
		}

		/// <summary>
		/// Returns the live dictionary, not a copy.
		/// </summary>
		public static implicit operator Dictionary<string, object>(TAGLIST a)
		{
			return a.Data;
		}

		public static implicit operator XmlNode(TAGLIST a)
		{
			XmlDocument d = TAGLIST.Serialize((TAGLIST)a, "TAGLIST");
			return d.DocumentElement;
		}
		private static void addDuplicateKey(Dictionary<string, object> data, string key, object value)
		{

			// On the first duplicate, equal runtime types give a typed List<T> and mixed types
			// give a List<object>. A later value the typed list rejects moves everything into a
			// List<object>. For example, "a" and "b" give List<string>, then 5 gives List<object>
			// {"a", "b", 5}. An existing value that is already an IList is treated as the
			// accumulating list.
			object currentValue = data[key];

			IList tl = currentValue as IList;

			if (tl == null)
			{
				// first time adding a duplicate, create a list and put both in it.
				Type newType = value.GetType();
				if (newType.Equals(currentValue.GetType()))
				{
					tl = GetGenericList(newType);
				}
				else
				{
					tl = new List<object>();
				}
				data[key] = tl;
				tl.Add(currentValue);
				tl.Add(value);
			}
			else
			{
				// list prev. verified, just add this one.
				try
				{
					tl.Add(value);
				}
				catch
				{
					IList convertedList = new List<object>(tl.Cast<object>());
					data[key] = convertedList;
					convertedList.Add(value);
				}
			}

		}

		public void Add(string key, object value)
		{
			if (!this.ContainsKey(key))
				this[key] = value;
			else
			{
				// The key named by the function holds the function's value and must never become a
				// list. The FunctionName setter guards the same rule.
				if (key == FunctionName)
					throw new InvalidOperationException("Function values can not contain lists.");

				// If the taglist already has this key, then add the new value along with the original into a list. If this adds agin more objects, then those objects will be appended to that same list.
				addDuplicateKey(this.Data, key, value);
				this.Modified = true;
			}
		}

		public bool Remove(string key)
		{
			this.Modified = true;
			return this.Data.Remove(key);
		}

		public virtual TAGLIST Clone()
		{
			// Nested taglists and List<T> of taglist types are deep-copied. Every other value,
			// including a List<object> holding taglists, is shared with the copy. The result is a
			// plain TAGLIST carrying only Data, so XmlTextValue is null and Modified is false.
			Dictionary<string, object> data = new Dictionary<string, object>();
			foreach (KeyValuePair<string, object> kvp in this.Data)
			{
				if (kvp.Value == null)
					data.Add(kvp.Key, kvp.Value);
				else
				{
					Type t = kvp.Value.GetType();
					if (kvp.Value is TAGLIST)
						data.Add(kvp.Key, cloneNested((TAGLIST)kvp.Value));
					else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && typeof(TAGLIST).IsAssignableFrom(t.GetGenericArguments()[0]))
					{
						IList tl = GetGenericList(t.GetGenericArguments()[0]);
						foreach (TAGLIST item in (IList)kvp.Value)
						{
							tl.Add(cloneNested(item));
						}
						data.Add(kvp.Key, tl);
					}
					else
						data.Add(kvp.Key, kvp.Value);
				}
			}

			return new TAGLIST(data);
		}

		private static TAGLIST cloneNested(TAGLIST source)
		{
			if (source.GetType() == typeof(TAGLIST))
				return source.Clone();
			// MemberwiseClone keeps the subclass type and a shallow copy of its fields. Data is
			// then replaced with a deep copy.
			TAGLIST copy = (TAGLIST)source.MemberwiseClone();
			copy.Data = source.Clone().Data;
			return copy;
		}

		public Dictionary<string, TAGLIST_FILE> GetFileList()
		{
			Dictionary<string, TAGLIST_FILE> fList = new Dictionary<string, TAGLIST_FILE>();
			// Only top-level TAGLIST_FILE values are collected; files inside lists or nested
			// taglists are not. The lock only excludes other code that locks this same dictionary.
			lock (this.Data)
			{
				foreach (KeyValuePair<string, object> kvp in this.Data)
				{
					if (kvp.Value != null && kvp.Value is TAGLIST_FILE)
						fList.Add(kvp.Key, (TAGLIST_FILE)kvp.Value);
				}
			}
			return fList;
		}

		#region Compressed Serialization

		/// <summary>
		/// Returns an XML representation of this TAGLIST in  (GZ_BASE64 String)
		/// </summary>
		/// <returns></returns>
		public String ToCompressedString()
		{
			XmlDocument doc = this.ToXml("TAGLIST");
			return GZip.ZipToBase64(doc.DocumentElement.OuterXml);
		}

		/// <summary>
		/// Deserializes a compressed TAGLIST (GZ_BASE64 String)
		/// </summary>
		/// <returns></returns>
		public static TAGLIST DeserializeFromCompressedString(string base64_gzip_str)
		{
			// Null or empty input gives an empty taglist instead of throwing.
			if (string.IsNullOrEmpty(base64_gzip_str))
				return new TAGLIST();

			string s = GZip.UnzipFromBase64(base64_gzip_str);

			XmlDocument doc = new XmlDocument();
			// No external DTDs or entities are fetched while loading.
			doc.XmlResolver = null;
			doc.LoadXml(s);

			return TAGLIST.Deserialize(doc.DocumentElement);
		}

		#endregion	

		#region Deserialize/Serialize - Writer Methods

		/// <summary>
		/// Serializes this TAGLIST INTO AN XML WRITER
		/// </summary>
		/// <param name="tw"></param>
		/// <param name="tl"></param>
		/// <param name="filterTag"></param>
		/// <param name="serializeFiles"></param>
		public static void Serialize(XmlTextWriter tw, TAGLIST tl, string filterTag, bool serializeFiles)
		{
			TAGLIST.Serialize(tw, tl, filterTag, serializeFiles, false);
		}

		/// <summary>
		/// Serializes this TAGLIST INTO AN XML WRITER
		/// Overload of above method that allows the Time format to be set as ISO8601 compliant.
		/// </summary>
		/// <param name="tw"></param>
		/// <param name="tl"></param>
		/// <param name="filterTag"></param>
		/// <param name="serializeFiles"></param>
		/// <param name="iso8601time"></param>
		public static void Serialize(XmlTextWriter tw, TAGLIST tl, string filterTag, bool serializeFiles, bool iso8601time)
		{
			TAGLIST.Serialize(tw, tl, filterTag, serializeFiles, iso8601time, false);
		}

		/// <summary>
		/// Serializes this TAGLIST INTO AN XML WRITER
		/// Overload of above method that allows the attributes of the elements to be omitted.
		/// </summary>
		/// <param name="tw"></param>
		/// <param name="tl"></param>
		/// <param name="filterTag"></param>
		/// <param name="serializeFiles"></param>
		/// <param name="iso8601time"></param>
		/// <param name="dropAttributes"></param>
		public static void Serialize(XmlTextWriter tw, TAGLIST tl, string filterTag, bool serializeFiles, bool iso8601time, bool dropAttributes)
		{
			TAGLIST.Serialize(tw, tl, filterTag, serializeFiles, iso8601time, dropAttributes, true);
		}
		/// <summary>
		/// Serializes this TAGLIST INTO AN XML WRITER
		/// Overload of above method that allows the dropping of control characters
		/// </summary>
		/// <param name="tw"></param>
		/// <param name="tl"></param>
		/// <param name="filterTag"></param>
		/// <param name="serializeFiles"></param>
		/// <param name="iso8601time"></param>
		/// <param name="dropAttributes"></param>
		/// <param name="dropControlChars"></param>
		public static void Serialize(XmlTextWriter tw, TAGLIST tl, string filterTag, bool serializeFiles, bool iso8601time, bool dropAttributes, bool dropControlChars)
		{

			//1. Set the xml text value if Taglist has one.
			if (!String.IsNullOrEmpty(tl.XmlTextValue))
				tw.WriteString(tl.XmlTextValue);

			//2. Serialize the function part if it exists.
			if (tl.FunctionName != null)
			{
				tw.WriteStartElement(tl.FunctionName);
				if (!dropAttributes)
					tw.WriteAttributeString("function", "true");
				// The function's own value is written inside the function element under the same
				// name. For example, FunctionName "Run" with Data["Run"] = 5 gives <Run
				// function="true"><Run type="Int32">5</Run></Run>, which reads back as FUNCTION =
				// "Run" and Run = 5.
				if (tl.ContainsKey(tl.FunctionName) && tl[tl.FunctionName] != null)
					serializeTag(tw, tl.FunctionName, tl[tl.FunctionName], serializeFiles, iso8601time, dropAttributes, dropControlChars);

				tw.WriteEndElement();
			}

			//Step 2. Serialize the rest of the taglist
			foreach (KeyValuePair<string, object> kvp in tl)
			{
				// Only string or int values under filterTag are dropped; values of other types
				// under that key are still written.
				if (kvp.Key == filterTag && (kvp.Value.GetType() == typeof(string) || kvp.Value.GetType() == typeof(int)))
					continue;


				// FUNCTION and the function's key were already written in the function element.
				// "~" keys stay in memory only, and status keys are written last.
				if (kvp.Key != FUNCTION && kvp.Key != tl.FunctionName && !kvp.Key.StartsWith("~") && kvp.Key != STATUS && kvp.Key != STATUS_NUM && kvp.Key != STATUS_EXTENDED_NUM)
				{
					//Do not serialize STATUS tags here, so that they come out in a fixed order later, for a more consistent XML serialization output.
					serializeTag(tw, kvp.Key, kvp.Value, serializeFiles, iso8601time, dropAttributes, dropControlChars);
				}

			}

			//Step 3. Forcefully serialize the STATUS tags at the end of the serialization
			if (tl.ContainsKey(STATUS))
				serializeTag(tw, STATUS, tl[STATUS],false, iso8601time, dropAttributes, dropControlChars);

			// Status values are written with serializeFiles false, so a file stored under a status
			// key goes out as its path.
			if (tl.ContainsKey(STATUS_NUM))
				serializeTag(tw, STATUS_NUM, tl[STATUS_NUM], false, iso8601time, dropAttributes, dropControlChars);

			if (tl.ContainsKey(STATUS_EXTENDED_NUM))
				serializeTag(tw, STATUS_EXTENDED_NUM, tl[STATUS_EXTENDED_NUM], false, iso8601time, dropAttributes, dropControlChars); ;
		}

		/// <summary>
		/// Writes one key. A list becomes one element per item, all named after the key, and the
		/// reader merges them back into a list.
		/// </summary>
		private static void serializeTag(XmlTextWriter tw, string Key, object Value, bool serializeFiles, bool iso8601time, bool dropAttributes, bool dropControlChars)
		{

			Type outType = null;

			//Null case, be sure to output the element
			if (Value == null)
			{
				tw.WriteElementString(Key, "");
				return;
			}

			string valueTypeName = getTypeName(Value.GetType(), ref outType);

			//Taglist Xml Serialization
			if (Value is TAGLIST)
			{
				tw.WriteStartElement(Key);
				serializeNonListType(tw, DataTypes.TAGLIST, valueTypeName, Value, serializeFiles, iso8601time, dropAttributes, dropControlChars);
				tw.WriteEndElement();
			}
			else if (Value is TL_XML_OBJ)
			{
				TL_XML_OBJ obj = Value as TL_XML_OBJ;

				if (obj.WriteWithinKeyNamedElement)
					tw.WriteStartElement(Key);

				serializeNonListType(tw, DataTypes.XmlObj, valueTypeName, Value, serializeFiles, iso8601time, dropAttributes, dropControlChars);

				if (obj.WriteWithinKeyNamedElement)
					tw.WriteEndElement();
			}
			else
			{
				// Types whose name is not a DataTypes member are written as ToString text with no
				// type attribute, so they read back as strings.
				if (Enum.IsDefined(typeof(DataTypes), valueTypeName))
				{
					DataTypes valueType = (DataTypes)Enum.Parse(typeof(DataTypes), valueTypeName);
					switch (valueType)
					{
						case DataTypes.List_TAGLIST:
						case DataTypes.List_String:
						case DataTypes.List_Object:
						case DataTypes.List_Other:
							IList valueList = (IList)Value;
							foreach (object item in valueList)
								serializeTag(tw, Key, item, serializeFiles, iso8601time, dropAttributes, dropControlChars);
							break;
						default:
							tw.WriteStartElement(Key);
							serializeNonListType(tw, valueType, valueTypeName, Value, serializeFiles, iso8601time, dropAttributes, dropControlChars);
							tw.WriteEndElement();
							break;
					}
				}
				else
				{
					string output = Value.ToString();

					if (dropControlChars && output != null)
					{
						output = remove_control_chars(output);
					}

					tw.WriteElementString(Key, output);
				}
			}
		}

		static char[] allowed_control_chars = new char[] { '\u0009', '\u000a', '\u000d' };
		private static string remove_control_chars(string input)
		{
			var sb = new System.Text.StringBuilder(input.Length);
			foreach (char c in input)
			{
				//If the character is a control character then determine
				// if we want to keep it or not
				if (allowed_control_chars.Contains(c))
				{
					//If it is a control character that makes sense, then append it
					sb.Append(c);
				}
				else if (c >= 0x20)
				{
					//its not a control character, so append it to the string
					sb.Append(c);
				}
			}

			return sb.ToString();
		}

		private static void serializeNonListType(XmlTextWriter tw, DataTypes dataType, string valueTypeName, object Value, bool serializeFiles, bool saveTimeAsISO, bool dropAttributes, bool dropControlChars)
		{
			switch (dataType)
			{
				case DataTypes.TAGLIST:
					if (!dropAttributes)
					{
						// A derived taglist is tagged "FullName:TAGLIST", and the reader looks the
						// type up by the part before the colon.
						if (valueTypeName != "TAGLIST")
							tw.WriteAttributeString("type", valueTypeName + ":TAGLIST");
						else
							tw.WriteAttributeString("type", valueTypeName);
					}
					TAGLIST.Serialize(tw, (TAGLIST)Value, null, serializeFiles, saveTimeAsISO, dropAttributes);
					break;

				case DataTypes.LargeBinary:
					// With serializeFiles the file contents are embedded as base64 and the reader
					// recreates them in a temp file. Without it only the path is written, and the
					// reader points at that same path.
					if (serializeFiles)
					{
						if (!dropAttributes)
							tw.WriteAttributeString("type", DataTypes.LargeBinary.ToString());

						TAGLIST_FILE f = ((TAGLIST_FILE)Value);
						writeLargeBinary(f.Contents, tw);
					}
					else
					{
						if (!dropAttributes)
							tw.WriteAttributeString("type", DataTypes.LargeBinaryPath.ToString());
						tw.WriteString(Value.ToString());
					}
					break;

				case DataTypes.Binary:
					if (!dropAttributes)
						tw.WriteAttributeString("type", DataTypes.Binary.ToString());

					byte[] bin = (byte[])Value;
					tw.WriteBase64(bin, 0, bin.Length);
					break;

				case DataTypes.PW2:
					// PW2 and PW3 are marked by an F attribute instead of type; the reader maps F
					// back to the type name.
					if (!dropAttributes)
						tw.WriteAttributeString("F", "2");
					tw.WriteString(Value.ToString());
					break;

				case DataTypes.PW3:
					if (!dropAttributes)
						tw.WriteAttributeString("F", "3");
					tw.WriteString(Value.ToString());
					break;

				case DataTypes.XmlObj:
					TL_XML_OBJ obj = (TL_XML_OBJ)Value;
					// Without the key-named wrapper no type attribute is written, so the raw
					// markup reads back as ordinary tags, not as this object.
					if (!dropAttributes && obj.WriteWithinKeyNamedElement)
						tw.WriteAttributeString("type", valueTypeName + ":XmlObj");

					tw.WriteRaw(obj.GetMarkupString());
					break;

				case DataTypes.DateTime:
					if (!dropAttributes)
						tw.WriteAttributeString("type", valueTypeName);

					if (saveTimeAsISO)
					{
						// With a zero fraction the seven fraction digits are removed and the T
						// becomes a space; otherwise the round-trip "o" form is kept. An offset or
						// trailing Z stays, and the reader turns a Z value back into UTC.
						string s = ((System.DateTime)Value).ToString("o");
						if (s.Contains(".0000000"))
							s = s.Replace(".0000000", "").Replace("T", " ");
						tw.WriteString(s);
					}
					else
						tw.WriteString(Value.ToString());
					break;

				default:
					// Strings carry no type attribute, and the reader treats a missing type as
					// String.
					if (!dropAttributes && valueTypeName != DataTypes.String.ToString())
						tw.WriteAttributeString("type", valueTypeName);

					string text = Value.ToString();

					if (dropControlChars && text != null)
					{
						text = remove_control_chars(text);
					}
					tw.WriteString(text);
					break;


			}

		}

		#endregion

		#region Serialize - Stream Based Output

		public static XmlDocument Serialize(TAGLIST tl, string elementName)
		{
			// The short overloads embed file contents by default.
			return TAGLIST.Serialize(tl, elementName, true);
		}

		public static XmlDocument Serialize(TAGLIST tl, string elementName, bool SerializeFiles)
		{
			return TAGLIST.Serialize(tl, elementName, SerializeFiles, false);
		}

		public static XmlDocument Serialize(TAGLIST tl, string elementName, bool SerializeFiles, bool isoTimeFormat)
		{
			return TAGLIST.Serialize(tl, elementName, SerializeFiles, isoTimeFormat, false);
		}

		public static XmlDocument Serialize(TAGLIST tl, string elementName, bool SerializeFiles, bool isoTimeFormat, bool dropAttributes)
		{
			MemoryStream ms = new MemoryStream();
			XmlTextWriter tw = new XmlTextWriter(ms, System.Text.Encoding.UTF8);

			if (String.IsNullOrEmpty(elementName))
				elementName = "TAGLIST";
			tw.WriteStartElement(elementName);
			TAGLIST.Serialize(tw, tl, null, SerializeFiles, isoTimeFormat, dropAttributes);
			tw.WriteEndElement();

			// The writer buffers, so it must be flushed before the stream is rewound and loaded.
			tw.Flush();
			ms.Seek(0, System.IO.SeekOrigin.Begin);

			XmlDocument doc = new XmlDocument();
			doc.Load(ms);
			return doc;
		}
		#endregion


		#region Deserialize - Xml Property Type Conversion

		/// <summary>
		/// A missing type means String. An unknown type name, or text that does not convert, throws
		/// an exception naming the tag, type and text.
		/// </summary>
		private static object convertProperty(string pName, string pType, string pValue)
		{
			object ret = null;

			try
			{

				DataTypes t = DataTypes.String;
				if (pType != null)
					t = (DataTypes)Enum.Parse(typeof(DataTypes), pType);

				ret = pValue;

				switch (t)
				{
					case DataTypes.Point:
						// Matches Point.ToString: "{X=3,Y=4}" trims to "X=3,Y=4", and Substring(2)
						// drops "X=" and "Y=".
						pValue = pValue.Trim(new char[] { '{', '}' });
						string[] xy = pValue.Split(new char[] { ',' });
						int x = Convert.ToInt32(xy[0].Substring(2));
						int y = Convert.ToInt32(xy[1].Substring(2));
						ret = new System.Drawing.Point(x, y);
						break;
					case DataTypes.Size:
						// Matches Size.ToString: "{Width=3, Height=4}" splits into "Width=3" and "
						// Height=4". Substring(6) drops "Width=", and Substring(8) drops the space
						// and "Height=".
						pValue = pValue.Trim(new char[] { '{', '}' });
						string[] wh = pValue.Split(new char[] { ',' });
						int w = Convert.ToInt32(wh[0].Substring(6));
						int h = Convert.ToInt32(wh[1].Substring(8));
						ret = new System.Drawing.Size(w, h);
						break;

					case DataTypes.Binary:
						ret = Convert.FromBase64String(pValue);
						break;
					case DataTypes.DateTime:
						DateTime dt = System.DateTime.Parse(pValue);
						// DateTime.Parse turns a Z-suffixed time into local time; converting back
						// keeps it UTC.
						if (pValue.EndsWith("Z"))
							ret = dt.ToUniversalTime();
						else
							ret = dt;
						break;
					case DataTypes.LargeBinary:
					case DataTypes.LargeBinaryPath:
						ret = new TAGLIST_FILE(pValue); //pValue is the name of the file
						break;
					case DataTypes.TAGLIST:
						ret = new TAGLIST();
						break;
					// Accepts "0" and "1" as well as the words Boolean.Parse takes. Null text
					// leaves null.
					case DataTypes.Boolean:
						// assume the right thing
						if (pValue != null)
						{
							if (pValue.ToString() == "0")
								ret = false;
							else if (pValue.ToString() == "1")
								ret = true;
							else
								ret = Boolean.Parse(pValue);
						}
						break;
					case DataTypes.Single:
						ret = Convert.ToSingle(pValue);
						break;
					case DataTypes.Double:
						ret = Convert.ToDouble(pValue);
						break;
					case DataTypes.Int64:
						ret = Convert.ToInt64(pValue);
						break;
					case DataTypes.UInt32:
						ret = Convert.ToUInt32(pValue);
						break;
					case DataTypes.Int32:
						ret = (Int32)Convert.ToInt64(pValue);
						break;
					case DataTypes.Int16:
						ret = Convert.ToInt16(pValue);
						break;

					case DataTypes.PW2:
						ret = new PW2(pValue);
						break;

					case DataTypes.PW3:
						ret = new PW3(pValue);
						break;

					case DataTypes.String:
						break;

					default:
						break;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("Failed type conversion: {0}({1})={2}", pName, pType, pValue), ex);
			}

			return ret;

		}

		/// <summary>
		/// Streams the file in 4096-byte chunks so it is never held in memory whole.
		/// </summary>
		private static void writeLargeBinary(string fileName, XmlWriter to)
		{
			FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);

			try
			{
				byte[] buff = new byte[4096];

				while (true)
				{
					int lenRead = fs.Read(buff, 0, buff.Length);

					if (lenRead <= 0)
						break;

					to.WriteBase64(buff, 0, lenRead);
				}
			}
			finally
			{
				fs.Close();
			}
		}

		private static string readLargeBinary(XmlReader from)
		{
			int lenRead;
			byte[] buff = new byte[4096];

			// GetTempFileName creates an empty file whose path is returned to the caller. On
			// failure the file is deleted before rethrowing.
			String tempDir = System.IO.Path.GetTempFileName(); //this creates a file
			try
			{
				using (FileStream fs = new FileStream(tempDir, FileMode.Create))
				{
					// Returns 0 at the end of the content and leaves the reader past the end tag.
					while ((lenRead = from.ReadElementContentAsBase64(buff, 0, buff.Length)) > 0)
						fs.Write(buff, 0, lenRead);
				}
			}
			catch (System.Exception e)
			{
				System.IO.File.Delete(tempDir);
				throw e;
			}

			return tempDir;

		}


		#endregion

		#region Deserialize Utils

		private static void addProperty(string pName, string pType, string pValue, Dictionary<string, object> to)
		{

			object propValue = convertProperty(pName, pType, pValue);
			addProperty(pName, propValue, to);
		}

		/// <summary>
		/// A second value for a name becomes a list. If that fails, the error is traced and the
		/// value is dropped.
		/// </summary>
		private static void addProperty(string pName, object propValue, Dictionary<string, object> to)
		{
			if (to.ContainsKey(pName))
			{
				try
				{
					addDuplicateKey(to, pName, propValue);
				}
				catch (Exception ex)
				{
					System.Diagnostics.Trace.WriteLine(ex.ToString());
				}
			}
			else
			{
				// Either spelling of a status name is stored under the current status keys, so
				// files written under either UsePortServerStatusKeys setting read alike.
				if (pName == "STATUS_NUM" || pName == "StatusNum")
					to[STATUS_NUM] = propValue;
				else if (pName == "STATUS_EXTENDED_NUM" || pName == "StatusExtendedNum")
					to[STATUS_EXTENDED_NUM] = propValue;
				else if (pName == "STATUS" || pName == "Status")
					to[STATUS] = propValue;
				else
					to.Add(pName, propValue);
			}
		}

		/// <summary>
		/// Exact List&lt;string&gt;, List&lt;object&gt; and List&lt;TAGLIST&gt; are checked first.
		/// Any other IList&lt;T&gt; is allowed only when T is a direct TAGLIST subclass, a
		/// DataTypes name or TAGLIST_FILE. Any other item type throws and fails the whole
		/// serialization.
		/// </summary>
		public static string getTypeName(Type value, ref Type outType)
		{
			string valueType;
			if (value.IsGenericType)
			{
				if (value == typeof(List<string>))
					return DataTypes.List_String.ToString();
				if (value == typeof(List<object>))
					return DataTypes.List_Object.ToString();
				if (value == typeof(List<TAGLIST>))
					return DataTypes.List_TAGLIST.ToString();

				Type[] interfaces = value.GetInterfaces();
				foreach (Type i in interfaces)
				{
					if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
					{
						Type listItemType = i.GetGenericArguments()[0];
						outType = listItemType;
						if (listItemType.BaseType == typeof(TAGLIST))
							valueType = "List_TAGLIST";
						else if (Enum.IsDefined(typeof(DataTypes), listItemType.Name)
							|| outType == typeof(TAGLIST_FILE))
							valueType = "List_Other";
						else
							throw new Exception("Taglist may not be serialized containing a list of type " + listItemType.Name);
						return valueType;
					}
				}
			}
			if (value == typeof(TAGLIST_FILE))
				return DataTypes.LargeBinary.ToString();
			else if (value == typeof(byte[]))
				return DataTypes.Binary.ToString();
			else if (value.BaseType == typeof(TAGLIST))
			{
				// Derived taglists and TL_XML_OBJ types report their full name so the reader can
				// find the type again.
				outType = typeof(TAGLIST);
				return value.FullName;
			}
			else if (value.BaseType == typeof(TL_XML_OBJ))
			{
				outType = typeof(TL_XML_OBJ);
				return value.FullName;
			}
			else if (value == typeof(PW2))
				return "PW2";
			else if (value == typeof(PW3))
				return "PW3";
			else if (value == typeof(System.DateTime))
				return "DateTime";
			else
				return value.Name;
		}

		#endregion

		#region Deserialize - Reader Methods

		/// <summary>
		/// Deserializes a TAGLIST from an XmlReader object.  The "to" param should be null
		/// if the caller doesn't want this method to create additional TAGLIST objects when
		/// deserializing "nested" taglists inside of those taglists.
		/// </summary>
		/// <param name="from">An XMLReader object.</param>
		/// <param name="to">An existing TAGLIST object.</param>
		/// <param name="rootElementName">An optional parameter that can be set to tell you the outer elementname in case you don't already know</param>
		/// <returns>A new or existing TAGLIST object, depending on if the "to" parameter was null.</returns>
		public static TAGLIST Deserialize(XmlReader from, TAGLIST to, string rootElementName)
		{
			return Deserialize(from, to, rootElementName, false);
		}

		/// <summary>
		/// Reads one level of elements per call. An element stays pending in currentElement until
		/// one of two things happens. If its end tag arrives, it is a leaf and is converted by its
		/// type attribute. If a child element starts, it is a nested taglist and is read by a
		/// recursive call. Repeated names merge into lists, so a one-item list reads back as a
		/// single value and an empty list leaves no key.
		/// </summary>
		public static TAGLIST Deserialize(XmlReader from, TAGLIST to, string rootElementName, bool skipEmbeddedFiles)
		{
			int entryDepth = from.Depth;

			string currentElement = null;

			string type = null;

			string valueText = "";

			bool hasOwnRelativeRoot = false;
			if (rootElementName == null)
			{
				from.MoveToContent();
				rootElementName = from.Name;
				hasOwnRelativeRoot = true;
			}

			if (log)
				LOG.WriteBrief("Deserialize(START): " + rootElementName);

			try
			{
				// Stops once the reader climbs above the depth where this call began, which hands
				// control back to the caller at its own level.
				while ((!from.EOF) && from.Depth >= entryDepth)
				{
					switch (from.NodeType)
					{
						case XmlNodeType.Element:
							if (log)
							{
								LOG.WriteBrief("StartElement(" + from.Depth.ToString() + "): " + from.Name);
							}

							if (currentElement == null)
							{
								currentElement = from.Name;
								if (from.HasAttributes)
								{
									// The function element's name becomes the FUNCTION value.
									// Breaking with currentElement null reads its children into
									// this same taglist. Written without attributes, the element
									// comes back as an ordinary tag instead.
									if (from.GetAttribute("function") != null)
									{
										// Set as function and keep reading
										to[TAGLIST.FUNCTION] = currentElement;
										currentElement = null;
										type = null;
										break;
									}
									else if (from.GetAttribute("F") == "2")
										type = "PW2";
									else if (from.GetAttribute("F") == "3")
										type = "PW3";
									else
										type = from.GetAttribute("type");

									// ReadElementContentAsBase64 leaves the reader past the end
									// tag, so "continue" skips the trailing from.Read(), which
									// would otherwise swallow the next node. With
									// skipEmbeddedFiles the content is stepped over and nothing
									// stays pending, so the key is never added.
									if (type == "LargeBinary")
									{
										if (skipEmbeddedFiles)
											from.Read();
										else
										{
											valueText = readLargeBinary(from);
											addProperty(currentElement, type, valueText, to);
										}

										valueText = "";
										currentElement = null;
										type = null;
										continue;
									}
									else if (type != null && type.Contains(":XmlObj"))
									{
										// ReadInnerXml also moves past the end tag, hence
										// "continue" rather than break.
										string markup = from.ReadInnerXml();
										object o = GetXmlObjDerivitive(type, markup);
										addProperty(currentElement, o, to);
										valueText = "";
										currentElement = null;
										type = null;
										continue;
									}
								}
								else
								{
									type = null;
								}

								// A self-closing element produces no EndElement node, so it is
								// added here. A "TAGLIST" type yields an empty TAGLIST and a
								// missing type yields null. A type that convertProperty cannot
								// build from null, such as a derived taglist name, lands in the
								// catch and stores null.
								if (from.IsEmptyElement && type != FUNCTION)
								{
									try
									{
										addProperty(from.Name, type, null, to);
									}
									catch
									{
										addProperty(from.Name, null, to);
									}
									currentElement = null;
									type = null;
								}
							}
							else
							{
								// embedded tag list

								TAGLIST next = new TAGLIST();

								if (hasOwnRelativeRoot == false)
								{
									// A repeated container name turns the entry into a list.
									// GetTaglistDerivitive swaps "next" for an instance of the
									// derived type, so it has to run before "next" is stored.
									if (to.ContainsKey(currentElement))
									{
										object currentValue = to[currentElement];
										if (currentValue is IList)
										{
											if (!String.IsNullOrEmpty(type))
												GetTaglistDerivitive(type, ref next);

											((IList)currentValue).Add(next);
										}
										else
										{
											// The list is typed only if the derived type is
											// already cached in TypeDictionary; otherwise it is a
											// List<TAGLIST>.
											IList TLList = GetTaglistDerivedList(type);
											to[currentElement] = TLList;
											TLList.Add(currentValue);
											GetTaglistDerivitive(type, ref next);
											TLList.Add(next);
										}
									}
									else
									{
										if (type != "TAGLIST")
											GetTaglistDerivitive(type, ref next);

										to.Add(currentElement, next);
									}
								}
								else
								{
									// When this call found its own root, the root element maps
									// onto "to" itself, so the root's children land directly in
									// "to" and not in a nested entry.
									next = to;
								}

								// Text that came before the first child element becomes the nested
								// taglist's XmlTextValue, which is where Serialize writes it back
								// first.
								if (!String.IsNullOrEmpty(valueText))
								{
									next.XmlTextValue = valueText;
									valueText = "";
								}

								// The recursive call returns while positioned on this element's
								// end tag. The from.Read() at the bottom of the loop then steps
								// past it.
								Deserialize(from, next, currentElement, skipEmbeddedFiles);

								// This is a special case - where the TAGLIST inside of another TAGLIST has some
								// inner text. If it does, go ahead and set that property too so that callers
								// dont have to constantly check for whether or not inner text got set.
								if (from.Name != rootElementName && from.Depth <= entryDepth && valueText != "")
								{
									addProperty(currentElement, null, valueText, next);
								}


								currentElement = null;
								type = null;
							}

							break;

						case XmlNodeType.EndElement:
							if (log)
							{
								LOG.WriteBrief("EndElement(" + from.Depth.ToString() + "): " + from.Name);
							}

							// This is the closing tag of this call's root, so a leaf still pending
							// is flushed before returning.
							if (from.Name == rootElementName && from.Depth < entryDepth)
							{
								if (currentElement != null && valueText != null)
									addProperty(currentElement, type, valueText, to);

								to.Modified = false;
								return to;
							}

							// An element with separate open and close tags but no text is
							// converted from "", so an untyped one reads back as an empty string,
							// not null.
							if (currentElement != null)
								addProperty(currentElement, type, valueText, to);

							currentElement = null;
							// Cleared so text from one leaf never carries into the next element.
							valueText = "";
							type = null;
							break;

						case XmlNodeType.Text:
							if (log)
							{
								LOG.WriteBrief("Text(" + currentElement + "): " + from.Value);
							}

							// Only the last text node is kept. Whitespace nodes report a different
							// node type and are ignored.
							valueText = from.Value;
							break;

						case XmlNodeType.Attribute:
							break;

					}

					// If the TAGLIST is reading XML directly off the File System, a problem could arise if reading
					// some types of Xml Schema (or detached XML DTD nodes) could cause the deserializer to throw 
					// an exception at this point.  The behavior is only deterministic if throws an exception, because
					//  some other node might get read and swallowed by the tag lists Read() method if not
					// it is wrong, in which case sometimes the deserialization might appear to succeed,
					// other times it would be an illegal xml format.
					// one way to avoid the issue is to catch PositionOnEndElement exceptions and continue
					// reading the Reader.  Another would be to add cases above to ignore schema nodes.

					from.Read(); //**IMPORTANT**, MUST BE AFTER ANOTHER MehodCall, For some reason MoveToNextAttribute will hang the tagglist on certian items (probably xmlDocument serializations with embedded schemas) if placed here.
				}
			}
			catch
			{
				// Only the outermost call, the one that found its own root, cleans up, so this
				// runs once for the whole tree before the rethrow.
				if (hasOwnRelativeRoot)
				{
					// delete any temp files created for this taglist before passing the exception on.
					TAGLIST_FILE.DeleteAllFromTaglist(to);
				}
				throw; //throws exception to the calling level
			}
			finally
			{
				if (log)
					LOG.WriteBrief("Deserialize(END): " + rootElementName);
			}

			// Filling through the indexer set Modified, so a freshly read taglist is reported as
			// unmodified.
			to.Modified = false;
			return to;
		}

		private static System.Collections.IList GetTaglistDerivedList(string typeName)
		{
			if (typeName == DataTypes.TAGLIST.ToString() || String.IsNullOrEmpty(typeName))
				return new List<TAGLIST>();

			string[] keyValue = typeName.Split(new char[] { ':' });

			Type type;
			if (TypeDictionary == null || !TypeDictionary.TryGetValue(keyValue[0], out type) || !typeof(TAGLIST).IsAssignableFrom(type))
				return new List<TAGLIST>();
			// Builds List<type> from its assembly-qualified name, so the list accepts only that
			// type and its subclasses.
			string listTypeName = String.Format("System.Collections.Generic.List`1[[{0}]]", type.AssemblyQualifiedName);

			object realTypeListObject = Activator.CreateInstance(Type.GetType(listTypeName));
			return (IList)realTypeListObject;
		}

		private static IList GetGenericList(Type t)
		{
			// For example, typeof(int) gives a new List<int>.
			string listTypeName = String.Format("System.Collections.Generic.List`1[[{0}]]", t.AssemblyQualifiedName);
			object realTypeListObject = Activator.CreateInstance(Type.GetType(listTypeName));
			return (IList)realTypeListObject;
		}

		private static object GetXmlObjDerivitive(string typeName, string markup)
		{
			if (TypeDictionary == null)
				TypeDictionary = new Dictionary<string, Type>();

			string[] keyValue = typeName.Split(new char[] { ':' });
			object realType = null;

			Type t = null;
			if (TypeDictionary.ContainsKey(keyValue[0]))
			{
				t = TypeDictionary[keyValue[0]];
				if (!typeof(TL_XML_OBJ).IsAssignableFrom(t))
					t = typeof(TAGLIST);
			}
			else
			{
				// The first loaded assembly with a TL_XML_OBJ type of that name wins. The type
				// needs a public constructor that takes the markup string.
				foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
				{
					Type found = asm.GetType(keyValue[0]);
					if (found != null && typeof(TL_XML_OBJ).IsAssignableFrom(found))
					{
						t = found;
						TypeDictionary.Add(keyValue[0], t);
						break;
					}
				}
				if (t == null)
					t = typeof(TAGLIST);
			}

			realType = Activator.CreateInstance(t, markup);
			return realType;
		}


		private static void GetTaglistDerivitive(string typeName, ref TAGLIST nested)
		{
			if (typeName == DataTypes.TAGLIST.ToString() || String.IsNullOrEmpty(typeName))
				return;

			if (TypeDictionary == null)
				TypeDictionary = new Dictionary<string, Type>();

			string[] keyValue = typeName.Split(new char[] { ':' });
			object realType = null;

			Type t = null;
			if (TypeDictionary.ContainsKey(keyValue[0]))
			{
				t = TypeDictionary[keyValue[0]];
				if (!typeof(TAGLIST).IsAssignableFrom(t))
					t = typeof(TAGLIST);
			}
			else
			{
				Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
				foreach (System.Reflection.Assembly asm in asms)
				{
					Type found = asm.GetType(keyValue[0]);
					if (found != null && typeof(TAGLIST).IsAssignableFrom(found))
					{
						t = found;
						TypeDictionary.Add(keyValue[0], t);
						break;
					}
				}
				if (t == null)
					t = typeof(TAGLIST);
			}

			// The derived type needs a parameterless constructor.
			realType = Activator.CreateInstance(t);

			if (realType != null)
			{
				TAGLIST newInstance = (TAGLIST)realType;
				// Data is replaced by the shared dictionary, so entries the derived constructor
				// put in Data are lost. The caller must store the swapped reference.
				newInstance.Data = nested.Data;

				nested = newInstance;
			}
		}

		public static TAGLIST Deserialize(XmlReader from)
		{
			return TAGLIST.Deserialize(from, new TAGLIST(), null, false);
		}

		public static TAGLIST Deserialize(string filename)
		{
			TAGLIST tl = null;
			using (XmlTextReader reader = new XmlTextReader(filename))
			{
				// With no resolver, no external DTDs or entities are fetched while reading.
				reader.XmlResolver = null;
				tl = TAGLIST.Deserialize(reader);
			}

			return tl;
		}

		public static TAGLIST Deserialize(string filename, bool skipEmbeddedFiles)
		{
			TAGLIST tl = null;
			using (XmlTextReader reader = new XmlTextReader(filename))
			{
				reader.XmlResolver = null;
				tl = TAGLIST.Deserialize(reader, new TAGLIST(), null, skipEmbeddedFiles);
			}

			return tl;
		}

		public static TAGLIST Deserialize(XmlNode from)
		{
			XmlNodeReader reader = new XmlNodeReader(from);
			return TAGLIST.Deserialize(reader);
		}

		public static TAGLIST Deserialize(XmlNode from, bool skipEmbeddedFiles)
		{
			XmlNodeReader reader = new XmlNodeReader(from);
			return TAGLIST.Deserialize(reader, new TAGLIST(), null, skipEmbeddedFiles);
		}




		#endregion


		#region IXmlSerializable Members


		public XmlDocument ToXml(string outerName)
		{
			return TAGLIST.Serialize(this, outerName);
		}

		public XmlDocument ToXml(string outerName, bool serializeFiles, bool isoFormatTime, bool dropAttributes)
		{
			return TAGLIST.Serialize(this, outerName, serializeFiles, isoFormatTime, dropAttributes);
		}

		public void SetProperty(string propertyName, object propertyValue)
		{
			// Null removes the key instead of storing null.
			if (propertyValue == null)
			{
				if (this.ContainsKey(propertyName))
					this.Remove(propertyName);
			}
			else
			{
				// Unboxing to int works only for int-backed enums; other underlying types throw
				// InvalidCastException.
				if (propertyValue is Enum)
					this[propertyName] = (int)propertyValue;
				else
					this[propertyName] = propertyValue;
			}
		}

		public void SetNestedProperty(string propertyName, object propertyValue)
		{
			string lastPropertyName = propertyName;

			// For "a/b/c", taglists a and b are created where missing and c is set in b. An
			// existing non-taglist on the way throws.
			string[] pieces = propertyName.Split("/".ToCharArray());

			TAGLIST tl = this;

			for (int i = 0; i < pieces.Length; i++)
			{
				lastPropertyName = pieces[i];
				if (i == pieces.Length - 1)
					break;


				if (!tl.ContainsKey(lastPropertyName))
				{
					TAGLIST newList = new TAGLIST();
					tl.SetProperty(lastPropertyName, newList);
					tl = newList;
				}
				else
				{
					object tmp = tl[lastPropertyName];
					if (tmp is TAGLIST)
					{
						tl = (TAGLIST)tmp;
						continue;
					}
					else
					{
						throw new InvalidCastException("Unable to set nested property. " + lastPropertyName + " is a " + tmp.GetType().ToString());
					}
				}

			}

			tl.SetProperty(lastPropertyName, propertyValue);
		}

		public void SetProperty(string propertyName, string propertyType, string propertyValue)
		{
			// Unknown type names are ignored, and "Bool" is true only for "1".
			switch (propertyType)
			{
				case "String":
					this[propertyName] = propertyValue;
					break;
				case "Bool":
					this[propertyName] = propertyValue == "1" ? true : false;
					break;
				case "Int16":
					this[propertyName] = Convert.ToInt16(propertyValue);
					break;
				case "ID":
					this[propertyName] = Convert.ToInt32(propertyValue);
					break;
				case "UInt32":
					this[propertyName] = Convert.ToUInt32(propertyValue);
					break;
				case "Int64":
					this[propertyName] = Convert.ToInt64(propertyValue);
					break;
			}
		}

		public List<TAGLIST> AsListTAGLIST(string tagName)
		{
			List<TAGLIST> ret = new List<TAGLIST>();
			if (this.ContainsKey(tagName))
			{
				Type tagType = this[tagName].GetType();
				object taggedValue = this[tagName];
				// An exact List<TAGLIST> is returned as the stored instance, so changes show in
				// the taglist. A single value is wrapped in a new list and must be a TAGLIST, so a
				// list of a derived type throws here.
				if (tagType == typeof(List<TAGLIST>))
					return (List<TAGLIST>)taggedValue;
				else
				{
					ret.Add((TAGLIST)taggedValue);
				}
			}
			return ret;
		}

		public List<object> AsListObject(string tagName)
		{
			List<object> ret = new List<object>();
			if (this.ContainsKey(tagName))
			{
				Type tagType = this[tagName].GetType();
				object taggedValue = this[tagName];
				// Only an exact List<object> is unpacked; a List<string> comes back as a single
				// element.
				if (tagType == typeof(List<object>))
					return (List<object>)taggedValue;
				else
					ret.Add(taggedValue);
			}
			return ret;
		}

		public List<string> AsListString(string tagName)
		{
			List<string> ret = new List<string>();
			if (this.ContainsKey(tagName))
			{
				Type tagType = this[tagName].GetType();
				object taggedValue = this[tagName];
				if (tagType == typeof(List<string>))
					return (List<string>)taggedValue;
				else
					ret.Add((string)taggedValue);
			}
			return ret;
		}

		public bool GetProperty(string propertyName, bool defaultValue)
		{
			// For strings, Convert.ToBoolean accepts only "True" or "False", so "1" throws here,
			// unlike GetProperty<bool>.
			if (this.ContainsKey(propertyName) && this[propertyName] != null)
				return System.Convert.ToBoolean(this[propertyName]);
			else
				return defaultValue;
		}

		public short GetProperty(string propertyName, short defaultValue)
		{
			// The numeric overloads do not check for null: a key holding null gives 0, not
			// defaultValue.
			if (this.ContainsKey(propertyName))
				return System.Convert.ToInt16(this[propertyName]);
			else
				return defaultValue;
		}

		public int GetProperty(string propertyName, int defaultValue)
		{
			if (this.ContainsKey(propertyName))
				return System.Convert.ToInt32(this[propertyName]);
			else
				return defaultValue;
		}

		public uint GetProperty(string propertyName, uint defaultValue)
		{
			if (this.ContainsKey(propertyName))
				return System.Convert.ToUInt32(this[propertyName]);
			else
				return defaultValue;
		}

		public long GetProperty(string propertyName, long defaultValue)
		{
			if (this.ContainsKey(propertyName))
				return System.Convert.ToInt64(this[propertyName]);
			else
				return defaultValue;
		}

		public string GetProperty(string propertyName, string defaultValue)
		{
			if (this.ContainsKey(propertyName) && this[propertyName] != null)
				return this[propertyName].ToString();
			else
				return defaultValue;
		}

		/// <summary>
		/// Gets a property from a taglist when no default value is required.
		/// The return type is an object so you'll need to cast the result unless it's just displayed.
		/// </summary>
		/// <param name="propertyName"></param>
		/// <returns></returns>
		public object GetProperty(string propertyName)
		{
			if (this.ContainsKey(propertyName))
				return this[propertyName];
			else
				return null;
		}

		public T GetProperty<T>(string propertyName)
		{
			return GetProperty<T>(propertyName, default(T));
		}

		public T GetProperty<T>(string propertyName, T defaultValue)
		{
			// An absent or null key gives defaultValue. Only enums, int, long, bool, derived
			// taglists and string are converted. Other requests must match the stored type
			// exactly, so a stored Int32 read as short throws at the final cast.
			object ret = defaultValue;
			if (this.Data.ContainsKey(propertyName) && this.Data[propertyName] != null)
			{
				Type type = typeof(T);

				// We should at least check for nullability since this only supports value types at this point.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					type = new System.ComponentModel.NullableConverter(type).UnderlyingType;
				}

				ret = this[propertyName];

				if (type.IsEnum)
				{
					// A numeric string such as "3" works, but an enum member name throws
					// FormatException.
					if (ret is string)
						ret = Convert.ToInt32(ret);

					ret = Enum.ToObject(type, ret);
				}
				else if (type == typeof(int))
				{
					ret = Convert.ToInt32(ret);
				}
				else if (type == typeof(Int64))
				{
					ret = Convert.ToInt64(ret);
				}
				else if (type == typeof(bool))
				{
					string s = ret as string;
					if (s != null)
					{
						s = s.ToLowerInvariant();
						// Case-insensitive "true" or "1" gives true; any other string gives false.
						ret = s == "true" || s == "1";
					}
					else
						ret = Convert.ToBoolean(ret);
				}
				else if (ret is TAGLIST && type != typeof(TAGLIST))
				{
					// T must be a TAGLIST subclass with a parameterless constructor. The new
					// instance shares the stored Data, so changes through either one are seen by
					// both.
					T t = Activator.CreateInstance<T>();
					((TAGLIST)(object)t).Data = ((TAGLIST)ret).Data;
					((TAGLIST)(object)t).XmlTextValue = ((TAGLIST)ret).XmlTextValue;
					ret = t;
				}
				else if (type == typeof(string) && !(ret is string))
				{
					ret = ret.ToString();
				}
			}
			return (T)ret;
		}

		public T GetNestedProperty<T>(string propertyName)
		{
			// Every segment but the last must hold a TAGLIST, or this throws. A missing last
			// segment gives default(T).
			string[] pieces = propertyName.Split(new char[] { '/' });
			TAGLIST currentTaglist = this;
			for (int i = 0; i < pieces.Length - 1; i++)
			{
				currentTaglist = currentTaglist.GetProperty<TAGLIST>(pieces[i]);
				if (currentTaglist == null)
					throw new Exception("Could not locate or cast " + pieces[i] + " to TAGLIST.");
			}
			if (currentTaglist.ContainsKey(pieces[pieces.Length - 1]))
			{
				try
				{
					return currentTaglist.GetProperty<T>(pieces[pieces.Length - 1]);
				}
				catch
				{
					throw new InvalidCastException("Specified cast is not valid. Can not convert type {0} to type {1} at the path '{2}'.");
				}
			}
			return default(T);
		}


		public List<T> GetList<T>(string propertyName)
		{
			// A value that is not a List<T> is converted to one and stored back, so later calls
			// return the same list. A missing key gets an empty List<T> stored. Taglist values
			// need T to be a taglist type with a parameterless constructor, and the new items
			// share Data with the old ones.
			if (Data.ContainsKey(propertyName))
			{
				if (!(Data[propertyName] is List<T>))
				{
					object dataVar = Data[propertyName];
					List<T> tl = new List<T>();
					if (dataVar is TAGLIST)
					{
						T tlvar = Activator.CreateInstance<T>();
						((TAGLIST)(object)tlvar).Data = ((TAGLIST)dataVar).Data;
						((TAGLIST)(object)tlvar).XmlTextValue = ((TAGLIST)dataVar).XmlTextValue;
						tl.Add(tlvar);
					}
					else if (dataVar is List<TAGLIST>)
					{
						foreach (TAGLIST val in (List<TAGLIST>)dataVar)
						{
							T tlvar = Activator.CreateInstance<T>();
							((TAGLIST)(object)tlvar).Data = val.Data;
							((TAGLIST)(object)tlvar).XmlTextValue = val.XmlTextValue;
							tl.Add(tlvar);
						}
						this[propertyName] = tl;
						return tl;
					}
					else
					{
						tl.Add((T)dataVar);
					}
					Data[propertyName] = tl;
				}
			}
			else
			{
				Data[propertyName] = new List<T>();
			}
			return (List<T>)Data[propertyName];
		}


		#endregion

		private static Assembly asm = null;
		private static Assembly thisAssembly { get { if (asm == null) asm = Assembly.GetExecutingAssembly(); return asm; } }

		private static string STATUS = "STATUS";
		private static string STATUS_NUM = "STATUS_NUM";
		private static string STATUS_EXTENDED_NUM = "STATUS_EXTENDED_NUM";

		private static string FUNCTION = "$FUNCTION$";

		#region ISerializable Members

		//needed for remoting
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			foreach (KeyValuePair<string, object> kvp in this.Data)
				info.AddValue(kvp.Key, kvp.Value);
		}

		public TAGLIST(SerializationInfo info, StreamingContext streamContext)
		{
			// Only Data is restored; XmlTextValue and Modified are not carried. Every value must
			// itself be serializable for GetObjectData to succeed.
			this.Data = new Dictionary<string, object>();
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry value = enumerator.Current;
				this.Data.Add(value.Name, value.Value);
			}
		}

		#endregion

		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// Uses the reader's current element as the root. Only Data is taken, so the root's
			// XmlTextValue is dropped.
			TAGLIST tl = TAGLIST.Deserialize(reader);
			this.Data = tl.Data;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument doc = TAGLIST.Serialize(this, "TAGLIST");
			// WriteContentTo writes only the children; the outer element comes from the caller's
			// XmlSerializer.
			doc.DocumentElement.WriteContentTo(writer);
		}

		#endregion

		#region Logging
		private static bool log = false;
		private static class LOG
		{
			public static void WriteBrief(string line)
			{
				System.Diagnostics.Trace.WriteLine(line);
			}
		}
		#endregion

	}
}
