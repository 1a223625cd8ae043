// Part of the device stand-in (see Program.cs): the extended ('%') parameter write of
// ExtendedCommands.SetMeValue (field layout there).
using System.IO;
using System.Linq;
using DalveTra.LanreLio.Core;
using static DalveTra.LanreLio.Core.LanreLioG2Cmd;

namespace DalveTra.DeviceSimulator
{
	public partial class SimDevice
	{
		/// <summary>
		/// Writes the value also when the parameter is not writable; only a '%' packet may do so.
		/// </summary>
		[Command("MV")]
		private void SetMeValue(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			if (request.Control != '%')
			{
				throw new ServerErrorException(ServerError.UnknownCommand);
			}
			SimParameter parameter = ReadParameter(payload, out byte instance);
			MeParType type = (MeParType)(CheckType(payload, parameter) - 1);
			int count = payload.ReadUint16();
			object[] elements = Enumerable.Range(0, count).Select(_ => LanreLioG2Cmd.ReadValue(payload, type)).ToArray();
			bool scalar = parameter.Type <= ParType.Int64;
			if (count > parameter.MaxElements || (scalar && count != 1))
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			parameter.Values[instance - 1] = scalar ? elements[0] : FromElements(type, elements.ToList());
			ParameterWritten(parameter, instance);
		}
	}
}
