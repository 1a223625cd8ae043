using DalveTra.Core.ConsoleHelper;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.DeviceServer.Scanner;

public static class PortScanner
{
    public delegate void ProgressTextDelegate(string statusText);


    /// <summary>
    /// Probes every address from StartAddress to EndAddress inclusive; addresses that answer
    /// nothing are left out of the result.
    /// </summary>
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
                // If EndAddress were 255 the byte would wrap to 0 after the last pass, so the loop
                // would never end.
                for (byte address = specs.StartAddress; address <= specs.EndAddress; address++)
                {
                    ConsoleIO.SameLineWrite($"Scanning Address {address}");

                    try
                    {
                        var infoString = basicCmd.GetIdentString(address, querySpecs);

                        var lanreLioDeviceInfo = new LanreLioDeviceInfo();
                        lanreLioDeviceInfo.DeivceAddress = address;
                        lanreLioDeviceInfo.InfoString = infoString;
                        scannedDevices.Add(lanreLioDeviceInfo);

                        // The device is added to the list before its details are read, so it stays
                        // listed even when this step throws.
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
