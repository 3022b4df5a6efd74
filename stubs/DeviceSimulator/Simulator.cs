// Stand-in for the hardware device (a PowerDash5 or another controller), which can't be had here.
// It answers the frames of src/DeviceProtocol/Protocol.cs the way src/DeviceConnection's
// Connection_Network (TCP 5274 on loopback, UDP announcements to port 5273) and Connection_Serial
// (a tty, such as one end of a socat pty) expect them, and keeps everything in memory.
//   mono DeviceSimulator.exe [--name NAME] [--id 0A1B2C3D] [--serial PATH] [--announce HOST]
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RJCP.IO.Ports;

namespace DeviceSimulator
{
    public class Simulator : IDisposable
    {
        /// <summary>
        /// The asset file of a device without assets: header (magic, version 1, size 14) and footer.
        /// </summary>
        private static readonly byte[] EMPTY_ASSETS = { 0x53, 0x57, 0x43, 0x41, 1, 0, 14, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF };

        /// <summary>
        /// Channels 1 to 150, as on a PowerDash5; an answer holds no values past the last.
        /// </summary>
        private const int CHANNEL_COUNT = 150;

        private readonly string _name;
        private readonly byte[] _id;
        private byte[] _config;
        private byte[] _assets = EMPTY_ASSETS;
        private List<byte> _newConfig = new List<byte>();
        private List<byte> _newAssets = new List<byte>(EMPTY_ASSETS);
        private uint _firmwareSize;
        private readonly Dictionary<ushort, float> _forced = new Dictionary<ushort, float>();
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private Timer _announcer;
        private SerialPortStream _serial;

        /// <summary>
        /// The firmware bytes received since the last 0x20 (firmware start).
        /// </summary>
        public List<byte> Firmware = new List<byte>();

