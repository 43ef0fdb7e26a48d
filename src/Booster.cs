using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace Revv
{
    // The actions: closing apps for a person and putting them back the way they were.
    public static class Booster
    {
        // Asked politely first, so apps get a chance to save. Only a process whose name, id and
        // start time all still match what the scan saw is touched: something else may have
        // started in the gap and inherited the id.
        public static void CloseApps(IEnumerable<AppGroup> groups)
        {
            var graceful = new List<Process>();
            foreach (ProcInfo p in groups.SelectMany(g => g.Procs))
            {
                try
                {
                    var proc = Process.GetProcessById(p.Id);
                    if (!proc.ProcessName.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) { proc.Dispose(); continue; }
                    try
                    {
                        // allow a couple of seconds between the two readings of the start time
                        if (p.Created != default(DateTime))
                        {
                            TimeSpan drift = (DateTime)proc.StartTime - p.Created;
                            if (Math.Abs(drift.TotalSeconds) > 2) { proc.Dispose(); continue; }
                        }
                    }
                    catch { } // access denied is normal for some system processes
                    graceful.Add(proc);
                }
                catch { } // already gone
            }

            bool asked = false;
            foreach (Process proc in graceful)
            {
                try
                {
                    // CloseMainWindow is the closest Revv gets to a process's WM_CLOSE
                    if (proc.MainWindowHandle != IntPtr.Zero) { proc.CloseMainWindow(); asked = true; }
                }
                catch { }
            }
            if (asked) Thread.Sleep(1500);

            foreach (Process proc in graceful)
            {
                try { if (!proc.HasExited) proc.Kill(); }
                catch { }
                proc.Dispose();
            }
        }

        // Every running exe on the machine, for knowing whether a startup entry's app is already
        // open before reopening it.
        public static HashSet<string> RunningPaths()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process"))
                using (var results = searcher.Get())
                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            string p = mo["ExecutablePath"] as string;
                            if (p != null) set.Add(p);
                        }
                    }
            }
            catch { }
            return set;
        }

        // Relaunches by the exe's full path, from its own folder.
        public static bool Reopen(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path) ||
                path.IndexOf("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase) >= 0)
                return false; // Store apps are handed back to the Store, not re-exec'd
            try
            {
                var psi = new ProcessStartInfo(path) {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(path)
                };
                Process.Start(psi);
                return true;
            }
            catch { return false; }
        }
    }
}
