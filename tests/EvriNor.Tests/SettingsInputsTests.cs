/*
 * Tests the general-purpose settings view and the inputs view. type writes a cell value and then
 * calls the end-edit handler itself, click calls the content-click handler, and grid takes the
 * form's first control as its grid. openGroup opens the settings view for one group, named by the
 * form's Text. The tests check ranges, number format, text length, and the digitize, invert,
 * threshold and channel columns of an input.
 */
using EvriNor.ConfigProvider;
using System.Reflection;
using static EvriNor.ConfigProvider.DataTypes;

// Every test sets the static Program.activeConfig, so test classes must not run at the same time.

namespace EvriNor.Tests
{
    public class SettingsInputsTests
    {
        private static DataGridView grid(Form form)
        {
            // The grid must stay the form's first control.
            return (DataGridView)form.Controls[0];
        }

        // Types text into a cell and ends the edit as the grid does.
        private static void type(Form form, int row, int column, string text)
        {
            // Setting Value in code does not end an edit, so the handler is invoked with the same
            // column and row.
            grid(form).Rows[row].Cells[column].Value = text;
            form.GetType().GetMethod("DataGridView1_CellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { grid(form), new DataGridViewCellEventArgs(column, row) });
        }

        private static void click(Form form, int row, int column)
        {
            form.GetType().GetMethod("dataGridView1_CellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { grid(form), new DataGridViewCellEventArgs(column, row) });
        }

        private static Views.General_Purpose_Settings_0001 openGroup(string device, string group)
        {
            Program.activeConfig = ConfigMain.getConfigByName(device);
            var form = new Views.General_Purpose_Settings_0001();
            // The group name goes into Text before Show, and the grid then lists only that group's
            // settings.
            form.Text = group;
            form.Show();
            return form;
        }

        [Fact]
        public void GroupShowsItsSettingsAndKeepsValuesInRange()
        {
            using var form = openGroup("KeyStickPro Ver: 0001", "CAN");
            GeneralPurposeSettings_0001[] settings = Program.activeConfig.Data.General_Purpose_Settings_0001;
            Assert.Equal(new[] { "Speed", "Timeout (ms)" }, grid(form).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));

            // The "500 kbps" choice is stored as 2.
            type(form, 0, 1, "500 kbps");
            Assert.Equal(2u, settings[0].ValueInt);

            using var d = new Dialogs();
            type(form, 1, 1, "300");
            // 20000 is outside 10 to 5000 and "3x" is not a number; both are refused, so 300 stays
            // stored and shown.
            type(form, 1, 1, "20000");
            type(form, 1, 1, "3x");
            Assert.Equal(300u, settings[1].ValueInt);
            Assert.Equal("300", grid(form).Rows[1].Cells[1].Value);
            Assert.Equal(new[] { "Error: Value must be between 10 and 5000", "Error: Invalid number format" }, d.Shown);
        }

        [Fact]
        public void FloatAndStringSettingsAreCheckedAgainstMinAndMax()
        {
            using var form = openGroup("KeyStickPro Ver: 0001", "Test");
            GeneralPurposeSettings_0001[] settings = Program.activeConfig.Data.General_Purpose_Settings_0001;
            using var d = new Dialogs();

            // Row 1 of the "Test" group edits settings[3]; "2,5" is stored as 2.5, and 30 is
            // refused because it is above 22.3.
            type(form, 1, 1, "2,5");
            type(form, 1, 1, "30");
            Assert.Equal(2.5f, settings[3].ValueFloat);
            Assert.Equal("2.5", grid(form).Rows[1].Cells[1].Value);

            // Ten characters are accepted; eleven characters and null both get the 1 to 10 length
            // message.
            type(form, 2, 1, "abcdefghij");
            type(form, 2, 1, "abcdefghijk");
            type(form, 2, 1, null);
            Assert.Equal("abcdefghij", settings[4].ValueString);
            Assert.Equal(new[] { "Error: Value must be between -1.5 and 22.3", "Error: Text must be 1 to 10 characters long", "Error: Text must be 1 to 10 characters long" }, d.Shown);
        }

        [Fact]
        public void DigitizedInputTakesThresholdsInvertAndANewChannel()
        {
            Program.activeConfig = ConfigMain.getConfigByName("PowerBoxX2 Ver: 0001");
            var input = Program.activeConfig.Data.Inputs_0001[0];
            using var form = new Views.Inputs_0001();
            form.Show();
            // Column 3 holds the low threshold, which stays read-only until the input is
            // digitized.
            Assert.True(grid(form).Rows[0].Cells[3].ReadOnly);

            // Column 2 is invert, which does nothing on an input that is not digitized.
            click(form, 0, 2);
            Assert.Equal(0, input.Invert);
            // Column 1 digitizes the input; after that, invert takes effect and the threshold
            // becomes editable.
            click(form, 0, 1);
            click(form, 0, 2);
            Assert.False(grid(form).Rows[0].Cells[3].ReadOnly);
            using var d = new Dialogs("Tank.Level");
            type(form, 0, 3, "1,5");
            // "x" is refused, so the high threshold stays 0.
            type(form, 0, 4, "x");
            // Column 5 asks for a new channel name, which is answered with "Tank.Level".
            click(form, 0, 5);
            Assert.Equal((1, 1, 1.5f, 0f), (input.Convert, input.Invert, input.LowThreshold, input.HighThreshold));
            Assert.Equal("Tank.Level", DataTypes.Channel_Names_0001.getChannelName(input.Channel));
            Assert.Equal("Tank.Level", grid(form).Rows[0].Cells[5].Value);
            Assert.Equal("Error: Invalid number format", d.Shown[0]);

            // Turning digitizing off also clears Invert.
            click(form, 0, 1);
            Assert.Equal((0, 0), (input.Convert, input.Invert));
        }

        [Fact]
        public void DigitalInputInvertsButCannotBeDigitized()
        {
            Program.activeConfig = ConfigMain.getConfigByName("MiniPad Ver: 0001");
            var input = Program.activeConfig.Data.Inputs_0001[1];
            using var form = new Views.Inputs_0001();

            // Digitizing this MiniPad input has no effect, so Convert stays 0 and the threshold
            // stays read-only, while invert still works.
            click(form, 1, 1);
            click(form, 1, 2);
            Assert.Equal((0, 1), (input.Convert, input.Invert));
            Assert.True(grid(form).Rows[1].Cells[3].ReadOnly);
        }
    }
}
