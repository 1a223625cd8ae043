/*
 * Reads and writes big-endian integers and floating-point values on a plain Stream, one byte at a
 * time. For multi-byte values it relies on BitConverter's host byte order and reverses the bytes,
 * so the stream order is big-endian on a little-endian host. Neither class owns or closes the
 * stream.
 */
using System;
using System.IO;
using System.Text;

namespace DalveTra.Core.StreamHelper
{
  public class BinaryReaderBigEndian
  {
    private Stream stream;

    public BinaryReaderBigEndian(Stream stream)
    {
      this.stream = stream;
    }
    public byte ReadByte()
    {
      return (byte) stream.ReadByte();
    }
    /// <summary>
    /// Copies the bytes in stream order with no reversal, so byte arrays keep their layout.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
      byte[] result = new byte[count];
      for (int i = 0; i < count; i++)
      {
        result[i] = (byte) stream.ReadByte();
      }
      return result;
    }
    public short ReadInt16()
    {
      return BitConverter.ToInt16(ReadReverseOrderedBytes(stream, 2), 0);
    }
    public int ReadInt32()
    {
      return BitConverter.ToInt32(ReadReverseOrderedBytes(stream, 4), 0);
    }
    public long ReadInt64()
    {
      return BitConverter.ToInt64(ReadReverseOrderedBytes(stream, 8), 0);
    }
    public ushort ReadUInt16()
    {
      return BitConverter.ToUInt16(ReadReverseOrderedBytes(stream, 2), 0);
    }
    public uint ReadUInt32()
    {
      return BitConverter.ToUInt32(ReadReverseOrderedBytes(stream, 4), 0);
    }
    public ulong ReadUInt64()
    {
      return BitConverter.ToUInt64(ReadReverseOrderedBytes(stream, 8), 0);
    }
    public float ReadSingle()            // Single is little endian
    {
      return BitConverter.ToSingle(ReadReverseOrderedBytes(stream, 4), 0);
    }
    public double ReadDouble()          // Double is little endian
    {
      return BitConverter.ToDouble(ReadReverseOrderedBytes(stream, 8), 0);
    }

    /// <summary>
    /// Fills the array from its end, so the first byte read lands last. For example, the stream
    /// bytes 0x01 0x02 become [0x02, 0x01], and ToInt16 on a little-endian host reads this as
    /// 0x0102 = 258.
    /// </summary>
    private byte[] ReadReverseOrderedBytes(Stream inputStream, int nrOfBytes)
    {
      byte[] reversedBytes = new byte[nrOfBytes];
      for (int i = 0; i < nrOfBytes; i++)
      {
        reversedBytes[(nrOfBytes - i - 1)] = (byte) stream.ReadByte();
      }
      return reversedBytes;
    }
  }

  public class BinaryWriterBigEndian
  {
    private Stream stream;

    public BinaryWriterBigEndian(Stream stream)
    {
      this.stream = stream;
    }
    public void Write(byte value)
    {
      stream.WriteByte(value);
    }
    public void Write(ushort value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(uint value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(ulong value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(short value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(int value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(long value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(float value)        // Single is little endian
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }
    public void Write(double value)
    {
      WriteReverseOrderedBytes(BitConverter.GetBytes(value));
    }

    /// <summary>
    /// Writes the host-order array from last to first. For example, (ushort)258 gives GetBytes
    /// [0x02, 0x01], and the stream receives 0x01 then 0x02.
    /// </summary>
    private void WriteReverseOrderedBytes(byte[] inBytes)
    {
      for (int i = 0; i < inBytes.Length; i++)
      {
        stream.WriteByte(inBytes[inBytes.Length - i - 1]);
      }
    }
  }
}
