/*
 * Checks the 2D map view. grid reads a private grid by reflection, and edit types into a cell
 * through the grid's editing control. Tests set a map's name, its output channel (through a dialog
 * answer) and its snap flag; type input and output points into the selected map, with a bad number
 * refused; and round-trip a map through getBytes and loadFromBytes.
 */
using EvriNor.ConfigProvider;
using System.Reflection;

namespace EvriNor.Tests
{
    public class MapTests
    {
        private static DataGridView grid(Form form, string name)
        {
            return (DataGridView)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Types text into a cell through the grid's own editing control, as a user does.
        /// </summary>
        private static void edit(Form form, string gridName, int row, int column, string text)
        {
            DataGridView view = grid(form, gridName);
            // BeginEdit works on the current cell, so the cell is made current first; EndEdit
            // commits the text so the view's end-edit handling runs.
            view.CurrentCell = view.Rows[row].Cells[column];
            Assert.True(view.BeginEdit(true));
            view.EditingControl.Text = text;
            view.EndEdit();
        }

        [Fact]
        public void MapRowTakesNameNewOutputChannelAndSnap()
        {
            ConfigMain config = ConfigMain.getConfigByName("MiniPad Ver: 0001");
            Program.activeConfig = config;
            using var form = new Views.Map_2D_0001();
            form.Show();
            DataTypes.Map_2D_0001 map = config.Data.Map_2D_0001[1];
            // Naming channel slot 0 "Pedal" and setting InputChannel to 1 gives the "(Pedal)" part
            // of the summary checked below.
            config.Data.Channel_Names_0001[0].Name = "Pedal";
            map.InputChannel = 1;

            // Column 0 of row 1 holds the map's name.
            edit(form, "dataGridView1", 1, 0, "Throttle");
            // The column 2 click asks for a new channel name, which is answered with
            // "Throttle.Out".
            using (var d = new Dialogs("Throttle.Out"))
            {
                form.GetType().GetMethod("dataGridView1_CellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, new DataGridViewCellEventArgs(2, 1) });
            }
            // Column 3 toggles snap from 0 to 1.
            form.GetType().GetMethod("dataGridView1_CellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, new DataGridViewCellEventArgs(3, 1) });

            Assert.Equal("Throttle", map.Name);
            Assert.Equal("Throttle.Out", DataTypes.Channel_Names_0001.getChannelName(map.OutputChannel));
            Assert.Equal(1, map.SnapToGrid);
            // Column 4 shows the summary as output name = map name(input channel name).
            Assert.Equal("Throttle.Out = Throttle(Pedal)", grid(form, "dataGridView1").Rows[1].Cells[4].Value);
        }

        [Fact]
        public void TypedPointsLandInTheSelectedMapAndABadNumberIsRefused()
        {
            ConfigMain config = ConfigMain.getConfigByName("MiniPad Ver: 0001");
            Program.activeConfig = config;
            using var form = new Views.Map_2D_0001();
            form.Show();
            DataGridView maps = grid(form, "dataGridView1");
            // The current row of the first grid chooses which map the point grid edits, here map
            // 2.
            maps.CurrentCell = maps.Rows[2].Cells[0];
            DataTypes.Map_2D_0001 map = config.Data.Map_2D_0001[2];

            // In the point grid, column 1 holds input values and column 2 holds output values.
            edit(form, "dataGridView2", 1, 1, "50");
            // A decimal comma is accepted: it is stored as 20.5 and shown with a point.
            edit(form, "dataGridView2", 1, 2, "20,5");
            using (var d = new Dialogs())
            {
                // The refused text leaves 20.5 in place, as checked below.
                edit(form, "dataGridView2", 1, 2, "abc");
                Assert.Equal(new[] { "Error: Invalid number format" }, d.Shown);
            }

            Assert.Equal(50f, map.InputValues[1]);
            Assert.Equal(20.5f, map.OutputValues[1]);
            Assert.Equal("20.5", grid(form, "dataGridView2").Rows[1].Cells[2].Value);
            // Map 0 keeps its default 0, so the edits reached only the selected map.
            Assert.Equal(0f, config.Data.Map_2D_0001[0].InputValues[1]);
        }

        [Fact]
        public void MapSurvivesGetBytesAndLoadFromBytes()
        {
            ConfigMain config = ConfigMain.getConfigByName("MiniPad Ver: 0001");
            Program.activeConfig = config;
            DataTypes.Map_2D_0001 map = config.Data.Map_2D_0001[4];
            map.Name = "Throttle";
            map.InputChannel = 3;
            map.OutputChannel = 7;
            map.SnapToGrid = 1;
            // Index 19 is set to check that points beyond the first ones are serialized.
            map.InputValues[19] = 100f;
            map.OutputValues[19] = -2.5f;

            List<byte> bytes = new List<byte>();
            Assert.True(config.getBytes(ref bytes, out string errorText), errorText);
            var loaded = ConfigMain.loadFromBytes(bytes.ToArray());

            Assert.True(loaded.success, loaded.errorText);
            DataTypes.Map_2D_0001 back = loaded.config.Data.Map_2D_0001[4];
            // The byte-sized fields are cast to int so the tuple types match the expected values.
            Assert.Equal(("Throttle", 3, 7, 1), (back.Name, (int)back.InputChannel, (int)back.OutputChannel, (int)back.SnapToGrid));
            Assert.Equal(map.InputValues, back.InputValues);
            Assert.Equal(map.OutputValues, back.OutputValues);
        }
    }
}
