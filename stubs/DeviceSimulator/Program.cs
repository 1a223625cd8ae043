// DeviceSimulator: a stand-in for the devices (TEC controllers, laser diode drivers). It listens
// on the loopback address and port given on its command line and answers LanreLio frames for
// the devices of its starting files (devices.txt beside it, or the files given after the
// port), keeping the values written to it. Each connection (an FTDI stand-in link, a TCP
// client) is a bus that reaches all the devices, or those that its port serves. Address 0 reaches
// the first device; 255 (broadcast) reaches all, and the first one answers. An unknown command gets
// a server error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DalveTra.LanreLio.Core;

namespace DalveTra.DeviceSimulator
{
	public class Simulator
	{
		public List<SimDevice> Devices { get; }

		private readonly object memoryLock = new object();
		private readonly List<TcpListener> listeners = new List<TcpListener>();

		public Simulator(List<SimDevice> devices)
		{
			Devices = devices;
		}

		/// <param name="served">The devices that the port's connections reach; null: all.</param>
		/// <returns>The port listened on (port 0 picks a free one).</returns>
		public int Start(IPAddress address, int port, List<SimDevice> served = null)
		{
			TcpListener listener = new TcpListener(address, port);
			listener.Start();
			listeners.Add(listener);
			new Thread(() => AcceptLoop(listener, served ?? Devices)) { IsBackground = true, Name = "Accept" }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		public void Stop()
		{
			listeners.ForEach(l => l.Stop());
		}

		/// <summary>
		/// The reply frame for a request, or null when no device answers.
		/// </summary>
		public byte[] Answer(LanreLioPacket request, List<SimDevice> served = null)
		{
			lock (memoryLock)
			{
				List<SimDevice> targets = (served ?? Devices).Where(d => d.RestartingUntil <= DateTime.UtcNow &&
					(request.Address == 255 || request.Address == 0 || d.Address == request.Address)).ToList();
				if (request.Address == 0)
				{
					targets = targets.Take(1).ToList();
				}
				MemoryStream reply = null;
				foreach (SimDevice device in targets)
				{
					MemoryStream payload;
					try
					{
						payload = device.Execute(request);
					}
					catch (ServerErrorException e)
					{
						payload = new MemoryStream();
						payload.WriteByte((byte)LanreLioFrame.ServerErrorMark);
						payload.AddUint8(e.Code);
					}
					reply ??= payload;
				}
				return reply == null ? null : LanreLioFrame.BuildFrame(LanreLioFrame.ReplyControl, (byte)request.Address, (ushort)request.SeqNr, reply);
			}
		}

		private void AcceptLoop(TcpListener listener, List<SimDevice> served)
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client, served)) { IsBackground = true, Name = "Client" }.Start();
				}
			}
			catch (Exception e) when (e is SocketException or InvalidOperationException)
			{
				// listener stopped (before or while accepting)
			}
		}

		private void Serve(TcpClient client, List<SimDevice> served)
		{
			LanreLioFrame frame = new LanreLioFrame("#%");
			byte[] buffer = new byte[1024];
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					int count;
					while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
					{
						for (int i = 0; i < count; i++)
						{
							LanreLioPacket request = frame.Add(buffer[i]);
							byte[] reply = request == null ? null : Answer(request, served);
							if (reply != null)
							{
								stream.Write(reply, 0, reply.Length);
							}
						}
					}
				}
				catch (IOException)
				{
					// connection closed
				}
			}
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: DeviceSimulator <loopback address> <port>[=<addresses>] [starting files] [<port>=<addresses>]...");
				Environment.Exit(1);
			}
			// A port given as <port>=<addresses> (e.g. 50001=2 or 50001=1,2) serves only the devices that the
			// starting files put at these addresses; any other argument after the address is a starting file.
			bool IsPort(string arg) => arg.Split('=')[0].All(char.IsDigit);
			string[] files = args.Skip(1).Where(a => !IsPort(a)).DefaultIfEmpty(Path.Combine(AppContext.BaseDirectory, "devices.txt")).ToArray();
			Simulator simulator = new Simulator(SimDevice.Load(files));
			foreach (string[] spec in args.Skip(1).Where(IsPort).Select(a => a.Split('=')))
			{
				List<SimDevice> served = spec.Length < 2 ? null : simulator.Devices.Where(d => spec[1].Split(',').Select(byte.Parse).Contains(d.Address)).ToList();
				int port = simulator.Start(IPAddress.Parse(args[0]), int.Parse(spec[0]), served);
				Console.WriteLine($"DeviceSimulator (device stand-in) listening on {args[0]}:{port}");
				foreach (SimDevice device in served ?? simulator.Devices)
				{
					Console.WriteLine($"  Address {device.Address}: '{device.Ident}', {device.Parameters.Count} parameters");
				}
			}
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
