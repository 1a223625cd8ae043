using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DalveTra.LanreLio.Core.LanreLioBasicCmd;

namespace DalveTra.LanreLio.Core.Bootloader
{
	/// <summary>
	/// Writes an Intel-HEX firmware file into the device's flash with the bootloader command ?BC,
	/// Uint32 sub-command and its fields:
	///   0x01 BL_UPDATE_FLASH_WRITER_START                                -> Uint32 flash start address, Uint32 flash size
	///   0x02 BL_UPDATE_FLASH_WRITER_CLEARMEM                             -> empty once the flash is erased (up to 10 s)
	///   0x03 BL_UPDATE_FLASH_WRITER_WRITE  Uint32 address, Uint16 n, n x Uint8 -> empty
	///   0x04 BL_UPDATE_FLASH_WRITER_VERIFY Uint32 address, Uint32 length -> Uint32 CRC-32 of that flash (LanreLioBlob.CalcCRC32)
	///   0x05 BL_UPDATE_FLASH_WRITER_RUN                                  -> empty; then the device restarts with the new firmware
	/// </summary>
	public class HexBootloader
	{
		private const uint BL_UPDATE_FLASH_WRITER_START = 0x01;
		private const uint BL_UPDATE_FLASH_WRITER_CLEARMEM = 0x02;
		private const uint BL_UPDATE_FLASH_WRITER_WRITE = 0x03;
		private const uint BL_UPDATE_FLASH_WRITER_VERIFY = 0x04;
		private const uint BL_UPDATE_FLASH_WRITER_RUN = 0x05;

		// 0x03: "?BC", sub-command, address, n.
		private const int PieceSize = (LanreLioFrame.MaxPayloadLength - (3 + 8 + 8 + 4)) / 2;

		private readonly LanreLioQuerySet querySet;

		public HexBootloader(LanreLioQuerySet querySet)
		{
			this.querySet = querySet;
		}

		/// <summary>
		/// Reads the file (a FormatException tells what is wrong with it), then clears the flash, writes
		/// and verifies each block of the file and starts the new firmware.
		/// </summary>
		public void DownloadFirmwareFile(byte? Adr, string path, LanreLioG2Cmd.ProgressUpdateStatusCallback cb)
		{
			cb?.Invoke(-1, "Reading File...");
			List<(uint Address, List<byte> Data)> blocks = ReadHexFile(path);
			int total = blocks.Sum(b => b.Data.Count);
			Run("Firmware Download", Adr, () =>
			{
				MemoryStream flash = Command(Adr, BL_UPDATE_FLASH_WRITER_START, p => { });
				uint flashStart = flash.ReadUint32(), flashSize = flash.ReadUint32();
				if (blocks.Any(b => b.Address < flashStart || (ulong)b.Address + (ulong)b.Data.Count > (ulong)flashStart + flashSize))
				{
					throw new InvalidDataException($"The file holds data outside the device's flash (0x{flashStart:X8}, {flashSize} bytes)");
				}

				cb?.Invoke(0, "Clearing Memory...");
				Command(Adr, BL_UPDATE_FLASH_WRITER_CLEARMEM, p => { }, new LanreLioQuerySetSpecs { RxTimeout = TimeSpan.FromSeconds(10), NrOfReTrials = 1 });

				int written = 0;
				foreach (var block in blocks)
				{
					for (int offset = 0; offset < block.Data.Count; offset += PieceSize)
					{
						byte[] piece = block.Data.Skip(offset).Take(PieceSize).ToArray();
						Command(Adr, BL_UPDATE_FLASH_WRITER_WRITE, p => { p.AddUint32(block.Address + (uint)offset); p.AddUint16((ushort)piece.Length); p.AddByteArray(piece); });
						written += piece.Length;
						cb?.Invoke(98.0 * written / total, "Writing...");
					}
				}

				cb?.Invoke(99, "Verifying...");
				foreach (var block in blocks)
				{
					uint deviceCRC = Command(Adr, BL_UPDATE_FLASH_WRITER_VERIFY, p => { p.AddUint32(block.Address); p.AddUint32((uint)block.Data.Count); }).ReadUint32();
					if (deviceCRC != LanreLioBlob.CalcCRC32(block.Data))
					{
						throw new InvalidDataException($"Verify failed at 0x{block.Address:X8}");
					}
				}

				Command(Adr, BL_UPDATE_FLASH_WRITER_RUN, p => { });
				cb?.Invoke(100, "Firmware written, device restarts");
				return written;
			});
		}

		/// <summary>
		/// Intel HEX: lines ":" LL AAAA TT data CC (hex), LL data bytes at address AAAA, CC makes the
		/// byte sum 0. TT 00 data, 01 end of file, 02 extended segment address (x16), 04 extended
		/// linear address (upper 16 bits), 03/05 start address (the device's own, not used).
		/// </summary>
		/// <returns>The data in blocks of consecutive addresses, ascending.</returns>
		private static List<(uint Address, List<byte> Data)> ReadHexFile(string path)
		{
			SortedDictionary<uint, byte[]> records = new SortedDictionary<uint, byte[]>();
			uint baseAddress = 0;
			bool endOfFile = false;
			int lineNr = 0;
			foreach (string line in File.ReadLines(path).Select(l => l.Trim()))
			{
				lineNr++;
				if (line.Length == 0 || endOfFile)
				{
					continue;
				}
				byte[] record = line.StartsWith(':') && line.Length % 2 == 1 ? Convert.FromHexString(line.AsSpan(1)) : null;
				if (record == null || record.Length < 5 || record[0] != record.Length - 5)
				{
					throw new FormatException($"{path} line {lineNr}: no HEX record");
				}
				if (record.Sum(b => (int)b) % 256 != 0)
				{
					throw new FormatException($"{path} line {lineNr}: checksum wrong");
				}
				byte[] data = record[4..^1];
				switch (record[3])
				{
					case 0x00: records[baseAddress + (uint)(record[1] << 8 | record[2])] = data; break;
					case 0x01: endOfFile = true; break;
					case 0x02: baseAddress = (uint)(data[0] << 8 | data[1]) << 4; break;
					case 0x04: baseAddress = (uint)(data[0] << 8 | data[1]) << 16; break;
					case 0x03:
					case 0x05: break;
					default: throw new FormatException($"{path} line {lineNr}: unknown record type {record[3]:X2}");
				}
			}
			if (!endOfFile)
			{
				throw new FormatException($"{path}: no end of file record");
			}

			List<(uint Address, List<byte> Data)> blocks = new List<(uint Address, List<byte> Data)>();
			foreach (var record in records)
			{
				if (blocks.Count > 0 && blocks[^1].Address + blocks[^1].Data.Count == record.Key)
				{
					blocks[^1].Data.AddRange(record.Value);
				}
				else
				{
					blocks.Add((record.Key, new List<byte>(record.Value)));
				}
			}
			return blocks;
		}

		private MemoryStream Command(byte? address, uint subCommand, Action<MemoryStream> addFields, LanreLioQuerySetSpecs specs = null)
		{
			LanreLioPacket request = Request('#', address, "?BC");
			request.Payload.AddUint32(subCommand);
			addFields(request.Payload);
			return querySet.Query(request, specs).Payload;
		}
	}
}
