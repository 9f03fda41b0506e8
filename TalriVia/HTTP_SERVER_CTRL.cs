/*
 * A settings panel that shows and edits an HTTP_SERVER_CONFIG. set_ui copies the config into text
 * boxes, check boxes and a log-level list. get_ui parses the edited values back into the config,
 * and the Pick button opens a folder browser for the temp path. The layout is built in
 * InitializeComponent, and set_ui must run before get_ui so that the log-level list has items and
 * a selection.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace TalriVia
{
	public class HTTP_SERVER_CTRL : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox receive_timeout_msecs_text_box;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox log_level_combo_box;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox port_number_text_box;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.CheckBox keep_temp_files_check_box;
		private System.Windows.Forms.CheckBox no_user_lookup_check_box;
		private System.Windows.Forms.CheckBox ns6_user_lookup_check_box;
		private System.Windows.Forms.TextBox server_name_text_box;
		private System.Windows.Forms.TextBox temp_path_text_box;
		private System.Windows.Forms.TextBox max_thread_count_text_box;
		private System.Windows.Forms.Button pick_temp_path_button;
	
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public HTTP_SERVER_CTRL()
		{
			// This call is required by the Windows.Forms Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label3 = new System.Windows.Forms.Label();
			this.receive_timeout_msecs_text_box = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.log_level_combo_box = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.port_number_text_box = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.keep_temp_files_check_box = new System.Windows.Forms.CheckBox();
			this.no_user_lookup_check_box = new System.Windows.Forms.CheckBox();
			this.ns6_user_lookup_check_box = new System.Windows.Forms.CheckBox();
			this.server_name_text_box = new System.Windows.Forms.TextBox();
			this.temp_path_text_box = new System.Windows.Forms.TextBox();
			this.max_thread_count_text_box = new System.Windows.Forms.TextBox();
			this.pick_temp_path_button = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label3
			// 
			this.label3.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.label3.Location = new System.Drawing.Point(144, 35);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(152, 23);
			this.label3.TabIndex = 7;
			this.label3.Text = "Receive timeout msecs:";
			this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// receive_timeout_msecs_text_box
			// 
			this.receive_timeout_msecs_text_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.receive_timeout_msecs_text_box.Location = new System.Drawing.Point(304, 36);
			this.receive_timeout_msecs_text_box.Name = "receive_timeout_msecs_text_box";
			this.receive_timeout_msecs_text_box.Size = new System.Drawing.Size(48, 22);
			this.receive_timeout_msecs_text_box.TabIndex = 8;
			this.receive_timeout_msecs_text_box.Text = "60000";
			// 
			// label2
			// 
			this.label2.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.label2.Location = new System.Drawing.Point(336, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 23);
			this.label2.TabIndex = 10;
			this.label2.Text = "Log Level:";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// log_level_combo_box
			// 
			this.log_level_combo_box.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.log_level_combo_box.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.log_level_combo_box.ItemHeight = 16;
			this.log_level_combo_box.Location = new System.Drawing.Point(416, 8);
			this.log_level_combo_box.Name = "log_level_combo_box";
			this.log_level_combo_box.Size = new System.Drawing.Size(120, 24);
			this.log_level_combo_box.TabIndex = 9;
			// 
			// label1
			// 
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.label1.Location = new System.Drawing.Point(8, 35);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(88, 23);
			this.label1.TabIndex = 6;
			this.label1.Text = "Port number:";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// port_number_text_box
			// 
			this.port_number_text_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.port_number_text_box.Location = new System.Drawing.Point(100, 36);
			this.port_number_text_box.Name = "port_number_text_box";
			this.port_number_text_box.Size = new System.Drawing.Size(40, 22);
			this.port_number_text_box.TabIndex = 5;
			this.port_number_text_box.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 8);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(88, 23);
			this.label4.TabIndex = 11;
			this.label4.Text = "Server name:";
			this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(16, 62);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(72, 23);
			this.label5.TabIndex = 12;
			this.label5.Text = "Temp path:";
			this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// label6
			// 
			this.label6.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.label6.Location = new System.Drawing.Point(360, 35);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(112, 23);
			this.label6.TabIndex = 13;
			this.label6.Text = "Max thread count:";
			this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// keep_temp_files_check_box
			// 
			this.keep_temp_files_check_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.keep_temp_files_check_box.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.keep_temp_files_check_box.Location = new System.Drawing.Point(8, 89);
			this.keep_temp_files_check_box.Name = "keep_temp_files_check_box";
			this.keep_temp_files_check_box.Size = new System.Drawing.Size(120, 24);
			this.keep_temp_files_check_box.TabIndex = 15;
			this.keep_temp_files_check_box.Text = "Keep temp files:";
			this.keep_temp_files_check_box.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// no_user_lookup_check_box
			// 
			this.no_user_lookup_check_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.no_user_lookup_check_box.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.no_user_lookup_check_box.Location = new System.Drawing.Point(200, 89);
			this.no_user_lookup_check_box.Name = "no_user_lookup_check_box";
			this.no_user_lookup_check_box.Size = new System.Drawing.Size(120, 24);
			this.no_user_lookup_check_box.TabIndex = 16;
			this.no_user_lookup_check_box.Text = "No user lookup:";
			this.no_user_lookup_check_box.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// ns6_user_lookup_check_box
			// 
			this.ns6_user_lookup_check_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.ns6_user_lookup_check_box.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.ns6_user_lookup_check_box.Location = new System.Drawing.Point(400, 89);
			this.ns6_user_lookup_check_box.Name = "ns6_user_lookup_check_box";
			this.ns6_user_lookup_check_box.Size = new System.Drawing.Size(128, 24);
			this.ns6_user_lookup_check_box.TabIndex = 17;
			this.ns6_user_lookup_check_box.Text = "NS6 user lookup:";
			this.ns6_user_lookup_check_box.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// server_name_text_box
			// 
			this.server_name_text_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.server_name_text_box.Location = new System.Drawing.Point(96, 9);
			this.server_name_text_box.Name = "server_name_text_box";
			this.server_name_text_box.Size = new System.Drawing.Size(232, 22);
			this.server_name_text_box.TabIndex = 18;
			this.server_name_text_box.Text = "";
			// 
			// temp_path_text_box
			// 
			this.temp_path_text_box.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.temp_path_text_box.Location = new System.Drawing.Point(96, 63);
			this.temp_path_text_box.Name = "temp_path_text_box";
			this.temp_path_text_box.Size = new System.Drawing.Size(352, 22);
			this.temp_path_text_box.TabIndex = 19;
			this.temp_path_text_box.Text = "";
			// 
			// max_thread_count_text_box
			// 
			this.max_thread_count_text_box.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.max_thread_count_text_box.Location = new System.Drawing.Point(472, 36);
			this.max_thread_count_text_box.Name = "max_thread_count_text_box";
			this.max_thread_count_text_box.Size = new System.Drawing.Size(56, 22);
			this.max_thread_count_text_box.TabIndex = 20;
			this.max_thread_count_text_box.Text = "";
			// 
			// pick_temp_path_button
			// 
			this.pick_temp_path_button.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
			this.pick_temp_path_button.Location = new System.Drawing.Point(456, 62);
			this.pick_temp_path_button.Name = "pick_temp_path_button";
			this.pick_temp_path_button.TabIndex = 21;
			this.pick_temp_path_button.Text = "Pick";
			this.pick_temp_path_button.Click += new System.EventHandler(this.pick_temp_path_button_Click);
			// 
			// HTTP_SERVER_CTRL
			//
			this.Controls.Add(this.pick_temp_path_button);
			this.Controls.Add(this.max_thread_count_text_box);
			this.Controls.Add(this.temp_path_text_box);
			this.Controls.Add(this.server_name_text_box);
			this.Controls.Add(this.ns6_user_lookup_check_box);
			this.Controls.Add(this.no_user_lookup_check_box);
			this.Controls.Add(this.keep_temp_files_check_box);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.log_level_combo_box);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.receive_timeout_msecs_text_box);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.port_number_text_box);
			this.Name = "HTTP_SERVER_CTRL";
			this.Size = new System.Drawing.Size(544, 128);
			this.ResumeLayout(false);

		}
		#endregion

		public void set_ui(HTTP_SERVER_CONFIG config)
		{
			receive_timeout_msecs_text_box.Text = config.receive_timeout_msecs.ToString();
			port_number_text_box.Text = config.server_port.ToString();
			keep_temp_files_check_box.Checked = config.keep_temp_files;
			no_user_lookup_check_box.Checked = config.no_user_lookup;
			ns6_user_lookup_check_box.Checked = config.ns6_user_lookup;
			server_name_text_box.Text = config.server_name;
			temp_path_text_box.Text = config.temp_path;
			max_thread_count_text_box.Text = config.max_thread_count.ToString();

			// The list is rebuilt from every FB_WEB_LOG_LEVEL name on each call, so repeated calls
			// add no duplicates. The config's level is matched by name, and index 0 is selected if
			// no name matches.
			log_level_combo_box.Items.Clear();
			string log_str = null;
			foreach (string log_level_str in Enum.GetNames(typeof(FB_WEB_LOG_LEVEL)))
			{
				log_level_combo_box.Items.Add(log_level_str);
				if (log_level_str == config.log_level.ToString())
				{ log_str = log_level_str; }
			}
			if (log_str == null)
			{ log_level_combo_box.SelectedIndex = 0; }
			else
			{ log_level_combo_box.SelectedItem = log_str; }

		}

		/// <summary>
		/// Int32.Parse throws on empty or non-numeric text, such as a blank port box, and fields
		/// assigned before the throw stay changed in the config. Enum.Parse throws if no log level
		/// is selected.
		/// </summary>
		public void get_ui(HTTP_SERVER_CONFIG config)
		{
			config.receive_timeout_msecs = Int32.Parse(receive_timeout_msecs_text_box.Text);
			config.server_port = Int32.Parse(port_number_text_box.Text);
			config.keep_temp_files = keep_temp_files_check_box.Checked;
			config.no_user_lookup = no_user_lookup_check_box.Checked;
			config.ns6_user_lookup = ns6_user_lookup_check_box.Checked;
			config.server_name = server_name_text_box.Text;
			config.temp_path = temp_path_text_box.Text;
			config.max_thread_count = Int32.Parse(max_thread_count_text_box.Text);
			config.log_level = (FB_WEB_LOG_LEVEL)Enum.Parse(typeof(FB_WEB_LOG_LEVEL), (string)log_level_combo_box.SelectedItem);
		}

		private void pick_temp_path_button_Click(object sender, System.EventArgs e)
		{
			System.Windows.Forms.FolderBrowserDialog fbd = new FolderBrowserDialog();
			fbd.Description = "Pick temp file folder";
			// Seeding the dialog with the current text opens it at the existing folder; Cancel
			// leaves the text box unchanged.
			fbd.SelectedPath = temp_path_text_box.Text;
			if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				temp_path_text_box.Text = fbd.SelectedPath;
			}

		}
	}
}
