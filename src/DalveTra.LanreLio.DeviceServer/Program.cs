/*
 * Runs a console program that reads the user's choice of physical interface (FTDI, serial port or
 * TCP), scans a bus address range on it, and passes the found devices to an ObserveHandler. Each
 * connect path follows the same order: build the PhyCom, scan, close or keep the link, register
 * OnInterfaceConnect and OnInterfaceFailed callbacks, then call Initialize. The callbacks reopen
 * and close the same PhyCom instance the handler was given. Main then waits for Escape, cancels
 * threads through the ThreadMaster and schedules the process to end.
 */
using System;
using System.Threading;
using DalveTra.Core.ConsoleHelper;
using DalveTra.Core.Diagnostics;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.DeviceServer.Scanner;
using DalveTra.LanreLio.DeviceServer.Observer;
using System.Linq;

namespace DalveTra.LanreLio.DeviceServer;

public static class ConsoleControlled
{
    public static void Execute(ThreadMaster threadMaster)
    {
        ConsoleIO.WriteBlue("Choose an option to scan a physical interface:");
        Console.WriteLine("1: FTDI");
        Console.WriteLine("2: SerialPort (COM-Port like COM1, COM2...)");
        Console.WriteLine("3: TCP");

        // The input bounds 1 to 3 match the three cases below.
        var selection = ConsoleIO.ReadInt(1, 3);
        switch (selection)
        {
            case 1:
                ScanFtdiDevice();
                break;
            case 2:
                ConnectSerialPort();
                break;
            case 3:
                ConnectEthernet();
                break;
        }
    }

    static void ScanFtdiDevice()
    {
        var ftdiScanSpecs = new FtdiScanSpecs();
        ftdiScanSpecs.PortScannerSpecs = CliQueryScanRange();

        var allFoundFtdiDevices = FtdiScanner.Scan(ftdiScanSpecs);
        Console.WriteLine($"All found FTDI devices scanned");
        ConsoleIO.WriteBlue(
            $"Please choose a FTDI Nr. to connect to (0 for exit the application):");
        // Entering 0 returns without observing anything. Any other value is matched against
        // GuiIndex, and Single throws unless exactly one scanned entry has that index.
        var guiIndexToConnect = ConsoleIO.ReadInt(0, allFoundFtdiDevices.Count);

        if (guiIndexToConnect == 0)
            return;

        var portToConnect = allFoundFtdiDevices.Where(p => p.GuiIndex == guiIndexToConnect).Single();

        var observeHandler = new ObserveHandler() { PhyCom = portToConnect.PhyCom, DevicesToObserve = portToConnect.ScannedDevices };
        // The handler runs these callbacks. They reopen the same PhyCom by the FTDI node's serial
        // number and apply default settings at the baud rate from the scan specs.
        observeHandler.OnInterfaceConnect += () =>
        {
            portToConnect.PhyCom.OpenBySerialNumber(portToConnect.FtdiNode.SerialNumber);
            portToConnect.PhyCom.LanreLioSetDefaultSettings(ftdiScanSpecs.BaudRate);
        };
        observeHandler.OnInterfaceFailed += () =>
        {
            portToConnect.PhyCom.Close();
        };
        observeHandler.Initialize();
    }

    static void ConnectSerialPort()
    {
        Console.WriteLine($"Connecting to SerialPort");
        Console.Write("Please enter the PortName (like COM1) and press enter: ");
        var portName = Console.ReadLine();

        var comPhySerialPort = new LanreLioPhySerialPort();
        // The port is opened at 57600 only for the scan and closed after it. OnInterfaceConnect
        // reopens it with the same name and rate, so both places must change together.
        comPhySerialPort.OpenWithDefaultSettings(portName, 57600);

        PortScannerSpecs portScannerSpecs = CliQueryScanRange();
        portScannerSpecs.QuerySet = new LanreLioQuerySet(comPhySerialPort);
        var scannedDevices = DalveTra.LanreLio.DeviceServer.Scanner.PortScanner.Scan(portScannerSpecs);
        comPhySerialPort.Close();

        var observeHandler = new ObserveHandler() { PhyCom = comPhySerialPort, DevicesToObserve = scannedDevices };
        observeHandler.OnInterfaceConnect += () =>
        {
            comPhySerialPort.OpenWithDefaultSettings(portName, 57600);
        };
        observeHandler.OnInterfaceFailed += () =>
        {
            comPhySerialPort.Close();
        };
        observeHandler.Initialize();
    }

