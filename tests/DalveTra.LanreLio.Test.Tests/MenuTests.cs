/*
 * Drives each interactive submenu of the test tool by feeding Console input a scripted list of
 * answers and capturing Console output. It checks both the printed text and the simulator's device
 * state afterwards. One simulator backs two servers: port offers all devices, and lddPort offers
 * only the device at address 2, which the first G2 run uses. Each test owns its simulator and temp
 * file, which Dispose stops and deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.GeneralApi.SplineConversion;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.LanreLio.TEC.LookupTable;

namespace DalveTra.LanreLio.Test.Tests
{
	/// <summary>
	/// The test tool's menus, each on its console input as the program joins them, against an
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
			// Both servers share one simulator, so changes made through either are seen in
			// simulator.Devices.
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
			// Invariant culture makes numbers print with a decimal point, which assertions such as
			// "Read Value: 2.25" rely on.
			CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
			// The lines are joined with newlines, and "0" is appended with a final newline, so
			// each ReadLine of the menu gets exactly one answer.
			Console.SetIn(new StringReader(string.Join("\n", lines.Append("0")) + "\n"));
			Console.SetOut(output);
			try
			{
				menu(querySet);
			}
			finally
			{
				// Console.Out is restored even if the menu throws, so exceptions reach
				// Assert.Throws in the calling test with normal output in place.
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		[Fact]
		public void G1SimpleCommands()
		{
			int version = 0;
			string output = Run(port, q =>
			{
				// The query set exists only inside Run, so the firmware version is read in the
				// lambda before the menu loop.
				version = new LanreLioBasicCmd(q).GetFirmwareVersionInfo().Version;
				new G1SimpleBasicCommands(q).SubLoop();
			}, "9", "1", "2", "100", "1", "1", "3", "3000", "1", "2", "31", "2", "3000", "1", "2", "3", "555", "2", "3", "2.25", "2", "555", "2", "3",
				"3", "666", "3", "4", "-5000000000", "2", "666", "3", "4", "5", "3000", "1", "6", "1161", "20815", "5", "7", "3", "52010", "1", "1", "5", "4");
			Assert.Contains("Your value is out of range!", output);
			Assert.Contains("IF String: 8065-TEC SW G01", output);
			Assert.Contains("Read Value: 1161", output);
			Assert.Contains("Value set", output);
			Assert.Contains("Read Value: 31", output);
			Assert.Contains("Read Value: 2.25", output);
			Assert.Contains("Read Value: -5000000000", output);
			Assert.Equal(412, version);
			Assert.Contains("Min: -40; Max: 150", output);
			Assert.Contains("Address set:5", output);
			Assert.Contains("Parameter Save to Flash triggered", output);
			Assert.Equal(5, simulator.Devices[0].Address);
			// A restart time in the future shows that the device was reset.
			Assert.True(simulator.Devices[0].RestartingUntil > DateTime.UtcNow);
			// The reset brings back what SP saved: 3000 written before it, not 52010 written after.
			Assert.Equal((31f, 0), ((float)simulator.Devices[0].Parameters[3000].Values[0], (int)simulator.Devices[0].Parameters[52010].Values[0]));
		}

		[Fact]
		public void G2Commands()
		{
			// The second run uses the main port, where "Hello" is written and then read back.
			string output = Run(lddPort, q => new G2Commands(q).SubLoop(), "1", "2", "3", "23500", "1", "4");
			Assert.Contains("Device Type: 1137", output);
			Assert.Contains("Serial Number: 30417", output);
			Assert.Contains("No errors", output);
			Assert.Contains("Flags: WRITABLE, VOLATIL", output);
			Assert.Contains("Actual Value: 1", output);
			Assert.Contains("A few Current values:\n0.000000;0.001000;", output.Replace("\r", ""));

			output = Run(port, q => new G2Commands(q).SubLoop(), "3", "6024", "2", "5", "6024", "2", "Hello", "6", "6024", "2");
			Assert.Matches(@"Type: (String|STRING|string|C_STRING|Parameter_String)\r?\n", output);
			Assert.Contains("Value set: Hello", output);
			Assert.Contains("Read Value: Hello", output);
		}

		[Fact]
		public void TecLookupTableCommands()
		{
			File.WriteAllLines(path, new[] { "Instruction;Field 1;Field 2", "TABLE_INFO;START;1", "SIN_RAMP_TO;FROM_ACT;25.5", "WAIT;TIME;500", "SET_INT;2010;1", "TABLE_INFO;END;1", "EOF;;" }
				.Concat(Enumerable.Repeat("TILL_TEMP_STABLE;;", 30)));
			// The CSV's numbers take a decimal point in any culture.
			string output = Run(port, q => { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); new LutG1Commands(q).SubLoop(); }, "1", path, "2", "1");
			Assert.Contains("Status: Download successful.", output);
			// The progress values must appear exactly in this order.
			Assert.Equal(new[] { "-1", "49", "98", "99", "100" }, Regex.Matches(output, @"Progress: (-?\d+)%").Select(m => m.Groups[1].Value));
			byte[] table = simulator.Devices[0].LutG1Table.ToArray();
			Assert.Equal(512, table.Length);
			Assert.Equal(new byte[] { 7, 0xDA, 0x07, 0, 1, 0, 0, 0 }, table[24..32]);
			// Offsets into the 512-byte table the device received, checked against the written
			// records.
			Assert.Equal(25.5f, BitConverter.ToSingle(table, 12));
			// CRC-32 of the records before EOF, fed as words (instruction | field 1 << 8, field 2).
			Assert.Equal(0xFE54491F, BitConverter.ToUInt32(table, 44));
			// The value of 52002 after the download (4), after menu choice 3 (3) and after a
			// failed download (1) is compared directly.
			Assert.Equal(4, simulator.Devices[0].Parameters[52002].Values[0]);
			Run(port, q => new LutG1Commands(q).SubLoop(), "3", "1");
			Assert.Equal(3, simulator.Devices[0].Parameters[52002].Values[0]);

			// Without its EOF record the device finds the table not valid, and the download fails.
			File.WriteAllLines(path, new[] { "Instruction;Field 1;Field 2", "TABLE_INFO;START;1", "WAIT;TIME;500", "TABLE_INFO;END;1" });
			// The download's exception escapes Run, and Console.Out is still restored by its
			// finally block.
			Assert.Throws<LutG1Exception>(() => Run(port, q => new LutG1Commands(q).SubLoop(), "1", path));
			Assert.Equal(1, simulator.Devices[0].Parameters[52002].Values[0]);
		}

		[Fact]
		public void Ldd112xLookupTableCommands()
		{
			// The header's order "2;1" maps the first data column to instance 2 and the second to
			// instance 1. Only r0 and r1 fill instance 2 (1.5, 2.5), while instance 1 gets i × 0.5
			// for 100 rows. Invariant ToString keeps decimal points in the file.
			File.WriteAllLines(path, new[] { "Table Instance;2;1" }.Concat(Enumerable.Range(0, 100)
				.Select(i => $"r{i};{(i < 2 ? (1.5 + i).ToString(CultureInfo.InvariantCulture) : "")};{(i * 0.5).ToString(CultureInfo.InvariantCulture)}")));
			// The CSV's numbers take a decimal point in any culture; the 100 records take several pages.
			Assert.Contains("Processing the lookup table file...", Run(port, q => { CultureInfo.CurrentCulture = new CultureInfo("de-DE"); new LutLDD112xCommands(q).SubLoop(); }, "1", path));
			Assert.Equal(Enumerable.Range(0, 100).Select(i => i * 0.5f), simulator.Devices[0].LookupTables[1]);
			Assert.Equal(new[] { 1.5f, 2.5f }, simulator.Devices[0].LookupTables[2]);
		}

		[Fact]
		public void DebugSpecialCommands()
		{
			File.WriteAllLines(path, new[] { "Table Instance;1", "r0;0.25", "r1;0.5" });
			// The file path is answered after the last menu choice, which asks for it.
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
			// Here the server error arrives as a bare ServerException with code 1, not wrapped in
			// a ComCommandException.
			Assert.Equal(1, error.ServerErrorCode);
		}

		[Fact]
		public void MaintenanceCommands()
		{
			// i * 7 is cast to byte, so the pattern wraps: i = 37 gives 259, stored as 3.
			byte[] blob = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
			File.WriteAllBytes(path, blob);
			string hex = Path.GetTempFileName();
			// Bytes 1..48 at 0x08000100 in two records, 0xAA at 0x08002000.
			File.WriteAllLines(hex, new[] { ":020000040800F2", ":200100000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F20CF",
				":100120002122232425262728292A2B2C2D2E2F3047", ":01200000AA35", ":00000001FF" });
			try
			{
				string output = Run(port, q => new MaintenanceCommands(q).SubLoop(), "2", path, "1", hex);
				Assert.Contains("MeBlob successfully downloaded.", output);
				Assert.Equal(blob, simulator.Devices[0].Blob);
				Assert.Equal("FPGA BITSTREAM  ", simulator.Devices[0].BlobHeader);
				Assert.Contains("Progress: 100%, Status: Done", output);
				Assert.Contains("New Firmware successfully installed.", output);
				byte[] flash = simulator.Devices[0].Flash;
				// Flash indices are addresses relative to 0x08000000, so record data at 0x08000100
				// lands at flash[0x100].
				Assert.Equal(Enumerable.Range(1, 48).Select(i => (byte)i), flash[0x100..0x130]);
				// flash[0], which no record covers, reads 0xFF.
				Assert.Equal((0xAA, 0xFF), (flash[0x2000], flash[0]));
				Assert.True(simulator.Devices[0].RestartingUntil > DateTime.UtcNow);
				Assert.Equal(new[] { "Reading File...", "Clearing Memory...", "Writing...", "Writing...", "Verifying...", "Firmware written, device restarts" },
					Regex.Matches(output[output.IndexOf("MeBlob successfully downloaded.")..], @"Status: (.*?)(?=Progress: |\r?\n)").Select(m => m.Groups[1].Value));
			}
			finally
			{
				File.Delete(hex);
			}
		}

		[Fact]
		public void GeneralApiCommands()
		{
			List<SplineSet> empty = null, uploaded = null;
			Run(port, q =>
			{
				// Before the menu runs, uploading instance 1 yields an empty list.
				empty = new SplineCom(q).Upload(null, 4100, 1);
				new GeneralApiCommands(q).SubLoop();
				uploaded = new SplineCom(q).Upload(null, 4100, 4);
			}, "1", "2");
			// Values is indexed from zero by instance, so Values[3] is instance 4, the one
			// uploaded afterwards. 60 floats make 10 points of six values each.
			float[] table4 = (float[])simulator.Devices[0].Parameters[4100].Values[3];
			Assert.Equal(60, table4.Length);
			// X, Y, A3, A2, A1 (slope to the next point), A0 of the first point
			Assert.Equal(new[] { 1, 4.1, 0, 0, 0.1, 4.1 }, table4.Take(6).Select(v => Math.Round(v, 5)));
			Assert.Empty(empty);
			// Flattening the uploaded sets in the stored field order must rebuild the device table
			// exactly.
			Assert.Equal(table4, uploaded.SelectMany(s => new[] { s.X, s.Y, s.A3, s.A2, s.A1, s.A0 }).Select(v => (float)v));

			// A table that is no whole number of points is refused.
			simulator.Devices[0].Parameters[4100].Values[2] = new float[7];
			Assert.Throws<FormatException>(() => Run(port, q => new GeneralApiCommands(q).SubLoop(), "2"));

			// A list of 400000 points (9.6 MB of floats) reaches the device, which refuses more than
			// its 120 values.
			List<SplineSet> longList = Enumerable.Repeat(new SplineSet(1, 1), 400000).ToList();
			Assert.Throws<ComCommandException>(() => Run(port, q => new SplineCom(q).Download(null, 4100, 1, longList)));
		}
	}
}
