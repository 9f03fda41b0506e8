using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace TalriVia
{
    /// <summary>
    /// Advanced setup of the fax drivers: every registry key and value of the drivers
    /// configuration (KEY and VALUE elements), shown under registry_root_name and edited on a
    /// copy of registry_config_input. After OK, casFaxSetup.RegistryConfig holds the edited copy.
    /// </summary>
    class FaxHardwareAdvanced : Form
    {
        public string registry_root_name;
        public XmlDocument registry_config_input;
        public CAS_FAX_SETUP casFaxSetup;

        public FaxHardwareAdvanced(Icon icon)
        {
            this.Icon = icon;
            this.Text = "Advanced Setup";
            this.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.ClientSize = new Size(620, 420);
            this.StartPosition = FormStartPosition.CenterParent;
            this.ShowInTaskbar = false;
            this.MinimizeBox = false;

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 40;
            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.Size = new Size(93, 27);
            ok.Location = new Point(412, 7);
            ok.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Size = new Size(93, 27);
            cancel.Location = new Point(515, 7);
            cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            this.AcceptButton = ok;
            this.CancelButton = cancel;

            casFaxSetup = new CAS_FAX_SETUP();
            casFaxSetup.Dock = DockStyle.Fill;
            this.Controls.Add(casFaxSetup);
            // Docked controls added later are laid out first. The button panel is added after
            // casFaxSetup, so it takes the bottom 40 pixels and the Fill control gets the rest.
            this.Controls.Add(buttons);
            this.Load += FaxHardwareAdvanced_Load;
        }

        void FaxHardwareAdvanced_Load(object sender, EventArgs e)
        {
            XmlDocument doc = new XmlDocument();
            // Loading the input's XML into a new document means the dialog edits a copy, and
            // registry_config_input stays unchanged even on Cancel. registry_root_name and
            // registry_config_input must be set before the form is shown, since Load reads them.
            doc.LoadXml(registry_config_input.OuterXml);
            casFaxSetup.show(registry_root_name, doc);
        }

        /// <summary>
        /// The keys as a tree, the values of the selected key as a list; the selected value's data
        /// is changed in the text box below the list.
        /// </summary>
        public class CAS_FAX_SETUP : UserControl
        {
            TreeView KeyTreeView = new TreeView();
            ListView ValueListView = new ListView();
            TextBox DataTextBox = new TextBox();
            Button SetButton = new Button();

            public XmlDocument RegistryConfig;

            public CAS_FAX_SETUP()
            {
                KeyTreeView.Dock = DockStyle.Left;
                KeyTreeView.Width = 220;
                KeyTreeView.HideSelection = false;
                KeyTreeView.AfterSelect += KeyTreeView_AfterSelect;

                ValueListView.Dock = DockStyle.Fill;
                ValueListView.View = View.Details;
                ValueListView.FullRowSelect = true;
                ValueListView.HideSelection = false;
                ValueListView.MultiSelect = false;
                ValueListView.Columns.Add("Name", 150);
                ValueListView.Columns.Add("Type", 80);
                ValueListView.Columns.Add("Data", 160);
                ValueListView.SelectedIndexChanged += ValueListView_SelectedIndexChanged;

                Panel edit = new Panel();
                edit.Dock = DockStyle.Bottom;
                edit.Height = 32;
                DataTextBox.Location = new Point(4, 4);
                DataTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                SetButton.Text = "Set";
                SetButton.Size = new Size(60, 25);
                SetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                SetButton.Click += SetButton_Click;
                edit.Controls.Add(DataTextBox);
                edit.Controls.Add(SetButton);
                // This keeps Set at the right edge with a 4-pixel margin and stretches the text
                // box to 4 pixels before it. For example, a panel 400 wide puts the button at x =
                // 400 - 60 - 4 = 336 and makes the text box 336 - 8 = 328 wide, ending at x = 332.
                edit.Resize += delegate
                {
                    SetButton.Location = new Point(edit.Width - SetButton.Width - 4, 3);
                    DataTextBox.Width = SetButton.Left - 8;
                };

                // The edit panel is added after the list, so it docks to the bottom first.
                // KeyTreeView is added last, so it takes the left 220 pixels before the right
                // panel fills the rest.
                Panel right = new Panel();
                right.Dock = DockStyle.Fill;
                right.Controls.Add(ValueListView);
                right.Controls.Add(edit);
                this.Controls.Add(right);
                this.Controls.Add(KeyTreeView);
            }

            public void show(string root_name, XmlDocument registry_config)
            {
                // RegistryConfig is the document being shown, not a copy, so Set writes into it
                // directly.
                RegistryConfig = registry_config;
                KeyTreeView.Nodes.Clear();
                TreeNode root = KeyTreeView.Nodes.Add(root_name);
                // The root node stands for the document element, so selecting the root lists the
                // values directly under it.
                root.Tag = registry_config.DocumentElement;
                add_keys(root, registry_config.DocumentElement);
                root.Expand();
                // Selecting the new root raises AfterSelect, which fills the value list.
                KeyTreeView.SelectedNode = root;
            }

            void add_keys(TreeNode tree_node, XmlNode key_node)
            {
                // The relative path matches only direct KEY children, so each key is added once
                // under its parent, and the recursion builds the deeper levels.
                foreach (XmlNode key in key_node.SelectNodes("KEY"))
                {
                    TreeNode n = tree_node.Nodes.Add(((XmlElement)key).GetAttribute("name"));
                    n.Tag = key;
                    add_keys(n, key);
                }
            }

            void KeyTreeView_AfterSelect(object sender, TreeViewEventArgs e)
            {
                ValueListView.Items.Clear();
                // The text box is cleared along with the list, since no value is selected after
                // the key changes.
                DataTextBox.Text = string.Empty;
                foreach (XmlNode value in ((XmlNode)e.Node.Tag).SelectNodes("VALUE"))
                {
                    ListViewItem lvi = new ListViewItem(new string[] { ((XmlElement)value).GetAttribute("name"), ((XmlElement)value).GetAttribute("type"), value.InnerText });
                    lvi.Tag = value;
                    ValueListView.Items.Add(lvi);
                }
            }

            void ValueListView_SelectedIndexChanged(object sender, EventArgs e)
            {
                // This event also fires when the selection is removed. Then the count is 0 and the
                // text box keeps its text.
                if (ValueListView.SelectedItems.Count > 0)
                    DataTextBox.Text = ((XmlNode)ValueListView.SelectedItems[0].Tag).InnerText;
            }

            void SetButton_Click(object sender, EventArgs e)
            {
                if (ValueListView.SelectedItems.Count > 0)
                {
                    // Both the XML value and the Data column (sub-item 2) are updated, so the list
                    // matches the document without reloading the key.
                    ListViewItem lvi = ValueListView.SelectedItems[0];
                    ((XmlNode)lvi.Tag).InnerText = DataTextBox.Text;
                    lvi.SubItems[2].Text = DataTextBox.Text;
                }
            }
        }
    }
}
