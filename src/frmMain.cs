using EvriNor.ConfigProvider;

namespace EvriNor
{
    /// <summary>
    /// The main window: a menu and one DeviceTab per Device_s.
    /// </summary>
    public class frmMain : Form
    {
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuFile;
        private TabControl tabControl;
        private System.Windows.Forms.Timer refreshTimer;

        public frmMain()
        {
            InitializeComponent();
            // The first tab is added once the window is shown, so its start page gets shown too.
            Shown += (s, e) => addTab(new Device_s());
        }

        private DeviceTab selectedTab()
        {
            if (tabControl.SelectedTab == null) return null;
            return (DeviceTab)tabControl.SelectedTab.Controls[0];
        }

        private Device_s selectedDevice()
        {
            return selectedTab()?.getDevice();
        }

        /// <summary>
        /// The views and ConfigMain work on Program.activeConfig and Program.deviceProtocol, so
        /// they always follow the selected tab.
        /// </summary>
        private void selectDevice()
        {
            Device_s device = selectedDevice();
            Program.activeConfig = device?.localConfig;
            Program.deviceProtocol = device?.protocol;
        }

        private DeviceTab addTab(Device_s device)
        {
            TabPage page = new TabPage();
            DeviceTab tab = new DeviceTab(device, ref page) { Dock = DockStyle.Fill };
            page.Controls.Add(tab);
            tabControl.TabPages.Add(page);
            tabControl.SelectedTab = page;
            selectDevice();
            tab.RefreshTab();
            return tab;
        }

        /// <summary>
        /// Shows a configuration in the selected tab while that tab holds none, else in a new tab.
        /// </summary>
        private void showConfig(ConfigMain config, string path)
        {
            DeviceTab tab = selectedTab();
            if (tab == null || tab.getDevice().localConfig != null)
            {
                tab = addTab(new Device_s());
            }
            Device_s device = tab.getDevice();
            device.localConfig = config;
            device.filePath = path;
            device.lastPassword = "";
            if (path != null)
            {
                device.setSaved();
            }
            selectDevice();
            tab.RefreshTab();
        }

        private void newConfig_Click(object sender, EventArgs e)
        {
            showConfig(ConfigMain.getConfigByName(((ToolStripMenuItem)sender).Text), null);
        }

        private void open_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Configuration (*.swc)|*.swc|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            (ConfigMain config, bool success, string errorText) result;
            try
            {
                result = ConfigMain.loadFromFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                result = (null, false, ex.Message);
            }
            // loadFromFile reports success with no config when the config inside can't be used,
            // so only a config counts as opened; the text says why there is none.
            if (result.config == null)
            {
                MessageBox.Show(result.errorText, "Open", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            showConfig(result.config, dialog.FileName);
        }

        private void save(bool askPath)
        {
            Device_s device = selectedDevice();
            if (device?.localConfig == null) return;

            string path = device.filePath;
            if (askPath || path == null)
            {
                SaveFileDialog dialog = new SaveFileDialog() { Filter = "Configuration (*.swc)|*.swc", DefaultExt = "swc" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
            }
            if (!ConfigMain.saveToFile(device.localConfig, path, out string errorText))
            {
                MessageBox.Show(errorText, "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            device.filePath = path;
            device.setSaved();
            selectedTab().RefreshTab(true);
        }

        private void setPassword_Click(object sender, EventArgs e)
        {
            Device_s device = selectedDevice();
            if (device?.localConfig == null) return;

            string password = Microsoft.VisualBasic.Interaction.InputBox("New password (at most 32 characters, empty removes it):", "Set password", "");
            if (!device.localConfig.setPassword(password))
            {
                MessageBox.Show("The password could not be set: it has more than 32 characters or no function slot is free.", "Set password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            device.lastPassword = password;
            selectedTab().RefreshTab();
        }

        /// <summary>
        /// Asks before a tab with unsaved changes is closed; true when it may close.
        /// </summary>
        private bool confirmClose(DeviceTab tab)
        {
            if (!tab.RefreshTab(true)) return true;
            return MessageBox.Show("\"" + tab.Parent.Text + "\" has unsaved changes. Close it anyway?", "Close", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void closeTab_Click(object sender, EventArgs e)
        {
            DeviceTab tab = selectedTab();
            if (tab == null || !confirmClose(tab)) return;
            tab.getDevice().connection?.disconnect();
            TabPage page = tabControl.SelectedTab;
            // An empty tab with the start page takes the place of the last one (Mono also fails
            // when a TabControl loses its last page).
            if (tabControl.TabPages.Count == 1)
            {
                addTab(new Device_s());
            }
            tabControl.TabPages.Remove(page);
            selectDevice();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (TabPage page in tabControl.TabPages)
            {
                tabControl.SelectedTab = page;
                if (!confirmClose((DeviceTab)page.Controls[0]))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            foreach (TabPage page in tabControl.TabPages)
            {
                ((DeviceTab)page.Controls[0]).RefreshTab(true);
            }
        }

        private void help_Click(object sender, EventArgs e)
        {
            Stream stream = typeof(Program).Assembly.GetManifestResourceStream(Program.helpFile);
            if (stream == null)
            {
                MessageBox.Show("There is no help for this page.", "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RichTextBox text = new RichTextBox() { ReadOnly = true, Dock = DockStyle.Fill };
            text.LoadFile(stream, RichTextBoxStreamType.RichText);
            Form help = new Form() { Text = "Help", ClientSize = new Size(600, 400), StartPosition = FormStartPosition.CenterParent };
            help.Controls.Add(text);
            help.Show(this);
        }

        /// <summary>
        /// Mono runs no menu shortcut keys, so F1 is caught here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                help_Click(this, EventArgs.Empty);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void InitializeComponent()
        {
            menuStrip = new MenuStrip();
            menuFile = new ToolStripMenuItem("&File");
            tabControl = new TabControl();
            refreshTimer = new System.Windows.Forms.Timer();

            ToolStripMenuItem menuNew = new ToolStripMenuItem("&New");
            foreach (string name in ConfigMain.getConfigNames())
            {
                menuNew.DropDownItems.Add(name, null, newConfig_Click);
            }
            menuFile.DropDownItems.Add(menuNew);
            menuFile.DropDownItems.Add(new ToolStripMenuItem("&Open...", null, open_Click));
            menuFile.DropDownItems.Add(new ToolStripMenuItem("&Save", null, (s, e) => save(false)));
            menuFile.DropDownItems.Add(new ToolStripMenuItem("Save &as...", null, (s, e) => save(true)));
            menuFile.DropDownItems.Add(new ToolStripMenuItem("Set &password...", null, setPassword_Click));
            menuFile.DropDownItems.Add(new ToolStripMenuItem("&Close tab", null, closeTab_Click));
            menuFile.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, (s, e) => Close()));
            menuStrip.Items.Add(menuFile);
            ToolStripMenuItem menuHelp = new ToolStripMenuItem("&Help");
            menuHelp.DropDownItems.Add(new ToolStripMenuItem("&Help for this page", null, help_Click) { ShortcutKeyDisplayString = "F1" });
            menuStrip.Items.Add(menuHelp);

            tabControl.Dock = DockStyle.Fill;
            tabControl.SelectedIndexChanged += (s, e) => selectDevice();

            refreshTimer.Interval = 1000;
            refreshTimer.Tick += refreshTimer_Tick;
            refreshTimer.Start();

            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 700);
            Controls.Add(tabControl);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Text = "EvriNor";
            FormClosing += frmMain_FormClosing;
        }
    }
}
