/*
 * Shows every entry of Program.activeConfig.Data.SmartOutputs_0001 as one grid row and writes user
 * changes straight into those config objects, which each row keeps in its Tag. Typed cells are
 * checked in the CellEndEdit handler; a bad value brings up a message and puts the stored value
 * back. Clicks on checkboxes and buttons go to CellContentClick, which toggles flags or picks a
 * channel and then rebuilds the whole grid through refreshOutputs. Cell indices 0 to 10 follow the
 * designer's column order: Name, Analog, Digitize, Invert, Off below, On above, Channel, Current,
 * Retrys, Current Channel, State Channel.
 */
using static EvriNor.ConfigProvider.DataTypes;
using System.Windows.Forms;
using System;

namespace EvriNor.Views
{
    public partial class SmartOutputs_0001 : System.Windows.Forms.Form
    {
        private Shaper shaper;
        public SmartOutputs_0001()
        {
            InitializeComponent();
            // The grid is filled from the active config before the CellEndEdit handler is attached
            // and before the Shaper is created.
            refreshOutputs();
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            shaper = new Shaper(this, dataGridView1);
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // The Tag holds the config object itself, not a copy, so each accepted edit below
            // changes the active config at once.
            ConfigProvider.DataTypes.SmartOutputs_0001? output = dataGridView1.Rows[e.RowIndex].Tag as ConfigProvider.DataTypes.SmartOutputs_0001;

            if (output == null)
            {
                return;
            }

            // An emptied text cell ends its edit with a null Value. Turning it into "" lets the
            // string casts below run, so the Replace calls on columns 4 and 5 do not throw; the
            // empty text then fails to parse and the stored value comes back.
            if (dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex] is DataGridViewTextBoxCell && dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value == null)
            {
                dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = "";
            }
            // Column 4 ("Off below") maps to LowThreshold. It is only editable when Convert is
            // above 0, because refreshOutputs makes it read-only otherwise.
            if (e.ColumnIndex == 4)
            {
                // A typed comma becomes a dot before parsing with the invariant culture, so "2.5"
                // and "2,5" are read the same way whatever the current culture.
                if (float.TryParse(((string)dataGridView1.Rows[e.RowIndex].Cells[4].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var threshold))
                {
                    output.LowThreshold = threshold;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Writing the stored value back keeps the cell and the model in step. For
                    // example, typing "abc" leaves LowThreshold unchanged and shows its old value
                    // again.
                    dataGridView1.Rows[e.RowIndex].Cells[4].Value = output.LowThreshold.ToString();
                }
            }
            // Column 5 ("On above") maps to HighThreshold and uses the same parsing and revert as
            // column 4.
            if (e.ColumnIndex == 5)
            {
                if (float.TryParse(((string)dataGridView1.Rows[e.RowIndex].Cells[5].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var threshold))
                {
                    output.HighThreshold = threshold;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    dataGridView1.Rows[e.RowIndex].Cells[5].Value = output.HighThreshold.ToString();
                }

            }
            // Column 7 takes whole numbers from 1 to output.MaxCurrent inclusive. If MaxCurrent is
            // 10, "10" is stored, while "11" and "0" are refused and the old SetCurrent is shown
            // again. Int32.TryParse uses the current culture here, and "2.5" fails as a bad
            // format.
            if (e.ColumnIndex == 7)
            {
                if (Int32.TryParse((string)dataGridView1.Rows[e.RowIndex].Cells[7].Value, out var current))
                {
                    if (current < 1)
                    {
                        MessageBox.Show("Current must be > 0", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        dataGridView1.Rows[e.RowIndex].Cells[7].Value = output.SetCurrent.ToString();
                        // Returning after the revert leaves SetCurrent as it was.
                        return;
                    }
                    if (current > output.MaxCurrent)
                    {
                        MessageBox.Show("Current must be < " + output.MaxCurrent, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        dataGridView1.Rows[e.RowIndex].Cells[7].Value = output.SetCurrent.ToString();
                        return;
                    }
                    output.SetCurrent = current;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    dataGridView1.Rows[e.RowIndex].Cells[7].Value = output.SetCurrent.ToString();
                }

            }
            // Column 8 takes whole numbers from 0 to 20 inclusive for Retrys, and any other value
            // restores the stored count.
            if (e.ColumnIndex == 8)
            {
                if (Int32.TryParse((string)dataGridView1.Rows[e.RowIndex].Cells[8].Value, out var retries))
                {
                    if (retries < 0)
                    {
                        MessageBox.Show("Current must be > 0", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        dataGridView1.Rows[e.RowIndex].Cells[8].Value = output.Retrys.ToString();
                        return;
                    }
                    if (retries > 20)
                    {
                        MessageBox.Show("Current must be < 20", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        dataGridView1.Rows[e.RowIndex].Cells[8].Value = output.Retrys.ToString();
                        return;
                    }
                    // The range check above limits retries to 0..20, so the byte cast cannot
                    // overflow.
                    output.Retrys = (byte)retries;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    dataGridView1.Rows[e.RowIndex].Cells[8].Value = output.Retrys.ToString();
                }

            }
        }

        /// <summary>
        /// Clears the grid and builds one row per configured output, in list order. Because every
        /// row is new, no read-only flag or grey style from an earlier build carries over. The
        /// method is public and also runs after every content click, so the locked cells always
        /// match the current Mode and Convert values.
        /// </summary>
        public void refreshOutputs()
        {
            dataGridView1.Rows.Clear();
            foreach (var output in Program.activeConfig.Data.SmartOutputs_0001)
            {
                int n = dataGridView1.Rows.Add();
                dataGridView1.Rows[n].Cells[0].Value = output.Name;
                dataGridView1.Rows[n].Tag = output;
                // A digital output cannot switch mode, so its Analog checkbox is greyed out, made
                // read-only and left without a value.
                if (output.OutputType == InputsOutputsType.Digital)
                {
                    DataGridViewCheckBoxCell cell = (DataGridViewCheckBoxCell)dataGridView1.Rows[n].Cells[1];
                    cell.FlatStyle = FlatStyle.Flat;
                    cell.ReadOnly = true;
                    cell.Style.BackColor = Color.LightGray;
                    cell.Style.ForeColor = Color.LightGray;
                }
                else
                {

                    dataGridView1.Rows[n].Cells[1].Value = output.Mode == InputsOutputsType.Analog;
                }

                // An analog output in analog mode has no use for Digitize or Invert, so both are
                // greyed out and made read-only. In every other case they show whether Convert or
                // Invert equals 1.
                if (output.OutputType == InputsOutputsType.Analog && output.Mode == InputsOutputsType.Analog)
                {
                    DataGridViewCheckBoxCell digitizeCell = (DataGridViewCheckBoxCell)dataGridView1.Rows[n].Cells[2];
                    digitizeCell.FlatStyle = FlatStyle.Flat;
                    digitizeCell.ReadOnly = true;
                    digitizeCell.Style.BackColor = Color.LightGray;
                    digitizeCell.Style.ForeColor = Color.LightGray;
                    DataGridViewCheckBoxCell invertCell = (DataGridViewCheckBoxCell)dataGridView1.Rows[n].Cells[3];
                    invertCell.FlatStyle = FlatStyle.Flat;
                    invertCell.ReadOnly = true;
                    invertCell.Style.BackColor = Color.LightGray;
                    invertCell.Style.ForeColor = Color.LightGray;
                }
                else
                {
                    dataGridView1.Rows[n].Cells[2].Value = output.Convert == 1;
                    dataGridView1.Rows[n].Cells[3].Value = output.Invert == 1;
                }
                // The threshold cells only get values and stay editable when Convert is above 0.
                // Otherwise they are left empty, greyed out and read-only.
                if (output.Convert > 0)
                {
                    dataGridView1.Rows[n].Cells[4].Value = output.LowThreshold.ToString();
                    dataGridView1.Rows[n].Cells[5].Value = output.HighThreshold.ToString();
                }
                else
                {
                    dataGridView1.Rows[n].Cells[4].Style.BackColor = Color.LightGray;

                    dataGridView1.Rows[n].Cells[4].ReadOnly = true;

                    dataGridView1.Rows[n].Cells[5].Style.BackColor = Color.LightGray;
                    dataGridView1.Rows[n].Cells[5].ReadOnly = true;
                }
                // The three channel cells show names from getChannelName rather than the raw
                // channel values kept on the output.
                dataGridView1.Rows[n].Cells[6].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.Channel);
                dataGridView1.Rows[n].Cells[7].Value = output.SetCurrent.ToString();
                dataGridView1.Rows[n].Cells[8].Value = output.Retrys.ToString();
                dataGridView1.Rows[n].Cells[9].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.CurrentChannel);
                dataGridView1.Rows[n].Cells[10].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.StateChannel);
            }
        }

        private void dataGridView1_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A click on a header cell has a negative RowIndex and has no row to act on.
            if (e.RowIndex < 0)
            {
                return;
            }
            ConfigProvider.DataTypes.SmartOutputs_0001? output = dataGridView1.Rows[e.RowIndex].Tag as ConfigProvider.DataTypes.SmartOutputs_0001;
            if (output == null)
            {
                return;
            }
            // Digitize and Invert are locked for an analog output in analog mode, and a click on
            // them changes nothing.
            bool locked = output.OutputType == InputsOutputsType.Analog && output.Mode == InputsOutputsType.Analog;
            // Only analog outputs can switch mode. Going back to analog mode also clears Convert
            // and Invert. For example, Mode Digital with Convert 1 becomes Mode Analog with
            // Convert 0 and Invert 0, and the rebuild then greys out Digitize, Invert and both
            // thresholds.
            if (e.ColumnIndex == 1 && output.OutputType == InputsOutputsType.Analog)
            {
                if (output.Mode == InputsOutputsType.Analog)
                {
                    output.Mode = InputsOutputsType.Digital;
                }
                else
                {
                    output.Mode = InputsOutputsType.Analog;
                    output.Convert = 0;
                    output.Invert = 0;
                }
            }
            // The toggle works on the model, not on the checkbox value. A Convert of 0 becomes 1,
            // and any nonzero value becomes 0.
            if (e.ColumnIndex == 2 && !locked)
            {
                if (output.Convert == 0)
                {
                    output.Convert = 1;
                }
                else
                {
                    output.Convert = 0;
                }
            }
            if (e.ColumnIndex == 3 && !locked)
            {
                if (output.Invert == 0)
                {
                    output.Invert = 1;
                }
                else
                {
                    output.Invert = 0;
                }
            }

            // selectChannel receives the current channel with false, and its result is stored.
            // Columns 9 and 10 call it the same way but pass true.
            if (e.ColumnIndex == 6)
            {
                output.Channel = ConfigProvider.DataTypes.Channel_Names_0001.selectChannel(output.Channel, false);
                dataGridView1.Rows[e.RowIndex].Cells[6].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.Channel);
            }
            if (e.ColumnIndex == 9)
            {
                output.CurrentChannel = ConfigProvider.DataTypes.Channel_Names_0001.selectChannel(output.CurrentChannel, true);
                dataGridView1.Rows[e.RowIndex].Cells[9].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.CurrentChannel);
            }
            if (e.ColumnIndex == 10)
            {
                output.StateChannel = ConfigProvider.DataTypes.Channel_Names_0001.selectChannel(output.StateChannel, true);
                dataGridView1.Rows[e.RowIndex].Cells[10].Value = ConfigProvider.DataTypes.Channel_Names_0001.getChannelName(output.StateChannel);
            }

            // The grid is rebuilt after every content click, even one that changed nothing, so
            // that greyed-out cells follow the new flags. Rows.Clear loses the selection, so the
            // clicked cell is selected again. Its row index still points at the same output
            // because the rebuild adds rows in list order, and this handler neither adds nor
            // removes outputs.
            refreshOutputs();
            dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
        }
    }
}
