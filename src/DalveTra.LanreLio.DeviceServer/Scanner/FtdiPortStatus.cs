/*
 * Outcome of opening and scanning one FTDI port.
 */
namespace DalveTra.LanreLio.DeviceServer.Scanner;

public enum FtdiPortStatus
{
    Unknown,
    ErrSerialNumberEmpty,
    ErrCannotOpen,
    OK,
}
