/*
 * Drives the Functions view the way a user would. Each view test makes a device configuration
 * active and opens the view. It then sets the value column of the property grid by row label and
 * reads private controls by reflection to check the rows, the list text and the stored function.
 * The last two tests call the function model directly: sortFunctions must order a producer before
 * its consumer, and a comparison function must round-trip through getBytes and setBytes into
 * another configuration.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.FunctionTypes;

namespace EvriNor.Tests
{
    public class FunctionsTests
    {
        /// <summary>
        /// The active configuration is set before the form is built, because the view fills its
        /// grid and type list from Program.activeConfig.
        /// </summary>
        private static Views.Functions_0001 open(string device)
        {
            Program.activeConfig = ConfigMain.getConfigByName(device);
            Views.Functions_0001 form = new Views.Functions_0001() { Text = "Functions" };
            form.Show();
            return form;
        }

        private static T field<T>(Views.Functions_0001 form, string name)
        {
            // The control is read by its field name; if the field is renamed, GetField returns
            // null and the call throws NullReferenceException.
            return (T)typeof(Views.Functions_0001).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Sets the value cell of the grid row with that label, as an edit would, and lets the
        /// view rebuild its grid.
        /// </summary>
        private static void setValue(Views.Functions_0001 form, string label, string value)
        {
            DataGridView grid = field<DataGridView>(form, "dataGridView1");
            // Takes the first row whose label cell matches; First throws InvalidOperationException
            // when no row has that label.
            grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == label).Cells[1].Value = value;
            Application.DoEvents();
        }

        [Fact]
        public void ChosenTypeAndSubTypeLandInTheSlot()
        {
            using Views.Functions_0001 form = open("PowerBoxX2 Ver: 0001");

            // Choosing "Comparison" replaces the object in slot 0, so the function is fetched only
            // after this edit.
            setValue(form, "Type", "Comparison");
            FunctionTypeMain_0001 function = Program.activeConfig.Data.Functions_0001[0];
            Assert.IsType<Function_Comparison_0001>(function);
            // The grid is rebuilt for the new type, with one row per property in this order.
            Assert.Equal(new[] { "Type", "Output Channel", "Input A", "Input B", "True Value", "False Value", "Operation", "True delay", "False delay" },
                field<DataGridView>(form, "dataGridView1").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));

            // The operation text is stored as SubType 4, and the list line for slot 0 is redrawn
            // with the operator.
            setValue(form, "Operation", ">  (greater than)");
            Assert.Equal(4, function.SubType);
            Assert.Equal(" =  >  ", field<ListBox>(form, "listBox1").Items[0]);
        }

        [Fact]
        public void DelayOver65535IsRefusedAndTheStoredDelayComesBack()
        {
            using Views.Functions_0001 form = open("PowerBoxX2 Ver: 0001");
            setValue(form, "Type", "Comparison");
            // Storing 100 first gives the refused value a known earlier value to fall back to.
            setValue(form, "True delay", "100");
            using Dialogs dialogs = new Dialogs();

            // 70000 is above 65535, so it is refused with a message and the function keeps 100.
            setValue(form, "True delay", "70000");

            Assert.Equal(100, Program.activeConfig.Data.Functions_0001[0].TrueTime);
            Assert.Equal(new[] { "Error: Please enter a number smaller than 65536" }, dialogs.Shown);
            // Row 7 is "True delay" in the row order checked in the previous test, and its cell is
            // reset to the stored 100.
            Assert.Equal("100", field<DataGridView>(form, "dataGridView1").Rows[7].Cells[1].Value);
        }

        [Fact]
        public void NvCounterNeedsNvramAndThePasswordSlotIsNotListed()
        {
            using (Views.Functions_0001 form = open("PowerBoxX2 Ver: 0001"))
            {
                // Row 0 is the Type combo box; PowerBoxX2 does not offer "NV Counter", while
                // PowerDash5 below does.
                Assert.DoesNotContain("NV Counter", ((DataGridViewComboBoxCell)field<DataGridView>(form, "dataGridView1").Rows[0].Cells[1]).Items.Cast<string>());
            }
            using (Views.Functions_0001 form = open("PowerDash5 Ver: 0001"))
            {
                Assert.Contains("NV Counter", ((DataGridViewComboBoxCell)field<DataGridView>(form, "dataGridView1").Rows[0].Cells[1]).Items.Cast<string>());
                // After a password is set, refreshList lists one entry fewer than there are
                // function slots.
                Program.activeConfig.setPassword("secret");
                form.refreshList();
                Assert.Equal(Program.activeConfig.Data.Functions_0001.Length - 1, field<ListBox>(form, "listBox1").Items.Count);
            }
        }

        [Fact]
        public void SortPutsAProducerBeforeItsConsumerAndKeepsACycleWhole()
        {
            Program.activeConfig = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            // The consumer reads channel 5, which the producer writes.
            FunctionTypeMain_0001 consumer = new Function_Math_0001() { OutputChannel = 1 };
            consumer.Inputs[0].Value = 5;
            FunctionTypeMain_0001 producer = new Function_Flash_0001() { OutputChannel = 5 };
            // cycleA reads channel 11, written by cycleB, and cycleB reads channel 10, written by
            // cycleA, so no order satisfies both.
            FunctionTypeMain_0001 cycleA = new Function_Math_0001() { OutputChannel = 10 };
            cycleA.Inputs[0].Value = 11;
            FunctionTypeMain_0001 cycleB = new Function_Math_0001() { OutputChannel = 11 };
            cycleB.Inputs[0].Value = 10;
            FunctionTypeMain_0001 empty = new FunctionTypeMain_0001();
            FunctionTypeMain_0001[] functions = { cycleA, consumer, empty, cycleB, producer };

            // The sort works in place on the array passed in.
            FunctionTypeMain_0001.sortFunctions(functions);

            Assert.True(Array.IndexOf(functions, producer) < Array.IndexOf(functions, consumer));
            // The sets are compared, so the positions of the cycle and the empty function are left
            // open; only the producer-before-consumer order and the count of five are fixed.
            Assert.Equal(new[] { producer, consumer, cycleA, cycleB, empty }.ToHashSet(), functions.ToHashSet());
            Assert.Equal(5, functions.Length);
        }

        [Fact]
        public void FunctionComesBackFromItsBytes()
        {
            Program.activeConfig = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            // FalseTime 65535 is the largest delay the view accepts, which tests the top of the
            // stored range.
            Function_Comparison_0001 function = new Function_Comparison_0001() { SubType = 4, OutputChannel = 3, TrueTime = 100, FalseTime = 65535 };
            function.Inputs[0].Value = 2;
            // Input 3 holds a constant value instead of a channel.
            function.Inputs[3] = new InOutChannelOrValue_0001() { Type = InOutType_0001.Value, Value = 1961.7778f };
            List<byte> bytes = new List<byte>();
            Assert.True(function.getBytes(ref bytes, out _));

            ConfigMain loaded = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            int pos = 0;
            // setBytes on slot 0 puts an object of the serialized type into the slot and advances
            // pos.
            Assert.True(loaded.Data.Functions_0001[0].setBytes(bytes.ToArray(), ref pos, out _, loaded, 0));

            FunctionTypeMain_0001 read = Assert.IsType<Function_Comparison_0001>(loaded.Data.Functions_0001[0]);
            // pos equal to the byte count shows that setBytes read exactly what getBytes wrote.
            Assert.Equal(bytes.Count, pos);
            Assert.Equal((4, 3, 100, 65535), ((int)read.SubType, (int)read.OutputChannel, (int)read.TrueTime, (int)read.FalseTime));
            Assert.Equal(function.Inputs.Select(i => (i.Type, i.Value)), read.Inputs.Select(i => (i.Type, i.Value)));
            // The text shows only the whole part of 1961.7778.
            Assert.Equal("Color: 1961", read.getIOstring(read.Inputs[3], out Color? color));
        }
    }
}
