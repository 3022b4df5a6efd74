/*
 * Shows every input of the active config as a row with name, digitize and invert boxes, the two
 * thresholds and a channel button. Each change is written into the input object held in the row's
 * Tag. Clicks on the boxes and the button go through CellContentClick, which changes the object
 * and rebuilds the whole grid with refreshInputs, so greyed and read-only cells follow the new
 * state. Threshold edits go through CellEndEdit, which parses the text and shows the stored value
 * again when it fails. Unlike the settings form, the grid is filled in the constructor.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace EvriNor.Views
{
    public class Inputs_0001 : Form
    {
        Shaper shaper;
        private IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewCheckBoxColumn Column2;
        private DataGridViewCheckBoxColumn Column3;
        private DataGridViewTextBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private DataGridViewButtonColumn Column6;

        public Inputs_0001()
        {
            InitializeComponent();

            // Filled here, before the edit handler is attached.
            refreshInputs();
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            shaper = new Shaper(this, dataGridView1);
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // The Tag holds the config object, so an accepted value changes the active config
            // directly.
            ConfigProvider.DataTypes.Inputs_0001 inVar = (ConfigProvider.DataTypes.Inputs_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (inVar == null) { return; }

            // Column 3 is "Off below" (low threshold) and column 4 is "On above" (high threshold).
            if (e.ColumnIndex == 3)
            {
                float val;
                // Convert.ToString gives "" for an emptied cell, and that fails the parse.
                if (float.TryParse(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[3].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    // "1,5" was turned into "1.5" above and is stored as 1.5.
                    inVar.LowThreshold = val;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The stored value is written back as text, the same way refreshInputs shows
                    // it.
                    dataGridView1.Rows[e.RowIndex].Cells[3].Value = inVar.LowThreshold.ToString();
                }
            }
            if (e.ColumnIndex == 4)
            {
                float val;
                // Same parse as the low threshold, applied to the high threshold cell.
                if (float.TryParse(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[4].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    inVar.HighThreshold = val;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    dataGridView1.Rows[e.RowIndex].Cells[4].Value = inVar.HighThreshold.ToString();
                }
            }
        }

        /// <summary>
        /// Greys a check box cell that does not apply and makes it read-only; the fore colour
        /// matches the back colour, so no check mark shows.
        /// </summary>
        private static void greyCheckBox(DataGridViewCell cell)
        {
            ((DataGridViewCheckBoxCell)cell).FlatStyle = FlatStyle.Flat;
            cell.ReadOnly = true;
            cell.Style.BackColor = Color.LightGray;
            cell.Style.ForeColor = Color.LightGray;
        }

        public void refreshInputs()
        {
            // Called after every click, so the old rows are dropped before all inputs are added
            // again in config order.
            dataGridView1.Rows.Clear();

            foreach (ConfigProvider.DataTypes.Inputs_0001 inVar in Program.activeConfig.Data.Inputs_0001)
            {
                int index = dataGridView1.Rows.Add();

                dataGridView1.Rows[index].Cells[0].Value = inVar.Name;
                dataGridView1.Rows[index].Tag = inVar;

                // getBytes writes Convert for analog inputs only, and Invert for digital inputs
                // and digitized analog ones; the cells follow that.
                if (inVar.InputType == InputsOutputsType.Digital)
                {
                    greyCheckBox(dataGridView1.Rows[index].Cells[1]);
                }
                else
                {
                    // The box is ticked only when Convert equals 1.
                    dataGridView1.Rows[index].Cells[1].Value = (inVar.Convert == 1);
                }

                // Digital inputs keep an active invert box; only an analog input that is not
                // digitized gets it greyed.
                if (inVar.InputType == InputsOutputsType.Analog && inVar.Convert == 0)
                {
                    greyCheckBox(dataGridView1.Rows[index].Cells[2]);
                }
                else
                {
                    dataGridView1.Rows[index].Cells[2].Value = (inVar.Invert == 1);
                }

                // The thresholds can only be edited while digitizing is on (Convert > 0). They are
                // shown as text: Mono's grid parses an edit to the type of the cell's value, and a
                // text it cannot read as a float (such as "1,5") then keeps the cell in edit mode.
                if (inVar.Convert > 0)
                {
                    dataGridView1.Rows[index].Cells[3].Value = inVar.LowThreshold.ToString();
                    dataGridView1.Rows[index].Cells[4].Value = inVar.HighThreshold.ToString();
                }
                else
                {
                    // The thresholds get no value here, only a grey back colour and read-only
                    // cells, so they show empty.
                    dataGridView1.Rows[index].Cells[3].Style.BackColor = Color.LightGray;
                    dataGridView1.Rows[index].Cells[3].ReadOnly = true;
                    dataGridView1.Rows[index].Cells[4].Style.BackColor = Color.LightGray;
                    dataGridView1.Rows[index].Cells[4].ReadOnly = true;
                }

                // The button shows the name for the stored channel number, not the number itself.
                dataGridView1.Rows[index].Cells[5].Value = DataTypes.Channel_Names_0001.getChannelName(inVar.Channel);
            }
        }

        /// <summary>
        /// The check box columns are read-only, so each click toggles the config object here and
        /// the refresh redraws the tick.
        /// </summary>
        private void dataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A header click has row index -1 and has no config object behind it.
            if (e.RowIndex < 0) { return; }

            ConfigProvider.DataTypes.Inputs_0001 inVar = (ConfigProvider.DataTypes.Inputs_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (inVar == null) { return; }

            // A click on a digital input's greyed digitize box changes nothing; the grid is still
            // rebuilt below.
            if (e.ColumnIndex == 1 && inVar.InputType == InputsOutputsType.Analog)
            {
                // Example: Convert 1 and Invert 1 become Convert 0 and Invert 0, and after the
                // refresh the invert box and both thresholds are greyed.
                if (inVar.Convert == 0)
                {
                    inVar.Convert = 1;
                }
                else
                {
                    // An analog input that is not digitized is saved without invert, so it is
                    // cleared here too.
                    inVar.Convert = 0;
                    inVar.Invert = 0;
                }
            }
            // The condition matches the cells left active by refreshInputs: a digital input, or an
            // analog input with Convert > 0.
            if (e.ColumnIndex == 2 && (inVar.InputType == InputsOutputsType.Digital || inVar.Convert > 0))
            {
                if (inVar.Invert == 0)
                {
                    inVar.Invert = 1;
                }
                else
                {
                    inVar.Invert = 0;
                }
            }

            // Column 5 is the channel button column.
            if (e.ColumnIndex == 5)
            {
                // The input writes its channel, so a new channel name is asked for.
                inVar.Channel = DataTypes.Channel_Names_0001.selectChannel(inVar.Channel, true);
            }

            // The whole grid is rebuilt so the greyed and read-only cells match the new state.
            refreshInputs();
            // The rebuild drops the selection; the rows come back in the same order, so the
            // clicked row and column index still point to the same cell.
            dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Selected = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Digitize and Invert are read-only columns, so the grid never ticks them itself;
        /// CellContentClick is wired here and CellEndEdit in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewCheckBoxColumn();
            Column3 = new DataGridViewCheckBoxColumn();
            Column4 = new DataGridViewTextBoxColumn();
            Column5 = new DataGridViewTextBoxColumn();
            Column6 = new DataGridViewButtonColumn();
            ((ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeColumns = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2, Column3, Column4, Column5, Column6 });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(0, 0);
            dataGridView1.MultiSelect = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.ShowCellErrors = false;
            dataGridView1.ShowCellToolTips = false;
            dataGridView1.ShowEditingIcon = false;
            dataGridView1.ShowRowErrors = false;
            dataGridView1.Size = new Size(800, 450);
            dataGridView1.TabIndex = 1;
            dataGridView1.CellContentClick += dataGridView1_CellContentClick;
            // 
            // Column1
            // 
            Column1.Frozen = true;
            Column1.HeaderText = "Name";
            Column1.Name = "Column1";
            Column1.ReadOnly = true;
            Column1.Resizable = DataGridViewTriState.False;
            Column1.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column1.Width = 150;
            // 
            // Column2
            // 
            Column2.Frozen = true;
            Column2.HeaderText = "Digitize";
            Column2.Name = "Column2";
            Column2.ReadOnly = true;
            Column2.Resizable = DataGridViewTriState.False;
            Column2.Width = 50;
            // 
            // Column3
            // 
            Column3.Frozen = true;
            Column3.HeaderText = "Invert";
            Column3.Name = "Column3";
            Column3.ReadOnly = true;
            Column3.Resizable = DataGridViewTriState.False;
            Column3.Width = 50;
            // 
            // Column4
            // 
            Column4.Frozen = true;
            Column4.HeaderText = "Off below";
            Column4.Name = "Column4";
            Column4.Resizable = DataGridViewTriState.False;
            Column4.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Column5
            // 
            Column5.Frozen = true;
            Column5.HeaderText = "On above";
            Column5.Name = "Column5";
            Column5.Resizable = DataGridViewTriState.False;
            Column5.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Column6
            // 
            Column6.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column6.HeaderText = "Channel";
            Column6.Name = "Column6";
            Column6.Resizable = DataGridViewTriState.False;
            // 
            // Inputs_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Name = "Inputs_0001";
            Text = "Inputs_0001";
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
