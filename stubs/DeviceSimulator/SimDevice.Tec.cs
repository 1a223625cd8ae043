// Part of the device stand-in (see Program.cs): the TEC's lookup table download ?LT and its run
// parameters 52000-52002 (field layouts in the TEC library's LutG1Cmd), and the live stream ?RS (the TEC library's
// CRTVStreamCmd and CRTVStreamData).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalveTra.LanreLio.Core;

namespace DalveTra.DeviceSimulator
{
	public partial class SimDevice
	{
		// Lookup table status (52002) as the TEC library's LutG1Status numbers it.
		private const int LutG1NotValid = 1;
		private const int LutG1Ready = 3;
		private const int LutG1Executing = 4;
		private const int LutG1PageSize = 256;
		private const byte LutG1EofInstruction = 254;

		/// <summary>
		/// While captures are configured the stream gets one package each tick.
		/// </summary>
		private const int StreamTickMs = 10;
		private const int StreamRingSize = 16384;

		private readonly Stopwatch streamClock = Stopwatch.StartNew();
		private readonly List<byte> streamRing = new List<byte>();
		private long streamRingStart;
		private long streamTick;
		private ushort streamConfigId;
		private bool streamSyncPending;
		private (SimParameter Parameter, byte Instance, long Inhibit, long Last)[] streamCaptures = new (SimParameter, byte, long, long)[0];

		/// <summary>
		/// The 8-byte records that the ?LT pages brought, zero-padded to whole pages.
		/// </summary>
		public List<byte> LutG1Table { get; } = new List<byte>();

		/// <summary>
		/// ?LT Uint4 1, Uint32 page, 256 bytes (8-byte records, zero-padded) -> Uint4 2 (accepted);
		/// ?LT Uint4 2 -> Uint4 0 (analysis done): the table runs to its first EOF record, whose
		/// field 2 must hold the CRC of the records before it; 52002 becomes Ready, else NotValid.
		/// </summary>
		[Command("?LT")]
		private void LookupTableG1(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			switch (payload.ReadUint4())
			{
				case 0x01:
					int offset = (int)payload.ReadUint32() * LutG1PageSize;
					byte[] page = ReadBytes(payload, LutG1PageSize);
					if (offset > LutG1Table.Count)
					{
						throw new ServerErrorException(ServerError.OutOfRange);
					}
					LutG1Table.RemoveRange(offset, LutG1Table.Count - offset);
					LutG1Table.AddRange(page);
					reply.AddUint4(2);
					break;
				case 0x02:
					byte[] table = LutG1Table.ToArray();
					int eof = Enumerable.Range(0, table.Length / 8).FirstOrDefault(r => table[r * 8] == LutG1EofInstruction, -1);
					bool valid = eof >= 0 && BitConverter.ToUInt32(table, eof * 8 + 4) ==
						CrcOfWords(Enumerable.Range(0, eof * 2).Select(w => BitConverter.ToUInt32(table, w * 4)));
					Array.Fill(Parameters[52002].Values, valid ? LutG1Ready : LutG1NotValid);
					reply.AddUint4(0);
					break;
				default:
					throw new ServerErrorException(ServerError.BadPayload);
			}
		}

		/// <summary>
		/// 1 to 52000 starts a Ready table.
		/// </summary>
		[WriteHook(52000)]
		private void StartLookupTable(SimParameter parameter, byte instance)
		{
			if ((int)parameter.Values[instance - 1] == 1 && (int)Parameters[52002].Values[instance - 1] == LutG1Ready)
			{
				Parameters[52002].Values[instance - 1] = LutG1Executing;
			}
		}

		/// <summary>
		/// 1 to 52001 stops an executing table, which is Ready again.
		/// </summary>
		[WriteHook(52001)]
		private void StopLookupTable(SimParameter parameter, byte instance)
		{
			if ((int)parameter.Values[instance - 1] == 1 && (int)Parameters[52002].Values[instance - 1] == LutG1Executing)
			{
				Parameters[52002].Values[instance - 1] = LutG1Ready;
			}
		}

