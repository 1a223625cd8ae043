/*
 * Runs the SCPI console program as a child process against the simulator, which each test instance
 * starts on a loopback port. An environment variable lists one adapter entry that ends in the
 * simulator's address and port. RunScpi drives the interactive mode line by line and compares the
 * printed answers. The last two tests pass one command as arguments: first with output redirected,
 * then inside a pseudo terminal started by script. After those two, the written value is read
 * straight from the simulated device.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalveTra.DeviceSimulator;

namespace DalveTra.LanreLio.Tests
{
	/// <summary>
	/// SCPI over the FTDI stand-in, against an in-process device stand-in.
	/// </summary>
	public class ScpiTests : IDisposable
	{
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly int port;

		public ScpiTests()
		{
			port = simulator.Start(IPAddress.Loopback, 0);
		}

		public void Dispose()
		{
			simulator.Stop();
		}

		private ProcessStartInfo Scpi(string program, params string[] args)
		{
			// Both streams are redirected so the test can type commands and read answers.
			ProcessStartInfo psi = new ProcessStartInfo(program) { RedirectStandardInput = true, RedirectStandardOutput = true };
			foreach (string arg in args)
			{
				psi.ArgumentList.Add(arg);
			}
			// The single comma-separated adapter entry ends in the simulator's loopback address
			// and port.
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
				// Each line gets up to 100 tries, repeated while no answer has arrived or the
				// answer is the not-ready error. With a 100 ms pause before each retry, this
				// allows about ten seconds for connecting.
				for (int tries = 0; tries < 100 && (answers[i] ?? ">>>ERROR: Interface not Ready!") == ">>>ERROR: Interface not Ready!"; tries++)
				{
					Thread.Sleep(tries == 0 ? 0 : 100);
					scpi.StandardInput.WriteLine(lines[i]);
					answers[i] = scpi.StandardOutput.ReadLine();
				}
			}
			// Closing standard input lets the program end, and it must exit within ten seconds.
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
			// >>>EXIT is acknowledged with OK before the program quits.
			Assert.Equal(new[] { "OK", "31.5", "OK" }, RunScpi("TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1 31.5", "TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1?", ">>>EXIT"));
		}

		[Fact]
		public void ScpiRunsOneCommandFromItsArgumentsWithItsOutputRedirected()
		{
			// Redirected, the console's cursor stands on the top row; the arguments still make the command.
			using Process scpi = Process.Start(Scpi("dotnet", Path.Combine(AppContext.BaseDirectory, "DalveTra.LanreLio.SCPI.dll"), "TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1", "22.25"));
			// No input is needed, because the command comes from the arguments.
			scpi.StandardInput.Close();
			Assert.Equal("OK", scpi.StandardOutput.ReadToEnd().Trim());
			Assert.True(scpi.WaitForExit(10000));
			// Parameter 3000 of the first simulated device now holds the value written.
			Assert.Equal(22.25f, simulator.Devices[0].Parameters[3000].Values[0]);
		}

		[Fact]
		public void ScpiRunsOneCommandFromItsArgumentsInATerminal()
		{
			// In a pseudo terminal (script) as well, whose cursor position query, where asked, is
			// answered with row 5.
			string command = $"dotnet '{Path.Combine(AppContext.BaseDirectory, "DalveTra.LanreLio.SCPI.dll")}' TEC0:TempControl:NominalTemp:TargetObjectTemp:CH1 22.25";
			using Process script = Process.Start(Scpi("script", "-qc", command, "/dev/null"));
			StringBuilder output = new StringBuilder();
			// Output is read one character at a time in the background. This lets the cursor
			// position request ESC[6n be answered as soon as it arrives, even though no line
			// ending follows it.
			Task reader = Task.Run(() =>
			{
				for (int c; (c = script.StandardOutput.Read()) >= 0;)
				{
					output.Append((char)c);
					if (output.ToString().EndsWith("\u001b[6n"))
					{
						// ESC[5;1R reports the cursor at row 5, column 1.
						script.StandardInput.Write("\u001b[5;1R");
						script.StandardInput.Flush();
					}
				}
			});
			Assert.True(script.WaitForExit(20000));
			// The reader is given five more seconds to drain what script printed before exiting.
			reader.Wait(5000);
			Assert.Contains("OK", output.ToString());
			Assert.Equal(22.25f, simulator.Devices[0].Parameters[3000].Values[0]);
		}
	}
}
