/*
 * Holds one FTDI node from a scan, the outcome of opening it, its open interface and the devices
 * found on it.
 */
using FTD2XX_NET;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.DeviceServer.Scanner;

public class FtdiPort
{
    public FtdiPortStatus Status = FtdiPortStatus.Unknown;

    public List<LanreLioDeviceInfo>? ScannedDevices;
    public FTDI.FT_DEVICE_INFO_NODE FtdiNode;
    public LanreLioPhyFTDI PhyCom;

    public int GuiIndex;
    public PortScannerSpecs PortScannerSpecs = new();
}
