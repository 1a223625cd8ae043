// Part of the device stand-in (see Program.cs): the extended ('%') parameter write of
// ExtendedCommands.SetMeValue (field layout there).
using System.Collections.Generic;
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
			List<object> elements = Enumerable.Range(0, count).Select(_ => LanreLioG2Cmd.ReadValue(payload, type)).ToList();
			if (count > parameter.MaxElements)
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			StoreElements(parameter, instance, type, elements);
		}
	}
}
