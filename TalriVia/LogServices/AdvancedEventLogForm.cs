using System;
using System.Diagnostics;
using System.Windows.Forms;
using TalriVia.SharedUtility;

namespace TalriVia.LogServices
{
    /// <summary>
    /// The event logs of this machine, for LogServiceSetup's "Advanced...": a log of a new name is
    /// created (with an event source of the same name), a selected one deleted. LogServiceSetup
    /// lists the logs again when this closes.
    /// </summary>
    public class AdvancedEventLogForm : Form
    {
        private ListBox EVENT_LOGS;
        private TextBox NEW_LOG_NAME;
        private Button BUTTON_CREATE;
        private Button BUTTON_DELETE;
        private Button BUTTON_CLOSE;

        /// <summary>
        /// Controls are placed by hand at fixed bounds inside a 284x249 client area.
        /// </summary>
        public AdvancedEventLogForm()
        {
            EVENT_LOGS = new ListBox();
            EVENT_LOGS.SetBounds(12, 12, 260, 160);
            NEW_LOG_NAME = new TextBox();
            NEW_LOG_NAME.SetBounds(12, 182, 170, 20);
            BUTTON_CREATE = new Button();
            BUTTON_CREATE.SetBounds(192, 180, 80, 23);
            BUTTON_CREATE.Text = "Create";
            BUTTON_CREATE.Click += new EventHandler(BUTTON_CREATE_Click);
            BUTTON_DELETE = new Button();
            BUTTON_DELETE.SetBounds(12, 214, 80, 23);
            BUTTON_DELETE.Text = "Delete";
            BUTTON_DELETE.Click += new EventHandler(BUTTON_DELETE_Click);
            BUTTON_CLOSE = new Button();
            BUTTON_CLOSE.SetBounds(192, 214, 80, 23);
            BUTTON_CLOSE.Text = "Close";
            // With ShowDialog, the DialogResult closes the form without a Click handler.
            // AcceptButton makes Enter do the same.
            BUTTON_CLOSE.DialogResult = DialogResult.OK;

            ClientSize = new System.Drawing.Size(284, 249);
            Controls.AddRange(new Control[] { EVENT_LOGS, NEW_LOG_NAME, BUTTON_CREATE, BUTTON_DELETE, BUTTON_CLOSE });
            AcceptButton = BUTTON_CLOSE;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Event Logs";

            // The list is filled here, so the form opens showing the current logs.
            listLogs();
        }

        private void listLogs()
        {
            EVENT_LOGS.Items.Clear();
            EVENT_LOGS.Items.AddRange(EventLogCapture.GetLogs());
        }

        private void BUTTON_CREATE_Click(object sender, EventArgs e)
        {
            try
            {
                string name = NEW_LOG_NAME.Text.Trim();
                // The source and the log take the same name, and the log comes into being with its
                // source. Empty names and existing logs are passed over, yet the box is still
                // cleared and the list refreshed. Creating a source needs administrator rights;
                // failures go to ShowError.
                if (name != string.Empty && !EventLog.Exists(name))
                    EventLog.CreateEventSource(name, name);
                NEW_LOG_NAME.Text = string.Empty;
                listLogs();
            }
            catch (Exception ex)
            {
                Global.ShowError(ex);
            }
        }

        private void BUTTON_DELETE_Click(object sender, EventArgs e)
        {
            try
            {
                // Deleting removes the log together with its sources. With nothing selected, the
                // list is only refreshed.
                if (EVENT_LOGS.SelectedItem != null)
                    EventLog.Delete(EVENT_LOGS.SelectedItem.ToString());
                listLogs();
            }
            catch (Exception ex)
            {
                Global.ShowError(ex);
            }
        }
    }
}
