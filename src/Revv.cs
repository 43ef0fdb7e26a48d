/*
 * Holds fixed lookup tables that classify process names and Windows service names. The static
 * constructor of Kb fills Apps, a case-insensitive dictionary from process name to AppInfo, and
 * Services, an ordered list of name patterns paired with ServiceInfo. FindApp does an exact,
 * case-insensitive lookup in Apps. FindService scans Services in order, treating a trailing '*' as
 * a prefix wildcard. VitalNames, Helpers, ScriptRunners and VitalServices are fixed sets and a
 * regex, filled at field initialization, for callers to test names against.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Revv
{
    /// <summary>
    /// The categories that Apps entries carry. No entry added in the static constructor uses
    /// Unknown, so it never comes back from FindApp.
    /// </summary>
    public enum Kind { Unknown, Bloat, Background, Hardware, Work, App }

    /// <summary>
    /// An immutable description of a known program: a category, a display label and a one-line
    /// explanation. The get-only properties are set once in the constructor.
    /// </summary>
    public sealed class AppInfo
    {
        public Kind Kind { get; }
        public string Label { get; }
        public string What { get; }

        public AppInfo(Kind kind, string label, string what)
        {
            Kind = kind;
            Label = label;
            What = what;
        }
    }

    /// <summary>
    /// An immutable description of a known service. StopByDefault is true for the first group of S
    /// calls and false for the later group. What is display text.
    /// </summary>
    public sealed class ServiceInfo
    {
        public bool StopByDefault { get; }
        public string What { get; }

        public ServiceInfo(bool stop, string what)
        {
            StopByDefault = stop;
            What = what;
        }
    }

    public static class Kb
    {
        /// <summary>
        /// Matched case-insensitively. Entries are bare names without ".exe", and some contain
        /// spaces ("system idle process", "memory compression") or dots ("nvdisplay.container"). A
        /// lookup must pass the name in that same form to hit.
        /// </summary>
        public static readonly HashSet<string> VitalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "system", "idle", "system idle process", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso", "svchost", "dwm", "explorer", "fontdrvhost", "memory compression", "secure system", "sihost", "ctfmon", "runtimebroker", "taskhostw", "dllhost", "conhost", "openconsole", "audiodg", "searchhost", "searchindexer", "searchprotocolhost", "searchfilterhost", "startmenuexperiencehost", "shellexperiencehost", "shellhost", "textinputhost", "applicationframehost", "lockapp", "securityhealthsystray", "securityhealthservice", "msmpeng", "nissrv", "mpdefendercoreservice", "defendersessionhelper", "smartscreen", "sgrmbroker", "wudfhost", "dashost", "spoolsv", "wmiprvse", "unsecapp", "nvcontainer", "nvdisplay.container", "rtkauduservice64", "amdfendrsr", "atiesrxx", "atieclxx" };
        /// <summary>
        /// A case-insensitive set of bare process names, with no extension, like the other sets.
        /// </summary>
        public static readonly HashSet<string> Helpers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "msedgewebview2", "crashpad_handler", "cefsharp.browsersubprocess", "qtwebengineprocess" };
        /// <summary>
        /// Python, pythonw, node and ffmpeg here also have Work entries in Apps. Java and javaw
        /// have none, so FindApp("java") returns null.
        /// </summary>
        public static readonly HashSet<string> ScriptRunners = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "python", "pythonw", "node", "ffmpeg", "java", "javaw" };
        /// <summary>
        /// Keyed case-insensitively by bare process name. Because A assigns through the indexer, a
        /// name registered twice keeps only its last AppInfo instead of throwing.
        /// </summary>
        public static readonly Dictionary<string, AppInfo> Apps = new Dictionary<string, AppInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A list, not a dictionary, because keys may be wildcard patterns and their order decides
        /// which entry FindService returns first.
        /// </summary>
        public static readonly List<KeyValuePair<string, ServiceInfo>> Services = new List<KeyValuePair<string, ServiceInfo>>();
        /// <summary>
        /// Anchored only at the start, so any service name beginning with one of these prefixes
        /// matches. For example, "NvContainerLocalSystem" matches through "Nv" and
        /// "IntelAudioService" through "Intel". IgnoreCase applies to every alternative.
        /// </summary>
        public static readonly System.Text.RegularExpressions.Regex VitalServices = new System.Text.RegularExpressions.Regex("^(WinDefend|MDCoreSvc|Sense|WdNisSvc|SecurityHealthService|wscsvc|mpssvc|GameInput|Nv|NVDisplay|Rtk|Realtek|AMD|amd|Intel|igfx|Dolby|Wacom|FvSvc)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Registers every given name under the same category, label and text. A new AppInfo is
        /// created for each name, so aliases such as "widgets" and "widgetboard" hold equal but
        /// separate objects.
        /// </summary>
        static void A(Kind kind, string label, string what, params string[] names)
        {
            foreach (string name in names)
            {
                Apps[name] = new AppInfo(kind, label, what);
            }
        }

        /// <summary>
        /// Appends to the end of Services, so the order of S calls is the order FindService checks
        /// patterns.
        /// </summary>
        static void S(string pattern, bool stop, string what)
        {
            Services.Add(new KeyValuePair<string, ServiceInfo>(pattern, new ServiceInfo(stop, what)));
        }

        /// <summary>
        /// Runs once, before any Kb member is first used. The static field initializers run before
        /// this body, so Apps and Services already exist when A and S add to them.
        /// </summary>
        static Kb()
        {
            // Bloat. Nobody asked for any of this.
            A(Kind.Bloat, "Opera GX Assistant", "Opera's helper that pops up promos and checks for updates", "browser_assistant");
            A(Kind.Bloat, "Opera crash reporter", "Sends Opera crash reports", "opera_crashreporter");
            A(Kind.Bloat, "Windows Widgets", "The news and weather panel", "widgets", "widgetservice", "widgetboard");
            A(Kind.Bloat, "Microsoft Start feed", "Downloads news and ads for Widgets and Start", "microsoftstartfeedprovider");
            A(Kind.Bloat, "Phone Link", "Keeps your phone connected to the PC", "phoneexperiencehost", "yourphone");
            A(Kind.Bloat, "Cross-device features", "Phone-to-PC handoff features", "crossdeviceservice", "crossdeviceresume");
            A(Kind.Bloat, "Xbox Game Bar", "The Win+G overlay", "gamebar", "gamebarftserver");
            A(Kind.Bloat, "Edge Game Assist", "Edge's in-game browser overlay", "edgegameassist");
            A(Kind.Bloat, "Xbox app helper", "Xbox app background helper", "xboxpcappft", "xboxpctray");
            A(Kind.Bloat, "Edge updater", "Checks for Edge updates", "microsoftedgeupdate");
            A(Kind.Bloat, "Adobe updater", "Checks for Adobe updates", "adobearm");
            A(Kind.Bloat, "Adobe Creative Cloud helpers", "Creative Cloud background sync and promos", "ccxprocess", "adobeipcbroker", "coresync");
            A(Kind.Bloat, "Teams updater", "Checks for Teams updates", "msteamsupdate");
            A(Kind.Bloat, "Overwolf", "Game overlay platform that shows in-game apps and ads", "overwolf");

            // Background. Yours, but sitting around using memory.
            A(Kind.Background, "Microsoft Edge", "Web browser. With no window open, it's just preloading in the background", "msedge");
            // Several process names map to one product here. "onedrive", "onedrive.sync.service"
            // and "filecoauth" all return the OneDrive label.
            A(Kind.Background, "OneDrive", "Cloud file sync. Your files catch up next time it opens", "onedrive", "onedrive.sync.service", "filecoauth");
            A(Kind.Background, "Microsoft Teams", "Chat and meetings", "ms-teams", "teams");
            A(Kind.Background, "Copilot", "Microsoft's AI assistant", "copilot", "m365copilot");
            A(Kind.Background, "Steam", "Game launcher. Keeps running for your friends list, downloads and updates", "steam");
            A(Kind.Background, "Epic Games Launcher", "Game launcher. Open it again whenever you want to play", "epicgameslauncher", "epicwebhelper");
            A(Kind.Background, "EA app", "Game launcher. Open it again whenever you want to play", "eadesktop", "ealauncher");
            A(Kind.Background, "Roblox", "Roblox, waiting in the background until you play", "robloxplayerbeta");
            A(Kind.Background, "Riot Client", "Game launcher. Open it again whenever you want to play", "riotclientservices", "riotclientux");
            A(Kind.Background, "Battle.net", "Game launcher. Open it again whenever you want to play", "battle.net");
            A(Kind.Background, "Ubisoft Connect", "Game launcher. Open it again whenever you want to play", "upc");
            A(Kind.Background, "GOG Galaxy", "Game launcher. Open it again whenever you want to play", "galaxyclient");
            A(Kind.Background, "CurseForge", "Mod manager for games", "curseforge");
            A(Kind.Background, "Medal", "Clip recorder that's always recording your games, which costs CPU and GPU", "medal");
            A(Kind.Background, "Discord", "Chat and voice", "discord");
            A(Kind.Background, "Spotify", "Music", "spotify");
            A(Kind.Background, "Opera GX", "Web browser", "opera");
            A(Kind.Background, "Google Chrome", "Web browser", "chrome");
            A(Kind.Background, "Firefox", "Web browser", "firefox");
            A(Kind.Background, "ChatGPT", "ChatGPT desktop app", "chatgpt");
            // Keys may contain spaces, as "ollama app" does, so the name looked up must keep the
            // space.
            A(Kind.Background, "Ollama", "Runs AI models on your PC. Can hold several GB of memory", "ollama app", "ollama");
            A(Kind.Background, "NVIDIA App", "NVIDIA's settings and driver-update app. Your graphics driver works without it", "nvidia app");
            A(Kind.Background, "NVIDIA Overlay", "The Alt+Z overlay, Instant Replay and FPS counter", "nvidia overlay", "nvidia share");
            A(Kind.Background, "AMD Software", "Radeon settings app. Your graphics driver works without it", "radeonsoftware");
            A(Kind.Background, "Voicemod", "Voice changer for your microphone", "voicemod");
            A(Kind.Background, "Wallpaper Engine", "Animated wallpaper. Uses your graphics card the whole time", "wallpaper64", "wallpaper32");
            A(Kind.Background, "Rainmeter", "Desktop widgets", "rainmeter");

            // Hardware. Keeps your device working.
            A(Kind.Hardware, "NVIDIA Broadcast", "AI noise removal for your mic and camera (uses the graphics card)", "nvidia broadcast");
            A(Kind.Hardware, "Logitech G HUB", "Mouse and keyboard settings, DPI and lighting", "lghub", "lghub_agent", "lghub_system_tray");
            A(Kind.Hardware, "Stream Deck", "Makes your Stream Deck buttons work", "streamdeck");
            A(Kind.Hardware, "Stream Deck volume plugin", "Per-app volume control for the Stream Deck", "elgatoaudiocontrolserverwatcher", "elgatoaudiocontrolserver");
            A(Kind.Hardware, "SteelSeries GG", "SteelSeries device settings", "steelseriesggez", "steelseriesgg", "steelseriesengine");
            A(Kind.Hardware, "Corsair iCUE", "Corsair device settings and lighting", "icue");
            A(Kind.Hardware, "Razer Synapse", "Razer device settings", "razerappengine");

            // Work. Yours.
            A(Kind.Work, "Visual Studio Code", "Code editor, plus everything it started", "code");
            A(Kind.Work, "Claude", "Claude desktop app. Closing it ends any running Claude sessions", "claude");
            A(Kind.Work, "Codex", "OpenAI Codex agent", "codex");
            A(Kind.Work, "Windows Terminal", "Terminal, plus whatever is running inside it", "windowsterminal");
            A(Kind.Work, "Python", "A Python script", "python", "pythonw");
            A(Kind.Work, "Node.js", "A Node.js script", "node");
            A(Kind.Work, "ffmpeg", "A video encoding job", "ffmpeg");
            A(Kind.Work, "Bash", "A command-line shell, plus whatever it's running", "bash");
            A(Kind.Work, "PowerShell 7", "A command-line shell, plus whatever it's running", "pwsh");
            A(Kind.Work, "Unreal Editor", "Unreal Engine editor", "unrealeditor");
            A(Kind.Work, "FiveM server", "Your FiveM server", "fxserver");
            A(Kind.Work, "HeidiSQL", "Database tool", "heidisql");
            A(Kind.Work, "Visual Studio", "Code editor", "devenv");

            // App. Yours and independent.
            A(Kind.App, "OBS Studio", "Recording and streaming", "obs64");
            A(Kind.App, "TranslucentTB", "Makes the taskbar see-through. Tiny", "translucenttb");

            // Services
            S("DiagTrack", true, "Sends usage and diagnostic data to Microsoft");
            S("dmwappushservice", true, "Routes diagnostic data messages");
            S("WerSvc", true, "Uploads crash reports to Microsoft");
            S("PcaSvc", true, "Shows \"this program might not have installed correctly\" popups");
            S("TrkWks", true, "Tracks moved files for old-style shortcuts. Almost never needed");
            S("MapsBroker", true, "Downloads offline maps");
            S("lfsvc", true, "Location service");
            S("RetailDemo", true, "Store demo mode");
            S("Fax", true, "Fax");
            S("WMPNetworkSvc", true, "Windows Media Player network sharing");
            S("wisvc", true, "Windows Insider program");
            S("Spooler", true, "Printing. Only needed when you print something");
            // A trailing '*' makes this a prefix pattern. Both "edgeupdate" and "edgeupdatem"
            // match it.
            S("edgeupdate*", true, "Edge updater");
            S("MicrosoftEdgeElevationService", true, "Edge helper");
            S("GoogleUpdater*", true, "Google updater");
            S("gupdate*", true, "Google updater");
            S("LGHUBUpdaterService", true, "Logitech G HUB updater. Your mouse and keyboard keep working");
            S("AdobeARMservice", true, "Adobe updater");
            S("EABackgroundService", true, "EA app background service");
            S("EpicOnlineServices", true, "Epic Games background service");
            // Entries from here on carry StopByDefault false. They are still listed so FindService
            // can return their descriptions.
            S("WSearch", false, "Keeps the file search index fresh. Pausing it saves disk and CPU, but searching files gets slow");
            S("SysMain", false, "Preloads your most-used apps into spare memory so they open faster");
            S("XblAuthManager", false, "Xbox sign-in. Game Pass and Xbox app games need it");
            S("XblGameSave", false, "Xbox cloud saves");
            S("XboxNetApiSvc", false, "Xbox networking");
            S("ClickToRunSvc", false, "Microsoft Office. Office apps need it to open");
            S("Steam Client Service", false, "Steam installs and updates. Stops itself when idle");
            S("MariaDB", false, "Your MariaDB database. Your FiveM server needs it");
            S("MySQL*", false, "MySQL database");
            S("CoworkVMService", false, "Claude desktop background VM");
            S("CodexSandboxService*", false, "ChatGPT/Codex sandbox");
            S("SSDPSRV", false, "Finds devices on your network, like smart TVs and casting");
        }

        /// <summary>
        /// Returns the ServiceInfo of the first pattern in Services that matches the name, or null
        /// when none does. Since the scan stops at the first hit, an earlier pattern shadows a
        /// later one that also matches. For example, "gupdatem" is tested against every earlier
        /// entry, fails them, and is caught by "gupdate*".
        /// </summary>
        public static ServiceInfo FindService(string name)
        {
            foreach (KeyValuePair<string, ServiceInfo> entry in Services)
            {
                string pattern = entry.Key;
                // For a wildcard pattern, TrimEnd strips every trailing '*' and the name must
                // start with what remains. "MySQL80" against "MySQL*" tests the prefix "MySQL" and
                // matches. Other patterns need a whole-name, case-insensitive match, so "spooler"
                // matches "Spooler" but "SpoolerX" does not.
                bool match = pattern.EndsWith("*")
                    ? name.StartsWith(pattern.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase);
                if (match)
                {
                    return entry.Value;
                }
            }
            return null;
        }

        public static AppInfo FindApp(string name)
        {
            AppInfo info;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. The
            // match is exact apart from case: "Discord" finds the "discord" entry, but
            // "discord.exe" returns null because keys carry no extension.
            return name != null && Apps.TryGetValue(name, out info) ? info : null;
        }
    }
}
