using System;
using System.Xml;
using System.Xml.XPath;


namespace TalriVia.SharedUtility
{
	// ----------------------------------
	// Begin Class XML_API_BASE
	// ----------------------------------
	public abstract class XML_API_BASE
	{
        public string last_error_str;   // contains - if any - the last XML parser error
		public XmlDocument xml_doc;


        // ---------------------------------------------
        // Function: xml_text_reader_to_xml_doc
        // Description: Builds xml_doc from the current element of an
        //              XmlTextReader. Elements named in extract_elements
        //              are handed to extract_element and replaced by
        //              the text it returns
        // ---------------------------------------------
        protected bool xml_text_reader_to_xml_doc(XmlTextReader xml_input, string[] extract_elements)
        {
            // done also works as a flag: once an error clears it, no more nodes are created, but
            // the loop keeps reading up to the end tag so the reader ends up past this element.
            bool done = true;
            try
            {
                // The parent stack is fixed at 16 slots, so nesting deeper than that throws, which
                // is caught and reported through last_error_str.
                XmlNode[] nodes = new XmlNode[16];
                int stack_level = 0;
                bool stop_reading = false;
                int depth = xml_input.Depth;

                last_error_str = "";
                xml_doc = new XmlDocument();

                // If the reader has not been started yet, skip ahead until the first element
                xml_input.WhitespaceHandling = WhitespaceHandling.None;

                if (xml_input.NodeType == XmlNodeType.None)
                {
                    while (xml_input.Read())
                        if (xml_input.NodeType == XmlNodeType.Element)
                            break;
                }

                XmlNode current_node;
                // The root stays on the stack so an end tag can still pop back to it when it
                // closes.
                nodes[stack_level++] = current_node = xml_doc.AppendChild(xml_doc.CreateElement(xml_input.Name));
                if (xml_input.HasAttributes)
                    copy_attributes(current_node, xml_input);
                if (xml_input.IsEmptyElement)
                    return done;

                bool reprocess_node = false;
                // reprocess_node skips one Read, because extract_element leaves the reader on the
                // next node, which must still be handled.
                while (reprocess_node || xml_input.Read())
                {
                    reprocess_node = false;
                    try
                    {
                        switch (xml_input.NodeType)
                        {
                            // Watch out to keep allocated memory to a minimum, do not clone the node tree but just set the node pointers

                            case XmlNodeType.Element:
                                if (done)
                                {
                                    string new_element_name = xml_input.Name;
                                    new_element = xml_doc.CreateElement(new_element_name);
                                    current_node.AppendChild(new_element);
                                    // Only non-empty elements are pushed, because an empty element
                                    // has no end tag to pop it.
                                    if (!xml_input.IsEmptyElement)
                                    {
                                        nodes[stack_level++] = current_node;
                                        current_node = new_element;
                                    }

                                    // does the node have attributes?
                                    if (xml_input.HasAttributes)
                                        copy_attributes(new_element, xml_input);

                                    // should we extract this element via hard ref instead of keeping in memory?
                                    if (!xml_input.IsEmptyElement && extract_elements != null)
                                    {
                                        foreach (string element_name in extract_elements)
                                        {
                                            if (String.Compare(element_name, new_element_name, true) == 0)
                                            {
                                                current_node.AppendChild(xml_doc.CreateTextNode(extract_element(xml_input, new_element_name)));
                                                // The extracted element is popped at once, because
                                                // the reader has already moved past its end tag.
                                                current_node = nodes[--stack_level];
                                                reprocess_node = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;

                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                if (done)
                                    current_node.AppendChild(xml_doc.CreateTextNode(xml_input.Value));
                                break;

                            case XmlNodeType.EndElement:
                                if (done)
                                    current_node = nodes[--stack_level];
                                // A Depth at or below the starting depth means the element this
                                // call began on has closed.
                                if (xml_input.Depth <= depth)
                                    stop_reading = true;
                                break;

                            case XmlNodeType.Attribute:
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        last_error_str = e.Message;
                        done = false;
                    }

                    // done flag is also used to 'stop' memory allocations in case of error
                    if (stop_reading)
                        break;
                }
            }
            catch (Exception e)
            {
                last_error_str = e.Message;
                done = false;
            }

            return done;
        }


        // ---------------------------------------------
        // Function: copy_attributes
        // Description: Copies any attributes from the '<' xml node to
        //              the newly created element
        // ---------------------------------------------
        private void copy_attributes(XmlNode element, XmlTextReader xml_input)
        {
            for (int i = 0; i < xml_input.AttributeCount; i++)
            {
                xml_input.MoveToAttribute(i);
                element.Attributes.Append(xml_doc.CreateAttribute(xml_input.Name)).Value = xml_input.Value;
            }
            // Moves the reader back from the last attribute to its element.
            xml_input.MoveToContent();
        }


        // ---------------------------------------------
        // Function: get_cmd_nodes
        // Description: Returns all the XML nodes below an API request 
        //              Method should be called after an 'API' XML document
        //              has been parsed into an xml_doc
        // ---------------------------------------------
        public XmlNodeList get_cmd_nodes()
        {
            // Only the root's direct child elements are returned. Throws if no document has been
            // parsed yet.
            return xml_doc.DocumentElement.SelectNodes("*");
        }

        protected XmlNode new_element;
        protected abstract string extract_element(XmlTextReader xml_input, string element_name);
    }
	// ----------------------------------
	// End Class XML_API_BASE
	// ----------------------------------
}
