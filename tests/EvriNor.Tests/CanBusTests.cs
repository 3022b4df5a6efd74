/*
 * Drives the CAN bus view the way a user would. Each test loads a named configuration into
 * Program.activeConfig and opens the view on it. It then reaches the view's private grids, buttons
 * and cell-click handlers by reflection, and types into cells through the grid's own editing
 * control so that the view's parsing and checks run. Results are checked on the configuration
 * objects and on the grid cells. One test also checks them after writing the configuration out
 * with getBytes and reading it back with loadFromBytes. Dialogs are answered from the test, by a
 * Dialogs object or, for file dialogs, by answerFileDialogs' timer.
 */
using EvriNor.ConfigProvider;
using System.Reflection;

namespace EvriNor.Tests
{
    public class CanBusTests
    {
        /// <summary>
        /// Program.activeConfig is set before the view is constructed and shown, and the assertions
        /// later read frames and channels from that same object.
        /// </summary>
        private static Views.CanBus_0001 openView()
        {
            Program.activeConfig = ConfigMain.getConfigByName("KK_CTA_68_IOC Ver: 0001");
            Views.CanBus_0001 view = new Views.CanBus_0001() { Text = "CAN 1" };
            view.Show();
            return view;
        }

        /// <summary>
        /// If no private instance field has that name, GetField returns null and the call throws
        /// NullReferenceException, so renaming a control in the view breaks these tests here.
        /// </summary>
        private static T field<T>(Views.CanBus_0001 view, string name)
        {
            return (T)typeof(Views.CanBus_0001).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(view);
        }

        private static DataGridView frames(Views.CanBus_0001 view) => field<DataGridView>(view, "dataGridView1");
        private static DataGridView channels(Views.CanBus_0001 view) => field<DataGridView>(view, "dataGridView2");

        /// <summary>Types text into a cell the way the grid's editing does it.</summary>
        private static void type(DataGridView grid, int row, int col, string text)
        {
            grid.CurrentCell = grid.Rows[row].Cells[col];
            grid.BeginEdit(false);
            grid.EditingControl.Text = text;
            grid.EndEdit();
        }

        private static void click(Views.CanBus_0001 view, DataGridView grid, int row, int col)
        {
            // The handler is chosen by comparing the grid with the view's frame grid and is called
            // directly. DataGridViewCellEventArgs takes the column first, so click(view, f, 0, 3)
            // reaches row 0, column 3.
            string handler = grid == frames(view) ? "DataGridView1_CellContentClick" : "DataGridView2_CellContentClick";
            typeof(Views.CanBus_0001).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { grid, new DataGridViewCellEventArgs(col, row) });
        }

        private static void press(Views.CanBus_0001 view, string button)
        {
            field<Button>(view, button).PerformClick();
        }

        [Fact]
        public void FrameAndChannelNamesTakeNoMoreThanTheFileHolds()
        {
            using Views.CanBus_0001 view = openView();
            foreach (DataGridView grid in new[] { frames(view), channels(view) })
            {
                // Only the first cell of each grid is checked. Its editing TextBox must cap the
                // text at 255 characters, and CancelEdit leaves the cell as it was.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                grid.BeginEdit(false);
                Assert.Equal(255, ((TextBox)grid.EditingControl).MaxLength);
                grid.CancelEdit();
            }
        }

