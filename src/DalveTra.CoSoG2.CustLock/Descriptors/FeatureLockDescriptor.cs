/*
 * Describes a named feature and whether it is locked, and converts it to and from a byte record in
 * a shared MemoryStream. The record is the base header (type ID byte 1, then a length byte), then
 * the feature name as ASCII bytes, then one boolean byte. SerializeContent sets the length before
 * it writes the header, and DeserializeContent uses the length it reads back to size the name.
 */
using System;
using System.IO;
using System.Text;

namespace DalveTra.CoSoG2.CustLock.Descriptors
{
    public class FeatureLockDescriptor : CustLockBase
    {
        #region Constants
        public const int TypeID = 1;
        #endregion

        #region Properties
        public string FeatureName { get; set; }

        public bool IsLocked { get; set; }
        #endregion // Properties

        #region Constructor & Destructor
        public FeatureLockDescriptor(string featureName, bool isLocked)
            : base()
        {
            this.SerializedContentTypeId = FeatureLockDescriptor.TypeID;
            this.FeatureName = featureName;
            this.IsLocked = isLocked;
        }

        /// <summary>
        /// The base class needs this constructor, because it creates instances without arguments
        /// both when it lists subclasses and when it builds one from a type ID.
        /// </summary>
        public FeatureLockDescriptor()
            : base()
        {
            this.SerializedContentTypeId = FeatureLockDescriptor.TypeID;
        }
        #endregion // Constructor & Destructor

        #region Base class implementation

        /// <summary>
        /// For Pretty printing in "Lock Selection"
        /// </summary>
        /// <returns>Some info</returns>
        public override string ToString()
        {
            return String.Format("Feature Lock {0}", this.FeatureName);
        }

        internal override void SerializeContent(MemoryStream memoryStream)
        {
            // The length counts the name's characters plus one for the flag, so "Export" gives 6 +
            // 1 = 7, which makes a 9-byte record with the header.
            this.SerializedContentLength = (byte)this.FeatureName.Length;
            ++this.SerializedContentLength; // for boolean

            this.SerializeBaseValues(memoryStream);

            memoryStream.Write(Encoding.ASCII.GetBytes(this.FeatureName), 0, this.FeatureName.Length);

            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            binaryWriter.Write(this.IsLocked);
        }

        internal override void DeserializeContent(MemoryStream memoryStream)
        {
            this.DeserializeBaseValues(memoryStream);

            byte[] bytes = new byte[this.SerializedContentLength - 1];
            memoryStream.Read(bytes, 0, this.SerializedContentLength - 1);
            this.FeatureName = Encoding.ASCII.GetString(bytes, 0, this.SerializedContentLength - 1);

            BinaryReader binaryReader = new BinaryReader(memoryStream);
            this.IsLocked = binaryReader.ReadBoolean();
        }
        #endregion // Base class implementation
    }
}
