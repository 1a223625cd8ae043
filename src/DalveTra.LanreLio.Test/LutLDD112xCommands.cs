/*
 * Gives a one-action console sub-menu that sends a CSV lookup table to the device through
 * LutLDD112x. Unlike the LutG1 path, it passes no progress callback, doesn't poll any status
 * afterwards and doesn't catch errors. An exception from the download therefore leaves SubLoop.
 */
using System;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.LDD.LookupTable;

namespace DalveTra.LanreLio.Test
{
    public class LutLDD112xCommands
    {
        private LutLDD112x lanreLioLutCmd;

        public LutLDD112xCommands(LanreLioQuerySet lanreLioQuerySet) { lanreLioLutCmd = new LutLDD112x(lanreLioQuerySet); }

        public void SubLoop()
        {
            var isRunning = true;
            while (isRunning)
            {
                Console.WriteLine("Please select a Function:");
                Console.WriteLine($"00: For exit");
                Console.WriteLine($"01: Download Lookup Table onto the device (?TD)");

                // The range 0 to 1 matches the two switch cases.
                var consoleLine = ConsoleHelper.ReadInt(0, 1, "Write an integer value and press enter: ");

                switch (consoleLine)
                {
                    case 0:
                        isRunning = false;
                        break;
                    case 1:
                        DownloadLookupTable();
                        break;
                }
            }
        }

        private void DownloadLookupTable()
        {
            Console.Write("Please enter the path to the lookup table file (*.csv): ");
            // A null from ReadLine at end of input becomes an empty path, the same as blank input.
            var line = Console.ReadLine()?.Trim() ?? "";

            Console.WriteLine("Processing the lookup table file...");

            // Download the lookup table
            lanreLioLutCmd.DownloadLookupTable(null, line);
        }
    }
}
