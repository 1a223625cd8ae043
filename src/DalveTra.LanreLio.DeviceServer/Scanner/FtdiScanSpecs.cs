/*
 * Settings for an FTDI scan: per-port scanner settings and opening baud rate.
 */
namespace DalveTra.LanreLio.DeviceServer.Scanner;

public class FtdiScanSpecs
{
    public PortScannerSpecs PortScannerSpecs = new();

    public int BaudRate = 57600;
}
