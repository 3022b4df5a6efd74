using EvriNor.ConfigProvider;
using static EvriNor.ConfigProvider.DataTypes;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;


namespace EvriNor.Views
{
    /// <summary>
    /// One row per display element slot. Each editable column is named after the
    /// DataTypes.Display_0001 property it shows, so the handlers find the property by the column's
    /// name. Below the grid: the Assets... button and the page of the selected row at display size.
    /// </summary>
    public class Display_0001 : Form
    {
        Shaper shaper;
        private IContainer components;
        private DataGridView dataGridView1;
        private Panel panelPreview;
        private Button btnAssets;
        private Label lblPage;
        private PictureBox picPreview;

        public Display_0001()
        {
            InitializeComponent();
            // Mono makes the form's BindingContext the first time a combo box cell starts editing,
            // and that ends the edit it is starting with an empty Type; made here, it is ready.
            BindingContext = new BindingContext();

            refreshElements();
            // Attached after the first fill, so filling the grid does not fire it.
            dataGridView1.CellEndEdit += DataGridView1_CellEndEdit;
            dataGridView1.SelectionChanged += (s, e) => drawPreview();
            shaper = new Shaper(this, dataGridView1);
            drawPreview();
        }

        public void refreshElements()
        {
            dataGridView1.Rows.Clear();

            var elements = Program.activeConfig.Data.Display_0001;
            for (int i = 0; i < elements.Length; i++)
            {
                ConfigProvider.DataTypes.Display_0001 element = elements[i];
                int index = dataGridView1.Rows.Add();
                DataGridViewRow row = dataGridView1.Rows[index];
                row.Tag = element;
                row.Cells[0].Value = i + 1;

                foreach (DataGridViewColumn column in dataGridView1.Columns)
                {
                    PropertyInfo? prop = typeof(ConfigProvider.DataTypes.Display_0001).GetProperty(column.Name);
                    if (prop != null && !(column is DataGridViewButtonColumn))
                    {
                        // Strings only: Mono takes a cell's value type from its value and would
                        // keep a typed-in number that does not parse in the cell.
                        row.Cells[column.Index].Value = Convert.ToString(prop.GetValue(element), CultureInfo.InvariantCulture);
                    }
                }

                row.Cells["PrimaryAssetId"].Value = AssetStruct.getAssetNameById(element.PrimaryAssetId);
                row.Cells["SecondaryAssetId"].Value = AssetStruct.getAssetNameById(element.SecondaryAssetId);
                showColor(row.Cells["PrimaryColor"], element.PrimaryColor);
                showColor(row.Cells["SecondaryColor"], element.SecondaryColor);
                row.Cells["Channel"].Value = DataTypes.Channel_Names_0001.getChannelName(element.Channel);
            }
        }

        /// <summary>
        /// The cell is painted in the colour without its alpha and shows the full 0xAARRGGBB value
        /// in black or white, whichever reads better on it.
        /// </summary>
        private static void showColor(DataGridViewCell cell, uint color)
        {
            Color back = Color.FromArgb(255, Color.FromArgb((int)color));
            cell.Value = color.ToString("X8");
            cell.Style.BackColor = back;
            cell.Style.SelectionBackColor = back;
            cell.Style.ForeColor = back.GetBrightness() > 0.5 ? Color.Black : Color.White;
            cell.Style.SelectionForeColor = cell.Style.ForeColor;
        }

        private void DataGridView1_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            ConfigProvider.DataTypes.Display_0001 element = (ConfigProvider.DataTypes.Display_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (element == null) { return; }

            DataGridViewColumn column = dataGridView1.Columns[e.ColumnIndex];
            PropertyInfo? prop = typeof(ConfigProvider.DataTypes.Display_0001).GetProperty(column.Name);
            if (prop == null || column is DataGridViewButtonColumn) { return; }

            DataGridViewCell cell = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex];
            string text = Convert.ToString(cell.Value) ?? "";
            object? value = null;

            if (prop.PropertyType == typeof(string))
            {
                value = text;
            }
            else if (prop.PropertyType == typeof(DisplayElementType))
            {
                value = Enum.Parse(typeof(DisplayElementType), text);
            }
            else if (prop.PropertyType == typeof(float))
            {
                if (float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float val))
                {
                    value = val;
                }
            }
            else
            {
                // Parsed as the field's own type (byte, UInt16 or Int16), so a number outside the
                // field's range is refused like one that does not parse.
                try
                {
                    value = Convert.ChangeType(text, prop.PropertyType, CultureInfo.InvariantCulture);
                }
                catch (FormatException) { }
                catch (OverflowException) { }
            }

            if (value == null)
            {
                MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cell.Value = Convert.ToString(prop.GetValue(element), CultureInfo.InvariantCulture);
                return;
            }