		/// <summary>
		/// ?RS Uint8 0 (stream), then the action:
		///   0                                   -> Uint32 position of the stream's end
		///   1 Uint32 start, Uint16 max length   -> Uint16 n, Uint8 continue (0 end, 1 more, 2 start no longer
		///                                          in the ring), n x Uint8 stream bytes from start on
		///   2 Uint16 config id, Uint8 n, n x (Uint16 id, Uint8 inst, Uint16 inhibit time in 10 us)
		///                                       -> one Uint8 error code per capture (one with n = 0); all 0 takes them
		///   3                                   -> empty; the next package is a sync package
		/// The stream: packages 88 00 (88 01 sync), payload, 88 10, a 0x88 in the payload doubled; its end
		/// (position and reads) stops before the newest package's last byte, which the device is still writing. Payload:
		/// (sync: Uint16 config id,) Uint16 time in 10 us, then the captures due (a sync package: all) as
		/// item = index and a float, or index | 0x80, MeParType + 1 and the value; little endian.
		/// </summary>
		[Command("?RS")]
		private void Stream(LanreLioPacket request, MemoryStream payload, MemoryStream reply)
		{
			if (payload.ReadUint8() != 0)
			{
				throw new ServerErrorException(ServerError.NotSupported);
			}
			AdvanceStream();
			long end = streamRingStart + streamRing.Count - Math.Min(1, streamRing.Count);
			switch (payload.ReadUint8())
			{
				case 0:
					reply.AddUint32((uint)end);
					break;
				case 1:
					long start = payload.ReadUint32();
					int count = (int)Math.Min(Math.Min(end - start, payload.ReadUint16()), (LanreLioFrame.MaxPayloadLength - 8) / 2);
					if (start > end)
					{
						throw new ServerErrorException(ServerError.OutOfRange);
					}
					bool lost = start < streamRingStart;
					reply.AddUint16((ushort)(lost ? 0 : count));
					reply.AddUint8((byte)(lost ? 2 : start + count < end ? 1 : 0));
					reply.AddByteArray(lost ? new byte[0] : streamRing.GetRange((int)(start - streamRingStart), count).ToArray());
					break;
				case 2:
					ConfigureStream(payload, reply);
					break;
				case 3:
					streamSyncPending = true;
					break;
				default:
					throw new ServerErrorException(ServerError.BadPayload);
			}
		}

		private void ConfigureStream(MemoryStream payload, MemoryStream reply)
		{
			ushort configId = payload.ReadUint16();
			var captures = new (SimParameter Parameter, byte Instance, long Inhibit, long Last)[payload.ReadUint8()];
			byte[] codes = new byte[Math.Max(1, captures.Length)];
			for (int i = 0; i < captures.Length; i++)
			{
				ushort id = payload.ReadUint16();
				byte instance = payload.ReadUint8();
				Parameters.TryGetValue(id, out SimParameter parameter);
				captures[i] = (parameter, instance, payload.ReadUint16(), long.MinValue / 2);
				codes[i] = parameter == null || instance < 1 || instance > parameter.Values.Length ? ServerError.NotSupported :
					parameter.Type > ParType.Int64 ? ServerError.WrongType : (byte)0;
			}
			reply.AddByteArray(codes);
			if (codes.All(c => c == 0))
			{
				streamConfigId = configId;
				streamCaptures = captures;
			}
		}

		/// <summary>
		/// Adds the packages of the ticks since the last call (at most one second of them) with the
		/// values the parameter memory holds.
		/// </summary>
		private void AdvanceStream()
		{
			long now = streamClock.ElapsedMilliseconds / StreamTickMs;
			for (long tick = Math.Max(streamTick + 1, now - 1000 / StreamTickMs); tick <= now && streamCaptures.Length > 0; tick++)
			{
				long time = tick * StreamTickMs * 100;
				List<byte> package = new List<byte>();
				if (streamSyncPending)
				{
					package.AddRange(BitConverter.GetBytes(streamConfigId));
				}
				package.AddRange(BitConverter.GetBytes((ushort)time));
				for (int i = 0; i < streamCaptures.Length; i++)
				{
					ref var capture = ref streamCaptures[i];
					if (streamSyncPending || time - capture.Last >= capture.Inhibit)
					{
						capture.Last = time;
						object value = capture.Parameter.Values[capture.Instance - 1];
						package.AddRange(value is float ? new[] { (byte)i } : new[] { (byte)(i | 0x80), (byte)(ElementType(capture.Parameter.Type) + 1) });
						package.AddRange(value switch
						{
							float f => BitConverter.GetBytes(f),
							int n => BitConverter.GetBytes(n),
							double d => BitConverter.GetBytes(d),
							_ => BitConverter.GetBytes((long)value),
						});
					}
				}
				streamRing.AddRange(new byte[] { 0x88, (byte)(streamSyncPending ? 0x01 : 0x00) });
				streamRing.AddRange(package.SelectMany(b => b == 0x88 ? new byte[] { b, b } : new[] { b }));
				streamRing.AddRange(new byte[] { 0x88, 0x10 });
				streamSyncPending = false;
			}
			streamTick = now;
			int drop = Math.Max(0, streamRing.Count - StreamRingSize);
			streamRing.RemoveRange(0, drop);
			streamRingStart += drop;
		}

		/// <summary>
		/// CRC-32 (poly 0x04C11DB7, start 0xFFFFFFFF, no final XOR) that takes each word whole: XORed
		/// in, then 32 shifts.
		/// </summary>
		private static uint CrcOfWords(IEnumerable<uint> words)
		{
			uint crc = 0xFFFFFFFF;
			foreach (uint word in words)
			{
				crc ^= word;
				for (int bit = 0; bit < 32; bit++)
				{
					crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
				}
			}
			return crc;
		}
	}
}
