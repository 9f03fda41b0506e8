/*
 * Static helpers build, query and change XmlDocument trees. AddElement and AddAttribute create
 * nodes, the Set methods update the first match or fall back to creating one, and the Get methods
 * read text or numbers from the first node an XPath selects, returning null or a default when
 * nothing matches. Other helpers run XSLT transforms, write a file as base64 and escape or
 * unescape markup characters. ReadAndExtractOuterXml copies one element from a reader into a new
 * document, moves ContentData payloads into temporary files and buffers the copy in an
 * XmlSmartStream.
 */
using System.Xml.Xsl;
using System.Xml;
using System.IO;
using System;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Text;

namespace TalriVia.SharedUtility
{
	public class XmlDoc
	{
		/// <summary>
		/// A null Data creates an empty element. The new element is appended as tNode's last child
		/// and returned, so callers can nest further children under it.
		/// </summary>
		public static XmlNode AddElement(XmlNode tNode, string Name, string Data)
		{
			XmlNode Result = tNode.OwnerDocument.CreateElement(Name);
			if (Data != null)
				Result.AppendChild(tNode.OwnerDocument.CreateTextNode(Data));
			tNode.AppendChild(Result);
			return Result;
		}

		/// <summary>
		/// The number is written with ToString, so -5 becomes the text "-5".
		/// </summary>
		public static XmlNode AddElement(XmlNode tNode, string Name, int Data)
		{
			XmlNode Result = tNode.OwnerDocument.CreateElement(Name);
			Result.AppendChild(tNode.OwnerDocument.CreateTextNode(Data.ToString()));
			tNode.AppendChild(Result);
			return Result;
		}

		public static XmlNode AddElement(XmlNode tNode, string Name)
		{
			XmlNode Result = tNode.OwnerDocument.CreateElement(Name);
			tNode.AppendChild(Result);
			return Result;
		}

		/// <summary>
		/// Appends directly to the document, so this can only create the root element, because
		/// XmlDocument rejects a second document element.
		/// </summary>
		public static XmlNode AddElement(XmlDocument tNode, string Name, string Data)
		{
			XmlNode Result = tNode.CreateElement(Name);
			if (Data != null)
				Result.AppendChild(tNode.CreateTextNode(Data));
			tNode.AppendChild(Result);
			return Result;
		}

		public static XmlNode AddElement(XmlDocument tNode, string Name)
		{
			XmlNode Result = tNode.CreateElement(Name);
			tNode.AppendChild(Result);
			return Result;
		}

		/// <summary>
		/// A null node is ignored. Any other node is removed from its parent.
		/// </summary>
		public static void DeleteElement(XmlNode tNode)
		{
			if (tNode != null)
				tNode.ParentNode.RemoveChild(tNode);
		}

		/// <summary>
		/// Updates the first node the XPath selects. When nothing matches, the XPath text itself
		/// becomes the new child's element name, so with a missing node only a plain name works:
		/// "Status" then yields &lt;Status&gt;Value&lt;/Status&gt;.
		/// </summary>
		public static XmlNode SetElementText(XmlNode tNode, string XPath, string Value)
		{
			XmlNode Result = tNode.SelectSingleNode(XPath);
			if (Result == null)
				return AddElement(tNode, XPath, Value);
			else
			{
				// Setting InnerText replaces all existing children of the node with a single text
				// node.
				Result.InnerText = Value;
				return Result;
			}
		}

		/// <summary>
		/// Works like the node version, but a missing node is created as the document root, which
		/// needs a document that has none yet.
		/// </summary>
		public static XmlNode SetElementText(XmlDocument tNode, string XPath, string Value)
		{
			XmlNode Result = tNode.SelectSingleNode(XPath);
			if (Result == null)
				return AddElement(tNode, XPath, Value);
			else
			{
				Result.InnerText = Value;
				return Result;
			}
		}

		/// <summary>
		/// A null Value leaves the attribute empty. SetAttributeNode replaces any existing
		/// attribute of the same name, and tNode must be an XmlElement for the cast.
		/// </summary>
		public static XmlAttribute AddAttribute(XmlNode tNode, string Name, object Value)
		{
			XmlAttribute Result = tNode.OwnerDocument.CreateAttribute(Name);
			if (Value != null) 
				Result.Value = Value.ToString();
			((XmlElement)tNode).SetAttributeNode(Result);
			return Result;
		}

