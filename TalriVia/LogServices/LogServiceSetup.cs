/*
 * A setup dialog whose controls are bound two-way to Properties.Settings.Default, so every edit
 * changes the in-memory settings at once. OK saves them to disk and Cancel reloads them to discard
 * the edits. On load, the form fills the level combos and log lists from the settings and from
 * EventLogCapture.GetLogs. It then calls each CheckedChanged handler once with null arguments to
 * set which controls are enabled. validate runs after most changes and decides whether OK is
 * enabled, while the static ValidateConfiguration checks the saved settings without needing the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using TalriVia.SharedUtility;
using System.IO;
using TalriVia.LogServices;
namespace TalriVia.LogServices
{
    public partial class LogServiceSetup : Form
    {
        /// <summary>
        /// Returns true when output goes to the event log, or when output goes to a file and
        /// LogPath names an existing directory. Any exception is traced and the result is false.
        /// </summary>
        public static bool ValidateConfiguration()
        {
            bool bReturn = false;
            try
            {
                if (Properties.Settings.Default.LogToFile == false)
                {
                    // Event Log logging doesn't require configuration.
                    bReturn = true;
                }
                else if(Directory.Exists(Properties.Settings.Default.LogPath))
                {
                    // LogPath is required sor file logging.
                    bReturn = true;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
            return bReturn;
        }

        /// <summary>
        /// Checks two rules and shows each result on ERROR_PROVIDER beside its control. With file
        /// output, LOG_PATH must exist. With event log capture, a source log must be chosen, and if
        /// output also goes to the event log, the source must differ from DEFAULT_LOG_NAME ignoring
        /// case; for example, capturing "Application" while writing to "APPLICATION" counts as one
        /// error.
        /// </summary>
        private bool validate()
        {
            int 
                iErrors = 0;
            string
                ErrorString;
            try
            {
                // Each check resets ErrorString so that passing it as an empty string clears any
                // earlier error icon on that control.
                ErrorString = "";
                if (LOG_TO_FILE.Checked)
                {
                    if (!Directory.Exists(LOG_PATH.Text))
                    {
                        ErrorString = "Invalid Path";
                        iErrors++;
                    }
                }
                ERROR_PROVIDER.SetError(LOG_PATH, ErrorString);

                ErrorString = "";
                if(EVENTLOG_CAPTURE.Checked)
                {
                    if(EVENTLOG_LOGFROM.SelectedIndex < 0)
                    {
                        ErrorString = "Log to capture from not set";
                        iErrors++;
                    }
                    else if(LOG_TO_EVENT_LOG.Checked == true)
                    {
                        if(EVENTLOG_LOGFROM.Text.ToUpper() == DEFAULT_LOG_NAME.Text.ToUpper())
                        {
                            ErrorString = "Cannot monitor the destination log";
                            iErrors++;
                        }
                    }
                }
                ERROR_PROVIDER.SetError(EVENTLOG_LOGFROM, ErrorString);


            }
            catch
            {
            }
            // The assignment both enables or disables OK and returns the result, so callers never
            // set the button themselves.
            return (BUTTON_OK.Enabled = (iErrors == 0));
        }

        /// <summary>
        /// Expands the {ProgramData}, {CompanyName} and {ApplicationName} tokens, then creates the
        /// directory if it is missing, so a path built from defaults passes the Directory.Exists
        /// checks. For example, "{ProgramData}\{CompanyName}" becomes the common application data
        /// folder with the company name appended.
        /// </summary>
        private string doPathReplacements(string path)
        {
            string returnPath = path.Replace("{ProgramData}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            returnPath = returnPath.Replace("{CompanyName}", Application.CompanyName);
            returnPath = returnPath.Replace("{ApplicationName}", Path.GetFileNameWithoutExtension(Application.ExecutablePath));
            if (string.IsNullOrEmpty(returnPath) == false)
            {
                if (Directory.Exists(returnPath) == false)
                {
                    Directory.CreateDirectory(returnPath);
                }
            }
            return returnPath;
        }


        public LogServiceSetup()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Items must be added before indices are selected, the handlers then derive enable states
        /// from the bound checkbox values, and validate runs last on the finished state.
        /// </summary>
        private void LogServiceSetup_Load(object sender, EventArgs e)
        {
            try
            {
                // Casting the stored LogEventType to an index requires the enum order to match the
                // combo item order; BUTTON_OK_Click casts back the same way.
                TCP_CAPTURE_LEVEL.SelectedIndex = (int)TalriVia.LogServices.Properties.Settings.Default.TCPLog_LogLevel;
                SYSLOG_CAPTURE_LEVEL.SelectedIndex = (int)TalriVia.LogServices.Properties.Settings.Default.SysLog_LogLevel;
                EVENTLOG_CAPTURE_LEVEL.SelectedIndex = (int)TalriVia.LogServices.Properties.Settings.Default.EventLog_LogLevel;
                EVENTLOG_LOGFROM.Items.AddRange(EventLogCapture.GetLogs());
                // There is no break, so if names repeat the last match wins. No match leaves
                // SelectedIndex at -1, which validate reports when capture is on.
                for (int i = 0; i < EVENTLOG_LOGFROM.Items.Count; i++)
                {
                    if (EVENTLOG_LOGFROM.Items[i].ToString() == TalriVia.LogServices.Properties.Settings.Default.EventLog_LogFrom)
                    {
                        EVENTLOG_LOGFROM.SelectedIndex = i;
                    }
                }

                // With null arguments these handlers only read control state, so they apply the
                // loaded settings to enable states and to the log name extension.
                COMPRESS_LOG_CheckedChanged(null, null);
                TCP_CAPTURE_CheckedChanged(null, null);
                TRACE_CAPTURE_CheckedChanged(null, null);
                SYSLOG_CAPTURE_CheckedChanged(null, null);
                EVENTLOG_CAPTURE_CheckedChanged(null, null);
                LOG_TO_FILE.Checked = TalriVia.LogServices.Properties.Settings.Default.LogToFile;
                // Set explicitly because unchecking LOG_TO_FILE alone would leave neither radio
                // button checked.
                LOG_TO_EVENT_LOG.Checked = (LOG_TO_FILE.Checked == false);
                LOG_TO_FILE_CheckedChanged(null, null);
                // Assigning Text also writes the expanded path into the bound LogPath setting and
                // fires LOG_PATH_TextChanged, which runs validate.
                LOG_PATH.Text = doPathReplacements(TalriVia.LogServices.Properties.Settings.Default.LogPath);
                validate();

            }
            catch (Exception ex)
            {
                Global.ShowError(ex);
            }
        }

        /// <summary>
        /// Bound values are already in Settings.Default; this adds the unbound fields, and
        /// DEFAULT_LOG_NAME goes to the file name or event log name setting depending on the output
        /// mode. On an error, the form shows it and closes without setting DialogResult to OK.
        /// </summary>
        private void BUTTON_OK_Click(object sender, EventArgs e)
        {
            try
            {
                TalriVia.LogServices.Properties.Settings.Default.LogPath = LOG_PATH.Text;
                TalriVia.LogServices.Properties.Settings.Default.TCPLog_LogLevel = (LogEventType)TCP_CAPTURE_LEVEL.SelectedIndex;
                TalriVia.LogServices.Properties.Settings.Default.SysLog_LogLevel = (LogEventType)SYSLOG_CAPTURE_LEVEL.SelectedIndex;
                TalriVia.LogServices.Properties.Settings.Default.EventLog_LogLevel = (LogEventType)EVENTLOG_CAPTURE_LEVEL.SelectedIndex;
                if(LOG_TO_FILE.Checked == true)
                {
                    TalriVia.LogServices.Properties.Settings.Default.LogService_FileLogName = DEFAULT_LOG_NAME.Text;
                }
                else
                {
                    TalriVia.LogServices.Properties.Settings.Default.LogService_EventLogName = DEFAULT_LOG_NAME.Text;
                }
                TalriVia.LogServices.Properties.Settings.Default.HostLoaderDispatchName = "LoggingService";
                TalriVia.LogServices.Properties.Settings.Default.Save();
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                Global.ShowError(ex);
                this.Close();
            }
        }

        private void BUTTON_CANCEL_Click(object sender, EventArgs e)
        {
            // Reload throws away the values the bindings wrote into Settings.Default since the
            // last Save.
            TalriVia.LogServices.Properties.Settings.Default.Reload();
            this.Close();
        }

        private void BUTTON_BROWSE_Click(object sender, EventArgs e)
        {
            if (FOLDER_DIALOG.ShowDialog() == DialogResult.OK)
            {
                LOG_PATH.Text = FOLDER_DIALOG.SelectedPath;
            }
        }

        /// <summary>
        /// Also wired to TXT_Password.TextChanged, so password edits re-run validation as well.
        /// </summary>
        private void LOG_PATH_TextChanged(object sender, EventArgs e)
        {
            validate();
        }

        private void LOG_TO_FILE_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // The chained assignment gives every file-only control the same enabled state as
                // LOG_TO_FILE.
                LABEL_LOG_PATH.Enabled = LOG_PATH.Enabled = BUTTON_BROWSE.Enabled = 
                    LABEL_MAX_LOG_COUNT.Enabled = MAX_LOG_COUNT.Enabled =
                    LABEL_COMPRESS_LOG.Enabled = MAX_LOG_SIZE.Enabled = COMPRESS_LOG.Enabled = LOG_TO_FILE.Checked;
                // File mode uses a free-text name taken from settings; event log mode lists the
                // available logs with the saved one selected.
                if (LOG_TO_FILE.Checked)
                {
                    DEFAULT_LOG_NAME.Items.Clear();
                    DEFAULT_LOG_NAME.Text = TalriVia.LogServices.Properties.Settings.Default.LogService_FileLogName;                    
                }
                else
                {
                    DEFAULT_LOG_NAME.Items.Clear();
                    DEFAULT_LOG_NAME.Items.AddRange(EventLogCapture.GetLogs());
                    for(int i = 0; i < DEFAULT_LOG_NAME.Items.Count; i ++)
                    {
                        if (DEFAULT_LOG_NAME.Items[i].ToString() == TalriVia.LogServices.Properties.Settings.Default.LogService_EventLogName)
                        {
                            DEFAULT_LOG_NAME.SelectedIndex = i;
                            break;
                        }
                    }
                }
                validate();
            }
            catch (Exception ex)
            {
                Global.ShowError(ex);
            }
        }

        private void COMPRESS_LOG_CheckedChanged(object sender, EventArgs e)
        {
            // Replaces or appends the extension: "Service.LOG" becomes "Service.FGZ" when
            // compression is on, and a name with no extension gains one.
            DEFAULT_LOG_NAME.Text = Path.ChangeExtension(DEFAULT_LOG_NAME.Text, COMPRESS_LOG.Checked ? ".FGZ" : ".LOG");
        }

        private void DEFAULT_LOG_NAME_TextUpdate(object sender, EventArgs e)
        {
            if (LOG_TO_FILE.Checked)
            {
                // The comparison is case-sensitive, so ".fgz" also triggers a rewrite to ".FGZ".
                if (Path.GetExtension(DEFAULT_LOG_NAME.Text) != (COMPRESS_LOG.Checked ? ".FGZ" : ".LOG"))
                {
                    COMPRESS_LOG_CheckedChanged(null, null);
                }
            }
        }


        private void EVENTLOG_CAPTURE_LOG_SelectedIndexChanged(object sender, EventArgs e)
        {
            validate();
        }


        private void TCP_CAPTURE_CheckedChanged(object sender, EventArgs e)
        {
            // The log-to controls stay disabled whatever the checkbox says; only level and port
            // follow it.
            LABEL_TCP_LOGTO.Enabled = TCP_LOGTO.Enabled = false;
            LABEL_TCP_CAPTURE_LEVEL.Enabled = TCP_CAPTURE_LEVEL.Enabled = LABEL_TCP_CAPTURE_PORT.Enabled = TCP_LOG_PORT.Enabled = TCP_CAPTURE.Checked;
        }

        private void TRACE_CAPTURE_CheckedChanged(object sender, EventArgs e)
        {
            LABEL_TRACE_LOGTO.Enabled = TRACE_LOGTO.Enabled = false;
        }

        private void SYSLOG_CAPTURE_CheckedChanged(object sender, EventArgs e)
        {
            LABEL_SYSLOG_LOGTO.Enabled = SYSLOG_LOGTO.Enabled = false;
            LABEL_SYSLOG_CAPTURE_LEVEL.Enabled = SYSLOG_CAPTURE_LEVEL.Enabled = LABEL_SYSLOG_CAPTURE_PORT.Enabled = SYSLOG_PORT.Enabled = SYSLOG_CAPTURE.Checked;
        }

        private void EVENTLOG_CAPTURE_CheckedChanged(object sender, EventArgs e)
        {
            LABEL_EVENTLOG_LOGTO.Enabled = EVENTLOG_LOGTO.Enabled = false;
            // Level and source log follow the checkbox, and validate runs because enabling capture
            // adds the source-log rules.
            LABEL_EVENTLOG_CAPTURE_LEVEL.Enabled = EVENTLOG_CAPTURE_LEVEL.Enabled =
                LABEL_EVENTLOG_LOGFROM.Enabled = EVENTLOG_LOGFROM.Enabled = EVENTLOG_CAPTURE.Checked;
            validate();
        }

        private void BUTTON_ADVANCED_Click(object sender, EventArgs e)
        {
            // After the modal dialog closes, re-running this handler rebuilds DEFAULT_LOG_NAME and
            // re-validates, so changes made in the dialog are picked up.
            new AdvancedEventLogForm().ShowDialog();
            LOG_TO_FILE_CheckedChanged(null, null);
        }


    }
}
