// Part of the device stand-in (see Program.cs): what the test tool's debug items ask of a device
// beside the library's commands: the rack search ?RC, the test command ?TT (field layouts in
// the test tool's DebugSpecialCommands) and a device whose output supplies others (the power switcher).
using System;
using System.Collections.Generic;
using System.IO;
using DalveTra.LanreLio.Core;

namespace DalveTra.DeviceSimulator
{
	public partial class SimDevice
	{
		/// <summary>
		/// The HMI com version that the stand-in's devices give in their ?RC answer.
		/// </summary>
		public const ushort HmiComVersion = 1;

		/// <summary>
		/// The devices that this device's output CH1 (2010) supplies ("supplies" in the starting file).
		/// </summary>
		public List<SimDevice> Supplied { get; } = new List<SimDevice>();

		/// <summary>
		/// ?RC Uint8 instance -> Uint8 the device's address, Uint8 the instance, Uint16 HMI com version.
		/// </summary>
		[Command("?RC")]
		private void RackSearch(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			byte instance = payload.ReadUint8();
			reply.AddUint8(Address);
			reply.AddUint8(instance);
			reply.AddUint16(HmiComVersion);
		}

		/// <summary>
		/// ?TT Uint4, Uint4, Float32, Float32 (read, not used) -> Uint4 device status (104), Float32
		/// object temperature (1000) of channels 1 and 2.
		/// </summary>
		[Command("?TT")]
		private void TestTemperatures(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			payload.ReadUint4();
			payload.ReadUint4();
			payload.ReadFloat32();
			payload.ReadFloat32();
			if (!Parameters.TryGetValue(1000, out SimParameter temperature) || temperature.Values.Length < 2)
			{
				throw new ServerErrorException(ServerError.NotSupported);
			}
			reply.AddUint4((byte)IntValue(104));
			reply.AddFloat32((float)temperature.Values[0]);
			reply.AddFloat32((float)temperature.Values[1]);
		}

		/// <summary>
		/// 0 to 2010 switches the supplied devices off (they do not answer), 1 switches them on again:
		/// they start as after a reset.
		/// </summary>
		[WriteHook(2010)]
		private void SwitchSupply(SimParameter parameter, byte instance)
		{
			foreach (SimDevice device in Supplied)
			{
				if ((int)parameter.Values[0] == 0)
				{
					device.RestartingUntil = DateTime.MaxValue;
				}
				else if (device.RestartingUntil == DateTime.MaxValue)
				{
					device.Restart();
				}
			}
		}
	}
}
