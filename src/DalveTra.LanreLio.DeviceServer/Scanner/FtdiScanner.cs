/*
 * Lists the FTDI nodes through a temporary interface, wraps each in an FtdiPort numbered from 1,
 * then for each port opens it by serial number, applies default settings at the configured baud
 * rate, runs PortScanner over a new query set, closes it and records Status. Ports with an empty
 * serial number or a failed open stay in the returned list with an error status and a null
 * ScannedDevices.
 */
using FTD2XX_NET;
using DalveTra.Core.ConsoleHelper;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.DeviceServer.Scanner;

public static class FtdiScanner
{
    public static List<FtdiPort> Scan(FtdiScanSpecs ftdiScanSpecs)
    {
        var ftdiList = new List<FtdiPort>();

        using (var tempFtdi = new LanreLioPhyFTDI())
        {
            uint ftdiDeviceCount = 0;
            // Determine the number of FTDI devices connected to the machine
            var ftStatus = tempFtdi.GetNumberOfDevices(ref ftdiDeviceCount);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new FTDI.FT_EXCEPTION("The USB FTDI driver seems not to be installed. " +
                                            "Connect a device or choose a different physical interface.");
            }

            // Ten extra slots leave null entries after the nodes the driver fills in; with two
            // devices the array has 12 slots and is trimmed back to 2.
            var listOfFtdi = new FTDI.FT_DEVICE_INFO_NODE[ftdiDeviceCount + 10];

            ftStatus = tempFtdi.GetDeviceList(listOfFtdi);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new FTDI.FT_EXCEPTION("Unexpected USB FTDI driver Error! Can not GetDeviceList!");
            }

            listOfFtdi = TrimFtdiNodeArray(listOfFtdi);

            var guiIndex = 0;
            foreach (FTDI.FT_DEVICE_INFO_NODE ftdiNode in listOfFtdi)
            {
                guiIndex++;
                var ftdiPort = new FtdiPort();
                ftdiPort.FtdiNode = ftdiNode;
                ftdiPort.GuiIndex = guiIndex;
                // Every port receives the same PortScannerSpecs object, so the QuerySet assigned
                // later is replaced for each port in turn and afterwards refers to the last port
                // that was opened.
                ftdiPort.PortScannerSpecs = ftdiScanSpecs.PortScannerSpecs;

                ftdiList.Add(ftdiPort);
            }
        }

        Console.WriteLine("List of found FTDI / Dalvato Devices:");
        foreach (FtdiPort ftdiPort in ftdiList)
        {
            Console.WriteLine();
            ConsoleIO.WriteGreen($"FTDI Nr. {ftdiPort.GuiIndex}: FTDI SN: {ftdiPort.FtdiNode.SerialNumber}; " +
                                 $"FTDI Description: {ftdiPort.FtdiNode.Description}");

            // Skip if serial number is empty. (Probably the port is already open by another application.)
            if (string.IsNullOrWhiteSpace(ftdiPort.FtdiNode.SerialNumber))
            {
                ftdiPort.Status = FtdiPortStatus.ErrSerialNumberEmpty;
                ConsoleIO
                    .WriteRed("-  FTDI node skipped, because SerialNumber is empty! Probably already used by another application.");
                continue;
            }

            // A new interface per port; the temporary one above was disposed when its using block
            // ended.
            ftdiPort.PhyCom = new LanreLioPhyFTDI();

            // Open FTDI
            var ftdiStatus = ftdiPort.PhyCom.OpenBySerialNumber(ftdiPort.FtdiNode.SerialNumber);
            if (ftdiStatus != FTDI.FT_STATUS.FT_OK)
            {
                ftdiPort.Status = FtdiPortStatus.ErrCannotOpen;
                ConsoleIO.WriteRed($"-  FTDI node skipped, because opening was not possible: {ftdiStatus}");
                continue;
            }

            ftdiPort.PhyCom.LanreLioSetDefaultSettings(ftdiScanSpecs.BaudRate);

            ftdiPort.PortScannerSpecs.QuerySet = new LanreLioQuerySet(ftdiPort.PhyCom);

            // The scan runs while the port is open; the port is closed afterwards, so later use of
            // PhyCom has to reopen it.
            ftdiPort.ScannedDevices = PortScanner.Scan(ftdiPort.PortScannerSpecs);

            // Close FTDI
            ftdiPort.PhyCom.Close();

            ftdiPort.Status = FtdiPortStatus.OK;
        }

        Console.WriteLine();
        return ftdiList;
    }

    /// <summary>
    /// Copies the entries that come before the first null; an array containing no null gives an
    /// empty result, because the count starts at 0 and is set only when a null is found.
    /// </summary>
    private static FTDI.FT_DEVICE_INFO_NODE[] TrimFtdiNodeArray(
        FTDI.FT_DEVICE_INFO_NODE[] listOfFTDI)
    {
        var nrOfElements = 0;
        for (var i = 0; i < listOfFTDI.Length; i++)
        {
            if (listOfFTDI[i] == null)
            {
                nrOfElements = i;
                break;
            }
        }

        var cutFtdiNodeArray = new FTDI.FT_DEVICE_INFO_NODE[nrOfElements];
        for (var i = 0; i < nrOfElements; i++)
            cutFtdiNodeArray[i] = listOfFTDI[i];

        return cutFtdiNodeArray;
    }
}
