// Stand-in for FTDI's D2XX .NET wrapper (class FTD2XX_NET.FTDI): there is no USB driver here.
// The adapters come from the environment variable FTD2XX_ADAPTERS, one adapter per entry,
// entries separated by ';', each "serial number,description,host:port". Opening an adapter
// opens a TCP byte link to host:port, normally the device stand-in (stubs/DeviceSimulator).
// Only the members that the repository calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace FTD2XX_NET
{
	public class FTDI
	{
		public enum FT_STATUS
		{
			FT_OK,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INVALID_PARAMETER
		}

		public class FT_DEVICE_INFO_NODE
		{
			public string SerialNumber { get; set; }
			public string Description { get; set; }

			/// <summary>
			/// host:port of the byte link.
			/// </summary>
			internal string Link { get; set; }
		}

		public class FT_EXCEPTION : Exception
		{
			public FT_EXCEPTION(string message) : base(message)
			{
			}
		}

		public const uint FT_PURGE_RX = 1;
		public const uint FT_PURGE_TX = 2;

		public const string AdaptersVariable = "FTD2XX_ADAPTERS";

		private Socket socket;
		private FT_DEVICE_INFO_NODE openNode;
		private uint readTimeout = 300;
		private uint baudRate;

		public bool LoadLibrarySuccess => true;

		public bool IsOpen => socket != null;

		public FT_STATUS GetNumberOfDevices(ref uint devCount)
		{
			devCount = (uint)Adapters().Count;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// Fills the first entries of devicelist; the array must hold at least GetNumberOfDevices entries.
		/// </summary>
		public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
		{
			List<FT_DEVICE_INFO_NODE> adapters = Adapters();
			if (devicelist.Length < adapters.Count)
			{
				return FT_STATUS.FT_INVALID_PARAMETER;
			}
			adapters.CopyTo(devicelist);
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS OpenByIndex(uint index) => Open(Adapters().Skip((int)index).FirstOrDefault());

		public FT_STATUS OpenBySerialNumber(string serialnumber) => Open(Adapters().FirstOrDefault(a => a.SerialNumber == serialnumber));

		public FT_STATUS OpenByDescription(string description) => Open(Adapters().FirstOrDefault(a => a.Description == description));

		public FT_STATUS Close()
		{
			socket?.Close();
			socket = null;
			openNode = null;
			return FT_STATUS.FT_OK;
		}

		/// <summary>
		/// There is no virtual COM port: the link's host:port is given instead.
		/// </summary>
		public FT_STATUS GetCOMPort(out string ComPortName)
		{
			ComPortName = openNode?.Link ?? "";
			return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		/// <summary>
		/// The speed is only kept: the byte link has none.
		/// </summary>
		public FT_STATUS SetBaudRate(uint baudRate)
		{
			this.baudRate = baudRate;
			return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
		{
			this.readTimeout = readTimeout;
			return IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
		}

		public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
		{
			if (!IsOpen)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			rxQueue = (uint)socket.Available;
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS Purge(uint purgemask)
		{
			if (!IsOpen)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			byte[] buffer = new byte[256];
			while ((purgemask & FT_PURGE_RX) != 0 && socket.Available > 0)
			{
				socket.Receive(buffer);
			}
			return FT_STATUS.FT_OK;
		}

		public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
		{
			if (!IsOpen)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			try
			{
				numBytesWritten = (uint)socket.Send(dataBuffer, numBytesToWrite, SocketFlags.None);
				return FT_STATUS.FT_OK;
			}
			catch (SocketException)
			{
				return FT_STATUS.FT_IO_ERROR;
			}
		}

		/// <summary>
		/// Waits until numBytesToRead bytes have come or the read timeout has passed.
		/// </summary>
		public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
		{
			numBytesRead = 0;
			if (!IsOpen)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(readTimeout);
			try
			{
				while (numBytesRead < numBytesToRead)
				{
					TimeSpan wait = deadline - DateTime.UtcNow;
					if (wait <= TimeSpan.Zero || !socket.Poll(wait, SelectMode.SelectRead))
					{
						break;
					}
					int count = socket.Receive(dataBuffer, (int)numBytesRead, (int)(numBytesToRead - numBytesRead), SocketFlags.None);
					if (count == 0)
					{
						return FT_STATUS.FT_IO_ERROR;
					}
					numBytesRead += (uint)count;
				}
				return FT_STATUS.FT_OK;
			}
			catch (SocketException)
			{
				return FT_STATUS.FT_IO_ERROR;
			}
		}

		private FT_STATUS Open(FT_DEVICE_INFO_NODE node)
		{
			Close();
			if (node == null)
			{
				return FT_STATUS.FT_DEVICE_NOT_FOUND;
			}
			string[] hostPort = node.Link.Split(':');
			try
			{
				TcpClient client = new TcpClient { NoDelay = true };
				client.Connect(hostPort[0], int.Parse(hostPort[1]));
				socket = client.Client;
				openNode = node;
				return FT_STATUS.FT_OK;
			}
			catch (Exception e) when (e is SocketException || e is FormatException || e is IndexOutOfRangeException)
			{
				return FT_STATUS.FT_DEVICE_NOT_OPENED;
			}
		}

		private static List<FT_DEVICE_INFO_NODE> Adapters()
		{
			return (Environment.GetEnvironmentVariable(AdaptersVariable) ?? "")
				.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(entry => entry.Split(','))
				.Where(fields => fields.Length == 3)
				.Select(fields => new FT_DEVICE_INFO_NODE { SerialNumber = fields[0].Trim(), Description = fields[1].Trim(), Link = fields[2].Trim() })
				.ToList();
		}
	}
}
