/*
 * Console sub-menu for two maintenance transfers to the device, both reporting progress through
 * ProgressUpdate. HexBootloader sends a hex firmware file, and LanreLioBlob sends a raw ME blob
 * file. Both helpers are built once in the constructor on the same query set. A file path is read
 * from the console for each action, and any exception propagates out of SubLoop.
 */
using System;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.Core.Bootloader;
using System.IO;

namespace DalveTra.LanreLio.Test
{
    public class MaintenanceCommands
    {
        HexBootloader hexBootloader;
        LanreLioBlob lanreLioBlob;

        public MaintenanceCommands(LanreLioQuerySet lanreLioQuerySet)
        {
            hexBootloader = new DalveTra.LanreLio.Core.Bootloader.HexBootloader(lanreLioQuerySet);
            lanreLioBlob = new DalveTra.LanreLio.Core.LanreLioBlob(lanreLioQuerySet);
        }

        public void SubLoop()
        {
            var isRunning = true;
            while (isRunning)
            {
                Console.WriteLine("Please select a Function:");
                Console.WriteLine("00: For exit");
                Console.WriteLine("01: Download hex Firmware File");
                Console.WriteLine("02: Download ME Blob file");

                var consoleLine = ConsoleHelper.ReadInt(0, 2, "Write an integer value and press enter: ");
                switch (consoleLine)
                {
                    case 0:
                        isRunning = false;
                        break;
                    case 1:
                        DownloadHexFirmware();
                        break;
                    case 2:
                        DownloadBlobFile();
                        break;
                }
            }
        }

        private void DownloadHexFirmware()
        {
            Console.Write("Please enter the path to the firmware file (*.hex): ");
            var line = Console.ReadLine()?.Trim() ?? "";

            hexBootloader.DownloadFirmwareFile(null, line, ProgressUpdate);
            // The leading newline moves past the progress line, which ProgressUpdate leaves
            // without a line break.
            Console.WriteLine($"\nNew Firmware successfully installed. Device is now rebooting...");
        }

        private void DownloadBlobFile()
        {
            Console.Write("Please enter the path to the ME Blob file (*.meblob): ");
            var line = Console.ReadLine()?.Trim() ?? "";
            // The whole file is read into memory before anything is sent. An empty or missing path
            // makes File.ReadAllBytes throw before the device is contacted.
            byte[] meBlob = System.IO.File.ReadAllBytes(line);
            // The name string is exactly 16 characters long, including its two trailing spaces.
            lanreLioBlob.DownloadMeBlob(null, "FPGA BITSTREAM  ", meBlob, ProgressUpdate);
            Console.WriteLine($"\nMeBlob successfully downloaded.");
        }

        /// <summary>
        /// Writes from column 0 without a newline, so each call overwrites the last one; the
        /// callers' success messages start with a newline for that reason.
        /// </summary>
        private void ProgressUpdate(double percent, string status)
        {
            Console.CursorLeft = 0;
            Console.Write("Progress: {0:F0}%, Status: {1}", percent, status);
        }
    }
}
