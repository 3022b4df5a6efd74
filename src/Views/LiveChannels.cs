/*
 * Lists the named channels of a device's local config, reads their live values every second, and
 * sends force, release and release-all requests. Every exchange shares the _busy flag. The timer
 * skips a tick while the flag is set, user actions wait for it in exchange, and closing the window
 * is put off until it clears. Each row's Tag holds the channel number sent to the device. One read
 * covers the span from the first listed channel to the last.
 */
using EvriNor.DeviceProtocol;
using System.ComponentModel;

namespace EvriNor.Views
{
    /// <summary>
    /// The named channels of a device's configuration with their live values, read about once a
    /// second while the window is open; each can be forced to a value and released.
    /// </summary>
    public class LiveChannels : Form
    {
        private IContainer components;
        private DataGridView dataGridView1;
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;
        private DataGridViewButtonColumn Column4;
        private DataGridViewButtonColumn Column5;
        private Button buttonReleaseAll;
        private Button buttonClose;
        private System.Windows.Forms.Timer timerRead;

        private Protocol _protocol;
        /// <summary>
        /// Passed with every request in this window.
        /// </summary>
        private byte[] _mac;
        /// <summary>
        /// Protocol takes the first answer that arrives as the answer to its request, so only one
        /// exchange may run at a time.
        /// </summary>
        private bool _busy;

        public LiveChannels(Device_s device)
        {
            InitializeComponent();
            _protocol = device.protocol;
            _mac = device.connection.DeviceMac;

            // Channel fields hold the index + 1, so that is the number the device is asked for.
            var names = device.localConfig.Data.Channel_Names_0001;
            for (int i = 0; i < names.Length; i++)
            {
                // Channels with empty names get no row, so the listed numbers can have gaps.
                if (names[i].Name == "") continue;
                int index = dataGridView1.Rows.Add(i + 1, names[i].Name, "");
                // Stored as a boxed ushort and read back by unboxing to ushort.
                dataGridView1.Rows[index].Tag = (ushort)(i + 1);
            }
            new Shaper(this, dataGridView1);
        }

