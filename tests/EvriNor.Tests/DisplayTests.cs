/*
 * Tests the display views and the asset model of a PowerDash5 configuration. It covers adding and
 * removing assets through AssetSelector, drawing the preview page of Views.Display_0001, checking
 * numbers typed into its grid, and saving and reopening assets and elements. Each test starts from
 * newDash, which makes the new configuration Program.activeConfig; the views are built without a
 * configuration and work on that one. Private handlers are invoked through call, and Dialogs
 * answers and records the modal messages.
 */
using EvriNor.ConfigProvider;
using EvriNor.Views;
using System.Reflection;
using static EvriNor.ConfigProvider.DataTypes;

// Every test class sets the static Program.activeConfig, so classes must not run side by side.

namespace EvriNor.Tests
{
    public class DisplayTests
    {
        private static ConfigMain newDash()
        {
            Program.activeConfig = ConfigMain.getConfigByName("PowerDash5 Ver: 0001");
            return Program.activeConfig;
        }

        /// <summary>
        /// Only non-public instance methods are found; an unknown name makes GetMethod return null,
        /// and the Invoke on it fails the test.
        /// </summary>
        private static object call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static AssetStruct image(AssetType type, Color color, int size = 4)
        {
            using (Bitmap bmp = new Bitmap(size, size))
            {
                using (Graphics gfx = Graphics.FromImage(bmp)) { gfx.Clear(color); }
                // The bitmap is filled with one color, and the asset is named after it; for
                // example, Color.Blue gives "Blue", which the removal test compares against.
                return AssetStruct.createAsset(bmp, type, color.Name);
            }
        }

        /// <summary>
        /// An 8 pixel high font whose every glyph is two solid columns, as wide as the font.
        /// </summary>
        private static AssetStruct font()
        {
            List<byte> data = new List<byte>();
            // Each of the 94 table entries holds 188, the table's own length in bytes (94 × 2), so
            // every entry points at the one glyph appended after the table.
            for (int i = 0; i < 94; i++) data.AddRange(BitConverter.GetBytes((ushort)188));
            // That glyph is a width of 2 followed by two column bytes of 0xFF, each with all 8
            // bits set for the 8 pixel height.
            data.AddRange(new byte[] { 2, 0xFF, 0xFF });
            return new AssetStruct() { Type = AssetType.AsciiFont, Name = "font", Width = 2, Height = 8, Data = data.ToArray(), Size = (uint)data.Count };
        }

        [Fact]
        public void AddedImageBecomesAnAssetOfTheChosenTypeAndTooLargeIsRefused()
        {
            ConfigMain config = newDash();
            string path = Path.Combine(Path.GetTempPath(), "evrinor-icon.png");
            // A blank 16 × 8 PNG in the temp folder serves as the icon file.
            using (Bitmap bmp = new Bitmap(16, 8)) { bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }

            using var d = new Dialogs();
            using (AssetSelector selector = new AssetSelector(AssetSelectorMode.Icons))
            {
                call(selector, "addImage", path);
                // In icon mode, the image becomes a 1 bit black and white asset named after the
                // file without its extension.
                Assert.Equal(AssetType.ImageBW1Bit, config.Assets.Single().Type);
                Assert.Equal("evrinor-icon", config.Assets[0].Name);
                Assert.Equal(16, config.Assets[0].Width);

                // With "big" (33 bytes of header) the file as getBytes writes it is one byte under
                // the limit, so a second icon does not fit.
                int fileSize = AssetStruct.getBytes(config).Length;
                // Worked sum: file size + 33 header bytes + (max − 1 − file size − 33) data bytes
                // gives max − 1, which the next assertion checks.
                config.Assets.Add(new AssetStruct() { Type = AssetType.Image8Bit, Name = "big", Data = new byte[config.getMaxAssetSize() - 1 - fileSize - 33] });
                config.Assets[1].Size = (uint)config.Assets[1].Data.Length;
                Assert.Equal(config.getMaxAssetSize() - 1, AssetStruct.getBytes(config).Length);

                // This second add would pass the limit, so it is refused with a message and the
                // asset list keeps two entries.
                call(selector, "addImage", path);
            }
            Assert.Equal(2, config.Assets.Count);
            Assert.StartsWith("Asset too large: The assets would take", d.Shown.Single());
        }