    static void ConnectEthernet()
    {
        Console.WriteLine($"Connecting to Ethernet interface");
        Console.Write("Enter the IP Address like 192.168.1.220 and press enter: ");
        var ipAddress = Console.ReadLine();

        var comPhyTcp = new LanreLioPhyTcp();
        // Port 50000 and the 400 timeout are set again in OnInterfaceConnect, so keep both places
        // in step.
        comPhyTcp.OpenClient(ipAddress, 50000);
        comPhyTcp.DoThrowLanreLioPhyTimeoutException = true;
        comPhyTcp.SetTimeout(400);

        PortScannerSpecs portScannerSpecs = CliQueryScanRange();
        portScannerSpecs.QuerySet = new LanreLioQuerySet(comPhyTcp);
        var scannedDevices = PortScanner.Scan(portScannerSpecs);
        comPhyTcp.CloseClient();

        // All three speed-change options are turned off for TCP. The FTDI and serial paths leave
        // them at the handler's defaults.
        var observeHandler = new ObserveHandler() { PhyCom = comPhyTcp, DevicesToObserve = scannedDevices,
                SpeedChangeDoPeriodic = false, SpeedChangeInitial = false, SpeedChangeOnObserveTimeout = false };
        observeHandler.OnInterfaceConnect += () =>
        {
            comPhyTcp.OpenClient(ipAddress, 50000);
            comPhyTcp.SetTimeout(400);
        };
        observeHandler.OnInterfaceFailed += () =>
        {
            comPhyTcp.CloseClient();
        };
        observeHandler.Initialize();
    }

    static PortScannerSpecs CliQueryScanRange()
    {
        var scannerSpecs = new PortScannerSpecs();

        ConsoleIO.WriteBlue("A scan will be done from address 1 to your choice. (max address is 254, 0 no scan)");
        // The bound of 254 keeps the byte cast from truncating. For example, entering 30 gives a
        // scan of addresses 1 to 30. Entering 0 sets NoScan and leaves EndAddress unset.
        var addr = (byte)ConsoleIO.ReadInt(0, 254);
        if (addr == 0)
        {
            scannerSpecs.NoScan = true;
        }
        else
        {
            scannerSpecs.EndAddress = addr;
        }
        return scannerSpecs;
    }
}
class Program
{
    static void Main(string[] args)
    {
        Thread.CurrentThread.Name = "Main";
        var threadMaster = new ThreadMaster("Default Thread Master");

        try
        {
            try
            {
                // With no arguments the program runs the interactive menu. Any argument passes
                // control to StartupParameterControlled.
                if (args.Length == 0)
                    ConsoleControlled.Execute(threadMaster);
                else
                    StartupParameterControlled.Execute(threadMaster);

                // Blocks the main thread until Escape is pressed. Every other key is read and
                // ignored.
                while (Console.ReadKey().Key != ConsoleKey.Escape) { }

                Console.WriteLine("Start terminating...");
                threadMaster.CancelAllThreads();

                // Termination is scheduled after a 5000 timeout with an empty callback, once all
                // threads have been cancelled.
                threadMaster.StartTerminateApplicationAfterTimeout(5000, () => {});

                Console.WriteLine("Threads terminated");

                Thread.Sleep(1000);
            }
            finally
            {
                // Runs even when an exception escapes, so the cursor is restored and the screen
                // cleared before the catch below writes the error.
                Console.CursorVisible = true;
                Console.Clear();
            }
        }
        catch (Exception ex)
        {
            TraceLog.Error(ex.Message);
            TraceLog.Info(ex.ToString());
            ConsoleIO.WriteRed(ex.Message);
            if (args.Length == 0)
            {
                // In interactive mode the program waits for Enter so the red message stays
                // readable. The bare throw then rethrows with the original stack trace.
                Console.ReadLine();
            }
            throw;
        }
    }
}
