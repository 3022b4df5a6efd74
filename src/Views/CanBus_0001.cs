/*
 * Edits one CAN bus of Program.activeConfig.Data in place: Load finds the bus whose Name equals
 * the form's Text, fills the baud combo box and the frame grid, and only then attaches the edit
 * handlers. Each frame row and each channel row carries its frame or channel object in Tag, and
 * edits write straight into that object. Typed cells are parsed in the CellEndEdit handlers, check
 * box and button cells act in the CellContentClick handlers, and each handler then refills its row
 * from the object. The channel grid shows the channels of the frame in the current frame row, held
 * in frame.
 */
using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;


namespace EvriNor.Views
{
    /// <summary>
    /// One CAN bus: its baud, its frame slots and the channels of the selected frame. DeviceTab
    /// sets Text to the bus name after construction, so the bus is looked up on Load.
    /// </summary>
    public class CanBus_0001 : Form
    {
        Shaper framesShaper;
        Shaper channelsShaper;
        /// <summary>
        /// Assigned from the configuration's list, so edits go into the object that list holds.
        /// </summary>
        ConfigProvider.DataTypes.CanBus_0001 bus;
        /// <summary>
        /// Frame whose channels dataGridView2 shows, set by refreshChannels and null when no frame
        /// row is current; channel rows exist only while it is set.
        /// </summary>
        CanFrame_0001 frame;
        private IContainer components;
        private Panel panel1;
        private Label label1;
        private ComboBox comboBox1;
        private Button button1;
        private Button button2;
        private DataGridView dataGridView1;
        private DataGridView dataGridView2;

        public CanBus_0001()
        {
            InitializeComponent();
        }

        private void CanBus_0001_Load(object? sender, EventArgs e)
        {
            // There is no break, so when several buses share the name the last one wins.
            foreach (ConfigProvider.DataTypes.CanBus_0001 b in Program.activeConfig.Data.CanBus_0001)
            {
                if (b.Name == Text)
                {
                    bus = b;
                }
            }
            // Without a matching bus the form stays empty and no handler is attached, so nothing
            // can be edited.
            if (bus == null) { return; }

            // Bauds is a '|'-separated list and Baud indexes it: with three entries, Baud 1
            // selects the second; an index past the list makes the SelectedIndex setter throw.
            comboBox1.Items.AddRange(bus.Bauds.Split('|'));
            comboBox1.SelectedIndex = bus.Baud;
            refreshFrames();
            // The handlers are attached after the first fill, so filling does not fire them.
            comboBox1.SelectedIndexChanged += ComboBox1_SelectedIndexChanged;
            dataGridView1.SelectionChanged += DataGridView1_SelectionChanged;
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            dataGridView1.CellContentClick += DataGridView1_CellContentClick;
            dataGridView2.CellEndEdit += DataGridView2_CellEndEdit;
            dataGridView2.CellContentClick += DataGridView2_CellContentClick;
            framesShaper = new Shaper(this, dataGridView1);
            channelsShaper = new Shaper(this, dataGridView2);
        }

        private void ComboBox1_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // The combo box lists the entries of Bauds in order, so its index is the value stored.
            bus.Baud = (byte)comboBox1.SelectedIndex;
        }

        private static bool parseHex(string text, out UInt64 val)
        {
            // Digits only, without a 0x prefix, matching what the row fillers write with "X";
            // surrounding spaces pass, and a value above 64 bits fails.
            return UInt64.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
        }

        private static bool parseFloat(string text, out float val)
        {
            // Commas become dots so either decimal mark parses under the invariant culture: "1,5"
            // gives 1.5; a thousands comma is read the same way, so "1,000" gives 1.
            return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            CanFrame_0001 f = (CanFrame_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (f == null) { return; }

            // An emptied cell has a null Value; Convert gives "" for it, which no number parse
            // accepts.
            string text = Convert.ToString(dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex].Value).Trim();
            bool ok = true;
            UInt64 hex;
            // Columns 1, 3, 6 and 8 are check box or button columns that are not typed into; the
            // other indexes follow the headers passed to newGrid.
            switch (e.ColumnIndex)
            {
                case 0:
                    f.NameSpace = text;
                    break;
                case 2:
                    // CanID is 32-bit, so the 64-bit parse is range-checked: "FFFFFFFF" is
                    // accepted, "100000000" refused and the old ID shown again.
                    ok = parseHex(text, out hex) && hex <= UInt32.MaxValue;
                    if (ok) { f.CanID = (UInt32)hex; }
                    break;
                case 4:
                    ok = parseHex(text, out hex);
                    if (ok) { f.FixedData = hex; }
                    break;
                case 5:
                    ok = parseHex(text, out hex);
                    if (ok) { f.FixedDataMask = hex; }
                    break;
                case 7:
                    // Frequency is decimal and must fit 0 to 65535.
                    ok = UInt16.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out UInt16 freq);
                    if (ok) { f.Frequency = freq; }
                    break;
            }
            if (!ok)
            {
                MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The row is filled again from the frame, so a refused entry shows the stored value.
            fillFrameRow(dataGridView1.Rows[e.RowIndex]);
        }

