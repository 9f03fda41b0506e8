/*
 * Builds a Windows Forms editor that shows one label and text box row per install property and
 * saves the rows as an XML file of elements. Rows are filled from defaults and the current IPFax
 * configuration, or from a loaded XML file. The constructor parses per-property help text and
 * creates a row for each fixed property allowed by the setup mode. It then places an add panel
 * below the rows for the repeatable RegistryValue and XmlValue properties. EDIT_TAG_list is the
 * shared record of every row in screen order, and loading, adding and saving all walk it. Rows are
 * stacked 26 pixels apart, and PropertiesPanel's height grows to match after each one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia
{
	class AutoInstallEditor : Form
	{
		/// <summary>
		/// Ties a property name to its value text box and its label, so a row can be reached from
		/// the text box Tag and its two controls removed as a pair.
		/// </summary>
		class EDIT_TAG
		{
			public string prop_name;
			public TextBox text_control;
			public Control label_control;
			public EDIT_TAG( string prop_name, TextBox text_control, Control label_control )
			{
				this.prop_name = prop_name;
				this.text_control = text_control;
				this.label_control = label_control;
			}
		}

		/// <summary>
		/// Width of the name column and x position of the value column, both taken from the header
		/// labels so rows line up under them.
		/// </summary>
		private int col_1_width;
		private int col_2_x_loc;
		private List<EDIT_TAG> EDIT_TAG_list = new List<EDIT_TAG>();
		private Dictionary<string,string> prop_help = new Dictionary<string,string>();
		/// <summary>
		/// Add-panel y position and panel height just after the fixed rows, saved so a file load
		/// can drop all dynamic rows and return the layout to this state.
		/// </summary>
		private int reset_add_panel_y_loc;
		private int reset_panel_height;
		private DRIVERS_CONFIG drivers_cfg;

		public AutoInstallEditor( DRIVERS_CONFIG drivers_cfg )
		{
			this.drivers_cfg = drivers_cfg;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// get the property help information for display below
			using ( StringReader sr = new StringReader( Program.strings[FaxServiceConfig_Strings.APROP_HELP] ) )
				for ( string line; (line = sr.ReadLine()) != null; )
				{
					// Each help line has the form name=text; lines with no '=' or starting with
					// '=' are skipped, and Dictionary.Add throws on a duplicate name.
					int i = line.IndexOf('=');
					if ( i > 0 )
						prop_help.Add( line.Substring(0,i), line.Substring(i+1) );
				}

			// Add in the properties controls1
			PropertiesPanel.SuspendLayout();
			// Column metrics come from the header border labels, inset by the 3D border width.
			col_1_width = borderLabel1.Width - SystemInformation.Border3DSize.Width * 4;
			col_2_x_loc = borderLabel2.Left - SystemInformation.Border3DSize.Width;
			// Height starts at 0 and each add_prop_edit sets it to end 26 pixels below its row, so
			// PropertiesPanel.Height is the y of the next row.
			PropertiesPanel.Size = new Size( PropertiesPanel.Width, 0 );
			foreach ( INSTALL_PROP p in Enum.GetValues(typeof(INSTALL_PROP)) )
				switch ( p )
				{
				// RegistryValue and XmlValue are repeatable, so they are not added here; they come
				// from the Add button or a loaded file.
				case INSTALL_PROP.RegistryValue:
				case INSTALL_PROP.XmlValue:
					break;
				default:
					// IPFax mode hides the fax server account rows; any other mode hides all SIP
					// rows.
					if ( Program.setup_mode == SETUP_MODE.IPFax )
					{
						if ( p == INSTALL_PROP.FaxServerAccount
						  || p == INSTALL_PROP.FaxServerPassword )
							continue;
					} else
					{
						if ( p == INSTALL_PROP.SIPGatewayHost
						  || p == INSTALL_PROP.SIPProxyHost
						  || p == INSTALL_PROP.SIPProxyUserName
						  || p == INSTALL_PROP.SIPProxyUserPassword
						  || p == INSTALL_PROP.SIPRegistrarHost
						  || p == INSTALL_PROP.SIPRegistrarUserName
						  || p == INSTALL_PROP.SIPRegistrarUserPassword
						  || p == INSTALL_PROP.SIPRegistrarAOR )
							continue;
					}
					add_prop_edit( p.ToString(), PropertiesPanel.Height );
					break;
				}
			reset_add_panel_y_loc = PropertiesPanel.Height;

			// Dynamic properties
			add_panel = new Panel();
			add_panel.Size = new Size( col_1_width, 25 );
			add_panel.Location = new Point(0,PropertiesPanel.Height);
			PropertiesPanel.Controls.Add( add_panel );
			{
				// 'Add' button
				Button add_button = new Button();
				add_button.Size = new Size( 60, 24 );
				add_button.Location = new Point( 0, 0 );
				add_button.Text = "Add:";
				add_button.TextAlign = ContentAlignment.MiddleCenter;
				add_button.UseCompatibleTextRendering = true;
				add_button.Click += add_dynamic_value_Click;
				add_panel.Controls.Add( add_button );

				// dynamic properties ComboBox
				dynamic_value_cb = new ComboBox();
				dynamic_value_cb.Size = new Size( col_1_width-62, 24 );
				dynamic_value_cb.Location = new Point( 62, 0 );
				dynamic_value_cb.DropDownStyle = ComboBoxStyle.DropDownList;
				dynamic_value_cb.Items.Add( INSTALL_PROP.RegistryValue.ToString() );
				dynamic_value_cb.Items.Add( INSTALL_PROP.XmlValue.ToString() );
				dynamic_value_cb.SelectedIndex = 0;
				dynamic_value_cb.Enter += dynamic_value_cb_Enter;
				dynamic_value_cb.SelectedIndexChanged += dynamic_value_cb_SelectedIndexChanged;
				add_panel.Controls.Add( dynamic_value_cb );

				// The extra 26 pixels leave room for the add panel, and this height is saved as
				// the reset height.
				PropertiesPanel.Size = new Size( PropertiesPanel.Width, reset_panel_height = PropertiesPanel.Height + 26 );
				// A null file name fills in defaults instead of reading a file.
				fill_value_textboxes(null);
				PropertiesPanel.ResumeLayout();
			}
		}

		/// <summary>
		/// Adds one label and text box row at the given y, records it in EDIT_TAG_list, and sets
		/// the panel height to end 26 pixels below the row; for example, y 52 gives height 78.
		/// </summary>
		void add_prop_edit( string prop_name, int y_loc_in_panel )
		{
			Label label = new Label();
			label.AutoSize = false;
			label.Size = new Size( col_1_width, 24 );
			label.Location = new Point( 0, y_loc_in_panel );
			label.Text = prop_name;
			label.TextAlign = ContentAlignment.MiddleLeft;
			PropertiesPanel.Controls.Add( label );

			TextBox text = new TextBox();
			// The text box spans from the value column to the panel's right edge less the split
			// panel padding, and it stretches with the panel through its anchor.
			text.Size = new Size( PropertiesPanel.Width - col_2_x_loc - splitContainer1.Panel1.Padding.Right, 24 );
			text.Location = new Point( col_2_x_loc, y_loc_in_panel );
			text.Text = "";
			text.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			text.Tag = new EDIT_TAG( prop_name, text, label );
			text.Enter += PropertyValueTextBox_Enter;
			PropertiesPanel.Controls.Add( text );
			EDIT_TAG_list.Add( (EDIT_TAG) text.Tag );

			PropertiesPanel.Size = new Size( PropertiesPanel.Width, y_loc_in_panel + 26 );
		}

		void PropertyValueTextBox_Enter( object sender, EventArgs e )
		{
			set_prop_help( ((EDIT_TAG) ((TextBox) sender).Tag).prop_name );
		}

		void dynamic_value_cb_Enter( object sender, EventArgs e )
		{
			// Entering the combo box shows help for its current item even when the selection
			// doesn't change; the handler reads only the sender.
			dynamic_value_cb_SelectedIndexChanged( sender, null );
		}

		void dynamic_value_cb_SelectedIndexChanged( object sender, EventArgs e )
		{
			ComboBox cb = (ComboBox) sender;
			set_prop_help( cb.SelectedItem.ToString() );
		}

		void set_prop_help( string prop_name )
		{
			string description_string;
			if ( prop_help.TryGetValue( prop_name, out description_string ) )
				DescriptionLabel.Text = description_string;
		}

		void add_dynamic_value_Click( object sender, EventArgs e )
		{
			add_dynamic_value( dynamic_value_cb.SelectedIndex );
		}
		/// <summary>
		/// Index 0 means RegistryValue and any other index means XmlValue, matching the combo box
		/// item order. The user is asked to confirm, and on Yes the new row takes the add panel's
		/// position.
		/// </summary>
		void add_dynamic_value( int selected_index )
		{
			string prop_name = selected_index == 0 ? INSTALL_PROP.RegistryValue.ToString() : INSTALL_PROP.XmlValue.ToString();
			if ( MessageBox.Show( this, string.Format("Add '{0}' property to the list?",prop_name), this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes )
			{
				add_prop_edit( prop_name, add_panel.Top );

				// move 'add_panel' down 26 pixels, make the 'PropertiesPanel' height larger
				PropertiesPanel.Size = new Size( PropertiesPanel.Width, PropertiesPanel.Height + 26 );
				add_panel.Location = new Point( add_panel.Left, add_panel.Top + 26);
				splitContainer1.Panel1.ScrollControlIntoView( add_panel );

				// The new row is last in the list, so focus goes to its text box.
				EDIT_TAG_list[EDIT_TAG_list.Count-1].text_control.Focus();
			}
		}

		Panel add_panel;
		ComboBox dynamic_value_cb;

		/// <summary>
		/// With a file name, reads the file and rebuilds the dynamic rows from it. With null or
		/// empty, fills in defaults, and in IPFax mode also values from the current IPFax
		/// configuration; it returns early, leaving the boxes unchanged, when that configuration
		/// can't be created.
		/// </summary>
		private void fill_value_textboxes( string source_filename )
		{
			XmlDocument xd = null;
			IPFAX_CONFIG cc = null;

			if ( !string.IsNullOrEmpty(source_filename) )
			{
				// read in an existing XML properties file
				xd = new XmlDocument();
				// A null resolver stops the loader from resolving external DTDs or entities.
				xd.XmlResolver = null;
				xd.Load( source_filename );

				// Dynamic rows are collected first and removed afterwards, since a List can't
				// change while it is being enumerated.
				List<EDIT_TAG> remove_list = new List<EDIT_TAG>();
				foreach ( EDIT_TAG et in EDIT_TAG_list )
					if (   et.prop_name == INSTALL_PROP.RegistryValue.ToString()
					    || et.prop_name == INSTALL_PROP.XmlValue.ToString() )
						remove_list.Add( et );

				foreach ( EDIT_TAG et in remove_list )
				{
					PropertiesPanel.Controls.Remove( et.text_control );
					PropertiesPanel.Controls.Remove( et.label_control );
					EDIT_TAG_list.Remove( et );
				}
				// Restores the layout saved in the constructor, so dynamic rows from the file are
				// appended right after the fixed ones.
				add_panel.Location = new Point( add_panel.Left, reset_add_panel_y_loc );
				PropertiesPanel.Size = new Size( PropertiesPanel.Width, reset_panel_height );
			} else
			{
				if ( Program.setup_mode == SETUP_MODE.IPFax && (cc = IPFAX_CONFIG.new_IPFAX_CONFIG( drivers_cfg )) == null )
					return;
			}

			EDIT_TAG default_license_key = null;

			foreach ( EDIT_TAG et in EDIT_TAG_list )
			{
				TextBox edit = et.text_control;
				// Every row name is an INSTALL_PROP name, so Enum.Parse maps it back to the enum
				// value.
				INSTALL_PROP ip = (INSTALL_PROP) Enum.Parse( typeof(INSTALL_PROP), et.prop_name );

				// The license key box is read-only and cleared first; it is refilled from the file
				// or, failing that, from the driver configuration at the end.
				if ( ip == INSTALL_PROP.LicenseKey )
				{
					default_license_key = et;
					edit.Text = string.Empty;
					edit.ReadOnly = true;
				}

				// Without a file, only the SIP rows (from the IPFax configuration) and the two
				// wizard flags get default values; other rows keep their current text.
				if ( xd == null )
					switch ( ip )
					{
					case INSTALL_PROP.SIPGatewayHost: edit.Text = cc.sip_remote_ip_address; break;
					case INSTALL_PROP.SIPProxyHost: edit.Text = cc.sip_proxy; break;
					case INSTALL_PROP.SIPProxyUserName: edit.Text = cc.sip_proxy_user_name; break;
					case INSTALL_PROP.SIPProxyUserPassword: edit.Text = cc.sip_proxy_password; break;
					case INSTALL_PROP.SIPRegistrarHost: edit.Text = cc.sip_registrar; break;
					case INSTALL_PROP.SIPRegistrarUserName: edit.Text = cc.sip_registrar_user_name; break;
					case INSTALL_PROP.SIPRegistrarUserPassword: edit.Text = cc.sip_registrar_password; break;
					case INSTALL_PROP.SIPRegistrarAOR: edit.Text = cc.sip_registrar_aor; break;
					case INSTALL_PROP.ShowSetupWizard: edit.Text = "0"; break;
					case INSTALL_PROP.RunFaxClientAfterGoodSetup: edit.Text = "1"; break;
					}
				else
					edit.Text = XmlDoc.GetElementText( xd.DocumentElement, et.prop_name );
			}

			if ( xd != null )
			{
				// Each non-empty RegistryValue or XmlValue element under the root becomes a new
				// dynamic row; names_index 0 or 1 matches add_dynamic_value's index rule.
				string[] names = new string[] { INSTALL_PROP.RegistryValue.ToString(), INSTALL_PROP.XmlValue.ToString() };
				for ( int names_index = 0; names_index < names.Length; names_index++ )
					foreach ( XmlNode xn in xd.DocumentElement.SelectNodes(names[names_index]) )
						if ( xn.InnerText != string.Empty )
						{
							// add_dynamic_value asks the user about each value, so the count check
							// fills in the new row only when the user answered Yes.
							int count_before = EDIT_TAG_list.Count;
							add_dynamic_value( names_index );
							if ( EDIT_TAG_list.Count > count_before )
								EDIT_TAG_list[EDIT_TAG_list.Count-1].text_control.Text = xn.InnerText;
						}
			}

			// A license key still empty after filling falls back to the driver configuration's
			// key.
			if ( default_license_key.text_control.Text == string.Empty )
				default_license_key.text_control.Text = Program.drivers_cfg.license_key;
		}

		/// <summary>
		/// Writes a SetupProperties root with a CreatedOn timestamp and one element per row in list
		/// order, so repeated dynamic rows produce repeated elements; empty text is passed to
		/// AddElement as null.
		/// </summary>
		private void MyOKButton_Click( object sender, EventArgs e )
		{
			using ( SaveFileDialog sfd = new SaveFileDialog() )
			{
				sfd.Title = "Save FaxSetupProperties.xml";
				sfd.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
				sfd.FilterIndex = 0;
				sfd.FileName = "FaxSetupProperties.xml";
				sfd.OverwritePrompt = true;
				if ( sfd.ShowDialog(this) == DialogResult.OK )
				{
					XmlDocument xd = new XmlDocument();
					xd.LoadXml("<SetupProperties />");
					XmlDoc.AddAttribute( xd.DocumentElement, "CreatedOn", DateTime.Now.ToString() );

					foreach ( EDIT_TAG et in EDIT_TAG_list )
					{
						string value = et.text_control.Text;
						XmlDoc.AddElement( xd.DocumentElement, et.prop_name, value.Length != 0 ? value : null );
					}

					xd.Save( sfd.FileName );

					MessageBox.Show( this, string.Format("The file was saved successfully.\r\n\r\n{0}", sfd.FileName), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information );
				}
			}
		}

		/// <summary>
		/// Reloads the rows from the chosen file; cancelling the dialog leaves them unchanged.
		/// </summary>
		private void LoadFileButton_Click( object sender, EventArgs e )
		{
			using ( OpenFileDialog ofd = new OpenFileDialog() )
			{
				ofd.Title = "Load FaxSetupProperties.xml";
				ofd.FileName = "FaxSetupProperties.xml";
				ofd.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*";
				ofd.FilterIndex = 0;
				if ( ofd.ShowDialog(this) == DialogResult.OK )
					fill_value_textboxes( ofd.FileName );
			}
		}

		private void MyCancelButton_Click( object sender, EventArgs e )
		{
			Close();
		}

		private void AutoInstallEditor_HelpRequested( object sender, HelpEventArgs hlpevent )
		{
			// Marks F1 help as handled and shows the same topic as the link; the link handler
			// ignores its arguments, so nulls are passed.
			hlpevent.Handled = true;
			HelpLinkLabel_LinkClicked( null, null );
		}

		private void HelpLinkLabel_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
		{
			Program.show_help( this, Program.HELP_TOPIC.AutomatedSetupEditor );
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.TopBackPanel = new System.Windows.Forms.Panel();
			this.label1 = new System.Windows.Forms.Label();
			this.HelpLinkLabel = new System.Windows.Forms.LinkLabel();
			this.BottomBackPanel = new System.Windows.Forms.Panel();
			this.LoadFileButton = new System.Windows.Forms.Button();
			this.MyOKButton = new System.Windows.Forms.Button();
			this.MyCancelButton = new System.Windows.Forms.Button();
			this.MiddleBackPanel = new System.Windows.Forms.Panel();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.PropertiesPanel = new System.Windows.Forms.Panel();
			this.DescriptionLabel = new System.Windows.Forms.Label();
			this.borderLabel3 = new TalriVia.BorderLabel();
			this.PropertiesTopPanel = new System.Windows.Forms.Panel();
			this.borderLabel2 = new TalriVia.BorderLabel();
			this.borderLabel1 = new TalriVia.BorderLabel();
			this.TopBackPanel.SuspendLayout();
			this.BottomBackPanel.SuspendLayout();
			this.MiddleBackPanel.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.PropertiesTopPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// TopBackPanel
			// 
			this.TopBackPanel.Controls.Add(this.label1);
			this.TopBackPanel.Controls.Add(this.HelpLinkLabel);
			this.TopBackPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.TopBackPanel.Location = new System.Drawing.Point(8, 8);
			this.TopBackPanel.Name = "TopBackPanel";
			this.TopBackPanel.Size = new System.Drawing.Size(729, 24);
			this.TopBackPanel.TabIndex = 1;
			// 
			// label1
			// 
			this.label1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.label1.Location = new System.Drawing.Point(0, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(572, 24);
			this.label1.TabIndex = 0;
			this.label1.Text = "This editor creates a configuration file to be used with automated setup.";
			// 
			// HelpLinkLabel
			// 
			this.HelpLinkLabel.Dock = System.Windows.Forms.DockStyle.Right;
			this.HelpLinkLabel.Location = new System.Drawing.Point(572, 0);
			this.HelpLinkLabel.Name = "HelpLinkLabel";
			this.HelpLinkLabel.Size = new System.Drawing.Size(157, 24);
			this.HelpLinkLabel.TabIndex = 1;
			this.HelpLinkLabel.TabStop = true;
			this.HelpLinkLabel.Text = "More information...";
			this.HelpLinkLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			this.HelpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.HelpLinkLabel_LinkClicked);
			// 
			// BottomBackPanel
			// 
			this.BottomBackPanel.Controls.Add(this.LoadFileButton);
			this.BottomBackPanel.Controls.Add(this.MyOKButton);
			this.BottomBackPanel.Controls.Add(this.MyCancelButton);
			this.BottomBackPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.BottomBackPanel.Location = new System.Drawing.Point(8, 500);
			this.BottomBackPanel.Name = "BottomBackPanel";
			this.BottomBackPanel.Size = new System.Drawing.Size(729, 32);
			this.BottomBackPanel.TabIndex = 0;
			// 
			// LoadFileButton
			// 
			this.LoadFileButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.LoadFileButton.Location = new System.Drawing.Point(507, 8);
			this.LoadFileButton.Name = "LoadFileButton";
			this.LoadFileButton.Size = new System.Drawing.Size(105, 24);
			this.LoadFileButton.TabIndex = 1;
			this.LoadFileButton.Text = "Load File...";
			this.LoadFileButton.UseCompatibleTextRendering = true;
			this.LoadFileButton.UseVisualStyleBackColor = true;
			this.LoadFileButton.Click += new System.EventHandler(this.LoadFileButton_Click);
			// 
			// MyOKButton
			// 
			this.MyOKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.MyOKButton.Location = new System.Drawing.Point(389, 8);
			this.MyOKButton.Name = "MyOKButton";
			this.MyOKButton.Size = new System.Drawing.Size(105, 24);
			this.MyOKButton.TabIndex = 0;
			this.MyOKButton.Text = "Save File...";
			this.MyOKButton.UseCompatibleTextRendering = true;
			this.MyOKButton.UseVisualStyleBackColor = true;
			this.MyOKButton.Click += new System.EventHandler(this.MyOKButton_Click);
			// 
			// MyCancelButton
			// 
			this.MyCancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.MyCancelButton.Location = new System.Drawing.Point(624, 8);
			this.MyCancelButton.Name = "MyCancelButton";
			this.MyCancelButton.Size = new System.Drawing.Size(105, 24);
			this.MyCancelButton.TabIndex = 2;
			this.MyCancelButton.Text = "Cancel";
			this.MyCancelButton.UseCompatibleTextRendering = true;
			this.MyCancelButton.UseVisualStyleBackColor = true;
			this.MyCancelButton.Click += new System.EventHandler(this.MyCancelButton_Click);
			// 
			// MiddleBackPanel
			// 
			this.MiddleBackPanel.Controls.Add(this.splitContainer1);
			this.MiddleBackPanel.Controls.Add(this.PropertiesTopPanel);
			this.MiddleBackPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.MiddleBackPanel.Location = new System.Drawing.Point(8, 32);
			this.MiddleBackPanel.Name = "MiddleBackPanel";
			this.MiddleBackPanel.Size = new System.Drawing.Size(729, 468);
			this.MiddleBackPanel.TabIndex = 3;
			// 
			// splitContainer1
			// 
			this.splitContainer1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 24);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.AutoScroll = true;
			this.splitContainer1.Panel1.Controls.Add(this.PropertiesPanel);
			this.splitContainer1.Panel1.Padding = new System.Windows.Forms.Padding(3, 5, 3, 3);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.Info;
			this.splitContainer1.Panel2.Controls.Add(this.DescriptionLabel);
			this.splitContainer1.Panel2.Controls.Add(this.borderLabel3);
			this.splitContainer1.Size = new System.Drawing.Size(729, 444);
			this.splitContainer1.SplitterDistance = 350;
			this.splitContainer1.TabIndex = 3;
			// 
			// PropertiesPanel
			// 
			this.PropertiesPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.PropertiesPanel.Location = new System.Drawing.Point(3, 5);
			this.PropertiesPanel.Name = "PropertiesPanel";
			this.PropertiesPanel.Size = new System.Drawing.Size(721, 20);
			this.PropertiesPanel.TabIndex = 0;
			// 
			// DescriptionLabel
			// 
			this.DescriptionLabel.BackColor = System.Drawing.SystemColors.Info;
			this.DescriptionLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.DescriptionLabel.Location = new System.Drawing.Point(0, 23);
			this.DescriptionLabel.Name = "DescriptionLabel";
			this.DescriptionLabel.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
			this.DescriptionLabel.Size = new System.Drawing.Size(725, 63);
			this.DescriptionLabel.TabIndex = 0;
			// 
			// borderLabel3
			// 
			this.borderLabel3.Dock = System.Windows.Forms.DockStyle.Top;
			this.borderLabel3.Location = new System.Drawing.Point(0, 0);
			this.borderLabel3.Name = "borderLabel3";
			this.borderLabel3.Size = new System.Drawing.Size(725, 23);
			this.borderLabel3.TabIndex = 1;
			this.borderLabel3.Text = "Property Description:";
			this.borderLabel3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.borderLabel3.UseCompatibleTextRendering = true;
			// 
			// PropertiesTopPanel
			// 
			this.PropertiesTopPanel.Controls.Add(this.borderLabel2);
			this.PropertiesTopPanel.Controls.Add(this.borderLabel1);
			this.PropertiesTopPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.PropertiesTopPanel.Location = new System.Drawing.Point(0, 0);
			this.PropertiesTopPanel.Name = "PropertiesTopPanel";
			this.PropertiesTopPanel.Size = new System.Drawing.Size(729, 24);
			this.PropertiesTopPanel.TabIndex = 2;
			// 
			// borderLabel2
			// 
			this.borderLabel2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.borderLabel2.Location = new System.Drawing.Point(230, 2);
			this.borderLabel2.Name = "borderLabel2";
			this.borderLabel2.Size = new System.Drawing.Size(498, 24);
			this.borderLabel2.TabIndex = 1;
			this.borderLabel2.Text = "Property Value";
			this.borderLabel2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.borderLabel2.UseCompatibleTextRendering = true;
			// 
			// borderLabel1
			// 
			this.borderLabel1.Location = new System.Drawing.Point(0, 2);
			this.borderLabel1.Name = "borderLabel1";
			this.borderLabel1.Size = new System.Drawing.Size(230, 24);
			this.borderLabel1.TabIndex = 0;
			this.borderLabel1.Text = "Property Name";
			this.borderLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.borderLabel1.UseCompatibleTextRendering = true;
			// 
			// AutoInstallEditor
			// 
			this.AcceptButton = this.MyOKButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(745, 538);
			this.Controls.Add(this.MiddleBackPanel);
			this.Controls.Add(this.BottomBackPanel);
			this.Controls.Add(this.TopBackPanel);
			this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Name = "AutoInstallEditor";
			this.Padding = new System.Windows.Forms.Padding(8, 8, 8, 6);
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Automated Setup Properties Editor";
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.AutoInstallEditor_HelpRequested);
			this.TopBackPanel.ResumeLayout(false);
			this.BottomBackPanel.ResumeLayout(false);
			this.MiddleBackPanel.ResumeLayout(false);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.ResumeLayout(false);
			this.PropertiesTopPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Panel TopBackPanel;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Panel BottomBackPanel;
		private System.Windows.Forms.Button MyOKButton;
		private System.Windows.Forms.Button MyCancelButton;
		private System.Windows.Forms.Panel MiddleBackPanel;
		private System.Windows.Forms.Label DescriptionLabel;
		private System.Windows.Forms.Panel PropertiesPanel;
		private System.Windows.Forms.Panel PropertiesTopPanel;
		private BorderLabel borderLabel2;
		private BorderLabel borderLabel1;
		private BorderLabel borderLabel3;
		private System.Windows.Forms.Button LoadFileButton;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.LinkLabel HelpLinkLabel;
	}
}
