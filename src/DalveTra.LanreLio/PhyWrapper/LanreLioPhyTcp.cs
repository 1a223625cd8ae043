using System;
using System.Net.Sockets;

namespace DalveTra.LanreLio.PhyWrapper
{
	/// <summary>
	/// LanreLio over a TCP connection (a device's own port or the DeviceServer, port 50000).
	/// </summary>
	public class LanreLioPhyTcp : ILanreLioPhy
	{
		private TcpClient client;
		private int timeout = 400;
		private int speed;

		/// <summary>
		/// When false, Read returns 0 on a timeout instead of throwing LanreLioPhyTimeoutException.
		/// </summary>
		public bool DoThrowLanreLioPhyTimeoutException { get; set; }

		public int Timeout => timeout;

		public void OpenClient(string host, int port)
		{
			CloseClient();
			try
			{
				client = new TcpClient { NoDelay = true };
				client.Connect(host, port);
			}
			catch (SocketException e)
			{
				CloseClient();
				throw new LanreLioPhyIntefaceException($"Cannot connect to {host}:{port}: {e.Message}");
			}
		}

		public void CloseClient()
		{
			client?.Close();
			client = null;
		}

		public void SetTimeout(int milliseconds)
		{
			timeout = milliseconds;
		}

		public bool IsConnectionOpen() => client?.Connected == true;

		/// <summary>
		/// A TCP link has no line speed; the value is only kept.
		/// </summary>
		public void ChangeSpeed(int baudRate)
		{
			speed = baudRate;
		}

		public int GetSpeed() => speed;

		public void Write(byte[] data)
		{
			Socket().Send(data);
		}

		public int Read(byte[] buffer, int timeoutMs)
		{
			Socket socket = Socket();
			if (!socket.Poll(TimeSpan.FromMilliseconds(timeoutMs), SelectMode.SelectRead))
			{
				if (DoThrowLanreLioPhyTimeoutException)
				{
					throw new LanreLioPhyTimeoutException($"TCP: nothing received within {timeoutMs} ms");
				}
				return 0;
			}
			int count = socket.Receive(buffer);
			if (count == 0)
			{
				CloseClient();
				throw new LanreLioPhyIntefaceException("TCP connection closed by the other side");
			}
			return count;
		}

		public void DiscardInBuffer()
		{
			Socket socket = Socket();
			byte[] buffer = new byte[256];
			while (socket.Available > 0)
			{
				socket.Receive(buffer);
			}
		}

		public void Dispose()
		{
			CloseClient();
		}

		private Socket Socket()
		{
			return client?.Client ?? throw new LanreLioPhyIntefaceException("TCP client is not open");
		}
	}
}
