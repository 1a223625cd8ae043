using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using DalveTra.Core.ObjectHelper;
using DalveTra.Core.Threading;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.LanreLio.TEC.CRTVStream;
using DalveTra.LanreLio.TEC.HwInfoProvider;
using DalveTra.LanreLio.TEC.LookupTable;

namespace DalveTra.LanreLio.TEC.Tests
{
	/// <summary>
	/// The TEC library's jobs (lookup table, live stream, hardware info) against an in-process
	/// device stand-in (TEC at address 1), and the rules they rest on.
	/// </summary>
	public class TecTests : IDisposable
	{
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly LanreLioQuerySet querySet;
		private readonly string path = Path.GetTempFileName();

		public TecTests()
		{
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			querySet = new LanreLioQuerySet(phy);
			querySet.SetIsReady(true);
		}

		public void Dispose()
		{
			simulator.Stop();
			File.Delete(path);
		}

		[Fact]
		public void LookupTableIsParsedInvariantlyDownloadedInPagesWithItsCrcAnalysedAndRun()
		{
			CultureInfo culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				File.WriteAllLines(path, new[] { "Instruction;Field 1;Field 2", "TABLE_INFO;START;1", "SIN_RAMP_TO;FROM_ACT;25.5", "WAIT;TIME;500", "SET_INT;2010;1", "TABLE_INFO;END;1", "EOF;;" }
					.Concat(Enumerable.Repeat("TILL_TEMP_STABLE;;", 30)));
				LutG1Cmd lut = new LutG1Cmd(querySet);
				List<double> progress = new List<double>();
				lut.DownloadLookupTable(1, path, (percent, status) => progress.Add(percent));

				Assert.Equal(new double[] { -1, 49, 98, 99 }, progress);
				byte[] table = simulator.Devices[0].LutG1Table.ToArray();
				Assert.Equal(512, table.Length);
				Assert.Equal(new byte[] { 7, 0xDA, 0x07, 0, 1, 0, 0, 0 }, table[24..32]);
				Assert.Equal(25.5f, BitConverter.ToSingle(table, 12));
				// CRC-32 of the records before EOF, fed as words (instruction | field 1 << 8, field 2).
				Assert.Equal(0xFE54491F, BitConverter.ToUInt32(table, 44));
				Assert.Equal(LutG1Status.Ready, lut.GetStatus(1, 1));
				lut.StartLookupTable(1, 1);
				Assert.Equal(LutG1Status.Executing, lut.GetStatus(1, 1));
				lut.StopLookupTable(1, 1);
				Assert.Equal(LutG1Status.Ready, lut.GetStatus(1, 1));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Theory]
		[InlineData("Instruction;Field1;Field2", "TABLE_INFO;START;1", "The Title")]
		[InlineData("Instruction;Field 1;Field 2", "JUMP;START;1", "Error on line 1")]
		[InlineData("Instruction;Field 1;Field 2", "TABLE_INFO;MIDDLE;1", "Error on line 1")]
		[InlineData("Instruction;Field 1;Field 2", "WAIT;TIME", "Error on line 1")]
		[InlineData("Instruction;Field 1;Field 2", "SIN_RAMP_TO;FROM_ACT;25,5", "Error on line 1")]
		public void LookupTableCsvErrorsStopTheDownloadBeforeAnythingIsSent(string header, string line, string message)
		{
			File.WriteAllLines(path, new[] { header, line });
			LutG1Exception e = Assert.Throws<LutG1Exception>(() => new LutG1Cmd(querySet).DownloadLookupTable(1, path));
			Assert.StartsWith(message, e.Message);
			Assert.Empty(simulator.Devices[0].LutG1Table);
		}