        [Fact]
        public void RemovingAnAssetClearsItsElementsAndShiftsHigherIds()
        {
            ConfigMain config = newDash();
            config.Assets.Add(image(AssetType.Image24Bit, Color.Blue));
            config.Assets.Add(image(AssetType.ImageBW1Bit, Color.White));
            config.Assets.Add(image(AssetType.ImageBW1Bit, Color.Black));
            var elements = config.Data.Display_0001;
            // Element 0 sits on page 3 and uses asset 2, and element 1 uses assets 1 and 3, so
            // removing asset 2 clears one reference and shifts another.
            elements[0].PageId = 3;
            elements[0].PrimaryAssetId = 2;
            elements[1].PrimaryAssetId = 1;
            elements[1].SecondaryAssetId = 3;

            using var d = new Dialogs();
            using (AssetSelector selector = new AssetSelector(AssetSelectorMode.Icons, 3))
            {
                // The icon list shows ids 2 and 3 only, so its first entry is id 2.
                ListBox list = (ListBox)selector.Controls["listAssets"];
                Assert.Equal(2, list.Items.Count);
                list.SelectedIndex = 0;
                call(selector, "btnRemove_Click", null, EventArgs.Empty);
                // The selector was opened on id 3; once id 2 is gone, that asset becomes id 2, and
                // the selection follows it.
                Assert.Equal(2, selector.SelectedAssetId);
            }

            Assert.Equal(new[] { Color.Blue.Name, Color.Black.Name }, config.Assets.Select(a => a.Name));
            // The reference to the removed id becomes 0, asset 1 keeps its id, and asset 3 moves
            // down to 2.
            Assert.Equal(0, elements[0].PrimaryAssetId);
            Assert.Equal(1, elements[1].PrimaryAssetId);
            Assert.Equal(2, elements[1].SecondaryAssetId);
            // The message lists each cleared element with its page, here the one on page 3.
            Assert.Equal("Asset Removed: Cleared: \n Display Element on Page: 3", d.Shown.Single());
        }

        [Fact]
        public void PreviewDrawsTheSelectedRowsPage()
        {
            ConfigMain config = newDash();
            config.Assets.Add(image(AssetType.Image24Bit, Color.Blue));
            config.Assets.Add(image(AssetType.ImageBW1Bit, Color.White));
            config.Assets.Add(font());
            var elements = config.Data.Display_0001;
            // Page 0 gets an image, a button, a text and a crop area; element 4 is the only one
            // placed on page 1.
            elements[0] = new DataTypes.Display_0001() { Type = DisplayElementType.Image, Xpos = 10, Ypos = 10, PrimaryAssetId = 1 };
            elements[1] = new DataTypes.Display_0001() { Type = DisplayElementType.Button, Xpos = 200, Ypos = 10, PrimaryAssetId = 2, PrimaryColor = 0xFFFF0000 };
            elements[2] = new DataTypes.Display_0001() { Type = DisplayElementType.Text, Xpos = 300, Ypos = 100, PrimaryAssetId = 3, Text = "AB", PrimaryColor = 0xFF00FF00 };
            elements[3] = new DataTypes.Display_0001() { Type = DisplayElementType.CroopArea, Xpos = 500, Ypos = 200, Width = 20, Height = 10 };
            elements[4] = new DataTypes.Display_0001() { Type = DisplayElementType.Image, PageId = 1, Xpos = 400, Ypos = 300, PrimaryAssetId = 1 };

            using (Views.Display_0001 view = new Views.Display_0001())
            {
                view.Text = "Display";
                view.Show();
                Bitmap page = (Bitmap)((PictureBox)view.Controls["panelPreview"].Controls["picPreview"]).Image;

                Assert.Equal(new Size(800, 480), page.Size);
                // Asset 1 is a 4 × 4 blue image drawn at 10,10, so that pixel is blue.
                Assert.Equal(Color.Blue.ToArgb(), page.GetPixel(10, 10).ToArgb());
                // The button draws the white 1 bit asset in PrimaryColor 0xFFFF0000, which is red;
                // 203,13 is the far corner of the 4 × 4 square from 200,10.
                Assert.Equal(Color.Red.ToArgb(), page.GetPixel(203, 13).ToArgb());
                // Glyphs are two columns and a gap: "AB" covers 300-301 and 303-304.
                Assert.Equal(Color.Lime.ToArgb(), page.GetPixel(304, 107).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(302, 107).ToArgb());
                // The crop area is 20 wide from x 500, so 519 is its last column, drawn gray.
                Assert.Equal(Color.Gray.ToArgb(), page.GetPixel(519, 200).ToArgb());
                // Element 4 is on page 1, not the page shown, so its spot keeps the black
                // background.
                Assert.Equal(Color.Black.ToArgb(), page.GetPixel(400, 300).ToArgb());
            }
            using (Bitmap empty = font().getString(""))
            {
                // An empty string still yields a bitmap of the font's full height.
                Assert.Equal(8, empty.Height);
            }
        }

