/*
 * Decides which running apps Stream Mode may close, and closes them. An app is protected when it
 * is locked, of hardware kind, has a process name or path matching the built-in list of streaming,
 * chat, audio and device tools or the games pattern, or has been kept by the person. Any other app
 * follows a saved choice keyed by its identity, defaulting to on for bloat. CloseForStream repeats
 * the protection check, asks windowed processes to close, and kills the rest only when every
 * window has gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Revv
{
    /// <summary>Stream Mode choices, detection, and shutdown orchestration.</summary>
    public static class StreamPolicy
    {
        /// <summary>
        /// Index 0 is the default and is never returned by Broadcaster; detection maps only to
        /// indices 1 to 3.
        /// </summary>
        public static readonly string[] Broadcasters = { "Auto-detect", "OBS Studio / StreamElements", "Streamlabs Desktop", "Meld Studio", "Other" };

        /// <summary>
        /// Compared against ProcessName output, so entries are lowercase names without .exe.
        /// </summary>
        private static readonly HashSet<string> Essentials = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "obs64", "obs32", "obs", "obs-browser-page", "streamlabs desktop", "streamlabs obs", "streamlabs", "meldstudio", "revv", "cynmix", "cnmix",
            "discord", "discordcanary", "discordptb", "spotify", "streamdeck", "elgato stream deck",
            "wavelink", "wave link", "camerahub", "camera hub", "elgato camera hub", "epoccam", "droidcam", "droidcamapp",
            "voicemeeter", "voicemeeterpro", "voicemeeter8", "voicemeeterpro64", "voicemeeter8x64", "voicemeeter64",
            "steelseriesgg", "steelseriesengine", "steelseriesengine3", "steelseries sonar", "sonar", "nvidia broadcast",
            "lghub", "lghub_agent", "lghub_updater", "sammi", "sammi core", "mixitup", "touchportal",
            "vtube studio", "vts", "vseeface", "restream", "streamer.bot", "lumia stream", "mic-processor"
        };
        /// <summary>
        /// Anchored at the start: minecraft also matches minecraftlauncher, the $ entries such as
        /// cs2 must be the whole name, and fivem matches fivem or anything beginning fivem_.
        /// </summary>
        private static readonly Regex Games = new Regex("^(fivem(?:_|$)|gta5|rocketleague|madden\\d*|fortniteclient|valorant|cs2$|r5apex$|cod$|minecraft|robloxplayer|overwatch|destiny2$|eldenring$)", RegexOptions.IgnoreCase);

        public static string ProcessName(string name)
        {
            name = Path.GetFileName(name ?? "");
            // E.g. C:\obs\bin\OBS64.EXE becomes obs64; null gives an empty string.
            return (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name).ToLowerInvariant();
        }

        public static string Identity(AppGroup app) =>
            string.IsNullOrWhiteSpace(app.Path) ? app.Key ?? app.Label : app.Path.ToLowerInvariant();

        public static string Broadcaster(string name)
        {
            name = ProcessName(name);
            return name == "obs64" || name == "obs32" || name == "obs" ? Broadcasters[1]
                   : name == "streamlabs desktop" || name == "streamlabs obs" || name == "streamlabs" ? Broadcasters[2]
                   : name == "meldstudio" ? Broadcasters[3]
                   : null;
        }

        public static bool IsBuiltInProtected(AppGroup app) =>
            app.Locked || app.Kind == Kind.Hardware
            || app.Procs.Any(p => Essentials.Contains(ProcessName(p.Name)) || Games.IsMatch(ProcessName(p.Name)))
            || Essentials.Contains(ProcessName(app.Path))
            || Games.IsMatch(ProcessName(app.Path));

        /// <summary>
        /// Adds the person's StreamKeep list, compared case-insensitively with the identity and
        /// with every process path.
        /// </summary>
        public static bool IsProtected(AppGroup app, AppState state) =>
            IsBuiltInProtected(app) || state.StreamKeep.Any(k => string.Equals(k, Identity(app), StringComparison.OrdinalIgnoreCase)
                || app.Procs.Any(p => !string.IsNullOrEmpty(p.Path) && string.Equals(k, p.Path, StringComparison.OrdinalIgnoreCase)));

        public static bool Selected(AppGroup app, AppState state)
        {
            if (IsProtected(app, state)) return false;
            bool saved;
            // A saved StreamChoices entry wins; with none, only bloat is preselected.
            return state.StreamChoices.TryGetValue(Identity(app), out saved) ? saved : app.Kind == Kind.Bloat;
        }

        public static List<AppGroup> Targets(IEnumerable<AppGroup> apps, AppState state) =>
            apps.Where(a => Selected(a, state)).ToList();

        public static string[] Detected(IEnumerable<AppGroup> apps) =>
            apps.SelectMany(a => a.Procs).Select(p => Broadcaster(p.Name)).Where(n => n != null).Distinct().ToArray();

        /// <summary>Closes the current processes of every unprotected app, gracefully first.
        /// Returns the apps whose processes all ended.</summary>
        public static List<AppGroup> CloseForStream(IEnumerable<AppGroup> apps, AppState state)
        {
            var done = new List<AppGroup>();
            foreach (AppGroup app in apps)
            {
                if (IsProtected(app, state)) continue;
                var procs = new List<Process>();
                try
                {
                    foreach (ProcInfo info in app.Procs)
                    {
                        try
                        {
                            // The stored id is accepted only if the name matches and the start
                            // time is within two seconds of the recorded one, so a reused id now
                            // belonging to another program is not closed; a default Created skips
                            // the time check.
                            Process p = Process.GetProcessById(info.Id);
                            if (p.ProcessName.Equals(info.Name, StringComparison.OrdinalIgnoreCase)
                                && (info.Created == default(DateTime) || Math.Abs((p.StartTime - info.Created).TotalSeconds) <= 2))
                                procs.Add(p);
                            else p.Dispose();
                        }
                        catch { }
                    }
                    // Nothing still running means the app is not reported as done; the finally
                    // block still disposes.
                    if (procs.Count == 0) continue;
                    List<Process> visible = procs.Where(p => { try { return !p.HasExited && p.MainWindowHandle != IntPtr.Zero; } catch { return false; } }).ToList();
                    foreach (Process p in visible) { try { p.CloseMainWindow(); } catch { } }
                    if (visible.Count > 0)
                    {
                        //Give windowed apps time to exit on their own; one that is still open is left alone.
                        foreach (Process p in visible) { try { p.WaitForExit(2000); } catch { } }
                        // If any windowed process outlives its wait, the whole app is skipped,
                        // windowless processes included, and is not added to done.
                        if (visible.Any(p => { try { return !p.HasExited; } catch { return true; } })) continue;
                    }
                    // Reached with no windows or after every window has closed; remaining
                    // processes are killed and given up to two seconds each.
                    foreach (Process p in procs)
                    {
                        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(2000); } } catch { }
                    }
                    // Done only when every matched process has ended; a check that throws counts
                    // as still running.
                    if (procs.All(p => { try { return p.HasExited; } catch { return false; } })) done.Add(app);
                }
                finally { foreach (Process p in procs) p.Dispose(); }
            }
            return done;
        }

        public static string NetworkStatus()
        {
            try
            {
                // Counts only interfaces that are up, not loopback, and have a gateway.
                var active = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetIPProperties().GatewayAddresses.Any()).ToList();
                // Wired wins over Wi-Fi when both are active; any other active type reports a
                // generic connection.
                if (active.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet))
                    return "Ethernet connected";
                if (active.Any(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)) return "Wi-Fi connected";
                return active.Count > 0 ? "Network connected" : "No network connection detected";
            }
            catch { return "Connection unavailable"; }
        }
    }
}
