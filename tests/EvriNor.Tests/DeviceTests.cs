/*
 * Exercises the device link end to end against a simulator listening on 127.0.0.1. Each test gets
 * a fresh Simulator, finds it through ConnectionMain's scan, connects, and builds a Protocol for
 * the version the device reported. It then drives configuration writes and reads, a firmware
 * update, channel forcing, live reads and the clock through that Protocol. Protocol calls are
 * awaited on the thread pool through run. Results are checked against the returned tuples or
 * against the simulator's own state, such as the firmware it received. Dispose disconnects a
 * connection if one was made, then disposes the simulator.
 */
using DeviceSimulator;
using EvriNor.ConfigProvider;
using EvriNor.DeviceConnection;
using EvriNor.DeviceProtocol;
using EvriNor.Views;
using RJCP.IO.Ports;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;

namespace EvriNor.Tests
{
    /// <summary>
    /// Protocol and Connection_Network against the device simulator on loopback; each test has a
    /// fresh simulator that the test stops.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Passed as the progress sink to writeConfig, readConfig and writeUpdate; creating it here
        /// on the test thread is what makes run necessary.
        /// </summary>
        private readonly formProgress _progress = new formProgress();
        private readonly Simulator _simulator = new Simulator("TestDash", "01020304");
        private Connection _connection;
        private Protocol _protocol;
        private byte[] _mac = { 1, 2, 3, 4 };

        public DeviceTests()
        {
            // Listening starts in the constructor, so the simulator is already announcing itself
            // before any test calls scan.
            _simulator.Listen("127.0.0.1");
        }

        public void Dispose()
        {
            // Null-conditional because the tests that only scan never set _connection.
            _connection?.disconnect();
            _simulator.Dispose();
        }

        /// <summary>
        /// Finds the simulator through ConnectionMain's scan and connects to it.
        /// </summary>
        /// <param name="stray">a datagram sent to the announcement port before the device's</param>
        private Connection scan(byte[] stray = null)
        {
            Connection found = null;
            using ManualResetEventSlim seen = new ManualResetEventSlim();
            // The callback can fire for any device the scan finds; only the one named TestDash is
            // kept, and only that one releases the waiting thread.
            ConnectionMain.startScan(conn =>
            {
                if (conn.DeviceName != "TestDash") return;
                found = conn;
                seen.Set();
            });
            // The stray datagram is sent after startScan, so the scanner has it to deal with
            // before it can find the simulator.
            if (stray != null)
            {
                using UdpClient udp = new UdpClient();
                udp.Send(stray, stray.Length, "127.0.0.1", 5273);
            }
            // The five second bound turns a missing announcement into a failed test instead of a
            // hang, and the scan is stopped only once the device has been seen.
            Assert.True(seen.Wait(5000), "the simulator was not found");
            ConnectionMain.stopScan();
            return found;
        }

        private void connect()
        {
            _connection = scan();
            Assert.True(_connection.connect());
            // The Protocol implementation is picked by the version reported during connect, and it
            // is also stored in Program.deviceProtocol for code that reads it from there.
            _protocol = Protocol.getProtocol(_connection.ProtocolVersion, _connection);
            Program.deviceProtocol = _protocol;
        }

        /// <summary>
        /// Runs a Protocol exchange off the test thread: the form made there installed the Windows
        /// Forms synchronization context, which has no message loop to resume awaits on.
        /// </summary>
        private static T run<T>(Func<Task<T>> exchange)
        {
            // Result blocks the test thread while the awaited continuations resume on pool
            // threads.
            return Task.Run(exchange).Result;
        }

        [Fact]
        public void WrittenConfigurationWithAssetIsReadBack()
        {
            connect();
            ConfigMain config = ConfigMain.getConfigByName("PowerDash5 Ver: 0001");
            Program.activeConfig = config;
            config.Data.Channel_Names_0001[2].Name = "Oil.Temp";
            using (Bitmap bmp = new Bitmap(20, 10))
            {
                bmp.SetPixel(3, 4, Color.Red);
                config.Assets.Add(AssetStruct.createAsset(bmp, AssetType.Image16Bit, "logo"));
            }

            // Item1 tells success and Item2 carries the error text, which becomes the assertion
            // message.
            var written = run(() => _protocol.writeConfig(config, _mac, _progress));
            Assert.True(written.Item1, written.Item2);
            var read = run(() => _protocol.readConfig(_mac, _progress));

            Assert.True(read.Item1, read.Item2);
            List<byte> expected = new List<byte>(), actual = new List<byte>();
            // Comparing the serialized bytes of both configurations covers every field at once;
            // the checks after it single out the renamed channel and the asset bytes.
            config.getBytes(ref expected, out _);
            read.Item3.getBytes(ref actual, out _);
            Assert.Equal(expected, actual);
            Assert.Equal("Oil.Temp", read.Item3.Data.Channel_Names_0001[2].Name);
            Assert.Equal(AssetStruct.getBytes(config), AssetStruct.getBytes(read.Item3));
        }

