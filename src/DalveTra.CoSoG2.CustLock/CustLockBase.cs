using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DalveTra.CoSoG2.CustLock
{
    /// <summary>
    /// Base of every lock. Each lock is written as a type ID byte, a content length byte, then its
    /// own payload, so a reader can pick the class from the first byte.
    /// </summary>
    public abstract class CustLockBase
    {
        #region Base class properties and methods

        /// <summary>
        /// Holds one instance of every concrete subclass in this assembly. Each subclass therefore
        /// needs a public parameterless constructor, or type initialization fails.
        /// </summary>
        private static List<CustLockBase> derivedClasses = GetEnumerableOfType<CustLockBase>();

        internal byte SerializedContentTypeId { get; set; }

        internal byte SerializedContentLength { get; set; }

        /// <summary>
        /// Returns a new empty instance whose type ID matches, or null when no subclass uses that
        /// ID. Two subclasses sharing an ID resolve to whichever is listed first.
        /// </summary>
        internal static CustLockBase GetDerivedTypeBasedOnTypeId(byte typeId)
        {
            foreach (var derivedClass in derivedClasses)
            {
                if (derivedClass.SerializedContentTypeId == typeId)
                {
                    return (CustLockBase)Activator.CreateInstance(derivedClass.GetType());
                }
            }

            return null;
        }

        internal abstract void SerializeContent(MemoryStream memoryStream);

        internal abstract void DeserializeContent(MemoryStream memoryStream);

        /// <summary>
        /// Subclasses must set SerializedContentLength before calling this, because the length byte
        /// is written here.
        /// </summary>
        protected void SerializeBaseValues(MemoryStream memoryStream)
        {
            BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
            binaryWriter.Write(this.SerializedContentTypeId);
            binaryWriter.Write(this.SerializedContentLength);
        }

        /// <summary>
        /// Consumes the type ID and length bytes and leaves the stream at the first payload byte.
        /// </summary>
        protected void DeserializeBaseValues(MemoryStream memoryStream)
        {
            BinaryReader binaryReader = new BinaryReader(memoryStream);
            if (binaryReader.ReadByte() != this.SerializedContentTypeId)
            {
                throw new FormatException("Type ID does not match");
            }

            this.SerializedContentLength = binaryReader.ReadByte();
        }
        #endregion // Base class properties and methods

        #region Derived class discovery

        // on class initialize
        // get all the the non abstract class that inherit this base class

        /// <summary>
        /// Get a list of an enumerable of a base type.
        /// In this class it will return all derived classes authomatically
        /// instantiated with all derived from T, include instantioating each class.
        /// </summary>
        /// <typeparam name="T">The base type to search for</typeparam>
        /// <returns>A List of T with all derived types instantiated, not filled</returns>
        private static List<T> GetEnumerableOfType<T>(params object[] constructorArgs) where T : class
        {
            List<T> objects = new List<T>();
            // Only classes in the assembly that declares T are found; subclasses declared
            // elsewhere are never registered.
            foreach (Type type in Assembly.GetAssembly(typeof(T)).GetTypes().Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(T))))
            {
                objects.Add((T)Activator.CreateInstance(type, constructorArgs));
            }

            return objects;
        }
        #endregion // Derived class discovery
    }
}
