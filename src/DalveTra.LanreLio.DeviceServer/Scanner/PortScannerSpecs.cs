using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.DeviceServer.Scanner;

/// <summary>
/// Address range, retry count and skip switch; QuerySet must be set before PortScanner.Scan.
/// </summary>
public class PortScannerSpecs
{
    public LanreLioQuerySet QuerySet;

    public bool NoScan = false;
    public byte StartAddress = 1;
    public byte EndAddress = 25;
    public int NrOfTries = 3;
}
