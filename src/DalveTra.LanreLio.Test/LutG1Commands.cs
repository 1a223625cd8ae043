/*
 * Drives lookup-table commands through one LutG1Cmd from a console sub-menu: it downloads a table
 * from a CSV path, and it starts or stops a table by instance number. The download path sends the
 * file with a progress callback. It then polls GetStatus until the table leaves NoInit or
 * Analyzing, and it accepts only Ready or Executing. Failures from any of the three actions are
 * rethrown wrapped, and SubLoop doesn't catch them, so they leave the menu loop.
 */
using System;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.TEC.LookupTable;

namespace DalveTra.LanreLio.Test
{
    public class LutG1Commands
    {
        private LutG1Cmd lanreLioLutCmd;

        public LutG1Commands(LanreLioQuerySet lanreLioQuerySet) { lanreLioLutCmd = new LutG1Cmd(lanreLioQuerySet); }

        public void SubLoop()
        {
            var isRunning = true;
            while (isRunning)
            {
                Console.WriteLine("Please select a Function:");
                Console.WriteLine($"00: For exit");
                Console.WriteLine($"01: Download Lookup Table onto the device (?LT)");
                Console.WriteLine($"02: Start Lookup Table");
                Console.WriteLine($"03: Stop Lookup Table");

                // The range 0 to 3 matches the four switch cases.
                var consoleLine = ConsoleHelper.ReadInt(0, 3, "Write an integer value and press enter: ");

                switch (consoleLine)
                {
                    case 0:
                        isRunning = false;
                        break;
                    case 1:
                        DownloadLookupTable();
                        break;
                    case 2:
                        StartLookupTable();
                        break;
                    case 3:
                        StopLookupTable();
                        break;
                }
            }
        }

        private void DownloadLookupTable()
        {
            Console.Write("Please enter the path to the lookup table file (*.csv): ");
            // ReadLine returns null at end of input. Both that case and blank input pass an empty
            // path on to the download.
            var line = Console.ReadLine()?.Trim() ?? "";

            Console.WriteLine("Processing the lookup table file...");

            try
            {
                // Download the lookup table
                lanreLioLutCmd.DownloadLookupTable(null, line, ProgressUpdate);

                // Check the status of the lookup table (Optional but recommended)
                var status = LutG1Status.NoInit;

                // Polls at most 50 times, 10 ms apart, so about half a second. The loop leaves
                // early once the status is anything other than NoInit or Analyzing.
                for (int i = 0; i < 50; i++)
                {
                    // Instance 1 is always queried here, no matter which instance a later start or
                    // stop uses.
                    status = lanreLioLutCmd.GetStatus(null, 1);
                    if (status != LutG1Status.NoInit && status != LutG1Status.Analyzing)
                        break;

                    System.Threading.Thread.Sleep(10);
                }

                // If the table is still NoInit or Analyzing after the polling window, the download is
                // treated as unconfirmed. Only a valid table (Ready or Executing) counts as success.
                if (status == LutG1Status.NoInit || status == LutG1Status.Analyzing)
                    throw new LutG1Exception("Timeout while trying to get Lookup Table status!");
                // Reached only when polling ended early on some other status value; that value
                // goes into the message.
                if (status != LutG1Status.Ready && status != LutG1Status.Executing)
                    throw new LutG1Exception($"Lookup Table not accepted, status: {status}");

                // The trailing newline ends the progress line, which ProgressUpdate otherwise
                // keeps overwriting.
                ProgressUpdate(100, "Download successful.\n");
            }
            catch (Exception e)
            {
                // The two LutG1Exceptions thrown above are also caught here, so callers see them
                // as the inner exception of this one.
                throw new LutG1Exception("Error while trying do download lookup table:", e);
            }
        }

        private void ProgressUpdate(double percent, string status)
        {
            // Moving to column 0 makes each update overwrite the previous one on the same line; no
            // newline is written.
            Console.CursorLeft = 0;
            Console.Write("Progress: {0:F0}%, Status: {1}", percent, status);
        }

        private void StartLookupTable()
        {
            try
            {
                // The range 0 to 255 fits a byte, so the cast keeps the value unchanged.
                var instance = (byte)ConsoleHelper.ReadInt(0, 255, "Enter the instance to start: ");
                lanreLioLutCmd.StartLookupTable(null, instance);
            }
            catch (Exception e)
            {
                // The original message is copied into the text, and the original exception is kept
                // as the inner exception.
                throw new ComCommandException($"StartLookupTable failed: Detail: {e.Message}", e);
            }
        }

        private void StopLookupTable()
        {
            try
            {
                var instance = (byte)ConsoleHelper.ReadInt(0, 255, "Enter the instance to stop: ");
                lanreLioLutCmd.StopLookupTable(null, instance);
            }
            catch (Exception e)
            {
                throw new ComCommandException($"StopLookupTable failed: Detail: {e.Message}", e);
            }
        }
    }
}
