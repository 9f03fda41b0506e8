using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;

namespace TalriVia.SharedUtility
{
	public class Helper
	{
		/// <summary>
		/// this function walks the tree of the parent (control spaketh through here)
		/// looking for a property called MasterConfig which we use to access the
		/// parent's XML document.
		/// </summary>
		public static System.Xml.XmlDocument FindMasterConfig(System.Windows.Forms.Control c)
		{
			System.Xml.XmlDocument doc = null;
			try
			{
				// this looks to find a property called MasterConfig 
				// which we'll then use as our mapping to the XML doc tree
				while(c != null)
				{
					Type parent    = c.GetType();
					PropertyInfo pi = null;

					pi = parent.GetProperty("MasterConfig");
					if(pi != null)
					{
						doc = (XmlDocument)pi.GetValue(c, null);
						break;
					}

					// walk up the tree looking for that MasterConfig object
					// this is heinous
					c = c.Parent;
				}
			}
			catch(Exception)
			{
				// keep program going
			}

			return doc;
		}

		/// <summary>
		/// this function builds a path and node to match the given XPath. if the
		/// XPath expression is available, it's not built, otherwise, everything in
		/// the chain is built
		/// </summary>
		public static XmlNode CreateNode(XmlDocument doc, string xpath, string defaultvalue)
		{
			XmlNode parent = doc.LastChild;
			string[] nodelist = xpath.Split('/');
			foreach(string node in nodelist)
			{
				XmlNode oldparent = null;

				if(node == string.Empty ||
					node == parent.Name) 
					continue;

				oldparent = parent;
				parent = parent.SelectSingleNode(node);
				if(parent == null)
				{
					XmlNode xnode = doc.CreateElement(node);
					oldparent.AppendChild(xnode);
					parent = xnode;
				}
			}

			parent.InnerText = defaultvalue;

			return parent;
		}

		/// <summary>
		/// builds an XPath string literal for the given value, quoted so that
		/// apostrophes and quotes in the value can't break the expression
		/// </summary>
		internal static string XPathLiteral(string value)
		{
			if(value == null)
				value = string.Empty;
			if(value.IndexOf('\'') < 0)
				return "'" + value + "'";
			if(value.IndexOf('"') < 0)
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}
	}

