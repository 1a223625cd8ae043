// Part of the device stand-in (see Program.cs): the G2 commands, the blob and the bootloader (field
// layouts in LanreLioG2Cmd, LanreLioBlob and HexBootloader), and the device changes that written
// values trigger.
using System;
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
		/// The simulated flash that ?BC clears, writes and verifies (zeros, an old firmware, at the start).
		/// </summary>
		public const uint FlashStart = 0x08000000;
		public const int FlashSize = 0x40000;

		// Firmware update status (9002) as the firmware updater window reads it.
		private const int FirmwareUpdateActivated = 1;
		private const int FirmwareUpdateSuccessful = 3;

		private readonly Dictionary<(ushort, byte), List<object>> bigDataReceived = new Dictionary<(ushort, byte), List<object>>();
		private readonly List<byte> blobReceived = new List<byte>();
		private int blobSize;
		private int firmwareBytes;
		private bool bootloaderStarted;

		public byte[] Flash { get; } = new byte[FlashSize];

		/// <summary>
		/// The last blob completed by ?MB, and its header.
		/// </summary>
		public string BlobHeader { get; private set; }
		public byte[] Blob { get; private set; }

		[Command("?VX")]
		private void BulkRead(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			int count = payload.ReadUint8();
			for (int i = 0; i < count; i++)
			{
				SimParameter parameter = ReadParameter(payload, out byte instance);
				reply.AddUint8(CheckType(payload, parameter));
				parameter.AddValue(reply, instance);
			}
		}

		[Command("VT")]
		private void SetTypedValue(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			SimParameter parameter = ReadWritableParameter(payload, out byte instance);
			CheckType(payload, parameter);
			parameter.ReadValue(payload, instance);
			ParameterWritten(parameter, instance);
		}

		[Command("?VM")]
		private void MetaData(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			SimParameter parameter = ReadParameter(payload, out byte instance);
			MeParType type = ElementType(parameter.Type);
			reply.AddUint8((byte)(type + 1));
			reply.AddUint8((byte)parameter.Flags);
			reply.AddUint8((byte)parameter.Values.Length);
			reply.AddUint32((uint)parameter.MaxElements);
			if (IsNumeric(type))
			{
				AddValue(reply, type, parameter.Min);
				AddValue(reply, type, parameter.Max);
				if (parameter.MaxElements == 1)
				{
					parameter.AddValue(reply, instance);
				}
			}
		}

		[Command("?VB")]
		private void ReadBigData(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			SimParameter parameter = ReadParameter(payload, out byte instance);
			byte type = CheckType(payload, parameter);
			int offset = (int)payload.ReadUint32();
			object[] elements = ToElements(parameter.Values[instance - 1]);
			if (offset > elements.Length)
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			int count = Math.Min(elements.Length - offset, (LanreLioFrame.MaxPayloadLength - 8) / ValueLength((MeParType)(type - 1)));
			reply.AddUint8(type);
			reply.AddUint16((ushort)count);
			reply.AddUint8((byte)(offset + count < elements.Length ? 1 : 0));
			foreach (object element in elements.Skip(offset).Take(count))
			{
				AddValue(reply, (MeParType)(type - 1), element);
			}
		}

		/// <summary>
		/// Collects the pieces of a value; the last one replaces the value.
		/// </summary>
		[Command("VB")]
		private void WriteBigData(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			SimParameter parameter = ReadWritableParameter(payload, out byte instance);
			MeParType type = (MeParType)(CheckType(payload, parameter) - 1);
			int offset = (int)payload.ReadUint32();
			int count = payload.ReadUint16();
			bool more = payload.ReadUint8() != 0;
			if (offset == 0 || !bigDataReceived.ContainsKey((parameter.Id, instance)))
			{
				bigDataReceived[(parameter.Id, instance)] = new List<object>();
			}
			List<object> elements = bigDataReceived[(parameter.Id, instance)];
			if (offset > elements.Count || offset + count > parameter.MaxElements)
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			elements.RemoveRange(offset, elements.Count - offset);
			for (int i = 0; i < count; i++)
			{
				object element = LanreLioG2Cmd.ReadValue(payload, type);
				if (IsNumeric(type) && !(Convert.ToDouble(element) >= parameter.Min && Convert.ToDouble(element) <= parameter.Max))
				{
					throw new ServerErrorException(ServerError.OutOfRange);
				}
				elements.Add(element);
			}
			if (!more)
			{
				bigDataReceived.Remove((parameter.Id, instance));
				StoreElements(parameter, instance, type, elements);
			}
		}

		/// <summary>
		/// Stores written elements as the instance's value: one element for a number, else the
		/// array, string or bytes they make.
		/// </summary>
		private void StoreElements(SimParameter parameter, byte instance, MeParType type, List<object> elements)
		{
			bool scalar = parameter.Type <= ParType.Int64;
			if (scalar && elements.Count != 1)
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			parameter.Values[instance - 1] = scalar ? elements[0] : FromElements(type, elements);
			ParameterWritten(parameter, instance);
		}

		/// <summary>
		/// Firmware file data of an activated update (9010): 9003 is the share of the flash written,
		/// a piece shorter than FirmwarePieceSize ends the update successfully.
		/// </summary>
		[Command("FD")]
		private void FirmwareData(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			int count = payload.ReadUint16();
			ReadBytes(payload, count);
			if (IntValue(9002) != FirmwareUpdateActivated)
			{
				throw new ServerErrorException(ServerError.NotSupported);
			}
			firmwareBytes += count;
			bool end = count < FirmwarePieceSize;
			Parameters[9003].Values[0] = end ? 100 : Math.Min(99, (int)(firmwareBytes * 100L / FlashSize));
			if (end)
			{
				Parameters[9002].Values[0] = FirmwareUpdateSuccessful;
				SetUpdateStatusText($"Firmware update successful, {firmwareBytes} bytes");
			}
		}

		[WriteHook(9010)]
		private void StartFirmwareUpdate(SimParameter parameter, byte instance)
		{
			if ((int)parameter.Values[0] == FirmwareUpdateActivated)
			{
				firmwareBytes = 0;
				Parameters[9002].Values[0] = FirmwareUpdateActivated;
				Parameters[9003].Values[0] = 0;
				SetUpdateStatusText("Firmware update activated, waiting for data");
			}
		}

		/// <summary>
		/// 0 to 23500 starts an LDD graph capture of 23520 points: 23510 the LD current, a ramp from 0
		/// to 1 A, 23511 channel 2, half of it; then 23500 is 2 (finished).
		/// </summary>
		[WriteHook(23500)]
		private void CaptureGraph(SimParameter parameter, byte instance)
		{
			if ((int)parameter.Values[0] == 0)
			{
				int points = IntValue(23520);
				Parameters[23510].Values[0] = Enumerable.Range(0, points).Select(i => (float)i / points).ToArray();
				Parameters[23511].Values[0] = Enumerable.Range(0, points).Select(i => 0.5f * i / points).ToArray();
				parameter.Values[0] = 2;
			}
		}

		/// <summary>
		/// 1 to 1111 resets the device.
		/// </summary>
		[WriteHook(1111)]
		private void ResetByParameter(SimParameter parameter, byte instance)
		{
			if ((int)parameter.Values[0] == 1)
			{
				Restart();
			}
		}

		[Command("?MB")]
		private void MeBlob(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			switch (payload.ReadUint8())
			{
				case 0x01:
					BlobHeader = payload.ReadString(16);
					blobSize = (int)payload.ReadUint32();
					blobReceived.Clear();
					break;
				case 0x02:
					int offset = (int)payload.ReadUint32();
					byte[] piece = ReadBytes(payload, payload.ReadUint16());
					if (offset > blobReceived.Count || offset + piece.Length > blobSize)
					{
						throw new ServerErrorException(ServerError.OutOfRange);
					}
					blobReceived.RemoveRange(offset, blobReceived.Count - offset);
					blobReceived.AddRange(piece);
					break;
				case 0x03:
					Blob = blobReceived.ToArray();
					reply.AddUint32(LanreLioBlob.CalcCRC32(Blob));
					break;
				default:
					throw new ServerErrorException(ServerError.BadPayload);
			}
		}

		/// <summary>
		/// The flash takes writes only where it is erased (0xFF) or already holds the byte.
		/// </summary>
		[Command("?BC")]
		private void Bootloader(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			uint subCommand = payload.ReadUint32();
			if (subCommand != 0x01 && !bootloaderStarted)
			{
				throw new ServerErrorException(ServerError.NotSupported);
			}
			switch (subCommand)
			{
				case 0x01:
					bootloaderStarted = true;
					reply.AddUint32(FlashStart);
					reply.AddUint32(FlashSize);
					break;
				case 0x02:
					Array.Fill(Flash, (byte)0xFF);
					break;
				case 0x03:
					uint address = payload.ReadUint32();
					byte[] data = ReadBytes(payload, payload.ReadUint16());
					int at = FlashIndex(address, data.Length);
					if (data.Where((b, i) => Flash[at + i] != 0xFF && Flash[at + i] != b).Any())
					{
						throw new ServerErrorException(ServerError.ReadOnly);
					}
					data.CopyTo(Flash, at);
					break;
				case 0x04:
					address = payload.ReadUint32();
					int length = (int)payload.ReadUint32();
					reply.AddUint32(LanreLioBlob.CalcCRC32(new ArraySegment<byte>(Flash, FlashIndex(address, length), length)));
					break;
				case 0x05:
					bootloaderStarted = false;
					Restart();
					break;
				default:
					throw new ServerErrorException(ServerError.BadPayload);
			}
		}

		private static MeParType ElementType(ParType type)
		{
			return type switch
			{
				ParType.Int32 => MeParType.Int32,
				ParType.Float32 or ParType.Float32Array => MeParType.Float,
				ParType.Float64 or ParType.Float64Array => MeParType.Double,
				ParType.Int64 or ParType.Int64Array => MeParType.Int64,
				ParType.String => MeParType.String,
				_ => MeParType.BYTEARRAY,
			};
		}

		/// <summary>
		/// Reads a request's type; 0 (None) or the parameter's own type pass.
		/// </summary>
		/// <returns>The parameter's own type as it travels.</returns>
		private static byte CheckType(MemoryStream payload, SimParameter parameter)
		{
			byte type = payload.ReadUint8();
			byte own = (byte)(ElementType(parameter.Type) + 1);
			if (type != 0 && type != own)
			{
				throw new ServerErrorException(ServerError.WrongType);
			}
			return own;
		}

		private SimParameter ReadWritableParameter(MemoryStream payload, out byte instance)
		{
			SimParameter parameter = ReadParameter(payload, out instance);
			if (!parameter.Flags.HasFlag(ParFlags.Writable))
			{
				throw new ServerErrorException(ServerError.ReadOnly);
			}
			return parameter;
		}

		private static int FlashIndex(uint address, int length)
		{
			long at = (long)address - FlashStart;
			if (at < 0 || at + length > FlashSize)
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			return (int)at;
		}

		private void SetUpdateStatusText(string text)
		{
			Parameters[9000].Values[0] = text;
			Parameters[9001].Values[0] = IntValue(9001) + 1;
		}
	}
}