        [Fact]
        public void ConnectingATabWithAnotherConfigurationAsksToReadTheDevices()
        {
            connect();
            ConfigMain config = ConfigMain.getConfigByName("MiniPad Ver: 0001");
            Program.activeConfig = config;
            var written = run(() => _protocol.writeConfig(config, _mac, _progress));
            Assert.True(written.Item1, written.Item2);
            using frmMain form = new frmMain();
            MethodInfo attach = typeof(frmMain).GetMethod("attach", BindingFlags.NonPublic | BindingFlags.Instance);
            typeof(frmMain).GetMethod("showConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { config, null });
            using Dialogs dialogs = new Dialogs();

            // The first attach finds the device holding exactly this configuration, so no question
            // is asked; renaming one channel afterwards makes the tab differ from the device, and
            // the second attach asks.
            attach.Invoke(form, new object[] { scan() });
            Assert.Empty(dialogs.Shown);
            config.Data.Channel_Names_0001[0].Name = "Throttle";
            attach.Invoke(form, new object[] { scan() });

            Assert.Equal(new[] { "Connect: The device holds another configuration than this tab. Read the device's configuration?" }, dialogs.Shown);
        }

        [Fact]
        public void ReadingFromADeviceWithoutConfigurationGivesItsErrorText()
        {
            connect();
            // A fresh simulator has stored nothing, and the connection reports that as a
            // configuration CRC of UInt32.MaxValue.
            Assert.Equal(UInt32.MaxValue, _connection.ConfigCRC);

            var read = run(() => _protocol.readConfig(_mac, _progress));

            Assert.False(read.Item1);
            Assert.Equal("No configuration stored", read.Item2);
        }
    
        [Fact]
        public void FirmwareOfSeveralChunksArrivesWhole()
        {
            connect();
            // 1000 bytes of i * 7 cut to a byte, for example i = 40 gives 280, stored as 24;
            // neighbouring bytes always differ, so a lost or repeated byte shows in the
            // comparison.
            byte[] firmware = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();

            var result = run(() => _protocol.writeUpdate(firmware, _mac, _progress));

            Assert.True(result.Item1, result.Item2);
            Assert.Equal(firmware, _simulator.Firmware);
        }

        [Fact]
        public void ForcedChannelReadsItsValueAndReleaseAllGivesZero()
        {
            connect();
            Assert.True(run(() => _protocol.forceChannel(3, true, 12.5f, _mac)).Item1);
            Assert.True(run(() => _protocol.forceChannel(45, true, -4f, _mac)).Item1);

            // 50 channels take two answers of at most 40 values.
            var values = run(() => _protocol.readLiveChannel(1, 50, _mac));
            Assert.True(values.Item1, values.Item3);
            Assert.Equal(50, values.Item2.Length);
            // The read starts at channel 1, so channel 3 is index 2 and channel 45 is index 44.
            Assert.Equal(12.5f, values.Item2[2]);
            Assert.Equal(-4f, values.Item2[44]);

            Assert.True(run(() => _protocol.UnforceAll(_mac)).Item1);
            // After UnforceAll, channel 3 reads 0 again.
            Assert.Equal(0f, run(() => _protocol.readLiveChannel(3, 1, _mac)).Item2[0]);

            // The device has 150 channels: asking past them ends with an error, not endless asking.
            Task<(bool, float[], string)> past = Task.Run(() => _protocol.readLiveChannel(148, 5, _mac));
            // Task.Run is used here instead of run so that the wait can time out: channels 148 to
            // 152 reach past channel 150.
            Assert.True(past.Wait(5000), "the read past the last channel did not end");
            Assert.False(past.Result.Item1);
        }

        [Fact]
        public void AMalformedAnnouncementIsDroppedAndTheDeviceStillFound()
        {
            // A three byte datagram sent to the announcement port first must be dropped without
            // keeping the scan from finding TestDash.
            Assert.Equal("TestDash", scan(new byte[] { 0x53, 0x57, 0x43 }).DeviceName);
        }

        [Fact]
        public void ASerialPortLeftWhenTheScanStopsEarlyIsNotOpenedAgain()
        {
            // One end of a pseudo terminal pair is found as a serial port; nothing answers at the
            // other end, which counts the ident requests that arrive.
            using Process socat = Process.Start("socat", "pty,raw,echo=0,link=/dev/ttyUSB7 pty,raw,echo=0,link=/tmp/evrinor-silent");
            while (!File.Exists("/dev/ttyUSB7") || !File.Exists("/tmp/evrinor-silent")) Thread.Sleep(50);
            using SerialPortStream other = new SerialPortStream() { PortName = "/tmp/evrinor-silent" };
            // Opened at the silent end, this stream only receives, so its BytesToRead at the end
            // counts what the scanner wrote to the port.
            other.Open();

            ConnectionMain.startScan(conn => { });
            Thread.Sleep(500);
            // The scan is stopped after 500 ms, well before the 2 s at which the port would be
            // opened again.
            ConnectionMain.stopScan();
            // The port would have been opened again 2 s after the scan began.
            Thread.Sleep(2500);
            // The pseudo terminal pair and its links are removed before the assertion, so a
            // failing assertion does not leave them behind.
            socat.Kill();
            File.Delete("/dev/ttyUSB7");
            File.Delete("/tmp/evrinor-silent");

            // Twelve bytes arrived while the scan ran; a further ident request from a reopened
            // port would raise the count.
            Assert.Equal(12, other.BytesToRead);
        }

        [Fact]
        public void SetClockIsAnswered()
        {
            connect();
            // The clock is set through the same Protocol; Item2 carries any error text.
            var result = run(() => _protocol.setRTC(_mac));
            Assert.True(result.Item1, result.Item2);
        }
    }
}
