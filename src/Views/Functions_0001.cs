using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.FunctionTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace EvriNor.Views
{
    public class Functions_0001 : Form
    {
        Shaper shaper;
        /// <summary>
        /// Slot index in Data.Functions_0001 of each list entry; hidden slots (the password) are
        /// left out of the list, so list index and slot index differ.
        /// </summary>
        private List<int> slots = new List<int>();
        private IContainer components;
        private ListBox listBox1;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;

        public Functions_0001()
        {
            InitializeComponent();

            refreshList();
            shaper = new Shaper(this, dataGridView1);
            if (listBox1.Items.Count > 0)
            {
                listBox1.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The function types offered for this configuration: every class nested in FunctionTypes
        /// that derives from FunctionTypeMain_0001, is visible and runs on the target OS version.
        /// </summary>
        private static Type[] getFunctionTypes()
        {
            return typeof(FunctionTypes).GetNestedTypes()
                .Where(t => t.IsClass && t.IsSubclassOf(typeof(FunctionTypeMain_0001)))
                .Where(t =>
                {
                    FunctionTypeMain_0001 instance = (FunctionTypeMain_0001)Activator.CreateInstance(t);
                    return instance.isVisible() && instance.getMinimumDraraTecOsVersion() <= Program.activeConfig.Target_DRARATEC_OS_VERSION;
                })
                .ToArray();
        }

        /// <summary>
        /// "Function_LED_Bar_0001" is shown as "LED Bar"; the base class as "-".
        /// </summary>
        private static string getTypeName(Type t)
        {
            if (t == typeof(FunctionTypeMain_0001)) { return "-"; }
            string[] parts = t.Name.Split('_');
            return string.Join(" ", parts.Skip(1).Take(parts.Length - 2));
        }

        public void refreshList()
        {
            int selected = listBox1.SelectedIndex;
            listBox1.BeginUpdate();
            listBox1.Items.Clear();
            slots.Clear();
            FunctionTypeMain_0001[] functions = Program.activeConfig.Data.Functions_0001;
            for (int i = 0; i < functions.Length; i++)
            {
                if (!functions[i].isVisible()) { continue; }
                slots.Add(i);
                listBox1.Items.Add(functions[i].ToString());
            }
            listBox1.EndUpdate();
            // Items.Clear drops the selection; setting it again refills the grid.
            if (selected >= 0 && selected < listBox1.Items.Count)
            {
                listBox1.SelectedIndex = selected;
            }
        }

        public void refreshGrid()
        {
            dataGridView1.Rows.Clear();
            if (listBox1.SelectedIndex < 0) { return; }
            int slot = slots[listBox1.SelectedIndex];
            FunctionTypeMain_0001 function = Program.activeConfig.Data.Functions_0001[slot];

            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            DataGridViewRow typeRow = new DataGridViewRow();
            typeRow.Cells.Add(new DataGridViewTextBoxCell() { Value = "Type" });
            Type[] types = getFunctionTypes();
            DataGridViewComboBoxCell typeCell = new DataGridViewComboBoxCell();
            typeCell.Items.Add("-");
            typeCell.Items.AddRange(types.Select(getTypeName).ToArray());
            typeCell.Value = getTypeName(function.GetType());
            // A new instance replaces the slot, so the function starts from its own defaults.
            typeCell.Tag = new Action(() =>
            {
                Type t = types.FirstOrDefault(x => getTypeName(x) == (string)typeCell.Value) ?? typeof(FunctionTypeMain_0001);
                Program.activeConfig.Data.Functions_0001[slot] = (FunctionTypeMain_0001)Activator.CreateInstance(t);
            });
            typeRow.Cells.Add(typeCell);
            rows.Add(typeRow);

            if (function.GetType() != typeof(FunctionTypeMain_0001))
            {
                function.addOutputChannelToGrid(rows);
                string[] inputs = function.getInputChannels();
                for (int i = 0; i < inputs.Length; i++)
                {
                    function.addInputChannelToGrid(rows, inputs[i], i);
                }
                rows.AddRange(function.getContentView());
            }

            foreach (DataGridViewRow row in rows)
            {
                row.Height = dataGridView1.RowTemplate.Height;
                dataGridView1.Rows.Add(row);
            }
        }

        private void listBox1_SelectedIndexChanged(object? sender, EventArgs e)
        {
            refreshGrid();
        }

        /// <summary>
        /// Each value cell carries in its Tag the Action that writes it into the function; the
        /// grid runs it and then shows the config again, which also puts back a refused entry.
        /// </summary>
        private void runCellAction(int row, int column)
        {
            if (row < 0 || column != 1) { return; }
            Action action = dataGridView1.Rows[row].Cells[column].Tag as Action;
            if (action == null) { return; }
            action();
            // The grid is rebuilt after the event that ran the action has finished, since rows
            // cannot be cleared while the grid is still ending the edit.
            BeginInvoke(new Action(() =>
            {
                refreshList();
                refreshGrid();
            }));
        }

        private void dataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex] is not DataGridViewButtonCell) { return; }
            runCellAction(e.RowIndex, e.ColumnIndex);
        }

        private void dataGridView1_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) { return; }
            DataGridViewCell cell = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // An emptied text cell is given "" (which raises this event again) so the action
            // reads an empty string, fails the parse and the stored value comes back.
            if (cell.Value == null)
            {
                cell.Value = "";
                return;
            }
            runCellAction(e.RowIndex, e.ColumnIndex);
        }

        /// <summary>
        /// A combo cell only commits its choice when the edit ends; ending the edit as soon as an
        /// item is picked applies it at once.
        /// </summary>
        private void dataGridView1_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control is ComboBox combo)
            {
                // The editing control is reused, so the handler is removed before it is added.
                combo.SelectionChangeCommitted -= combo_SelectionChangeCommitted;
                combo.SelectionChangeCommitted += combo_SelectionChangeCommitted;
            }
        }

        private void combo_SelectionChangeCommitted(object? sender, EventArgs e)
        {
            dataGridView1.EndEdit();
        }

        /// <summary>
        /// An input button keeps its colour in the back colour of its left padding (black unless
        /// the input is a colour). Mono draws the button over the whole cell, so that strip is
        /// painted again on top.
        /// </summary>
        private void dataGridView1_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.CellStyle.Padding.Left == 0 || dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex] is not DataGridViewButtonCell) { return; }
            e.Paint(e.ClipBounds, e.PaintParts);
            using (SolidBrush brush = new SolidBrush(e.CellStyle.BackColor))
            {
                e.Graphics.FillRectangle(brush, e.CellBounds.X, e.CellBounds.Y, e.CellStyle.Padding.Left, e.CellBounds.Height - 1);
            }
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            listBox1 = new ListBox();
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            // 
            // listBox1
            // 
            listBox1.Dock = DockStyle.Left;
            listBox1.HorizontalScrollbar = true;
            listBox1.IntegralHeight = false;
            listBox1.Location = new Point(0, 0);
            listBox1.Name = "listBox1";
            listBox1.Size = new Size(350, 450);
            listBox1.TabIndex = 0;
            listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;
            // 
            // dataGridView1
            // 
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeColumns = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2 });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(350, 0);
            dataGridView1.MultiSelect = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.ShowCellErrors = false;
            dataGridView1.ShowCellToolTips = false;
            dataGridView1.ShowEditingIcon = false;
            dataGridView1.ShowRowErrors = false;
            dataGridView1.Size = new Size(450, 450);
            dataGridView1.TabIndex = 1;
            dataGridView1.CellContentClick += dataGridView1_CellContentClick;
            dataGridView1.CellValueChanged += dataGridView1_CellValueChanged;
            dataGridView1.CellPainting += dataGridView1_CellPainting;
            dataGridView1.EditingControlShowing += dataGridView1_EditingControlShowing;
            // 
            // Column1
            // 
            Column1.HeaderText = "Setting";
            Column1.Name = "Column1";
            Column1.ReadOnly = true;
            Column1.Resizable = DataGridViewTriState.False;
            Column1.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column1.Width = 150;
            // 
            // Column2
            // 
            Column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column2.HeaderText = "Value";
            Column2.Name = "Column2";
            Column2.Resizable = DataGridViewTriState.False;
            Column2.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Functions_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Controls.Add(listBox1);
            Name = "Functions_0001";
            Text = "Functions_0001";
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