	/// <summary>
	/// UI Bound Controls. These reflect values in the
	/// XML configuration screen and assume the screen has a member by the name
	/// of MasterConfig.
	/// </summary>
	public class XmlTextBox : System.Windows.Forms.TextBox
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool required;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get 
			{
				return xpath;
			}
			set 
			{
				xpath = value;
			}
		}

		[Category("Data"), Description("Is data required?")]
		public bool DataRequired
		{
			get {
				return required;
			}
			set {
				required = value;
			}
		}

		public XmlTextBox()
		{
		}

		//
		// use this function to update value. Do not change View property in the
		// designer - this is used internally to override User control.
		//
		public void UpdateValue()
		{
			// If there is no document or the XPath is empty, the control shows the XPath string
			// itself.
			if(doc == null || xpath == string.Empty)
			{
				this.Text = xpath;
				return;
			}
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				this.Text = "(xpath returned no matches.)";
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Text = string.Empty;
				else 
					this.Text = nodes[0].FirstChild.Value;
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				// The document is looked up on first showing rather than in the constructor,
				// because only then is the control attached to the parents that hold MasterConfig.
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null && xpath != null && xpath != "")
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			if(doc != null && xpath != "" && xpath != null)
			{
				if(this.Name == "xmlUsername")
				{
					// The typed text is quoted through XPathLiteral so that quotes in a username
					// cannot break the query.
					string usernameXpath      = "/config/NSWorkflowService/DIDRef/DIDRef/did[username="+ Helper.XPathLiteral(this.Text) +"]";
					XmlNodeList usernameNodes = doc.SelectNodes(usernameXpath);
					// If the username is already used by a did entry, the field turns pink and the
					// method returns early. The document is not updated, and base.OnTextChanged is
					// skipped, so TextChanged is not raised for this edit.
					if(usernameNodes.Count >= 1)
					{
						this.BackColor = System.Drawing.Color.LightPink;
						return;
					}
					else
					{
						this.BackColor = System.Drawing.Color.White;
					}
				}

				// The value is written only when exactly one node matches. With no match or
				// several matches, the edit stays in the control only.
				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					// An empty element gets a new text node, so the next read finds the value as
					// FirstChild.
					if(nodes[0].FirstChild == null)
					{
						nodes[0].AppendChild(
							nodes[0].OwnerDocument.CreateTextNode(this.Text));
					}
					else
					{
						nodes[0].FirstChild.Value = this.Text;
					}
				}
			}
			base.OnTextChanged (e);
		}
	}

	//
	// use this function to update value. Do not change View property in the
	// designer - this is used internally to override User control.
	//
	public class XmlMaskedTextBox : System.Windows.Forms.MaskedTextBox
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool required;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get 
			{
				return xpath;
			}
			set 
			{
				xpath = value;
			}
		}

		[Category("Data"), Description("Is data required?")]
		public bool DataRequired
		{
			get {
				return required;
			}
			set {
				required = value;
			}
		}		

		public XmlMaskedTextBox()
		{
		}

		public void UpdateValue()
		{
			// Unlike XmlTextBox, this guard tests for a null XPath rather than an empty one.
			if(doc == null || xpath == null)
			{
				this.Text = xpath;
				return;
			}
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				this.Text = "(xpath returned no matches.)";
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Text = string.Empty;
				else 
					this.Text = nodes[0].FirstChild.Value;
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			// There is no XPath guard here. OnVisibleChanged sets doc only when the XPath is
			// non-null, so the XPath is non-null whenever doc is.
			if(doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					if(nodes[0].FirstChild == null)
					{
						nodes[0].AppendChild(
							nodes[0].OwnerDocument.CreateTextNode(this.Text));
					}
					else
					{
						nodes[0].FirstChild.Value = this.Text;
					}
				}
			}
			base.OnTextChanged (e);
		}
	}

	//
	// use this function to update value. Do not change View property in the
	// designer - this is used internally to override User control.
	//
	public class XmlComboBox : System.Windows.Forms.ComboBox
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool required;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get 
			{
				return xpath;
			}
			set 
			{
				xpath = value;
			}
		}

		[Category("Data"), Description("Is data required?")]
		public bool DataRequired
		{
			get {
				return required;
			}
			set {
				required = value;
			}
		}

		public XmlComboBox()
		{
		}

		public void UpdateValue()
		{
			if(doc == null || xpath == null)
			{
				this.Text = xpath;
				return;
			}
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				this.Text = "(xpath returned no matches.)";
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Text = string.Empty;
				else 
					this.Text = nodes[0].FirstChild.Value;
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			if(doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					if(nodes[0].FirstChild == null)
					{
						nodes[0].AppendChild(nodes[0].OwnerDocument.CreateTextNode(this.Text));
					}
					else
					{
						nodes[0].FirstChild.Value = this.Text;
					}
				}
			}
			base.OnTextChanged (e);
		}
	}

	//
	// use this function to update value. Do not change View property in the
	// designer - this is used internally to override User control.
	//
	public class XmlListBox : System.Windows.Forms.ListBox
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool required;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get {
				return xpath;
			}
			set {
				xpath = value;
			}
		}

		[Category("Data"), Description("Is data required?")]
		public bool DataRequired
		{
			get {
				return required;
			}
			set {
				required = value;
			}
		}		

		public XmlListBox()
		{
		}

		//
		// use this function to update value. Do not change View property in the
		// designer - this is used internally to override User control.
		//
		public void UpdateValue()
		{
			if(doc == null || xpath == null)
			{
				this.Text = xpath;
				return;
			}
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				this.Text = "(xpath returned no matches.)";
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Text = string.Empty;
				else 
					this.Text = nodes[0].FirstChild.Value;
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			if(doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					if(nodes[0].FirstChild == null)
					{
						nodes[0].AppendChild(
							nodes[0].OwnerDocument.CreateTextNode(this.Text));
					}
					else
					{
						nodes[0].FirstChild.Value = this.Text;
					}
				}
			}
			base.OnTextChanged (e);
		}
	}

	//
	// use this function to update value. Do not change View property in the
	// designer - this is used internally to override User control.
	//
	public class XmlCheckBox : System.Windows.Forms.CheckBox
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool invert;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get 
			{
				return xpath;
			}
			set 
			{
				xpath = value;
			}
		}

		[Category("Data"), Description("Inverts the meaning of checked/unchecked (checked=false).")]
		public bool InvertSense
		{
			get {
				return invert;
			}
			set {
				invert = value;
			}
		}

		public XmlCheckBox()
		{
		}

		/// <summary>
		/// Stores "True" or "False" in the bound node. With InvertSense set, the stored value is
		/// the opposite of the box, so the document keeps the same meaning whichever way the box is
		/// shown.
		/// </summary>
		public void UpdateValue()
		{
			if(doc == null || xpath == null)
				return;
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				// construct and create value
				Helper.CreateNode(doc, xpath, "False");
				UpdateValue();
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Checked = false;
				else
				{
					if(invert==false)
					{
						// Only true/True and false/False are recognised. Any other text leaves
						// Checked as it was. bool.ToString writes "True" and "False", which match.
						switch(nodes[0].FirstChild.Value)
						{
							case "true":
							case "True":
								this.Checked = true;
								break;
							case "false":
							case "False":
								this.Checked = false;
								break;
							default:
								break;
						}
					}
					else
					{
						switch(nodes[0].FirstChild.Value)
						{
							case "true":
							case "True":
								this.Checked = false;
								break;
							case "false":
							case "False":
								this.Checked = true;
								break;
							default:
								break;
						}
					}
				}
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		/// <summary>
		/// A checkbox writes back when its check state changes, not when its Text changes.
		/// </summary>
		protected override void OnCheckStateChanged(EventArgs e)
		{
			if(doc != null)
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					// When the node is empty, the new text node already holds the inverted value
					// if InvertSense is set.
					if(nodes[0].FirstChild==null)
					{
						nodes[0].AppendChild(
							nodes[0].OwnerDocument.CreateTextNode((invert ? !this.Checked : this.Checked).ToString()));
					}
					else
					{
						if(invert==false)
						{
							nodes[0].FirstChild.Value = this.Checked.ToString();
						}
						else
						{
							nodes[0].FirstChild.Value = (!this.Checked).ToString();
						}
					}
				}
			}
			base.OnCheckStateChanged (e);
		}
	}

	public class XmlNumericUpDown : System.Windows.Forms.NumericUpDown
	{
		string xpath;
		XmlDocument doc;
		XmlText text;
		bool required;

		[Category("Data"), Description("XPath of XML node to control.")]
		public string XPath
		{
			get 
			{
				return xpath;
			}
			set 
			{
				xpath = value;
			}
		}

		[Category("Data"), Description("Is data required?")]
		public bool DataRequired
		{
			get {
				return required;
			}
			set {
				required = value;
			}
		}		

		public XmlNumericUpDown()
		{
		}

		//
		// use this function to update value. Do not change View property in the
		// designer - this is used internally to override User control.
		//
		public void UpdateValue()
		{
			// If there is no document or the XPath is empty, the control shows the XPath string
			// itself. Shown text is assigned straight from the node's first child value.
			if(doc == null || xpath == string.Empty)
			{
				this.Text = xpath;
				return;
			}
			
			XmlNodeList nodes = doc.SelectNodes(xpath);
			if(nodes.Count == 0)
			{
				this.Text = "(xpath returned no matches.)";
			}
			else if(nodes.Count > 1)
			{
				this.Text = "(xpath retured multiple nodes.)";
			}
			else
			{
				if(nodes[0].FirstChild == null)
					this.Text = string.Empty;
				else 
					this.Text = nodes[0].FirstChild.Value;
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			// delegate it to base class
			base.OnVisibleChanged(e);

			// see if we need to do anything
			if(this.Visible==false) return;
			if(xpath == null) return;

			// see if we need to perform initialization
			if(doc == null)
			{
				doc = Helper.FindMasterConfig(this);
			}
			if(text == null && doc != null && xpath != null && xpath != "")
			{
				XmlNodeList nodes = doc.SelectNodes(xpath);

				if(nodes.Count==0)
				{
					text = doc.CreateTextNode("(xpath returned no matches.)");
				}
				else if(nodes.Count>1)
				{
					text = doc.CreateTextNode("(xpath retured multiple nodes.)");
				}
				else if(nodes[0].NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else if(nodes[0].NodeType == XmlNodeType.Element &&
					nodes[0].ChildNodes.Count>0 &&
					nodes[0].FirstChild.NodeType == XmlNodeType.Text)
				{
					text = (XmlText)nodes[0].FirstChild;
				}
				else
				{
					text = doc.CreateTextNode(nodes[0].NodeType.ToString());
				}
			}

			UpdateValue();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			if(doc != null && xpath != "" && xpath != null)
			{
				if(this.Name == "xmlUsername")
				{
					// This is the same duplicate-username check as in XmlTextBox. It applies only
					// when the control is named xmlUsername.
					string usernameXpath      = "/config/NSWorkflowService/DIDRef/DIDRef/did[username="+ Helper.XPathLiteral(this.Text) +"]";
					XmlNodeList usernameNodes = doc.SelectNodes(usernameXpath);
					// A match turns the field pink and returns before the document is written and
					// before base.OnTextChanged runs.
					if(usernameNodes.Count >= 1)
					{
						this.BackColor = System.Drawing.Color.LightPink;
						return;
					}
					else
					{
						this.BackColor = System.Drawing.Color.White;
					}
				}

				XmlNodeList nodes = doc.SelectNodes(xpath);
				if(nodes.Count==1)
				{
					if(nodes[0].FirstChild == null)
					{
						nodes[0].AppendChild(
							nodes[0].OwnerDocument.CreateTextNode(this.Text));
					}
					else
					{
						nodes[0].FirstChild.Value = this.Text;
					}
				}
			}
			base.OnTextChanged (e);
		}
	}
}
