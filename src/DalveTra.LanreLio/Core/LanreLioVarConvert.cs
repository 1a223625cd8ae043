/*
 * Writes values as ASCII hex digits into a MemoryStream and reads them back from its current
 * position, so a payload is parsed by calling the Read methods in the same field order as the Add
 * methods. Every number passes through AddHex and ReadHex with a fixed digit count. Signed and
 * floating values are first reinterpreted as unsigned bits, so their exact bit pattern survives
 * the round trip.
 */
using System;
using System.IO;
using System.Text;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Payload codec. Numbers are hex ASCII, most significant digit first (upper case written,
	/// either case read): Uint4 = 1 char, Uint8 = 2, Uint16 = 4, Uint32/Int32/Float32 = 8,
	/// Int64/Float64 = 16. Floats are their IEEE-754 bit pattern; byte arrays are 2 chars per
	/// byte; strings are raw ASCII. Reads consume from the stream's Position; a missing or
	/// invalid character throws ArgumentOutOfRangeException.
	/// </summary>
	public static class LanreLioVarConvert
	{
		public static void AddString(this MemoryStream stream, string value)
		{
			// Encoding.ASCII turns each non-ASCII character into '?'. No length is written, so the
			// reader must know it in advance.
			byte[] bytes = Encoding.ASCII.GetBytes(value);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Only the low four bits are written, so 0x1A goes out as "A".
		/// </summary>
		public static void AddUint4(this MemoryStream stream, byte value) => AddHex(stream, value, 1);

		public static void AddUint8(this MemoryStream stream, byte value) => AddHex(stream, value, 2);

		public static void AddUint16(this MemoryStream stream, ushort value) => AddHex(stream, value, 4);

		public static void AddUint32(this MemoryStream stream, uint value) => AddHex(stream, value, 8);

		/// <summary>
		/// Negative values go out as two's complement: -1 becomes FFFFFFFF, and ReadInt32's cast
		/// turns that back into -1.
		/// </summary>
		public static void AddInt32(this MemoryStream stream, int value) => AddHex(stream, (uint)value, 8);

		public static void AddInt64(this MemoryStream stream, long value) => AddHex(stream, (ulong)value, 16);

		public static void AddFloat32(this MemoryStream stream, float value) => AddHex(stream, BitConverter.SingleToUInt32Bits(value), 8);

		public static void AddFloat64(this MemoryStream stream, double value) => AddHex(stream, BitConverter.DoubleToUInt64Bits(value), 16);

		public static void AddByteArray(this MemoryStream stream, byte[] value)
		{
			foreach (byte b in value)
			{
				AddHex(stream, b, 2);
			}
		}

		public static string ReadString(this MemoryStream stream, int length)
		{
			byte[] bytes = new byte[length];
			// A MemoryStream returns fewer bytes than asked for only at its end, so a short count
			// means the payload ran out.
			if (stream.Read(bytes, 0, length) != length)
			{
				throw new ArgumentOutOfRangeException(nameof(length), "Payload too short");
			}
			return Encoding.ASCII.GetString(bytes);
		}

		public static uint ReadUint4(this MemoryStream stream) => (uint)ReadHex(stream, 1);

		public static byte ReadUint8(this MemoryStream stream) => (byte)ReadHex(stream, 2);

		public static ushort ReadUint16(this MemoryStream stream) => (ushort)ReadHex(stream, 4);

		public static uint ReadUint32(this MemoryStream stream) => (uint)ReadHex(stream, 8);

		public static int ReadInt32(this MemoryStream stream) => (int)(uint)ReadHex(stream, 8);

		public static long ReadInt64(this MemoryStream stream) => (long)ReadHex(stream, 16);

		public static float ReadFloat32(this MemoryStream stream) => BitConverter.UInt32BitsToSingle((uint)ReadHex(stream, 8));

		public static double ReadFloat64(this MemoryStream stream) => BitConverter.UInt64BitsToDouble(ReadHex(stream, 16));

		private static void AddHex(MemoryStream stream, ulong value, int digits)
		{
			// Highest nibble first: 0x3C with 2 digits gives '3' at shift 4, then 'C' at shift 0.
			for (int shift = (digits - 1) * 4; shift >= 0; shift -= 4)
			{
				stream.WriteByte((byte)"0123456789ABCDEF"[(int)((value >> shift) & 0xF)]);
			}
		}

		private static ulong ReadHex(MemoryStream stream, int digits)
		{
			ulong value = 0;
			for (int i = 0; i < digits; i++)
			{
				// ReadByte gives -1 at the end of the stream; that value matches no digit range,
				// so it is reported as a payload that is too short.
				int c = stream.ReadByte();
				int nibble = c >= '0' && c <= '9' ? c - '0' : c >= 'A' && c <= 'F' ? c - 'A' + 10 : c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
				if (nibble < 0)
				{
					throw new ArgumentOutOfRangeException(nameof(stream), c < 0 ? "Payload too short" : $"Invalid hex character '{(char)c}'");
				}
				// Each digit shifts in four bits, so 16 digits fill all 64 bits. The callers'
				// casts keep only the width they asked for.
				value = (value << 4) | (uint)nibble;
			}
			return value;
		}
	}
}
