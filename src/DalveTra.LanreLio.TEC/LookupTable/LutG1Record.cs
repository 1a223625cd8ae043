/*
 * Holds one lookup-table step in eight bytes: an instruction byte, a 24-bit Field1, and a 32-bit
 * Field2 read either as int or float. Explicit offsets overlay the storage, so GetIntArray can
 * hand out two 32-bit words for the CRC while GetBytes and SetBytes move the same eight bytes in
 * little-endian order.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace DalveTra.LanreLio.TEC.LookupTable
{
    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public class LutG1Record
    {
        [FieldOffset(0)]
        public byte Instruction;
        [FieldOffset(1)]
        private byte field1b0;
        [FieldOffset(2)]
        private byte field1b1;
        [FieldOffset(3)]
        private byte field1b2;
        /// <summary>
        /// Overlays bytes 0 to 3. On a little-endian host it equals Instruction | Field1 &lt;&lt;
        /// 8; for example, instruction 3 with Field1 100 gives 0x6403.
        /// </summary>
        [FieldOffset(0)]
        private int InstructionAndField1;
        [FieldOffset(4)]
        public int Field2Int;
        [FieldOffset(4)]
        public float Field2Float;

        /// <summary>
        /// Only the low 24 bits are kept, so setting 0x01234567 stores 0x234567.
        /// </summary>
        public uint Field1
        {
            get
            {
                return (uint)(field1b0 | field1b1 << 8 | field1b2 << 16);
            }
            set
            {
                field1b0 = (byte)(value & 0xFF);
                field1b1 = (byte)((value & 0xFF00) >> 8);
                field1b2 = (byte)((value & 0xFF0000) >> 16);
            }
        }

        public int[] GetIntArray()
        {
            return new int[] { InstructionAndField1, Field2Int };
        }

        public byte[] GetBytes()
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            writer.Write(Instruction);
            writer.Write(field1b0);
            writer.Write(field1b1);
            writer.Write(field1b2);
            writer.Write(Field2Int);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }
        public void SetBytes(byte[] buffer)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(buffer));
            Instruction = reader.ReadByte();
            field1b0 = reader.ReadByte();
            field1b1 = reader.ReadByte();
            field1b2 = reader.ReadByte();
            Field2Int = reader.ReadInt32();
        }
    }
}
