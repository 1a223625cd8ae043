using System;

namespace DalveTra.Core.ConsoleHelper;

// just few additions to provide overwriting in same line and direct cursor jump to desired position
public static partial class ConsoleIO
{
    public static void SameLineWrite(string text)
    {
        System.Text.StringBuilder message = new (Console.WindowWidth);
        for (int i = 0; i < Console.WindowWidth - 1; i++)
        {
            message.Append(" ");
        }
        // The line is blanked with one space fewer than the window width, so the cursor never
        // wraps to the next row.
        Console.SetCursorPosition(0, Console.CursorTop);
        Console.Write(message.ToString());
        // Returning to column 0 lets the new text start over the blanked line.
        Console.SetCursorPosition(0, Console.CursorTop);
        Console.Write(text);
    }

    public static void WriteTo(int left, int top, string text)
    {
        // Any failure, such as a position outside the buffer, is swallowed and the text is not
        // written.
        try
        {
            Console.SetCursorPosition(left, top);
            Console.Write(text);
        }
        catch { }
    }
}
