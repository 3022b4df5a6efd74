/*
 * Shows devices while a scan runs: Load starts ConnectionMain's scan, whose callback queues each
 * found connection onto the list, and closing the form by any route stops it.
 */
using EvriNor.DeviceConnection;

namespace EvriNor.Views
{
    /// <summary>
    /// Lists the devices ConnectionMain's scan finds while the dialog is open; OK leaves the
    /// chosen one in Selected, not yet connected.
    /// </summary>
    public class ConnectDevice : Form
    {
        private ListBox listDevices;
        private Button buttonConnect;
        private Button buttonCancel;
        private Label labelScan;

        public Connection Selected;

        public ConnectDevice()
        {
            InitializeComponent();
        }

        private void ConnectDevice_Load(object? sender, EventArgs e)
        {
            // The scan reports from worker threads, so each device is added on the UI thread.
            ConnectionMain.startScan(conn =>
            {
                // IsDisposed guards callbacks that arrive after the form is gone.
                if (!IsDisposed) BeginInvoke(new Action(() => listDevices.Items.Add(conn)));
            });
        }

        private void ConnectDevice_FormClosing(object? sender, FormClosingEventArgs e)
        {
            ConnectionMain.stopScan();
        }

        private void buttonConnect_Click(object? sender, EventArgs e)
        {
            Selected = (Connection)listDevices.SelectedItem;
            // With no device selected the dialog stays open; a double-click on the list runs this
            // same handler.
            if (Selected == null) return;
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            labelScan = new Label();
            listDevices = new ListBox();
            buttonConnect = new Button();
            buttonCancel = new Button();
            SuspendLayout();
            // 
            // labelScan
            // 
            labelScan.Location = new Point(12, 9);
            labelScan.Name = "labelScan";
            labelScan.Size = new Size(460, 20);
            labelScan.Text = "Searching for devices over USB/CDC and the network...";
            // 
            // listDevices
            // 
            listDevices.Location = new Point(12, 32);
            listDevices.Name = "listDevices";
            listDevices.Size = new Size(460, 180);
            listDevices.TabIndex = 0;
            listDevices.DoubleClick += buttonConnect_Click;
            // 
            // buttonConnect
            // 
            buttonConnect.Location = new Point(316, 222);
            buttonConnect.Name = "buttonConnect";
            buttonConnect.Size = new Size(75, 27);
            buttonConnect.TabIndex = 1;
            buttonConnect.Text = "Connect";
            buttonConnect.Click += buttonConnect_Click;
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(397, 222);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(75, 27);
            buttonCancel.TabIndex = 2;
            buttonCancel.Text = "Cancel";
            // 
            // ConnectDevice
            // 
            AcceptButton = buttonConnect;
            CancelButton = buttonCancel;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(484, 261);
            Controls.Add(labelScan);
            Controls.Add(listDevices);
            Controls.Add(buttonConnect);
            Controls.Add(buttonCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ConnectDevice";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Connect";
            Load += ConnectDevice_Load;
            FormClosing += ConnectDevice_FormClosing;
            ResumeLayout(false);
        }
    }
}