        /// <summary>
        /// Waits for a running exchange, then runs this one; a failure shows Protocol's text.
        /// </summary>
        private async Task exchange(Func<Task<(bool, string)>> job)
        {
            while (_busy) await Task.Delay(10);
            // The check above and this set run on the UI thread with no await between them, so no
            // other handler can slip in.
            _busy = true;
            var result = await job();
            // Cleared before the message box, which can stay open a long time, so the timer can go
            // on reading.
            _busy = false;
            if (!result.Item1)
            {
                MessageBox.Show(result.Item2, "Live channels", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void timerRead_Tick(object? sender, EventArgs e)
        {
            if (_busy || dataGridView1.Rows.Count == 0) return;
            // Rows were added with rising channel numbers, so the first and last rows give the
            // span. Rows for 1, 4 and 9 read 9 values starting at 1.
            ushort first = (ushort)dataGridView1.Rows[0].Tag;
            ushort last = (ushort)dataGridView1.Rows[dataGridView1.Rows.Count - 1].Tag;
            _busy = true;
            var result = await _protocol.readLiveChannel(first, (ushort)(last - first + 1), _mac);
            _busy = false;
            // The window may have been closed during the await.
            if (IsDisposed) return;
            if (!result.Item1)
            {
                // One message, not one a second.
                timerRead.Stop();
                MessageBox.Show(result.Item3, "Live channels", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            foreach (DataGridViewRow row in dataGridView1.Rows)
            {
                // With first 1, channel 9 takes the value at offset 8.
                row.Cells[2].Value = result.Item2[(ushort)row.Tag - first];
            }
        }

        private async void dataGridView1_CellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            ushort channel = (ushort)dataGridView1.Rows[e.RowIndex].Tag;
            // Column 3 is the Force button and column 4 the Release button.
            if (e.ColumnIndex == 3)
            {
                string text = Microsoft.VisualBasic.Interaction.InputBox("Force " + dataGridView1.Rows[e.RowIndex].Cells[1].Value + " to:", "Force", "");
                // The input box gives "" on Cancel as well as on an empty entry, and either one
                // sends nothing.
                if (text == "") return;
                if (!float.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                {
                    MessageBox.Show("Invalid number format", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                await exchange(() => _protocol.forceChannel(channel, true, value, _mac));
            }
            if (e.ColumnIndex == 4)
            {
                // A release is a force request with the flag false; its value of 0 is not a value
                // the user chose.
                await exchange(() => _protocol.forceChannel(channel, false, 0, _mac));
            }
        }

        private async void buttonReleaseAll_Click(object? sender, EventArgs e)
        {
            await exchange(() => _protocol.UnforceAll(_mac));
        }

        /// <summary>
        /// The window is a dialog, so no other exchange starts while it is open; it closes only
        /// once its own exchange has ended.
        /// </summary>
        private async void LiveChannels_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Stopped first, so no new read starts while closing.
            timerRead.Stop();
            if (!_busy) return;
            // The close is cancelled, the window waits for the flag to clear, and then it closes
            // again. On that second call _busy is false, so it goes through.
            e.Cancel = true;
            while (_busy) await Task.Delay(10);
            Close();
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
        /// The timer is enabled here, so reading starts as soon as the window runs its message
        /// loop. The Close button is also the CancelButton, so Esc closes the window the same way.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            dataGridView1 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewTextBoxColumn();
            Column3 = new DataGridViewTextBoxColumn();
            Column4 = new DataGridViewButtonColumn();
            Column5 = new DataGridViewButtonColumn();
            buttonReleaseAll = new Button();
            buttonClose = new Button();
            timerRead = new System.Windows.Forms.Timer(components);
            ((ISupportInitialize)dataGridView1).BeginInit();
            SuspendLayout();
            // 
            // dataGridView1
            // 
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.AllowUserToDeleteRows = false;
            dataGridView1.AllowUserToResizeRows = false;
            dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView1.Columns.AddRange(new DataGridViewColumn[] { Column1, Column2, Column3, Column4, Column5 });
            dataGridView1.Dock = DockStyle.Fill;
            dataGridView1.MultiSelect = false;
            dataGridView1.Name = "dataGridView1";
            dataGridView1.ReadOnly = true;
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.Size = new Size(500, 370);
            dataGridView1.TabIndex = 0;
            dataGridView1.CellContentClick += dataGridView1_CellContentClick;
            // 
            // Column1
            // 
            Column1.HeaderText = "Channel";
            Column1.Name = "Column1";
            Column1.SortMode = DataGridViewColumnSortMode.NotSortable;
            Column1.Width = 60;
            // 
            // Column2
            // 
            Column2.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Column2.HeaderText = "Name";
            Column2.Name = "Column2";
            Column2.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Column3
            // 
            Column3.HeaderText = "Value";
            Column3.Name = "Column3";
            Column3.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Column4
            // 
            Column4.HeaderText = "";
            Column4.Name = "Column4";
            Column4.Text = "Force";
            Column4.UseColumnTextForButtonValue = true;
            Column4.Width = 70;
            // 
            // Column5
            // 
            Column5.HeaderText = "";
            Column5.Name = "Column5";
            Column5.Text = "Release";
            Column5.UseColumnTextForButtonValue = true;
            Column5.Width = 70;
            // 
            // buttonReleaseAll
            // 
            buttonReleaseAll.Dock = DockStyle.Bottom;
            buttonReleaseAll.Name = "buttonReleaseAll";
            buttonReleaseAll.Size = new Size(500, 30);
            buttonReleaseAll.TabIndex = 1;
            buttonReleaseAll.Text = "Release all";
            buttonReleaseAll.Click += buttonReleaseAll_Click;
            // 
            // buttonClose
            // 
            buttonClose.DialogResult = DialogResult.Cancel;
            buttonClose.Dock = DockStyle.Bottom;
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new Size(500, 30);
            buttonClose.TabIndex = 2;
            buttonClose.Text = "Close";
            // 
            // timerRead
            // 
            timerRead.Enabled = true;
            timerRead.Interval = 1000;
            timerRead.Tick += timerRead_Tick;
            // 
            // LiveChannels
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonClose;
            ClientSize = new Size(500, 430);
            Controls.Add(dataGridView1);
            Controls.Add(buttonReleaseAll);
            Controls.Add(buttonClose);
            Name = "LiveChannels";
            Text = "Live channels";
            FormClosing += LiveChannels_FormClosing;
            ((ISupportInitialize)dataGridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