        public static void Main(string[] args)
        {
            string name = "PowerDash5", id = "0A1B2C3D", serial = null, announce = "127.0.0.1";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--name": name = args[i + 1]; break;
                    case "--id": id = args[i + 1]; break;
                    case "--serial": serial = args[i + 1]; break;
                    case "--announce": announce = args[i + 1]; break;
                    default: Console.WriteLine("Unknown option " + args[i]); return;
                }
            }
            Simulator simulator = new Simulator(name, id);
            if (serial != null)
            {
                simulator.Serve(serial);
                Console.WriteLine(name + " (" + id + ") serves " + serial);
            }
            else
            {
                simulator.Listen(announce);
                Console.WriteLine(name + " (" + id + ") listens on 127.0.0.1:5274 and announces to " + announce + ":5273");
            }
            Thread.Sleep(Timeout.Infinite);
        }

        public Simulator(string name, string id)
        {
            _name = name;
            _id = Enumerable.Range(0, 4).Select(i => Convert.ToByte(id.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// Accepts TCP connections on loopback port 5274 and sends the ident packet to host:5273
        /// once a second.
        /// </summary>
        public void Listen(string announceHost)
        {
            _listener = new TcpListener(IPAddress.Loopback, 5274);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); } catch { return; }
                    client.NoDelay = true;
                    lock (_clients) _clients.Add(client);
                    new Thread(() => serveClient(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            UdpClient udp = new UdpClient();
            _announcer = new Timer(_ =>
            {
                byte[] ident;
                lock (this) ident = identPacket();
                udp.Send(ident, ident.Length, announceHost, 5273);
            }, null, 0, 1000);
        }

        private void serveClient(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            List<byte> rx = new List<byte>();
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    receive(rx, buffer.Take(n), answer => stream.Write(answer, 0, answer.Length));
                }
            }
            catch
            {
                // The program closed the connection.
            }
            client.Close();
        }

        /// <summary>
        /// Answers on a tty instead of the network.
        /// </summary>
        public void Serve(string path)
        {
            _serial = new SerialPortStream() { PortName = path, BaudRate = 115200 };
            List<byte> rx = new List<byte>();
            _serial.DataReceived += (s, e) =>
            {
                byte[] data = new byte[_serial.BytesToRead];
                int n = _serial.Read(data, 0, data.Length);
                receive(rx, data.Take(n), answer => _serial.Write(answer, 0, answer.Length));
            };
            _serial.Open();
        }

        public void Dispose()
        {
            _announcer?.Dispose();
            _listener?.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
            _serial?.Close();
        }

        /// <summary>
        /// Collects bytes until a whole frame (start "SWC", length, ..., 8-bit sum) is there and
        /// sends its answer; bytes that start no valid frame are skipped.
        /// </summary>
        private void receive(List<byte> rx, IEnumerable<byte> data, Action<byte[]> send)
        {
            rx.AddRange(data);
            while (true)
            {
                while (rx.Count >= 3 && (rx[0] != 0x53 || rx[1] != 0x57 || rx[2] != 0x43))
                {
                    rx.RemoveAt(0);
                }
                if (rx.Count < 5) return;
                int length = rx[3] | rx[4] << 8;
                if (length >= 12 && rx.Count < length) return;
                if (length < 12 || (byte)rx.Take(length - 1).Aggregate(0xAC, (sum, b) => sum + b) != rx[length - 1])
                {
                    rx.RemoveAt(0);
                    continue;
                }
                byte[] frame = rx.GetRange(0, length).ToArray();
                rx.RemoveRange(0, length);
                byte[] answer;
                lock (this) answer = handle(frame[10], frame.Skip(11).Take(length - 12).ToArray());
                send(answer);
            }
        }

        private byte[] handle(byte type, byte[] data)
        {
            switch (type)
            {
                case 0xFA:
                    Console.WriteLine("0xFA ident");
                    return identPacket();
                case 0x11:
                    if (_config == null)
                    {
                        return error("0x11 read config", "No configuration stored");
                    }
                    return read(0x11, "read config", _config, data);
                case 0x13:
                    return read(0x13, "read assets", _assets, data);
                case 0x14:
                    uint offset = BitConverter.ToUInt32(data, 0);
                    ushort length = BitConverter.ToUInt16(data, 4);
                    uint crc = Crc32.HashToUInt32(_assets.Skip((int)offset).Take(length).ToArray());
                    Console.WriteLine("0x14 asset CRC " + offset + "+" + length + ": " + crc.ToString("X8"));
                    return frame(0x14, BitConverter.GetBytes(offset).Concat(BitConverter.GetBytes(crc)).ToArray());
                case 0x10:
                    return write(_newConfig, "config", data);
                case 0x12:
                    return write(_newAssets, "assets", data);
                case 0x1F:
                    if (_newConfig.Count < 10)
                    {
                        return error("0x1F commit", "No configuration written");
                    }
                    // Both images carry their whole length in their header (at 3 and at 6).
                    _config = _newConfig.Take((int)BitConverter.ToUInt32(_newConfig.ToArray(), 3)).ToArray();
                    _assets = _newAssets.Take((int)BitConverter.ToUInt32(_newAssets.ToArray(), 6)).ToArray();
                    _newConfig = new List<byte>();
                    _newAssets = new List<byte>(_assets);
                    Console.WriteLine("0x1F commit: config " + _config.Length + " bytes, assets " + _assets.Length + " bytes");
                    return frame(0xFE, new byte[] { 0x1F });
                case 0x20:
                    _firmwareSize = BitConverter.ToUInt32(data, 0);
                    Firmware = new List<byte>();
                    Console.WriteLine("0x20 firmware start, " + _firmwareSize + " bytes");
                    return frame(0xFE, new byte[] { 0x20 });
                case 0x21:
                    Firmware.AddRange(data);
                    Console.WriteLine("0x21 firmware chunk " + data.Length + " bytes, " + Firmware.Count + "/" + _firmwareSize);
                    return frame(0xFE, new byte[] { 0x21 });
                case 0x22:
                    Console.WriteLine("0x22 firmware end: received " + Firmware.Count + " bytes, CRC-32 " + Crc32.HashToUInt32(Firmware.ToArray()).ToString("X8"));
                    return frame(0xFE, new byte[] { 0x22 });
                case 0x30:
                    ushort first = BitConverter.ToUInt16(data, 0);
                    // At most 40 values, so that the frame fits Protocol's 180-byte buffer.
                    ushort count = (ushort)Math.Min(Math.Min((int)BitConverter.ToUInt16(data, 2), 40), Math.Max(0, CHANNEL_COUNT + 1 - first));
                    List<byte> values = new List<byte>(BitConverter.GetBytes(first));
                    values.AddRange(BitConverter.GetBytes(count));
                    for (int i = 0; i < count; i++)
                    {
                        _forced.TryGetValue((ushort)(first + i), out float value);
                        values.AddRange(BitConverter.GetBytes(value));
                    }
                    Console.WriteLine("0x30 live read " + first + "+" + count);
                    return frame(0x30, values.ToArray());
                case 0x31:
                    _forced[BitConverter.ToUInt16(data, 0)] = BitConverter.ToSingle(data, 2);
                    Console.WriteLine("0x31 force channel " + BitConverter.ToUInt16(data, 0) + " to " + BitConverter.ToSingle(data, 2));
                    return frame(0xFE, new byte[] { 0x31 });
                case 0x32:
                    _forced.Remove(BitConverter.ToUInt16(data, 0));
                    Console.WriteLine("0x32 release channel " + BitConverter.ToUInt16(data, 0));
                    return frame(0xFE, new byte[] { 0x32 });
                case 0x33:
                    _forced.Clear();
                    Console.WriteLine("0x33 release all");
                    return frame(0xFE, new byte[] { 0x33 });
                case 0x40:
                    int time = (int)BitConverter.ToSingle(data, 0);
                    int date = (int)BitConverter.ToSingle(data, 4);
                    Console.WriteLine("0x40 set clock: " + (time / 10000).ToString("00") + ":" + (time / 100 % 100).ToString("00") + ":" + (time % 100).ToString("00")
                        + " " + (date / 1000000).ToString("00") + "." + (date / 10000 % 100).ToString("00") + "." + (date % 10000));
                    return frame(0xFE, new byte[] { 0x40 });
            }
            return error("0x" + type.ToString("X2"), "Unknown frame type 0x" + type.ToString("X2"));
        }

        /// <summary>
        /// Request: position u32, length u16 (and one more byte on the first asset request).
        /// Answer: the position and that range of the image.
        /// </summary>
        private byte[] read(byte type, string text, byte[] image, byte[] data)
        {
            uint pos = BitConverter.ToUInt32(data, 0);
            ushort length = BitConverter.ToUInt16(data, 4);
            Console.WriteLine("0x" + type.ToString("X2") + " " + text + " " + pos + "+" + length);
            return frame(type, BitConverter.GetBytes(pos).Concat(image.Skip((int)pos).Take(length)).ToArray());
        }

        /// <summary>
        /// Request: position u32 and the bytes to put there. Both chunk types are acknowledged
        /// with 0x10.
        /// </summary>
        private byte[] write(List<byte> image, string text, byte[] data)
        {
            int pos = (int)BitConverter.ToUInt32(data, 0);
            while (image.Count < pos + data.Length - 4)
            {
                image.Add(0);
            }
            for (int i = 4; i < data.Length; i++)
            {
                image[pos + i - 4] = data[i];
            }
            Console.WriteLine("write " + text + " " + pos + "+" + (data.Length - 4));
            return frame(0xFE, new byte[] { 0x10 });
        }

        private byte[] error(string request, string text)
        {
            Console.WriteLine(request + ": error \"" + text + "\"");
            return frame(0xFF, System.Text.Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// start "SWC", length LE, version 1, id, type, data, 8-bit sum seeded with 0xAC.
        /// </summary>
        private byte[] frame(byte type, byte[] data)
        {
            List<byte> bytes = new List<byte> { 0x53, 0x57, 0x43 };
            bytes.AddRange(BitConverter.GetBytes((ushort)(data.Length + 12)));
            bytes.Add(1);
            bytes.AddRange(_id);
            bytes.Add(type);
            bytes.AddRange(data);
            bytes.Add((byte)bytes.Aggregate(0xAC, (sum, b) => sum + b));
            return bytes.ToArray();
        }

        /// <summary>
        /// The ident frame: name at 11 (30 bytes), protocol 1, OS 2, firmware, config version 1,
        /// then, while a configuration is stored, its checksum (length 54, else 50).
        /// </summary>
        private byte[] identPacket()
        {
            List<byte> data = new List<byte>(System.Text.Encoding.ASCII.GetBytes(_name.PadRight(30, '\0').Substring(0, 30)));
            foreach (ushort version in new ushort[] { 1, 2, 0x0102, 1 })
            {
                data.AddRange(BitConverter.GetBytes(version));
            }
            if (_config != null)
            {
                data.AddRange(BitConverter.GetBytes(checksum(_config)));
            }
            return frame(0xFA, data.ToArray());
        }

        /// <summary>
        /// As ConfigMain.getChecksum: shift left and xor the CRC-32 of each 2000-byte chunk.
        /// </summary>
        private static uint checksum(byte[] image)
        {
            uint sum = 0;
            for (int pos = 0; pos < image.Length; pos += 2000)
            {
                sum = (sum << 1) ^ Crc32.HashToUInt32(image.Skip(pos).Take(2000).ToArray());
            }
            return sum;
        }
    }
}
