// Stand-in for the RJCP.SerialPortStream package, which NuGet does not serve here.
// It holds only what Connection_Serial uses and talks to the tty through libc (Linux, Mono),
// since Mono's System.IO.Ports.SerialPort raises no DataReceived and refuses pseudo terminals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace RJCP.IO.Ports
{
    /// <summary>
    /// Imitates the serial stream over a Linux tty through libc: Open puts the descriptor in raw
    /// mode and starts a background thread that polls it, queues the bytes read and raises
    /// DataReceived, whose handlers drain the queue through BytesToRead and Read, while Write goes
    /// straight to the descriptor; the event arguments carry no EventType, unlike RJCP's, which
    /// report the kind of data received.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream : IDisposable
    {
        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const int TCSANOW = 0;
        private const int TIOCMBIS = 0x5416;
        private const int TIOCMBIC = 0x5417;
        private const int TIOCM_DTR = 0x002;
        private const int TIOCM_RTS = 0x004;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int cfsetspeed(byte[] termios, uint speed);
        [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, int request, ref int arg);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, uint count, int timeout);

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        private int _fd = -1;
        private Thread _reader;
        private volatile bool _open;
        private readonly Queue<byte> _received = new Queue<byte>();

        public string PortName { get; set; }
        public int BaudRate { get; set; } = 115200;
        public bool DtrEnable { get; set; } = true;
        public bool RtsEnable { get; set; } = true;

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public static string[] GetPortNames()
        {
            return new[] { "ttyS*", "ttyUSB*", "ttyACM*" }
                .SelectMany(pattern => Directory.GetFiles("/dev", pattern))
                .ToArray();
        }

        public void Open()
        {
            int fd = open(PortName, O_RDWR | O_NOCTTY);
            if (fd < 0)
            {
                throw new IOException("Cannot open " + PortName + " (errno " + Marshal.GetLastWin32Error() + ")");
            }
            byte[] termios = new byte[256];
            if (tcgetattr(fd, termios) != 0)
            {
                close(fd);
                throw new IOException(PortName + " is not a serial port");
            }
            cfmakeraw(termios);
            cfsetspeed(termios, BaudRate == 115200 ? 4098u : (uint)BaudRate);
            tcsetattr(fd, TCSANOW, termios);
            // A pseudo terminal has no modem lines and answers ENOTTY: that is not an error here.
            int dtr = TIOCM_DTR, rts = TIOCM_RTS;
            ioctl(fd, DtrEnable ? TIOCMBIS : TIOCMBIC, ref dtr);
            ioctl(fd, RtsEnable ? TIOCMBIS : TIOCMBIC, ref rts);

            _fd = fd;
            _open = true;
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[4096];
            int fd = _fd;
            // The reader owns the descriptor: it polls so that Close ends it, then closes it.
            while (_open)
            {
                PollFd pfd = new PollFd { fd = fd, events = 1 };
                if (poll(ref pfd, 1, 100) <= 0)
                {
                    continue;
                }
                int n = (int)read(fd, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    break;
                }
                lock (_received)
                {
                    for (int i = 0; i < n; i++)
                    {
                        _received.Enqueue(buffer[i]);
                    }
                }
                DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
            }
            _open = false;
            close(fd);
        }

        public int BytesToRead
        {
            get { lock (_received) { return _received.Count; } }
        }

        /// <summary>
        /// Returns at once with only the bytes already queued, possibly none, whereas RJCP's Read
        /// waits up to ReadTimeout for data.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_received)
            {
                int n = Math.Min(count, _received.Count);
                for (int i = 0; i < n; i++)
                {
                    buffer[offset + i] = _received.Dequeue();
                }
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!_open)
            {
                throw new InvalidOperationException("Port not open");
            }
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            int done = 0;
            while (done < count)
            {
                byte[] rest = data.Skip(done).ToArray();
                int n = (int)write(_fd, rest, (IntPtr)rest.Length);
                if (n < 0)
                {
                    throw new IOException("Write to " + PortName + " failed");
                }
                done += n;
            }
        }

        /// <summary>
        /// Only clears the flag: the reader thread sees it within one 100 ms poll and then closes
        /// the descriptor, whereas RJCP's Close shuts the port before returning.
        /// </summary>
        public void Close()
        {
            _open = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