		public static XmlAttribute AddAttribute(XmlNode tNode, string Name, string Value)
		{
			XmlAttribute Result = tNode.OwnerDocument.CreateAttribute(Name);
			Result.Value = Value;
			((XmlElement)tNode).SetAttributeNode(Result);
			return Result;
		}

		/// <summary>
		/// Looks the attribute up by name first, so an existing one keeps its place and only gets
		/// the new value; otherwise a new one is added.
		/// </summary>
		public static XmlAttribute SetAttribute(XmlNode tNode, string Name, string Value)
		{
			XmlAttribute Result = tNode.Attributes[Name];
			if (Result == null)
				return AddAttribute(tNode, Name, Value);
			else
			{
				Result.Value = Value;
				return Result;
			}
		}

		public static XmlNode GetElement(XmlNode Node, string Select)
		{
			return Node.SelectSingleNode(Select);
		}

		/// <summary>
		/// Selects relative to the root element rather than the document node, and returns null for
		/// a document without a root.
		/// </summary>
		public static XmlNode GetElement(XmlDocument Doc, string Select)
		{
			XmlNode Root = Doc.DocumentElement;
			if (Root != null)
				return Root.SelectSingleNode(Select);
			else
				return null;
		}

		/// <summary>
		/// Returns null when nothing matches; otherwise returns the concatenated text of all
		/// descendants, so an empty element yields "".
		/// </summary>
		public static string GetElementText(XmlNode Node, string Select)
		{
			string Result = null;
			XmlNode Element = Node.SelectSingleNode(Select);
			if (Element != null)
				Result = Element.InnerText;
			return Result;
		}

		public static string GetElementText(XmlDocument Doc, string Select)
		{
			XmlNode Root = Doc.DocumentElement;
			string Result = null;
			XmlNode Element = Root.SelectSingleNode(Select);
			if (Element != null)
				Result = Element.InnerText;
			return Result;
		}

		/// <summary>
		/// An element that exists but is empty returns "" and not defaultValue.
		/// </summary>
		public static string GetElementText(XmlNode node, string select, string defaultValue)
		{
			string temp = GetElementText(node, select);
			if (temp != null)
				return temp;
			return defaultValue;
		}

		public static string GetElementText(XmlDocument doc, string select, string defaultValue)
		{
			string temp = GetElementText(doc, select);
			if (temp != null)
				return temp;
			return defaultValue;
		}

		/// <summary>
		/// Missing, empty or unparseable text such as "12a" returns DefaultValue; "42" returns 42.
		/// </summary>
		public static int GetElementInt(XmlNode Node, string Select, int DefaultValue)
		{
			XmlNode Element = Node.SelectSingleNode(Select);
			if (Element != null && Element.InnerText.Length > 0)
			{
				int Result;
				if (int.TryParse(Element.InnerText, out Result))
					return Result;
			}
			return DefaultValue;
		}

		/// <summary>
		/// "1" and "true" in any case give true. Any other non-empty text, such as "yes" or "0",
		/// gives false, and only a missing node or empty text gives default_value.
		/// </summary>
		public static bool GetElementBool(XmlNode Node, string select, bool default_value)
		{
			string txt = GetElementText(Node, select);
			if (!string.IsNullOrEmpty(txt))
				try { return txt == "1" || string.Compare(txt, bool.TrueString, true) == 0; }
				catch { }
			return default_value;
		}
		/// <summary>
		/// Unlike GetElementInt, text that is not a valid unsigned number makes Convert.ToUInt32
		/// throw instead of returning the default.
		/// </summary>
		public static uint GetElementUInt(XmlNode Node, string Select, uint DefaultValue)
		{
			XmlNode Element = Node.SelectSingleNode(Select);
			if (Element != null && Element.InnerText.Length > 0)
				return Convert.ToUInt32(Element.InnerText);
			else
				return DefaultValue;
		}

		/// <summary>
		/// Parses the text as base 16, so "FF" gives 255; invalid text throws.
		/// </summary>
		public static UInt64 GetHexElementULong(XmlNode Node, string Select, UInt64 DefaultValue)
		{
			XmlNode Element = Node.SelectSingleNode(Select);
			if (Element != null && Element.InnerText.Length > 0)
				return Convert.ToUInt64(Element.InnerText, 16);
			else
				return DefaultValue;
		}

