/*
 * Reassembles LanreLio frames from raw received bytes and turns reply packets back into frame
 * bytes. BytesToPacket collects bytes in localRxBuf from a start character up to a carriage
 * return, checks the trailing CRC and parses control character, address, sequence number and
 * payload. Because the buffer is a field, a frame split across several reads is joined by calling
 * it again on the same instance. PacketToStream writes the reverse layout, ending with the CRC and
 * byte 13.
 */
using DalveTra.LanreLio.Core;
using System;
using System.IO;

namespace DalveTra.LanreLio.DeviceServer.TcpService;

public class LanreLioFrameSlave
{
	private MemoryStream localRxBuf = new MemoryStream();

	/// <summary>
	/// Takes the bytes of rx up to the first complete frame and returns its packet; rx is left
	/// holding the bytes after that frame (empty when no frame completed).
	/// </summary>
	public LanreLioPacket BytesToPacket(ref Span<byte> rx)
	{
		LanreLioPacket receivePacket = new LanreLioPacket();
		for (int i = 0; i < rx.Length; i++)
		{
			byte readByte = rx[i];

			try
			{
				// A '#' or '%' always starts a fresh frame and drops any partial frame buffered
				// before it.
				if (readByte == Convert.ToByte('#') || readByte == Convert.ToByte('%'))
				{
					//Start new message
					localRxBuf.SetLength(0);
					localRxBuf.WriteByte(readByte);
				}
				else if (readByte == 13 && localRxBuf.Length >= 13)
				{
					//Ending new message

					//Read and Remove CRC from buffer
					localRxBuf.Position = localRxBuf.Length - 4;
					// The last four buffered bytes hold the CRC; they are cut off so the CRC is
					// computed over the rest only.
					ushort rxCRC16 = LanreLioVarConvert.ReadUint16(localRxBuf);
					localRxBuf.SetLength(localRxBuf.Length - 4);

					//Check CRC
					if (LanreLioFrame.CalcCRC_CITT(localRxBuf) != rxCRC16)
					{
						// A frame with a wrong CRC is skipped, and scanning goes on with the next
						// byte.
						continue;
					}
					localRxBuf.Position = 0;

					//read packet type
					receivePacket.Control = LanreLioVarConvert.ReadString(localRxBuf, 1)[0];
					//Adress
					receivePacket.Address = LanreLioVarConvert.ReadUint8(localRxBuf);
					//SeqNr
					receivePacket.SeqNr = LanreLioVarConvert.ReadUint16(localRxBuf);
					//Payload
					receivePacket.Payload = new MemoryStream();
					localRxBuf.CopyTo(receivePacket.Payload);
					receivePacket.Payload.Position = 0;

					// HandlerTask processes only packets with this RcvType; a return from the end
					// of the loop keeps the RcvType of a new LanreLioPacket.
					receivePacket.RcvType = ERcvType.LanreLioPacketFail;
					// rx is advanced past the carriage return, so the caller can pass the rest
					// back in to get the next frame.
					rx = rx.Slice(i + 1);
					return receivePacket;
				}
				else if (localRxBuf.Length < 1 + 2 + 4 + LanreLioFrame.MaxPayloadLength + 4)
				{
					// Kept up to the longest frame (start char, address, sequence number, at most
					// MaxPayloadLength payload characters, CRC); bytes past it are dropped and its CRC fails.
					localRxBuf?.WriteByte(readByte);
				}
			}
			catch (ArgumentOutOfRangeException)
			{
			}
		}

		rx = Span<byte>.Empty;
		return receivePacket;
	}

	public static MemoryStream PacketToStream(LanreLioPacket packet)
	{
		MemoryStream txStream = new MemoryStream();

		// Address, SeqNr and CRC are cast with the null-forgiving operator, so the packet must
		// have all three set.
		txStream.WriteByte(Convert.ToByte(packet.Control));
		LanreLioVarConvert.AddUint8(txStream, (byte)packet.Address!);
		LanreLioVarConvert.AddUint16(txStream, (ushort)packet.SeqNr!);

		// write payload
		packet.Payload?.WriteTo(txStream);

		LanreLioVarConvert.AddUint16(txStream, (ushort)packet.CRC!);
		txStream.WriteByte(13);

		return txStream;
	}
}
