/*
 * Two dialogs edit an ordered list of fax server entries. NSFailoverDialog shows the caller's
 * entries in a ListView, and each row's Tag holds the entry object itself. Add, remove and reorder
 * change only the rows until OK, which rebuilds the caller's list in row order. Add and Modify
 * open NSAddRemoveDialog with a snapshot of the listed entries, which is used for a duplicate
 * check. That dialog validates its input through validate_settings and writes into the entry it
 * was handed, so each accepted Modify records an undo action that OnFormClosed replays if the
 * outer dialog closes without OK.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

#nullable enable

namespace TalriVia
{
    partial class NSAddRemoveDialog : Form
    {
        /// <summary>
        /// Entries checked for a clashing URL; on Modify this includes the very entry being edited.
        /// </summary>
        readonly List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> servers;
        /// <summary>
        /// Entry written on OK; on Modify it is the row's own Tag object, so edits land in place.
        /// </summary>
        readonly DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER cas_server;

        public NSAddRemoveDialog(List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> servers, DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER cas_server, bool create)
        {
            this.servers = servers;
            this.cas_server = cas_server;
            // InitializeComponent creates the text boxes, so it must run before they are prefilled
            // below.
            InitializeComponent();
            if (create)
                this.Text = "Add Fax Server";
            else
            {
                this.ServerAddressTextBox.Text = cas_server.server_url;
                this.ServerDomainTextBox.Text = cas_server.cas_domain;
                this.Text = "Modify Fax Server";
            }
        }

        void MyCancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        void MyOKButton_Click(object sender, EventArgs e)
        {
            // validate_settings shows its own error box, so a failure simply returns and leaves
            // the dialog open; only the parsed domain is kept.
            if (!validate_settings(this, ServerAddressTextBox, ServerDomainTextBox, out _, out var cd))
                return;

            string targ_server_url = ServerAddressTextBox.Text.Trim();

            // duplicate check
            foreach (var srv in servers)
            {
                if (string.Compare(srv.server_url, targ_server_url, StringComparison.OrdinalIgnoreCase) == 0 &&
                    srv != cas_server) // we can change the domain name if server is same
                {
                    Program.show_error(this, "This server is already in the list.\r\n\r\n " + targ_server_url);
                    return;
                }
            }

            // store settings
            cas_server.server_url = ServerAddressTextBox.Text.Trim(); // do not show them, but use what the user has entered
            // Fields are written only after all checks pass, so a rejected OK leaves the entry
            // unchanged.
            cas_server.cas_server = cd.server;
            cas_server.cas_domain = cd.domain;
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Stops at the first failure, reporting it to the user and returning false.
        /// </summary>
        public static bool validate_settings(IWin32Window parent, TextBox ServerAddressTextBox, TextBox ServerDomainTextBox, out Uri? server_uri, out DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.CAS_DOMAIN cd)
        {
            // parse controls
            server_uri = null;
            try
            {
                server_uri = new Uri(ServerAddressTextBox.Text.Trim());
                if ((string.Compare(server_uri.Scheme, Uri.UriSchemeHttp, ignoreCase: true) != 0)
                    && (string.Compare(server_uri.Scheme, Uri.UriSchemeHttps, ignoreCase: true) != 0))
                    throw new Exception();
            }
            catch
            {
                Program.show_error(parent, $"Invalid fax server Url");
                // Out parameters must be assigned on every return path.
                cd = default;
                return false;
            }

            cd = new DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.CAS_DOMAIN(ServerDomainTextBox.Text.Trim());
            // A domain text that parses to an empty domain is rejected; the message shows the
            // expected form.
            if (cd.domain == string.Empty)
            {
                Program.show_error(parent, $"Invalid fax server domain format.\r\n\r\nMust be \\\\FAXDOMAIN\\FAXSERVER.");
                return false;
            }
            return true;
        }
    }

    partial class NSFailoverDialog : Form
    {
        /// <summary>
        /// The caller's list, replaced only in MyOKButton_Click.
        /// </summary>
        readonly List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> servers;
        /// <summary>
        /// Undo actions for in-place Modify edits, kept in the order made; replaying last-first
        /// means a row edited twice ends with its first values.
        /// </summary>
        readonly List<Action> modify_undo = new List<Action>();

        public NSFailoverDialog(List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> servers)
        {
            this.servers = servers;
            InitializeComponent();

            // add all servers
            foreach (var srv in servers)
            {
                var listitm = add_server_to_GUI_list(srv);
                // Only the first row is selected and focused.
                if (this.ServerListView.Items.Count == 1)
                {
                    listitm.Selected = true;
                    listitm.Focused = true;
                }
            }
        }

        System.Windows.Forms.ListViewItem add_server_to_GUI_list(DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER srv)
        {
            // add the server with given values
            var lvi = new ListViewItem(new string[] { srv.server_url, srv.cas_domain });
            // OK and Modify read the entry back from Tag, not from the row text.
            lvi.Tag = srv;
            this.ServerListView.Items.Add(lvi);
            // Arrow buttons appear once a second row exists.
            update_GUI();
            return lvi;
        }

        /// <summary>
        /// Current rows in display order, including unsaved adds and removals, for the duplicate
        /// check.
        /// </summary>
        List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER> listed_servers()
        {
            var list = new List<DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER>();
            foreach (ListViewItem lvi in this.ServerListView.Items)
                list.Add((DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER)lvi.Tag!);
            return list;
        }

        void update_GUI()
        {
            // With one row or none there is nothing to reorder, so the arrows are hidden; their
            // enabled state follows the selection.
            var multiple_servers = this.ServerListView.Items.Count > 1;
            this.ServerMoveUpButton.Visible = multiple_servers;
            this.ServerMoveDownButton.Visible = multiple_servers;
        }

        void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            var has_selection = this.ServerListView.SelectedItems.Count > 0;
            this.ModifyButton.Enabled = has_selection;
            this.RemoveButton.Enabled = has_selection;
            this.ServerMoveUpButton.Enabled = has_selection;
            this.ServerMoveDownButton.Enabled = has_selection;
        }

        void MyCancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Modify edits the caller's server in place; any way out but OK puts the old values back.
            if (this.DialogResult != DialogResult.OK)
                for (int i = modify_undo.Count - 1; i >= 0; i--)
                    modify_undo[i]();
            modify_undo.Clear();
            base.OnFormClosed(e);
        }

        void MyOKButton_Click(object sender, EventArgs e)
        {
            // Cancel leaves the caller's list as it was, since adds, removals and reordering only
            // touched rows until here.
            this.servers.Clear();

            foreach (ListViewItem lvi in this.ServerListView.Items)
                this.servers.Add((DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER)lvi.Tag!);

            this.DialogResult = DialogResult.OK;
        }

        void AddButton_Click(object sender, EventArgs e)
        {
            var server = DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER.new_CAS_SERVER();
            // The new entry joins the rows only if the sub-dialog returns OK; otherwise it is
            // dropped.
            using var dlg = new NSAddRemoveDialog(listed_servers(), server, create: true);
            if (dlg.ShowDialog(this) == DialogResult.OK)
                add_server_to_GUI_list(server);
        }

        void listView1_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            // ModifyButton_Click ignores both arguments, so nulls are passed.
            ModifyButton_Click(null!, null!);
        }

        void ModifyButton_Click(object sender, EventArgs e)
        {
            var selectedItems = this.ServerListView.SelectedItems;
            if (selectedItems.Count > 0)
            {
                var item = selectedItems[0];
                var server = (DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER)item.Tag!;
                // Saved before the sub-dialog, which writes into server directly.
                var old_url = server.server_url;
                var old_cas_server = server.cas_server;
                var old_domain = server.cas_domain;

                using var dlg = new NSAddRemoveDialog(listed_servers(), server, create: false);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Undo is recorded only on OK, because a cancelled sub-dialog never writes;
                    // the row text is then refreshed from the entry.
                    modify_undo.Add(() => { server.server_url = old_url; server.cas_server = old_cas_server; server.cas_domain = old_domain; });
                    item.SubItems[0].Text = server.server_url;
                    item.SubItems[1].Text = server.cas_domain;
                }
            }
        }

        void common_Server_move_Button_Click(object sender, EventArgs e)
        {
            var items = this.ServerListView.Items;
            // MultiSelect is off, so at most one row can be selected.
            if ((items.Count > 1) && (this.ServerListView.SelectedItems.Count == 1))
            {
                var item = this.ServerListView.SelectedItems[0];
                var index = item.Index;
                if (sender == this.ServerMoveUpButton)
                {
                    // up - must not be at the top yet
                    if (index > 0)
                    {
                        // Post-decrement: with index 2, the item is removed at 2 and reinserted at
                        // 1.
                        items.RemoveAt(index--);
                        items.Insert(index, item);
                    }
                }
                else
                {
                    // down - must not be at the bottom yet 
                    if (index < (items.Count - 1))
                    {
                        // With index 0 of 3 rows, removal leaves 2 rows and reinsertion at 1 makes
                        // it the second row.
                        items.RemoveAt(index++);
                        items.Insert(index, item);
                    }
                }
                // Returning focus to the list keeps keyboard navigation on the moved row.
                item.Focused = true;
                this.ServerListView.Focus();
            }
        }

        void RemoveButton_Click(object sender, EventArgs e)
        {
            var selectedItems = this.ServerListView.SelectedItems;
            if (selectedItems.Count > 0)
            {
                var item = selectedItems[0];
                var server = (DRIVERS_CONFIG.NS_CLIENT_XML.CAS_SERVER)item.Tag!;

                if (MessageBox.Show(this, "Remove selected server?\r\n\r\n" + server.server_url + "\r\n" + server.cas_domain, "Remove Server", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Only the row goes; the caller's list changes at OK, and undo for an earlier
                    // Modify of this entry still runs on cancel.
                    item.Remove();
                    update_GUI();
                }
            }
        }
    }
}