		/// <summary>
		/// Same as the 64-bit version but limited to 32 bits, so "1A" gives 26, and a value that
		/// doesn't fit in 32 bits throws an OverflowException.
		/// </summary>
		public static uint GetHexElementUInt(XmlNode Node, string Select, uint DefaultValue)
		{
			XmlNode Element = Node.SelectSingleNode(Select);
			if (Element != null && Element.InnerText.Length > 0)
				return Convert.ToUInt32(Element.InnerText, 16);
			else
				return DefaultValue;
		}

		/// <summary>
		/// The node is serialized and reparsed into a document of its own, so the stylesheet sees
		/// it as the root and not as part of its original tree. A non-null ModeArg is passed as the
		/// parameter "mode" in no namespace.
		/// </summary>
		public static XmlDocument XslTransform(XmlNode Xml, XslTransform Xslt, String ModeArg, bool XmlHeader)
		{
			XmlDocument XmlResult = new XmlDocument();

			// Create the parameter list passed to the transform.
			XsltArgumentList argsList = new XsltArgumentList();
			if (ModeArg != null)
				argsList.AddParam("mode", "", ModeArg);

			// Transform the XML DOM, and send output to a StringWriter object. 
			XmlDocument XmlIn = new XmlDocument();
			XmlIn.LoadXml(Xml.OuterXml);
			StringWriter writer = new StringWriter();
			XmlWriter xout = new XmlTextWriter(writer);
			Xslt.Transform(XmlIn, argsList, xout, new XmlUrlResolver());

            // The transform's text output is parsed back, so it must be well-formed XML with a
            // single root.
            XmlResult.LoadXml(writer.ToString());
            // With XmlHeader, a UTF-8 declaration is inserted before the result's root element.
            if (XmlHeader)
            {
                XmlDeclaration declarationNode = XmlResult.CreateXmlDeclaration("1.0", "UTF-8", null);
                XmlResult.InsertBefore(declarationNode, XmlResult.DocumentElement);

            }

			return XmlResult;
		}

		/// <summary>
		/// Returns only the root element of the result; its OwnerDocument is the newly loaded
		/// document.
		/// </summary>
		public static XmlNode XslTransform(XslTransform translator, XmlDocument InputXml)
		{
			XmlDocument OutDoc = new XmlDocument();
			XmlReader reader = translator.Transform(InputXml, null, new XmlUrlResolver());
			OutDoc.Load(reader);
			return OutDoc.DocumentElement;
		}

		/// <summary>
		/// The output settings are cloned into a copy that can be changed. With CheckCharacters
		/// off, that writer does not reject characters outside the XML range.
		/// </summary>
		public static XmlDocument XslTransform(XslCompiledTransform translator, XmlDocument InputXml)
		{
			XmlDocument OutDoc = new XmlDocument();
			XmlWriterSettings xmlWriterSettings = translator.OutputSettings.Clone();
			xmlWriterSettings.CheckCharacters = false;
			MemoryStream ms = new MemoryStream();
			using (XmlWriter reader = XmlWriter.Create(ms, xmlWriterSettings))
			{
				translator.Transform(InputXml, null, reader);
				// The result is read back from the start of the same memory stream it was written
				// to.
				ms.Position = 0;
				OutDoc.Load(ms);
			}
			return OutDoc;
		}

		/// <summary>
		/// Writes the result to outputFile using the stylesheet's own output settings. The writer
		/// is closed whether or not the transform fails, and any failure is then thrown again to
		/// the caller.
		/// </summary>
		public static void XslTransform(XslCompiledTransform translator, XmlDocument InputXml, string outputFile)
		{
			XmlWriter reader = null;
			Exception exception = null;
			try
			{
				reader = XmlWriter.Create(outputFile, translator.OutputSettings);
				translator.Transform(InputXml, null, reader);
			}
			catch (Exception e)
			{
				exception = e;
			}
			finally
			{
				if (reader != null) reader.Close();
			}
			if (exception != null) 
				throw exception;
		}

		// This function will add the header information required to send XML to
		// the back end system
		public static XmlNode AddNetSatHeader(XmlDocument XmlDoc)
		{
			// The document must not have a root yet, because this element becomes it.
			XmlNode root = AddElement(XmlDoc, "NetSatisFAXtion");
			AddAttribute(root, "version", "1.0");

			XmlDeclaration declarationNode = XmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
			XmlDoc.InsertBefore(declarationNode, XmlDoc.DocumentElement);
			return root;
		}

