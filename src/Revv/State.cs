/*
 * Persists the boost record, the Stream Mode record and the person's choices as JSON in
 * state.json, inside REVV_DATA_DIR if set, else LocalApplicationData\Revv. Save writes a temporary
 * file and swaps it in, keeping the previous file as state.json.bak. Load reads the main file,
 * falls back to the backup when that read throws, and fills every null collection so callers need
 * no null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Revv
{
    /// <summary>
    /// One closed app, stored by display label and path.
    /// </summary>
    [DataContract]
    public sealed class ClosedApp
    {
        [DataMember] public string Label;
        [DataMember] public string Path;
    }

    /// <summary>What boost has done and not yet undone, plus the person's choices. Persisted.</summary>
    [DataContract]
    public sealed class AppState
    {
        [DataMember] public List<ClosedApp> ClosedApps;
        [DataMember] public List<string> StoppedServices;
        [DataMember] public DateTime? BoostedAt;
        [DataMember] public long ClosedBytes;
        [DataMember] public int ClosedCount;

        /// <summary>What the person last had ticked.</summary>
        [DataMember] public Dictionary<string, bool> Choices;
        /// <summary>
        /// Maps a string key to its ticked state; Load guarantees this and Choices are non-null.
        /// </summary>
        [DataMember] public Dictionary<string, bool> ServiceChoices;

        /// <summary>Stream Mode keeps its own choices, keyed by app identity.</summary>
        [DataMember] public Dictionary<string, bool> StreamChoices;
        /// <summary>
        /// Apps the person chose to keep, matched by StreamPolicy.IsProtected against an app's
        /// identity or any of its process paths.
        /// </summary>
        [DataMember] public List<string> StreamKeep;
        [DataMember] public List<ClosedApp> StreamClosedApps;
        [DataMember] public DateTime? StreamStartedAt;
        /// <summary>
        /// Set to Auto-detect, the first StreamPolicy.Broadcasters entry, when Load finds it
        /// absent.
        /// </summary>
        [DataMember] public string StreamBroadcaster;
        [DataMember] public bool? AutoCheckUpdates;
        [DataMember] public DateTime? LastUpdateCheckUtc;
        [DataMember] public string AvailableUpdateVersion;
        [DataMember] public bool QuickStartSeen;
        [DataMember] public bool PauseServicesWithBoost;

        public static string Folder =>
            Environment.GetEnvironmentVariable("REVV_DATA_DIR")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Revv");
        private static string FilePath => System.IO.Path.Combine(Folder, "state.json");

        /// <summary>
        /// The simple dictionary format writes each dictionary as a JSON object like {"key":true}
        /// instead of a list of Key/Value pairs; reads use the same setting.
        /// </summary>
        private static DataContractJsonSerializer Serializer()
            => new DataContractJsonSerializer(typeof(AppState),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

        public static AppState Load()
        {
            AppState s = null;
            try
            {
                // A missing state.json is not an error and does not consult the backup; only a
                // read or parse exception does.
                if (File.Exists(FilePath))
                    using (FileStream fs = File.OpenRead(FilePath)) s = (AppState)Serializer().ReadObject(fs);
            }
            catch
            {
                try { using (FileStream fs = File.OpenRead(FilePath + ".bak")) s = (AppState)Serializer().ReadObject(fs); }
                catch { }
            }
            // Whichever path ran, s ends non-null with every list and dictionary allocated.
            s = s ?? new AppState();
            s.ClosedApps = s.ClosedApps ?? new List<ClosedApp>();
            s.StoppedServices = s.StoppedServices ?? new List<string>();
            s.Choices = s.Choices ?? new Dictionary<string, bool>();
            s.ServiceChoices = s.ServiceChoices ?? new Dictionary<string, bool>();
            s.StreamChoices = s.StreamChoices ?? new Dictionary<string, bool>();
            s.StreamKeep = s.StreamKeep ?? new List<string>();
            s.StreamClosedApps = s.StreamClosedApps ?? new List<ClosedApp>();
            s.StreamBroadcaster = s.StreamBroadcaster ?? "Auto-detect";
            return s;
        }

        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = FilePath + ".new";
                // The object goes to state.json.new first, so a failure mid-write leaves the
                // existing state.json untouched.
                using (FileStream fs = File.Create(tmp)) Serializer().WriteObject(fs, this);
                // File.Replace swaps the new file in and moves the old one to state.json.bak; a
                // first save has nothing to replace, so it is a plain move.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak");
                else File.Move(tmp, FilePath);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resets only the in-memory boost record; choices and Stream Mode fields stay, and nothing
        /// reaches disk until Save.
        /// </summary>
        public void ClearBoost()
        {
            ClosedApps.Clear();
            StoppedServices.Clear();
            BoostedAt = null;
            ClosedBytes = 0;
            ClosedCount = 0;
        }
    }
}
