/*
 * Defines the device record that each transport fills in from an identification reply, and a
 * static entry point that starts and stops discovery on the serial and network transports
 * together. Subclasses override the scan, connect, write and identity methods; the base versions
 * fail or do nothing. Received bytes reach subscribers through DataReceived, which
 * sendEvent_DataReceived raises.
 */
using System;
using System.Collections.Generic;

namespace EvriNor.DeviceConnection
{
    public class Connection
	{
		public event EventHandler<DataReceivedArgs> DataReceived;
		public string DeviceName;

		public ushort ProtocolVersion;

		public ushort DraraTecOSVersion;

		public ushort FirmwareVersion;

		public ushort ConfigVersion;

		public byte[] DeviceMac = new byte[4];

		public uint ConfigCRC;

		public void sendEvent_DataReceived(DataReceivedArgs args)
		{
			DataReceived?.Invoke(this, args);
		}

		public class DataReceivedArgs : EventArgs
		{

			public byte[] Data { get; set; }
		}

		public override string ToString()
		{
			return getDeviceInfo() + " - " + Tools.getMacString(DeviceMac) + " @ " + getConnectionType();
		}

		public string getDeviceInfo()
		{
			// FirmwareVersion is printed as four uppercase hex digits, so 258 becomes "0102".
			return DeviceName + "(" + Tools.getMacString(DeviceMac) + ") FW: " + FirmwareVersion.ToString("X4");
		}

		public virtual void startScan(Action<Connection> callback)
		{
			//base class
		}
		public virtual void stopScan()
		{

		}
		public virtual bool connect()
		{
			return false;
		}
		public virtual void disconnect()
		{

		}

		public virtual string getConnectionType()
		{
			return "ERROR";
		}

		public virtual string getPortIdent()
		{
			return "ERROR PORT";
		}
		public virtual bool write(byte[] data, out string errorText)
		{
			errorText = "No Connection selected";
			return false;
		}



	}
    public static class ConnectionMain
	{
		static List<Connection> Connections;
		public static void startScan(Action<Connection> callback)
		{
			// Each call builds fresh transport instances, so stopScan reaches only those from the
			// latest startScan; every transport reports its finds through the same callback.
			Connections = [
				new Connection_Serial(),
				new Connection_Network()
				];
			foreach (var conn in Connections)
			{
				conn.startScan(callback);
			}
		}
		public static void stopScan()
		{
			// Connections stays null until startScan has run once.
			if (Connections != null)
			{
				foreach (var conn in Connections)
				{
					conn.stopScan();
				}
			}
		}
	}
}