        /// <summary>
        /// The check box columns are read-only; a click toggles the frame here and the row is
        /// filled again.
        /// </summary>
        private void DataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A click on a column header comes with RowIndex -1.
            if (e.RowIndex < 0) { return; }
            CanFrame_0001 f = (CanFrame_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (f == null) { return; }

            if (e.ColumnIndex == 1)
            {
                // Flags toggle between 0 and 1; a stored value other than 0 or 1 becomes 0.
                f.Send = (byte)(f.Send == 0 ? 1 : 0);
            }
            if (e.ColumnIndex == 3)
            {
                f.CanIdExt = (byte)(f.CanIdExt == 0 ? 1 : 0);
            }
            if (e.ColumnIndex == 6)
            {
                f.WordSwap = (byte)(f.WordSwap == 0 ? 1 : 0);
            }
            if (e.ColumnIndex == 8)
            {
                // The frame writes its diagnosis channel, so a new channel name is asked for.
                f.DiagChannel = DataTypes.Channel_Names_0001.selectChannel(f.DiagChannel, true);
            }
            fillFrameRow(dataGridView1.Rows[e.RowIndex]);
        }

        private void DataGridView1_SelectionChanged(object? sender, EventArgs e)
        {
            // Moving to another frame row rebuilds the channel grid for that frame.
            refreshChannels();
        }

        private void DataGridView2_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            RxTxChannel_0001 chan = (RxTxChannel_0001)dataGridView2.Rows[e.RowIndex].Tag;
            if (chan == null) { return; }

