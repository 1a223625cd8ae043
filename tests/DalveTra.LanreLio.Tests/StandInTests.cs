using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.Tests
{
	/// <summary>
	/// The G1 commands over TCP and SCPI (014) over the FTDI stand-in, against an in-process device stand-in.
	/// </summary>
	public class StandInTests : IDisposable
	{
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly int port;

		public StandInTests()
		{
			port = simulator.Start(IPAddress.Loopback, 0);
		}

		public void Dispose()
		{
			simulator.Stop();
		}

		private LanreLioBasicCmd Connect(out LanreLioQuerySet querySet)
		{
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			phy.OpenClient("127.0.0.1", port);
			querySet = new LanreLioQuerySet(phy);
			return new LanreLioBasicCmd(querySet);
		}

		internal static byte ServerErrorCode(Action action)
		{
			return ((LanreLioQuerySet.ServerException)Assert.Throws<ComCommandException>(action).InnerException).ServerErrorCode;
		}

		[Fact]
		public void ValuesAndLimitsRoundTrip()
		{
			LanreLioBasicCmd cmd = Connect(out LanreLioQuerySet querySet);
			Assert.Equal("8065-TEC SW G01     ", cmd.GetIdentString());
			Assert.Equal("9023-LDD-113x G2    ", cmd.GetIdentString(2));
			cmd.SetFloatValue(null, 3000, 1, 31.5f);
			Assert.Equal(31.5f, cmd.GetFloatValue(1, 3000));
			cmd.SetDoubleValue(null, 555, 2, 2.25);
			Assert.Equal(2.25, cmd.GetDoubleValue(null, 555, 2));
			cmd.SetINT64Value(null, 666, 3, -5000000000);
			Assert.Equal(-5000000000, cmd.GetINT64Value(null, 666, 3));
			cmd.GetLimits(null, 3000, 1, out double min, out double max);
			Assert.Equal((-40.0, 150.0), (min, max));
			Assert.Equal(412, cmd.GetFirmwareVersionInfo().Version);

			Assert.Equal(3, ServerErrorCode(() => cmd.SetFloatValue(null, 3000, 1, 999f)));
			Assert.Equal(4, ServerErrorCode(() => cmd.SetINT32Value(null, 100, 1, 5)));
			Assert.Equal(5, ServerErrorCode(() => cmd.GetINT32Value(parameterId: 4242, Instance: 1)));

			querySet.GetStatistics(out string xml, out string hints);
			DataSet statistics = new DataSet();
			statistics.ReadXml(new StringReader(xml));
			Assert.Equal(4, statistics.Tables[0].Select("Command = '?VR'")[0]["Count"]);
		}

		[Fact]
		public void AddressSaveAndResetCommands()
		{
			LanreLioBasicCmd cmd = Connect(out _);
			cmd.SetDeviceAddress(255, 1137, 0, 7, 0);
			Assert.Equal("9023-LDD-113x G2    ", cmd.GetIdentString(7));
			Assert.Equal("8065-TEC SW G01     ", cmd.GetIdentString(1));

			cmd.SetINT32Value(1, 2010, 1, 1);
			cmd.TriggerParameterSaveToFlash(1);
			cmd.SetINT32Value(1, 52010, 1, 5);
			cmd.ResetDevice(1);
			Thread.Sleep(SimDevice.RestartTime + TimeSpan.FromMilliseconds(100));
			Assert.Equal((1, 0), (cmd.GetINT32Value(1, 2010), cmd.GetINT32Value(1, 52010)));
			cmd.ChangeComSpeed(255, 1000000);
			cmd.ChangeComSpeedSeSo(255, 1000000);
		}

		private ProcessStartInfo Scpi(string program, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true };
			foreach (string arg in args)
			{
				psi.ArgumentList.Add(arg);
			}
			psi.Environment["FTD2XX_ADAPTERS"] = $"SIM00001,TEC stand-in,127.0.0.1:{port}";
			return psi;
		}

		/// <summary>
		/// Feeds the lines to SCPI's standard input and returns its answers; a line is sent again
		/// while SCPI is still connecting.
		/// </summary>
		private string[] RunScpi(params string[] lines)
		{
			using Process scpi = Process.Start(Scpi("dotnet", Path.Combine(AppContext.BaseDirectory, "DalveTra.LanreLio.SCPI.dll")));
			string[] answers = new string[lines.Length];
			for (int i = 0; i < lines.Length; i++)
			{
				for (int tries = 0; tries < 100 && (answers[i] ?? ">>>ERROR: Interface not Ready!") == ">>>ERROR: Interface not Ready!"; tries++)
				{
					Thread.Sleep(tries == 0 ? 0 : 100);
					scpi.StandardInput.WriteLine(lines[i]);
					answers[i] = scpi.StandardOutput.ReadLine();
				}
			}
			scpi.StandardInput.Close();
			Assert.True(scpi.WaitForExit(10000));
			return answers;
		}

		[Theory]
		[InlineData("TEC0:Monitor:TempMeasurement:ObjectTemp:CH1?", "24.87")]
		[InlineData("TEC0:Monitor:TempMeasurement:SinkTemp:CH1?", "31.25")]
		[InlineData("TEC0:Monitor:DeviceStatus?", "Ready")]
		[InlineData("TEC0:Monitor:Unknown?", ">>>ERROR: Unknown SCPI command")]
		public void ScpiReadsTheDeviceValues(string command, string answer)
		{
			Assert.Equal(new[] { answer }, RunScpi(command));
		}

		[Fact]
		public void ScpiSetsAndReadsBackTheTargetTemperatureAndExits()
		{
			Assert.Equal(new[] { "OK", "31.5", "OK" }, RunScpi("TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1 31.5", "TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1?", ">>>EXIT"));
		}

		[Fact]
		public void ScpiRunsOneCommandFromItsArgumentsInATerminal()
		{
			// The one-shot form needs a cursor row other than 0: run it in a pseudo terminal
			// (script) and answer its cursor position query with row 5.
			string command = $"dotnet '{Path.Combine(AppContext.BaseDirectory, "DalveTra.LanreLio.SCPI.dll")}' TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1 22.25";
			using Process script = Process.Start(Scpi("script", "-qc", command, "/dev/null"));
			StringBuilder output = new StringBuilder();
			Task reader = Task.Run(() =>
			{
				for (int c; (c = script.StandardOutput.Read()) >= 0;)
				{
					output.Append((char)c);
					if (output.ToString().EndsWith("\u001b[6n"))
					{
						script.StandardInput.Write("\u001b[5;1R");
						script.StandardInput.Flush();
					}
				}
			});
			Assert.True(script.WaitForExit(20000));
			reader.Wait(5000);
			Assert.Contains("OK", output.ToString());
			Assert.Equal(22.25f, simulator.Devices[0].Parameters[3000].Values[0]);
		}
	}
}
