/*
 * Runs the ReCall program as a separate dotnet process from the test output folder and judges it
 * by its exit code and standard output. Given a name like "echoarg.sh", it is expected to start
 * "echoarg_amd64.sh" from its own folder, pass on the next argument, wait for it and exit with its
 * exit code. The scripts are written at test time and made executable through Unix file modes, so
 * these tests need a Unix-like system.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DalveTra.Core.Tests
{
    public class ReCallTests
    {
        private static Process RunReCall(params string[] args)
        {
            // Standard output is redirected so the test can read what ReCall prints. Redirection
            // requires UseShellExecute to be false.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // ArgumentList passes each argument unsplit, so paths containing spaces arrive whole.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReCall.dll"));
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            return Process.Start(psi);
        }

        [Fact]
        public void LaunchesTheAmd64ProgramBesideItWithTheArgumentAndWaits()
        {
            var outFile = Path.Combine(Path.GetTempPath(), $"recall-{Guid.NewGuid():N}.txt");
            var script = Path.Combine(AppContext.BaseDirectory, "echoarg_amd64.sh");
            // The script sleeps a second before writing its argument into the file it names.
            // Finding the file after WaitForExit shows that ReCall waited for the script rather
            // than returning at launch.
            File.WriteAllText(script, "#!/bin/sh\nsleep 1\necho \"$1\" > \"$1\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            using var proc = RunReCall("echoarg.sh", outFile);
            // Reading stdout to the end before WaitForExit keeps a full pipe buffer from blocking
            // the child.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            Assert.Equal(0, proc.ExitCode);
            Assert.Contains("osExeName: echoarg_amd64.sh", output);
            Assert.Equal(outFile, File.ReadAllText(outFile).Trim());
            File.Delete(outFile);
        }

        [Fact]
        public void ExitsWithTheProgramsExitCode()
        {
            var script = Path.Combine(AppContext.BaseDirectory, "fail_amd64.sh");
            File.WriteAllText(script, "#!/bin/sh\nexit 3\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            using var proc = RunReCall("fail.sh", "x");
            proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            Assert.Equal(3, proc.ExitCode);
        }

        [Fact]
        public void WithoutArgumentPrintsMessageAndExitsWithOne()
        {
            using var proc = RunReCall();
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            Assert.Equal(1, proc.ExitCode);
            Assert.Contains("Please pass the file to be called!", output);
        }
    }
}
