using System;
using System.IO;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Frame on the wire, all printable ASCII:
	/// &lt;control&gt;&lt;address Uint8&gt;&lt;sequence number Uint16&gt;&lt;payload&gt;&lt;CRC Uint16&gt;&lt;CR&gt;.
	/// Requests start with '#' ('%' for the speed change), device replies with '!' and carry the
	/// request's address and sequence number. A reply with an empty payload acknowledges a set; a
	/// reply whose payload is '+' and a Uint8 error code is a server error.
	/// An instance collects received bytes into packets.
	/// </summary>
	public class LanreLioFrame
	{
		public const char ReplyControl = '!';
		public const char ServerErrorMark = '+';

		/// <summary>
		/// The longest payload, in characters, that a device takes or sends in one frame; longer data travels in pieces.
		/// </summary>
		public const int MaxPayloadLength = 1500;

		// Start char, address, sequence number and CRC: the shortest frame before the CR.
		private const int MinFrameLength = 1 + 2 + 4 + 4;

		private readonly string startChars;
		private readonly MemoryStream rxBuf = new MemoryStream();
		private bool started;

		/// <param name="startChars">Control chars that begin a frame, e.g. "!" for replies or "#%" for requests.</param>
		public LanreLioFrame(string startChars)
		{
			this.startChars = startChars;
		}

		/// <summary>
		/// CRC-16/CCITT: polynomial 0x1021, initial value 0x0000, no reflection, no final XOR.
		/// Taken over the whole buffer (0..Length), whatever its Position.
		/// </summary>
		public static ushort CalcCRC_CITT(MemoryStream buffer)
		{
			byte[] data = buffer.ToArray();
			ushort crc = 0x0000;
			for (int i = 0; i < data.Length; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
				}
			}
			return crc;
		}

		/// <summary>
		/// The complete frame, CRC and CR included. The payload is taken whole, whatever its Position.
		/// </summary>
		public static byte[] BuildFrame(char control, byte address, ushort seqNr, MemoryStream payload)
		{
			MemoryStream frame = new MemoryStream();
			frame.WriteByte((byte)control);
			frame.AddUint8(address);
			frame.AddUint16(seqNr);
			payload?.WriteTo(frame);
			frame.AddUint16(CalcCRC_CITT(frame));
			frame.WriteByte(13);
			return frame.ToArray();
		}

		/// <summary>
		/// Takes one received byte. Returns the packet (Payload at Position 0, CRC set, RcvType
		/// LanreLioPacketFail) when it completes a frame with a valid CRC, else null. Frames with a
		/// wrong CRC are dropped.
		/// </summary>
		public LanreLioPacket Add(byte rxByte)
		{
			if (startChars.IndexOf((char)rxByte) >= 0)
			{
				rxBuf.SetLength(0);
				rxBuf.WriteByte(rxByte);
				started = true;
				return null;
			}
			if (!started)
			{
				return null;
			}
			if (rxByte != 13)
			{
				rxBuf.WriteByte(rxByte);
				return null;
			}

			started = false;
			if (rxBuf.Length < MinFrameLength)
			{
				return null;
			}
			try
			{
				rxBuf.Position = rxBuf.Length - 4;
				ushort rxCRC = rxBuf.ReadUint16();
				rxBuf.SetLength(rxBuf.Length - 4);
				if (CalcCRC_CITT(rxBuf) != rxCRC)
				{
					return null;
				}
				rxBuf.Position = 0;
				LanreLioPacket packet = new LanreLioPacket();
				packet.Control = (char)rxBuf.ReadByte();
				packet.Address = rxBuf.ReadUint8();
				packet.SeqNr = rxBuf.ReadUint16();
				packet.CRC = rxCRC;
				packet.Payload = new MemoryStream();
				rxBuf.CopyTo(packet.Payload);
				packet.Payload.Position = 0;
				packet.RcvType = ERcvType.LanreLioPacketFail;
				return packet;
			}
			catch (ArgumentOutOfRangeException)
			{
				return null;
			}
		}

		public void Clear()
		{
			rxBuf.SetLength(0);
			started = false;
		}
	}
}
