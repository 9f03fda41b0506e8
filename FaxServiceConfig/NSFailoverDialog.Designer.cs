namespace TalriVia
{
    partial class NSFailoverDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.ServerMoveDownButton = new System.Windows.Forms.Button();
            this.ServerMoveUpButton = new System.Windows.Forms.Button();
            this.RemoveButton = new System.Windows.Forms.Button();
            this.ModifyButton = new System.Windows.Forms.Button();
            this.AddButton = new System.Windows.Forms.Button();
            this.ServerListView = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.MyOKButton = new System.Windows.Forms.Button();
            this.MyCancelButton = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.ServerMoveDownButton);
            this.groupBox1.Controls.Add(this.ServerMoveUpButton);
            this.groupBox1.Controls.Add(this.RemoveButton);
            this.groupBox1.Controls.Add(this.ModifyButton);
            this.groupBox1.Controls.Add(this.AddButton);
            this.groupBox1.Controls.Add(this.ServerListView);
            this.groupBox1.Location = new System.Drawing.Point(12, 13);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(740, 200);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Primary and Failover Fax Servers";
            // 
            // ServerMoveDownButton
            // 
            this.ServerMoveDownButton.Enabled = false;
            this.ServerMoveDownButton.Image = global::TalriVia.Properties.Resources.DownArrow;
            this.ServerMoveDownButton.Location = new System.Drawing.Point(697, 61);
            this.ServerMoveDownButton.Name = "ServerMoveDownButton";
            this.ServerMoveDownButton.Size = new System.Drawing.Size(30, 24);
            this.ServerMoveDownButton.TabIndex = 6;
            this.ServerMoveDownButton.UseCompatibleTextRendering = true;
            this.ServerMoveDownButton.UseVisualStyleBackColor = true;
            this.ServerMoveDownButton.Visible = false;
            this.ServerMoveDownButton.Click += common_Server_move_Button_Click;
            // 
            // ServerMoveUpButton
            // 
            this.ServerMoveUpButton.Enabled = false;
            this.ServerMoveUpButton.Image = global::TalriVia.Properties.Resources.UpArrow;
            this.ServerMoveUpButton.Location = new System.Drawing.Point(697, 30);
            this.ServerMoveUpButton.Name = "ServerMoveUpButton";
            this.ServerMoveUpButton.Size = new System.Drawing.Size(30, 24);
            this.ServerMoveUpButton.TabIndex = 5;
            this.ServerMoveUpButton.UseCompatibleTextRendering = true;
            this.ServerMoveUpButton.UseVisualStyleBackColor = true;
            this.ServerMoveUpButton.Visible = false;
            this.ServerMoveUpButton.Click += common_Server_move_Button_Click;
            // 
            // RemoveButton
            // 
            this.RemoveButton.Enabled = false;
            this.RemoveButton.Location = new System.Drawing.Point(255, 165);
            this.RemoveButton.Name = "RemoveButton";
            this.RemoveButton.Size = new System.Drawing.Size(110, 24);
            this.RemoveButton.TabIndex = 4;
            this.RemoveButton.Text = "&Remove...";
            this.RemoveButton.UseCompatibleTextRendering = true;
            this.RemoveButton.UseVisualStyleBackColor = true;
            this.RemoveButton.Click += RemoveButton_Click;
            // 
            // ModifyButton
            // 
            this.ModifyButton.Enabled = false;
            this.ModifyButton.Location = new System.Drawing.Point(135, 165);
            this.ModifyButton.Name = "ModifyButton";
            this.ModifyButton.Size = new System.Drawing.Size(110, 24);
            this.ModifyButton.TabIndex = 3;
            this.ModifyButton.Text = "&Modify...";
            this.ModifyButton.UseCompatibleTextRendering = true;
            this.ModifyButton.UseVisualStyleBackColor = true;
            this.ModifyButton.Click += ModifyButton_Click;
            // 
            // AddButton
            // 
            this.AddButton.Location = new System.Drawing.Point(15, 165);
            this.AddButton.Name = "AddButton";
            this.AddButton.Size = new System.Drawing.Size(110, 24);
            this.AddButton.TabIndex = 2;
            this.AddButton.Text = "&Add...";
            this.AddButton.UseCompatibleTextRendering = true;
            this.AddButton.UseVisualStyleBackColor = true;
            this.AddButton.Click += AddButton_Click;
            // 
            // ServerListView
            // 
            this.ServerListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.ServerListView.FullRowSelect = true;
            this.ServerListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ServerListView.HideSelection = false;
            this.ServerListView.Location = new System.Drawing.Point(15, 30);
            this.ServerListView.MultiSelect = false;
            this.ServerListView.Name = "ServerListView";
            this.ServerListView.Size = new System.Drawing.Size(672, 127);
            this.ServerListView.TabIndex = 0;
            this.ServerListView.UseCompatibleStateImageBehavior = false;
            this.ServerListView.View = System.Windows.Forms.View.Details;
            this.ServerListView.SelectedIndexChanged += listView1_SelectedIndexChanged;
            this.ServerListView.MouseDoubleClick += listView1_MouseDoubleClick;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Fax Server";
            this.columnHeader1.Width = 330;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Fax Domain";
            this.columnHeader2.Width = 300;
            // 
            // MyOKButton
            // 
            this.MyOKButton.Location = new System.Drawing.Point(277, 225);
            this.MyOKButton.Name = "MyOKButton";
            this.MyOKButton.Size = new System.Drawing.Size(90, 25);
            this.MyOKButton.TabIndex = 1;
            this.MyOKButton.Text = "OK";
            this.MyOKButton.UseCompatibleTextRendering = true;
            this.MyOKButton.UseVisualStyleBackColor = true;
            this.MyOKButton.Click += MyOKButton_Click;
            // 
            // MyCancelButton
            // 
            this.MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.MyCancelButton.Location = new System.Drawing.Point(398, 225);
            this.MyCancelButton.Name = "MyCancelButton";
            this.MyCancelButton.Size = new System.Drawing.Size(90, 25);
            this.MyCancelButton.TabIndex = 2;
            this.MyCancelButton.Text = "Cancel";
            this.MyCancelButton.UseCompatibleTextRendering = true;
            this.MyCancelButton.UseVisualStyleBackColor = true;
            this.MyCancelButton.Click += MyCancelButton_Click;
            // 
            // NSFailoverDialog
            // 
            this.AcceptButton = this.MyOKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.MyCancelButton;
            this.ClientSize = new System.Drawing.Size(765, 265);
            this.Controls.Add(this.MyCancelButton);
            this.Controls.Add(this.MyOKButton);
            this.Controls.Add(this.groupBox1);
            this.Font = new System.Drawing.Font("Arial", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NSFailoverDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Fax Servers";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button MyOKButton;
        private System.Windows.Forms.Button MyCancelButton;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.Button ModifyButton;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.ListView ServerListView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button ServerMoveDownButton;
        private System.Windows.Forms.Button ServerMoveUpButton;
    }
}
