/*
 * Shows the option groups of a device's configuration as a tree on the left and embeds a
 * borderless child Form for the selected option in the right panel. RefreshTab updates the tab
 * title and rebuilds the tree by reflecting over the array properties of ConfigDataStruct.
 * Selecting a node checks the password, disposes the current embedded form and creates a view
 * whose class name comes from the node's Tag. The embedded form lives in the shared
 * Device_s.activeOption, so it must be closed before a new one is assigned.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.ConfigMain;
using static EvriNor.ConfigProvider.DataTypes;
using System.Data;
using System.Net.NetworkInformation;
using System.Reflection;

namespace EvriNor
{
    public partial class DeviceTab : UserControl
    {
        private int _deviceID;
        private TabPage _tabPage;
        private Device_s _device;

        /// <summary>
        /// The page is kept so RefreshTab can rewrite its title; the fields are set before
        /// InitializeComponent runs.
        /// </summary>
        public DeviceTab(Device_s device, ref TabPage page)
        {
            _tabPage = page;
            _device = device;

            InitializeComponent();
        }


        /// <summary>
        /// Returns true when the device string contains '*', which marks unsaved changes; with
        /// onlyName true, only the title is updated and the tree is not rebuilt.
        /// </summary>
        public bool RefreshTab(bool onlyName = false)
        {
            bool modified = false;
            string tabTitle = "";

            if (_device.localConfig == null)
            {
                tabTitle = "New Device";
            }
            else
            {
                tabTitle = _device.GetString();

                if (tabTitle.Contains('*'))
                {
                    modified = true;
                }

            }

            // Tab Namen nur Ändern wenn sich auch wirklich was geändert hat
            if (tabTitle != _tabPage.Text)
            {
                _tabPage.Text = tabTitle;
            }

            if (onlyName) return modified;

            refreshOptionList();

            return modified;

        }

        /// <summary>
        /// Returns true without prompting when there is no config, no password, or the cached
        /// lastPassword still matches. Otherwise it prompts repeatedly until a correct entry, which
        /// is cached, or an empty entry or Cancel, which returns false.
        /// </summary>
        private bool validatePassword()
        {
            if (_device.localConfig == null) return true;

            if (!_device.localConfig.hasPassword()) return true;

            if(_device.localConfig.checkPassword(_device.lastPassword)) return true;

            while(true)
            {
                string pwd_input = Microsoft.VisualBasic.Interaction.InputBox("This configuration is password protected!\nPlease enter the password to continue:", "Password Required", "");

                if (pwd_input.Length == 0) return false;

                if (_device.localConfig.checkPassword(pwd_input))
                {
                    _device.lastPassword = pwd_input;
                    return true;
                }

                MessageBox.Show("Incorrect password!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }


        /**
         * list all options for the current configuration in the TreeView
        */
        private void refreshOptionList()
        {
            closeOption();

            if (_device.localConfig == null) return;

            // Liste aller Optionen des geladenen Config
           
            optionTree.Nodes.Clear();
            // The root node has no Tag, so selecting it falls back to the start view.
            TreeNode rootNode = new(_device.localConfig.getName());
            optionTree.Nodes.Add(rootNode);

            foreach(PropertyInfo p in typeof(ConfigDataStruct).GetProperties())
            {
                // Da Konfigurationsdaten im Strukturtyp öffentlich sind kann hier mit Reflection über alle öffentlichen Properties von ConfigDataStruct
                // iteriert werden. Wenn ein Feld im Datentyp nicht vorhanden ist dann wird der Wert auf null stehen und kann übersprungen werden
                object? value = p.GetValue(_device.localConfig.Data);

                // existiert der Wert und ist er ein Array von DataMain?
                if (value != null && p.PropertyType.IsArray && typeof(DataMain).IsAssignableFrom(p.PropertyType.GetElementType()))
                {
                    Array array = (Array)value;

                    // Titlenode
                    TreeNode groupNode = new TreeNode(string.Join(" ", p.Name.Split('_').TakeWhile(s => !char.IsDigit(s.Last())))) { Tag = p.Name };

                    // Sub Options
                    List<string> options = ((DataMain)array.GetValue(0)).getOptions(_device.localConfig);

                    // When sub-options exist, the group's Tag is emptied so that clicking the
                    // group shows the start view and only the child nodes open the property's
                    // view.
                    if(options.Count>0) {
                        groupNode.Tag = "";
                    }

                    foreach (string option in options)
                    {
                        TreeNode node = new TreeNode(option) { Tag = p.Name };
                        groupNode.Nodes.Add(node);
                    }

                    rootNode.Nodes.Add(groupNode);

                }
            

            }

            rootNode.Expand();

        }

        public Device_s getDevice()
        {
            return _device;
        }





        private void DeviceTab_Load(object sender, EventArgs e)
        {
            closeOption();
        }

        /// <summary>
        /// Removes, closes and disposes the current embedded form. If createNew is true, it then
        /// embeds frmStart and points the help file at the start page.
        /// </summary>
        private void closeOption(bool createNew = true)
        {
            
            if (_device.activeOption != null)
            {
                contentPanel.Controls.Remove(_device.activeOption);
                _device.activeOption.Close();
                _device.activeOption.Dispose();
                _device.activeOption = null;
            }

            if (!createNew) return;

            // rootnode ausgewählt -> Welcome Form
            _device.activeOption = (Form)Activator.CreateInstance(typeof(Views.frmStart));
            // A Form must have TopLevel set to false before it can be added as a child control of
            // the panel.
            _device.activeOption.TopLevel = false;
            _device.activeOption.FormBorderStyle = FormBorderStyle.None;
            _device.activeOption.Dock = DockStyle.Fill;
            _device.activeOption.Text = "frmMain";
            contentPanel.Controls.Add(_device.activeOption);
            _device.activeOption.Show();
            Program.helpFile = "EvriNor.HelpFiles.Start.rtf";

        }

        private void optionTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (optionTree.SelectedNode == null)
            {
                closeOption();
                return;
            }

            if(_device.localConfig == null)
            {
                closeOption();
                return;
            }

            // If the password is refused, the current view is left unchanged.
            if (!validatePassword()) return;

            // Closes without creating the start view, since a new view replaces it below.
            closeOption(false);

            // keine Unteroption ausgewählt
            if (optionTree.SelectedNode.Tag is not string viewName || viewName.Length == 0)
            {
                closeOption();
                return;
            }
                

            // tag sind die Form Parameter
            Program.helpFile = "EvriNor.HelpFiles." + viewName + ".rtf"; // Helpfile vom Frame

            // Klasse des Hilfsformular für gewählte Option ermitteln per Namen
            Type? viewType = Type.GetType("EvriNor.Views." + viewName);
            
            if(viewType == null)
            {
                // helpFile was already set for the missing view; closeOption resets it to the
                // start page.
                MessageBox.Show("Could not find view for " + viewName, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                closeOption();
                return;
            }
                
        

            // Activator.CreateInstance needs a public parameterless constructor on the view class.
            _device.activeOption = (Form)Activator.CreateInstance(viewType);
            _device.activeOption.TopLevel = false;
            _device.activeOption.FormBorderStyle = FormBorderStyle.None;
            _device.activeOption.Dock = DockStyle.Fill;
            _device.activeOption.Text = optionTree.SelectedNode.Text;
            contentPanel.Controls.Add(_device.activeOption);

         

            _device.activeOption.Show();
        }

        private void contentPanel_Paint(object sender, PaintEventArgs e)
        {
        }
    }
}
