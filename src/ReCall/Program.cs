/*
 * Starts a bitness-specific variant of a named executable from the launcher's own directory,
 * passes it at most one argument string and waits for it to finish. The first argument's file name
 * gets "_amd64" or "_x86" inserted before its extension, depending on whether the OS is 64-bit. A
 * second argument, if present, is passed through unchanged. On a failure, a message is printed and
 * there is a ten-second pause before the process exits or the exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace DalveTra.Tool.ReCall
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    Console.WriteLine("Please pass the file to be called!");
                    Thread.Sleep(10000);
                    Environment.Exit(1);
                }

                var exeName = args[0];
                Console.WriteLine("exeName: {0}", exeName);
                Console.WriteLine("Is64Bit OS: {0}", Environment.Is64BitOperatingSystem);

                string osExeName;
                if (Environment.Is64BitOperatingSystem)
                {
                    // For example, "tool.exe" on a 64-bit OS becomes "tool_amd64.exe"; any
                    // directory part of the first argument is dropped here.
                    osExeName = Path.GetFileNameWithoutExtension(exeName) + "_amd64" + Path.GetExtension(exeName);
                }
                else
                {
                    osExeName = Path.GetFileNameWithoutExtension(exeName) + "_x86" + Path.GetExtension(exeName);
                }
                Console.WriteLine("osExeName: {0}", osExeName);

                // The path is resolved against the launcher assembly's location, not the current
                // directory, so the variant must sit beside the launcher.
                var workingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                Console.WriteLine("workingDir: {0}", workingDir);
                var targetPath = Path.Combine(workingDir, osExeName);
                Console.WriteLine("targetPath: {0}", targetPath);

                var arguments = "";
                if (args.Length > 1)
                {
                    // Only args[1] is forwarded; any further arguments are ignored.
                    arguments = args[1];
                }
                Console.WriteLine("arguments: {0}", arguments);

                var proc = Process.Start(targetPath, arguments);
                proc.WaitForExit();
                // The launcher ends with the program's exit code, so callers see its failure.
                Environment.Exit(proc.ExitCode);
            }
            catch (Exception e)
            {
                Console.WriteLine("Unhandled exception: " + e);
                Thread.Sleep(10000);
                throw;
            }
        }
    }
}
