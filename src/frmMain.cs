/*
 * The main window has File, Device and Help menus above a TabControl. Each page holds one
 * DeviceTab, which wraps a Device_s carrying the config, file path, password, connection and
 * protocol. Whenever the selected tab or its device's fields change, selectDevice copies that
 * device's config and protocol into Program's statics. Device exchanges run through deviceJob,
 * which disables the form and shows a formProgress until the task completes. A one-second timer
 * refreshes every tab, and a message filter turns F1 into help.
 */
using EvriNor.ConfigProvider;
using EvriNor.DeviceConnection;
using EvriNor.DeviceProtocol;
using EvriNor.Views;

namespace EvriNor
{
    /// <summary>
    /// The main window: a menu and one DeviceTab per Device_s.
    /// </summary>
    public class frmMain : Form, IMessageFilter
    {
        private MenuStrip menuStrip;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuDevice;
        private TabControl tabControl;
        /// <summary>
        /// Every second it calls RefreshTab(true) on every tab, not only the selected one.
        /// </summary>
        private System.Windows.Forms.Timer refreshTimer;

        public frmMain()
        {
            InitializeComponent();
            // The first tab is added once the window is shown, so its start page gets shown too.
            Shown += (s, e) => addTab(new Device_s());
            // The filter sees keys for every window on this thread's message loop, dialogs
            // included.
            Application.AddMessageFilter(this);
        }

        private DeviceTab selectedTab()
        {
            if (tabControl.SelectedTab == null) return null;
            // addTab puts exactly one control, the DeviceTab, on each page, and Controls[0] relies
            // on that.
            return (DeviceTab)tabControl.SelectedTab.Controls[0];
        }

        private Device_s selectedDevice()
        {
            // This returns null when no tab is selected.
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
            // The statics must point to the new device before RefreshTab runs, because the views
            // read them.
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
            // A tab that already holds a config is never overwritten. A tab with a connection but
            // no config takes the new one.
            if (tab == null || tab.getDevice().localConfig != null)
            {
                tab = addTab(new Device_s());
            }
            Device_s device = tab.getDevice();
            device.localConfig = config;
            device.filePath = path;
            device.lastPassword = "";
            // A new config from the menu has no path and stays unsaved, while a config opened from
            // a file starts out saved.
            if (path != null)
            {
                device.setSaved();
            }
            selectDevice();
            tab.RefreshTab();
        }

        private void newConfig_Click(object sender, EventArgs e)
        {
            // The menu item's text is the config name it was built from in InitializeComponent.
            showConfig(ConfigMain.getConfigByName(((ToolStripMenuItem)sender).Text), null);
        }

        private void open_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Configuration (*.swc)|*.swc|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            (ConfigMain config, bool success, string errorText) result;
            // Exceptions are folded into the same tuple, so every failure takes one error path.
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
            // Save on a tab with no path behaves like Save as.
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
            // Path and saved state change only after a successful write, so a failed Save as keeps
            // the old path.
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
                // The message covers both reasons setPassword can return false.
                MessageBox.Show("The password could not be set: it has more than 32 characters or no function slot is free.", "Set password", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The password is remembered only after setPassword accepted it.
            device.lastPassword = password;
            selectedTab().RefreshTab();
        }