		/// <summary>
		/// StatusNum is stored as decimal text. A null StatusExt still adds an empty StatusExt
		/// element.
		/// </summary>
		public static void AddStatus(XmlNode rNode, string Status, int StatusNum, string StatusExt)
		{
			AddElement(rNode, "Status", Status);
			AddElement(rNode, "StatusNum", StatusNum.ToString());
			AddElement(rNode, "StatusExt", StatusExt);
		}

		public static void AddStatus(XmlNode rNode, string Status, int StatusNum)
		{
			AddElement(rNode, "Status", Status);
			AddElement(rNode, "StatusNum", StatusNum.ToString());
		}

		//Writes the contents of the specified 
		//file as Base64 in chunks so that large files
		//can be handled without problems.
		static public void WriteFileBase64(XmlTextWriter xOut, string FileName)
		{
			FileStream File = null;
			byte[] Buffer = new Byte[4096];

			File = new FileStream(FileName, FileMode.Open, FileAccess.Read);
			try
			{
				int ReadAmt;
				int TotalRead=0;

				// Loops until the file's full length has been read, so a 10000-byte file is passed
				// to WriteBase64 as 4096, 4096 and 1808 bytes.
				while (TotalRead < File.Length)
				{
					ReadAmt = File.Read(Buffer, 0,Buffer.Length);
					xOut.WriteBase64(Buffer,0,ReadAmt);
					TotalRead += ReadAmt;
				}
			}
			finally
			{
				File.Close();
			}
		}

		// reads the current open element of 
		// an XmlTextReader and creates an XmlDocument out of it
		// deals efficiently with a element that does not need to keep all of its data in memory
		public static XmlDocument ReadAndExtractOuterXml(XmlTextReader XmlIn)
		{
			// The copy is written into an XmlSmartStream, so large content moves from memory to a
			// temporary file and is read back at the end.
			XmlTextWriter XmlOut = new XmlTextWriter( new XmlSmartStream() ,System.Text.Encoding.UTF8);
			// Skips any declaration, comments or whitespace before the element to copy. That
			// element's depth and name then mark where the copy stops.
			XmlIn.MoveToContent();
			int RootLevel = XmlIn.Depth;
			string RootName = XmlIn.Name;
			XmlOut.WriteStartElement(RootName);
			XmlOut.WriteAttributes(XmlIn, true);
			bool Finished = false;
			bool More = XmlIn.Read();
			while (More && !Finished)
			{
				bool Advance = true;
				switch (XmlIn.NodeType)
				{
						//Element detected must copy attributes
					case XmlNodeType.Element:
						XmlOut.WriteStartElement(XmlIn.Name);
						if (XmlIn.AttributeCount > 0)
						{
							for (int i = 0; i < XmlIn.AttributeCount; i++)
							{
								XmlIn.MoveToAttribute(i);
								XmlOut.WriteStartAttribute("",XmlIn.Name,"");
								XmlOut.WriteString(XmlIn.Value);
								XmlOut.WriteEndAttribute();
							}
							// Moving to the attributes repositions the reader. MoveToContent
							// returns it to the owning element, so the IsEmptyElement and Name
							// checks below refer to the element.
							XmlIn.MoveToContent();
						}
						if (XmlIn.IsEmptyElement)
							XmlOut.WriteEndElement();
						else if (XmlIn.Name == "ContentData")
						{
							// ContentData is not copied: its base64 content is decoded into a new
							// temporary file, and the copied element holds only a TempFileName
							// child with that file's path.
							byte[] Buffer = new Byte[4096];
							string FileName = Path.GetTempFileName();

							//are probably fax data extract it packed in
							//Base64 to this temporary filename.
							FileStream OutFile = new FileStream(FileName, FileMode.Create);
							int ReadAmt;
							// ReadElementContentAsBase64 leaves the reader on the node after ContentData
							// (Mono's ReadBase64 skips past it), so Advance is turned off to keep that
							// node from being skipped.
							while ((ReadAmt = XmlIn.ReadElementContentAsBase64(Buffer,0,Buffer.Length)) > 0)						
								OutFile.Write(Buffer, 0, ReadAmt);
							

							OutFile.Close();
							XmlOut.WriteElementString("TempFileName",FileName);
							// The base64 read consumed ContentData's end tag, so the element is
							// closed here.
							XmlOut.WriteEndElement();
							Advance = false;
						}
						break;
					case XmlNodeType.EndElement:
						XmlOut.WriteEndElement();
						// Stops only at the end tag that matches the root's name and depth; a
						// nested element with the same name sits deeper and does not end the copy.
						if (XmlIn.Name == RootName && XmlIn.Depth == RootLevel) Finished = true;
						break;
					case XmlNodeType.CDATA:
					case XmlNodeType.Text:
						XmlOut.WriteString(XmlIn.Value);
						break;
					case XmlNodeType.Whitespace:
						XmlOut.WriteWhitespace(XmlIn.Value);
						break;
					case XmlNodeType.Attribute:
						break;
				}
				// Once Finished is set, the reader stays on the root's end tag.
				if (Advance && !Finished)
					More = XmlIn.Read();
			}
		
			//Just to be sure.
			XmlOut.Flush();

			XmlDocument Result = new XmlDocument();
			// XmlOut's stream is still in writing mode, so its first Read rewinds to the start and
			// the whole copy is parsed.
			Result.Load(new XmlTextReader(XmlOut.BaseStream));

			return Result;
		}

