/*
 * Describes a lock on one parameter, identified by a 16-bit ID and an instance byte, and converts
 * it to and from a fixed-size record. The record is the base header (type ID 3, length 4), then
 * the ID (2 bytes), the instance (1 byte) and the lock flag (1 byte). ParameterName is used only
 * for display and is not part of the record, so a deserialized instance keeps it empty.
 */
using System;
using System.IO;

namespace DalveTra.CoSoG2.CustLock.Descriptors
{
    public class MeParIdLockDescriptor : CustLockBase
    {
        #region Constants
        public const int TypeID = 3;
        #endregion

        #region Properties
        public ushort MeParId;

        public byte MeParInst;

        public string ParameterName = "";

        public bool IsLocked;
        #endregion // Properties

        #region Constructor 

        public MeParIdLockDescriptor()
            : base()
        {
            this.SerializedContentTypeId = MeParIdLockDescriptor.TypeID;
            // The length is fixed at 4: two bytes for the ID plus one each for the instance and
            // the flag.
            this.SerializedContentLength = 4;
        }
        public MeParIdLockDescriptor(ushort meParId, byte meParInst, bool isLocked, string parameterName = "")
            : base()
        {
            this.SerializedContentTypeId = MeParIdLockDescriptor.TypeID;
            this.SerializedContentLength = 4;
            this.MeParId = meParId;
            this.MeParInst = meParInst;
            this.IsLocked = isLocked;
            this.ParameterName = parameterName;
        }

        #endregion // Constructor

        #region Base class implementation

        /// <summary>
        /// For Pretty printing in "Lock Selection"
        /// </summary>
        /// <returns>Some info</returns>
        public override string ToString()
        {
            return String.Format("{0}", this.ParameterName);
        }

        internal override void SerializeContent(MemoryStream memoryStream)
        {
            this.SerializeBaseValues(memoryStream);

            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            binaryWriter.Write(this.MeParId);
            binaryWriter.Write(this.MeParInst);
            binaryWriter.Write(this.IsLocked);
        }

        internal override void DeserializeContent(MemoryStream memoryStream)
        {
            this.DeserializeBaseValues(memoryStream);

            BinaryReader binaryReader = new BinaryReader(memoryStream);
            // The fields are read in the order SerializeContent writes them, whatever the length
            // byte in the header says.
            this.MeParId = binaryReader.ReadUInt16();
            this.MeParInst = binaryReader.ReadByte();
            this.IsLocked = binaryReader.ReadBoolean();
        }
        #endregion // Base class implementation
    }
}
