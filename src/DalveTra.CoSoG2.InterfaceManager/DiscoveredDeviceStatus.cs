/*
 * Declaration order ranks the states, and FtdiUpdateValues never lets an entry move down that
 * order.
 */
namespace DalveTra.CoSoG2.InterfaceManager {
  public enum DiscoveredDeviceStatus {
    Unknown,
    CanNotOpen,
    DoesNotAnswer,
    IfStringNotMatch,
    Ready,
  }
}
