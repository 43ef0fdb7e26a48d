/*
 * Collects the programs set to launch at sign-in from the per-user and machine-wide Run keys, the
 * 32-bit Run key and both Startup folders. It drops any whose executable lies under the Windows
 * folder, then gives each remaining entry a label, a description and a recommendation. Each
 * entry's on/off state is read from, and written to, the StartupApproved key under the same
 * registry root, in a subkey named after its source: Run, Run32 or StartupFolder. SetEnabled
 * relies on the name, approval subkey and admin flag that GetAll fills in.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Revv
{
    /// <summary>What Windows starts by itself.</summary>
    public static class StartupManager
    {
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string ApprovedPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\";
        /// <summary>
        /// Windows folder with exactly one trailing backslash, e.g. C:\Windows\, so the prefix test
        /// in GetAll matches C:\Windows\System32\x.exe but not a sibling such as
        /// C:\WindowsApps\x.exe.
        /// </summary>
        private static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

        public static List<StartupEntry> GetAll()
        {
            var list = new List<StartupEntry>();
            // Per-user entries pass admin false, so SetEnabled writes them directly; both HKLM
            // sources pass true and go through the elevated path.
            ReadRun(list, Registry.CurrentUser, RunPath, "Run", false);
            ReadRun(list, Registry.LocalMachine, RunPath, "Run", true);
            ReadRun(list, Registry.LocalMachine, "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", "Run32", true);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), Registry.CurrentUser, false);
            ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine, true);
            //Windows' own jobs (desktop handlers, drivers) aren't the user's to disable.
            list.RemoveAll(e => !string.IsNullOrEmpty(e.ExePath)
                                && e.ExePath.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase));
            // Entries are described only after filtering, so no file or version lookups run for
            // the removed Windows entries.
            foreach (var e in list) Describe(e);
            return list;
        }

        /// <summary>Folders holding apps that start on their own.</summary>
        public static List<string> AutoStartFolders()
        {
            var folders = new List<string>();
            try
            {
                // Calls GetAll afresh each time; entries that are switched off or whose file is
                // missing are left out.
                foreach (var e in GetAll().Where(x => x.Enabled && !x.Broken))
                {
                    try
                    {
                        string d = Path.GetDirectoryName(e.ExePath);
                        // Each folder gets one trailing backslash; two entries in the same folder
                        // each add it, so equal strings can appear twice.
                        if (!string.IsNullOrEmpty(d)) folders.Add(d.TrimEnd('\\') + "\\");
                    }
                    catch { }
                }
            }
            catch { }
            // If GetAll itself throws, nothing has been added yet, so the result is an empty list.
            return folders;
        }

        /// <summary>
        /// Adds one entry per named value under path, and a missing key adds nothing; sub is the
        /// StartupApproved subkey that holds this source's switch.
        /// </summary>
        private static void ReadRun(List<StartupEntry> list, RegistryKey root, string path, string sub, bool admin)
        {
            using (RegistryKey k = root.OpenSubKey(path))
            {
                if (k == null) return;
                foreach (string name in k.GetValueNames())
                {
                    // The unnamed default value is skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    // Convert.ToString turns a null value into an empty string; ExeFromCommand
                    // then returns an empty path, and Describe marks the entry broken.
                    string cmd = Convert.ToString(k.GetValue(name));
                    list.Add(new StartupEntry
                    {
                        Name = name,
                        ExePath = ExeFromCommand(cmd),
                        ApprovedSub = sub,
                        NeedsAdmin = admin,
                        Enabled = IsApproved(root, sub, name)
                    });
                }
            }
        }

        /// <summary>
        /// Every file except desktop.ini becomes an entry; a shortcut is resolved to its target,
        /// falling back to the .lnk path when no target is read. Approval is looked up by the full
        /// file name, extension included.
        /// </summary>
        private static void ReadFolder(List<StartupEntry> list, string dir, RegistryKey root, bool admin)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir))
            {
                string file = Path.GetFileName(f);
                if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string target = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(f) : f;
                list.Add(new StartupEntry
                {
                    Name = file,
                    ExePath = string.IsNullOrEmpty(target) ? f : target,
                    ApprovedSub = "StartupFolder",
                    NeedsAdmin = admin,
                    Enabled = IsApproved(root, "StartupFolder", file)
                });
            }
        }

        /// <summary>Windows' own switch: an odd first byte means off.</summary>
        private static bool IsApproved(RegistryKey root, string sub, string name)
        {
            // A missing approval key, a missing value or an empty value all count as enabled.
            using (RegistryKey k = root.OpenSubKey(ApprovedPath + sub))
            {
                byte[] b = k == null ? null : k.GetValue(name) as byte[];
                // E.g. a first byte of 0x02 is even, so enabled; 0x03 is odd, so disabled.
                return b == null || b.Length == 0 || (b[0] & 1) == 0;   //odd = disabled
            }
        }

        /// <summary>The exe out of a command line.</summary>
        public static string ExeFromCommand(string cmd)
        {
            // Variables are expanded first, so %ProgramFiles%\App\a.exe becomes a real path; null
            // is treated as empty.
            cmd = Environment.ExpandEnvironmentVariables(cmd ?? "").Trim();
            // Quoted form: "C:\Program Files\App\app.exe" --min yields C:\Program
            // Files\App\app.exe.
            Match m = Regex.Match(cmd, "^\"([^\"]+)\"");
            if (m.Success) return m.Groups[1].Value;
            // Unquoted form stops lazily at the first .exe: C:\Tools\run.exe /silent yields
            // C:\Tools\run.exe. With no .exe at all, the whole trimmed command is returned.
            m = Regex.Match(cmd, @"^(.+?\.exe)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : cmd;
        }

        /// <summary>
        /// Reads a shortcut target through the WScript.Shell COM object by late binding; any
        /// failure returns null, and ReadFolder then keeps the .lnk path.
        /// </summary>
        private static string ShortcutTarget(string lnk)
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                return sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null) as string;
            }
            catch { return null; }
        }

        private static void Describe(StartupEntry e)
        {
            string exe = null;
            // A path that GetFileNameWithoutExtension rejects leaves exe null.
            try { exe = Path.GetFileNameWithoutExtension(e.ExePath); } catch { }
            string nm = Path.GetFileNameWithoutExtension(e.Name);
            // Lookup order is the executable name, then the entry name, then the entry name
            // without spaces; e.g. a shortcut My App.lnk is tried as My App, then MyApp.
            AppInfo info = Kb.FindApp(exe) ?? Kb.FindApp(nm) ?? Kb.FindApp(nm.Replace(" ", ""));

            // Broken when no path was found or the file is gone; version info is read only for
            // entries that are not broken.
            e.Broken = string.IsNullOrEmpty(e.ExePath) || !File.Exists(e.ExePath);
            FileVersionInfo fv = null;
            if (!e.Broken) { try { fv = FileVersionInfo.GetVersionInfo(e.ExePath); } catch { } }

            if (info != null)
            {
                e.Kind = info.Kind; e.Label = info.Label; e.What = info.What;
            }
            else
            {
                e.Kind = Kind.Unknown;
                // An unmatched program takes its file description when that has more than three
                // characters after trimming, otherwise the entry name; What names the publisher
                // when one is set.
                e.Label = fv != null && !string.IsNullOrWhiteSpace(fv.FileDescription) && fv.FileDescription.Trim().Length > 3
                           ? fv.FileDescription.Trim() : nm;
                e.What = fv != null && !string.IsNullOrWhiteSpace(fv.CompanyName)
                           ? "Made by " + fv.CompanyName.Trim() : "A program Revv doesn't recognise";
            }

            // A broken entry always ends with the off recommendation, overriding the matched text
            // and the Kind switch below.
            if (e.Broken)
            {
                e.What = "The program this points to no longer exists";
                e.Recommendation = "Safe to turn off";
                e.RecommendOff = true;
                return;
            }
            switch (e.Kind)
            {
                case Kind.Bloat: e.Recommendation = "Recommended: off"; e.RecommendOff = true; break;
                case Kind.Background: e.Recommendation = "Can be off"; e.RecommendOff = true; break;
                case Kind.Hardware: e.Recommendation = "Keep on if you use it"; break;
                // Unknown and any other kind get an empty recommendation, and RecommendOff stays
                // at its default false.
                default: e.Recommendation = ""; break;
            }
        }

        /// <summary>Turn one on or off through Windows' own switch. Machine-wide entries need approval.</summary>
        public static bool SetEnabled(StartupEntry e, bool on)
        {
            // Twelve bytes: the first is the switch, and bytes 4 to 11 hold the current time as a
            // FILETIME when turning off; they stay zero when turning on.
            byte[] buf = new byte[12];
            buf[0] = (byte)(on ? 0x02 : 0x03);    //3 = off
            if (!on)
            {
                long ft = DateTime.Now.ToFileTime();
                Array.Copy(BitConverter.GetBytes(ft), 0, buf, 4, 8);
            }
            // Per-user entries are written straight to HKCU, where CreateSubKey also creates a
            // missing approval subkey; Enabled changes only after the write succeeds.
            if (!e.NeedsAdmin)
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ApprovedPath + e.ApprovedSub))
                        k.SetValue(e.Name, buf, RegistryValueKind.Binary);
                    e.Enabled = on;
                    return true;
                }
                catch { return false; }
            }
            // Hex with no separators, e.g. 03-00-… becomes 0300…; twelve bytes give 24 characters
            // for reg add's REG_BINARY data.
            string esc = BitConverter.ToString(buf).Replace("-", "");
            // The key and value name are wrapped in single quotes; straight and curly single
            // quotes in the name are doubled, as PowerShell single-quoted strings need, and
            // Out-Null discards reg's output.
            if (!Elevation.Run("reg add 'HKLM\\" + ApprovedPath + e.ApprovedSub + "' /v '" + Regex.Replace(e.Name, "['\u2018\u2019\u201A\u201B]", "$0$0")
                               + "' /t REG_BINARY /d " + esc + " /f | Out-Null")) return false;
            // The switch is re-read from HKLM rather than assumed, so the result reports whether
            // the machine-wide value really ended up as requested.
            e.Enabled = IsApproved(Registry.LocalMachine, e.ApprovedSub, e.Name);
            return e.Enabled == on;
        }
    }
}
