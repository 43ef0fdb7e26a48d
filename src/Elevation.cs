using System;
using System.Diagnostics;
using System.Linq;

namespace Revv
{
    // Runs a PowerShell snippet as administrator: one UAC prompt, one elevated process.
    internal static class Elevation
    {
        public static bool Run(string script)
        {
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (var p = Process.Start(psi))
                    return p.WaitForExit(120000) && p.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false; // user clicked No on the UAC prompt: nothing was changed
            }
        }

        // 'Microsoft Update Health Tools','WpnService' - for embedding in a script.
        public static string Quote(System.Collections.Generic.IEnumerable<string> items)
            => string.Join(",", items.Select(s => "'" + s.Replace("'", "''") + "'"));
    }
}
