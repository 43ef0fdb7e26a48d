/*
 * Gathers three kinds of system information: GPU 3D-engine load from Windows performance counters,
 * the saved OBS video settings from its INI files, and the latest release manifest fetched over
 * HTTP. GpuSampler keeps its counters between calls and rebuilds them when the last build is over
 * 30 seconds old, so the call that rebuilds only primes them and reports "Sampling...".
 * UpdateService.CheckAsync downloads the manifest under size and time limits, Parse deserializes
 * it and ParseVersion validates its version text, while IsDue decides from AppState whether an
 * automatic check should run. GpuSampler and ObsProfileReader return user-facing strings instead
 * of throwing, while UpdateService reports problems as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Revv {
    /// <summary>
    /// Owns the PerformanceCounter objects in counters. Because refreshed starts at the default
    /// DateTime, the first call to Sample always takes the rebuild branch.
    /// </summary>
    public sealed class GpuSampler : IDisposable {
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,PerformanceCounter>> counters = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,PerformanceCounter>>();
        private DateTime refreshed;
        public string Sample() {
            // Any exception, including a missing "GPU Engine" category, yields "Unavailable" and
            // stamps refreshed, so the rebuild is not retried for another 30 seconds.
            try {
                if (DateTime.UtcNow - refreshed > TimeSpan.FromSeconds(30)) {
                    Dispose();
                    var category = new PerformanceCounterCategory("GPU Engine");
                    foreach (var name in category.GetInstanceNames().Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))) {
                        // The key is the matched adapter-and-engine part of the instance name;
                        // instance names that differ only outside this part share a key and are
                        // summed below.
                        var card = Regex.Match(name, "luid_.+?_eng_\\d+").Value;
                        var counter = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
                        // A rate counter's first NextValue returns 0, so this call only primes the
                        // counter, which is why this branch returns "Sampling..." instead of a
                        // figure.
                        counter.NextValue();
                        counters.Add(new System.Collections.Generic.KeyValuePair<string,PerformanceCounter>(card, counter));
                    }
                    refreshed = DateTime.UtcNow;
                    return counters.Count == 0 ? "Unavailable" : "Sampling...";
                }
                var values = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string,double>>();
                foreach (var item in counters) {
                    // Negative readings are clamped to 0, and a counter that throws (for example,
                    // because its instance has gone away) is skipped without failing the whole
                    // sample.
                    try { values.Add(new System.Collections.Generic.KeyValuePair<string,double>(item.Key, Math.Max(0, item.Value.NextValue()))); } catch { }
                }
                if (values.Count == 0) return "Unavailable";
                // Example: key A with 30 and 25 and key B with 40 gives sums 55 and 40, so busiest
                // is 55. The sum is capped at 100.
                var busiest = Math.Min(100, values.GroupBy(r => r.Key).Max(g => g.Sum(r => r.Value)));
                // The threshold uses the unrounded value, so 94.6 shows "95%" without the " - very
                // busy" suffix.
                return Math.Round(busiest) + "%" + (busiest >= 95 ? " - very busy" : "");
            }
            catch { refreshed = DateTime.UtcNow; return "Unavailable"; }
        }
        /// <summary>
        /// Clearing the list keeps the object reusable. Because refreshed is not reset, an explicit
        /// Dispose between rebuilds makes Sample report "Unavailable" until the next 30-second
        /// rebuild.
        /// </summary>
        public void Dispose() { foreach (var item in counters) item.Value.Dispose(); counters.Clear(); }
    }

    public static class ObsProfileReader {
        /// <summary>
        /// Tracks the current [section] header line by line and returns the trimmed value of the
        /// first matching key=value, comparing section and key case-insensitively. Keys before any
        /// header belong to section "". A line whose '=' is at position 0 is ignored. Returns ""
        /// when nothing matches.
        /// </summary>
        private static string ReadValue(string text, string section, string key) {
            var current = "";
            foreach (var raw in text.Split('\n')) {
                // Splitting on '\n' leaves '\r' on CRLF lines; Trim removes it before header and
                // key checks.
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                else {
                    var equals = line.IndexOf('=');
                    if (equals > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase) && line.Substring(0, equals).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                        return line.Substring(equals + 1).Trim();
                }
            }
            return "";
        }

        public static string Read(string root = null) {
            try {
                root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
                var global = Path.Combine(root, "global.ini");
                if (!File.Exists(global)) return "OBS profile unavailable. Check output settings in your broadcaster.";
                var profile = ReadValue(File.ReadAllText(global), "Basic", "ProfileDir");
                // ProfileDir must be a single folder name with no separators and must not be "."
                // or "..", so the Combine below stays one level under basic\profiles.
                if (string.IsNullOrWhiteSpace(profile) || Path.GetFileName(profile) != profile || profile == "." || profile == "..") return "OBS profile unavailable. Check settings in OBS.";
                var path = Path.Combine(root, "basic", "profiles", profile, "basic.ini");
                if (!File.Exists(path)) return "OBS profile unavailable. Check settings in OBS.";
                var basic = File.ReadAllText(path);
                var width = ReadValue(basic, "Video", "OutputCX");
                var height = ReadValue(basic, "Video", "OutputCY");
                var fps = ReadValue(basic, "Video", "FPSCommon");
                var fpsType = ReadValue(basic, "Video", "FPSType");
                // FPSType 1 uses FPSInt, and 2 builds a fraction, for example FPSNum 60000 and
                // FPSDen 1001 give "60000/1001". Any other value keeps FPSCommon.
                if (fpsType == "1") fps = ReadValue(basic, "Video", "FPSInt");
                if (fpsType == "2") fps = ReadValue(basic, "Video", "FPSNum") + "/" + ReadValue(basic, "Video", "FPSDen");
                // If any value is missing, the code returns a general prompt and does not report
                // partial settings.
                if (width.Length == 0 || height.Length == 0 || fps.Length == 0) return "OBS profile found. Check video settings in OBS.";
                return "Saved OBS video profile: " + width + " x " + height + " at " + fps + " FPS. Live output and any rescaling must be checked in OBS.";
            }
            catch { return "OBS settings unavailable. Check them in your broadcaster."; }
        }
    }

    /// <summary>
    /// Manifest JSON with required "schema" and "version" members. Version parses VersionText on
    /// every access, and DownloadUrl is built from it, so both throw InvalidDataException for
    /// invalid text.
    /// </summary>
    [DataContract]
    public sealed class UpdateRelease {
        [DataMember(Name = "schema", IsRequired = true)]
        public int Schema;
        [DataMember(Name = "version", IsRequired = true)]
        public string VersionText;
        public Version Version { get { return UpdateService.ParseVersion(VersionText); } }
        public string DownloadUrl { get { return "https://pritatro.example/downloads/revv/" + Version.ToString(3) + "/Revv-Setup-" + Version.ToString(3) + ".exe"; } }
    }

    public static class UpdateService {
        public const string ManifestUrl = "https://pritatro.example/downloads/revv/latest.json";

        public static Version CurrentVersion {
            get {
                // Drops the revision, so the User-Agent sends Major.Minor.Build.
                var v = typeof(UpdateService).Assembly.GetName().Version;
                return new Version(v.Major, v.Minor, v.Build);
            }
        }

        /// <summary>
        /// The regex requires exactly three dot-separated runs of 1–4 digits. The ToString(3)
        /// round-trip then rejects leading zeros: "1.02.3" parses to 1.2.3, whose text differs, so
        /// it throws.
        /// </summary>
        public static Version ParseVersion(string value) {
            Version parsed;
            if (value == null || !Regex.IsMatch(value, "\\A[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}\\z") ||
                !Version.TryParse(value, out parsed) || parsed.ToString(3) != value) {
                throw new InvalidDataException("The update information isn't valid.");
            }
            return parsed;
        }

        public static UpdateRelease Parse(string json) {
            // The limit is counted in UTF-8 bytes, which matches the 8192-byte download cap.
            if (json == null || Encoding.UTF8.GetByteCount(json) > 8192) throw new InvalidDataException("Update information is too large.");
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                // A missing required member makes DataContractJsonSerializer throw
                // SerializationException, which reaches the caller unchanged.
                var release = (UpdateRelease)new DataContractJsonSerializer(typeof(UpdateRelease)).ReadObject(stream);
                if (release == null || release.Schema != 1) throw new InvalidDataException("The update information isn't supported.");
                // Called only to validate; a bad version throws here, so a returned release's
                // Version and DownloadUrl can be read.
                ParseVersion(release.VersionText);
                return release;
            }
        }

        /// <summary>
        /// Checks are on unless AutoCheckUpdates equals false. A check is due when none is
        /// recorded, when the stored time is later than utcNow (clock moved back), or after 24
        /// hours. Example: a check at 10:00 is not due at 09:59 the next day but is due at 10:00.
        /// </summary>
        public static bool IsDue(AppState state, DateTime utcNow) {
            return state.AutoCheckUpdates != false &&
                (!state.LastUpdateCheckUtc.HasValue || state.LastUpdateCheckUtc.Value > utcNow || utcNow - state.LastUpdateCheckUtc.Value >= TimeSpan.FromHours(24));
        }

        public static async Task<UpdateRelease> CheckAsync(HttpMessageHandler handler = null) {
            // A supplied handler is disposed with the client. The default handler refuses
            // redirects and accepts gzip and deflate.
            using (var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })) {
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Revv/" + CurrentVersion.ToString(3));
                // ResponseHeadersRead returns once headers arrive, so the Content-Length check
                // runs before any body is read. The body read is then bounded separately by the
                // 8-second race.
                using (var response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    var length = response.Content.Headers.ContentLength;
                    // A missing Content-Length compares as false, so such responses rely on
                    // ReadLimitedAsync's running limit.
                    if (length > 8192) throw new InvalidDataException("Update information is too large.");
                    var read = ReadLimitedAsync(response.Content);
                    if (await Task.WhenAny(read, Task.Delay(8000)).ConfigureAwait(false) != read) {
                        // The abandoned read keeps running. This continuation observes its
                        // eventual exception so it does not go unobserved.
                        read.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        throw new TimeoutException("The update server took too long to respond.");
                    }
                    return Parse(await read.ConfigureAwait(false));
                }
            }
        }

        /// <summary>
        /// Reads in 1 KB chunks and throws once the total would exceed 8192 bytes: 8192 bytes pass,
        /// but one more byte throws. The collected bytes are decoded as UTF-8.
        /// </summary>
        private static async Task<string> ReadLimitedAsync(HttpContent content) {
            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var buffer = new MemoryStream()) {
                var bytes = new byte[1024];
                int read;
                while ((read = await stream.ReadAsync(bytes, 0, bytes.Length).ConfigureAwait(false)) > 0) {
                    if (buffer.Length + read > 8192) throw new InvalidDataException("Update information is too large.");
                    buffer.Write(bytes, 0, read);
                }
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }
    }
}
