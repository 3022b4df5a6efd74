/*
 * Shows the active configuration's channel names as a tree, and either renames them or lets the
 * user pick one. UpdateChannelList splits each name on dots into nested folder nodes that end in a
 * channel leaf, and the leaf's Tag holds the config entry. The parameterless constructor builds a
 * rename view, where a double-click opens an input box. The other two constructors set select
 * mode: AfterSelect turns the highlighted leaf into a channel number, and the Select button, a
 * double-click or the callback consumes it through getSelectedChannel.
 */
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EvriNor.Views
{
    public class Channel_Names_0001 : Form
    {
        ushort _oldChannel = 0;
        /// <summary>
        /// False only for the rename view built by the parameterless constructor; both constructors
        /// that take an old channel set it, and the double-click handler branches on it.
        /// </summary>
        bool _channelSelect = false;
        /// <summary>
        /// Zero means no channel is picked. Select refuses zero, and Cancel or the close box
        /// resets to zero, so callers read zero as nothing chosen.
        /// </summary>
        ushort _selectedChannel = 0;
        /// <summary>
        /// When set, a double-click in select mode calls this instead of closing the form; the
        /// callback gets no arguments, so it must read the pick through getSelectedChannel.
        /// </summary>
        Action _selectCallback = null;

        private IContainer components = null;
        private TreeView treeView1;
        private Button button1;
        private Button button2;

        public ushort getSelectedChannel()
        {
            return _selectedChannel;
        }

        /// <summary>
        /// Rename view: the tree fills the form and both buttons are hidden, so a double-click is
        /// the only action.
        /// </summary>
        public Channel_Names_0001()
        {
            InitializeComponent();
            treeView1.Dock = DockStyle.Fill;
            button1.Visible = false;
            button2.Visible = false;
        }

        /// <summary>
        /// Select mode with Select and Cancel visible; the tree keeps its designer top docking, so
        /// the buttons below it stay uncovered.
        /// </summary>
        public Channel_Names_0001(ushort oldChannel)
        {
            InitializeComponent();
            _channelSelect = true;
            _oldChannel = oldChannel;
        }

        /// <summary>
        /// Select mode without buttons: the tree fills the form and a double-click goes to the
        /// callback.
        /// </summary>
        public Channel_Names_0001(Action selectCallback, ushort oldChannel)
        {
            InitializeComponent();
            _channelSelect = true;
            _oldChannel = oldChannel;
            _selectCallback = selectCallback;
            treeView1.Dock = DockStyle.Fill;
            button1.Visible = false;
            button2.Visible = false;
        }

        private void Channel_Names_0001_Load(object sender, EventArgs e)
        {
            treeView1.NodeMouseDoubleClick += TreeView1_NodeMouseDoubleClick;
            UpdateChannelList();
        }

        /// <summary>
        /// Rebuilds the whole tree from the config, which is why it also runs after a rename. For
        /// example, "Audio.Left.Mic" becomes folder Audio, with folder Left inside it and the
        /// channel Mic inside that.
        /// </summary>
        private void UpdateChannelList()
        {
            treeView1.BeginUpdate();
            treeView1.Nodes.Clear();
            // Built-in sorting stays off because sortGroups below sets the order itself.
            treeView1.Sorted = false;

            foreach (var entry in Program.activeConfig.Data.Channel_Names_0001)
            {
                string full = entry?.Name;
                // Null entries, blank names and names starting with "tmp." never appear in the
                // tree.
                if (string.IsNullOrWhiteSpace(full) || full.StartsWith("tmp."))
                    continue;

                // Segments are trimmed and empty ones dropped, so " A..B " yields the two segments
                // A and B.
                var cleaned = full.Split('.').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                // A name of only dots and spaces leaves no segment, so it is skipped too.
                if (cleaned.Length == 0)
                    continue;

                TreeNodeCollection currentNodes = treeView1.Nodes;

                if (cleaned.Length == 1)
                {
                    // Keys carry a C: or F: prefix so that a channel and a folder with the same
                    // text can sit at one level. A later name that matches an existing key,
                    // ignoring case, is dropped, and the first entry's leaf stays.
                    string key = "C:" + cleaned[0].ToUpperInvariant();
                    if (!currentNodes.ContainsKey(key))
                    {
                        var leaf = currentNodes.Add(key, cleaned[0]);
                        leaf.Tag = entry;
                    }
                    continue;
                }

                for (int i = 0; i < cleaned.Length - 1; i++)
                {
                    string folderName = cleaned[i];
                    string key = "F:" + folderName.ToUpperInvariant();

                    if (!currentNodes.ContainsKey(key))
                        currentNodes.Add(key, folderName);

                    currentNodes = currentNodes[key].Nodes;
                }

                string channelName = cleaned[^1];
                string channelKey = "C:" + channelName.ToUpperInvariant();

                if (!currentNodes.ContainsKey(channelKey))
                {
                    var leaf = currentNodes.Add(channelKey, channelName);
                    leaf.Tag = entry;
                }
            }

            // Declared as null first so the lambda can call itself for each child collection. At
            // every level, folders come before channels, and each group is sorted by text,
            // ignoring case under the current culture.
            Action<TreeNodeCollection> sortGroups = null;
            sortGroups = (nodes) =>
            {
                var folders = new List<TreeNode>();
                var channels = new List<TreeNode>();

                foreach (TreeNode node in nodes)
                {
                    if (node.Name.StartsWith("F:"))
                        folders.Add(node);
                    else
                        channels.Add(node);
                }

                folders.Sort((a, b) =>
                    string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));

                channels.Sort((a, b) =>
                    string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));

                // Nodes are removed and re-added in sorted order; their keys, Tags and children go
                // with them.
                nodes.Clear();

                foreach (var folder in folders)
                {
                    nodes.Add(folder);
                    sortGroups(folder.Nodes);
                }

                foreach (var ch in channels)
                {
                    nodes.Add(ch);
                    sortGroups(ch.Nodes);
                }
            };

            sortGroups(treeView1.Nodes);
            treeView1.EndUpdate();
        }

        private void TreeView1_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {            
            if (_channelSelect == false)
            {
                // Folders have no Tag, so double-clicking one in the rename view does nothing.
                if (e.Node.Tag is not EvriNor.ConfigProvider.DataTypes.Channel_Names_0001 data) return;

                string newName = Microsoft.VisualBasic.Interaction.InputBox("New Channel Name:", "Rename Channel", data.Name);

                // The input box returns an empty string on Cancel, so an empty result leaves the
                // name unchanged.
                if (newName == null || newName.Length == 0) return;

                data.renameChannel(newName);
                // The tree is rebuilt so the renamed channel moves to the folder and position its
                // new name implies.
                UpdateChannelList();
                return;
            }
            if (_selectCallback != null)
            {
                _selectCallback();
                return;
            }
            // A double-click on a folder leaves the pick at zero, so the dialog stays open.
            if (_selectedChannel == 0) return;
            DialogResult = DialogResult.OK;
            this.Close();
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Cleared first, so highlighting a folder drops any earlier pick.
            _selectedChannel = 0;
            if (e.Node.Tag is not EvriNor.ConfigProvider.DataTypes.Channel_Names_0001 data) return;
            // The channel number is looked up by the entry's name; a zero result counts as nothing
            // picked.
            _selectedChannel = EvriNor.ConfigProvider.DataTypes.Channel_Names_0001.getChannelByName(data.Name);
        }

        private void button2_Click(object sender, EventArgs e)
        {
            _selectedChannel = 0;
            this.Close();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (_selectedChannel == 0)
            {
                MessageBox.Show("No channel selected", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Only Select and a double-click on a channel confirm the choice; the close box clears it
        /// as Cancel does.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK) _selectedChannel = 0;
            base.OnFormClosing(e);
        }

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
            treeView1 = new TreeView();
            button1 = new Button();
            button2 = new Button();
            SuspendLayout();
            // 
            // treeView1
            // 
            treeView1.Dock = DockStyle.Top;
            treeView1.Location = new Point(0, 0);
            treeView1.Name = "treeView1";
            treeView1.Size = new Size(512, 285);
            treeView1.TabIndex = 0;
            treeView1.AfterSelect += treeView1_AfterSelect;
            // 
            // button1
            // 
            button1.Location = new Point(397, 291);
            button1.Name = "button1";
            button1.Size = new Size(103, 38);
            button1.TabIndex = 1;
            button1.Text = "Select";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.Location = new Point(12, 291);
            button2.Name = "button2";
            button2.Size = new Size(103, 38);
            button2.TabIndex = 2;
            button2.Text = "Cancel / Clear";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // Channel_Names_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(512, 333);
            Controls.Add(button2);
            Controls.Add(button1);
            Controls.Add(treeView1);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "Channel_Names_0001";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Channel Select";
            Load += Channel_Names_0001_Load;
            ResumeLayout(false);
        }
    }
}
