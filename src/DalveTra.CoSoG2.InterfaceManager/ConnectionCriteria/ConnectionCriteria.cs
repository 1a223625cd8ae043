/*
 * Holds the settings for choosing which device to connect to, most of them paired with a bool
 * "Use" flag, plus separate FTDI and Ethernet options; ShallowCopy returns an independent
 * duplicate.
 */
using DalveTra.LanreLio.Core;

namespace DalveTra.CoSoG2.InterfaceManager.ConnectionCriteria {
  public class ConnectionCriteria {
    public string GeneralDeviceIdentification { get; set; }
    public byte GeneralDeviceAddress { get; set; }
    public bool GeneralDeviceAddressUse { get; set; }
    public int GeneralDeviceSn { get; set; }
    public bool GeneralDeviceSnUse { get; set; }
    public string GeneralDeviceName { get; set; }
    public bool GeneralDeviceNameUse { get; set; }
    public bool FtdiUse { get; set; }
    public bool FtdiTryConnecting { get; set; }
    public string FtdiSn { get; set; }
    public bool FtdiSnUse { get; set; }
    public bool EthernetUse { get; set; }
    public string EthernetHost { get; set; }
    public bool EthernetHostUse { get; set; }

    /// <summary>
    /// MemberwiseClone copies every field, and since they are all strings (immutable) or value
    /// types, changing the copy never alters the original.
    /// </summary>
    public ConnectionCriteria ShallowCopy() {
      return (ConnectionCriteria)MemberwiseClone();
    }
  }
}
