using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.Core {
  public class ExtendedCommands {
    public ExtendedCommands(LanreLioQuerySet inMeQuerySet) {
      MeQuerySet1 = inMeQuerySet;
    }

    private LanreLioQuerySet MeQuerySet1;

    /// <summary>
    /// Sends "CS" followed by the rate as a 32-bit value in a '%' packet. Any failure is rethrown
    /// as ComCommandException, with the address and the inner message.
    /// </summary>
    public void ChangeComSpeed(byte? address, uint newBaudRate) {
      try {
        var req = new LanreLioPacket('%', address);
        LanreLioVarConvert.AddString(req.Payload, "CS");
        LanreLioVarConvert.AddUint32(req.Payload, newBaudRate);

        DalveTra.LanreLio.Core.LanreLioPacket response;
        MeQuerySet1.Set(req, out response);
      }
      catch (System.Exception e) {
        throw new ComCommandException(string.Format("Speed Change failed: Address: {0}, Detail: {1}", address, e.Message), e);
      }
    }
  }
}
