using System;
using System.Collections.Generic;
using System.IO;
using static DalveTra.LanreLio.Core.LanreLioBasicCmd;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Downloads a blob (e.g. an FPGA bitstream) that the device stores under a 16-char header:
	///   ?MB Uint8 0x01, 16 ASCII chars header, Uint32 size  -> empty; a new blob starts
	///   ?MB Uint8 0x02, Uint32 offset, Uint16 n, n x Uint8    -> empty; offset 0 .. the bytes received so far
	///   ?MB Uint8 0x03                                        -> Uint32 CRC-32 of the bytes received; the device keeps the blob
	/// The download fails when the device's CRC differs from the blob's.
	/// </summary>
	public class LanreLioBlob
	{
		// ?MB 0x02: "?MB", sub-command, offset, n.
		private const int PieceSize = (LanreLioFrame.MaxPayloadLength - (3 + 2 + 8 + 4)) / 2;

		private readonly LanreLioQuerySet querySet;

		public LanreLioBlob(LanreLioQuerySet querySet)
		{
			this.querySet = querySet;
		}

		/// <summary>
		/// CRC-32 as the device computes it: polynomial 0x04C11DB7, initial value 0xFFFFFFFF, MSB first, no final XOR.
		/// </summary>
		public static uint CalcCRC32(IEnumerable<byte> data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc ^= (uint)b << 24;
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
				}
			}
			return crc;
		}

		/// <param name="header16">The blob's kind, 16 chars, e.g. "FPGA BITSTREAM  ".</param>
		public void DownloadMeBlob(byte? Adr, string header16, byte[] blob, LanreLioG2Cmd.ProgressUpdateStatusCallback cb)
		{
			Run("Download ME Blob", Adr, () =>
			{
				if (header16.Length != 16)
				{
					throw new ArgumentException("The header must have 16 chars", nameof(header16));
				}
				cb?.Invoke(0, "Starting...");
				Command(Adr, 0x01, p => { p.AddString(header16); p.AddUint32((uint)blob.Length); });
				for (int offset = 0; offset < blob.Length; offset += PieceSize)
				{
					byte[] piece = blob[offset..Math.Min(blob.Length, offset + PieceSize)];
					Command(Adr, 0x02, p => { p.AddUint32((uint)offset); p.AddUint16((ushort)piece.Length); p.AddByteArray(piece); });
					cb?.Invoke(99.0 * (offset + piece.Length) / blob.Length, "Downloading...");
				}
				cb?.Invoke(99, "Verifying...");
				uint deviceCRC = Command(Adr, 0x03, p => { }).ReadUint32();
				if (deviceCRC != CalcCRC32(blob))
				{
					throw new InvalidDataException($"The device received the blob with CRC {deviceCRC:X8}, sent {CalcCRC32(blob):X8}");
				}
				cb?.Invoke(100, "Done");
				return deviceCRC;
			});
		}

		private MemoryStream Command(byte? address, byte subCommand, Action<MemoryStream> addFields)
		{
			LanreLioPacket request = Request('#', address, "?MB");
			request.Payload.AddUint8(subCommand);
			addFields(request.Payload);
			return querySet.Query(request).Payload;
		}
	}
}