		public static XmlNode CreatePath(XmlNode node, string path)
		{
			// Empty parts are dropped, so "/a//b/" walks "a" and then "b". Each part reuses the
			// first matching child or creates one, and the deepest node is returned. Each part is
			// used both as an XPath and as an element name.
			string[] names = path.Split("/".ToCharArray(),StringSplitOptions.RemoveEmptyEntries);
			XmlNode curnode = node;

			foreach (string element_name in names)
			{
				XmlNode n = curnode.SelectSingleNode(element_name);
				if (n == null)
					curnode = AddElement(curnode, element_name);
				else
					curnode = n;
			}
			return curnode;
		}

        /// <summary>
        /// Writes the document's content with four-space indentation into a memory stream, then
        /// rewinds it and reads it back as a string.
        /// </summary>
        public static string IndentXMLString(XmlDocument doc)
        {
            using (MemoryStream mStream = new MemoryStream())
            using (XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.Unicode))
            {
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 4;

                doc.WriteContentTo(writer);
                writer.Flush();
                mStream.Seek(0, SeekOrigin.Begin);

                StreamReader sReader = new StreamReader(mStream);

                return sReader.ReadToEnd();
            }
        }
        public static string IndentXMLString(XmlDocument doc, bool escapeXml)
        {
            string temp;
            temp = IndentXMLString(doc);
            // Only < and > are replaced, so "a<b>&" becomes "a&lt;b&gt;&".
            if (escapeXml)
            {
                temp = temp.Replace("<", "&lt;");
                temp = temp.Replace(">", "&gt;");
            }
            return temp;
        }
        // ---------------------------------------------
        // Function: EscapeXmlChars
        // Description: Function will replace any characters in a string
        //              that would need to be escaped for the string to
        //              be sent over XML
        // ---------------------------------------------
        public static string EscapeXmlChars(string t)
        {
            return EscapeXmlChars(t, false);
        }

        /// <summary>
        /// A null input is returned as null, and "a&lt;b" becomes "a&amp;lt;b". With
        /// escape_quotes_too, double and single quotes are also replaced, as needed inside
        /// attribute values.
        /// </summary>
        public static string EscapeXmlChars(string t, bool escape_quotes_too)
        {
            if (t != null)
            {
                // The ampersand must be replaced first, or the "&" in "&lt;" would become
                // "&amp;lt;".
                t = t.Replace("&", "&amp;");
                t = t.Replace("<", "&lt;");
                t = t.Replace(">", "&gt;");

                if (escape_quotes_too)
                {
                    t = t.Replace("\"", "&quot;");
                    t = t.Replace("'", "&apos;");
                }

            }
            return t;
        }
        // ---------------------------------------------
        // Function: UnEscapeXmlChars
        // Description: Function will turn the XML escape sequences
        //              in a string back into the characters
        //              they stand for
        // ---------------------------------------------
        public static string UnEscapeXmlChars(string t)
        {
            // Null is returned unchanged. Only these five named entities are mapped back; numeric
            // references such as "&#60;" stay as they are.
            if (t != null)
            {
                t = t.Replace("&lt;", "<");
                t = t.Replace("&gt;", ">");
                t = t.Replace("&apos;", "'");
                t = t.Replace("&quot;", "\"");
                // The ampersand is replaced last, so "&amp;lt;" becomes "&lt;" and not "<".
                t = t.Replace("&amp;", "&");
            }
            return t;
        }
    }
}