		[Fact]
		public void StreamRecordsTheConfiguredValuesToCsvFromTheSyncOn()
		{
			using ThreadMaster master = new ThreadMaster("TEC stream test");
			querySet.SetVersionIsOK(true);
			// 17 = 0x41880000: the value carries a 0x88, which the stream doubles.
			new LanreLioBasicCmd(querySet).SetFloatValue(1, 3000, 1, 17f);
			CRTVStreamHandler handler = new CRTVStreamHandler { QuerySet = querySet, DeviceAddress = 1 };
			handler.Initialize();
			handler.ConfigureCaptureWait(7, new List<CRTVStreamCaptureItem>
			{
				new CRTVStreamCaptureItem { MeParId = 1000, Inst = 1, Description = "Object Temperature" },
				new CRTVStreamCaptureItem { MeParId = 2010, Inst = 1, InhibitTime = TimeSpan.FromMilliseconds(100) },
				new CRTVStreamCaptureItem { MeParId = 3000, Inst = 1 },
			}, new CancellationTokenSource(5000).Token);
			CRTVStreamCSV csv = new CRTVStreamCSV(handler) { CsvPath = path };
			csv.StartRecording();
			Thread.Sleep(1500);
			csv.StopRecording();
			for (int i = 0; i < 50 && csv.Status != CRTVStreamCSV.CRTVStreamCsvStatus.Idle; i++)
			{
				Thread.Sleep(100);
			}
			List<CRTVStreamSample> samples = handler.GetSamplesSince(DateTime.Now.AddMinutes(-1), true);
			master.CancelAllThreads();
			master.WaitTillAllThreadsAreTerminated(3000);

			string[] lines = File.ReadAllLines(path);
			Assert.StartsWith("Time;Milliseconds;OLE Automation Date;ID;1000.1: Object Temperature;2010.1: ;3000.1: ;;", lines[0]);
			Assert.EndsWith(";7;24.87;0;17;", lines[1]);
			Assert.True(lines.Length > 50, $"{lines.Length} lines");
			Assert.All(lines.Skip(2), line => Assert.Matches(@"^[^;]+;\d+;[\d.]+;7;24\.87;(0)?;17;$", line));
			Assert.Contains(lines.Skip(2), line => line.EndsWith(";;17;"));
			Assert.True(samples[0].IsSync);
			Assert.DoesNotContain(samples.Skip(1), s => s.IsSync);
			Assert.Equal(17f, samples[^1].Items[2]);
		}

		[Fact]
		public void StreamPackagesAreUnescapedAndTimedAcrossTheTimestampWrap()
		{
			CRTVStreamData data = new CRTVStreamData();
			typeof(CRTVStreamData).GetField("circularBuffer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(data, new CircularBuffer<byte>(2048));
			List<CRTVStreamSample> samples = new List<CRTVStreamSample>();
			data.NewSampleCallback += samples.Add;
			List<byte> bytes = new List<byte>
			{
				0x13, // no package yet
				0x88, 0x01, 0x34, 0x12, 0xF0, 0xFF, 0x00, 0x00, 0x00, 0x88, 0x88, 0x41, 0x88, 0x10,  // sync: id 0x1234, 17f
				0x88, 0x00, 0x10, 0x00, 0x81, 0x02, 0x07, 0x00, 0x00, 0x00, 0x88, 0x10,              // int 7 as item 1
				0x88, 0x00, 0x20, 0x00, 0x88, 0x10,                                                  // time only
				0x88, 0x00, 0x30, 0x00,                                                              // not complete
			};
			typeof(CRTVStreamData).GetMethod("ProcessNewBytes", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(data, new object[] { bytes });

			Assert.Equal(2, samples.Count);
			Assert.Equal((true, (ushort)0x1234, 17f), (samples[0].IsSync, samples[0].CaptureConfigId, samples[0].Items[0]));
			Assert.Equal((false, (ushort)0x1234, 7), (samples[1].IsSync, samples[1].CaptureConfigId, samples[1].Items[1]));
			Assert.Equal(320, (samples[1].Time - samples[0].Time).TotalMicroseconds, 3);
		}

		[Fact]
		public void HwInfoReadsTheDeviceOnceTheVersionIsConfirmed()
		{
			HwInfo info = new HwInfo { QuerySet = querySet, DeviceAddress = 1 };
			ManualResetEventSlim changed = new ManualResetEventSlim();
			info.HwInfoChanged += i => changed.Set();
			info.Initialize();
			Assert.False(changed.Wait(200));
			querySet.SetVersionIsOK(true);
			Assert.True(changed.Wait(5000));
			Assert.Equal((HwInfoDeviceTypes.Tec1161, 20815, 2, true, 10), (info.DeviceType, info.SerialNumber, info.DeviceHardwareVersion, info.IsDoubleBipolar, info.GpioNrOf));
			Assert.Equal((2, 4, HwInfoAdcTypes.ADS1220, 3.0f), (info.HrLrMeas.HrNrOf, info.HrLrMeas.LrNrOf, info.HrLrMeas.HrAdcType, info.HrLrMeas.LrVps));
		}
	}
}