        [Fact]
        public void NumbersThatDoNotParseOrFitAreRefusedAndTheCellGoesBack()
        {
            ConfigMain config = newDash();
            DataTypes.Display_0001 element = config.Data.Display_0001[0];

            using var d = new Dialogs();
            using (Views.Display_0001 view = new Views.Display_0001())
            {
                DataGridView grid = (DataGridView)view.Controls["dataGridView1"];
                void edit(string column, string text)
                {
                    grid.Rows[0].Cells[column].Value = text;
                    // Calling the end-edit handler with the cell already holding the new text runs
                    // the same checks as leaving the cell after typing.
                    call(view, "DataGridView1_CellEndEdit", grid, new DataGridViewCellEventArgs(grid.Columns[column].Index, 0));
                }

                // PageId 256 and Xpos -1 are refused and their cells set back to "0"; the four
                // edits after them are taken.
                edit("PageId", "256");
                edit("Xpos", "-1");
                edit("StartAngle", "-180");
                // "1,5" is read with the comma as decimal separator, giving 1.5.
                edit("MinValue", "1,5");
                edit("Type", "Text");
                edit("Text", "Speed #C");

                Assert.Equal(0, element.PageId);
                Assert.Equal("0", grid.Rows[0].Cells["PageId"].Value);
                Assert.Equal(0, element.Xpos);
                Assert.Equal("0", grid.Rows[0].Cells["Xpos"].Value);
            }
            Assert.Equal(-180, element.StartAngle);
            Assert.Equal(1.5f, element.MinValue);
            Assert.Equal(DisplayElementType.Text, element.Type);
            Assert.Equal("Speed #C", element.Text);
            // One message comes for each of the two refused numbers and none for the accepted
            // edits.
            Assert.Equal(new[] { "Error: Invalid number format", "Error: Invalid number format" }, d.Shown);
        }

        [Fact]
        public void AssetsAndElementsSurviveSaveAndOpen()
        {
            ConfigMain config = newDash();
            config.Assets.Add(image(AssetType.Image16Bit, Color.Orange));
            config.Assets.Add(font());
            config.Data.Display_0001[7] = new DataTypes.Display_0001() { Type = DisplayElementType.Text, Xpos = 20, Ypos = 40, PrimaryAssetId = 2, Text = "Hello 123", PrimaryColor = 0xFFFFFF00 };
            string path = Path.Combine(Path.GetTempPath(), "evrinor-display.swc");

            // saveToFile reports failure through its return value and errorText; loadFromFile
            // returns success, errorText and the configuration together.
            Assert.True(ConfigMain.saveToFile(config, path, out string errorText), errorText);
            var loaded = ConfigMain.loadFromFile(path);

            Assert.True(loaded.success, loaded.errorText);
            Assert.Equal(AssetStruct.getBytes(config), AssetStruct.getBytes(loaded.config));
            // Element 7 keeps its asset reference and its text through the file.
            Assert.Equal(2, loaded.config.Data.Display_0001[7].PrimaryAssetId);
            Assert.Equal("Hello 123", loaded.config.Data.Display_0001[7].Text);
        }
    }
}
