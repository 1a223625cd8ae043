using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.Test.Tests
{
	/// <summary>
	/// The test tool's (015) menus, each on its console input as the program joins them, against an
	/// in-process device stand-in. Console is process-global: the tests run one after the other.
	/// </summary>
	[Collection("Console")]
	public class MenuTests : IDisposable
	{
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly string path = Path.GetTempFileName();
		private readonly int port;
		private readonly int lddPort;

		public MenuTests()
		{
			port = simulator.Start(IPAddress.Loopback, 0);
			lddPort = simulator.Start(IPAddress.Loopback, 0, simulator.Devices.Where(d => d.Address == 2).ToList());
		}

		public void Dispose()
		{
			simulator.Stop();
			File.Delete(path);
		}

		/// <summary>
		/// Opens a query set as Program does, runs the menu on the input lines and 0, and returns
		/// what it printed.
		/// </summary>
		private static string Run(int port, Action<LanreLioQuerySet> menu, params string[] lines)
		{
			using LanreLioPhyTcp phy = new LanreLioPhyTcp();
			phy.OpenClient("127.0.0.1", port);
			LanreLioQuerySet querySet = new LanreLioQuerySet(phy);
			querySet.SetDefaultDeviceAddress(0);
			querySet.SetIsReady(true);
			querySet.SetVersionIsOK(true);
			TextWriter stdout = Console.Out;
			StringWriter output = new StringWriter();
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			Console.SetIn(new StringReader(string.Join("\n", lines.Append("0")) + "\n"));
			Console.SetOut(output);
			try
			{
				menu(querySet);
			}
			finally
			{
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		[Fact]
		public void G1SimpleCommands()
		{
			string output = Run(port, q => new G1SimpleBasicCommands(q).SubLoop(), "9", "1", "2", "100", "1", "1", "3", "3000", "1", "2", "31", "2", "3000", "1", "2",
				"5", "3000", "1", "6", "1161", "20815", "5", "7", "4");
			Assert.Contains("Your value is out of range!", output);
			Assert.Contains("IF String: 8065-TEC SW G01", output);
			Assert.Contains("Read Value: 1161", output);
			Assert.Contains("Value set", output);
			Assert.Contains("Read Value: 31", output);
			Assert.Contains("Min: -40; Max: 150", output);
			Assert.Contains("Address set:5", output);
			Assert.Contains("Parameter Save to Flash triggered", output);
			Assert.Equal(5, simulator.Devices[0].Address);
			Assert.True(simulator.Devices[0].RestartingUntil > DateTime.UtcNow);
		}

		[Fact]
		public void G2Commands()
		{
			string output = Run(lddPort, q => new G2Commands(q).SubLoop(), "1", "2", "3", "23500", "1", "4");
			Assert.Contains("Device Type: 1137", output);
			Assert.Contains("Serial Number: 30417", output);
			Assert.Contains("No errors", output);
			Assert.Contains("Flags: WRITABLE, VOLATIL", output);
			Assert.Contains("Actual Value: 1", output);
			Assert.Contains("A few Current values:\n0.000000;0.001000;", output.Replace("\r", ""));

			output = Run(port, q => new G2Commands(q).SubLoop(), "5", "6024", "2", "Hello", "6", "6024", "2");
			Assert.Contains("Value set: Hello", output);
			Assert.Contains("Read Value: Hello", output);
		}

		[Fact]
		public void TecLookupTableCommands()
		{
			File.WriteAllLines(path, new[] { "Instruction;Field 1;Field 2", "TABLE_INFO;START;1", "WAIT;TIME;500", "TABLE_INFO;END;1", "EOF;;" });
			Assert.Contains("Status: Download successful.", Run(port, q => new LutG1Commands(q).SubLoop(), "1", path, "2", "1"));
			Assert.Equal(4, simulator.Devices[0].Parameters[52002].Values[0]);
			Run(port, q => new LutG1Commands(q).SubLoop(), "3", "1");
			Assert.Equal(3, simulator.Devices[0].Parameters[52002].Values[0]);
		}

		[Fact]
		public void Ldd112xLookupTableCommands()
		{
			File.WriteAllLines(path, new[] { "Table Instance;1;2", "r0;0.0;1.5", "r1;0.5;2.5", "r2;1.0;" });
			Assert.Contains("Processing the lookup table file...", Run(port, q => new LutLDD112xCommands(q).SubLoop(), "1", path));
			Assert.Equal(new[] { 0f, 0.5f, 1f }, simulator.Devices[0].LookupTables[1]);
			Assert.Equal(new[] { 1.5f, 2.5f }, simulator.Devices[0].LookupTables[2]);
		}

		[Fact]
		public void DebugSpecialCommands()
		{
			File.WriteAllLines(path, new[] { "Table Instance;1", "r0;0.25", "r1;0.5" });
			string output = Run(port, q => new DebugSpecialCommands(q).SubLoop(), "1", "7", "9", "10", "11", "13", path);
			Assert.Contains("Device Address: 1; Addressed Instance: 1; HMI Com Version 1", output);
			Assert.Contains("Status: 1; ObjTemp1: 24.87; ObjTemp2: 24.87", output);
			Assert.Contains("5E+103", output);
			Assert.Contains("222000000000", output);
			// The 64-bit big values are whole multiples of 1000, not int products that wrapped.
			Assert.All((long[])simulator.Devices[0].Parameters[667].Values[2], v => Assert.True(v >= 0 && v % 1000 == 0));
			Assert.Equal(new[] { 1f, 2f, 2.5f, 3f, 4f }, simulator.Devices[0].Parameters[9999].Values[1]);
			Assert.Contains("Download successful", output);
			Assert.Equal(new[] { 0.25f, 0.5f }, simulator.Devices[0].Parameters[3200].Values[0]);

			var error = Assert.Throws<LanreLioQuerySet.ServerException>(() => Run(port, q => new DebugSpecialCommands(q).SubLoop(), "2"));
			Assert.Equal(1, error.ServerErrorCode);
		}

		[Fact]
		public void MaintenanceCommands()
		{
			byte[] blob = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(path, blob);
			string hex = Path.GetTempFileName();
			File.WriteAllLines(hex, new[] { ":020000040800F2", ":10000000000102030405060708090A0B0C0D0E0F78", ":00000001FF" });
			try
			{
				string output = Run(port, q => new MaintenanceCommands(q).SubLoop(), "2", path, "1", hex);
				Assert.Contains("MeBlob successfully downloaded.", output);
				Assert.Equal(blob, simulator.Devices[0].Blob);
				Assert.Contains("New Firmware successfully installed.", output);
				Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)i), simulator.Devices[0].Flash.Take(16));
			}
			finally
			{
				File.Delete(hex);
			}
		}

		[Fact]
		public void GeneralApiCommands()
		{
			Run(port, q => new GeneralApiCommands(q).SubLoop(), "1", "2");
			float[] table4 = (float[])simulator.Devices[0].Parameters[4100].Values[3];
			Assert.Equal(60, table4.Length);
			// X, Y, A3, A2, A1 (slope to the next point), A0 of the first point
			Assert.Equal(new[] { 1, 4.1, 0, 0, 0.1, 4.1 }, table4.Take(6).Select(v => Math.Round(v, 5)));
		}
	}
}
