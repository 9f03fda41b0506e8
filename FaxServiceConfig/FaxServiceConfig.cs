/*
 * Runs the main window, which shows the fax service status and a live view of recent fax activity.
 * The constructor fills in localized texts, the banner, the time column width, the level tag of
 * each log-level menu item, the autoscroll state and the items shown for the current setup mode.
 * When the form is Shown, it refreshes the status, starts timer polling of the log and runs at
 * most one command-line action. Each tick moves new records into a cache capped at 2000. Rows that
 * pass the level filter go into the list view, also capped at 2000. Changing the level or the
 * direction rebuilds the list from the cache. Actions that need elevation set
 * Program.exit_runas_args and close the form instead of acting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalriVia
{
    internal partial class FaxServiceConfig : Form
    {
        public FaxServiceConfig(ref CMD_LINE cl)
        {
            // cl is stored before InitializeComponent, and every control access below must follow
            // InitializeComponent.
            this.cl = cl;
            InitializeComponent();
            this.TopTitlePanel.draw_for_main_program = true;
            this.Text = Program.strings[FaxServiceConfig_Strings.Application_title];
            this.MSFaxPlugInServicePromptLabel.Text = Program.strings[FaxServiceConfig_Strings.Plug_In_Service];
            this.BoldTopLabel.Text = Program.strings[FaxServiceConfig_Strings.Product_name];
            this.NormalTopLabel.Text = Program.strings[FaxServiceConfig_Strings.Product_description];
            this.BannerPictureBox.Image = Program.get_resource_bitmap(FaxServiceConfig_Bitmaps.Banner);
            // Called by hand now that the banner image is set, so the banner is placed before the
            // first real resize.
            TopTitlePanel_Resize(null, null);
            this.Icon = TalriVia.Properties.Resources.FaxMachine;
            using (var g = CreateGraphics())
            {
                // Sizes the time column to the current culture's text for a fixed sample time with
                // two-digit fields, plus 18 pixels of extra room.
                LogListView.Columns[0].Width = (int)Math.Ceiling(
                    g.MeasureString((new DateTime(2000, 12, 12, 12, 12, 12)).ToString(),
                       LogListView.Font).Width) + 18;
            }
            // Each Tag holds the level its item selects; common_log_level_MenuItem_Click casts it
            // back. WARNING matches the designer's checked Brief item and the initial
            // log_level_selected.
            BriefMenuItem.Tag = Utils.LogLevels.WARNING;
            DebugMenuItem.Tag = Utils.LogLevels.DEBUG;
            LogListView.fax_svc_cfg = this;
            // set_autoscroll updates both the flag and the button image, so the two stay in step
            // only if it is always used.
            set_autoscroll(true);
            set_list_direction_image();
            // The shield image appears only on Vista or later, on the two items whose handlers can
            // hand off to an elevated run.
            if (Program.fsu.cfg_Vista_or_above)
            {
                PropertiesMenuItem.DisplayStyle = DiagnosticsMenuItem.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            }
            // update_service_status_display also skips the plug-in label in NetSat mode, so hiding
            // it here keeps the two consistent.
            if (Program.setup_mode == SETUP_MODE.NetSat)
            {
                MSFaxPlugInServicePromptLabel.Visible = false;
                MSFaxPlugInServiceLabel.Visible = false;
            }
            // FaxServiceConfig_Shown checks Available before clicking this item, so the
            // command-line test is ignored outside IP fax mode.
            if (Program.setup_mode != SETUP_MODE.IPFax)
            {
                TestFaxConnectionMenuItem.Visible = false;
            }
        }

        /// <summary>
        /// Key of the message text in each record's info table; the details view lists every other
        /// key separately.
        /// </summary>
        private const string Message_str = "Message";
        private bool log_autoscroll;
        private FSP_LOG_FILE lf = new FSP_LOG_FILE(Program.fsu);
        /// <summary>
        /// Kept for the form's lifetime and handed to every read_log_records call made by
        /// get_latest_log_records.
        /// </summary>
        private FSP_LOG_CONTINUE lc = new FSP_LOG_CONTINUE();
        /// <summary>
        /// Oldest-first history of up to 2000 records, kept whatever the level filter; the list is
        /// rebuilt from it.
        /// </summary>
        private LinkedList<FSP_LOG_RECORD> log_record_cache = new LinkedList<FSP_LOG_RECORD>();
        /// <summary>
        /// Newest-on-top is the starting direction only on Vista or later; ListDirectionButton
        /// toggles it.
        /// </summary>
        private bool log_show_new_on_top = Program.fsu.cfg_Vista_or_above;
        private CMD_LINE cl;
        /// <summary>
        /// TopItem recorded on a navigation key down; a non-null value means a key-up check is
        /// pending.
        /// </summary>
        private ListViewItem top_lvi_pre_scroll = null;
        private Utils.LogLevels log_level_selected = Utils.LogLevels.WARNING;

        /// <summary>
        /// Order must match the image list indices 0 to 4 set in the designer, because values are
        /// cast to int as image indices.
        /// </summary>
        enum LOG_IMAGE
        {
            Normal,
            Success,
            Error,
            AutoscrollOn,
            AutoscrollOff
        };

        /// <summary>
        /// Win32 TaskDialog. If the entry point cannot be loaded the call throws;
        /// TestFaxConnectionMenuItem_Click catches that and falls back to a MessageBox.
        /// </summary>
        [DllImport("comctl32.dll", CharSet = CharSet.Unicode)]
        private static extern int TaskDialog(
            IntPtr hWndParent,
            IntPtr hInstance,
            string pszWindowTitle,
            string pszMainInstruction,
            string pszContent,
            int dwCommonButtons,
            IntPtr pszIcon,
            out TaskDialogResult pnButton
            );

        [Flags]
        public enum TaskDialogButtons : int
        {
            /// <summary>
            /// Values are the Win32 common-button flags for OK and Cancel.
            /// </summary>
            Ok = 0x1,
            Cancel = 0x8
        }

        [Flags]
        public enum TaskDialogIcon : int
        {
            /// <summary>
            /// Low 16 bits of the Win32 shield icon resource identifier, passed as an
            /// integer-valued pointer.
            /// </summary>
            SecurityShield = 0xFFFC
        }

        [Flags]
        public enum TaskDialogResult : int
        {
            IDOK = 0x1,
            IDCANCEL = 0x2
        }

        /// <summary>
        /// With elevation required, the form only records the run-as argument and closes. Otherwise
        /// the dialog runs modally and the status bar is refreshed, since the dialog may change
        /// service state.
        /// </summary>
        private void PropertiesButton_Click(object sender, EventArgs e)
        {
            if (Program.is_elevation_required())
            {
                Program.exit_runas_args = "/raprops";
                this.Close();
            }
            else
            {
                using (FaxProperties fp = new FaxProperties(null))
                {
                    fp.ShowDialog(this);
                }
                update_service_status_display();
            }
        }

        /// <summary>
        /// The HRESULT from TaskDialog is discarded; only the button result is returned.
        /// </summary>
        public TaskDialogResult TaskDialogShow(IntPtr handle, string messageTitle, string mainTitle, string mainContent, TaskDialogButtons taskDialogButtons, TaskDialogIcon taskDialogIcon)
        {
            TaskDialogResult tdr = TaskDialogResult.IDCANCEL;
            TaskDialog(handle, IntPtr.Zero, messageTitle, mainTitle,
                mainContent, (int)taskDialogButtons,
                new IntPtr((int)taskDialogIcon), out tdr);
            return tdr;
        }

        private void TestFaxConnectionMenuItem_Click(object sender, EventArgs e)
        {
            // A true Tag means the command line already asked for the test, so confirmation is
            // skipped.
            if (TestFaxConnectionMenuItem.Tag == null)
            {
                // Remains null when not on Vista or when TaskDialog threw; either case falls
                // through to the MessageBox.
                bool? confirmed = null;
                if (Program.fsu.cfg_Vista_or_above)
                {
                    try
                    {
                        confirmed = TaskDialogShow(this.Handle, this.Text, "The Windows fax service will be stopped during the VoIP Fax Support Test.\r\n\r\nContinue?",
                            null, TaskDialogButtons.Ok | TaskDialogButtons.Cancel, TaskDialogIcon.SecurityShield) == TaskDialogResult.IDOK;
                    }
                    catch { }
                }
                if (confirmed == null)
                {
                    confirmed = MessageBox.Show(this,
                        "The Windows fax service will be stopped during the VoIP Fax Support Test.\r\n\r\nContinue?",
                        this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
                }
                if (!confirmed.Value)
                {
                    return;
                }
            }
            // Cleared before either branch, so every later menu click asks for confirmation again.
            TestFaxConnectionMenuItem.Tag = null;
            if (Program.is_elevation_required())
            {
                Program.exit_runas_args = "/ratestfax";
                this.Close();
            }
            else
            {
                TestConnectionWizard.run_inside_unload_reload(this);
            }
        }

        /// <summary>
        /// The Windows fax service status is always shown; the plug-in status only outside NetSat
        /// mode.
        /// </summary>
        public void update_service_status_display()
        {
            WindowsFaxServiceLabel.Text = Program.fsu.get_service_status(Program.fsu.cfg_msfax_service_name);
            if (Program.setup_mode != SETUP_MODE.NetSat)
            {
                bool show_error;
                if (show_error = LDR_UTIL.is_with_error())
                {
                    // An error state shows yellow with an ini-file hint and reveals the link that
                    // shows the logged error.
                    MSFaxPlugInServiceLabel.BackColor = System.Drawing.Color.Yellow;
                    MSFaxPlugInServiceLabel.Text = Program.strings[FaxServiceConfig_Strings.Check_correct_ini_file];
                }
                else
                {
                    // Copying the Windows label's color undoes a yellow set by an earlier error
                    // refresh.
                    MSFaxPlugInServiceLabel.BackColor = WindowsFaxServiceLabel.BackColor;
                    MSFaxPlugInServiceLabel.Text = Program.fsu.get_service_status(Program.get_service_name());
                }
                ShowErrorLinkLabel.Visible = show_error;
            }
        }

        private void ShowErrorLinkLabel_Click(object sender, EventArgs e)
        {
            // The text logged by LDR_UTIL follows the localized explanation after a blank line.
            MessageBox.Show(this, Program.strings[FaxServiceConfig_Strings.The_plug_in_service_cannot_determine_solution_detail] + "\r\n\r\n " + LDR_UTIL.get_log_error(),
                Program.strings[FaxServiceConfig_Strings.Why_did_the_plug_in_service_stop],
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void FaxServiceConfig_Shown(object sender, EventArgs e)
        {
            // A first log read runs at once, so the list is not empty for the timer's first
            // interval. TopMost is then dropped, since the designer set it to bring the window up
            // in front. DoEvents lets the form paint before a command-line action opens a modal
            // dialog.
            update_service_status_display();
            LogUpdateTimer_Tick(null, null);
            LogUpdateTimer.Start();
            TopMost = false;
            Application.DoEvents();
            // At most one command-line action runs, in this priority: properties, then
            // diagnostics, then the fax test, whose item is hidden outside IP fax mode (.NET's
            // PerformClick skips an item that is not Available; Mono's clicks it).
            if (cl.do_cfg_props)
            {
                PropertiesMenuItem.PerformClick();
            }
            else if (cl.do_cfg_diags)
            {
                DiagnosticsMenuItem.PerformClick();
            }
            else if (cl.do_cfg_testfax && TestFaxConnectionMenuItem.Available)
            {
                // Tells the handler to skip its confirmation prompt.
                TestFaxConnectionMenuItem.Tag = true;
                TestFaxConnectionMenuItem.PerformClick();
            }
            // Brings the window forward again after any command-line action.
            Program.SetForegroundWindow(this.Handle);
        }

        // LogUpdateTimer event handler.

        private void LogUpdateTimer_Tick(object sender, EventArgs e)
        {
            // Records are added first, so the autoscroll step sees the new rows.
            get_latest_log_records();
            set_auto_update_log_position();
        }

        /// <summary>
        /// Scrolls only with autoscroll on and a non-empty list. Newest-on-top targets row 0;
        /// otherwise the last row, so 5 rows give index 4.
        /// </summary>
        private void set_auto_update_log_position()
        {
            int idx;
            if ((idx = LogListView.Items.Count) > 0 && log_autoscroll)
            {
                if (log_show_new_on_top)
                {
                    idx = 0;
                }
                else
                {
                    idx--;
                }
                LogListView.Items[idx].EnsureVisible();
            }
        }

        /// <summary>
        /// Drains every new record. The cache drops its oldest entry at 2000, so it never exceeds
        /// that count. BeginUpdate and EndUpdate batch the list changes into one repaint.
        /// </summary>
        private void get_latest_log_records()
        {
            var lr_list = lf.read_log_records(lc);
            if (lr_list.Count > 0)
            {
                LogListView.BeginUpdate();
                while (lr_list.Count > 0)
                {
                    var n = lr_list.First.Value;
                    lr_list.RemoveFirst();
                    if (log_record_cache.Count >= 2000)
                    {
                        log_record_cache.RemoveFirst();
                    }
                    log_record_cache.AddLast(n.node);
                    add_log_record_to_list(n);
                }
                LogListView.EndUpdate();
            }
        }

        /// <summary>
        /// Records whose level compares above the selected level are kept in the cache but get no
        /// row.
        /// </summary>
        private void add_log_record_to_list(FSP_LOG_RECORD lr)
        {
            if (lr.level > log_level_selected)
            {
                return;
            }
            string message;
            // A record without a Message entry gets an empty text, not null.
            if ((message = (string)lr.info[Message_str]) == null)
            {
                message = String.Empty;
            }
            LOG_IMAGE image = LOG_IMAGE.Normal;
            int is_error = 0;
            // Completed transfers count as success only with StatusNum 0. For example, message "M"
            // on a send with StatusNum 0, Name "A", Number "100" and PageCount "3" becomes "M, A
            // 100, 3 pages".
            switch (lr.type)
            {
                case FSP_LOG_RECORD.TYPE.SendCompleted:
                case FSP_LOG_RECORD.TYPE.ReceiveCompleted:
                    image = ((is_error = lr.info.get_int("StatusNum")) == 0) ? LOG_IMAGE.Success : LOG_IMAGE.Error;
                    if (is_error != 0)
                    {
                        message += (", " + lr.info.get_str("Status"));
                    }
                    if (lr.type == FSP_LOG_RECORD.TYPE.SendCompleted)
                    {
                        message += (", " + lr.info.get_str("Name"));
                        message += (" " + lr.info.get_str("Number"));
                    }
                    else
                    {
                        message += (", " + lr.info.get_str("RemoteCSID"));
                    }
                    message += ", " + lr.info.get_str("PageCount") + " pages";
                    break;
                case FSP_LOG_RECORD.TYPE.SendStarted:
                    message += (", " + lr.info.get_str("Name"));
                    message += (" " + lr.info.get_str("Number"));
                    break;
            }
            ListViewItem lv_i = new System.Windows.Forms.ListViewItem(
                new string[] { lr.time.ToString(), message });
            lv_i.ImageIndex = (int)image;
            // Red marks failed completions and records of the Error type.
            if (is_error != 0 || lr.type == FSP_LOG_RECORD.TYPE.Error)
            {
                lv_i.ForeColor = System.Drawing.Color.Red;
            }
            // The record is kept on the row for the details view opened by double-click or Enter.
            lv_i.Tag = lr;
            int lv_items_len = LogListView.Items.Count;
            // At 2000 rows the oldest row at the far end is removed first. In newest-on-top mode
            // that is the last row, and the new row goes in at index 0.
            if (log_show_new_on_top)
            {
                if (lv_items_len >= 2000)
                {
                    LogListView.Items[lv_items_len - 1].Remove();
                }
                LogListView.Items.Insert(0, lv_i);
            }
            else
            {
                if (lv_items_len >= 2000)
                {
                    LogListView.Items[0].Remove();
                }
                LogListView.Items.Add(lv_i);
            }
        }

        /// <summary>
        /// Builds the details text: the message, then every other info key as "key = value", then,
        /// for a nonzero StatusNum, the detailed text from FB_MSG when its message DLL is found.
        /// Any failure in that lookup only leaves the detail out.
        /// </summary>
        private void LogListView_DoubleClick(object sender, EventArgs e)
        {
            if (LogListView.SelectedItems.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                var lr = (FSP_LOG_RECORD)LogListView.SelectedItems[0].Tag;
                var message = (string)lr.info[Message_str];
                if (!String.IsNullOrEmpty(message))
                {
                    sb.AppendLine(message);
                    sb.AppendLine();
                }
                foreach (System.Collections.DictionaryEntry kv in lr.info)
                {
                    if ((string)kv.Key != Message_str)
                    {
                        sb.Append((string)kv.Key);
                        sb.Append(" = ");
                        sb.AppendLine((string)kv.Value);
                    }
                }
                {
                    var status_num = convert_error_int(lr.info.get_int("StatusNum"));
                    if (status_num != 0)
                    {
                        try
                        {
                            MESSAGE_DLL_RETURN mdr;
                            var m = FB_MSG.get_msg(status_num, out mdr);
                            if (mdr == MESSAGE_DLL_RETURN.DLL_FOUND &&
                                !String.IsNullOrEmpty(m.detailed_str))
                            {
                                sb.AppendLine();
                                sb.AppendLine("Detailed error:");
                                sb.AppendLine(m.detailed_str);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                MessageBox.Show(this, sb.ToString(), Program.strings[FaxServiceConfig_Strings.History], MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Maps a negative int to the unsigned value with the same bits. For example, -5 becomes 4,
        /// then -1 - 4 = -5, and the cast gives 4294967291.
        /// </summary>
        private static uint convert_error_int(int error)
        {
            if (error < 0)
            {
                error = -1 * error - 1;
                return (uint)(-1 - error);
            }
            return (uint)error;
        }

        // Log list view event handling.

        private void LogListView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case System.Windows.Forms.Keys.Enter:
                    LogListView_DoubleClick(null, null);
                    break;
                case System.Windows.Forms.Keys.PageDown:
                case System.Windows.Forms.Keys.PageUp:
                case System.Windows.Forms.Keys.End:
                case System.Windows.Forms.Keys.Home:
                case System.Windows.Forms.Keys.Up:
                case System.Windows.Forms.Keys.Down:
                    // Settles any check still pending from a repeated key down before recording
                    // the new TopItem. KeyUp then stops autoscroll if the view moved.
                    LogListView_KeyUp(null, null);
                    top_lvi_pre_scroll = LogListView.TopItem;
                    break;
                case System.Windows.Forms.Keys.Left:
                case System.Windows.Forms.Keys.Right:
                    break;
            }
        }

        /// <summary>
        /// The sender and args are unused, so KeyDown can call this with nulls.
        /// </summary>
        private void LogListView_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (top_lvi_pre_scroll != null)
            {
                if (LogListView.TopItem != top_lvi_pre_scroll)
                {
                    stop_auto_scroll();
                }
                top_lvi_pre_scroll = null;
            }
        }

        private void common_log_level_MenuItem_Click(object sender, EventArgs e)
        {
            // The items act as a radio group by unchecking every item except the sender;
            // CheckOnClick toggles the sender itself.
            var l = new ToolStripMenuItem[] {
                BriefMenuItem, DebugMenuItem,  };
            foreach (var i in l)
            {
                if (i != (ToolStripMenuItem)sender)
                {
                    i.Checked = false;
                }
            }

            log_level_selected = (Utils.LogLevels)((ToolStripMenuItem)sender).Tag;
            redraw_log_list_from_cache();
        }

        /// <summary>
        /// Clearing and re-adding from the oldest-first cache applies the current filter and
        /// direction. In newest-on-top mode each add inserts at 0, so the newest row ends at the
        /// top.
        /// </summary>
        private void redraw_log_list_from_cache()
        {
            LogListView.BeginUpdate();
            LogListView.Items.Clear();

            foreach (var i in log_record_cache)
            {
                add_log_record_to_list(i);
            }
            set_auto_update_log_position();
            LogListView.EndUpdate();
        }

        // Auto scroll control.

        private void AutoscrollButton_Click(object sender, EventArgs e)
        {
            set_autoscroll(!log_autoscroll);
        }

        private void set_autoscroll(bool autoscroll_state)
        {
            // The assignment inside the index both sets the flag and selects the On or Off image.
            AutoscrollButton.Image = LogImageList.Images[(log_autoscroll = autoscroll_state) ? (int)LOG_IMAGE.AutoscrollOn : (int)LOG_IMAGE.AutoscrollOff];
        }

        internal void stop_auto_scroll()
        {
            set_autoscroll(false);
        }

        private void AboutButton_Click(object sender, EventArgs e)
        {
            // "?" is shown if the executable's file version can't be read.
            string ver = "?";
            try
            {
                ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
            }
            catch { }
            using (AboutDialog ad = new AboutDialog(Program.strings[FaxServiceConfig_Strings.About_title],
                String.Format(Program.strings[FaxServiceConfig_Strings.Version], ver)))
            {
                ad.ShowDialog(this);
            }
        }

        private void MyCloseButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void ExploreLogMenuItem_Click(object sender, EventArgs e)
        {
            // The using disposes the returned Process handle. A null return is allowed there.
            // Mono's shell start runs no opener, so there the folder goes to the desktop's (xdg-open).
            using (FB_PORTABLE.Mono_Runtime != null ? System.Diagnostics.Process.Start("xdg-open", Program.fsu.cfg_fsp_log_path) : System.Diagnostics.Process.Start(Program.fsu.cfg_fsp_log_path)) { }
        }

        private void DiagnosticsMenuItem_Click(object sender, EventArgs e)
        {
            if (Program.is_elevation_required())
            {
                Program.exit_runas_args = "/radiags";
                this.Close();
            }
            else
            {
                using (InspectionWizard iw = new InspectionWizard(null))
                {
                    iw.ShowDialog(this);
                }
                update_service_status_display();
            }
        }

        private void TopTitlePanel_Resize(object sender, EventArgs e)
        {
            // The form's scaling in InitializeComponent can resize the panel before the banner
            // is assigned; the constructor calls this again once it is.
            if (BannerPictureBox.Image == null)
                return;
            // Places the banner so its right margin equals BoldTopLabel's left margin. For
            // example, panel right 686, image width 25 and label left 19 give left 642.
            var w = BannerPictureBox.Image.Width;
            BannerPictureBox.Left = TopTitlePanel.Right - w - BoldTopLabel.Left;
            BannerPictureBox.Width = w;
        }

        private void BannerPictureBox_Click(object sender, EventArgs e)
        {
            Program.launch_url(Program.strings[FaxServiceConfig_Strings.Company_quickfax_url]);
        }

        private void ListDirectionButton_Click(object sender, EventArgs e)
        {
            // Existing rows are in the old order, so the list is rebuilt from the cache after the
            // flag flips.
            log_show_new_on_top = !(log_show_new_on_top);
            set_list_direction_image();
            redraw_log_list_from_cache();
        }
        private void set_list_direction_image()
        {
            ListDirectionButton.Image = log_show_new_on_top ? TalriVia.Properties.Resources.UpArrow : TalriVia.Properties.Resources.DownArrow;
        }
    }
}
