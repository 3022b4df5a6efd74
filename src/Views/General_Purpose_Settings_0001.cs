/*
 * Lists the settings of one group from the active config in a grid of name, value and range, and
 * writes each accepted edit straight into the setting object stored in the row's Tag.
 * refreshSettings builds the rows and picks a cell kind per setting type, and showValue writes the
 * stored value into a row. Two handlers take edits back. The combo handler stores a Selection
 * choice as soon as it is picked. CellEndEdit checks text and numbers against Min and Max and
 * calls showValue to restore the row when a value is rejected.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace EvriNor.Views
{
    /// <summary>
    /// Edits the settings of one group. The group is the form's Text, which DeviceTab sets to the
    /// tree node's text after construction, so the grid is filled in the Load event.
    /// </summary>
    public class General_Purpose_Settings_0001 : Form
    {
        /// <summary>
        /// Built in the Load handler from this form and its grid, once the rows exist.
        /// </summary>
        Shaper shaper;
        private IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;

        public General_Purpose_Settings_0001()
        {
            InitializeComponent();
        }

        private void General_Purpose_Settings_0001_Load(object? sender, EventArgs e)
        {
            refreshSettings();
            // The edit handlers are attached after the first fill, next to the Shaper, and not in
            // InitializeComponent.
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            dataGridView1.EditingControlShowing += DataGridView1_EditingControlShowing;
            shaper = new Shaper(this, dataGridView1);
        }

        public void refreshSettings()
        {
            // The method is public and can run again, so the old rows are dropped first to avoid
            // listing each setting twice.
            dataGridView1.Rows.Clear();

            foreach (GeneralPurposeSettings_0001 setting in Program.activeConfig.Data.General_Purpose_Settings_0001)
            {
                // Names are "<group>.<name>"; only the settings of this form's group are listed.
                string[] nameParts = setting.Name.Split('.');
                // With Text "Motor", "Motor.Speed" becomes a row named "Speed". "Motor.Speed.Max"
                // has three parts and is skipped, and so is a name with no dot.
                if (nameParts.Length != 2 || nameParts[0] != Text) { continue; }

                int index = dataGridView1.Rows.Add();
                dataGridView1.Rows[index].Cells[0].Value = nameParts[1];
                // The Tag holds the config object itself, not a copy made here, so every handler
                // below changes the active config directly.
                dataGridView1.Rows[index].Tag = setting;

                if (setting.Type == GeneralPurposeSettingsType.Selection)
                {
                    // ValueInt is the index of the chosen entry in the '|' separated Selections.
                    DataGridViewComboBoxCell cell = new DataGridViewComboBoxCell();
                    // A Selections text of "Off|On|Auto" gives three entries, and ValueInt 2 then
                    // shows "Auto".
                    cell.Items.AddRange(setting.Selections.Split('|'));
                    // Only this row's value cell is swapped for a combo; the column stays a text
                    // box column for all other rows.
                    dataGridView1.Rows[index].Cells[1] = cell;
                }
                else if (setting.Type == GeneralPurposeSettingsType.String)
                {
                    // Min 1 and Max 16 show as "1 .. 16 characters"; Selection rows get no range
                    // text at all.
                    dataGridView1.Rows[index].Cells[2].Value = setting.Min + " .. " + setting.Max + " characters";
                }
                else
                {
                    dataGridView1.Rows[index].Cells[2].Value = setting.Min + " .. " + setting.Max;
                }
                // Runs after the combo cell is in place, because showValue casts a Selection row's
                // value cell to a combo cell.
                showValue(dataGridView1.Rows[index]);
            }
        }

        /// <summary>
        /// Writes the stored value of the row's setting into its value cell. Numbers are written as
        /// text, so Mono's grid hands any typed text to the CellEndEdit check instead of holding
        /// the cell in edit mode when it cannot parse it as the value's own type.
        /// </summary>
        private void showValue(DataGridViewRow row)
        {
            GeneralPurposeSettings_0001 setting = (GeneralPurposeSettings_0001)row.Tag;

            switch (setting.Type)
            {
                case GeneralPurposeSettingsType.Integer:
                    row.Cells[1].Value = setting.ValueInt.ToString();
                    break;
                case GeneralPurposeSettingsType.Float:
                    row.Cells[1].Value = setting.ValueFloat.ToString();
                    break;
                case GeneralPurposeSettingsType.String:
                    row.Cells[1].Value = setting.ValueString;
                    break;
                case GeneralPurposeSettingsType.Selection:
                    DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells[1];
                    // An index past the last entry leaves the combo empty instead of throwing.
                    if (setting.ValueInt < cell.Items.Count)
                    {
                        cell.Value = cell.Items[(int)setting.ValueInt];
                    }
                    break;
            }
        }

        /// <summary>
        /// A choice picked in a combo is stored at once: Mono's grid keeps the combo in edit mode
        /// until the cell is left, and a file saved before that would miss the choice.
        /// </summary>
        private void DataGridView1_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Only Selection rows edit through a combo; text box editing controls are left alone.
            if (e.Control is ComboBox combo)
            {
                // The grid reuses its editing control, so the handler is attached only once.
                combo.SelectionChangeCommitted -= Combo_SelectionChangeCommitted;
                combo.SelectionChangeCommitted += Combo_SelectionChangeCommitted;
            }
        }

        /// <summary>
        /// CurrentRow is the row whose combo is open, so the picked index goes into that row's
        /// setting.
        /// </summary>
        private void Combo_SelectionChangeCommitted(object? sender, EventArgs e)
        {
            ((GeneralPurposeSettings_0001)dataGridView1.CurrentRow.Tag).ValueInt = (uint)((ComboBox)sender).SelectedIndex;
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            GeneralPurposeSettings_0001 setting = (GeneralPurposeSettings_0001)dataGridView1.Rows[e.RowIndex].Tag;
            // Only the Value column is editable; the other two columns are read-only.
            if (setting == null || e.ColumnIndex != 1) { return; }

            DataGridViewCell cell = dataGridView1.Rows[e.RowIndex].Cells[1];
            // An emptied cell has a null Value; Convert.ToString gives "" for it.
            string text = Convert.ToString(cell.Value);

            if (setting.Type == GeneralPurposeSettingsType.Selection)
            {
                // The entry's position in the combo is the index stored in ValueInt, the same
                // index showValue reads back.
                setting.ValueInt = (uint)((DataGridViewComboBoxCell)cell).Items.IndexOf(cell.Value);
                return;
            }

            if (setting.Type == GeneralPurposeSettingsType.String)
            {
                // With Min 1 and Max 8, an emptied cell ("" has length 0) is rejected and
                // "abcdefgh" is accepted.
                if (text.Length < setting.Min || text.Length > setting.Max)
                {
                    MessageBox.Show("Text must be " + setting.Min + " to " + setting.Max + " characters long", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Puts the stored value back, so the rejected text does not stay on screen.
                    showValue(dataGridView1.Rows[e.RowIndex]);
                    return;
                }
                setting.ValueString = text;
                return;
            }

            float val;
            bool parsed;
            if (setting.Type == GeneralPurposeSettingsType.Integer)
            {
                // "12.5" and "" fail here; a parsed int is widened to float so both number types
                // share one range check below.
                parsed = int.TryParse(text, out int intVal);
                val = intVal;
            }
            else
            {
                // A comma is read as a dot with the invariant culture, as the Outputs view does.
                parsed = float.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
            }
            if (!parsed)
            {
                MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                showValue(dataGridView1.Rows[e.RowIndex]);
                return;
            }
            // With Min 0 and Max 100, "150" and "-1" are both rejected and the old value is shown
            // again.
            if (val < setting.Min || val > setting.Max)
            {
                MessageBox.Show("Value must be between " + setting.Min + " and " + setting.Max, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                showValue(dataGridView1.Rows[e.RowIndex]);
                return;
            }

            if (setting.Type == GeneralPurposeSettingsType.Integer)
            {
                // The value passed the range check as a float and is stored back as an unsigned
                // integer.
                setting.ValueInt = (uint)val;
            }
            else
            {
                setting.ValueFloat = val;
            }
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
        /// Rows cannot be added or deleted by the user, so the grid always holds exactly the rows
        /// refreshSettings made; Load is wired at the end.
        /// </summary>
        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewTextBoxColumn();
            Column3 = new DataGridViewTextBoxColumn();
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
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2, Column3 });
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
            Column2.HeaderText = "Value";
            Column2.Name = "Column2";
            Column2.Resizable = DataGridViewTriState.False;
            Column2.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column2.Width = 200;
            // 
            // Column3
            // 
            Column3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column3.HeaderText = "Range";
            Column3.Name = "Column3";
            Column3.ReadOnly = true;
            Column3.Resizable = DataGridViewTriState.False;
            Column3.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // General_Purpose_Settings_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Name = "General_Purpose_Settings_0001";
            Text = "General_Purpose_Settings_0001";
            Load += General_Purpose_Settings_0001_Load;
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