        [Fact]
        public void FrameAndChannelFieldsTypedInLandInTheConfigAndSurviveSaveAndOpen()
        {
            using Views.CanBus_0001 view = openView();
            using Dialogs d = new Dialogs("Engine.Diag", "Engine.Rpm");
            // Index 2 is expected back as bus.Baud == 2 after the round trip.
            field<ComboBox>(view, "comboBox1").SelectedIndex = 2;
            DataGridView f = frames(view);
            type(f, 0, 0, "Engine.RPM");
            // Typed as hex: "1a0" comes back as CanID 0x1A0, and "FF00" and "FFFF" come back as
            // 0xFF00 and 0xFFFF.
            type(f, 0, 2, "1a0");
            type(f, 0, 4, "FF00");
            type(f, 0, 5, "FFFF");
            type(f, 0, 7, "100");
            // Together these clicks are expected to give CanIdExt 1 and WordSwap 1 on frame 0, a
            // diagnostic channel named Engine.Diag, and Send 1 on frame 1, with frame 0's Send
            // left 0.
            click(view, f, 0, 3);
            click(view, f, 0, 6);
            click(view, f, 0, 8);
            click(view, f, 1, 1);
            // The assertions read channel 1 of frame 0, so frame 0 must be current while the
            // channel grid is edited.
            f.CurrentCell = f.Rows[0].Cells[0];
            DataGridView c = channels(view);
            type(c, 1, 0, "Rpm");
            type(c, 1, 2, "2");
            type(c, 1, 3, "2");
            type(c, 1, 4, "FFFF");
            type(c, 1, 5, "4");
            type(c, 1, 6, "-40");
            // Both a decimal comma and a decimal point are accepted: "0,5" becomes 0.5f and "1.5"
            // becomes 1.5f.
            type(c, 1, 7, "0,5");
            type(c, 1, 8, "1.5");
            click(view, c, 1, 1);

            List<byte> bytes = new List<byte>();
            // getBytes must succeed, and reloading the bytes makes the assertions check what
            // survives serialisation rather than the objects in memory.
            Assert.True(Program.activeConfig.getBytes(ref bytes, out _));
            ConfigMain loaded = ConfigMain.loadFromBytes(bytes.ToArray()).config;
            DataTypes.CanBus_0001 bus = loaded.Data.CanBus_0001[0];
            DataTypes.CanFrame_0001 frame = bus.Frames[0];
            DataTypes.RxTxChannel_0001 chan = frame.Channels[1];
            Assert.Equal(2, bus.Baud);
            Assert.Equal(("Engine.RPM", "RPM", 0x1A0u, (byte)1, 0xFF00ul, 0xFFFFul, (byte)1, (ushort)100, (byte)0, (byte)1),
                (frame.NameSpace, frame.ToString(), frame.CanID, frame.CanIdExt, frame.FixedData, frame.FixedDataMask, frame.WordSwap, frame.Frequency, frame.Send, bus.Frames[1].Send));
            Assert.Equal(("Rpm", (byte)2, (byte)2, 0xFFFFul, (byte)4, -40f, 0.5f, 1.5f), (chan.Name, chan.Offset, chan.Size, chan.Mask, chan.Shift, chan.Adder, chan.Multiplier, chan.Default));
            // Channel numbers are 1-based: a DiagChannel of n names Channel_Names_0001[n - 1].
            Assert.Equal("Engine.Diag", loaded.Data.Channel_Names_0001[frame.DiagChannel - 1].Name);
            Assert.Equal("Engine.Rpm", loaded.Data.Channel_Names_0001[chan.Channel - 1].Name);
            Assert.DoesNotContain(d.Shown, s => s.StartsWith("Error"));
        }

        [Fact]
        public void EntriesThatDoNotParseAreRefusedAndTheStoredValueComesBack()
        {
            using Views.CanBus_0001 view = openView();
            using Dialogs d = new Dialogs();
            DataGridView f = frames(view), c = channels(view);
            // "7FF" parses and is kept. The next five entries each show one error and keep the
            // stored value: "xyz", "100000000" (0x100000000, past uint), "300" (past a byte), "G1"
            // and "abc".
            type(f, 0, 2, "7FF");
            type(f, 0, 2, "xyz");
            type(f, 0, 2, "100000000");
            type(c, 0, 2, "300");
            type(c, 0, 4, "G1");
            type(c, 0, 7, "abc");

            Assert.Equal(5, d.Shown.Count(s => s == "Error: Invalid number format"));
            DataTypes.CanFrame_0001 frame = Program.activeConfig.Data.CanBus_0001[0].Frames[0];
            Assert.Equal(0x7FFu, frame.CanID);
            Assert.Equal("7FF", f.Rows[0].Cells[2].Value);
            Assert.Equal(((byte)0, 0xFFul, 1f), (frame.Channels[0].Offset, frame.Channels[0].Mask, frame.Channels[0].Multiplier));
            Assert.Equal(new object[] { "0", "FF", "1" }, new[] { c.Rows[0].Cells[2].Value, c.Rows[0].Cells[4].Value, c.Rows[0].Cells[7].Value });
        }