            string text = Convert.ToString(dataGridView2.Rows[e.RowIndex].Cells[e.ColumnIndex].Value).Trim();
            bool ok = true;
            byte b;
            float val;
            switch (e.ColumnIndex)
            {
                case 0:
                    chan.Name = text;
                    break;
                case 2:
                    // Offset, Size and Shift are decimal bytes, 0 to 255.
                    ok = byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
                    if (ok) { chan.Offset = b; }
                    break;
                case 3:
                    ok = byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
                    if (ok) { chan.Size = b; }
                    break;
                case 4:
                    // Mask is hex like the frame's data fields.
                    ok = parseHex(text, out UInt64 mask);
                    if (ok) { chan.Mask = mask; }
                    break;
                case 5:
                    ok = byte.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out b);
                    if (ok) { chan.Shift = b; }
                    break;
                case 6:
                    ok = parseFloat(text, out val);
                    if (ok) { chan.Adder = val; }
                    break;
                case 7:
                    ok = parseFloat(text, out val);
                    if (ok) { chan.Multiplier = val; }
                    break;
                case 8:
                    ok = parseFloat(text, out val);
                    if (ok) { chan.Default = val; }
                    break;
            }
            if (!ok)
            {
                MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            fillChannelRow(dataGridView2.Rows[e.RowIndex]);
        }

        private void DataGridView2_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Only the Channel button column, index 1, reacts to a click.
            if (e.RowIndex < 0 || e.ColumnIndex != 1) { return; }
            RxTxChannel_0001 chan = (RxTxChannel_0001)dataGridView2.Rows[e.RowIndex].Tag;
            if (chan == null) { return; }

            // A received frame writes its channels (a new name is asked for); a sent frame reads
            // existing ones (picker).
            chan.Channel = DataTypes.Channel_Names_0001.selectChannel(chan.Channel, frame.Send == 0);
            fillChannelRow(dataGridView2.Rows[e.RowIndex]);
        }

        /// <summary>
        /// Cells are given strings, so the grid does not parse an entry into a number type itself
        /// (that would keep a bad entry open in the cell); the end-edit handlers parse it.
        /// </summary>
        private void fillFrameRow(DataGridViewRow row)
        {
            CanFrame_0001 f = (CanFrame_0001)row.Tag;
            row.Cells[0].Value = f.NameSpace;
            // Check box cells take bools; any non-zero flag shows checked.
            row.Cells[1].Value = f.Send > 0;
            // Uppercase hex without prefix, e.g. CanID 419 shows as 1A3, the form parseHex reads
            // back.
            row.Cells[2].Value = f.CanID.ToString("X");
            row.Cells[3].Value = f.CanIdExt > 0;
            row.Cells[4].Value = f.FixedData.ToString("X");
            row.Cells[5].Value = f.FixedDataMask.ToString("X");
            row.Cells[6].Value = f.WordSwap > 0;
            row.Cells[7].Value = f.Frequency.ToString();
            row.Cells[8].Value = DataTypes.Channel_Names_0001.getChannelName(f.DiagChannel);
        }

        private void fillChannelRow(DataGridViewRow row)
        {
            RxTxChannel_0001 chan = (RxTxChannel_0001)row.Tag;
            row.Cells[0].Value = chan.Name;
            row.Cells[1].Value = DataTypes.Channel_Names_0001.getChannelName(chan.Channel);
            row.Cells[2].Value = chan.Offset.ToString();
            row.Cells[3].Value = chan.Size.ToString();
            row.Cells[4].Value = chan.Mask.ToString("X");
            row.Cells[5].Value = chan.Shift.ToString();
            // Invariant culture writes a dot as decimal mark, which parseFloat reads back in any
            // locale.
            row.Cells[6].Value = chan.Adder.ToString(CultureInfo.InvariantCulture);
            row.Cells[7].Value = chan.Multiplier.ToString(CultureInfo.InvariantCulture);
            row.Cells[8].Value = chan.Default.ToString(CultureInfo.InvariantCulture);
        }

        public void refreshFrames()
        {
            // The current row index is kept across the rebuild; without a current row the first
            // frame is taken.
            int selected = dataGridView1.CurrentRow == null ? 0 : dataGridView1.CurrentRow.Index;
            dataGridView1.Rows.Clear();
            foreach (CanFrame_0001 f in bus.Frames)
            {
                // Rows.Add returns the new row's index; the Tag is set first because fillFrameRow
                // reads the frame from it.
                int index = dataGridView1.Rows.Add();
                dataGridView1.Rows[index].Tag = f;
                fillFrameRow(dataGridView1.Rows[index]);
            }
            // Rows.Clear drops the selection, so the frame selected before is selected again.
            dataGridView1.CurrentCell = dataGridView1.Rows[selected].Cells[0];
            // The channel grid follows the frame now current.
            refreshChannels();
        }

        public void refreshChannels()
        {
            dataGridView2.Rows.Clear();
            // The as cast gives null when there is no current row or its Tag is not a frame.
            frame = dataGridView1.CurrentRow?.Tag as CanFrame_0001;
            if (frame == null) { return; }

            foreach (RxTxChannel_0001 chan in frame.Channels)
            {
                int index = dataGridView2.Rows.Add();
                dataGridView2.Rows[index].Tag = chan;
                fillChannelRow(dataGridView2.Rows[index]);
            }
        }

        private void button1_Click(object? sender, EventArgs e)
        {
            // ImportFrames fills only the frames whose NameSpace is empty.
            bus.ImportFrames();
            // Rebuilds both grids so imported frames and their channels show.
            refreshFrames();
        }

        private void button2_Click(object? sender, EventArgs e)
        {
            // Export needs a current frame with a name to take the group from.
            if (frame == null || string.IsNullOrEmpty(frame.NameSpace))
            {
                MessageBox.Show("Select a frame of the group to export", "CAN Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The group is the part of "Group.Name" before the dot.
            bus.ExportFrames(frame.NameSpace.Split('.')[0]);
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
        /// headers and widths are parallel arrays, one column per header; widths must be at least
        /// as long as headers.
        /// </summary>
        private static DataGridView newGrid(string name, string[] headers, int[] widths)
        {
            DataGridView grid = new DataGridView();
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeColumns = false;
            grid.AllowUserToResizeRows = false;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.MultiSelect = false;
            grid.Name = name;
            grid.RowHeadersVisible = false;
            grid.ShowCellErrors = false;
            grid.ShowCellToolTips = false;
            grid.ShowEditingIcon = false;
            grid.ShowRowErrors = false;
            for (int i = 0; i < headers.Length; i++)
            {
                // A negative width marks a check box column, zero a button column; both are
                // read-only and handled on click.
                DataGridViewColumn column;
                if (widths[i] < 0)
                {
                    // E.g. -45 gives a check box column 45 pixels wide.
                    column = new DataGridViewCheckBoxColumn() { ReadOnly = true, Width = -widths[i] };
                }
                else if (widths[i] == 0)
                {
                    // A button column's width comes from Fill, which gives it the space left over.
                    column = new DataGridViewButtonColumn() { AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
                }
                else
                {
                    column = new DataGridViewTextBoxColumn() { Width = widths[i] };
                }
                column.HeaderText = headers[i];
                // Column names are the grid name plus the index, e.g. dataGridView1Column2.
                column.Name = name + "Column" + i;
                column.Resizable = DataGridViewTriState.False;
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
                grid.Columns.Add(column);
            }
            return grid;
        }

        /// <summary>
        /// Both grids come from newGrid: in the frame grid Send, Ext ID and Swap are check box
        /// columns and Diag channel is the button column; in the channel grid Channel is the button
        /// column, later given a fixed width so Default fills.
        /// </summary>
        private void InitializeComponent()
        {
            panel1 = new Panel();
            label1 = new Label();
            comboBox1 = new ComboBox();
            button1 = new Button();
            button2 = new Button();
            dataGridView1 = newGrid("dataGridView1",
                new[] { "Group.Name", "Send", "CAN ID (hex)", "Ext ID", "Fixed data (hex)", "Fixed mask (hex)", "Swap", "Frequency", "Diag channel" },
                new[] { 150, -45, 90, -45, 130, 130, -45, 70, 0 });
            dataGridView2 = newGrid("dataGridView2",
                new[] { "Name", "Channel", "Offset", "Size", "Mask (hex)", "Shift", "Adder", "Multiplier", "Default" },
                new[] { 150, 0, 55, 45, 130, 45, 70, 70, 70 });
            ((ISupportInitialize)dataGridView1).BeginInit();
            ((ISupportInitialize)dataGridView2).BeginInit();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridView2: the channel button sits second, so it gets a fixed width and the
            // default column fills instead.
            // 
            dataGridView2.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.NotSet;
            dataGridView2.Columns[1].Width = 150;
            dataGridView2.Columns[8].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The file holds names of at most 255 characters. Mono gives new cells the template's
            // limit, not the column's, so the template gets it.
            ((DataGridViewTextBoxCell)dataGridView2.Columns[0].CellTemplate).MaxInputLength = 255;
            dataGridView2.Dock = DockStyle.Bottom;
            dataGridView2.Size = new Size(800, 220);
            dataGridView2.TabIndex = 2;
            // 
            // dataGridView1
            // 
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.TabIndex = 1;
            ((DataGridViewTextBoxCell)dataGridView1.Columns[0].CellTemplate).MaxInputLength = 255;
            // 
            // panel1
            // 
            panel1.Controls.Add(label1);
            panel1.Controls.Add(comboBox1);
            panel1.Controls.Add(button1);
            panel1.Controls.Add(button2);
            panel1.Dock = DockStyle.Top;
            panel1.Name = "panel1";
            panel1.Size = new Size(800, 34);
            panel1.TabIndex = 0;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(6, 9);
            label1.Name = "label1";
            label1.Text = "Baud";
            // 
            // comboBox1
            // 
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox1.Location = new Point(50, 5);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new Size(120, 23);
            // 
            // button1
            // 
            button1.Location = new Point(190, 4);
            button1.Name = "button1";
            button1.Size = new Size(90, 25);
            button1.Text = "Import...";
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.Location = new Point(286, 4);
            button2.Name = "button2";
            button2.Size = new Size(90, 25);
            button2.Text = "Export...";
            button2.Click += button2_Click;
            // 
            // CanBus_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            // The filling grid is added first, so it is docked last and takes what the panel and
            // the channel grid leave.
            Controls.Add(dataGridView1);
            Controls.Add(dataGridView2);
            Controls.Add(panel1);
            Name = "CanBus_0001";
            Text = "CanBus_0001";
            Load += CanBus_0001_Load;
            ((ISupportInitialize)dataGridView1).EndInit();
            ((ISupportInitialize)dataGridView2).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
