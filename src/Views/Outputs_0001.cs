/*
 * Shows each entry of Program.activeConfig.Data.Outputs_0001 as one grid row and writes the user's
 * changes straight back into those config objects. refreshOutputs clears the grid and rebuilds
 * every row, keeping the config object in the row's Tag and greying and locking the cells that do
 * not apply to it. The click handler and the end-of-edit handler both read that Tag: clicks toggle
 * flags or pick a channel and then rebuild the whole grid, while edits to the two threshold text
 * cells are parsed and stored. A Shaper is created on the form and grid once the first fill is
 * done.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace EvriNor.Views
{
    public class Outputs_0001 : Form
    {
        /// <summary>
        /// Created last in the constructor, after the grid already holds its rows, and kept for the
        /// form's life.
        /// </summary>
        Shaper shaper;
        private IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewCheckBoxColumn Column7;
        private DataGridViewCheckBoxColumn Column2;
        private DataGridViewCheckBoxColumn Column3;
        private DataGridViewTextBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private DataGridViewButtonColumn Column6;

        public Outputs_0001()
        {
            InitializeComponent();

            // The grid is filled before CellEndEdit is hooked up and before the Shaper is built on
            // it.
            refreshOutputs();
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            shaper = new Shaper(this, dataGridView1);

        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // Every row made by refreshOutputs carries its config object in Tag, so an untagged
            // row is ignored.
            ConfigProvider.DataTypes.Outputs_0001 outVar = (ConfigProvider.DataTypes.Outputs_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (outVar == null) { return; }

            // A text cell that was cleared holds null; it is set to an empty string, which then
            // fails the parse below and brings the stored threshold back.
            if (dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex] is DataGridViewTextBoxCell && dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value == null)
            {
                dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = "";
            }

            // Column 4 is "Off below" and maps to LowThreshold, and column 5 is "On above" and
            // maps to HighThreshold.
            if (e.ColumnIndex == 4)
            {
                float val;
                // A comma is turned into a dot before parsing with the invariant culture, so "1.5"
                // and "1,5" read the same whatever the current culture.
                if (float.TryParse(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[4].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    outVar.LowThreshold = val;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // On a bad entry such as "abc", the cell is reset to the stored value, so the
                    // grid and the config never disagree.
                    dataGridView1.Rows[e.RowIndex].Cells[4].Value = outVar.LowThreshold.ToString();
                }

            }
            if (e.ColumnIndex == 5)
            {
                float val;
                if (float.TryParse(Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[5].Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    outVar.HighThreshold = val;
                }
                else
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    dataGridView1.Rows[e.RowIndex].Cells[5].Value = outVar.HighThreshold.ToString();
                }

            }

        }

        /// <summary>
        /// Rebuilds from scratch on every call. Row order follows the config list, so a row index
        /// means the same output before and after a rebuild while that list is unchanged.
        /// </summary>
        public void refreshOutputs()
        {
            dataGridView1.Rows.Clear();

            foreach (ConfigProvider.DataTypes.Outputs_0001 outVar in Program.activeConfig.Data.Outputs_0001)
            {
                int index = dataGridView1.Rows.Add();

                dataGridView1.Rows[index].Cells[0].Value = outVar.Name;
                dataGridView1.Rows[index].Tag = outVar;

                // For a digital output, the Analog box is locked, and its tick is drawn in the
                // same grey as the background, so it cannot be seen.
                if (outVar.OutputType == InputsOutputsType.Digital)
                {
                    DataGridViewCheckBoxCell cell = (DataGridViewCheckBoxCell)dataGridView1.Rows[index].Cells[1];
                    cell.FlatStyle = FlatStyle.Flat;
                    cell.ReadOnly = true;
                    cell.Style.BackColor = Color.LightGray;
                    cell.Style.ForeColor = Color.LightGray;
                }
                else
                {
                    dataGridView1.Rows[index].Cells[1].Value = (outVar.Mode == InputsOutputsType.Analog);
                }

                // For an analog output in analog mode, Digitize and Invert are hidden and locked
                // in the same way. Otherwise each box is ticked only when its value is exactly 1.
                if (outVar.OutputType == InputsOutputsType.Analog && outVar.Mode == InputsOutputsType.Analog)
                {
                    DataGridViewCheckBoxCell digitizeCell = (DataGridViewCheckBoxCell)dataGridView1.Rows[index].Cells[2];
                    digitizeCell.FlatStyle = FlatStyle.Flat;
                    digitizeCell.ReadOnly = true;
                    digitizeCell.Style.BackColor = Color.LightGray;
                    digitizeCell.Style.ForeColor = Color.LightGray;
                    DataGridViewCheckBoxCell invertCell = (DataGridViewCheckBoxCell)dataGridView1.Rows[index].Cells[3];
                    invertCell.FlatStyle = FlatStyle.Flat;
                    invertCell.ReadOnly = true;
                    invertCell.Style.BackColor = Color.LightGray;
                    invertCell.Style.ForeColor = Color.LightGray;
                }
                else
                {
                    dataGridView1.Rows[index].Cells[2].Value = (outVar.Convert == 1);
                    dataGridView1.Rows[index].Cells[3].Value = (outVar.Invert == 1);
                }

                // The thresholds are only shown and editable while Convert is non-zero. Otherwise
                // the cells stay blank, grey and read-only.
                if (outVar.Convert > 0)
                {
                    dataGridView1.Rows[index].Cells[4].Value = outVar.LowThreshold.ToString();
                    dataGridView1.Rows[index].Cells[5].Value = outVar.HighThreshold.ToString();
                }
                else
                {
                    dataGridView1.Rows[index].Cells[4].Style.BackColor = Color.LightGray;
                    dataGridView1.Rows[index].Cells[4].ReadOnly = true;
                    dataGridView1.Rows[index].Cells[5].Style.BackColor = Color.LightGray;
                    dataGridView1.Rows[index].Cells[5].ReadOnly = true;
                }

                dataGridView1.Rows[index].Cells[6].Value = DataTypes.Channel_Names_0001.getChannelName(outVar.Channel);

            }

        }

        /// <summary>
        /// Checkbox and button cells change only here, because their columns are read-only. A click
        /// on the header row has RowIndex -1 and is ignored.
        /// </summary>
        private void dataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) { return; }

            ConfigProvider.DataTypes.Outputs_0001 outVar = (ConfigProvider.DataTypes.Outputs_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (outVar == null) { return; }
            // Digitize and invert are greyed for an analog output in analog mode, so a click
            // there changes nothing.
            bool locked = outVar.OutputType == InputsOutputsType.Analog && outVar.Mode == InputsOutputsType.Analog;

            // Only analog outputs can switch mode. When switching back to analog, Convert and
            // Invert are cleared because those boxes become locked. For example, Mode Digital with
            // Convert 1 becomes Mode Analog with Convert 0, and the rebuild then greys the
            // thresholds.
            if (e.ColumnIndex == 1 && outVar.OutputType == InputsOutputsType.Analog)
            {
                if (outVar.Mode == InputsOutputsType.Analog)
                {
                    outVar.Mode = InputsOutputsType.Digital;
                }
                else
                {
                    outVar.Mode = InputsOutputsType.Analog;
                    outVar.Convert = 0;
                    outVar.Invert = 0;
                }
            }
            // Toggles between 0 and 1, and any other non-zero value becomes 0.
            if (e.ColumnIndex == 2 && !locked)
            {
                if (outVar.Convert == 0)
                {
                    outVar.Convert = 1;
                }
                else
                {
                    outVar.Convert = 0;
                }
            }
            if (e.ColumnIndex == 3 && !locked)
            {
                if (outVar.Invert == 0)
                {
                    outVar.Invert = 1;
                }
                else
                {
                    outVar.Invert = 0;
                }
            }

            if (e.ColumnIndex == 6)
            {
                // The current channel is passed in and the returned one is stored, and the button
                // text is updated from it.
                outVar.Channel = DataTypes.Channel_Names_0001.selectChannel(outVar.Channel, false);
                dataGridView1.Rows[e.RowIndex].Cells[6].Value = DataTypes.Channel_Names_0001.getChannelName(outVar.Channel);
            }

            // Every click rebuilds the grid, so locked and greyed states follow the new values.
            // Rows.Clear drops the selection, so the clicked cell is selected again afterwards.
            refreshOutputs();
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
        /// Column order is Name, Analog, Digitize, Invert, Off below, On above, Channel, and
        /// indexes 0 to 6 in the handlers rely on it. Only the Name and threshold text columns
        /// accept typing.
        /// </summary>
        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column7 = new DataGridViewCheckBoxColumn();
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
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column7, Column2, Column3, Column4, Column5, Column6 });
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
            Column1.Resizable = DataGridViewTriState.False;
            Column1.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column1.Width = 150;
            // 
            // Column7
            // 
            Column7.Frozen = true;
            Column7.HeaderText = "Analog";
            Column7.Name = "Column7";
            Column7.ReadOnly = true;
            Column7.Resizable = DataGridViewTriState.False;
            Column7.Width = 50;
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
            // Outputs_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Name = "Outputs_0001";
            Text = "Outputs_0001";
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
