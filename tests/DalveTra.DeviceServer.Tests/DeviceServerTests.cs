/*
 * Starts the device server the way the program does, from a parsed command line, with its client
 * side reaching a simulated device that is listed in an environment variable. The simulator and
 * its port are static, so one instance serves every test in the class. Each test builds a fresh
 * ThreadMaster, and Dispose cancels its threads so that servers do not outlive the test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.DeviceServer;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.DeviceServer.Tests
{
	/// <summary>
	/// The DeviceServer started from its arguments, over the FTDI stand-in or TCP to an
	/// in-process device stand-in that serves all the tests (they change no device value).
	/// </summary>
	public class DeviceServerTests : IDisposable
	{
		private static readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		/// <summary>
		/// Static initializers run in order, so the simulator exists before Start is called. Port 0
		/// lets the system pick a free port, and Start returns the one bound.
		/// </summary>
		private static readonly int port = simulator.Start(IPAddress.Loopback, 0);
		private ThreadMaster threadMaster;

		public DeviceServerTests()
		{
			// The variable is set in every constructor with the simulator's port. Its first field,
			// SIM00001, is the serial number that "-OpenBySerialNumber" in the arguments asks for.
			Environment.SetEnvironmentVariable(FTD2XX_NET.FTDI.AdaptersVariable, $"SIM00001,Device stand-in,127.0.0.1:{port}");
		}

		public void Dispose()
		{
			threadMaster?.CancelAllThreads();
		}

		private void Execute(string arguments)
		{
			threadMaster = new ThreadMaster();
			// string.Format puts the simulator port into "{0}" (used by the /ClientTCP row).
			// Splitting on single spaces means no argument may contain a space.
			StartupArgumentHandler.Arguments = StartupArgumentHandler.ParseStartupArguments(string.Format(arguments, port).Split(' '));
			StartupParameterControlled.Execute(threadMaster);
		}

		[Fact]
		public void ServerRelaysClientFramesToTheDevicesAndRefusesAddress0()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			// Binding port 0 and stopping at once yields a port number that was free a moment ago,
			// for the server to listen on.
			int serverPort = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			Execute($"/ClientFTDI -OpenBySerialNumber=SIM00001 /Scan -End=2 -NrOfTries=1 /SpeedChange -Interval=100 /Server -Port={serverPort}");

			// The server listens once the observer has reached the devices.
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			// Failures to connect are swallowed while tries < 50, with 100 ms pauses, about five
			// seconds in all. After that the exception escapes and fails the test.
			for (int tries = 0; !phy.IsConnectionOpen(); tries++)
			{
				try
				{
					phy.OpenClient("127.0.0.1", serverPort);
				}
				catch (LanreLioPhyIntefaceException) when (tries < 50)
				{
					Thread.Sleep(100);
				}
			}
			LanreLioBasicCmd cmd = new LanreLioBasicCmd(new LanreLioQuerySet(phy));
			Assert.Equal("8065-TEC SW G01     ", cmd.GetIdentString(1));
			Assert.Equal("9023-LDD-113x G2    ", cmd.GetIdentString(2));
			Assert.Equal(1137, cmd.GetINT32Value(2, 100));
			ComCommandException serverError = Assert.Throws<ComCommandException>(() => cmd.GetINT32Value(1, 4242));
			// A server-side error reaches the caller as a ComCommandException wrapping a
			// ServerException that carries the server's code.
			Assert.Equal(5, ((LanreLioQuerySet.ServerException)serverError.InnerException).ServerErrorCode);

			using TcpClient client = new TcpClient("127.0.0.1", serverPort);
			MemoryStream payload = new MemoryStream();
			payload.AddString("?IF");
			// A raw frame to address 0 goes out directly, bypassing the command layer.
			client.GetStream().Write(LanreLioFrame.BuildFrame('#', 0, 1, payload));
			client.ReceiveTimeout = 5000;
			MemoryStream answer = new MemoryStream();
			// The server answers with plain ASCII text and closes the connection, which is what
			// lets CopyTo end. ReceiveTimeout turns a missing close into a failure instead of a
			// hang.
			client.GetStream().CopyTo(answer);
			Assert.Equal("ME-Device-Server-Error: Address 0 is not supported", Encoding.ASCII.GetString(answer.ToArray()));
		}

		[Fact]
		public void ScanUpToAddress255Ends()
		{
			// The run happens on a task so that Wait with a timeout can catch a scan that never
			// ends at the top address 255.
			Task scan = Task.Run(() => Execute("/ClientFTDI -OpenBySerialNumber=SIM00001 /Scan -Start=255 -End=255 -NrOfTries=1 /Server -Port=0"));
			Assert.True(scan.Wait(10000), "the scan did not end");
		}

		[Theory]
		[InlineData("/Scan -End=2", "At least one of the Client commands needs to be used.")]
		[InlineData("/ClientTCP -Host=127.0.0.1 -Port={0} /SpeedChange -HiSpeed=115200", "For /ClientTCP no /SpeedChange arguments are allowed")]
		[InlineData("/ClientFTDI -OpenBySerialNumber=SIM00001 /SpeedChange -Initial=0 -Periodic=1", "Periodic speed change is not possible without Initial speed change.")]
		public void ArgumentsAreRefused(string arguments, string message)
		{
			// Execute must refuse the arguments with an ArgumentException before anything starts,
			// and the whole message is compared.
			Assert.Equal(message, Assert.Throws<ArgumentException>(() => Execute(arguments)).Message);
		}
	}
}
