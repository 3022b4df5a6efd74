/*
 * Edits the 2D maps held in Program.activeConfig.Data.Map_2D_0001: the left grid has one row per
 * map, and each row's Tag is the map object itself. showMap redraws a row from that object, and
 * the handlers change the object first and then redraw. selectedMap decides what the right grid
 * shows, and edits to points are written straight into that map's InputValues and OutputValues
 * arrays. The constructor fills both grids before it attaches the edit and selection handlers.
 * After that, the two Shapers scale the grids that are already filled.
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
    /// <summary>
    /// The 2D maps: one row per map slot on the left, the points of the selected map on the
    /// right, with import and export of the selected map as a .swcma2d file.
    /// </summary>
    public class Map_2D_0001 : Form
    {
        Shaper shaper;
        Shaper pointsShaper;
        /// <summary>
        /// The map shown in the points grid. It starts as slot 0 and changes only when a different
        /// row of the map grid is selected; points edits, import and export all act on it.
        /// </summary>
        ConfigProvider.DataTypes.Map_2D_0001 selectedMap;
        private IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewButtonColumn Column2;
        private DataGridViewButtonColumn Column3;
        private DataGridViewCheckBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private Panel panel1;
        private Panel panel2;
        private Button button1;
        private Button button2;
        private DataGridView dataGridView2;
        private DataGridViewTextBoxColumn ColumnP1;
        private DataGridViewTextBoxColumn ColumnP2;
        private DataGridViewTextBoxColumn ColumnP3;

        public Map_2D_0001()
        {
            InitializeComponent();

            refreshMaps();
            // At least one map slot is required here, because an empty array throws on index 0.
            selectedMap = Program.activeConfig.Data.Map_2D_0001[0];
            refreshPoints();
            // The handlers are attached after the first fill, so filling the grids does not fire them.
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            dataGridView1.SelectionChanged += DataGridView1_SelectionChanged;
            dataGridView2.CellEndEdit += DataGridView2_CellEndEdit;
            // The Shapers are built after the rows are added, so they reset the height of every
            // existing row as well as the template row.
            shaper = new Shaper(this, dataGridView1);
            pointsShaper = new Shaper(this, dataGridView2);
        }

        public void refreshMaps()
        {
            // Rows are added in array order, so row i always holds map i; button1_Click depends on
            // this when it finds a row through Array.IndexOf.
            dataGridView1.Rows.Clear();

            foreach (ConfigProvider.DataTypes.Map_2D_0001 map in Program.activeConfig.Data.Map_2D_0001)
            {
                int index = dataGridView1.Rows.Add();
                // Because the Tag stores the map by reference, handlers change the configuration
                // directly, and SelectionChanged compares maps by reference.
                dataGridView1.Rows[index].Tag = map;
                showMap(index);
            }
        }

        /// <summary>
        /// Writes one map's settings into its row; the last column shows the map as ToString()
        /// gives it.
        /// </summary>
        private void showMap(int index)
        {
            ConfigProvider.DataTypes.Map_2D_0001 map = (ConfigProvider.DataTypes.Map_2D_0001)dataGridView1.Rows[index].Tag;
            dataGridView1.Rows[index].Cells[0].Value = map.Name;
            // Columns 1 and 2 are button columns, so each button's text is the channel name.
            dataGridView1.Rows[index].Cells[1].Value = DataTypes.Channel_Names_0001.getChannelName(map.InputChannel);
            dataGridView1.Rows[index].Cells[2].Value = DataTypes.Channel_Names_0001.getChannelName(map.OutputChannel);
            // Any positive SnapToGrid shows as checked, while 0 or a negative value shows as
            // unchecked.
            dataGridView1.Rows[index].Cells[3].Value = (map.SnapToGrid > 0);
            dataGridView1.Rows[index].Cells[4].Value = map.ToString();
        }

        /// <summary>
        /// Fills the points grid from the selected map; row i is point i of InputValues and
        /// OutputValues.
        /// </summary>
        public void refreshPoints()
        {
            dataGridView2.Rows.Clear();

            // The row count follows InputValues, and each row also reads OutputValues[i], so
            // OutputValues must be at least as long.
            for (int i = 0; i < selectedMap.InputValues.Length; i++)
            {
                int index = dataGridView2.Rows.Add();
                // The number column is 1-based, so point index 0 shows as 1.
                dataGridView2.Rows[index].Cells[0].Value = i + 1;
                // The points are shown as text: under Mono a cell holding a float parses the edit
                // as a float itself, and text that is not a number then never ends the edit.
                dataGridView2.Rows[index].Cells[1].Value = selectedMap.InputValues[i].ToString();
                dataGridView2.Rows[index].Cells[2].Value = selectedMap.OutputValues[i].ToString();
            }
        }

        private void DataGridView1_SelectionChanged(object? sender, EventArgs e)
        {
            // Clearing the rows leaves no current row for a moment.
            if (dataGridView1.CurrentRow == null) { return; }
            // Clicking the map whose points are already shown does not rebuild the points grid.
            if (dataGridView1.CurrentRow.Tag == selectedMap) { return; }

            selectedMap = (ConfigProvider.DataTypes.Map_2D_0001)dataGridView1.CurrentRow.Tag;
            refreshPoints();
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            ConfigProvider.DataTypes.Map_2D_0001 map = (ConfigProvider.DataTypes.Map_2D_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (map == null) { return; }

            // Only the name column takes typed edits, because the other columns are buttons, a
            // check box or read-only.
            if (e.ColumnIndex == 0)
            {
                // An emptied cell has a null value, and Convert.ToString turns it into an empty
                // name rather than null.
                map.Name = Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[0].Value);
                // The row is redrawn so that the Map column, built with ToString(), shows the new
                // name.
                showMap(e.RowIndex);
            }
        }

        /// <summary>
        /// The channel buttons and the snap check box change the map here; the check box column
        /// is read-only, so each click toggles SnapToGrid and the row is redrawn.
        /// </summary>
        private void dataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A click on a column header arrives with RowIndex -1, and there is no map to read for
            // it.
            if (e.RowIndex < 0) { return; }

            ConfigProvider.DataTypes.Map_2D_0001 map = (ConfigProvider.DataTypes.Map_2D_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (map == null) { return; }

            // The map reads its input channel and writes its output channel.
            if (e.ColumnIndex == 1)
            {
                map.InputChannel = DataTypes.Channel_Names_0001.selectChannel(map.InputChannel, false);
            }
            if (e.ColumnIndex == 2)
            {
                map.OutputChannel = DataTypes.Channel_Names_0001.selectChannel(map.OutputChannel, true);
            }
            if (e.ColumnIndex == 3)
            {
                // Any nonzero value, 2 for example, counts as on, so the click sets it to 0.
                if (map.SnapToGrid == 0)
                {
                    map.SnapToGrid = 1;
                }
                else
                {
                    map.SnapToGrid = 0;
                }
            }

            // The row is redrawn after every content click, even when the name column was clicked
            // and nothing changed.
            showMap(e.RowIndex);
        }

        private void DataGridView2_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            // Points rows match array indices one to one because refreshPoints built them that
            // way, so RowIndex is the point index.
            DataGridViewCell cell = dataGridView2.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // The number column is read-only, so only column 1 or 2 arrives here, and any column
            // other than 1 writes the outputs. The array is changed in place, so the map in the
            // configuration sees the change at once.
            float[] values = (e.ColumnIndex == 1) ? selectedMap.InputValues : selectedMap.OutputValues;

            float val;
            // A comma is turned into a dot before parsing with the invariant culture, so "1.5"
            // and "1,5" read the same whatever the current culture.
            if (float.TryParse(Convert.ToString(cell.Value).Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val))
            {
                // A valid entry stays in the cell exactly as typed. For example, "1,5" keeps
                // showing as "1,5" while the array holds 1.5, until refreshPoints runs again.
                values[e.RowIndex] = val;
            }
            else
            {
                // Thousands separators do not parse: "1,000.5" becomes "1.000.5" and ends up here.
                MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A failed parse puts the stored value back, so the cell never shows a number
                // the map does not hold.
                cell.Value = values[e.RowIndex].ToString();
            }
        }

        private void button1_Click(object? sender, EventArgs e)
        {
            // Import replaces the name, snap setting and points of the selected map.
            selectedMap.ImportMap();
            // The map's position in the array is its row index, because refreshMaps adds rows in
            // array order.
            showMap(Array.IndexOf(Program.activeConfig.Data.Map_2D_0001, selectedMap));
            refreshPoints();
        }

        private void button2_Click(object? sender, EventArgs e)
        {
            // Export only reads the map, so neither grid needs redrawing.
            selectedMap.ExportMap();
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
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewButtonColumn();
            Column3 = new DataGridViewButtonColumn();
            Column4 = new DataGridViewCheckBoxColumn();
            Column5 = new DataGridViewTextBoxColumn();
            panel1 = new Panel();
            panel2 = new Panel();
            button1 = new Button();
            button2 = new Button();
            dataGridView2 = new DataGridView();
            ColumnP1 = new DataGridViewTextBoxColumn();
            ColumnP2 = new DataGridViewTextBoxColumn();
            ColumnP3 = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)dataGridView1).BeginInit();
            ((ISupportInitialize)dataGridView2).BeginInit();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeColumns = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2, Column3, Column4, Column5 });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(0, 0);
            dataGridView1.MultiSelect = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.ShowCellErrors = false;
            dataGridView1.ShowCellToolTips = false;
            dataGridView1.ShowEditingIcon = false;
            dataGridView1.ShowRowErrors = false;
            dataGridView1.Size = new Size(540, 450);
            dataGridView1.TabIndex = 1;
            dataGridView1.CellContentClick += dataGridView1_CellContentClick;
            // 
            // Column1
            // 
            Column1.HeaderText = "Name";
            // Mono gives new cells the template's limit, not the column's.
            ((DataGridViewTextBoxCell)Column1.CellTemplate).MaxInputLength = 255;
            Column1.Name = "Column1";
            Column1.Resizable = DataGridViewTriState.False;
            Column1.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column1.Width = 120;
            // 
            // Column2
            // 
            Column2.HeaderText = "Input channel";
            Column2.Name = "Column2";
            Column2.Resizable = DataGridViewTriState.False;
            Column2.Width = 120;
            // 
            // Column3
            // 
            Column3.HeaderText = "Output channel";
            Column3.Name = "Column3";
            Column3.Resizable = DataGridViewTriState.False;
            Column3.Width = 120;
            // 
            // Column4
            // 
            Column4.HeaderText = "Snap to grid";
            Column4.Name = "Column4";
            Column4.ReadOnly = true;
            Column4.Resizable = DataGridViewTriState.False;
            Column4.Width = 80;
            // 
            // Column5
            // 
            Column5.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column5.HeaderText = "Map";
            Column5.Name = "Column5";
            Column5.ReadOnly = true;
            Column5.Resizable = DataGridViewTriState.False;
            Column5.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // panel1
            // 
            panel1.Controls.Add(dataGridView2);
            panel1.Controls.Add(panel2);
            panel1.Dock = DockStyle.Right;
            panel1.Location = new Point(540, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(260, 450);
            panel1.TabIndex = 2;
            // 
            // panel2
            // 
            panel2.Controls.Add(button1);
            panel2.Controls.Add(button2);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(260, 34);
            panel2.TabIndex = 0;
            // 
            // button1
            // 
            button1.Location = new Point(5, 5);
            button1.Name = "button1";
            button1.Size = new Size(90, 24);
            button1.TabIndex = 0;
            button1.Text = "Import...";
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.Location = new Point(100, 5);
            button2.Name = "button2";
            button2.Size = new Size(90, 24);
            button2.TabIndex = 1;
            button2.Text = "Export...";
            button2.Click += button2_Click;
            // 
            // dataGridView2
            // 
            dataGridView2.AllowUserToAddRows = false;
            dataGridView2.AllowUserToDeleteRows = false;
            dataGridView2.AllowUserToResizeColumns = false;
            dataGridView2.AllowUserToResizeRows = false;
            dataGridView2.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView2.Columns.AddRange(new DataGridViewColumn[] { ColumnP1, ColumnP2, ColumnP3 });
            dataGridView2.Dock = DockStyle.Fill;
            dataGridView2.Location = new Point(0, 34);
            dataGridView2.MultiSelect = false;
            dataGridView2.Name = "dataGridView2";
            dataGridView2.RowHeadersVisible = false;
            dataGridView2.ShowCellErrors = false;
            dataGridView2.ShowCellToolTips = false;
            dataGridView2.ShowEditingIcon = false;
            dataGridView2.ShowRowErrors = false;
            dataGridView2.Size = new Size(260, 416);
            dataGridView2.TabIndex = 1;
            // 
            // ColumnP1
            // 
            ColumnP1.HeaderText = "#";
            ColumnP1.Name = "ColumnP1";
            ColumnP1.ReadOnly = true;
            ColumnP1.Resizable = DataGridViewTriState.False;
            ColumnP1.SortMode = DataGridViewColumnSortMode.NotSortable;
            ColumnP1.Width = 40;
            // 
            // ColumnP2
            // 
            ColumnP2.HeaderText = "Input";
            ColumnP2.Name = "ColumnP2";
            ColumnP2.Resizable = DataGridViewTriState.False;
            ColumnP2.SortMode = DataGridViewColumnSortMode.NotSortable;
            ColumnP2.Width = 100;
            // 
            // ColumnP3
            // 
            ColumnP3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ColumnP3.HeaderText = "Output";
            ColumnP3.Name = "ColumnP3";
            ColumnP3.Resizable = DataGridViewTriState.False;
            ColumnP3.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Map_2D_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Controls.Add(panel1);
            Name = "Map_2D_0001";
            Text = "Map_2D_0001";
            ((ISupportInitialize)dataGridView1).EndInit();
            ((ISupportInitialize)dataGridView2).EndInit();
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
