// Part of the device stand-in (see Program.cs): the LDD-112x lookup table download ?TD (field
// layout in LookupTable's LutLDD112x, table frame in its LutTable).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalveTra.LanreLio.Core;

namespace DalveTra.DeviceSimulator
{
	public partial class SimDevice
	{
		private const int LutPageSize = 256;

		private readonly Dictionary<byte, List<byte>> lutFramesReceived = new Dictionary<byte, List<byte>>();
		private bool lutTablesOk;

		/// <summary>
		/// The tables (instances 1-4) of the last download whose frames were all valid.
		/// </summary>
		public Dictionary<byte, float[]> LookupTables { get; } = new Dictionary<byte, float[]>();

		/// <summary>
		/// ?TD Uint8 1, Uint8 instance, Int32 byte offset, 256 x Uint8 (a page of the table frame) -> Uint8 3 (next page);
		/// ?TD Uint8 2 (commit) -> Uint8 3: checks every frame received (Int32 CRC of the bytes from 4 to
		/// the data size, Int32 data size = 12 + 4 n, Int32 0, n x Float32; little endian);
		/// ?TD Uint8 0 (status) -> Uint8 0 tables OK and taken, 1 not OK.
		/// </summary>
		[Command("?TD")]
		private void LookupTableDownload(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			switch (payload.ReadUint8())
			{
				case 0x01:
					byte instance = payload.ReadUint8();
					int offset = payload.ReadInt32();
					byte[] page = ReadBytes(payload, LutPageSize);
					if (offset == 0 && instance >= 1 && instance <= 4)
					{
						lutFramesReceived[instance] = new List<byte>();
					}
					if (!lutFramesReceived.TryGetValue(instance, out List<byte> frame) || offset != frame.Count)
					{
						throw new ServerErrorException(ServerError.OutOfRange);
					}
					frame.AddRange(page);
					reply.AddUint8(0x03);
					break;
				case 0x02:
					Dictionary<byte, float[]> tables = lutFramesReceived.ToDictionary(f => f.Key, f => LutRecords(f.Value.ToArray()));
					lutTablesOk = tables.Count > 0 && tables.Values.All(t => t != null);
					if (lutTablesOk)
					{
						foreach (var (tableInstance, records) in tables)
						{
							LookupTables[tableInstance] = records;
						}
					}
					lutFramesReceived.Clear();
					reply.AddUint8(0x03);
					break;
				case 0x00:
					reply.AddUint8((byte)(lutTablesOk ? 0x00 : 0x01));
					break;
				default:
					throw new ServerErrorException(ServerError.BadPayload);
			}
		}

		/// <summary>
		/// The records of a valid frame, else null.
		/// </summary>
		private static float[] LutRecords(byte[] frame)
		{
			int size = BitConverter.ToInt32(frame, 4);
			bool valid = size >= 12 && size <= frame.Length && size % 4 == 0 &&
				BitConverter.ToUInt32(frame, 0) == CrcOfWords(frame.Take(size).Skip(4).Select(b => (uint)b));
			return valid ? Enumerable.Range(0, (size - 12) / 4).Select(i => BitConverter.ToSingle(frame, 12 + 4 * i)).ToArray() : null;
		}
	}
}
