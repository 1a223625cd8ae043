/*
 * Probes every address from StartAddress to EndAddress with an ident-string request, retrying up
 * to NrOfTries times, and returns one device entry per address that answers. Addresses that fail
 * with ComCommandException are skipped silently; with NoScan set, an empty list is returned. The
 * cursor is hidden during the scan and shown again in the finally block.
 */
using DalveTra.Core.ConsoleHelper;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.DeviceServer.Scanner;

public static class PortScanner
{
    public delegate void ProgressTextDelegate(string statusText);


    public static List<LanreLioDeviceInfo> Scan(PortScannerSpecs specs)
    {
        var scannedDevices = new List<LanreLioDeviceInfo>();

        var basicCmd = new LanreLioBasicCmd(specs.QuerySet);
        var querySpecs = new LanreLioQuerySetSpecs
        {
            NrOfReTrials = specs.NrOfTries
        };

        Console.CursorVisible = false;
        try
        {
            if (!specs.NoScan)
            {
                // The counter is an int, so an EndAddress of 255 ends the loop instead of wrapping to 0.
                for (int address = specs.StartAddress; address <= specs.EndAddress; address++)
                {
                    ConsoleIO.SameLineWrite($"Scanning Address {address}");

                    try
                    {
                        var infoString = basicCmd.GetIdentString((byte)address, querySpecs);

                        var lanreLioDeviceInfo = new LanreLioDeviceInfo();
                        lanreLioDeviceInfo.DeivceAddress = (byte)address;
                        lanreLioDeviceInfo.InfoString = infoString;
                        scannedDevices.Add(lanreLioDeviceInfo);

                        // The entry is already in the list, so the list sees the details added
                        // here to that same object.
                        LanreLioDeviceInfo.UpdateDetailsFromInfoString(specs.QuerySet, lanreLioDeviceInfo);

                        ConsoleIO.SameLineWrite($"-  Address {address}:\t{lanreLioDeviceInfo}");
                        Console.WriteLine();
                    }
                    catch (ComCommandException)
                    {
                    }
                }
            }
        }
        finally
        {
            ConsoleIO.SameLineWrite("");
            Console.CursorVisible = true;
        }

        return scannedDevices;
    }
}
