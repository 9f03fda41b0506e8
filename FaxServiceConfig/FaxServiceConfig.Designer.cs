namespace TalriVia
{
    partial class FaxServiceConfig
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FaxServiceConfig));
            this.LogImageList = new System.Windows.Forms.ImageList(this.components);
            this.LogBackPanel = new System.Windows.Forms.Panel();
            this.LogListView = new ScrollDetectListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.LogToolStrip = new MyToolStrip();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.AutoscrollButton = new System.Windows.Forms.ToolStripButton();
            this.ListDirectionButton = new System.Windows.Forms.ToolStripButton();
            this.LogUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.WindowsFaxServiceLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.MSFaxPlugInServicePromptLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.MSFaxPlugInServiceLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.ShowErrorLinkLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PropertiesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.logLevelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BriefMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.DebugMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exploreLogFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.TestFaxConnectionMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.DiagnosticsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.TopTitlePanel = new FillPanel();
            this.BannerPictureBox = new System.Windows.Forms.PictureBox();
            this.NormalTopLabel = new System.Windows.Forms.Label();
            this.BoldTopLabel = new System.Windows.Forms.Label();
            this.LogBackPanel.SuspendLayout();
            this.LogToolStrip.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.TopTitlePanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BannerPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // LogImageList
            // 
            this.LogImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("LogImageList.ImageStream")));
            this.LogImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.LogImageList.Images.SetKeyName(0, "LogMsg.gif");
            this.LogImageList.Images.SetKeyName(1, "check.gif");
            this.LogImageList.Images.SetKeyName(2, "excl_red.gif");
            this.LogImageList.Images.SetKeyName(3, "AutoscrollOn.gif");
            this.LogImageList.Images.SetKeyName(4, "AutoscrollOff.gif");
            // 
            // LogBackPanel
            // 
            this.LogBackPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.LogBackPanel.Controls.Add(this.LogListView);
            this.LogBackPanel.Controls.Add(this.LogToolStrip);
            this.LogBackPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LogBackPanel.Location = new System.Drawing.Point(0, 91);
            this.LogBackPanel.Name = "LogBackPanel";
            this.LogBackPanel.Size = new System.Drawing.Size(686, 361);
            this.LogBackPanel.TabIndex = 7;
            // 
            // LogListView
            // 
            this.LogListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.LogListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.LogListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LogListView.FullRowSelect = true;
            this.LogListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.LogListView.Location = new System.Drawing.Point(0, 25);
            this.LogListView.Name = "LogListView";
            this.LogListView.Size = new System.Drawing.Size(682, 332);
            this.LogListView.SmallImageList = this.LogImageList;
            this.LogListView.TabIndex = 0;
            this.LogListView.UseCompatibleStateImageBehavior = false;
            this.LogListView.View = System.Windows.Forms.View.Details;
            this.LogListView.DoubleClick += new System.EventHandler(this.LogListView_DoubleClick);
            this.LogListView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.LogListView_KeyDown);
            this.LogListView.KeyUp += new System.Windows.Forms.KeyEventHandler(this.LogListView_KeyUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Time";
            this.columnHeader1.Width = 181;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Activity";
            this.columnHeader2.Width = 468;
            // 
            // LogToolStrip
            // 
            this.LogToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.LogToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.AutoscrollButton,
            this.ListDirectionButton});
            this.LogToolStrip.Location = new System.Drawing.Point(0, 0);
            this.LogToolStrip.Name = "LogToolStrip";
            this.LogToolStrip.Padding = new System.Windows.Forms.Padding(4, 0, 1, 0);
            this.LogToolStrip.Size = new System.Drawing.Size(682, 25);
            this.LogToolStrip.TabIndex = 1;
            this.LogToolStrip.Text = "LogToolStrip";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(127, 22);
            this.toolStripLabel1.Text = "Recent Fax Activity";
            // 
            // AutoscrollButton
            // 
            this.AutoscrollButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.AutoscrollButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.AutoscrollButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.AutoscrollButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.AutoscrollButton.Name = "AutoscrollButton";
            this.AutoscrollButton.Size = new System.Drawing.Size(23, 22);
            this.AutoscrollButton.Text = "x";
            this.AutoscrollButton.ToolTipText = "Auto-scroll";
            this.AutoscrollButton.Click += new System.EventHandler(this.AutoscrollButton_Click);
            // 
            // ListDirectionButton
            // 
            this.ListDirectionButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.ListDirectionButton.AutoToolTip = false;
            this.ListDirectionButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ListDirectionButton.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            this.ListDirectionButton.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.ListDirectionButton.Name = "ListDirectionButton";
            this.ListDirectionButton.Overflow = System.Windows.Forms.ToolStripItemOverflow.Never;
            this.ListDirectionButton.Size = new System.Drawing.Size(23, 22);
            this.ListDirectionButton.Text = "x";
            this.ListDirectionButton.ToolTipText = "List direction";
            this.ListDirectionButton.Click += new System.EventHandler(this.ListDirectionButton_Click);
            // 
            // LogUpdateTimer
            // 
            this.LogUpdateTimer.Interval = 3000;
            this.LogUpdateTimer.Tick += new System.EventHandler(this.LogUpdateTimer_Tick);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.WindowsFaxServiceLabel,
            this.MSFaxPlugInServicePromptLabel,
            this.MSFaxPlugInServiceLabel,
            this.ShowErrorLinkLabel});
            this.statusStrip1.Location = new System.Drawing.Point(0, 452);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(686, 26);
            this.statusStrip1.TabIndex = 13;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(154, 21);
            this.toolStripStatusLabel1.Text = "Windows Fax Service:";
            // 
            // WindowsFaxServiceLabel
            // 
            this.WindowsFaxServiceLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.WindowsFaxServiceLabel.BorderStyle = System.Windows.Forms.Border3DStyle.Sunken;
            this.WindowsFaxServiceLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.WindowsFaxServiceLabel.Name = "WindowsFaxServiceLabel";
            this.WindowsFaxServiceLabel.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.WindowsFaxServiceLabel.Size = new System.Drawing.Size(27, 21);
            this.WindowsFaxServiceLabel.Text = "x";
            // 
            // MSFaxPlugInServicePromptLabel
            // 
            this.MSFaxPlugInServicePromptLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MSFaxPlugInServicePromptLabel.Name = "MSFaxPlugInServicePromptLabel";
            this.MSFaxPlugInServicePromptLabel.Padding = new System.Windows.Forms.Padding(4, 0, 0, 0);
            this.MSFaxPlugInServicePromptLabel.Size = new System.Drawing.Size(110, 21);
            this.MSFaxPlugInServicePromptLabel.Text = "Plug-In Service";
            // 
            // MSFaxPlugInServiceLabel
            // 
            this.MSFaxPlugInServiceLabel.BorderSides = System.Windows.Forms.ToolStripStatusLabelBorderSides.All;
            this.MSFaxPlugInServiceLabel.BorderStyle = System.Windows.Forms.Border3DStyle.Sunken;
            this.MSFaxPlugInServiceLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MSFaxPlugInServiceLabel.Name = "MSFaxPlugInServiceLabel";
            this.MSFaxPlugInServiceLabel.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.MSFaxPlugInServiceLabel.Size = new System.Drawing.Size(27, 21);
            this.MSFaxPlugInServiceLabel.Text = "x";
            // 
            // ShowErrorLinkLabel
            // 
            this.ShowErrorLinkLabel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.ShowErrorLinkLabel.IsLink = true;
            this.ShowErrorLinkLabel.Name = "ShowErrorLinkLabel";
            this.ShowErrorLinkLabel.Padding = new System.Windows.Forms.Padding(4, 0, 0, 0);
            this.ShowErrorLinkLabel.Size = new System.Drawing.Size(84, 21);
            this.ShowErrorLinkLabel.Text = "Show error";
            this.ShowErrorLinkLabel.Visible = false;
            this.ShowErrorLinkLabel.Click += new System.EventHandler(this.ShowErrorLinkLabel_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(686, 25);
            this.menuStrip1.TabIndex = 19;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.PropertiesMenuItem,
            this.toolStripMenuItem1,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(43, 21);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // PropertiesMenuItem
            // 
            this.PropertiesMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.PropertiesMenuItem.Image = global::TalriVia.Properties.Resources.VistaShield;
            this.PropertiesMenuItem.Name = "PropertiesMenuItem";
            this.PropertiesMenuItem.Size = new System.Drawing.Size(163, 26);
            this.PropertiesMenuItem.Text = "Properties....";
            this.PropertiesMenuItem.Click += new System.EventHandler(this.PropertiesButton_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(160, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(163, 26);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.MyCloseButton_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.logLevelToolStripMenuItem,
            this.exploreLogFolderToolStripMenuItem,
            this.toolStripMenuItem2,
            this.TestFaxConnectionMenuItem,
            this.DiagnosticsMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(54, 21);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // logLevelToolStripMenuItem
            // 
            this.logLevelToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.BriefMenuItem,
            this.DebugMenuItem});
            this.logLevelToolStripMenuItem.Name = "logLevelToolStripMenuItem";
            this.logLevelToolStripMenuItem.Size = new System.Drawing.Size(235, 26);
            this.logLevelToolStripMenuItem.Text = "Log Level";
            // 
            // BriefMenuItem
            // 
            this.BriefMenuItem.Checked = true;
            this.BriefMenuItem.CheckOnClick = true;
            this.BriefMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.BriefMenuItem.Name = "BriefMenuItem";
            this.BriefMenuItem.Size = new System.Drawing.Size(119, 26);
            this.BriefMenuItem.Text = "Brief";
            this.BriefMenuItem.Click += new System.EventHandler(this.common_log_level_MenuItem_Click);
            // 
            // DebugMenuItem
            // 
            this.DebugMenuItem.CheckOnClick = true;
            this.DebugMenuItem.Name = "DebugMenuItem";
            this.DebugMenuItem.Size = new System.Drawing.Size(119, 26);
            this.DebugMenuItem.Text = "Debug";
            this.DebugMenuItem.Click += new System.EventHandler(this.common_log_level_MenuItem_Click);
            // 
            // exploreLogFolderToolStripMenuItem
            // 
            this.exploreLogFolderToolStripMenuItem.Name = "exploreLogFolderToolStripMenuItem";
            this.exploreLogFolderToolStripMenuItem.Size = new System.Drawing.Size(235, 26);
            this.exploreLogFolderToolStripMenuItem.Text = "Explore Log Folder";
            this.exploreLogFolderToolStripMenuItem.Click += new System.EventHandler(this.ExploreLogMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Size = new System.Drawing.Size(232, 6);
            // 
            // TestFaxConnectionMenuItem
            // 
            this.TestFaxConnectionMenuItem.Name = "TestFaxConnectionMenuItem";
            this.TestFaxConnectionMenuItem.Size = new System.Drawing.Size(235, 26);
            this.TestFaxConnectionMenuItem.Text = "VoIP Fax Support Test...";
            this.TestFaxConnectionMenuItem.Click += new System.EventHandler(this.TestFaxConnectionMenuItem_Click);
            // 
            // DiagnosticsMenuItem
            // 
            this.DiagnosticsMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.DiagnosticsMenuItem.Image = global::TalriVia.Properties.Resources.VistaShield;
            this.DiagnosticsMenuItem.Name = "DiagnosticsMenuItem";
            this.DiagnosticsMenuItem.Size = new System.Drawing.Size(235, 26);
            this.DiagnosticsMenuItem.Text = "Inspection Wizard...";
            this.DiagnosticsMenuItem.Click += new System.EventHandler(this.DiagnosticsMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(57, 21);
            this.aboutToolStripMenuItem.Text = "About";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.AboutButton_Click);
            // 
            // TopTitlePanel
            // 
            this.TopTitlePanel.Controls.Add(this.BannerPictureBox);
            this.TopTitlePanel.Controls.Add(this.NormalTopLabel);
            this.TopTitlePanel.Controls.Add(this.BoldTopLabel);
            this.TopTitlePanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopTitlePanel.Location = new System.Drawing.Point(0, 25);
            this.TopTitlePanel.Name = "TopTitlePanel";
            this.TopTitlePanel.Size = new System.Drawing.Size(686, 66);
            this.TopTitlePanel.TabIndex = 20;
            this.TopTitlePanel.Resize += new System.EventHandler(this.TopTitlePanel_Resize);
            // 
            // BannerPictureBox
            // 
            this.BannerPictureBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.BannerPictureBox.BackColor = System.Drawing.Color.Transparent;
            this.BannerPictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.BannerPictureBox.Location = new System.Drawing.Point(643, 7);
            this.BannerPictureBox.Name = "BannerPictureBox";
            this.BannerPictureBox.Size = new System.Drawing.Size(25, 50);
            this.BannerPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.BannerPictureBox.TabIndex = 2;
            this.BannerPictureBox.TabStop = false;
            this.BannerPictureBox.Click += new System.EventHandler(this.BannerPictureBox_Click);
            // 
            // NormalTopLabel
            // 
            this.NormalTopLabel.AutoSize = true;
            this.NormalTopLabel.BackColor = System.Drawing.Color.Transparent;
            this.NormalTopLabel.Font = new System.Drawing.Font("Arial", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NormalTopLabel.Location = new System.Drawing.Point(38, 36);
            this.NormalTopLabel.Name = "NormalTopLabel";
            this.NormalTopLabel.Size = new System.Drawing.Size(66, 16);
            this.NormalTopLabel.TabIndex = 1;
            this.NormalTopLabel.Text = "One liner";
            // 
            // BoldTopLabel
            // 
            this.BoldTopLabel.AutoSize = true;
            this.BoldTopLabel.BackColor = System.Drawing.Color.Transparent;
            this.BoldTopLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.BoldTopLabel.Location = new System.Drawing.Point(19, 11);
            this.BoldTopLabel.Name = "BoldTopLabel";
            this.BoldTopLabel.Size = new System.Drawing.Size(116, 18);
            this.BoldTopLabel.TabIndex = 0;
            this.BoldTopLabel.Text = "Product Name";
            // 
            // FaxServiceConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(686, 478);
            this.Controls.Add(this.LogBackPanel);
            this.Controls.Add(this.TopTitlePanel);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "FaxServiceConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.FaxServiceConfig_Shown);
            this.LogBackPanel.ResumeLayout(false);
            this.LogBackPanel.PerformLayout();
            this.LogToolStrip.ResumeLayout(false);
            this.LogToolStrip.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.TopTitlePanel.ResumeLayout(false);
            this.TopTitlePanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.BannerPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private ScrollDetectListView LogListView;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Panel LogBackPanel;
        private System.Windows.Forms.ImageList LogImageList;
        private System.Windows.Forms.Timer LogUpdateTimer;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel WindowsFaxServiceLabel;
        private System.Windows.Forms.ToolStripStatusLabel MSFaxPlugInServicePromptLabel;
        private System.Windows.Forms.ToolStripStatusLabel MSFaxPlugInServiceLabel;
        private System.Windows.Forms.ToolStripStatusLabel ShowErrorLinkLabel;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem PropertiesMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem logLevelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem BriefMenuItem;
        private System.Windows.Forms.ToolStripMenuItem DebugMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
        private System.Windows.Forms.ToolStripMenuItem DiagnosticsMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem exploreLogFolderToolStripMenuItem;
        private MyToolStrip LogToolStrip;
        private System.Windows.Forms.ToolStripLabel toolStripLabel1;
        private FillPanel TopTitlePanel;
        private System.Windows.Forms.Label NormalTopLabel;
        private System.Windows.Forms.PictureBox BannerPictureBox;
        private System.Windows.Forms.Label BoldTopLabel;
        private System.Windows.Forms.ToolStripButton ListDirectionButton;
        private System.Windows.Forms.ToolStripButton AutoscrollButton;
        private System.Windows.Forms.ToolStripMenuItem TestFaxConnectionMenuItem;
    }
}
