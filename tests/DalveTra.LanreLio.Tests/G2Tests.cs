/*
 * Exercises the G2 parameter commands and the HEX bootloader end to end. Each test instance starts
 * the simulator on a free loopback port and connects a TCP phy to it. It then layers a query set,
 * a G2 command object and a basic command object on that phy, and all tests use these shared
 * objects. A device-side refusal arrives as a ComCommandException wrapping a ServerException, and
 * ServerErrorCode unwraps it to the code. Dispose stops the simulator, so each test gets a fresh
 * device state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.Core.Bootloader;
using DalveTra.LanreLio.PhyWrapper;
using static DalveTra.LanreLio.Core.LanreLioG2Cmd;

namespace DalveTra.LanreLio.Tests
{
	/// <summary>
	/// The G2 commands and the HEX bootloader against an in-process device stand-in
	/// (TEC at address 1, LDD-113x at address 2).
	/// </summary>
	public partial class G2Tests : IDisposable
	{
		/// <summary>
		/// Device definitions are read from devices.txt beside the test assembly; ScpiTests loads
		/// the same file.
		/// </summary>
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly LanreLioQuerySet querySet;
		private readonly LanreLioG2Cmd g2;
		private readonly LanreLioBasicCmd basic;

		public G2Tests()
		{
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			// Port 0 lets the system choose a free port; Start returns the port actually bound,
			// and the client connects to it.
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			querySet = new LanreLioQuerySet(phy);
			g2 = new LanreLioG2Cmd(querySet);
			basic = new LanreLioBasicCmd(querySet);
		}

		public void Dispose()
		{
			simulator.Stop();
		}

		/// <summary>
		/// Expects a ComCommandException whose inner exception is a ServerException and returns its
		/// device error code. Any other inner exception type makes the cast throw
		/// InvalidCastException.
		/// </summary>
		private static byte ServerErrorCode(Action action)
		{
			return ((LanreLioQuerySet.ServerException)Assert.Throws<ComCommandException>(action).InnerException).ServerErrorCode;
		}

		[Fact]
		public void MetaDataTellsTypeFlagsLimitsAndSize()
		{
			ParMetaData target = g2.GetMetaData(1, 3000, 1);
			// Parameter 3000 on device 1 is one writable float with a single instance and element;
			// its limits and current value come back as objects.
			Assert.Equal((MeParType.Float, MeParFlags.WRITABLE, 1, 1), (target.Type, target.Flags, target.NrOfInst, target.MaxNrOfElements));
			Assert.Equal((-40f, 150f, 25f), ((float)target.Min, (float)target.Max, (float)target.Value));

			ParMetaData table = g2.GetMetaData(2, 22200, 1);
			// This table parameter reports a capacity of 16000 elements and a null Value.
			Assert.Equal((MeParType.Float32, 16000, (object)null), (table.Type, table.MaxNrOfElements, (object)table.Value));
			Assert.Equal(MeParType.C_STRING, g2.GetMetaData(2, 1120, 1).Type);
			// An unknown parameter id is answered with server error 5.
			Assert.Equal(5, ServerErrorCode(() => g2.GetMetaData(1, 4242, 1)));
		}

		[Fact]
		public void BulkReadFillsEveryElementAlsoBeyondOneFrame()
		{
			// 200 elements cycle through parameters 100, 101 and 102, and each carries its index i
			// as Parent. That is more elements than one request frame holds.
			List<BulkParElement> elements = Enumerable.Range(0, 200)
				.Select(i => new BulkParElement((ushort)(100 + i % 3), 1, MeParType.Int32, i)).ToList();
			g2.BulkParRead(1, elements);
			// Element i reads parameter 100 + i % 3, so i % 3 picks the expected value; e.g.
			// element 4 reads parameter 101 and must hold 2.
			Assert.All(elements, e => Assert.Equal(new[] { 1161, 2, 20815 }[(int)e.Parent % 3], (int)e.Value));
			querySet.GetStatistics(out string xml, out _);
			DataSet statistics = new DataSet();
			statistics.ReadXml(new StringReader(xml));
			// The statistics XML shows the 200 elements took exactly three ?VX exchanges.
			Assert.Equal(3, statistics.Tables[0].Select("Command = '?VX'")[0]["Count"]);
		}

		[Fact]
		public void TypedValuesRoundTripUnderEveryAliasAndWrongTypesAreRefused()
		{
			// Each value is written under one type alias and read back under another of the same
			// kind, at instances other than 1.
			g2.SetValue(1, 555, 2, MeParType.Par64Float, 5E+101);
			Assert.Equal(5E+101, g2.GetValue(1, 555, 2, MeParType.Double));
			g2.SetValue(1, 666, 3, MeParType.Par64Integer, -5);
			Assert.Equal(-5L, g2.GetValue(1, 666, 3, MeParType.Int64));
			g2.SetValue(1, 2010, 1, MeParType.Parameter_int32, 1);
			Assert.Equal(1, g2.GetValue(1, 2010, 1, MeParType.@int));
			// The basic command set reads the same int32 without a type argument.
			Assert.Equal(1, basic.GetINT32Value(1, 2010));

			// The TEC stream reads TEC values as type 0 and a type byte as MeParType + 1.
			Assert.NotEqual(0, (int)MeParType.None);
			// Parameter 3000 is a float, so writing it as Int32 or reading it as Double is refused
			// with server error 6.
			Assert.Equal(6, ServerErrorCode(() => g2.SetValue(1, 3000, 1, MeParType.Int32, 5)));
			Assert.Equal(6, ServerErrorCode(() => g2.GetValue(1, 3000, 1, MeParType.Double)));
		}

		[Fact]
		public void BigDataRoundTripsInPiecesWithProgress()
		{
			// 1000 floats need several transfer pieces, so progress is reported more than once in
			// each direction.
			float[] table = Enumerable.Range(0, 1000).Select(i => i * 0.001f).ToArray();
			List<double> written = new List<double>(), read = new List<double>();
			g2.SetBigData(2, 22200, 1, MeParType.Float32, table, written.Add);
			// The read uses the Parameter_float32 alias and passes the expected element count.
			float[] readBack = g2.GetBigData(2, 22200, 1, MeParType.Parameter_float32, read.Add, table.Length);
			Assert.Equal(table, readBack);
			Assert.True(written.Count > 1 && read.Count > 1);
			// Write progress never decreases, and both directions finish at exactly 100.
			Assert.Equal(written.OrderBy(p => p), written);
			Assert.Equal(100, written[^1]);
			Assert.Equal(100, read[^1]);

			// Strings take the same big-data path, with a null progress callback.
			g2.SetBigData(1, 6024, 3, MeParType.Parameter_String, "Ctr = 7", null);
			Assert.Equal("Ctr = 7", g2.GetBigData(1, 6024, 3, MeParType.C_STRING));
			double[] doubles = { 0.5, 5E+101, -3 };
			g2.SetBigData(1, 556, 2, MeParType.Par64Float, doubles);
			Assert.Equal(doubles, (double[])g2.GetBigData(1, 556, 2, MeParType.Par64Float));

			// SplineCom: None takes the type from the value and, reading, from the device.
			float[] spline = { 1, 2, 0, 0, 0.5f, 2, 2, 2.5f, 0, 0, 0.5f, 2.5f };
			g2.SetBigData(1, 4100, 4, MeParType.None, spline, null);
			Assert.Equal(spline, g2.GetBigData(1, 4100, 4, MeParType.None, null, 0));

			// Writing the unknown parameter 9999 fails with server error 3.
			Assert.Equal(3, ServerErrorCode(() => g2.SetBigData(1, 9999, 2, MeParType.Float, new float[6])));
		}

		/// <summary>
		/// An Intel-HEX record with its checksum.
		/// </summary>
		private static string HexRecord(int address, byte type, params byte[] data)
		{
			// The record is length, address high byte, address low byte and type, then the data.
			// E.g. address 0x0100, type 0, data 1,2,3 gives 03 01 00 00 01 02 03.
			byte[] record = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, type }.Concat(data).ToArray();
			// The checksum is the negated byte sum truncated to one byte: for the example the sum
			// is 10, so the checksum is 0xF6.
			return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => (int)b)).ToString("X2");
		}

		private string HexFile(params string[] records)
		{
			// A GUID in the name keeps files from different tests apart; the caller deletes the
			// file.
			string path = Path.Combine(Path.GetTempPath(), $"g2test-{Guid.NewGuid()}.hex");
			File.WriteAllLines(path, records);
			return path;
		}

		[Fact]
		public void HexFileWithABadChecksumIsRefusedBeforeTheDeviceIsTouched()
		{
			string good = HexRecord(0x0100, 0x00, 1, 2, 3);
			// The file holds an extended linear address record (type 04), a data record whose
			// checksum digits are replaced by 00 (the correct value is F6), and an end-of-file
			// record.
			string path = HexFile(HexRecord(0, 0x04, 0x08, 0x00), good[..^2] + "00", HexRecord(0, 0x01));
			Assert.Throws<FormatException>(() => new HexBootloader(querySet).DownloadFirmwareFile(1, path, null));
			File.Delete(path);
			// Every flash byte of the first simulated device is still zero, so nothing was
			// programmed.
			Assert.All(simulator.Devices[0].Flash, b => Assert.Equal(0, b));
		}
	}
}
