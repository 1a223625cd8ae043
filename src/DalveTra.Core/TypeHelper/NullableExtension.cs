using System.ComponentModel;

namespace DalveTra.Core.TypeHelper
{
    public static class NullableExtension
    {
        /// <summary>
        /// Returns the result of parsing the string value.
        /// If an exception is thrown, the function returns nullable.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="s"></param>
        /// <returns></returns>
        public static T? ToNullable<T>(this string s) where T : struct
        {
            // Null, empty or whitespace input returns null without calling the converter. Any
            // conversion failure also returns null instead of throwing.
            T? result = new T?();
            try
            {
                if (!string.IsNullOrWhiteSpace(s))
                {
                    TypeConverter conv = TypeDescriptor.GetConverter(typeof(T));
                    result = (T?) conv.ConvertFrom(s);
                }
            }
            catch 
            {
                return null;
            }

            return result;
        }
    }
}
