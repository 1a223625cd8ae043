/*
 * Connects a query set over TCP to a simulator that each test instance starts, marks it ready, and
 * runs the TEC library's lookup-table parser, live stream and hardware-info reader against device
 * address 1. Each instance owns its simulator and temp file, which Dispose stops and deletes.
 * SetVersionIsOK gates the work: the stream test sets it before its first command, and the
 * hardware-info test shows that nothing is read until it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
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
	/// The TEC library's jobs (live stream, hardware info) against an in-process device stand-in
	/// (TEC at address 1), and the rules they rest on; the test tool's MenuTests download the lookup table.
	/// </summary>
	public class TecTests : IDisposable
	{
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly LanreLioQuerySet querySet;
		private readonly string path = Path.GetTempFileName();

		public TecTests()
		{
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			// Start on port 0 returns the bound port, which the client uses directly.
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			querySet = new LanreLioQuerySet(phy);
			querySet.SetIsReady(true);
		}

		public void Dispose()
		{
			simulator.Stop();
			File.Delete(path);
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
			// The simulator's table stays empty, so the parse must fail before any data is sent.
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
			// The 7 passed first shows up in the ID column of each CSV line. The token times out
			// after 5 seconds and bounds the wait.
			handler.ConfigureCaptureWait(7, new List<CRTVStreamCaptureItem>
			{
				new CRTVStreamCaptureItem { MeParId = 1000, Inst = 1, Description = "Object Temperature" },
				new CRTVStreamCaptureItem { MeParId = 2010, Inst = 1, InhibitTime = TimeSpan.FromMilliseconds(100) },
				new CRTVStreamCaptureItem { MeParId = 3000, Inst = 1 },
			}, new CancellationTokenSource(5000).Token);
			CRTVStreamCSV csv = new CRTVStreamCSV(handler) { CsvPath = path };
			csv.StartRecording();
			Thread.Sleep(1500);
			// Stopping is asynchronous, so the loop polls Status up to 50 × 100 ms for Idle before
			// the file is read.
			csv.StopRecording();
			for (int i = 0; i < 50 && csv.Status != CRTVStreamCSV.CRTVStreamCsvStatus.Idle; i++)
			{
				Thread.Sleep(100);
			}
			List<CRTVStreamSample> samples = handler.GetSamplesSince(DateTime.Now.AddMinutes(-1), true);
			master.CancelAllThreads();
			master.WaitTillAllThreadsAreTerminated(3000);

			string[] lines = File.ReadAllLines(path);
			// The header has fixed leading columns, then one "id.inst: description" column per
			// capture item, in the configured order.
			Assert.StartsWith("Time;Milliseconds;OLE Automation Date;ID;1000.1: Object Temperature;2010.1: ;3000.1: ;;", lines[0]);
			Assert.EndsWith(";7;24.87;0;17;", lines[1]);
			Assert.True(lines.Length > 50, $"{lines.Length} lines");
			// The 2010 column, the only item with an InhibitTime, may be empty on later lines. The
			// next assertion requires it to be empty on at least one.
			Assert.All(lines.Skip(2), line => Assert.Matches(@"^[^;]+;\d+;[\d.]+;7;24\.87;(0)?;17;$", line));
			Assert.Contains(lines.Skip(2), line => line.EndsWith(";;17;"));
			Assert.True(samples[0].IsSync);
			// Only the first sample carries the sync flag.
			Assert.DoesNotContain(samples.Skip(1), s => s.IsSync);
			Assert.Equal(17f, samples[^1].Items[2]);
			// The timestamp (16 bits in 10 us) wraps every 655 ms: the samples' times still rise.
			Assert.All(samples.Zip(samples.Skip(1)), pair => Assert.True(pair.Second.Time > pair.First.Time));
		}

		[Fact]
		public void RecordingIntoAMissingFolderEndsAndCanStartAgain()
		{
			using ThreadMaster master = new ThreadMaster("TEC stream test");
			CRTVStreamHandler handler = new CRTVStreamHandler { QuerySet = querySet, DeviceAddress = 1 };
			handler.Initialize();
			// The folder does not exist, so recording cannot write. Status must still return to
			// Idle within 5 seconds, and the same CSV object then records again to a valid path.
			CRTVStreamCSV csv = new CRTVStreamCSV(handler) { CsvPath = Path.Combine(path + ".missing", "stream.csv") };
			csv.StartRecording();
			Assert.True(SpinWait.SpinUntil(() => csv.Status == CRTVStreamCSV.CRTVStreamCsvStatus.Idle, 5000), $"{csv.Status}");

			csv.CsvPath = path;
			csv.StartRecording();
			// Even a start directly followed by a stop must leave a file that begins with the
			// header.
			csv.StopRecording();
			Assert.True(SpinWait.SpinUntil(() => csv.Status == CRTVStreamCSV.CRTVStreamCsvStatus.Idle, 5000), $"{csv.Status}");
			master.CancelAllThreads();
			Assert.StartsWith("Time;Milliseconds;OLE Automation Date;ID;", File.ReadAllText(path));
		}

		[Fact]
		public void HwInfoReadsTheDeviceOnceTheVersionIsConfirmed()
		{
			HwInfo info = new HwInfo { QuerySet = querySet, DeviceAddress = 1 };
			ManualResetEventSlim changed = new ManualResetEventSlim();
			info.HwInfoChanged += i => changed.Set();
			info.Initialize();
			// Before SetVersionIsOK, no HwInfoChanged may fire within 200 ms.
			Assert.False(changed.Wait(200));
			querySet.SetVersionIsOK(true);
			Assert.True(changed.Wait(5000));
			// Comparing tuples checks all the fields the simulator reports for the device at once.
			Assert.Equal((HwInfoDeviceTypes.Tec1161, 20815, 2, true, 10), (info.DeviceType, info.SerialNumber, info.DeviceHardwareVersion, info.IsDoubleBipolar, info.GpioNrOf));
			Assert.Equal((2, 4, HwInfoAdcTypes.ADS1220, 3.0f), (info.HrLrMeas.HrNrOf, info.HrLrMeas.LrNrOf, info.HrLrMeas.HrAdcType, info.HrLrMeas.LrVps));
		}
	}
}
