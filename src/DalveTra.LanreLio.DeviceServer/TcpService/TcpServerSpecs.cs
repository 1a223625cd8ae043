/*
 * Holds the TCP server's listening port and the downstream retry count.
 */
namespace DalveTra.LanreLio.DeviceServer.TcpService;

public class TcpServerSpecs
{
	public int Port = 50000;
	public int DownstreamNrOfReTries = 3;
}