        /// <summary>
        /// Asks before a tab with unsaved changes is closed; true when it may close.
        /// </summary>
        private bool confirmClose(DeviceTab tab)
        {
            // A false result from RefreshTab(true) is taken as "no unsaved changes", so the tab
            // closes without asking.
            if (!tab.RefreshTab(true)) return true;
            return MessageBox.Show("\"" + tab.Parent.Text + "\" has unsaved changes. Close it anyway?", "Close", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        private void closeTab_Click(object sender, EventArgs e)
        {
            DeviceTab tab = selectedTab();
            if (tab == null || !confirmClose(tab)) return;
            // The device is disconnected before its page goes, and a tab with no connection skips
            // this step.
            tab.getDevice().connection?.disconnect();
            TabPage page = tabControl.SelectedTab;
            // An empty tab with the start page takes the place of the last one (Mono also fails
            // when a TabControl loses its last page).
            if (tabControl.TabPages.Count == 1)
            {
                addTab(new Device_s());
            }
            // Mono leaves the selected index past the end when the selected page goes, so a
            // neighbouring page is selected first.
            int index = tabControl.TabPages.IndexOf(page);
            // Closing page 2 selects page 1, and closing page 0 selects page 1. If the page was
            // the only one, the tab added above is at index 1.
            tabControl.SelectedIndex = index > 0 ? index - 1 : 1;
            tabControl.TabPages.Remove(page);
            selectDevice();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            foreach (TabPage page in tabControl.TabPages)
            {
                // Each page is selected first, so its name and state are current when the question
                // is asked. The first No cancels the whole exit, and later tabs are not asked.
                tabControl.SelectedTab = page;
                if (!confirmClose((DeviceTab)page.Controls[0]))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void connect_Click(object sender, EventArgs e)
        {
            using ConnectDevice dialog = new ConnectDevice();
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            attach(dialog.Selected);
        }

        /// <summary>
        /// Connects to a device found by the scan and gives it to the selected tab (a new one when
        /// none is open).
        /// </summary>
        private void attach(Connection conn)
        {
            // The connection is opened before the protocol check, which is why an unsupported
            // version disconnects it again.
            if (!conn.connect())
            {
                MessageBox.Show("Can't connect to " + conn + ".", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Protocol protocol = Protocol.getProtocol(conn.ProtocolVersion, conn);
            if (protocol == null)
            {
                conn.disconnect();
                MessageBox.Show("The device's protocol version " + conn.ProtocolVersion + " is not supported.", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // A new tab is made only when none is selected.
            DeviceTab tab = selectedTab() ?? addTab(new Device_s());
            Device_s device = tab.getDevice();
            // Any earlier connection of this tab is closed before the new one replaces it.
            device.connection?.disconnect();
            device.connection = conn;
            device.protocol = protocol;
            selectDevice();
            tab.RefreshTab(true);
            // UInt32.MaxValue: the device holds no configuration or did not report its checksum.
            if (device.localConfig != null && conn.ConfigCRC != UInt32.MaxValue && conn.ConfigCRC != device.localConfig.getChecksum()
                && MessageBox.Show("The device holds another configuration than this tab. Read the device's configuration?", "Connect", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // This reads into the same tab, because it is still the selected one.
                readConfig_Click(this, EventArgs.Empty);
            }
        }

        private void disconnect_Click(object sender, EventArgs e)
        {
            Device_s device = selectedDevice();
            // There is no null check here; the Device menu enables Disconnect only while the
            // selected device has a protocol.
            device.connection.disconnect();
            device.connection = null;
            device.protocol = null;
            selectDevice();
            selectedTab().RefreshTab(true);
        }

        /// <summary>
        /// Runs a Protocol exchange with a formProgress shown; a failure shows Protocol's text.
        /// </summary>
        private async Task<bool> deviceJob(string title, Func<formProgress, Task<(bool, string)>> job)
        {
            formProgress progress = new formProgress();
            // Disabling the form blocks menu use during the exchange. The progress window is
            // modeless, so the await keeps the message loop running and the window can paint.
            Enabled = false;
            progress.Show(this);
            (bool success, string errorText) result = await job(progress);
            progress.Close();
            Enabled = true;
            if (!result.success)
            {
                MessageBox.Show(result.errorText, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result.success;
        }

        private async void readConfig_Click(object sender, EventArgs e)
        {
            DeviceTab tab = selectedTab();
            Device_s device = tab.getDevice();
            ConfigMain config = null;
            if (!await deviceJob("Read configuration", async progress =>
            {
                // The current config is passed in, and the third item of the result becomes the
                // tab's new config.
                var result = await device.protocol.readConfig(device.connection.DeviceMac, progress, device.localConfig);
                config = result.Item3;
                return (result.Item1, result.Item2);
            })) return;
            // The config is replaced only after deviceJob reports success, so a failed read leaves
            // the old one.
            device.localConfig = config;
            device.lastPassword = "";
            device.setSaved();
            selectDevice();
            tab.RefreshTab();
        }

        private async void writeConfig_Click(object sender, EventArgs e)
        {
            DeviceTab tab = selectedTab();
            Device_s device = tab.getDevice();
            if (!await deviceJob("Write configuration", progress => device.protocol.writeConfig(device.localConfig, device.connection.DeviceMac, progress))) return;
            // After a successful write the device and the file-independent saved state match, so
            // the tab is marked saved.
            device.setSaved();
            tab.RefreshTab(true);
        }

        private async void updateFirmware_Click(object sender, EventArgs e)
        {
            Device_s device = selectedDevice();
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "Firmware (*.bin)|*.bin|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The whole file is read into memory before the exchange, and its length is reported
            // afterwards.
            byte[] firmware = File.ReadAllBytes(dialog.FileName);
            if (await deviceJob("Update firmware", progress => device.protocol.writeUpdate(firmware, device.connection.DeviceMac, progress)))
            {
                MessageBox.Show("The firmware (" + firmware.Length + " bytes) was written.", "Update firmware", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private async void setClock_Click(object sender, EventArgs e)
        {
            Device_s device = selectedDevice();
            // This call runs without deviceJob, so no progress window appears and the form stays
            // enabled.
            var result = await device.protocol.setRTC(device.connection.DeviceMac);
            MessageBox.Show(result.Item1 ? "The device clock was set to this computer's time." : result.Item2, "Set clock", MessageBoxButtons.OK, result.Item1 ? MessageBoxIcon.Information : MessageBoxIcon.Error);
        }

        private void liveChannels_Click(object sender, EventArgs e)
        {
            using LiveChannels dialog = new LiveChannels(selectedDevice());
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Offers only what the selected tab's connection and configuration allow.
        /// </summary>
        private void menuDevice_DropDownOpening(object sender, EventArgs e)
        {
            Device_s device = selectedDevice();
            // A protocol is set only by attach after a successful connect with a supported
            // version.
            bool connected = device?.protocol != null;
            foreach (ToolStripItem item in menuDevice.DropDownItems)
            {
                item.Enabled = connected;
            }
            // Connect is always offered. The indices below follow the order of the items in
            // InitializeComponent: 3 is Write configuration, 5 is Set clock and 6 is Live
            // channels.
            menuDevice.DropDownItems[0].Enabled = true;
            menuDevice.DropDownItems[3].Enabled = connected && device.localConfig != null;
            // Set clock also needs a config that reports a clock.
            menuDevice.DropDownItems[5].Enabled = connected && device.localConfig?.hasRTC() == true;
            menuDevice.DropDownItems[6].Enabled = connected && device.localConfig != null;
        }

        private void refreshTimer_Tick(object sender, EventArgs e)
        {
            // A page can change to unsaved between ticks, and RefreshTab(true) is how each tab
            // picks that up.
            foreach (TabPage page in tabControl.TabPages)
            {
                ((DeviceTab)page.Controls[0]).RefreshTab(true);
            }
        }

        private void help_Click(object sender, EventArgs e)
        {
            // A null stream means no embedded resource carries the name in Program.helpFile.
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
        /// Mono runs no menu shortcut keys, and a key pressed in a hosted view does not reach this
        /// form, so F1 is caught before any control gets it.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            const int WM_KEYDOWN = 0x100;
            // For a key-down message, WParam holds the virtual key code. Returning true swallows
            // F1, so no control receives it.
            if (m.Msg != WM_KEYDOWN || (Keys)(int)m.WParam != Keys.F1) return false;
            help_Click(this, EventArgs.Empty);
            return true;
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

            menuDevice = new ToolStripMenuItem("&Device");
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("&Connect...", null, connect_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("&Disconnect", null, disconnect_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("&Read configuration", null, readConfig_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("&Write configuration", null, writeConfig_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("Update &firmware...", null, updateFirmware_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("Set &clock", null, setClock_Click));
            menuDevice.DropDownItems.Add(new ToolStripMenuItem("&Live channels...", null, liveChannels_Click));
            menuDevice.DropDownOpening += menuDevice_DropDownOpening;
            menuStrip.Items.Insert(1, menuDevice);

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
