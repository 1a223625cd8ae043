/*
 * Turns the parsed start-up arguments into a running device server: it opens one downstream
 * interface (an FTDI device, a COM port or a TCP client), applies speed-change options, scans for
 * devices and configures the TCP server before the ObserveHandler is initialized. Execute sets the
 * order of these steps. Each Connect method opens its interface once and registers
 * OnInterfaceConnect and OnInterfaceFailed handlers that later reopen or close that same object.
 * All options come from StartupHelper.StartupArgumentHandler.Arguments, where each entry pairs an
 * argument name such as ClientTCP with one key/value parameter such as Host. The Read helpers
 * write through ref, so a missing key keeps the field's current value.
 */
using DalveTra.Core;
using StartupHelper = DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.DeviceServer.Observer;
using DalveTra.LanreLio.DeviceServer.Scanner;
using DalveTra.LanreLio.DeviceServer.TcpService;
using DalveTra.LanreLio.PhyWrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveTra.LanreLio.DeviceServer;

public static class StartupParameterControlled
{
	/// <summary>
	/// Only one client kind is used, checked in the order ClientFTDI, ClientCOM, ClientTCP. If FTDI
	/// parameters are present, any COM or TCP parameters are ignored without error. With none of
	/// the three, it throws before anything is opened.
	/// </summary>
	public static void Execute(ThreadMaster threadMaster)
	{
		var observeHandler = new ObserveHandler();

		List<(string Argument, KeyValuePair<string, string> Param)>? clientFTDI = StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "ClientFTDI").ToList();
		if (clientFTDI.Count > 0)
		{
			ConnectToFtdi(clientFTDI, observeHandler);
		}
		else
		{
			List<(string Argument, KeyValuePair<string, string> Param)>? clientCOM = StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "ClientCOM").ToList();
			if (clientCOM.Count > 0)
			{
				ConnectToCom(clientCOM, observeHandler);
			}
			else
			{
				List<(string Argument, KeyValuePair<string, string> Param)>? clientTCP = StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "ClientTCP").ToList();
				if (clientTCP.Count > 0)
				{
					ConnectToTCP(clientTCP, observeHandler);
				}
				else
				{
					throw new ArgumentException("At least one of the Client commands needs to be used.");
				}
			}
		}

		// Must run after the Connect step, because it checks PhyCom to reject speed-change options
		// for a TCP client.
		LoadSpeedChangeArguments(observeHandler);

		PortScannerSpecs portScannerSpecs = LoadScannerArguments();

		// The scanner queries through the interface the Connect step stored in PhyCom, so the scan
		// runs over the link that is already open.
		portScannerSpecs.QuerySet = new LanreLioQuerySet(observeHandler.PhyCom);
		var devicesToObserve = PortScanner.Scan(portScannerSpecs);

		observeHandler.DevicesToObserve = devicesToObserve;
		observeHandler.ExternalCallOnInterfaceFailed();

		// Server options are written into the handler's own ServerSpecs before Initialize; a
		// missing key keeps the value already there (the TcpServerSpecs initializers are port
		// 50000 and 3 retries).
		LoadTcpServerArguments(observeHandler.ServerSpecs);
		observeHandler.Initialize();
	}

	/// <summary>
	/// Opens an FTDI device by the first identifying key found, checked in the order
	/// OpenByDescription, OpenBySerialNumber, OpenByIndex; a failed first open throws with the
	/// returned FT_STATUS.
	/// </summary>
	private static void ConnectToFtdi(List<(string Argument, KeyValuePair<string, string> Param)> argClientFTDI, ObserveHandler observeHandler)
	{
		LanreLioPhyFTDI ftPort = new();
		int rxTxTimeoutMs = 300;
		// Speed is written straight into SpeedChangeLowSpeed, which is also the rate used for the
		// default settings here and on every reconnect.
		ReadOptionalInt(argClientFTDI, "Speed", ref observeHandler.SpeedChangeLowSpeed);
		ReadOptionalInt(argClientFTDI, "Timeout", ref rxTxTimeoutMs);

		//establish com link
		var openByDescription = argClientFTDI.FirstOrDefault(p => p.Param.Key == "OpenByDescription").Param.Value;
		// FirstOrDefault on the tuple list gives a default tuple when the key is absent, whose
		// Param.Value is null, and that null is what moves control on to the next key.
		if (openByDescription != null)
		{
			var status = ftPort.OpenByDescription(openByDescription);
			if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
			{
				throw new LanreLioPhyIntefaceException($"OpenByDescription '{openByDescription}' failed: {status}");
			}

			// The reconnect handler repeats the same open and settings on the same ftPort object;
			// it reads SpeedChangeLowSpeed at call time, so a later change to that field is used
			// on the next reconnect.
			observeHandler.OnInterfaceConnect += () =>
				{
					ftPort.OpenByDescription(openByDescription);
					ftPort.LanreLioSetDefaultSettings(observeHandler.SpeedChangeLowSpeed);
					((ILanreLioPhy)ftPort).SetTimeout(rxTxTimeoutMs);
				};
		}
		else
		{
			var portSerial = argClientFTDI.FirstOrDefault(p => p.Param.Key == "OpenBySerialNumber").Param.Value;
			if (portSerial != null)
			{
				var status = ftPort.OpenBySerialNumber(portSerial);
				if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
				{
					throw new LanreLioPhyIntefaceException($"OpenBySerialNumber '{portSerial}' failed: {status}");
				}

				observeHandler.OnInterfaceConnect += () =>
					{
						ftPort.OpenBySerialNumber(portSerial);
						ftPort.LanreLioSetDefaultSettings(observeHandler.SpeedChangeLowSpeed);
						((ILanreLioPhy)ftPort).SetTimeout(rxTxTimeoutMs);
					};
			}
			else
			{
				var portIndex = argClientFTDI.FirstOrDefault(p => p.Param.Key == "OpenByIndex").Param.Value;
				if (portIndex != null)
				{
					// The index must parse as uint, so for example '-1' or '2a' throws here before
					// any device is touched.
					if (!uint.TryParse(portIndex, out uint portIndexU32))
					{
						throw new ArgumentException("Cannot convert OpenByIndex Argument '" + portIndex + "' to unsigned int.");
					}

					var status = ftPort.OpenByIndex(portIndexU32);
					if (status != FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
					{
						throw new LanreLioPhyIntefaceException($"OpenByIndex '{portIndex}' failed: {status}");
					}
					observeHandler.OnInterfaceConnect += () =>
						{
							ftPort.OpenByIndex(portIndexU32);
							ftPort.LanreLioSetDefaultSettings(observeHandler.SpeedChangeLowSpeed);
							((ILanreLioPhy)ftPort).SetTimeout(rxTxTimeoutMs);
						};
				}
				else
				{
					throw new ArgumentException("For /ClientFTDI one of the -OpenBySerialNumber, -OpenByDescription or -OpenByIndex arguments is required.");
				}
			}
		}

		// Settings are applied after whichever open succeeded above, covering the first
		// connection; the reconnect handlers apply them again themselves.
		ftPort.LanreLioSetDefaultSettings(observeHandler.SpeedChangeLowSpeed);
		((ILanreLioPhy)ftPort).SetTimeout(rxTxTimeoutMs);

		observeHandler.PhyCom = ftPort;

		// Closing on failure pairs with the reopen registered in OnInterfaceConnect above.
		observeHandler.OnInterfaceFailed += () =>
			{
				ftPort.Close();
			};
	}

	/// <summary>
	/// Opens the serial port named by the required Name key at SpeedChangeLowSpeed, with a 300 ms
	/// default timeout that the Timeout key overrides.
	/// </summary>
	private static void ConnectToCom(List<(string Argument, KeyValuePair<string, string> Param)> argClientCOM, ObserveHandler observeHandler)
	{
		int rxTxTimeoutMs = 300;
		LanreLioPhySerialPort comPort = new();

		ReadOptionalInt(argClientCOM, "Speed", ref observeHandler.SpeedChangeLowSpeed);
		ReadOptionalInt(argClientCOM, "Timeout", ref rxTxTimeoutMs);

		var openByName = argClientCOM.FirstOrDefault(p => p.Param.Key == "Name").Param.Value;
		if (openByName == null)
			throw new ArgumentException("For /ClientCOM the -Name argument is required.");

		comPort.OpenWithDefaultSettings(openByName, observeHandler.SpeedChangeLowSpeed);
		((ILanreLioPhy)comPort).SetTimeout(rxTxTimeoutMs);

		observeHandler.PhyCom = comPort;

		observeHandler.OnInterfaceConnect += () =>
			{
				comPort.OpenWithDefaultSettings(openByName, observeHandler.SpeedChangeLowSpeed);
				((ILanreLioPhy)comPort).SetTimeout(rxTxTimeoutMs);
			};

		observeHandler.OnInterfaceFailed += () =>
			{
				comPort.Close();
			};
	}

	/// <summary>
	/// Connects as a TCP client to Host, on port 50000 unless Port is given, with a 400 ms default
	/// timeout; no Speed key is read here.
	/// </summary>
	private static void ConnectToTCP(List<(string Argument, KeyValuePair<string, string> Param)> argClientTCP, ObserveHandler observeHandler)
	{
		int rxTxTimeoutMs = 400;
		LanreLioPhyTcp phyTcp = new();

		int port = 50000;
		ReadOptionalInt(argClientTCP, "Port", ref port);
		ReadOptionalInt(argClientTCP, "Timeout", ref rxTxTimeoutMs);

		var hostName = argClientTCP.FirstOrDefault(p => p.Param.Key == "Host").Param.Value;
		if (hostName == null)
			throw new ArgumentException("For /ClientTCP the -Host argument is required.");

		observeHandler.PhyCom = phyTcp;
		phyTcp.OpenClient(hostName, port);
		// This flag is set only here and not in the reconnect handler, which reuses the same
		// phyTcp object.
		phyTcp.DoThrowLanreLioPhyTimeoutException = true;
		phyTcp.SetTimeout(rxTxTimeoutMs);

		observeHandler.OnInterfaceConnect += () =>
			{
				phyTcp.OpenClient(hostName, port);
				phyTcp.SetTimeout(rxTxTimeoutMs);
			};

		observeHandler.OnInterfaceFailed += () =>
			{
				phyTcp.CloseClient();
			};
	}

	/// <summary>
	/// Start and End must parse as byte, so values 0 to 255 are accepted and '256' throws; absent
	/// keys keep the PortScannerSpecs defaults.
	/// </summary>
	private static PortScannerSpecs LoadScannerArguments()
	{
		PortScannerSpecs portScannerSpecs = new PortScannerSpecs();
		List<(string Argument, KeyValuePair<string, string> Param)> scannerArguments =
			StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "Scan").ToList();

		ReadOptionalByte(scannerArguments, "Start", ref portScannerSpecs.StartAddress);
		ReadOptionalByte(scannerArguments, "End", ref portScannerSpecs.EndAddress);
		ReadOptionalInt(scannerArguments, "NrOfTries", ref portScannerSpecs.NrOfTries);
		ReadOptionalBool(scannerArguments, "NoScan", ref portScannerSpecs.NoScan);
		return portScannerSpecs;
	}

	/// <summary>
	/// Reads the SpeedChange options into the handler and checks how they combine; it depends on
	/// PhyCom already being set.
	/// </summary>
	private static void LoadSpeedChangeArguments(ObserveHandler observeHandler)
	{
		List<(string Argument, KeyValuePair<string, string> Param)>? speedChangeArguments =
			StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "SpeedChange").ToList();

		// A TCP link forces Initial and OnObserveTimeout off and rejects every SpeedChange
		// parameter, so the reads below cannot turn those two back on.
		if (observeHandler.PhyCom is LanreLioPhyTcp)
		{
			observeHandler.SpeedChangeInitial = false;
			observeHandler.SpeedChangeOnObserveTimeout = false;
			if (speedChangeArguments.Count != 0)
				throw new ArgumentException("For /ClientTCP no /SpeedChange arguments are allowed");
		}

		ReadOptionalInt(speedChangeArguments, "HiSpeed", ref observeHandler.SpeedChangeHighSpeed);
		ReadOptionalBool(speedChangeArguments, "Initial",ref observeHandler.SpeedChangeInitial);
		ReadOptionalBool(speedChangeArguments, "Periodic",ref observeHandler.SpeedChangeDoPeriodic);
		ReadOptionalBool(speedChangeArguments, "PeriodicOldCmd",ref observeHandler.SpeedChangeOldDoPeriodic);
		ReadOptionalBool(speedChangeArguments, "OnObserveTimeout",ref observeHandler.SpeedChangeOnObserveTimeout);
		// Interval is given in milliseconds, so '500' becomes half a second.
		ReadOptionalTimeMs(speedChangeArguments, "Interval", ref observeHandler.Interval);

		// Periodic changes (either command form) and OnObserveTimeout each require Initial, so for
		// example Initial=0 with Periodic=1 throws.
		if (observeHandler.SpeedChangeInitial == false)
		{
			if (observeHandler.SpeedChangeDoPeriodic || observeHandler.SpeedChangeOldDoPeriodic)
			{
				throw new ArgumentException("Periodic speed change is not possible without Initial speed change.");
			}
			if (observeHandler.SpeedChangeOnObserveTimeout)
			{
				throw new ArgumentException("OnObserveTimeout speed change is not possible without Initial speed change.");
			}
		}
	}

	private static void LoadTcpServerArguments(TcpServerSpecs serverSpecs)
	{
		List<(string Argument, KeyValuePair<string, string> Param)>? serverArgs =
			StartupHelper.StartupArgumentHandler.Arguments.Where(p => p.Argument == "Server").ToList();
		ReadOptionalInt(serverArgs, "Port", ref serverSpecs.Port);
		ReadOptionalInt(serverArgs, "ReTries", ref serverSpecs.DownstreamNrOfReTries);
	}

	/// <summary>
	/// Only values that parse as int and equal 1 or 0 are accepted: '01' sets true, '2' throws the
	/// 1-or-0 error and 'true' throws the conversion error. An absent key leaves outputValue
	/// unchanged.
	/// </summary>
	private static void ReadOptionalBool(List<(string Argument, KeyValuePair<string, string> Param)> args, string argumentName, ref bool outputValue)
	{
		string? argValue = args.FirstOrDefault(p => p.Param.Key == argumentName).Param.Value;
		if (argValue != null)
		{
			if (!int.TryParse(argValue, out int intvalue))
			{
				throw new ArgumentException($"Cannot convert {argumentName} Argument '{argValue}' to int");
			}

			if (intvalue == 1)
			{
				outputValue = true;
			}
			else if (intvalue == 0)
			{
				outputValue = false;
			}
			else
			{
				throw new ArgumentException("For the " + argumentName + " Argument only 1 or 0 is allowed");
			}
		}
	}
	private static void ReadOptionalByte(List<(string Argument, KeyValuePair<string, string> Param)> args, string argumentName, ref byte outputValue)
	{
		string? argValue = args.FirstOrDefault(p => p.Param.Key == argumentName).Param.Value;
		if (argValue != null)
		{
			if (!byte.TryParse(argValue, out var byteValue))
			{
				throw new ArgumentException($"Cannot convert {argumentName} Argument '{argValue}' to byte");
			}
			outputValue = byteValue;
		}
	}

	/// <summary>
	/// Only the first parameter with this key counts, so a repeated key such as two Timeout values
	/// keeps the first; parameters from repeated arguments of one name are pooled together in args.
	/// </summary>
	private static void ReadOptionalInt(List<(string Argument, KeyValuePair<string, string> Param)> args, string argumentName, ref int outputValue)
	{
		string? argValue = args.FirstOrDefault(p => p.Param.Key == argumentName).Param.Value;
		if (argValue != null)
		{
			if (!int.TryParse(argValue, out var intvalue))
			{
				throw new ArgumentException($"Cannot convert {argumentName} Argument '{argValue}' to int");
			}
			outputValue = intvalue;
		}
	}

	/// <summary>
	/// The value is whole milliseconds; int.TryParse accepts a leading minus, so '-5' gives a
	/// negative TimeSpan.
	/// </summary>
	private static void ReadOptionalTimeMs(List<(string Argument, KeyValuePair<string, string> Param)> args, string argumentName, ref TimeSpan outputValue)
	{
		string? argValue = args.FirstOrDefault(p => p.Param.Key == argumentName).Param.Value;
		if (argValue != null)
		{
			if (!int.TryParse(argValue, out var intvalue))
			{
				throw new ArgumentException($"Cannot convert {argumentName} Argument '{argValue}' to int");
			}
			outputValue = TimeSpan.FromMilliseconds(intvalue);
		}
	}
}
