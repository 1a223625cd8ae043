using System;

namespace DalveTra.Core.ConsoleHelper;

/// <summary>
/// This class contains several helper methods that shall simplify work in a console application.
/// </summary>
public static partial class ConsoleIO
{
    #region Parse int types
    /// <summary>
    /// Read a integer value from console input.
    /// </summary>
    /// <param name="min">minimum value.</param>
    /// <param name="max">maximum value.</param>
    /// <param name="text">text to print.</param>
    /// <returns>the parsed input value.</returns>
    public static int ReadInt(int min, int max, string text = "Write an integer value and press enter: ")
    {
        int value;
        while (true)
        {
            Console.Write(text);
            // Unparsable input, including an empty line, reprompts silently after a blank line. If
            // input is at end of stream, ReadLine returns null, TryParse fails every time, and the
            // loop never ends.
            if (!int.TryParse(Console.ReadLine(), out value))
            {
                Console.WriteLine();
                continue;
            }
            // Both bounds are inclusive. If min is greater than max, no value can pass and the
            // prompt repeats forever.
            if (value >= min && value <= max)
                break;

            WriteRed("Your value is out of range!");
        }
        Console.WriteLine();
        return value;
    }

    /// <summary>
    /// Read a 64 bit integer value from console input.
    /// </summary>
    /// <param name="min">minimum value.</param>
    /// <param name="max">maximum value.</param>
    /// <param name="text">text to print.</param>
    /// <returns>the parsed input value.</returns>
    public static long ReadInt64(long min, long max, string text = "Write an integer value and press enter: ")
    {
        long value;
        while (true)
        {
            Console.Write(text);
            if (!long.TryParse(Console.ReadLine(), out value))
            {
                Console.WriteLine();
                continue;
            }
            if (value >= min && value <= max)
                break;

            WriteRed("Your value is out of range!");
        }
        Console.WriteLine();
        return value;
    }
    #endregion Parse int types

    #region Parse float types

    /// <summary>
    /// Read a floating point value from console input.
    /// </summary>
    /// <param name="min">minimum value.</param>
    /// <param name="max">maximum value.</param>
    /// <param name="text">text to print.</param>
    /// <returns>the parsed input value.</returns>
    public static float ReadFloat(float min, float max, string text = "Write a floating point value and press enter: ")
    {
        float value;
        while (true)
        {
            Console.Write(text);
            // Parsing uses the current culture, so the decimal separator the user must type
            // follows the machine settings; "1.5" may fail to parse where the culture expects
            // "1,5".
            if (!float.TryParse(Console.ReadLine(), out value))
            {
                Console.WriteLine();
                continue;
            }
            // With NaN every comparison is false, so a NaN input is rejected like any value
            // outside [min, max]. Infinity is accepted only when the matching bound is infinite.
            if (value >= min && value <= max)
                break;

            WriteRed("Your value is out of range!");
        }
        Console.WriteLine();
        return value;
    }

    /// <summary>
    /// Read a floating point value from console input.
    /// </summary>
    /// <param name="min">minimum value.</param>
    /// <param name="max">maximum value.</param>
    /// <param name="text">text to print.</param>
    /// <returns>the parsed input value.</returns>
    public static double ReadDouble(double min, double max, string text = "Write a floating point value and press enter: ")
    {
        double value;
        while (true)
        {
            Console.Write(text);
            if (!double.TryParse(Console.ReadLine(), out value))
            {
                Console.WriteLine();
                continue;
            }
            // Same test as in ReadFloat: a parsed NaN and any finite or infinite value outside
            // [min, max] are rejected.
            if (value >= min && value <= max)
                break;

            WriteRed("Your value is out of range!");
        }
        Console.WriteLine();
        return value;
    }
    #endregion Parse float types

    #region Parse string

    /// <summary>
    /// Read a string from console input.
    /// </summary>
    /// <param name="text">text to print.</param>
    /// <returns>the parsed input value.</returns>
    public static string ReadString(string text = "Write a string and press enter: ")
    {
        Console.Write(text);
        // Unlike the numeric readers this does not loop and does no checking; an empty line
        // returns an empty string, and end of input returns null.
        string value = Console.ReadLine();
        Console.WriteLine();
        Console.WriteLine();
        return value;
    }
    #endregion Parse string

    #region Console with colors

    /// <summary>
    /// Writes a message with red text into the console.
    /// </summary>
    /// <param name="format">The text format.</param>
    /// <param name="args">The values to enter.</param>
    public static void WriteRed(string format, params object[] args)
    {
        // The previous color is saved and restored, so the caller's color survives the call; an
        // exception from string.Format, such as a bad placeholder, leaves the color changed.
        var oldColor = Console.ForegroundColor;

        Console.ForegroundColor = ConsoleColor.Red;
        // The message always goes through string.Format, so literal braces in it must be doubled
        // even when no args are given.
        Console.WriteLine(string.Format(format, args));
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Writes a message with green text into the console.
    /// </summary>
    /// <param name="format">The text format.</param>
    /// <param name="args">The values to enter.</param>
    public static void WriteGreen(string format, params object[] args)
    {
        var oldColor = Console.ForegroundColor;

        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine(string.Format(format, args));
        Console.ForegroundColor = oldColor;
    }

    /// <summary>
    /// Writes a message with blue text into the console.
    /// </summary>
    /// <param name="format">The text format.</param>
    /// <param name="args">The values to enter.</param>
    public static void WriteBlue(string format, params object[] args)
    {
        var oldColor = Console.ForegroundColor;

        // This method is named blue but prints cyan.
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine(string.Format(format, args));
        Console.ForegroundColor = oldColor;
    }
    #endregion Console with colors
}
