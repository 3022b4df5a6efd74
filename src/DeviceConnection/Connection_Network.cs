/*
 * Discovers network devices and talks to them over TCP. Scanning listens for UDP announcements on
 * port 5273 and checks each datagram's header, length and checksum. For each new sender it starts
 * a NetScanner, which opens TCP port 5274, sends an identification request and parses the reply
 * into a Connection_Network. The NetScanner hands that record to the callback and adds it to the
 * shared outList, which also drives duplicate detection by MAC. A found device's connect opens its
 * own TCP session, whose read loop raises DataReceived, and write reconnects once on failure.
 */
using System.Linq;

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace EvriNor.DeviceConnection
{
    class Connection_Network : Connection
	{
		private struct ScanResult
		{
			public bool Succeeded;

			public string DeviceName;

			public ushort ProtocolVersion;

			public ushort DraraTecOSVersion;

			public ushort FirmwareVersion;

			public ushort ConfigVersion;

			public byte[] MAC;
		}
		/// <summary>
		/// Performs one TCP identification exchange with an announced address. Its outList is the
		/// owning Connection_Network's list, shared by all scanners of that scan, so a MAC already
		/// in the list is not reported again.
		/// </summary>
		private class NetScanner
		{
			private string IpAddress;

			private Action<Connection> _callback;

			private TcpClient client;

			private NetworkStream stream;

			private CancellationTokenSource cts;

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

			private List<byte> rxBuffer = new List<byte>();

			private List<Connection> _outList;

			public NetScanner(string ip, Action<Connection> callback, List<Connection> outList)
			{
				IpAddress = ip;
				_callback = callback;
				_outList = outList;
			}

			/// <summary>
			/// Bytes before the start marker are dropped. A reply waits until 50 bytes and then its
			/// declared length are buffered. An unknown header or a bad checksum discards the whole
			/// buffer. A good reply is removed, at most its first 50 bytes, before the loop looks
			/// for another.
			/// </summary>
			public void DataReceived(Connection.DataReceivedArgs args)
			{
				//Discard faulty packages
				rxBuffer.AddRange(args.Data);
				do
				{
					while (rxBuffer.Count > 2 && (rxBuffer[0] != 0x53 || rxBuffer[1] != 0x57 || rxBuffer[2] != 0x43))
					{
						rxBuffer.RemoveAt(0);//Should never happen.
					}
					if (rxBuffer.Count < 50)
					{
						return;
					}
					bool extendedPacket = false;
					if (((rxBuffer[3] != 50 || rxBuffer[4] != 0 || rxBuffer[5] != 1) && (rxBuffer[3] != 54 || rxBuffer[4] != 0 || rxBuffer[5] != 1)))//check for valid ID header
					{
						rxBuffer.Clear();
						return;
					}
					if (rxBuffer[3] == 54)
						extendedPacket = true;
					// The checksum is a byte sum seeded with 0xAC that wraps modulo 256.
					byte checksum = 0xAC;
					// Bytes 3 and 4 hold the length low byte first: 54, 0 gives 54, so the
					// checksum covers bytes 0 to 52 and is compared with byte 53.
					ushort Length = (ushort)((rxBuffer[3]) + (rxBuffer[4] << 8));
					if (rxBuffer.Count < Length)
					{
						return;
					}
					for (int i = 0; i < Length - 1; i++)//-1 therefore last byte isnt counted intentionally
					{
						checksum += rxBuffer[i];
					}
					if (checksum != rxBuffer[Length - 1])//Check checksum
					{
						rxBuffer.Clear();
						return;
					}
					//Everything seems okay, create Connection and Callback
					Connection_Network conn = new Connection_Network();
					conn.IpAddress = this.IpAddress;
					conn.DeviceMac = new byte[4];
					// Reply layout: MAC at bytes 6 to 9, a 30-byte name from byte 11, four 16-bit
					// versions at 41, 43, 45 and 47, and in the 54-byte form a 32-bit config CRC
					// at 49. BitConverter reads these in the machine's byte order.
					Array.Copy(rxBuffer.ToArray(), 6, conn.DeviceMac, 0, 4);
					conn.DeviceName = Tools.getStringFromArray(rxBuffer.ToArray(), 11, 30);
					conn.ProtocolVersion = BitConverter.ToUInt16(rxBuffer.ToArray(), 41);
					conn.DraraTecOSVersion = BitConverter.ToUInt16(rxBuffer.ToArray(), 43);
					conn.FirmwareVersion = BitConverter.ToUInt16(rxBuffer.ToArray(), 45);
					conn.ConfigVersion = BitConverter.ToUInt16(rxBuffer.ToArray(), 47);
					if (extendedPacket)
					{
						conn.ConfigCRC = BitConverter.ToUInt32(rxBuffer.ToArray(), 49);
					}
					else
					{
						// UInt32.MaxValue marks that the 50-byte reply carried no config CRC.
						conn.ConfigCRC = UInt32.MaxValue;
					}
					bool found = false;
					foreach (Connection existingConn in _outList)
					{
						if (existingConn.DeviceMac.SequenceEqual(conn.DeviceMac))
						{
							found = true;
						}
					}
					if (!found)
					{
						_callback(conn);
						_outList.Add(conn);
					}
					int deletepos = rxBuffer.Count;
					if (deletepos > 50)
					{
						deletepos = 50;
					}
					rxBuffer.RemoveRange(0, deletepos);

				} while (rxBuffer.Count > 0);

			}

			public void startScan()
			{
				rxBuffer.Clear();
				try
				{
					client = new TcpClient();
					// Connection failures are swallowed by the catch below, which leaves this
					// scanner silent; the request is sent once per startScan.
					client.Connect(IpAddress, 5274);
					stream = client.GetStream();
					stream.Write(identRequest, 0, identRequest.Length);
					cts = new CancellationTokenSource();

					// The loop waits 3000 ms after every read and checks the token only between
					// reads.
					_ = Task.Run(async () =>
					{
						byte[] buffer = new byte[256];
						while (!cts.Token.IsCancellationRequested)
						{
							if (stream != null && stream.CanRead)
							{
								int bytes = await stream.ReadAsync(buffer, 0, buffer.Length);
								if (bytes > 0)
								{
									byte[] received = new byte[bytes];
									Array.Copy(buffer, received, bytes);
									var args = new Connection.DataReceivedArgs { Data = received };
									DataReceived(args);
								}
							}
							await Task.Delay(3000);
						}
					});
				}
				catch
				{
					//Do Nothing
				}
			}

			public void stopScan()
			{
				// Cancelling alone does not interrupt a pending ReadAsync; closing the stream and
				// client ends it.
				cts?.Cancel();
				stream?.Close();
				client?.Close();
			}
		}
		private List<NetScanner> scanners = new List<NetScanner>();

		/// <summary>
		/// Devices reported during the current scan; NetScanners read this list for duplicate
		/// checks and append to it.
		/// </summary>
		List<Connection> outList = new List<Connection>();

		private UdpClient udpListener;

		private CancellationTokenSource scan_cts;

		public string IpAddress;

		private TcpClient client;
		private NetworkStream stream;
		private CancellationTokenSource cts;

		/// <summary>
		/// Needs IpAddress, which the NetScanner that built this instance sets. Returns false only
		/// if opening the TCP session throws. Incoming bytes are then raised through DataReceived
		/// from a background task that waits 1 ms between reads.
		/// </summary>
		public override bool connect()
		{
			try
			{
				client = new TcpClient();
				client.Connect(IpAddress, 5274);
				stream = client.GetStream();

				cts = new CancellationTokenSource();

				_ = Task.Run(async () =>
				{
					byte[] buffer = new byte[256];
					while (!cts.Token.IsCancellationRequested)
					{
						if (stream != null && stream.CanRead)
						{
							int bytes = await stream.ReadAsync(buffer, 0, buffer.Length);
							if (bytes > 0)
							{
								byte[] received = new byte[bytes];
								Array.Copy(buffer, received, bytes);
								var args = new DataReceivedArgs { Data = received };
								sendEvent_DataReceived(args);
							}
						}
						await Task.Delay(1);
					}
				});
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
				stream?.Close();
				client?.Close();
			}
			catch
			{
				//Do nothing
			}
		}

		public override bool write(byte[] data, out string errorText)
		{
			// A failed Write triggers one disconnect and reconnect and then one more attempt. A
			// second failure returns false with the error text. The reconnect's result is not
			// checked, so the next Write decides.
			byte retries = 0;
			while (true)
			{
				try
				{
					stream.Write(data, 0, data.Length);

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
			return "NET";
		}

		public override string getPortIdent()
		{
			// The identifier is the byte sum of the IP string's ASCII characters, wrapping at
			// 65536, so different addresses can share a value.
			byte[] ipbytes = System.Text.Encoding.ASCII.GetBytes(IpAddress);
			ushort checksum = 0;
			foreach (byte b in ipbytes)
			{
				checksum += b;
			}
			return "Network (" + checksum.ToString() + ")";
		}



		public override void startScan(Action<Connection> callback)
		{
			// Clearing outList resets duplicate detection, so devices found in an earlier scan are
			// reported again.
			outList.Clear();
			scanners.Clear();
			try
			{
				// If binding port 5273 throws, the empty catch leaves the scan without a UDP
				// listener.
				udpListener = new UdpClient(5273);
				scan_cts = new CancellationTokenSource();
				var token = scan_cts.Token;

				_ = Task.Run(async () =>
				{
					while (!token.IsCancellationRequested)
					{
						var result = await udpListener.ReceiveAsync();
						byte[] data = result.Buffer;


						bool extendedPacket = false;
						byte expectedlength = 50;
						// Only datagrams of exactly 50 or 54 bytes are considered, and the length
						// byte in the expected header must match the datagram's size.
						if (data.Length != 50)
						{
							if (data.Length != 54)
							{
								// A malformed datagram is dropped, and the listener waits for the
								// next announcement.
								continue;
							}
							else
							{
								extendedPacket = true;
								expectedlength = 54;
							}
						}

						byte[] expectedHeader = [
							0x53,0x57,0x43,expectedlength,0x00,0x01
						];

						if (!expectedHeader.SequenceEqual(data.AsSpan(0, expectedHeader.Length).ToArray()))
						{
							continue;
						}

						byte checksum = 0xAC;
						// This is the same 0xAC-seeded byte sum as the TCP path, over every byte
						// but the last.
						for (int i = 0; i < data.Length - 1; i++)//-1 therefore last byte isnt counted intentionally
						{
							checksum += data[i];
						}
						if (checksum != data[data.Length - 1])
						{
							continue;
						}
						byte[] mac = new byte[4];
						Array.Copy(data, 6, mac, 0, 4);
						//Check if exist in outlist
						bool alreadyExist = false;
						foreach (Connection conn in outList)
						{
							if (conn.DeviceMac.SequenceEqual(mac))
							{
								alreadyExist = true;
							}
						}
						// A MAC not yet in outList starts a TCP NetScanner for the sender's
						// address. Reporting and adding to outList happen in that scanner once it
						// gets a reply, so this check skips a MAC only after that.
						if (alreadyExist == false)
						{
							var newconn = new Connection_Network();
							newconn.DeviceMac = (byte[])mac.Clone();
							newconn.DeviceName = Tools.getStringFromArray(data, 11, 30);
							newconn.ProtocolVersion = BitConverter.ToUInt16(data, 41);
							newconn.DraraTecOSVersion = BitConverter.ToUInt16(data, 43);
							newconn.FirmwareVersion = BitConverter.ToUInt16(data, 45);
							newconn.ConfigVersion = BitConverter.ToUInt16(data, 47);
							newconn.IpAddress = result.RemoteEndPoint.Address.ToString();
							if (extendedPacket)
							{
								newconn.ConfigCRC = BitConverter.ToUInt32(data, 49);
							}
							else
							{
								newconn.ConfigCRC = UInt32.MaxValue;
							}
							NetScanner scanner = new NetScanner(newconn.IpAddress, callback, outList);
							scanner.startScan();
							scanners.Add(scanner);
						}
					}
				}, token);
			}
			catch
			{
			}

		}

		public override void stopScan()
		{
			// Closing the UDP listener ends the pending ReceiveAsync; each scanner then closes its
			// TCP session.
			scan_cts?.Cancel();
			udpListener?.Close();
			foreach (NetScanner scanner in scanners)
			{
				scanner.stopScan();
			}
		}
	}
}
