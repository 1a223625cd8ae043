/*
 * Holds a password string and converts it to and from a record made of the base header (type ID 2,
 * length equal to the character count) followed by the password as ASCII bytes.
 */
using System.IO;
using System.Text;

namespace DalveTra.CoSoG2.CustLock.Descriptors
{
    public class PasswordDescriptor : CustLockBase
    {
        #region Constants
        public const int TypeID = 2;
        #endregion

        #region Properties
        public string Password { get; set; }
        #endregion // Properties

        #region Constructor
        public PasswordDescriptor()
            : base()
        {
            this.SerializedContentTypeId = PasswordDescriptor.TypeID;
        }
        #endregion // Constructor
        

        #region Base class implementation
        internal override void SerializeContent(MemoryStream memoryStream)
        {
            // Password must be set first, and the length byte is its character count, so "abc"
            // gives 3 and a 5-byte record.
            this.SerializedContentLength = (byte)this.Password.Length;

            this.SerializeBaseValues(memoryStream);

            memoryStream.Write(Encoding.ASCII.GetBytes(this.Password), 0, this.Password.Length);
        }

        internal override void DeserializeContent(MemoryStream memoryStream)
        {
            this.DeserializeBaseValues(memoryStream);

            // Reads exactly as many bytes as the header's length byte gives.
            byte[] bytes = new byte[this.SerializedContentLength];
            memoryStream.Read(bytes, 0, this.SerializedContentLength);
            this.Password = Encoding.ASCII.GetString(bytes, 0, this.SerializedContentLength);
        }
        #endregion // Base class implementation
    }
}
