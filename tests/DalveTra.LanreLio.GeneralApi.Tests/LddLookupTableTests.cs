using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.LDD.LookupTable;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.GeneralApi.Tests
{
	/// <summary>
	/// The LDD-112x lookup table (013): CSV, table frame and ?TD download to the device stand-in.
	/// </summary>
	public class LddLookupTableTests : IDisposable
	{
		private readonly string path = Path.GetTempFileName();

		public void Dispose()
		{
			File.Delete(path);
		}

		[Fact]
		public void TablesAreParsedInvariantlyAndDownloadedInPages()
		{
			File.WriteAllLines(path, new[] { "Table Instance;2;1" }.Concat(Enumerable.Range(0, 100)
				.Select(i => $"r{i};{(i < 2 ? (1.5 + i).ToString(CultureInfo.InvariantCulture) : "")};{(i * 0.5).ToString(CultureInfo.InvariantCulture)}")));
			Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				new LutLDD112x(new LanreLioQuerySet(phy)).DownloadLookupTable(2, path);
				Assert.Equal(Enumerable.Range(0, 100).Select(i => i * 0.5f), simulator.Devices[1].LookupTables[1]);
				Assert.Equal(new[] { 1.5f, 2.5f }, simulator.Devices[1].LookupTables[2]);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
				simulator.Stop();
			}
		}

		[Fact]
		public void TableFrameHoldsTheCrcOfSizeReservedFieldAndRecords()
		{
			File.WriteAllLines(path, new[] { "Table Instance;1", "r0;0", "r1;0.5", "r2;1", "r3;1.5" });
			LutTable table = LutParseFile.ParseCSV(path, LutLimits.LUT130x_LIMITS).Single();
			byte[] frame = ((List<byte>)typeof(LutTable).GetMethod("ToFrameBytes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(table, null)).ToArray();
			Assert.Equal((0xB03E42D0, 28, 0, 1.5f), (BitConverter.ToUInt32(frame, 0), BitConverter.ToInt32(frame, 4), BitConverter.ToInt32(frame, 8), BitConverter.ToSingle(frame, 24)));
		}

		[Theory]
		[InlineData("The first header column", "Table Instanz;1\nr0;1")]
		[InlineData("Invalid instance 5", "Table Instance;5\nr0;1")]
		[InlineData("Duplicate instance", "Table Instance;1;1\nr0;1;2")]
		[InlineData("Missing column", "Table Instance;1;2\nr0;1")]
		[InlineData("Not enough records", "Table Instance;1\nr0;1\nr1;")]
		[InlineData("Unexpected data after end", "Table Instance;1\nr0;1\nr1;2\nr2;\nr3;3")]
		[InlineData("Too many records", "Table Instance;1\nr0;1\nr1;2\nr2;3\nr3;4")]
		[InlineData("Invalid record data", "Table Instance;1\nr0;1,5")]
		public void CsvErrorsAreRefused(string message, string csv)
		{
			File.WriteAllText(path, csv);
			Assert.StartsWith(message, Assert.Throws<LutException>(() => LutParseFile.ParseCSV(path, new LutLimits(1, 4, 2, 3))).Message);
		}
	}
}
