/*
 * Discovers devices on serial ports and talks to them. startScan opens a SerialListener on every
 * port name the system reports. Each listener opens its port at 115200 baud, sends an
 * identification request and parses a reply into a Connection_Serial for the callback. If no reply
 * arrives within 2 seconds, the listener reopens the port once with DTR and RTS left unset. It
 * records which setting answered so that connect opens the port the same way, after which received
 * bytes are raised through DataReceived and write retries once after reconnecting.
 */
using System.Text.RegularExpressions;
using System.Linq;

using System;
using System.Collections.Generic;
using RJCP.IO.Ports;
using System.Threading;

namespace EvriNor.DeviceConnection
{


    class Connection_Serial : Connection
	{
		private class SerialListener
		{
			private SerialPortStream Stream;

			private DateTime StartTime;

			public string Portname;

			private Action<Connection> _callback;

			private byte[] identRequest = new byte[]
			{
				83,
				87,
				67,
				12,
				0,
				0,
				byte.MaxValue,
				byte.MaxValue,
				byte.MaxValue,
				byte.MaxValue,
				250,
				155
			};

			private byte[] identResponse = new byte[]
			{
				83,
				87,
				67,
				50,
				0,
				1
			};
			private byte[] identResponseWithCRC = new byte[]
			{
				83,
				87,
				67,
				54,
				0,
				1
			};

			/// <summary>
			/// rxBufferPos is a byte, so this size must stay below 256.
			/// </summary>
			private const byte rxBufferSize = 200;

			private byte[] rxBuffer = new byte[rxBufferSize];

			private byte rxBufferPos;


			/// <summary>
			/// Attempt state shared with the timer thread: 0 before the first open, 1 after it, and
			/// 5 once a valid reply has arrived, which stops the timer's reopen.
			/// </summary>
			private volatile byte tryRTS = 0;

			private volatile System.Threading.Timer? rtsTimer;

			private volatile bool rtsState;

			public SerialListener(string Port, Action<Connection> callback)
			{
				Portname = Port;
				_callback = callback;
				scanStart();
			}

			private void scanStart()
			{
				StartTime = DateTime.Now;
				Stream = new SerialPortStream();
				Stream.PortName = Portname;
				Stream.BaudRate = 115200;
				rtsState = true;
				// The first attempt, with tryRTS 0, forces DTR and RTS off and records rtsState
				// false. The reopen from the timer leaves both unset and keeps rtsState true.
				if (tryRTS == 0)
				{
					rtsState = false;
					Stream.DtrEnable = false;
					Stream.RtsEnable = false;
				}
				Stream.DataReceived += Stream_DataReceived;
				try
				{
					Stream.Open();
					if (tryRTS == 0)
					{
						tryRTS++;
						// This one-shot timer fires 2000 ms after the first open. Unless a reply
						// has set tryRTS to 5, it closes the port, waits 500 ms and reopens it.
						// tryRTS is 1 by then, so no second timer is created.
						rtsTimer = new System.Threading.Timer(state =>
						{
							if (tryRTS == 5)
							{
								return;
							}
							stop();
							System.Threading.Thread.Sleep(500);
							scanStart();
						}, null, 2000, Timeout.Infinite);
					}


				}
				catch
				{
					//Stream already in use or doesnt exist
					stop();
					return;
				}
				Stream.Write(identRequest, 0, identRequest.Length);
			}

			public void stop()
			{
				// A stop before the reply ends the timer too, so it doesn't reopen the port.
				rtsTimer?.Dispose();
				try
				{
					Stream.Close();
					Stream.Dispose();
				}
				catch
				{
					//Do nothing
				}
			}

