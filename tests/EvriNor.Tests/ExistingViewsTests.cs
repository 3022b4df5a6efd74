/*
 * Drives the channel, output and smart output views of a PowerBoxX2 configuration the way a user
 * would. New channels are named through selectChannel's input boxes, and outputs pick a channel
 * through the channel browser opened as a modal dialog. Numeric cells are typed into through the
 * grid's editing control. Grid fields and click handlers are reached by reflection, and Dialogs or
 * a local timer answers the modal windows. Each test sets Program.activeConfig first, and the
 * views it builds use that configuration.
 */
using EvriNor.ConfigProvider;
using System.Reflection;

namespace EvriNor.Tests
{
    public class ExistingViewsTests
    {
        private static DataGridView grid(Form form)
        {
            return (DataGridView)form.GetType().GetField("dataGridView1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void click(Form form, int column, int row)
        {
            // The handler gets only the cell coordinates; its sender is null.
            form.GetType().GetMethod("dataGridView1_CellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, new DataGridViewCellEventArgs(column, row) });
        }

        /// <summary>
        /// Types text into a cell through the grid's own editing control, as a user does.
        /// </summary>
        private static void edit(Form form, int row, int column, string text)
        {
            DataGridView view = grid(form);
            view.CurrentCell = view.Rows[row].Cells[column];
            // BeginEdit returns false on a cell it cannot edit, so a read-only cell fails here
            // instead of silently taking nothing.
            Assert.True(view.BeginEdit(true));
            view.EditingControl.Text = text;
            view.EndEdit();
        }

        [Fact]
        public void NewChannelIsNamedThenRenamedAndPickedAsAnOutputsChannel()
        {
            ConfigMain config = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            Program.activeConfig = config;
            ushort channel, fan;
            // The inputs answer the input boxes in order: two new names, then one differing from
            // the first only in case, then an empty one.
            using (var d = new Dialogs("Pump.Current", "Fan", "PUMP.current", ""))
            {
                channel = DataTypes.Channel_Names_0001.selectChannel(0, true);
                fan = DataTypes.Channel_Names_0001.selectChannel(0, true);
                // A name that exists already is refused and asked for again; empty gives up.
                Assert.Equal(0, DataTypes.Channel_Names_0001.selectChannel(0, true));
                Assert.Contains("Channel: Channel name already exist!", d.Shown);
                // Renaming Fan to another case of an existing name is refused, and renameChannel
                // returns the name it keeps, still "Fan".
                Assert.Equal("Fan", config.Data.Channel_Names_0001[fan - 1].renameChannel("pump.CURRENT"));
            }
            Assert.Equal("Pump.Current", DataTypes.Channel_Names_0001.getChannelName(channel));
            // Channel numbers start at 1, so channel - 1 is the list index.
            config.Data.Channel_Names_0001[channel - 1].renameChannel("Motor. Current");
            // A name of only dots and spaces is no channel to list, and the others still are.
            config.Data.Channel_Names_0001[fan - 1].renameChannel(". .");

            using var browser = new Views.Channel_Names_0001();
            browser.Show();
            TreeView tree = (TreeView)browser.Controls.OfType<TreeView>().Single();
            // The name is split at its dot: "Motor" keys the group node F:MOTOR, and " Current",
            // without its space, is that node's one child.
            Assert.Equal("Current", tree.Nodes["F:MOTOR"].Nodes.Cast<TreeNode>().Single().Text);

            using var outputs = new Views.Outputs_0001();
            outputs.Show();
            tree.SelectedNode = tree.Nodes["F:MOTOR"].Nodes[0];
            // The picker is a modal dialog of its own: its Select button, or else its close box,
            // is pressed for the user.
            bool closeBox = false;
            // Like Dialogs, this timer runs inside the picker's modal loop and selects the same
            // Motor/Current node.
            var picker = new System.Windows.Forms.Timer() { Interval = 50 };
            picker.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.OfType<Views.Channel_Names_0001>().LastOrDefault(f => f.Modal);
                if (form == null) return;
                TreeView pickTree = form.Controls.OfType<TreeView>().Single();
                pickTree.SelectedNode = pickTree.Nodes["F:MOTOR"].Nodes[0];
                if (closeBox) form.Close();
                else form.Controls.OfType<Button>().Single(b => b.Text == "Select").PerformClick();
            };
            picker.Start();
            // Column 6 of output row 0 opens the picker; the call returns once the timer has
            // closed it.
            click(outputs, 6, 0);

            Assert.Equal(channel, config.Data.Outputs_0001[0].Channel);
            // After the pick, the cell shows the channel's full name.
            Assert.Equal("Motor. Current", grid(outputs).Rows[0].Cells[6].Value);

            // Closed by its close box, the picker confirms nothing, just as Cancel / Clear.
            closeBox = true;
            click(outputs, 6, 1);
            picker.Stop();
            // Closed by its close box, the picker leaves output 1 with no channel.
            Assert.Equal(0, config.Data.Outputs_0001[1].Channel);
        }

        [Fact]
        public void OutputThresholdsTakeNumbersAndRefuseText()
        {
            ConfigMain config = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            Program.activeConfig = config;
            using var outputs = new Views.Outputs_0001();
            outputs.Show();
            click(outputs, 2, 1);
            // Clicking column 2 of row 1 sets its Convert to 1.
            Assert.Equal(1, config.Data.Outputs_0001[1].Convert);

            // "2,5" is taken as 2.5, with the comma read as decimal separator.
            edit(outputs, 1, 4, "2,5");
            Assert.Equal(2.5f, config.Data.Outputs_0001[1].LowThreshold);
            using (var d = new Dialogs())
            {
                edit(outputs, 1, 4, "abc");
                Assert.Contains("Error: Invalid number format", d.Shown);
            }
            Assert.Equal(2.5f, config.Data.Outputs_0001[1].LowThreshold);
            // After "abc" is refused, the cell is rewritten from the stored value with a dot.
            Assert.Equal("2.5", grid(outputs).Rows[1].Cells[4].Value);

            // The RGB LED in analog mode: its greyed digitize and invert cells change nothing.
            click(outputs, 1, 2);
            // With row 2 in analog mode, its clicks on columns 2 and 3 leave Convert and Invert at
            // 0.
            click(outputs, 2, 2);
            click(outputs, 3, 2);
            Assert.Equal(0, config.Data.Outputs_0001[2].Convert);
            Assert.Equal(0, config.Data.Outputs_0001[2].Invert);
            Assert.True(grid(outputs).Rows[2].Cells[4].ReadOnly);
        }

        [Fact]
        public void SmartOutputValuesLandAndBadOnesAreRefused()
        {
            ConfigMain config = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            Program.activeConfig = config;
            using var smart = new Views.SmartOutputs_0001();
            smart.Show();
            var output = config.Data.SmartOutputs_0001[0];

            // Column 8 holds Retrys.
            edit(smart, 0, 8, "5");
            Assert.Equal(5, (int)output.Retrys);
            using (var d = new Dialogs())
            {
                edit(smart, 0, 8, "Fan");
                edit(smart, 0, 8, "x");
                // Both non-numbers are refused with one message each, and Retrys stays 5.
                Assert.Equal(2, d.Shown.Count);
            }
            Assert.Equal(5, (int)output.Retrys);
        }
    }
}
