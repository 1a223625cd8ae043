/*
 * Computes a 32-bit CRC over a stream made of whole 32-bit words, shifting the most significant
 * bit first with no final inversion.
 */
using System.IO;

namespace DalveTra.Lib
{
    public static class CRC32
    {
        const uint CRC32_INIT = 0xFFFFFFFF;
        const uint CRC32_POLYNOMIAL = 0x04C11DB7;

        public static uint Calculate(MemoryStream image)
        {
            var reader = new BinaryReader(image);
            if (image.Length % 4 != 0) throw new System.DataMisalignedException("The image length must be a multiple of 4!");
            // Reading restarts from the beginning whatever the stream's position. An empty stream
            // yields the initial 0xFFFFFFFF, and a 6-byte stream is rejected above.
            image.Position = 0;
            var crc = CRC32_INIT;
            for (var i = 0; i < image.Length / 4; i++)
            {
                // BinaryReader reads each word little-endian, so the bytes 01 02 03 04 enter as
                // 0x04030201.
                crc = AddWord(crc, reader.ReadUInt32());
            }
            return crc;
        }

        private static uint AddWord(uint CRC, uint Data)
        {
            CRC = CRC ^ Data;

            for (var i = 0; i < 32; i++)
            {
                if ((CRC & 0x80000000) != 0)
                {
                    CRC = (CRC << 1) ^ CRC32_POLYNOMIAL;
                }
                else
                {
                    CRC <<= 1;
                }
            }
            return CRC;
        }
    }
}
