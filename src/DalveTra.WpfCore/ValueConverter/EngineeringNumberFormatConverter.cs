using System;
using System.Globalization;

namespace DalveTra.WpfCore.ValueConverter
{
    /// <summary>
    /// Engineering notation with SI prefixes: the exponent is a multiple of three and stands as a
    /// prefix behind the number, e.g. 0.0047 as "4.7m" and 12500 as "12.5k". Parse reads that text
    /// back ("u" is taken for "µ").
    /// </summary>
    public static class EngineeringNumberFormatConverter
    {
        /// <summary>
        /// From 1e-15 to 1e15; the space at index 5 stands for no prefix.
        /// </summary>
        private const string Prefixes = "fpnµm kMGTP";
        private const int NoPrefixIndex = 5;

        public static string Format(double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                return value.ToString(CultureInfo.CurrentCulture);
            }

            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
            double mantissa = Math.Round(Scale(value, -exponent), 3);
            // Rounding can reach the next prefix, e.g. 999.9996 gives "1k".
            if (Math.Abs(mantissa) >= 1000)
            {
                mantissa /= 1000;
                exponent += 3;
            }

            int index = exponent / 3 + NoPrefixIndex;
            if (index < 0 || index >= Prefixes.Length)
            {
                return value.ToString("0.###E+0", CultureInfo.CurrentCulture);
            }

            return mantissa.ToString("0.###", CultureInfo.CurrentCulture) + Prefixes[index].ToString().Trim();
        }

        public static double Parse(string text, IFormatProvider provider)
        {
            text = text.Trim();
            int index = text.Length > 0 ? Prefixes.IndexOf(text[text.Length - 1] == 'u' ? 'µ' : text[text.Length - 1]) : -1;
            if (index < 0 || index == NoPrefixIndex)
            {
                return double.Parse(text, NumberStyles.Float, provider);
            }

            return Scale(double.Parse(text.Substring(0, text.Length - 1), NumberStyles.Float, provider), (index - NoPrefixIndex) * 3);
        }

        /// <summary>
        /// Multiplies by 10^exponent; a negative exponent divides by the exact power of ten, so
        /// "4.7m" gives exactly 0.0047.
        /// </summary>
        private static double Scale(double value, int exponent)
        {
            return exponent < 0 ? value / Math.Pow(10, -exponent) : value * Math.Pow(10, exponent);
        }
    }
}