            prop.SetValue(element, value);
            drawPreview();
        }

        private void dataGridView1_CellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // A click on the header row gives a row index of -1, and that row has no Tag.
            if (e.RowIndex < 0) { return; }

            ConfigProvider.DataTypes.Display_0001 element = (ConfigProvider.DataTypes.Display_0001)dataGridView1.Rows[e.RowIndex].Tag;
            if (element == null) { return; }

            string name = dataGridView1.Columns[e.ColumnIndex].Name;
            if (name == "PrimaryAssetId" || name == "SecondaryAssetId")
            {
                PropertyInfo prop = typeof(ConfigProvider.DataTypes.Display_0001).GetProperty(name);
                using (AssetSelector selector = new AssetSelector(getAssetMode(element.Type), (ushort)prop.GetValue(element)))
                {
                    if (selector.ShowDialog(this) == DialogResult.OK)
                    {
                        prop.SetValue(element, selector.SelectedAssetId);
                    }
                }
            }
            else if (name == "PrimaryColor" || name == "SecondaryColor")
            {
                PropertyInfo prop = typeof(ConfigProvider.DataTypes.Display_0001).GetProperty(name);
                using (ColorPicker picker = new ColorPicker((uint)prop.GetValue(element)))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK)
                    {
                        prop.SetValue(element, picker.SelectedColor);
                    }
                }
            }
            else if (name == "Channel")
            {
                element.Channel = DataTypes.Channel_Names_0001.selectChannel(element.Channel, false);
            }
            else
            {
                return;
            }

            // The whole grid is rebuilt, because removing an asset in the selector changes the
            // asset ids of other rows too.
            refreshElements();
            // Rows.Clear scrolls the grid home; making the clicked cell current brings it back.
            dataGridView1.CurrentCell = dataGridView1.Rows[e.RowIndex].Cells[e.ColumnIndex];
            drawPreview();
        }

        /// <summary>
        /// Text takes a font, Image any image, a crop area a colour image, and a button a 1-bit icon
        /// drawn in the element's colours.
        /// </summary>
        private static AssetSelectorMode getAssetMode(DisplayElementType type)
        {
            switch (type)
            {
                case DisplayElementType.Text: return AssetSelectorMode.Fonts;
                case DisplayElementType.Image: return AssetSelectorMode.AllImages;
                case DisplayElementType.CroopArea: return AssetSelectorMode.ColorImages;
                case DisplayElementType.Button: return AssetSelectorMode.Icons;
                default: return AssetSelectorMode.All;
            }
        }

        private void btnAssets_Click(object? sender, EventArgs e)
        {
            Point current = dataGridView1.CurrentCellAddress;
            using (AssetSelector selector = new AssetSelector(AssetSelectorMode.All))
            {
                selector.ShowDialog(this);
            }
            refreshElements();
            dataGridView1.CurrentCell = dataGridView1.Rows[current.Y].Cells[current.X];
            drawPreview();
        }

        /// <summary>
        /// Draws the page of the selected row at the display size: each element of that page with
        /// its primary asset at X, Y (a font writes the element's Text), or as its outline when it
        /// has nothing to draw.
        /// </summary>
        private void drawPreview()
        {
            if (dataGridView1.CurrentRow == null) { return; }
            ConfigProvider.DataTypes.Display_0001 selected = (ConfigProvider.DataTypes.Display_0001)dataGridView1.CurrentRow.Tag;
            if (selected == null) { return; }

            lblPage.Text = "Page " + selected.PageId;
            (int width, int height) = Program.activeConfig.getDisplaySize();
            Bitmap page = new Bitmap(width, height);
            using (Graphics gfx = Graphics.FromImage(page))
            {
                gfx.Clear(Color.Black);
                foreach (ConfigProvider.DataTypes.Display_0001 element in Program.activeConfig.Data.Display_0001)
                {
                    if (element.PageId != selected.PageId || element.Type == DisplayElementType.None) { continue; }

                    AssetStruct? asset = AssetStruct.getAssetById(element.PrimaryAssetId);
                    // An empty text would draw nothing, so it is outlined.
                    if (asset != null && !(asset.Type == AssetType.AsciiFont && string.IsNullOrEmpty(element.Text)))
                    {
                        using (Bitmap bmp = asset.Type == AssetType.AsciiFont ? asset.getString(element.Text, element.PrimaryColor, element.SecondaryColor) : asset.toBitmap(element.PrimaryColor, element.SecondaryColor))
                        {
                            gfx.DrawImage(bmp, element.Xpos, element.Ypos, bmp.Width, bmp.Height);
                        }
                    }
                    else
                    {
                        gfx.DrawRectangle(Pens.Gray, element.Xpos, element.Ypos, element.Width - 1, element.Height - 1);
                    }
                }
            }

            picPreview.Image?.Dispose();
            picPreview.Image = page;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void addColumn(DataGridViewColumn column, string name, string header, int width)
        {
            column.Name = name;
            column.HeaderText = header;
            column.Width = width;
            column.Resizable = DataGridViewTriState.False;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            dataGridView1.Columns.Add(column);
        }

        private void InitializeComponent()
        {
            dataGridView1 = new DataGridView();
            panelPreview = new Panel();
            btnAssets = new Button();
            lblPage = new Label();
            picPreview = new PictureBox();
            ((ISupportInitialize)dataGridView1).BeginInit();
            ((ISupportInitialize)picPreview).BeginInit();
            panelPreview.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeColumns = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.Location = new Point(0, 0);
            dataGridView1.MultiSelect = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.ShowCellErrors = false;
            dataGridView1.ShowCellToolTips = false;
            dataGridView1.ShowEditingIcon = false;
            dataGridView1.ShowRowErrors = false;
            dataGridView1.Size = new Size(800, 190);
            dataGridView1.TabIndex = 1;
            dataGridView1.CellClick += dataGridView1_CellClick;
            addColumn(new DataGridViewTextBoxColumn() { ReadOnly = true, Frozen = true }, "Slot", "#", 30);
            addColumn(new DataGridViewTextBoxColumn(), "PageId", "Page", 40);
            DataGridViewComboBoxColumn typeColumn = new DataGridViewComboBoxColumn();
            typeColumn.Items.AddRange(Enum.GetNames(typeof(DisplayElementType)));
            addColumn(typeColumn, "Type", "Type", 90);
            addColumn(new DataGridViewTextBoxColumn(), "SubType", "SubType", 55);
            addColumn(new DataGridViewTextBoxColumn(), "Xpos", "X", 45);
            addColumn(new DataGridViewTextBoxColumn(), "Ypos", "Y", 45);
            addColumn(new DataGridViewTextBoxColumn(), "Width", "Width", 50);
            addColumn(new DataGridViewTextBoxColumn(), "Height", "Height", 50);
            addColumn(new DataGridViewTextBoxColumn(), "Length", "Length", 50);
            addColumn(new DataGridViewTextBoxColumn(), "OuterDiameter", "Outer dia.", 60);
            addColumn(new DataGridViewTextBoxColumn(), "InnerDiameter", "Inner dia.", 60);
            addColumn(new DataGridViewTextBoxColumn(), "Alignment", "Alignment", 65);
            addColumn(new DataGridViewTextBoxColumn(), "Direction", "Direction", 60);
            addColumn(new DataGridViewTextBoxColumn(), "StartAngle", "Start angle", 65);
            addColumn(new DataGridViewTextBoxColumn(), "EndAngle", "End angle", 65);
            addColumn(new DataGridViewButtonColumn(), "PrimaryAssetId", "Primary asset", 100);
            addColumn(new DataGridViewButtonColumn(), "SecondaryAssetId", "Secondary asset", 100);
            // Text cells, because Mono paints a button cell without its back colour.
            addColumn(new DataGridViewTextBoxColumn() { ReadOnly = true }, "PrimaryColor", "Primary colour", 95);
            addColumn(new DataGridViewTextBoxColumn() { ReadOnly = true }, "SecondaryColor", "Secondary colour", 105);
            addColumn(new DataGridViewTextBoxColumn(), "MinValue", "Min", 55);
            addColumn(new DataGridViewTextBoxColumn(), "MaxValue", "Max", 55);
            // The config stores the text with a one-byte length; Mono gives new cells the
            // template's limit, not the column's.
            addColumn(new DataGridViewTextBoxColumn() { CellTemplate = new DataGridViewTextBoxCell() { MaxInputLength = 255 } }, "Text", "Text", 120);
            addColumn(new DataGridViewTextBoxColumn(), "DecimalPlaces", "Decimals", 60);
            addColumn(new DataGridViewButtonColumn(), "Channel", "Channel", 150);
            // 
            // panelPreview
            // 
            panelPreview.Controls.Add(btnAssets);
            panelPreview.Controls.Add(lblPage);
            panelPreview.Controls.Add(picPreview);
            panelPreview.Dock = DockStyle.Bottom;
            panelPreview.Location = new Point(0, 190);
            panelPreview.Name = "panelPreview";
            panelPreview.Size = new Size(800, 260);
            panelPreview.TabIndex = 2;
            // 
            // btnAssets
            // 
            btnAssets.Location = new Point(8, 8);
            btnAssets.Name = "btnAssets";
            btnAssets.Size = new Size(100, 27);
            btnAssets.TabIndex = 0;
            btnAssets.Text = "Assets...";
            btnAssets.Click += btnAssets_Click;
            // 
            // lblPage
            // 
            lblPage.Location = new Point(8, 44);
            lblPage.Name = "lblPage";
            lblPage.Size = new Size(100, 20);
            lblPage.TabIndex = 1;
            // 
            // picPreview
            // 
            picPreview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            picPreview.BackColor = Color.DimGray;
            picPreview.Location = new Point(116, 4);
            picPreview.Name = "picPreview";
            picPreview.Size = new Size(680, 252);
            picPreview.SizeMode = PictureBoxSizeMode.Zoom;
            picPreview.TabIndex = 2;
            picPreview.TabStop = false;
            // 
            // Display_0001
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Controls.Add(dataGridView1);
            Controls.Add(panelPreview);
            Name = "Display_0001";
            Text = "Display_0001";
            ((ISupportInitialize)dataGridView1).EndInit();
            ((ISupportInitialize)picPreview).EndInit();
            panelPreview.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
