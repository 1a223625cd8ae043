namespace DalveTra.LanreLio.Core {
  public class ExtendedCommands {
    public ExtendedCommands(LanreLioQuerySet querySet) {
      this.querySet = querySet;
    }

    private LanreLioQuerySet querySet;

    /// <summary>
    /// Sends "CS" followed by the rate as a 32-bit value in a '%' packet. Any failure is rethrown
    /// as ComCommandException, with the address and the inner message.
    /// </summary>
    public void ChangeComSpeed(byte? address, uint newBaudRate) {
      try {
        var req = new LanreLioPacket('%', address);
        LanreLioVarConvert.AddString(req.Payload, "CS");
        LanreLioVarConvert.AddUint32(req.Payload, newBaudRate);

        querySet.Set(req, out _);
      }
      catch (System.Exception e) {
        throw new ComCommandException(string.Format("Speed Change failed: Address: {0}, Detail: {1}", address, e.Message), e);
      }
    }

    /// <summary>
    /// Writes a parameter even when it is not WRITABLE (a value that only this software sets): a '%'
    /// packet "MV", Uint16 id, Uint8 inst, Uint8 type (MeParType + 1), Uint16 n, then n elements as
    /// LanreLioG2Cmd sends them (one number, or a string's Latin-1 chars and a 0, or the bytes); the
    /// device acknowledges with an empty payload. The value must fit one frame.
    /// </summary>
    public void SetMeValue(byte? Adr, ushort id, byte inst, LanreLioG2Cmd.MeParType type, dynamic value) {
      try {
        object[] elements = LanreLioG2Cmd.ToElements((object)value);
        var req = new LanreLioPacket('%', Adr);
        LanreLioVarConvert.AddString(req.Payload, "MV");
        LanreLioVarConvert.AddUint16(req.Payload, id);
        LanreLioVarConvert.AddUint8(req.Payload, inst);
        LanreLioVarConvert.AddUint8(req.Payload, LanreLioG2Cmd.WireType(type));
        LanreLioVarConvert.AddUint16(req.Payload, (ushort)elements.Length);
        foreach (object element in elements) {
          LanreLioG2Cmd.AddValue(req.Payload, type, element);
        }

        querySet.Set(req, out _);
      }
      catch (System.Exception e) {
        throw new ComCommandException(string.Format("Set ME Value failed: Address: {0}, Detail: {1}", Adr, e.Message), e);
      }
    }
  }
}