        [Fact]
        public void ASentFramePicksAnExistingChannelInsteadOfNamingANewOne()
        {
            using Views.CanBus_0001 view = openView();
            using Dialogs d = new Dialogs("Engine.Lamp");
            click(view, frames(view), 0, 1);
            click(view, channels(view), 0, 1);

            // Split(':')[0] keeps each text up to its first colon, so exactly one dialog, Channel
            // Select, may appear, and the name it is answered with must not be added as a new
            // channel name.
            Assert.Equal(new[] { "Channel Select" }, d.Shown.Select(s => s.Split(':')[0]));
            Assert.DoesNotContain(Program.activeConfig.Data.Channel_Names_0001, n => n.Name == "Engine.Lamp");
        }

        /// <summary>
        /// Answers the file dialogs with a path and closes the message boxes, noting their text.
        /// </summary>
        private static List<string> answerFileDialogs(string path, Action run)
        {
            // The timer ticks every 50 ms on the UI thread while run() blocks in a modal dialog. A
            // modal form with a Save or Open button gets the path and is confirmed; any other
            // modal form is noted by its Text and closed with OK.
            List<string> shown = new List<string>();
            // Mono's file dialog opens the folder it used last, often the desktop, and refuses
            // every path while that folder is missing.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            using System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer() { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Button ok = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Save" || b.Text == "Open");
                    if (ok == null)
                    {
                        shown.Add(form.Text);
                        form.DialogResult = DialogResult.OK;
                        continue;
                    }
                    // Mono's file dialog: the last plain combo box holds the file name.
                    form.Controls.OfType<ComboBox>().Last(b => b.GetType() == typeof(ComboBox)).Text = path;
                    ok.PerformClick();
                }
            };
            timer.Start();
            run();
            return shown;
        }

        [Fact]
        public void ExportedGroupComesBackOnImportIntoEmptiedFramesWithoutChannelNumbers()
        {
            using Views.CanBus_0001 view = openView();
            DataTypes.CanFrame_0001[] slots = Program.activeConfig.Data.CanBus_0001[0].Frames;
            slots[0].NameSpace = "Engine.RPM";
            slots[0].Channels[0].Name = "Rpm";
            slots[0].Channels[0].Channel = 5;
            slots[1].NameSpace = "Engine.Lamp";
            slots[1].CanID = 0x2A0;
            slots[2].NameSpace = "Body.Door";
            view.refreshFrames();
            string path = Path.Combine(Path.GetTempPath(), "evrinor-engine.swccan");
            // Removes a file left by an earlier run, so the export below writes it anew.
            File.Delete(path);

            // Apart from the file dialog, the export must show exactly one message box, titled CAN
            // Export.
            Assert.Equal(new[] { "CAN Export" }, answerFileDialogs(path, () => press(view, "button2")));
            // Slots 0 and 1 are emptied two ways, with an empty string and with null, and the CAN
            // ID is cleared; the import must fill them back in the same order.
            slots[0].NameSpace = "";
            slots[1].NameSpace = null;
            slots[1].CanID = 0;
            answerFileDialogs(path, () => press(view, "button1"));

            Assert.Equal(new[] { "Engine.RPM", "Engine.Lamp", "Body.Door" }, slots.Take(3).Select(f => f.NameSpace));
            // The CAN ID and channel name come back, but the channel number is 0 where 5 was
            // exported.
            Assert.Equal((0x2A0u, "Rpm", (ushort)0), (slots[1].CanID, slots[0].Channels[0].Name, slots[0].Channels[0].Channel));
            Assert.Equal("Engine.Lamp", frames(view).Rows[1].Cells[0].Value);
        }
    }
}
