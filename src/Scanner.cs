/*
 * Builds one picture of the machine. It takes a WMI process snapshot, then measures each process's
 * CPU over a sleep of about 800 ms, so Scan blocks its caller for at least that long. Protected
 * processes go into hidden totals. Every other process is filed under the top of its launch chain,
 * and each group is labelled from Kb or the exe's version info. Groups with the same kind and
 * label are then merged, and running services are listed. The version cache is static and lasts
 * across scans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace Revv
{
    /// <summary>
    /// One process as WMI reported it. Cpu and Window are filled in afterwards from
    /// System.Diagnostics sampling. Created stays at its default when the creation date is missing
    /// or unparsable, and ParentOf treats that as unknown.
    /// </summary>
    public sealed class ProcInfo
    {
        public int Id, ParentId, Session;
        public string Name;
        public string Path;
        public string Cmd;
        public DateTime Created;
        public long Ram;
        public double Cpu;   // % of the whole machine, sampled over a window
        public bool Window;
    }

    // One app the user sees as one line, however many processes it runs.
    public sealed class AppGroup
    {
        public string Key;              // how a relaunch picks it up; null = can't be relaunched alone
        public string Label;
        public string What;
        public string Path;
        public string Started;          // human "who started this" line
        public string Detail;           // plain-language technical detail for the Details panel
        public Kind Kind;
        public int Copies = 1;          // how many of those lines this card stands for
        public bool Window;             // has a visible window
        public bool Locked;             // part of the chain that started Revv itself
        public bool DefaultClose;
        /// <summary>
        /// Sum of the working sets of every process in Procs.
        /// </summary>
        public long Ram;
        public double Cpu;              // % of the whole machine
        public List<ProcInfo> Procs = new List<ProcInfo>();
    }

    /// <summary>
    /// Name is the service's key name. DefaultStop comes from Kb and is false for every service Kb
    /// doesn't know.
    /// </summary>
    public sealed class SvcEntry
    {
        public string Name, Label, What;
        public bool DefaultStop;
    }

    public sealed class ScanResult
    {
        public List<AppGroup> Apps = new List<AppGroup>();
        public List<SvcEntry> Services = new List<SvcEntry>();
        /// <summary>
        /// Processes left off the list and their total RAM, and running services that were neither
        /// known nor listed.
        /// </summary>
        public int HiddenCount, HiddenSvc;
        public long HiddenRam;
    }

    // Reads the machine: what is running, who started it, and which exe owns a window.
    public static class Scanner
    {
        /// <summary>
        /// The trailing backslash keeps the prefix test from also matching a sibling folder whose
        /// name merely starts with the same letters.
        /// </summary>
        private static readonly string WinDir =
            Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
        // Defender's engine lives under ProgramData, outside the Windows folder
        private static readonly string DefenderDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "Microsoft\\Windows Defender\\");

        /// <summary>
        /// Failed reads are stored as null, so an unreadable exe is queried only once for the life
        /// of the program.
        /// </summary>
        private static readonly Dictionary<string, FileVersionInfo> versions =
            new Dictionary<string, FileVersionInfo>(StringComparer.OrdinalIgnoreCase);

        private static FileVersionInfo Version(string path)
        {
            FileVersionInfo v;
            if (versions.TryGetValue(path, out v)) return v;
            try { v = FileVersionInfo.GetVersionInfo(path); } catch { v = null; }
            versions[path] = v;
            return v;
        }

        public static ScanResult Scan()
        {
            int me = Process.GetCurrentProcess().Id;
            int mySession = Process.GetCurrentProcess().SessionId;
            var procs = new Dictionary<int, ProcInfo>();

            // A process's parent isn't necessarily the one that started it: PIDs get recycled.
            // A real parent exists and was created before its child.
            ProcInfo ParentOf(ProcInfo p)
            {
                ProcInfo par;
                if (procs.TryGetValue(p.ParentId, out par) && par.Id != p.Id &&
                    par.Created != default(DateTime) && p.Created != default(DateTime) &&
                    par.Created <= p.Created)
                    return par;
                return null;
            }

            bool IsVital(ProcInfo p)
            {
                // Process ids up to 4, processes in another session and processes with no path are
                // always protected; Kb.VitalNames and the two system folders add to that set.
                if (p.Id <= 4 || p.Session != mySession || string.IsNullOrEmpty(p.Path))
                    return true;   // other sessions and processes without a readable path are off-limits
                if (Kb.VitalNames.Contains(p.Name)) return true;
                return p.Path.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase)
                    || p.Path.StartsWith(DefenderDir, StringComparison.OrdinalIgnoreCase);
            }

            // Walk up the parents until there is none or the next one is protected; the top of
            // the chain names the thing that was opened. Script hosts stop the walk unless their
            // parent is the same host, so each script keeps its own identity.
            ProcInfo RootOf(ProcInfo p)
            {
                ProcInfo cur = p;
                // The climb is capped at 64 steps, since two processes with equal creation times
                // could name each other as parent.
                for (int guard = 0; guard < 64; guard++)
                {
                    ProcInfo par = ParentOf(cur);
                    if (par == null || IsVital(par)) break;
                    // If cur's name is in Kb.ScriptRunners and its parent has a different name,
                    // cur stays the root. A runner started by a runner of the same name keeps
                    // climbing.
                    if (Kb.ScriptRunners.Contains(cur.Name) &&
                        !string.Equals(par.Name, cur.Name, StringComparison.OrdinalIgnoreCase)) break;
                    cur = par;
                }
                return cur;
            }

            using (var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, Name, ExecutablePath, CommandLine, CreationDate, WorkingSetSize, SessionId FROM Win32_Process"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    try
                    {
                        var p = new ProcInfo
                        {
                            Id = Convert.ToInt32(mo["ProcessId"]),
                            ParentId = Convert.ToInt32(mo["ParentProcessId"]),
                            Name = StripExe(mo["Name"] as string),
                            Path = Clean(mo["ExecutablePath"] as string),
                            Cmd = mo["CommandLine"] as string,
                            Ram = Convert.ToInt64(mo["WorkingSetSize"] ?? 0L),
                            Session = Convert.ToInt32(mo["SessionId"] ?? 0)
                        };
                        // CreationDate is a DMTF time string; if it fails to convert, Created
                        // keeps its default.
                        string created = mo["CreationDate"] as string;
                        if (!string.IsNullOrEmpty(created))
                        {
                            try { p.Created = ManagementDateTimeConverter.ToDateTime(created); } catch { }
                        }
                        procs[p.Id] = p;
                    }
                    finally { mo.Dispose(); }
                }
            }

            // CPU% is a rate over a window, not a reading: sample, wait, sample, divide
            var firstCpu = new Dictionary<int, double>();
            foreach (Process pr in Process.GetProcesses())
            {
                // If the process can't be read here, it has no first sample, and its Cpu stays 0.
                try { firstCpu[pr.Id] = pr.TotalProcessorTime.TotalMilliseconds; } catch { }
                pr.Dispose();
            }
            var sw = Stopwatch.StartNew();
            Thread.Sleep(800);
            // Elapsed time is multiplied by the core count, so 100 means every core was busy. With
            // 800 ms on 8 cores the window is 6400 ms, and 1600 ms of CPU time gives 25%.
            double windowMs = sw.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
            foreach (Process pr in Process.GetProcesses())
            {
                ProcInfo info;
                // A process that started after the WMI snapshot isn't in procs and is skipped.
                if (procs.TryGetValue(pr.Id, out info))
                {
                    try
                    {
                        double t0;
                        if (firstCpu.TryGetValue(pr.Id, out t0))
                            info.Cpu = Math.Max(0, 100.0 * (pr.TotalProcessorTime.TotalMilliseconds - t0) / windowMs);
                    }
                    catch { }
                    try { info.Window = pr.MainWindowHandle != IntPtr.Zero; } catch { }
                }
                pr.Dispose();
            }

            // This process and the chain of parents that started it: closing any of them
            // would take Revv down too.
            var lockedIds = new HashSet<int>();
            ProcInfo mine;
            // The loop stops when there is no valid parent, or when an id repeats and HashSet.Add
            // returns false.
            if (procs.TryGetValue(me, out mine))
                for (ProcInfo cur = mine; cur != null && lockedIds.Add(cur.Id); cur = ParentOf(cur)) { }

            var result = new ScanResult();
            var byRoot = new Dictionary<int, AppGroup>();
            var rootInfo = new Dictionary<int, ProcInfo>();
            var launchers = new Dictionary<int, ProcInfo>();

            foreach (ProcInfo p in procs.Values)
            {
                if (IsVital(p))
                {
                    result.HiddenCount++;
                    result.HiddenRam += p.Ram;
                    continue;
                }

                // root always has a non-empty path: p passed IsVital, and RootOf only climbs onto
                // processes that are not vital. Version and the StartsWith test further down rely
                // on this.
                ProcInfo root = RootOf(p);

                // launcher is whatever stopped the climb: null, a protected process, or a
                // different-named parent of a script runner.
                ProcInfo launcher = ParentOf(root);
                bool superhost = launcher != null && launcher.Name.Equals("services", StringComparison.OrdinalIgnoreCase);
                bool orphan = Kb.Helpers.Contains(root.Name) && launcher != null && IsVital(launcher);
                if (superhost || orphan) { result.HiddenCount++; result.HiddenRam += p.Ram; continue; }
                // Revv's own process tree is dropped without being counted as hidden.
                if (root.Id == me) continue;

                AppGroup g;
                // The first process seen for a root creates the group and records its root and
                // launcher; later ones only add to the totals.
                if (!byRoot.TryGetValue(root.Id, out g))
                {
                    byRoot[root.Id] = g = new AppGroup();
                    rootInfo[root.Id] = root;
                    launchers[root.Id] = launcher;
                }
                g.Procs.Add(p);
                g.Ram += p.Ram;
                g.Cpu += p.Cpu;
                if (p.Window) g.Window = true;
                if (lockedIds.Contains(p.Id)) g.Locked = true;
            }

            var autoStart = StartupManager.AutoStartFolders();
            foreach (var kvp in byRoot)
            {
                AppGroup g = kvp.Value;
                ProcInfo root = rootInfo[kvp.Key];
                ProcInfo launcher = launchers[kvp.Key];
                AppInfo k = Kb.FindApp(root.Name);
                FileVersionInfo fvi = Version(root.Path);

                g.Path = root.Path;
                // a script host can't be relaunched on its own
                g.Key = Kb.ScriptRunners.Contains(root.Name) ? null : root.Name.ToLowerInvariant();

                if (k != null)
                {
                    g.Kind = k.Kind; g.Label = k.Label; g.What = k.What;
                }
                else
                {
                    // An app Kb doesn't know is Unknown if any of its processes shows a window,
                    // and Background otherwise.
                    g.Kind = g.Window ? Kind.Unknown : Kind.Background;
                    g.Label = (fvi != null && !string.IsNullOrWhiteSpace(fvi.FileDescription))
                        ? fvi.FileDescription.Trim() : root.Name;
                    g.What = (fvi != null && !string.IsNullOrWhiteSpace(fvi.CompanyName))
                        ? "Made by " + fvi.CompanyName.Trim()
                        : "A program Revv doesn't recognise";
                }

                // the script being run is what a python:/java: row means to the person closing it
                if (root.Name.StartsWith("python", StringComparison.OrdinalIgnoreCase) ||
                    root.Name.Equals("node", StringComparison.OrdinalIgnoreCase) ||
                    root.Name.StartsWith("java", StringComparison.OrdinalIgnoreCase))
                {
                    string script = ScriptSummary(root.Cmd);
                    if (script != null) g.Label = g.Label + ": " + script;
                }

                // The autostart test comes first, so it wins over whatever launcher was found.
                bool viaAutoStart = autoStart.Any(d => root.Path.StartsWith(d, StringComparison.OrdinalIgnoreCase));
                string lname = launcher == null ? null : launcher.Name.ToLowerInvariant();
                if (viaAutoStart) g.Started = "Starts with Windows";
                else if (launcher == null) g.Started = "Started earlier";
                else if (lname == "explorer" || lname == "sihost") g.Started = "You opened it";
                else if (lname == "svchost") g.Started = "Started by Windows";
                else
                {
                    AppInfo lk = Kb.FindApp(launcher.Name);
                    g.Started = "Started by " + (lk != null ? lk.Label : launcher.Name);
                }

                // known clutter, or a mystery exe working away unseen
                g.DefaultClose = !g.Locked && (g.Kind == Kind.Bloat || (g.Kind == Kind.Background && !g.Window));
                // Script runners add their command line, cut to 300 characters, on a second line.
                g.Detail = root.Path + (string.IsNullOrEmpty(root.Cmd) || !Kb.ScriptRunners.Contains(root.Name)
                    ? "" : "\n" + Trim(root.Cmd, 300));
                result.Apps.Add(g);
            }

            // Cards with the same kind and label become one card; locked ones stay apart.
            result.Apps = result.Apps
                .GroupBy(a => a.Locked ? Guid.NewGuid().ToString() : a.Kind + "|" + a.Label)
                .Select(grp =>
                {
                    AppGroup first = grp.First();
                    foreach (AppGroup dup in grp.Skip(1))
                    {
                        first.Procs.AddRange(dup.Procs);
                        first.Ram += dup.Ram;
                        first.Cpu += dup.Cpu;
                        first.Window |= dup.Window;
                    }
                    first.Copies = grp.Count();
                    first.DefaultClose = grp.All(a => a.DefaultClose);
                    return first;
                })
                .ToList();

            // Only services running at scan time are returned.
            using (var searcher = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, Description, PathName FROM Win32_Service WHERE State='Running'"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject mo in results)
                {
                    try
                    {
                        string name = mo["Name"] as string ?? "";
                        // Falls back to the key name when there is no display name.
                        string disp = mo["DisplayName"] as string ?? name;
                        string path = mo["PathName"] as string ?? "";

                        ServiceInfo k = Kb.FindService(name);
                        if (k != null)
                        {
                            result.Services.Add(new SvcEntry { Name = name, Label = disp, What = k.What, DefaultStop = k.StopByDefault });
                        }
                        else if (path.Length > 0 &&
                                 path.IndexOf(WinDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) < 0 &&
                                 !Kb.VitalServices.IsMatch(name))
                        {
                            // outside Windows and not vital: listed, but not stopped by default
                            string d = (mo["Description"] as string ?? "").Trim();
                            // A long description is cut to 160 characters; an empty one gets
                            // generic text.
                            result.Services.Add(new SvcEntry {
                                Name = name, Label = disp,
                                What = d.Length > 0 ? Trim(d, 160) : "Third-party background service",
                                DefaultStop = false });
                        }
                        else result.HiddenSvc++;
                    }
                    finally { mo.Dispose(); }
                }
            }

            return result;
        }

        /// <summary>
        /// 'chrome.exe' becomes 'chrome'; null or empty becomes "".
        /// </summary>
        private static string StripExe(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
        }
        /// <summary>
        /// Removes the '\\?\' long-path prefix so that prefix tests against folder paths can match;
        /// empty becomes null.
        /// </summary>
        private static string Clean(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return path.StartsWith("\\\\?\\") ? path.Substring(4) : path;
        }
        /// <summary>
        /// Keeps max-3 characters plus '...', so the result is exactly max long. A 75-character
        /// string with max 60 becomes 57 characters and '...'. max must be at least 3.
        /// </summary>
        private static string Trim(string s, int max) => s.Length > max ? s.Substring(0, max - 3) + "..." : s;

        // What a python/java/node process was given to run: its arguments after the leading switches
        private static string ScriptSummary(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return null;
            var tokens = Regex.Matches(Regex.Replace(cmd, @"^\s*(""[^""]*""|\S+)\s*", ""), @"""[^""]*""|\S+")
                .Cast<Match>().Select(m => m.Value.Trim('"')).ToList();
            int i = 0;
            while (i < tokens.Count && tokens[i].StartsWith("-") && tokens[i] != "-m" && tokens[i] != "-c") i++;
            string file = string.Join(" ", tokens.Skip(i));
            return file.Length > 0 ? Trim(file, 60) : null;
        }
    }
}
