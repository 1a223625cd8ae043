using System;

namespace DalveTra.LanreLio.LDD.LookupTable
{
    /// <summary>
    /// Exception thrown by the <see cref="P:DalveTra.LanreLio.LDD.LDD112x.LUT" /> class and its methods.
    /// </summary>
    public class LutException : Exception
    {
        /// <summary>
        /// Constructor of a new LUT exception.
        /// </summary>
        /// <param name="message">The message of the exception</param>
        public LutException(string message) : base(message)
        {
        }

        /// <summary>
        /// Constructor of a new LUT exception.
        /// </summary>
        /// <param name="message">The message of the exception</param>
        /// <param name="innerException">The inner exception that caused this exception to be thrown</param>
        public LutException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