			private void Stream_DataReceived(object? sender, RJCP.IO.Ports.SerialDataReceivedEventArgs e)
			{

				byte[] data = new byte[Stream.BytesToRead];
				Stream.Read(data, 0, data.Length);
				// If the new bytes would bring the count to 200 or more, they are dropped along
				// with everything buffered, and assembly restarts empty.
				if ((data.Length + rxBufferPos) >= rxBufferSize)
				{
					rxBufferPos = 0;
					return;
				}
				Array.Copy(data, 0, rxBuffer, rxBufferPos, data.Length);
				rxBufferPos += (byte)data.Length;
				//Filter Faulty bytes.
				while (true)
				{
					byte shifted = 0;
					// Bytes before the three-byte start marker are dropped one at a time by
					// copying the buffer down by one.
					while (rxBufferPos > 2 && (rxBuffer[0] != 0x53 || rxBuffer[1] != 0x57 || rxBuffer[2] != 0x43))
					{
						byte[] shiftedBuffer = new byte[rxBuffer.Length];
						Array.Copy(rxBuffer, 1, shiftedBuffer, 0, shiftedBuffer.Length - 1);
						rxBuffer = shiftedBuffer;
						rxBufferPos--;
						shifted++;
					}
					if (rxBufferPos < 50)
					{
						return;
					}
					bool extendedPacket = false;
					// The first six bytes must match one of the two accepted headers, or the
					// buffer is cleared; the CRC variant marks a 54-byte reply.
					if (!identResponse.SequenceEqual(rxBuffer.AsSpan()[0..(identResponse.Length)].ToArray()))
					{
						if (!identResponseWithCRC.SequenceEqual(rxBuffer.AsSpan()[0..(identResponseWithCRC.Length)].ToArray()))
						{
							rxBufferPos = 0;
							return;
						}
						extendedPacket = true;
					}
					byte checksum = 0xAC;
					// Length comes from bytes 3 and 4, so 50 for the plain reply. The checksum is
					// then the 0xAC-seeded byte sum of bytes 0 to 48, compared with byte 49.
					ushort Length = (ushort)((rxBuffer[3]) + (rxBuffer[4] << 8));
					if (rxBufferPos < Length)
					{
						return;
					}
					for (int i = 0; i < Length - 1; i++)//-1 therefore last byte isnt counted intentionally
					{
						checksum += rxBuffer[i];
					}
					if (checksum != rxBuffer[Length - 1])
					{
						rxBufferPos = 0;
						return;
					}
					var conn = new Connection_Serial();
					conn.rtsState = rtsState;
					conn.Portname = Portname;
					conn.DeviceMac = new byte[4];
					Array.Copy(rxBuffer, 6, conn.DeviceMac, 0, 4);
					conn.DeviceName = Tools.getStringFromArray(rxBuffer, 11, 30);
					conn.ProtocolVersion = BitConverter.ToUInt16(rxBuffer, 41);
					conn.DraraTecOSVersion = BitConverter.ToUInt16(rxBuffer, 43);
					conn.FirmwareVersion = BitConverter.ToUInt16(rxBuffer, 45);
					conn.ConfigVersion = BitConverter.ToUInt16(rxBuffer, 47);
					if (extendedPacket)
					{
						conn.ConfigCRC = BitConverter.ToUInt32(rxBuffer, 49);
					}
					else
					{
						conn.ConfigCRC = UInt32.MaxValue;
					}
					//Valid response found.
					tryRTS = 5;
					rtsTimer?.Change(Timeout.Infinite, Timeout.Infinite);
					rtsTimer?.Dispose();
					rtsTimer = null;
					_callback(conn);
					byte[] remainingBuffer = new byte[rxBuffer.Length];
					// Exactly 50 bytes are removed and the position is reduced to match; the loop
					// runs again while bytes remain.
					Array.Copy(rxBuffer, 50, remainingBuffer, 0, remainingBuffer.Length - 50);
					rxBuffer = remainingBuffer;
					if (rxBufferPos >= 50)
					{
						rxBufferPos -= 50;
					}
					else
					{
						rxBufferPos = 0;
					}
					if (rxBufferPos <= 0)
					{
						break;
					}
				}
			}
		}
		private SerialPortStream _stream;
		List<SerialListener> _listeners;
		public string Portname;

		private bool rtsState;

		private CancellationTokenSource? cts;

		/// <summary>
		/// Opens Portname with the DTR and RTS setting that the listener found; returns false if
		/// opening throws.
		/// </summary>
		public override bool connect()
		{

			_stream = new SerialPortStream();
			_stream.PortName = Portname;
			_stream.BaudRate = 115200;
			if (rtsState == false)
			{
				_stream.DtrEnable = false;
				_stream.RtsEnable = false;
			}
			_stream.DataReceived += _stream_DataReceived;
			try
			{
				_stream.Open();
			}
			catch
			{

				return false;
			}
			return true;
		}

		public override void disconnect()
		{
			try
			{
				cts?.Cancel();
				_stream?.Close();
				_stream?.Dispose();
			}
			catch
			{
				//Do nothing
			}

		}


		private void _stream_DataReceived(object? sender, RJCP.IO.Ports.SerialDataReceivedEventArgs e)
		{
			byte[] data = new byte[_stream.BytesToRead];
			_stream.Read(data, 0, data.Length);
			// Empty reads raise no event.
			if (data.Length == 0)
			{
				return;
			}
			DataReceivedArgs args = new DataReceivedArgs
			{
				Data = data
			};
			sendEvent_DataReceived(args);
		}


		/// <summary>
		/// Same retry rule as the network write: one disconnect and reconnect after the first
		/// failure, then false after a second failure.
		/// </summary>
		public override bool write(byte[] data, out string errorText)
		{
			byte retries = 0;
			while (true)
			{
				try
				{
					_stream.Write(data, 0, data.Length);

				}
				catch
				{
					if (retries++ < 1)
					{
						disconnect();
						connect();
						continue;
					}
					else
					{
						errorText = "Cant write to stream.";
						return false;
					}

				}
				break;
			}
			errorText = "";
			return true;
		}


		public override string getConnectionType()
		{
			return "CDC";
		}

		public override string getPortIdent()
		{
			// Keeps only the digits of the port name, so COM12 gives "USB/CDC (12)".
			return "USB/CDC (" + Regex.Replace(Portname, @"\D", "") + ")";

		}

		public override void startScan(Action<Connection> callback)
		{
			string[] portnames = SerialPortStream.GetPortNames();
			// Each call creates a new listener list, and stopScan stops only the listeners in it.
			_listeners = new List<SerialListener>();
			//Start new listen instance on port
			foreach (string Port in portnames)
			{
				// The constructor opens the port and sends the request at once.
				_listeners.Add(new SerialListener(Port, callback));
			}
		}

		public override void stopScan()
		{
			if (_listeners != null)
			{
				foreach (var listener in _listeners)
				{
					listener.stop();
				}
			}
		}
	}
}
