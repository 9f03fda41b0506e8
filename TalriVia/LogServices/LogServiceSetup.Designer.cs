namespace TalriVia.LogServices
{
    partial class LogServiceSetup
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogServiceSetup));
            this.BUTTON_CANCEL = new System.Windows.Forms.Button();
            this.BUTTON_OK = new System.Windows.Forms.Button();
            this.FOLDER_DIALOG = new System.Windows.Forms.FolderBrowserDialog();
            this.ERROR_PROVIDER = new System.Windows.Forms.ErrorProvider(this.components);
            this.TAB_SYSLOG_CAPTURE = new System.Windows.Forms.TabPage();
            this.LABEL_SYSLOG_LOGTO = new System.Windows.Forms.Label();
            this.SYSLOG_CAPTURE_LEVEL = new System.Windows.Forms.ComboBox();
            this.LABEL_SYSLOG_CAPTURE_LEVEL = new System.Windows.Forms.Label();
            this.LABEL_SYSLOG_CAPTURE_PORT = new System.Windows.Forms.Label();
            this.TAB_TRACE_CAPTURE = new System.Windows.Forms.TabPage();
            this.LABEL_TRACE_LOGTO = new System.Windows.Forms.Label();
            this.TAB_TCP_CAPTURE = new System.Windows.Forms.TabPage();
            this.LABEL_TCP_LOGTO = new System.Windows.Forms.Label();
            this.TCP_CAPTURE_LEVEL = new System.Windows.Forms.ComboBox();
            this.LABEL_TCP_CAPTURE_LEVEL = new System.Windows.Forms.Label();
            this.LABEL_TCP_CAPTURE_PORT = new System.Windows.Forms.Label();
            this.TAB_LOGGING = new System.Windows.Forms.TabPage();
            this.BUTTON_ADVANCED = new System.Windows.Forms.Button();
            this.LABEL_COMPRESS_LOG = new System.Windows.Forms.Label();
            this.DEFAULT_LOG_NAME = new System.Windows.Forms.ComboBox();
            this.LABEL_DEFAULT_LOG_NAME = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.LOG_TO_EVENT_LOG = new System.Windows.Forms.RadioButton();
            this.LABEL_LOG_PATH = new System.Windows.Forms.Label();
            this.LABEL_HOST_HTTP_PORT = new System.Windows.Forms.Label();
            this.BUTTON_BROWSE = new System.Windows.Forms.Button();
            this.LABEL_MAX_LOG_SIZE = new System.Windows.Forms.Label();
            this.LABEL_MAX_LOG_COUNT = new System.Windows.Forms.Label();
            this.TABCONTROL_SETUP = new System.Windows.Forms.TabControl();
            this.TAB_EVENTLOG_CAPTURE = new System.Windows.Forms.TabPage();
            this.LABEL_EVENTLOG_LOGFROM = new System.Windows.Forms.Label();
            this.LABEL_EVENTLOG_LOGTO = new System.Windows.Forms.Label();
            this.EVENTLOG_CAPTURE_LEVEL = new System.Windows.Forms.ComboBox();
            this.LABEL_EVENTLOG_CAPTURE_LEVEL = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.LOG_TO_FILE = new System.Windows.Forms.RadioButton();
            this.COMPRESS_LOG = new System.Windows.Forms.CheckBox();
            this.HOST_HTTP_PORT = new System.Windows.Forms.NumericUpDown();
            this.MAX_LOG_SIZE = new System.Windows.Forms.NumericUpDown();
            this.MAX_LOG_COUNT = new System.Windows.Forms.NumericUpDown();
            this.TXT_Password = new System.Windows.Forms.TextBox();
            this.LOG_PATH = new System.Windows.Forms.TextBox();
            this.TCP_LOGTO = new System.Windows.Forms.ComboBox();
            this.TCP_CAPTURE = new System.Windows.Forms.CheckBox();
            this.TCP_LOG_PORT = new System.Windows.Forms.NumericUpDown();
            this.TRACE_LOGTO = new System.Windows.Forms.ComboBox();
            this.TRACE_CAPTURE = new System.Windows.Forms.CheckBox();
            this.SYSLOG_LOGTO = new System.Windows.Forms.ComboBox();
            this.SYSLOG_CAPTURE = new System.Windows.Forms.CheckBox();
            this.SYSLOG_PORT = new System.Windows.Forms.NumericUpDown();
            this.EVENTLOG_LOGFROM = new System.Windows.Forms.ComboBox();
            this.EVENTLOG_LOGTO = new System.Windows.Forms.ComboBox();
            this.EVENTLOG_CAPTURE = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.ERROR_PROVIDER)).BeginInit();
            this.TAB_SYSLOG_CAPTURE.SuspendLayout();
            this.TAB_TRACE_CAPTURE.SuspendLayout();
            this.TAB_TCP_CAPTURE.SuspendLayout();
            this.TAB_LOGGING.SuspendLayout();
            this.TABCONTROL_SETUP.SuspendLayout();
            this.TAB_EVENTLOG_CAPTURE.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.HOST_HTTP_PORT)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MAX_LOG_SIZE)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.MAX_LOG_COUNT)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TCP_LOG_PORT)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.SYSLOG_PORT)).BeginInit();
            this.SuspendLayout();
            // 
            // BUTTON_CANCEL
            // 
            this.BUTTON_CANCEL.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.BUTTON_CANCEL.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.BUTTON_CANCEL.Location = new System.Drawing.Point(463, 327);
            this.BUTTON_CANCEL.Name = "BUTTON_CANCEL";
            this.BUTTON_CANCEL.Size = new System.Drawing.Size(75, 23);
            this.BUTTON_CANCEL.TabIndex = 11;
            this.BUTTON_CANCEL.Text = "Cancel";
            this.BUTTON_CANCEL.UseVisualStyleBackColor = true;
            this.BUTTON_CANCEL.Click += new System.EventHandler(this.BUTTON_CANCEL_Click);
            // 
            // BUTTON_OK
            // 
            this.BUTTON_OK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.BUTTON_OK.Location = new System.Drawing.Point(382, 327);
            this.BUTTON_OK.Name = "BUTTON_OK";
            this.BUTTON_OK.Size = new System.Drawing.Size(75, 23);
            this.BUTTON_OK.TabIndex = 10;
            this.BUTTON_OK.Text = "OK";
            this.BUTTON_OK.UseVisualStyleBackColor = true;
            this.BUTTON_OK.Click += new System.EventHandler(this.BUTTON_OK_Click);
            // 
            // ERROR_PROVIDER
            // 
            this.ERROR_PROVIDER.BlinkRate = 0;
            this.ERROR_PROVIDER.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.ERROR_PROVIDER.ContainerControl = this;
            // 
            // TAB_SYSLOG_CAPTURE
            // 
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.SYSLOG_LOGTO);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.LABEL_SYSLOG_LOGTO);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.SYSLOG_CAPTURE_LEVEL);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.LABEL_SYSLOG_CAPTURE_LEVEL);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.LABEL_SYSLOG_CAPTURE_PORT);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.SYSLOG_CAPTURE);
            this.TAB_SYSLOG_CAPTURE.Controls.Add(this.SYSLOG_PORT);
            this.TAB_SYSLOG_CAPTURE.Location = new System.Drawing.Point(4, 22);
            this.TAB_SYSLOG_CAPTURE.Name = "TAB_SYSLOG_CAPTURE";
            this.TAB_SYSLOG_CAPTURE.Size = new System.Drawing.Size(518, 275);
            this.TAB_SYSLOG_CAPTURE.TabIndex = 4;
            this.TAB_SYSLOG_CAPTURE.Text = "SysLog Capture";
            this.TAB_SYSLOG_CAPTURE.UseVisualStyleBackColor = true;
            // 
            // LABEL_SYSLOG_LOGTO
            // 
            this.LABEL_SYSLOG_LOGTO.AutoSize = true;
            this.LABEL_SYSLOG_LOGTO.Location = new System.Drawing.Point(55, 83);
            this.LABEL_SYSLOG_LOGTO.Name = "LABEL_SYSLOG_LOGTO";
            this.LABEL_SYSLOG_LOGTO.Size = new System.Drawing.Size(44, 13);
            this.LABEL_SYSLOG_LOGTO.TabIndex = 34;
            this.LABEL_SYSLOG_LOGTO.Text = "Log To:";
            // 
            // SYSLOG_CAPTURE_LEVEL
            // 
            this.SYSLOG_CAPTURE_LEVEL.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SYSLOG_CAPTURE_LEVEL.FormattingEnabled = true;
            this.SYSLOG_CAPTURE_LEVEL.Items.AddRange(new object[] {
            "Emergency",
            "Alert",
            "Critical",
            "Error",
            "Warning",
            "Notice",
            "Info",
            "Debug"});
            this.SYSLOG_CAPTURE_LEVEL.Location = new System.Drawing.Point(115, 110);
            this.SYSLOG_CAPTURE_LEVEL.Name = "SYSLOG_CAPTURE_LEVEL";
            this.SYSLOG_CAPTURE_LEVEL.Size = new System.Drawing.Size(96, 21);
            this.SYSLOG_CAPTURE_LEVEL.TabIndex = 22;
            // 
            // LABEL_SYSLOG_CAPTURE_LEVEL
            // 
            this.LABEL_SYSLOG_CAPTURE_LEVEL.AutoSize = true;
            this.LABEL_SYSLOG_CAPTURE_LEVEL.Location = new System.Drawing.Point(63, 113);
            this.LABEL_SYSLOG_CAPTURE_LEVEL.Name = "LABEL_SYSLOG_CAPTURE_LEVEL";
            this.LABEL_SYSLOG_CAPTURE_LEVEL.Size = new System.Drawing.Size(36, 13);
            this.LABEL_SYSLOG_CAPTURE_LEVEL.TabIndex = 18;
            this.LABEL_SYSLOG_CAPTURE_LEVEL.Text = "Level:";
            // 
            // LABEL_SYSLOG_CAPTURE_PORT
            // 
            this.LABEL_SYSLOG_CAPTURE_PORT.AutoSize = true;
            this.LABEL_SYSLOG_CAPTURE_PORT.Location = new System.Drawing.Point(70, 143);
            this.LABEL_SYSLOG_CAPTURE_PORT.Name = "LABEL_SYSLOG_CAPTURE_PORT";
            this.LABEL_SYSLOG_CAPTURE_PORT.Size = new System.Drawing.Size(29, 13);
            this.LABEL_SYSLOG_CAPTURE_PORT.TabIndex = 15;
            this.LABEL_SYSLOG_CAPTURE_PORT.Text = "Port:";
            // 
            // TAB_TRACE_CAPTURE
            // 
            this.TAB_TRACE_CAPTURE.Controls.Add(this.TRACE_LOGTO);
            this.TAB_TRACE_CAPTURE.Controls.Add(this.LABEL_TRACE_LOGTO);
            this.TAB_TRACE_CAPTURE.Controls.Add(this.TRACE_CAPTURE);
            this.TAB_TRACE_CAPTURE.Location = new System.Drawing.Point(4, 22);
            this.TAB_TRACE_CAPTURE.Name = "TAB_TRACE_CAPTURE";
            this.TAB_TRACE_CAPTURE.Size = new System.Drawing.Size(518, 275);
            this.TAB_TRACE_CAPTURE.TabIndex = 3;
            this.TAB_TRACE_CAPTURE.Text = "Trace Capture";
            this.TAB_TRACE_CAPTURE.UseVisualStyleBackColor = true;
            // 
            // LABEL_TRACE_LOGTO
            // 
            this.LABEL_TRACE_LOGTO.AutoSize = true;
            this.LABEL_TRACE_LOGTO.Location = new System.Drawing.Point(55, 83);
            this.LABEL_TRACE_LOGTO.Name = "LABEL_TRACE_LOGTO";
            this.LABEL_TRACE_LOGTO.Size = new System.Drawing.Size(44, 13);
            this.LABEL_TRACE_LOGTO.TabIndex = 32;
            this.LABEL_TRACE_LOGTO.Text = "Log To:";
            // 
            // TAB_TCP_CAPTURE
            // 
            this.TAB_TCP_CAPTURE.Controls.Add(this.TCP_LOGTO);
            this.TAB_TCP_CAPTURE.Controls.Add(this.LABEL_TCP_LOGTO);
            this.TAB_TCP_CAPTURE.Controls.Add(this.TCP_CAPTURE_LEVEL);
            this.TAB_TCP_CAPTURE.Controls.Add(this.LABEL_TCP_CAPTURE_LEVEL);
            this.TAB_TCP_CAPTURE.Controls.Add(this.LABEL_TCP_CAPTURE_PORT);
            this.TAB_TCP_CAPTURE.Controls.Add(this.TCP_CAPTURE);
            this.TAB_TCP_CAPTURE.Controls.Add(this.TCP_LOG_PORT);
            this.TAB_TCP_CAPTURE.Location = new System.Drawing.Point(4, 22);
            this.TAB_TCP_CAPTURE.Name = "TAB_TCP_CAPTURE";
            this.TAB_TCP_CAPTURE.Padding = new System.Windows.Forms.Padding(3);
            this.TAB_TCP_CAPTURE.Size = new System.Drawing.Size(518, 275);
            this.TAB_TCP_CAPTURE.TabIndex = 1;
            this.TAB_TCP_CAPTURE.Text = "TCP Capture";
            this.TAB_TCP_CAPTURE.UseVisualStyleBackColor = true;
            // 
            // LABEL_TCP_LOGTO
            // 
            this.LABEL_TCP_LOGTO.AutoSize = true;
            this.LABEL_TCP_LOGTO.Location = new System.Drawing.Point(55, 83);
            this.LABEL_TCP_LOGTO.Name = "LABEL_TCP_LOGTO";
            this.LABEL_TCP_LOGTO.Size = new System.Drawing.Size(44, 13);
            this.LABEL_TCP_LOGTO.TabIndex = 30;
            this.LABEL_TCP_LOGTO.Text = "Log To:";
            // 
            // TCP_CAPTURE_LEVEL
            // 
            this.TCP_CAPTURE_LEVEL.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TCP_CAPTURE_LEVEL.FormattingEnabled = true;
            this.TCP_CAPTURE_LEVEL.Items.AddRange(new object[] {
            "Error",
            "Warning",
            "Brief",
            "Verbose",
            "Debug"});
            this.TCP_CAPTURE_LEVEL.Location = new System.Drawing.Point(115, 110);
            this.TCP_CAPTURE_LEVEL.Name = "TCP_CAPTURE_LEVEL";
            this.TCP_CAPTURE_LEVEL.Size = new System.Drawing.Size(96, 21);
            this.TCP_CAPTURE_LEVEL.TabIndex = 29;
            // 
            // LABEL_TCP_CAPTURE_LEVEL
            // 
            this.LABEL_TCP_CAPTURE_LEVEL.AutoSize = true;
            this.LABEL_TCP_CAPTURE_LEVEL.Location = new System.Drawing.Point(63, 113);
            this.LABEL_TCP_CAPTURE_LEVEL.Name = "LABEL_TCP_CAPTURE_LEVEL";
            this.LABEL_TCP_CAPTURE_LEVEL.Size = new System.Drawing.Size(36, 13);
            this.LABEL_TCP_CAPTURE_LEVEL.TabIndex = 28;
            this.LABEL_TCP_CAPTURE_LEVEL.Text = "Level:";
            // 
            // LABEL_TCP_CAPTURE_PORT
            // 
            this.LABEL_TCP_CAPTURE_PORT.AutoSize = true;
            this.LABEL_TCP_CAPTURE_PORT.Location = new System.Drawing.Point(70, 143);
            this.LABEL_TCP_CAPTURE_PORT.Name = "LABEL_TCP_CAPTURE_PORT";
            this.LABEL_TCP_CAPTURE_PORT.Size = new System.Drawing.Size(29, 13);
            this.LABEL_TCP_CAPTURE_PORT.TabIndex = 27;
            this.LABEL_TCP_CAPTURE_PORT.Text = "Port:";
            // 
            // TAB_LOGGING
            // 
            this.TAB_LOGGING.Controls.Add(this.BUTTON_ADVANCED);
            this.TAB_LOGGING.Controls.Add(this.LABEL_COMPRESS_LOG);
            this.TAB_LOGGING.Controls.Add(this.DEFAULT_LOG_NAME);
            this.TAB_LOGGING.Controls.Add(this.LABEL_DEFAULT_LOG_NAME);
            this.TAB_LOGGING.Controls.Add(this.label3);
            this.TAB_LOGGING.Controls.Add(this.LOG_TO_EVENT_LOG);
            this.TAB_LOGGING.Controls.Add(this.LOG_TO_FILE);
            this.TAB_LOGGING.Controls.Add(this.COMPRESS_LOG);
            this.TAB_LOGGING.Controls.Add(this.HOST_HTTP_PORT);
            this.TAB_LOGGING.Controls.Add(this.LABEL_LOG_PATH);
            this.TAB_LOGGING.Controls.Add(this.label1);
            this.TAB_LOGGING.Controls.Add(this.LABEL_HOST_HTTP_PORT);
            this.TAB_LOGGING.Controls.Add(this.BUTTON_BROWSE);
            this.TAB_LOGGING.Controls.Add(this.MAX_LOG_SIZE);
            this.TAB_LOGGING.Controls.Add(this.MAX_LOG_COUNT);
            this.TAB_LOGGING.Controls.Add(this.LABEL_MAX_LOG_SIZE);
            this.TAB_LOGGING.Controls.Add(this.TXT_Password);
            this.TAB_LOGGING.Controls.Add(this.LOG_PATH);
            this.TAB_LOGGING.Controls.Add(this.LABEL_MAX_LOG_COUNT);
            this.TAB_LOGGING.Location = new System.Drawing.Point(4, 22);
            this.TAB_LOGGING.Name = "TAB_LOGGING";
            this.TAB_LOGGING.Padding = new System.Windows.Forms.Padding(3);
            this.TAB_LOGGING.Size = new System.Drawing.Size(518, 275);
            this.TAB_LOGGING.TabIndex = 0;
            this.TAB_LOGGING.Text = "Logging";
            this.TAB_LOGGING.UseVisualStyleBackColor = true;
            // 
            // BUTTON_ADVANCED
            // 
            this.BUTTON_ADVANCED.Location = new System.Drawing.Point(422, 114);
            this.BUTTON_ADVANCED.Name = "BUTTON_ADVANCED";
            this.BUTTON_ADVANCED.Size = new System.Drawing.Size(85, 23);
            this.BUTTON_ADVANCED.TabIndex = 34;
            this.BUTTON_ADVANCED.Text = "Advanced...";
            this.BUTTON_ADVANCED.UseVisualStyleBackColor = true;
            this.BUTTON_ADVANCED.Click += new System.EventHandler(this.BUTTON_ADVANCED_Click);
            // 
            // LABEL_COMPRESS_LOG
            // 
            this.LABEL_COMPRESS_LOG.AutoSize = true;
            this.LABEL_COMPRESS_LOG.Enabled = false;
            this.LABEL_COMPRESS_LOG.Location = new System.Drawing.Point(24, 242);
            this.LABEL_COMPRESS_LOG.Name = "LABEL_COMPRESS_LOG";
            this.LABEL_COMPRESS_LOG.Size = new System.Drawing.Size(74, 13);
            this.LABEL_COMPRESS_LOG.TabIndex = 33;
            this.LABEL_COMPRESS_LOG.Text = "Compress Log";
            // 
            // DEFAULT_LOG_NAME
            // 
            this.DEFAULT_LOG_NAME.FormattingEnabled = true;
            this.DEFAULT_LOG_NAME.Location = new System.Drawing.Point(136, 114);
            this.DEFAULT_LOG_NAME.Name = "DEFAULT_LOG_NAME";
            this.DEFAULT_LOG_NAME.Size = new System.Drawing.Size(284, 21);
            this.DEFAULT_LOG_NAME.TabIndex = 32;
            this.DEFAULT_LOG_NAME.Text = "LOG YYYY-MM-DD.FGZ";
            // 
            // LABEL_DEFAULT_LOG_NAME
            // 
            this.LABEL_DEFAULT_LOG_NAME.AutoSize = true;
            this.LABEL_DEFAULT_LOG_NAME.Location = new System.Drawing.Point(24, 117);
            this.LABEL_DEFAULT_LOG_NAME.Name = "LABEL_DEFAULT_LOG_NAME";
            this.LABEL_DEFAULT_LOG_NAME.Size = new System.Drawing.Size(96, 13);
            this.LABEL_DEFAULT_LOG_NAME.TabIndex = 20;
            this.LABEL_DEFAULT_LOG_NAME.Text = "Default Log Name:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(24, 87);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(44, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "Log To:";
            // 
            // LOG_TO_EVENT_LOG
            // 
            this.LOG_TO_EVENT_LOG.AutoSize = true;
            this.LOG_TO_EVENT_LOG.Location = new System.Drawing.Point(214, 85);
            this.LOG_TO_EVENT_LOG.Name = "LOG_TO_EVENT_LOG";
            this.LOG_TO_EVENT_LOG.Size = new System.Drawing.Size(74, 17);
            this.LOG_TO_EVENT_LOG.TabIndex = 17;
            this.LOG_TO_EVENT_LOG.Text = "Event Log";
            this.LOG_TO_EVENT_LOG.UseVisualStyleBackColor = true;
            // 
            // LABEL_LOG_PATH
            // 
            this.LABEL_LOG_PATH.AutoSize = true;
            this.LABEL_LOG_PATH.Enabled = false;
            this.LABEL_LOG_PATH.Location = new System.Drawing.Point(24, 177);
            this.LABEL_LOG_PATH.Name = "LABEL_LOG_PATH";
            this.LABEL_LOG_PATH.Size = new System.Drawing.Size(53, 13);
            this.LABEL_LOG_PATH.TabIndex = 2;
            this.LABEL_LOG_PATH.Text = "Log Path:";
            // 
            // LABEL_HOST_HTTP_PORT
            // 
            this.LABEL_HOST_HTTP_PORT.AutoSize = true;
            this.LABEL_HOST_HTTP_PORT.Location = new System.Drawing.Point(24, 22);
            this.LABEL_HOST_HTTP_PORT.Name = "LABEL_HOST_HTTP_PORT";
            this.LABEL_HOST_HTTP_PORT.Size = new System.Drawing.Size(61, 13);
            this.LABEL_HOST_HTTP_PORT.TabIndex = 0;
            this.LABEL_HOST_HTTP_PORT.Text = "HTTP Port:";
            // 
            // BUTTON_BROWSE
            // 
            this.BUTTON_BROWSE.Enabled = false;
            this.BUTTON_BROWSE.Location = new System.Drawing.Point(422, 172);
            this.BUTTON_BROWSE.Name = "BUTTON_BROWSE";
            this.BUTTON_BROWSE.Size = new System.Drawing.Size(85, 23);
            this.BUTTON_BROWSE.TabIndex = 4;
            this.BUTTON_BROWSE.Text = "Browse...";
            this.BUTTON_BROWSE.UseVisualStyleBackColor = true;
            this.BUTTON_BROWSE.Click += new System.EventHandler(this.BUTTON_BROWSE_Click);
            // 
            // LABEL_MAX_LOG_SIZE
            // 
            this.LABEL_MAX_LOG_SIZE.AutoSize = true;
            this.LABEL_MAX_LOG_SIZE.Location = new System.Drawing.Point(24, 147);
            this.LABEL_MAX_LOG_SIZE.Name = "LABEL_MAX_LOG_SIZE";
            this.LABEL_MAX_LOG_SIZE.Size = new System.Drawing.Size(101, 13);
            this.LABEL_MAX_LOG_SIZE.TabIndex = 5;
            this.LABEL_MAX_LOG_SIZE.Text = "Max Log Size (Meg)";
            // 
            // LABEL_MAX_LOG_COUNT
            // 
            this.LABEL_MAX_LOG_COUNT.AutoSize = true;
            this.LABEL_MAX_LOG_COUNT.Enabled = false;
            this.LABEL_MAX_LOG_COUNT.Location = new System.Drawing.Point(24, 207);
            this.LABEL_MAX_LOG_COUNT.Name = "LABEL_MAX_LOG_COUNT";
            this.LABEL_MAX_LOG_COUNT.Size = new System.Drawing.Size(79, 13);
            this.LABEL_MAX_LOG_COUNT.TabIndex = 7;
            this.LABEL_MAX_LOG_COUNT.Text = "Max Log Count";
            // 
            // TABCONTROL_SETUP
            // 
            this.TABCONTROL_SETUP.Controls.Add(this.TAB_LOGGING);
            this.TABCONTROL_SETUP.Controls.Add(this.TAB_TCP_CAPTURE);
            this.TABCONTROL_SETUP.Controls.Add(this.TAB_TRACE_CAPTURE);
            this.TABCONTROL_SETUP.Controls.Add(this.TAB_SYSLOG_CAPTURE);
            this.TABCONTROL_SETUP.Controls.Add(this.TAB_EVENTLOG_CAPTURE);
            this.TABCONTROL_SETUP.Location = new System.Drawing.Point(12, 12);
            this.TABCONTROL_SETUP.Name = "TABCONTROL_SETUP";
            this.TABCONTROL_SETUP.SelectedIndex = 0;
            this.TABCONTROL_SETUP.Size = new System.Drawing.Size(526, 301);
            this.TABCONTROL_SETUP.TabIndex = 16;
            // 
            // TAB_EVENTLOG_CAPTURE
            // 
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.LABEL_EVENTLOG_LOGFROM);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.LABEL_EVENTLOG_LOGTO);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.EVENTLOG_CAPTURE_LEVEL);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.LABEL_EVENTLOG_CAPTURE_LEVEL);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.EVENTLOG_LOGFROM);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.EVENTLOG_LOGTO);
            this.TAB_EVENTLOG_CAPTURE.Controls.Add(this.EVENTLOG_CAPTURE);
            this.TAB_EVENTLOG_CAPTURE.Location = new System.Drawing.Point(4, 22);
            this.TAB_EVENTLOG_CAPTURE.Name = "TAB_EVENTLOG_CAPTURE";
            this.TAB_EVENTLOG_CAPTURE.Size = new System.Drawing.Size(518, 275);
            this.TAB_EVENTLOG_CAPTURE.TabIndex = 5;
            this.TAB_EVENTLOG_CAPTURE.Text = "EventLog Capture";
            this.TAB_EVENTLOG_CAPTURE.UseVisualStyleBackColor = true;
            // 
            // LABEL_EVENTLOG_LOGFROM
            // 
            this.LABEL_EVENTLOG_LOGFROM.AutoSize = true;
            this.LABEL_EVENTLOG_LOGFROM.Location = new System.Drawing.Point(31, 143);
            this.LABEL_EVENTLOG_LOGFROM.Name = "LABEL_EVENTLOG_LOGFROM";
            this.LABEL_EVENTLOG_LOGFROM.Size = new System.Drawing.Size(68, 13);
            this.LABEL_EVENTLOG_LOGFROM.TabIndex = 42;
            this.LABEL_EVENTLOG_LOGFROM.Text = "Capture Log;";
            // 
            // LABEL_EVENTLOG_LOGTO
            // 
            this.LABEL_EVENTLOG_LOGTO.AutoSize = true;
            this.LABEL_EVENTLOG_LOGTO.Location = new System.Drawing.Point(55, 83);
            this.LABEL_EVENTLOG_LOGTO.Name = "LABEL_EVENTLOG_LOGTO";
            this.LABEL_EVENTLOG_LOGTO.Size = new System.Drawing.Size(44, 13);
            this.LABEL_EVENTLOG_LOGTO.TabIndex = 39;
            this.LABEL_EVENTLOG_LOGTO.Text = "Log To:";
            // 
            // EVENTLOG_CAPTURE_LEVEL
            // 
            this.EVENTLOG_CAPTURE_LEVEL.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.EVENTLOG_CAPTURE_LEVEL.FormattingEnabled = true;
            this.EVENTLOG_CAPTURE_LEVEL.Items.AddRange(new object[] {
            "Error",
            "Warning",
            "Info",
            "SuccessAudit",
            "FailureAudit"});
            this.EVENTLOG_CAPTURE_LEVEL.Location = new System.Drawing.Point(115, 110);
            this.EVENTLOG_CAPTURE_LEVEL.Name = "EVENTLOG_CAPTURE_LEVEL";
            this.EVENTLOG_CAPTURE_LEVEL.Size = new System.Drawing.Size(96, 21);
            this.EVENTLOG_CAPTURE_LEVEL.TabIndex = 38;
            // 
            // LABEL_EVENTLOG_CAPTURE_LEVEL
            // 
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.AutoSize = true;
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.Location = new System.Drawing.Point(63, 113);
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.Name = "LABEL_EVENTLOG_CAPTURE_LEVEL";
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.Size = new System.Drawing.Size(36, 13);
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.TabIndex = 37;
            this.LABEL_EVENTLOG_CAPTURE_LEVEL.Text = "Level:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 49);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Access Password:";
            // 
            // LOG_TO_FILE
            // 
            this.LOG_TO_FILE.AutoSize = true;
            this.LOG_TO_FILE.Checked = global::TalriVia.LogServices.Properties.Settings.Default.LogToFile;
            this.LOG_TO_FILE.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "LogToFile", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.LOG_TO_FILE.Location = new System.Drawing.Point(136, 85);
            this.LOG_TO_FILE.Name = "LOG_TO_FILE";
            this.LOG_TO_FILE.Size = new System.Drawing.Size(41, 17);
            this.LOG_TO_FILE.TabIndex = 16;
            this.LOG_TO_FILE.TabStop = true;
            this.LOG_TO_FILE.Text = "File";
            this.LOG_TO_FILE.UseVisualStyleBackColor = true;
            this.LOG_TO_FILE.CheckedChanged += new System.EventHandler(this.LOG_TO_FILE_CheckedChanged);
            // 
            // COMPRESS_LOG
            // 
            this.COMPRESS_LOG.CheckAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.COMPRESS_LOG.Checked = global::TalriVia.LogServices.Properties.Settings.Default.CompressLog;
            this.COMPRESS_LOG.CheckState = System.Windows.Forms.CheckState.Checked;
            this.COMPRESS_LOG.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "CompressLog", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.COMPRESS_LOG.Enabled = false;
            this.COMPRESS_LOG.Location = new System.Drawing.Point(128, 237);
            this.COMPRESS_LOG.Name = "COMPRESS_LOG";
            this.COMPRESS_LOG.Size = new System.Drawing.Size(22, 24);
            this.COMPRESS_LOG.TabIndex = 9;
            this.COMPRESS_LOG.UseVisualStyleBackColor = true;
            this.COMPRESS_LOG.CheckedChanged += new System.EventHandler(this.COMPRESS_LOG_CheckedChanged);
            // 
            // HOST_HTTP_PORT
            // 
            this.HOST_HTTP_PORT.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::TalriVia.LogServices.Properties.Settings.Default, "HostPort", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.HOST_HTTP_PORT.Location = new System.Drawing.Point(136, 20);
            this.HOST_HTTP_PORT.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.HOST_HTTP_PORT.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.HOST_HTTP_PORT.Name = "HOST_HTTP_PORT";
            this.HOST_HTTP_PORT.Size = new System.Drawing.Size(66, 20);
            this.HOST_HTTP_PORT.TabIndex = 14;
            this.HOST_HTTP_PORT.Value = global::TalriVia.LogServices.Properties.Settings.Default.HostPort;
            // 
            // MAX_LOG_SIZE
            // 
            this.MAX_LOG_SIZE.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::TalriVia.LogServices.Properties.Settings.Default, "MaxLogSize", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.MAX_LOG_SIZE.Location = new System.Drawing.Point(136, 145);
            this.MAX_LOG_SIZE.Maximum = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.MAX_LOG_SIZE.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.MAX_LOG_SIZE.Name = "MAX_LOG_SIZE";
            this.MAX_LOG_SIZE.Size = new System.Drawing.Size(109, 20);
            this.MAX_LOG_SIZE.TabIndex = 6;
            this.MAX_LOG_SIZE.Value = global::TalriVia.LogServices.Properties.Settings.Default.MaxLogSize;
            // 
            // MAX_LOG_COUNT
            // 
            this.MAX_LOG_COUNT.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::TalriVia.LogServices.Properties.Settings.Default, "MaxLogCount", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.MAX_LOG_COUNT.Enabled = false;
            this.MAX_LOG_COUNT.Location = new System.Drawing.Point(136, 205);
            this.MAX_LOG_COUNT.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.MAX_LOG_COUNT.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.MAX_LOG_COUNT.Name = "MAX_LOG_COUNT";
            this.MAX_LOG_COUNT.Size = new System.Drawing.Size(109, 20);
            this.MAX_LOG_COUNT.TabIndex = 8;
            this.MAX_LOG_COUNT.Value = global::TalriVia.LogServices.Properties.Settings.Default.MaxLogCount;
            // 
            // TXT_Password
            // 
            this.TXT_Password.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "HostLoaderDispatchPassword", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TXT_Password.Location = new System.Drawing.Point(136, 46);
            this.TXT_Password.Name = "TXT_Password";
            this.TXT_Password.PasswordChar = '*';
            this.TXT_Password.Size = new System.Drawing.Size(109, 20);
            this.TXT_Password.TabIndex = 3;
            this.TXT_Password.Text = global::TalriVia.LogServices.Properties.Settings.Default.HostLoaderDispatchPassword;
            this.TXT_Password.TextChanged += new System.EventHandler(this.LOG_PATH_TextChanged);
            // 
            // LOG_PATH
            // 
            this.LOG_PATH.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "LogPath", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.LOG_PATH.Enabled = false;
            this.ERROR_PROVIDER.SetIconAlignment(this.LOG_PATH, System.Windows.Forms.ErrorIconAlignment.MiddleLeft);
            this.LOG_PATH.Location = new System.Drawing.Point(136, 174);
            this.LOG_PATH.Name = "LOG_PATH";
            this.LOG_PATH.Size = new System.Drawing.Size(284, 20);
            this.LOG_PATH.TabIndex = 3;
            this.LOG_PATH.Text = global::TalriVia.LogServices.Properties.Settings.Default.LogPath;
            this.LOG_PATH.TextChanged += new System.EventHandler(this.LOG_PATH_TextChanged);
            // 
            // TCP_LOGTO
            // 
            this.TCP_LOGTO.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "TCPLog_LogTo", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TCP_LOGTO.FormattingEnabled = true;
            this.TCP_LOGTO.Location = new System.Drawing.Point(115, 80);
            this.TCP_LOGTO.Name = "TCP_LOGTO";
            this.TCP_LOGTO.Size = new System.Drawing.Size(266, 21);
            this.TCP_LOGTO.TabIndex = 31;
            this.TCP_LOGTO.Text = global::TalriVia.LogServices.Properties.Settings.Default.TCPLog_LogTo;
            // 
            // TCP_CAPTURE
            // 
            this.TCP_CAPTURE.Checked = global::TalriVia.LogServices.Properties.Settings.Default.TCPLog_Capture;
            this.TCP_CAPTURE.CheckState = System.Windows.Forms.CheckState.Checked;
            this.TCP_CAPTURE.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "TCPLog_Capture", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TCP_CAPTURE.Location = new System.Drawing.Point(24, 32);
            this.TCP_CAPTURE.Name = "TCP_CAPTURE";
            this.TCP_CAPTURE.Size = new System.Drawing.Size(112, 24);
            this.TCP_CAPTURE.TabIndex = 26;
            this.TCP_CAPTURE.Text = "TCP Capture";
            this.TCP_CAPTURE.UseVisualStyleBackColor = true;
            this.TCP_CAPTURE.CheckedChanged += new System.EventHandler(this.TCP_CAPTURE_CheckedChanged);
            // 
            // TCP_LOG_PORT
            // 
            this.TCP_LOG_PORT.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::TalriVia.LogServices.Properties.Settings.Default, "TCPLog_Port", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TCP_LOG_PORT.Location = new System.Drawing.Point(115, 140);
            this.TCP_LOG_PORT.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.TCP_LOG_PORT.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.TCP_LOG_PORT.Name = "TCP_LOG_PORT";
            this.TCP_LOG_PORT.Size = new System.Drawing.Size(96, 20);
            this.TCP_LOG_PORT.TabIndex = 25;
            this.TCP_LOG_PORT.Value = global::TalriVia.LogServices.Properties.Settings.Default.TCPLog_Port;
            // 
            // TRACE_LOGTO
            // 
            this.TRACE_LOGTO.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "TraceLog_LogTo", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TRACE_LOGTO.Enabled = false;
            this.TRACE_LOGTO.FormattingEnabled = true;
            this.TRACE_LOGTO.Location = new System.Drawing.Point(115, 80);
            this.TRACE_LOGTO.Name = "TRACE_LOGTO";
            this.TRACE_LOGTO.Size = new System.Drawing.Size(266, 21);
            this.TRACE_LOGTO.TabIndex = 33;
            this.TRACE_LOGTO.Text = global::TalriVia.LogServices.Properties.Settings.Default.TraceLog_LogTo;
            // 
            // TRACE_CAPTURE
            // 
            this.TRACE_CAPTURE.Checked = global::TalriVia.LogServices.Properties.Settings.Default.TraceLog_Capture;
            this.TRACE_CAPTURE.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "TraceLog_Capture", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.TRACE_CAPTURE.Location = new System.Drawing.Point(24, 32);
            this.TRACE_CAPTURE.Name = "TRACE_CAPTURE";
            this.TRACE_CAPTURE.Size = new System.Drawing.Size(112, 24);
            this.TRACE_CAPTURE.TabIndex = 20;
            this.TRACE_CAPTURE.Text = "Trace Capture";
            this.TRACE_CAPTURE.UseVisualStyleBackColor = true;
            this.TRACE_CAPTURE.CheckedChanged += new System.EventHandler(this.TRACE_CAPTURE_CheckedChanged);
            // 
            // SYSLOG_LOGTO
            // 
            this.SYSLOG_LOGTO.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "SysLog_LogTo", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SYSLOG_LOGTO.Enabled = false;
            this.SYSLOG_LOGTO.FormattingEnabled = true;
            this.SYSLOG_LOGTO.Location = new System.Drawing.Point(115, 80);
            this.SYSLOG_LOGTO.Name = "SYSLOG_LOGTO";
            this.SYSLOG_LOGTO.Size = new System.Drawing.Size(266, 21);
            this.SYSLOG_LOGTO.TabIndex = 35;
            this.SYSLOG_LOGTO.Text = global::TalriVia.LogServices.Properties.Settings.Default.SysLog_LogTo;
            // 
            // SYSLOG_CAPTURE
            // 
            this.SYSLOG_CAPTURE.Checked = global::TalriVia.LogServices.Properties.Settings.Default.SysLog_Capture;
            this.SYSLOG_CAPTURE.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "SysLog_Capture", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SYSLOG_CAPTURE.Location = new System.Drawing.Point(24, 32);
            this.SYSLOG_CAPTURE.Name = "SYSLOG_CAPTURE";
            this.SYSLOG_CAPTURE.Size = new System.Drawing.Size(112, 24);
            this.SYSLOG_CAPTURE.TabIndex = 14;
            this.SYSLOG_CAPTURE.Text = "SysLog Capture";
            this.SYSLOG_CAPTURE.UseVisualStyleBackColor = true;
            this.SYSLOG_CAPTURE.CheckedChanged += new System.EventHandler(this.SYSLOG_CAPTURE_CheckedChanged);
            // 
            // SYSLOG_PORT
            // 
            this.SYSLOG_PORT.DataBindings.Add(new System.Windows.Forms.Binding("Value", global::TalriVia.LogServices.Properties.Settings.Default, "SysLog_Port", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.SYSLOG_PORT.Location = new System.Drawing.Point(115, 140);
            this.SYSLOG_PORT.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.SYSLOG_PORT.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.SYSLOG_PORT.Name = "SYSLOG_PORT";
            this.SYSLOG_PORT.Size = new System.Drawing.Size(66, 20);
            this.SYSLOG_PORT.TabIndex = 16;
            this.SYSLOG_PORT.Value = global::TalriVia.LogServices.Properties.Settings.Default.SysLog_Port;
            // 
            // EVENTLOG_LOGFROM
            // 
            this.EVENTLOG_LOGFROM.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "EventLog_LogFrom", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.EVENTLOG_LOGFROM.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.EVENTLOG_LOGFROM.FormattingEnabled = true;
            this.ERROR_PROVIDER.SetIconAlignment(this.EVENTLOG_LOGFROM, System.Windows.Forms.ErrorIconAlignment.MiddleLeft);
            this.EVENTLOG_LOGFROM.Location = new System.Drawing.Point(115, 140);
            this.EVENTLOG_LOGFROM.Name = "EVENTLOG_LOGFROM";
            this.EVENTLOG_LOGFROM.Size = new System.Drawing.Size(266, 21);
            this.EVENTLOG_LOGFROM.TabIndex = 41;
            this.EVENTLOG_LOGFROM.Text = global::TalriVia.LogServices.Properties.Settings.Default.EventLog_LogFrom;
            this.EVENTLOG_LOGFROM.SelectedIndexChanged += new System.EventHandler(this.EVENTLOG_CAPTURE_LOG_SelectedIndexChanged);
            // 
            // EVENTLOG_LOGTO
            // 
            this.EVENTLOG_LOGTO.DataBindings.Add(new System.Windows.Forms.Binding("Text", global::TalriVia.LogServices.Properties.Settings.Default, "EventLog_LogTo", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.EVENTLOG_LOGTO.Enabled = false;
            this.EVENTLOG_LOGTO.FormattingEnabled = true;
            this.EVENTLOG_LOGTO.Location = new System.Drawing.Point(115, 80);
            this.EVENTLOG_LOGTO.Name = "EVENTLOG_LOGTO";
            this.EVENTLOG_LOGTO.Size = new System.Drawing.Size(266, 21);
            this.EVENTLOG_LOGTO.TabIndex = 40;
            this.EVENTLOG_LOGTO.Text = global::TalriVia.LogServices.Properties.Settings.Default.EventLog_LogTo;
            // 
            // EVENTLOG_CAPTURE
            // 
            this.EVENTLOG_CAPTURE.Checked = global::TalriVia.LogServices.Properties.Settings.Default.EventLog_Capture;
            this.EVENTLOG_CAPTURE.DataBindings.Add(new System.Windows.Forms.Binding("Checked", global::TalriVia.LogServices.Properties.Settings.Default, "EventLog_Capture", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.EVENTLOG_CAPTURE.Location = new System.Drawing.Point(24, 32);
            this.EVENTLOG_CAPTURE.Name = "EVENTLOG_CAPTURE";
            this.EVENTLOG_CAPTURE.Size = new System.Drawing.Size(112, 24);
            this.EVENTLOG_CAPTURE.TabIndex = 36;
            this.EVENTLOG_CAPTURE.Text = "EventLog Capture";
            this.EVENTLOG_CAPTURE.UseVisualStyleBackColor = true;
            this.EVENTLOG_CAPTURE.CheckedChanged += new System.EventHandler(this.EVENTLOG_CAPTURE_CheckedChanged);
            // 
            // LogServiceSetup
            // 
            this.AcceptButton = this.BUTTON_OK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.BUTTON_CANCEL;
            this.ClientSize = new System.Drawing.Size(550, 362);
            this.Controls.Add(this.TABCONTROL_SETUP);
            this.Controls.Add(this.BUTTON_OK);
            this.Controls.Add(this.BUTTON_CANCEL);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LogServiceSetup";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Setup";
            this.Load += new System.EventHandler(this.LogServiceSetup_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ERROR_PROVIDER)).EndInit();
            this.TAB_SYSLOG_CAPTURE.ResumeLayout(false);
            this.TAB_SYSLOG_CAPTURE.PerformLayout();
            this.TAB_TRACE_CAPTURE.ResumeLayout(false);
            this.TAB_TRACE_CAPTURE.PerformLayout();
            this.TAB_TCP_CAPTURE.ResumeLayout(false);
            this.TAB_TCP_CAPTURE.PerformLayout();
            this.TAB_LOGGING.ResumeLayout(false);
            this.TAB_LOGGING.PerformLayout();
            this.TABCONTROL_SETUP.ResumeLayout(false);
            this.TAB_EVENTLOG_CAPTURE.ResumeLayout(false);
            this.TAB_EVENTLOG_CAPTURE.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.HOST_HTTP_PORT)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MAX_LOG_SIZE)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.MAX_LOG_COUNT)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TCP_LOG_PORT)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.SYSLOG_PORT)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Button BUTTON_CANCEL;
        private System.Windows.Forms.Button BUTTON_OK;
        private System.Windows.Forms.FolderBrowserDialog FOLDER_DIALOG;
        private System.Windows.Forms.ErrorProvider ERROR_PROVIDER;
        private System.Windows.Forms.TabControl TABCONTROL_SETUP;
        private System.Windows.Forms.TabPage TAB_LOGGING;
        private System.Windows.Forms.Label LABEL_COMPRESS_LOG;
        private System.Windows.Forms.ComboBox DEFAULT_LOG_NAME;
        private System.Windows.Forms.Label LABEL_DEFAULT_LOG_NAME;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.RadioButton LOG_TO_EVENT_LOG;
        private System.Windows.Forms.RadioButton LOG_TO_FILE;
        private System.Windows.Forms.CheckBox COMPRESS_LOG;
        private System.Windows.Forms.NumericUpDown HOST_HTTP_PORT;
        private System.Windows.Forms.Label LABEL_LOG_PATH;
        private System.Windows.Forms.Label LABEL_HOST_HTTP_PORT;
        private System.Windows.Forms.Button BUTTON_BROWSE;
        private System.Windows.Forms.NumericUpDown MAX_LOG_SIZE;
        private System.Windows.Forms.NumericUpDown MAX_LOG_COUNT;
        private System.Windows.Forms.Label LABEL_MAX_LOG_SIZE;
        private System.Windows.Forms.TextBox LOG_PATH;
        private System.Windows.Forms.Label LABEL_MAX_LOG_COUNT;
        private System.Windows.Forms.TabPage TAB_TCP_CAPTURE;
        private System.Windows.Forms.ComboBox TCP_LOGTO;
        private System.Windows.Forms.Label LABEL_TCP_LOGTO;
        private System.Windows.Forms.CheckBox TCP_CAPTURE;
        private System.Windows.Forms.ComboBox TCP_CAPTURE_LEVEL;
        private System.Windows.Forms.Label LABEL_TCP_CAPTURE_LEVEL;
        private System.Windows.Forms.NumericUpDown TCP_LOG_PORT;
        private System.Windows.Forms.Label LABEL_TCP_CAPTURE_PORT;
        private System.Windows.Forms.TabPage TAB_TRACE_CAPTURE;
        private System.Windows.Forms.ComboBox TRACE_LOGTO;
        private System.Windows.Forms.Label LABEL_TRACE_LOGTO;
        private System.Windows.Forms.CheckBox TRACE_CAPTURE;
        private System.Windows.Forms.TabPage TAB_SYSLOG_CAPTURE;
        private System.Windows.Forms.ComboBox SYSLOG_LOGTO;
        private System.Windows.Forms.Label LABEL_SYSLOG_LOGTO;
        private System.Windows.Forms.ComboBox SYSLOG_CAPTURE_LEVEL;
        private System.Windows.Forms.Label LABEL_SYSLOG_CAPTURE_LEVEL;
        private System.Windows.Forms.CheckBox SYSLOG_CAPTURE;
        private System.Windows.Forms.NumericUpDown SYSLOG_PORT;
        private System.Windows.Forms.Label LABEL_SYSLOG_CAPTURE_PORT;
        private System.Windows.Forms.TabPage TAB_EVENTLOG_CAPTURE;
        private System.Windows.Forms.ComboBox EVENTLOG_LOGTO;
        private System.Windows.Forms.Label LABEL_EVENTLOG_LOGTO;
        private System.Windows.Forms.ComboBox EVENTLOG_CAPTURE_LEVEL;
        private System.Windows.Forms.Label LABEL_EVENTLOG_CAPTURE_LEVEL;
        private System.Windows.Forms.CheckBox EVENTLOG_CAPTURE;
        private System.Windows.Forms.Label LABEL_EVENTLOG_LOGFROM;
        private System.Windows.Forms.ComboBox EVENTLOG_LOGFROM;
        private System.Windows.Forms.Button BUTTON_ADVANCED;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox TXT_Password;
    }
}
