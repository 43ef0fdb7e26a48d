/*
 * Turns byte counts and item counts into short display strings, and runs a program with no window,
 * returning its standard output and exit code.
 */
using System;
using System.Diagnostics;

namespace Revv
{
    // Formatting and process-runner helpers shared by the window.
    internal static class Fmt
    {
        // Bytes as a readable size: '380 MB', '2.4 GB'.
        public static string Bytes(double b)
        {
            if (b >= 1073741824.0) return (b / 1073741824.0).ToString("0.0") + " GB";
            // Anything under 1 GB is shown in MB with a floor of 1, so 300,000 bytes shows as '1
            // MB', not '0 MB'; 1.5e9 bytes takes the branch above and shows as '1.4 GB'.
            return Math.Max(1, Math.Round(b / 1048576.0)).ToString("0") + " MB";
        }

        public static string Count(int n, string word) => n + " " + word + (n == 1 ? "" : "s");

        public static string RunProcess(string exe, string args, out int exitCode)
        {
            exitCode = -1;
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    // Output is read to the end before waiting. If the program is still running
                    // after 15 s, reading ExitCode throws, and the catch returns "" with exitCode
                    // left at -1.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    exitCode = p.ExitCode;
                    return output;
                }
            }
            catch { return ""; }
        }
    }
}
