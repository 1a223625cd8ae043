/*
 * Holds one instance's float records and serializes them into the frame bytes that LutFrame
 * captures for download. ToFrameBytes writes a 12-byte header (checksum, total size, optional-data
 * size of zero), then each record as four bytes. It then overwrites the checksum slot with a CRC
 * over everything after it. GetLUTRecords returns the Records list itself, so callers share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalveTra.LanreLio.LDD.LookupTable
{
    /// <summary>
    /// A lookup table.
    /// </summary>
    public class LutTable
    {
        internal byte Instance;
        internal bool Finished;
        internal List<float> Records = new List<float>();
        private const int LUT_HEADER_SIZE = 12;

        internal LutTable(byte tableInst)
        {
            this.Instance = tableInst;
        }

        /// <summary>
        /// Returns the records of the lookup table.
        /// </summary>
        /// <returns>The list of float values of this instance.</returns>
        public List<float> GetLUTRecords()
        {
            return Records;
        }

        internal List<byte> ToFrameBytes()
        {
            int checksum = 0;
            // The size counts the header as well, so three records give 3 * 4 + 12 = 24.
            int dataSize = this.Length() * sizeof(float) + LUT_HEADER_SIZE;
            int optionalDataS = 0;

            List<byte> data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(checksum));
            data.AddRange(BitConverter.GetBytes(dataSize));
            data.AddRange(BitConverter.GetBytes(optionalDataS));
            foreach (float r in this.Records)
            {
                data.AddRange(BitConverter.GetBytes(r));
            }

            // The CRC skips the first four bytes, the still-zero checksum placeholder, and so
            // starts at the size field.
            checksum = (int)LUT_CalcCrc(data.Skip(sizeof(uint)));
            byte[] checksumBytes = BitConverter.GetBytes(checksum);
            for (int i = 0; i < 4; i++)
            {
                data[i] = checksumBytes[i];
            }

            return data;
        }

        internal int Length()
        {
            return this.Records.Count();
        }

        //this helper function computes a 32bit CRC (polynominal 0x4c11db7) of the given input
        private static uint LUT_CalcCrc(IEnumerable<byte> input)
        {
            uint crc = 0xffffffff;
            foreach (byte b in input)
            {
                crc = CRC32Calc(crc, b);
            }

            return crc;
        }

        /// <summary>
        /// Each byte is XORed into the low bits and the register is then shifted 32 times. The CRC
        /// therefore works as on 32-bit words, with no final XOR.
        /// </summary>
        private static uint CRC32Calc(uint CRC, uint data)
        {
            CRC ^= data;
            for (int j = 0; j < 32; j++)
            {
                if (((CRC & 0x80000000) != 0))
                {
                    CRC = ((CRC << 1) ^ 0x4C11DB7) & 0xffffffff;
                }
                else
                {
                    CRC = (CRC << 1) & 0xffffffff;
                }
            }

            return CRC;
        }
    }
}
