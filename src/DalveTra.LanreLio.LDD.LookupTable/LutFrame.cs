/*
 * Captures a table's serialized frame bytes and instance number once at construction, so later
 * record changes are not reflected.
 */
using System.Collections.Generic;

namespace DalveTra.LanreLio.LDD.LookupTable
{
    internal class LutFrame
    {
        internal List<byte> Bytes;
        internal byte TableInst;

        internal LutFrame(LutTable table)
        {
            this.Bytes = table.ToFrameBytes();
            this.TableInst = table.Instance;
        }

        internal int Length()
        {
            return this.Bytes.Count;
        }
    }
}
