/*
 * Drives the main window of a PC tune-up tool. It shows live memory and CPU gauges, groups running
 * apps and services into a Boost plan, and closes and later reopens them. It also runs a Stream
 * Mode with its own close list, manages startup entries, checkup tips and update checks, and can
 * render itself to a PNG when started with command-line flags. A background scan feeds `lastScan`,
 * which `Build`, `UpdatePlan`, `BuildStream` and `RefreshStreamStatus` all read. Boost and Stream
 * Mode each write restore lists into the persisted `AppState` before or after closing anything,
 * and Undo Boost and End Stream Mode replay those lists. One confirmation overlay serves both
 * Boost and Stream Mode, and the `streamConfirm` flag decides which of them the confirm button
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Revv {
    public partial class MainWindow : Window {
        /// <summary>
        /// `streamConfirm` is set by `StartStream_Click` and cleared by `Boost_Click`, so the
        /// shared confirm button knows which action to run. `streamBusy` blocks overlapping stream
        /// starts and ends. `readinessBusy` and `readinessAt` throttle the network and GPU
        /// sampling.
        /// </summary>
        bool streamConfirm, streamBusy, readinessBusy;
        DateTime readinessAt;
        /// <summary>
        /// `updatesReady` stays false until `InitUpdates` has set the checkboxes from saved state,
        /// so their Changed handlers ignore those first assignments. `windowClosed` lets async
        /// update checks stop touching controls after the window has closed.
        /// </summary>
        bool updatesReady, checkingUpdates, windowClosed;
        UpdateRelease availableUpdate;
        ScanResult lastScan;
        /// <summary>
        /// `scanning` guards against overlapping scans. `firstScanDone` is only set after a scan
        /// succeeds and gates Boost and Stream Mode.
        /// </summary>
        bool scanning, firstScanDone;

        readonly StreamVM stream = new StreamVM();
        readonly GpuSampler gpu = new GpuSampler();
        readonly MainVM vm = new MainVM();
        readonly AppState state = AppState.Load();
        readonly SystemMonitor monitor = new SystemMonitor();
        /// <summary>
        /// Ticks every 1.5 s to refresh the gauges, and through `UpdateLive` it also drives the
        /// throttled stream readiness sampling.
        /// </summary>
        readonly DispatcherTimer liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        /// <summary>
        /// Started again on each toast, so every message stays 4.5 s before the tick fades it out
        /// and stops the timer.
        /// </summary>
        readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };

        public MainWindow() {
            InitializeComponent();
            string[] args = Environment.GetCommandLineArgs();
            // Screenshot mode places the window far off-screen and keeps it out of the taskbar and
            // focus, so it can be rendered without being seen.
            if (args.Contains("--screenshot")) {
                ShowActivated = false;
                ShowInTaskbar = false;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = -20000;
                Top = -20000;
                int widthArg = Array.IndexOf(args, "--width"), heightArg = Array.IndexOf(args, "--height");
                double size;
                // A size flag is used only if a parseable number follows it, and it is clamped up
                // to the XAML minimum; for example `--width 300` with a larger MinWidth yields
                // MinWidth.
                if (widthArg >= 0 && widthArg + 1 < args.Length && double.TryParse(args[widthArg + 1], out size)) Width = Math.Max(MinWidth, size);
                if (heightArg >= 0 && heightArg + 1 < args.Length && double.TryParse(args[heightArg + 1], out size)) Height = Math.Max(MinHeight, size);
            }
            DataContext = vm;
            // The stream and update setup runs before the first `UpdateBoostState`, so the saved
            // broadcaster and update notice are in place before any scan.
            InitStream();
            InitUpdates();
            vm.SearchChanged = ApplySearch;
            vm.Greeting = Greeting();
            vm.HomeStatus = "Checking what's running on your PC...";
            vm.ProtectedText = "Windows' own programs are protected";
            vm.PlanTitle = "Checking your PC...";
            UpdateBoostState();
            liveTimer.Tick += (s, e) => UpdateLive();
            toastTimer.Tick += (s, e) => { toastTimer.Stop(); Fade(Toast, 0, 220); };
            SourceInitialized += (s, e) => Native.StyleWindow(new WindowInteropHelper(this).Handle);
            // Pads `Root` by 7 only while maximized and swaps the maximize button glyph between
            // its two forms.
            StateChanged += (s, e) => {
                bool maximized = WindowState == WindowState.Maximized;
                Root.Margin = maximized ? new Thickness(7) : new Thickness(0);
                MaxBtn.Content = maximized ? "\uE923" : "\uE922";
            };
            // The checkup starts without being awaited so it runs alongside the first scan, and
            // both are awaited before the update check and welcome overlay.
            Loaded += async (s, e) => {
                UpdateLive();
                liveTimer.Start();
                LoadStartup();
                Task checkup = RunCheckup();
                await Rescan();
                await checkup;
                // The update check is fire-and-forget. With `manual` false it returns early unless
                // a check is due and `REVV_DATA_DIR` is unset.
                _ = CheckUpdates(false);
                // The welcome overlay appears only once until dismissed, and never when
                // `REVV_DATA_DIR` is set.
                if (!state.QuickStartSeen && Environment.GetEnvironmentVariable("REVV_DATA_DIR") == null)
                    WelcomeOverlay.Visibility = Visibility.Visible;
                // Returns at once unless `--screenshot` has a file argument after it.
                await MaybeScreenshot();
            };
        }

        /// <summary>
        /// Picks the greeting from the local hour: 0–4 night owl, 5–11 morning, 12–17 afternoon and
        /// 18–23 evening, so 17:59 still reads "Good afternoon".
        /// </summary>
        static string Greeting() {
            int hour = DateTime.Now.Hour;
            if (hour < 5) return "Hey, night owl";
            if (hour < 12) return "Good morning";
            if (hour < 18) return "Good afternoon";
            return "Good evening";
        }

        // Stream Mode

        void InitStream() {
            PageStream.DataContext = stream;
            stream.Broadcaster = state.StreamBroadcaster;
            // Any broadcaster change is saved at once. If a scan exists the stream list and
            // detection text are rebuilt; otherwise only the status is refreshed.
            stream.SelectionChanged = () => {
                state.StreamBroadcaster = stream.Broadcaster;
                if (!state.Save()) ShowToast("Couldn't save your streaming-app choice.");
                if (lastScan != null) BuildStream(lastScan);
                else RefreshStreamStatus();
            };
            stream.Gpu = "Sampling...";
            RefreshStreamStatus();
            // Stops the gauge timer and releases the GPU sampler when the window closes.
            Closed += (s, e) => { liveTimer.Stop(); gpu.Dispose(); };
        }

        void BuildStream(ScanResult scan) {
            stream.Apps.Clear();
            // Sorting descending on the protected flag puts protected apps first, then each group
            // is sorted alphabetically by label.
            foreach (AppGroup app in scan.Apps.OrderByDescending(a => StreamPolicy.IsProtected(a, state)).ThenBy(a => a.Label))
                stream.Apps.Add(new StreamItemVM(app, state) { Changed = StreamChoiceChanged });
            string[] detected = StreamPolicy.Detected(scan.Apps);
            // Three modes drive the detection text. Auto-detect lists every detected broadcaster,
            // Other asks the user to mark tools as Keep open, and a named broadcaster is checked
            // against the detected list.
            if (stream.Broadcaster == "Auto-detect")
                stream.Detected = detected.Length != 0 ? "Open: " + string.Join(", ", detected) : "Open your broadcaster before going live";
            else if (stream.Broadcaster == "Other")
                stream.Detected = "Choose Keep open for your broadcaster and its tools below";
            else
                stream.Detected = detected.Contains(stream.Broadcaster) ? "Open: " + stream.Broadcaster : stream.Broadcaster + " is not detected";
            // Profile details are read only when the broadcaster at index 1 of
            // `StreamPolicy.Broadcasters` is detected; otherwise generic advice is shown.
            stream.Obs = detected.Contains(StreamPolicy.Broadcasters[1]) ? ObsProfileReader.Read(null) : "Check resolution, FPS, encoder, and bitrate in your broadcaster.";
            RefreshStreamStatus();
        }

        void StreamChoiceChanged(StreamItemVM item) {
            // Choices are keyed by the policy identity of the app group, so they carry over
            // between scans.
            string id = StreamPolicy.Identity(item.App);
            state.StreamChoices[id] = item.Close;
            if (item.Keep) {
                // Adding to the keep list checks for an exact string match only.
                if (!state.StreamKeep.Contains(id)) state.StreamKeep.Add(id);
            } else {
                // Removal is broader: it drops case-insensitive matches of the identity and of any
                // process path in the group, so keep entries stored as paths are cleared too.
                state.StreamKeep.RemoveAll(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase) ||
                    item.App.Procs.Any(p => string.Equals(k, p.Path, StringComparison.OrdinalIgnoreCase)));
            }
            if (!state.Save()) ShowToast("Couldn't save your stream choices. Check that Revv can write its settings folder.");
            RefreshStreamStatus();
        }

        void RefreshStreamStatus() {
            stream.Active = state.StreamStartedAt.HasValue;
            // Stream Mode can only start after a successful scan, while no scan or stream action
            // runs, and while no Boost-paused services are awaiting restore.
            stream.CanStart = firstScanDone && !scanning && !streamBusy && state.StoppedServices.Count == 0;
            stream.Status = stream.Active ? "Stream Mode is on" : "Ready for your next stream";
            // With no scan yet, both counts fall back to zero rather than reading a null
            // `lastScan`.
            int toClose = lastScan == null ? 0 : StreamPolicy.Targets(lastScan.Apps, state).Count;
            int protectedApps = lastScan == null ? 0 : lastScan.Apps.Count(a => StreamPolicy.IsProtected(a, state));
            stream.Summary = Fmt.Count(toClose, "app") + " selected to close  /  " + Fmt.Count(protectedApps, "app") + " protected";
            stream.Hint = state.StoppedServices.Count > 0 ? "Boost previously paused services. Use Undo Boost on Home before starting Stream Mode." :
                stream.Active ? "Cleanup runs when you press Clean up again. End Stream Mode reopens apps this mode closed." :
                "Your streaming choices are separate from Boost. Services stay running. Save your work before cleanup.";
            // The side status is overridden only while Stream Mode is active. Otherwise the Boost
            // status written by `UpdateBoostState` stays.
            if (stream.Active) {
                vm.SideStatus = "Stream Mode is on";
                vm.SideDot = Palette.Blue;
            }
        }

        async void UpdateStreamReadiness() {
            // Runs at most once per 5 s, never overlaps a run in progress, and only while the
            // stream page is visible. With the 1.5 s live timer, samples land about every 6 s.
            if (readinessBusy || DateTime.UtcNow - readinessAt < TimeSpan.FromSeconds(5) || PageStream.Visibility != Visibility.Visible) return;
            readinessBusy = true;
            // The timestamp is taken before sampling starts, so a slow sample still counts from
            // its start.
            readinessAt = DateTime.UtcNow;
            try {
                // Both readings are taken on a worker thread in a single task, and the results are
                // assigned back on the UI thread after the await.
                string[] readings = await Task.Run(() => new[] { StreamPolicy.NetworkStatus(), gpu.Sample() });
                stream.Network = readings[0];
                stream.Gpu = readings[1];
            } finally {
                readinessBusy = false;
            }
        }

        async void StartStream_Click(object sender, RoutedEventArgs e) {
            // Ignored until the first scan succeeds, and while a scan or stream action is running.
            if (scanning || !firstScanDone || streamBusy) return;
            if (state.StoppedServices.Count > 0) {
                ShowToast("Undo Boost first to restore the services it paused.");
                return;
            }
            // A fresh scan makes the confirmation list match what is running now, not what was
            // running at the last refresh.
            await Rescan();
            if (lastScan == null) return;
            List<AppGroup> targets = StreamPolicy.Targets(lastScan.Apps, state);
            streamConfirm = true;
            ConfirmTitle.Text = "Start Stream Mode?";
            ConfirmActionText.Text = "Start Stream Mode";
            // This overwrites the Boost plan list and confirm text shown in the overlay. The next
            // `UpdatePlan` call puts the Boost values back.
            vm.PlanItems = targets.Select(g => new AppItemVM(g)).ToList();
            vm.ConfirmText = targets.Count == 0 ? "No apps need closing. Stream Mode will keep your saved setup active. It does not start a broadcast." :
                "Revv will ask " + Fmt.Count(targets.Count, "app") + " to close. Broadcasters, protected tools, and services stay running. Apps with an unanswered save prompt stay open.";
            ConfirmOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs a new scan on a worker thread, using `scanOverride` when one is given, because the
        /// confirmation may be stale by the time it is accepted.
        /// </summary>
        async Task ConfirmStream(Func<ScanResult> scanOverride = null) {
            streamBusy = true;
            RefreshStreamStatus();
            ShowBusy("Preparing your stream...", "Keeping your streaming tools open");
            try {
                Func<ScanResult> scan = scanOverride ?? (() => Scanner.Scan());
                ScanResult result = await Task.Run(scan);
                List<AppGroup> targets = StreamPolicy.Targets(result.Apps, state);
                // A copy of the current restore list and start time, kept so a failed save can be
                // rolled back and the final list rebuilt from it.
                List<ClosedApp> previous = state.StreamClosedApps.ToList();
                DateTime? previousStart = state.StreamStartedAt;
                // Save restore information before anything is closed.
                foreach (AppGroup app in targets.Where(a => !string.IsNullOrWhiteSpace(a.Path))) {
                    if (!state.StreamClosedApps.Any(c => string.Equals(c.Path, app.Path, StringComparison.OrdinalIgnoreCase)))
                        state.StreamClosedApps.Add(new ClosedApp { Label = app.Label, Path = app.Path });
                }
                // The first start time is kept when Stream Mode is already on, so a second
                // clean-up keeps the original start.
                state.StreamStartedAt = state.StreamStartedAt ?? DateTime.UtcNow;
                // If the restore information cannot be written, state is rolled back and the
                // exception goes to the catch below, so nothing is closed without a record.
                if (!state.Save()) {
                    state.StreamClosedApps = previous;
                    state.StreamStartedAt = previousStart;
                    throw new IOException("Restore information could not be saved; no apps were closed.");
                }
                List<AppGroup> closed = await Task.Run(() => StreamPolicy.CloseForStream(targets, state));
                // The list is rebuilt from the pre-run copy plus only the apps that actually
                // closed. Apps that stayed open are not left in the reopen list.
                state.StreamClosedApps = previous;
                foreach (AppGroup app in closed.Where(a => !string.IsNullOrWhiteSpace(a.Path))) {
                    if (!state.StreamClosedApps.Any(c => string.Equals(c.Path, app.Path, StringComparison.OrdinalIgnoreCase)))
                        state.StreamClosedApps.Add(new ClosedApp { Label = app.Label, Path = app.Path });
                }
                if (!state.StreamStartedAt.HasValue) state.StreamStartedAt = DateTime.UtcNow;
                state.Save();
                await Rescan();
                // When fewer apps closed than were targeted, for example 3 of 4, the message adds
                // that some stayed open.
                ShowToast("Stream Mode is on. Closed " + Fmt.Count(closed.Count, "app") + (closed.Count < targets.Count ? ". Some apps stayed open." : "."));
            } catch (Exception error) {
                ShowToast("Stream cleanup couldn't finish: " + error.Message);
            } finally {
                streamBusy = false;
                HideBusy();
                RefreshStreamStatus();
            }
        }

        async void EndStream_Click(object sender, RoutedEventArgs e) {
            if (streamBusy) return;
            streamBusy = true;
            ShowBusy("Ending Stream Mode...", "Reopening apps closed by Stream Mode");
            try {
                var remaining = new List<ClosedApp>();
                List<ClosedApp> apps = state.StreamClosedApps.ToList();
                // Apps already running again are treated as restored. Only failed reopens are kept
                // for a retry.
                await Task.Run(() => {
                    HashSet<string> running = Booster.RunningPaths();
                    foreach (ClosedApp app in apps)
                        if (!running.Contains(app.Path) && !Booster.Reopen(app.Path)) remaining.Add(app);
                });
                state.StreamClosedApps = remaining;
                // Stream Mode stays active while anything is left to reopen, so End Stream Mode
                // can be pressed again.
                if (remaining.Count == 0) state.StreamStartedAt = null;
                state.Save();
                // Refreshes the side status, which `RefreshStreamStatus` stops overriding once
                // Stream Mode is off.
                UpdateBoostState();
                await Rescan();
                ShowToast(remaining.Count == 0 ? "Stream Mode ended. Apps reopened; your broadcast was left running." :
                    "Couldn't reopen: " + string.Join(", ", remaining.Select(a => a.Label)) + ". Reopen these manually or try End Stream Mode again.");
            } finally {
                streamBusy = false;
                HideBusy();
                RefreshStreamStatus();
            }
        }

        void OpenStream_Click(object sender, RoutedEventArgs e) {
            NavStream.IsChecked = true;
        }

        // About and updates

        void OpenDocument_Click(object sender, RoutedEventArgs e) {
            // Only the four listed file names are opened, and they are resolved against the
            // application folder; any other button tag is ignored.
            string document = ((Button)sender).Tag as string;
            if (document != "Guide.html" && document != "LICENSE.txt" && document != "THIRD-PARTY-NOTICES.txt" && document != "PRIVACY.txt") return;
            try {
                // Shell execution opens each file with its associated program. Any failure,
                // including a missing file, ends in the toast.
                Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, document)) { UseShellExecute = true });
            } catch {
                ShowToast("That document is missing. Reinstall Revv to restore it.");
            }
        }

        void InitUpdates() {
            AppVersionText.Text = "Revv " + UpdateService.CurrentVersion.ToString(3) + " · Gaming and streaming preparation";
            // A saved null counts as on, so automatic checks are enabled until the user turns them
            // off.
            AutoUpdates.IsChecked = state.AutoCheckUpdates != false;
            AllowServiceCleanup.IsChecked = state.PauseServicesWithBoost;
            // Set after the checkboxes are initialised, so the Changed handlers they trigger
            // return early instead of saving again.
            updatesReady = true;
            Closed += (s, e) => windowClosed = true;
            try {
                // A cached newer version from an earlier check is shown again without network
                // access. It goes through a minimal schema-1 JSON release built around the stored
                // text.
                if (state.AvailableUpdateVersion != null) {
                    // The stored text is parsed first, so an invalid value reaches the catch,
                    // which clears it.
                    UpdateService.ParseVersion(state.AvailableUpdateVersion);
                    ApplyUpdateRelease(UpdateService.Parse("{\"schema\":1,\"version\":\"" + state.AvailableUpdateVersion + "\"}"));
                }
            } catch {
                state.AvailableUpdateVersion = null;
            }
        }

        void ApplyUpdateRelease(UpdateRelease release) {
            // Only a strictly newer version is kept. An equal or older one clears the stored
            // version, so the notice disappears after upgrading.
            availableUpdate = release.Version > UpdateService.CurrentVersion ? release : null;
            state.AvailableUpdateVersion = availableUpdate?.VersionText;
            UpdateDownload.Visibility = UpdateNotice.Visibility = availableUpdate != null ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus.Text = availableUpdate != null ? "Revv " + availableUpdate.VersionText + " is ready to download." :
                "You're up to date. Revv " + UpdateService.CurrentVersion.ToString(3) + " is the latest version.";
            UpdateInstructions.Text = availableUpdate != null ? "Click Download update. Open the downloaded installer, close Revv when asked, then click Install. Your settings stay." :
                "When a new version is available, Revv will show a Download update button. You choose when to install it.";
        }

        async Task CheckUpdates(bool manual) {
            if (checkingUpdates || windowClosed) return;
            // Automatic checks run only when `UpdateService.IsDue` allows and `REVV_DATA_DIR` is
            // unset. Manual checks skip both conditions.
            if (!manual && (!UpdateService.IsDue(state, DateTime.UtcNow) || Environment.GetEnvironmentVariable("REVV_DATA_DIR") != null)) return;
            checkingUpdates = true;
            UpdateCheck.IsEnabled = false;
            UpdateStatus.Text = "Checking for updates...";
            // The check time is saved before the request, so it is recorded even when the request
            // fails.
            state.LastUpdateCheckUtc = DateTime.UtcNow;
            state.Save();
            try {
                UpdateRelease release = await UpdateService.CheckAsync(null);
                // The window may have closed during the await, so controls are left alone.
                if (windowClosed) return;
                ApplyUpdateRelease(release);
                state.Save();
            } catch {
                if (windowClosed) return;
                // On failure any release found by an earlier check is still offered, and only
                // manual checks also show a toast.
                UpdateStatus.Text = availableUpdate != null ? "Revv " + availableUpdate.VersionText + " was available at your last check. Couldn't check again right now." :
                    "Couldn't check right now. Check your internet connection and try again later.";
                if (manual) ShowToast("Couldn't check for updates. You can keep using Revv and try again later.");
            } finally {
                checkingUpdates = false;
                // The button is re-enabled only while the window is still open.
                if (!windowClosed) UpdateCheck.IsEnabled = true;
            }
        }

        async void CheckUpdates_Click(object sender, RoutedEventArgs e) {
            await CheckUpdates(true);
        }

        void AutoUpdates_Changed(object sender, RoutedEventArgs e) {
            // Skips the initial IsChecked assignment made in `InitUpdates`.
            if (!updatesReady) return;
            state.AutoCheckUpdates = AutoUpdates.IsChecked == true;
            if (!state.Save()) ShowToast("Couldn't save that choice. Try again after checking your settings folder.");
        }

        void UpdateNotice_Click(object sender, RoutedEventArgs e) {
            NavAbout.IsChecked = true;
            PageAbout.ScrollToTop();
        }

        void DownloadUpdate_Click(object sender, RoutedEventArgs e) {
            if (availableUpdate == null) return;
            try {
                Process.Start(new ProcessStartInfo(availableUpdate.DownloadUrl) { UseShellExecute = true });
                // The toast appears only after the browser launch call returns without throwing.
                ShowToast("Your browser will download the update. Open it, then click Install. Your settings stay.");
            } catch {
                ShowToast("Couldn't open your browser. Download Revv from pritatro.example/revv instead.");
            }
        }

        void ServiceCleanup_Changed(object sender, RoutedEventArgs e) {
            if (!updatesReady) return;
            state.PauseServicesWithBoost = AllowServiceCleanup.IsChecked == true;
            state.Save();
            // Services only count toward the plan when this option is on, so the plan text is
            // rebuilt at once.
            UpdatePlan();
        }

        void ShowQuickStart_Click(object sender, RoutedEventArgs e) {
            WelcomeOverlay.Visibility = Visibility.Visible;
        }

        void FinishQuickStart_Click(object sender, RoutedEventArgs e) {
            WelcomeOverlay.Visibility = Visibility.Collapsed;
            state.QuickStartSeen = true;
            state.Save();
            // The button tagged "stream" sends the user to Stream Mode. Every other finish button
            // goes to Home.
            if (((Button)sender).Tag as string == "stream") {
                NavStream.IsChecked = true;
                return;
            }
            NavHome.IsChecked = true;
        }

        // Live readings, scanning and Boost

        void UpdateLive() {
            double usedGb, totalGb, memPercent, cpuPercent;
            // Fills the four readings in one call. The memory and CPU percentages drive the arc,
            // brush, rounded label and wording.
            monitor.Sample(out usedGb, out totalGb, out memPercent, out cpuPercent);
            vm.MemArc = Palette.Arc(memPercent);
            vm.MemBrush = Palette.Gauge(memPercent);
            vm.MemPct = Math.Round(memPercent) + "%";
            vm.MemText = string.Format("{0:0.0} of {1:0} GB in use. ", usedGb, Math.Round(totalGb)) +
                (memPercent < 60 ? "Plenty free." : memPercent < 85 ? "Getting full." : "Almost full. Boost will help.");
            vm.CpuArc = Palette.Arc(cpuPercent);
            vm.CpuBrush = Palette.Gauge(cpuPercent);
            vm.CpuPct = Math.Round(cpuPercent) + "%";
            // The CPU bands are below 25 %, below 70 %, and the rest.
            vm.CpuText = cpuPercent < 25 ? "Relaxed. Lots of power to spare." : cpuPercent < 70 ? "Busy, but keeping up." : "Working hard right now.";
            // Called on every tick, and `UpdateStreamReadiness` applies its own throttle.
            UpdateStreamReadiness();
        }

        async Task Rescan() {
            // A second caller returns at once without waiting, so it may continue with the
            // previous `lastScan`.
            if (scanning) return;
            scanning = true;
            // Called before scanning so the plan summary switches to its "Checking..." text.
            UpdatePlan();
            try {
                ScanResult result = await Task.Run(() => Scanner.Scan());
                lastScan = result;
                Build(result);
                firstScanDone = true;
            } catch (Exception error) {
                ShowToast("Couldn't check what's running: " + error.Message);
            } finally {
                scanning = false;
                UpdatePlan();
                // Runs in finally so the scan flag is cleared and Stream Mode can start again even
                // after a failed scan.
                RefreshStreamStatus();
            }
        }

        void Build(ScanResult scan) {
            // The section order is fixed, and the index chosen below relies on it: 0 is safe to
            // close, 1 open apps, 2 devices, 3 projects, 4 other.
            SectionVM[] sections = {
                new SectionVM("Safe to close", "These are running in the background and you won't miss them. Boost closes them for you."),
                new SectionVM("Apps you have open", "Switch these on if you want Boost to close them too."),
                new SectionVM("Your devices", "Software for your mouse, keyboard, mic or Stream Deck. Closing it can switch off their custom settings until it's reopened."),
                new SectionVM("Your projects and tools", "Things you're working on. Boost leaves these alone unless you switch them on."),
                new SectionVM("Other programs", "Programs Revv doesn't recognise. Hover over one to see where it's installed.")
            };
            // Within each section, apps are listed by memory use, largest first.
            foreach (AppGroup app in scan.Apps.OrderByDescending(a => a.Ram)) {
                var item = new AppItemVM(app);
                bool saved;
                // Locked apps are never selected. Otherwise a saved choice for the app's key wins,
                // and keyless apps or apps without a saved choice use their default.
                item.SetSilently(!app.Locked && (app.Key != null && state.Choices.TryGetValue(app.Key, out saved) ? saved : app.DefaultClose));
                item.Changed = OnAppToggled;
                int section;
                // Windowless background apps go to section 0 and background apps with a window go
                // to section 1, because `&&` binds tighter than `||`.
                if (app.Kind == Kind.Bloat || app.Kind == Kind.Background && !app.Window) section = 0;
                else if (app.Kind == Kind.Background || app.Kind == Kind.App) section = 1;
                else if (app.Kind == Kind.Hardware) section = 2;
                else if (app.Kind == Kind.Work) section = 3;
                else section = 4;
                sections[section].Items.Add(item);
            }
            vm.Sections.Clear();
            foreach (SectionVM section in sections) vm.Sections.Add(section);
            vm.Services.Clear();
            // Services that stop by default are listed first, then alphabetically. A saved
            // per-name choice overrides the default.
            foreach (SvcEntry svc in scan.Services.OrderByDescending(x => x.DefaultStop).ThenBy(x => x.Label)) {
                var item = new ServiceVM(svc);
                bool stop;
                item.SetSilently(state.ServiceChoices.TryGetValue(svc.Name, out stop) ? stop : svc.DefaultStop);
                item.Changed = OnServiceToggled;
                vm.Services.Add(item);
            }
            vm.Raise("ServicesButton");
            vm.ProtectedText = string.Format("{0} Windows programs and {1} system services are protected and hidden", scan.HiddenCount, scan.HiddenSvc);
            // The stream list and search filter are rebuilt from the same scan, so the new items
            // follow the current search text.
            BuildStream(scan);
            ApplySearch();
        }

        IEnumerable<AppItemVM> AllItems() {
            return vm.Sections.SelectMany(s => s.Items);
        }

        void ApplySearch() {
            // A null search box counts as empty, and an empty query shows everything.
            string query = (vm.SearchText ?? "").Trim();
            foreach (SectionVM section in vm.Sections) {
                // Matching is a case-insensitive substring test on the label or the description;
                // "chr" matches any label containing "Chr".
                foreach (AppItemVM item in section.Items)
                    item.Visible = query.Length == 0 || item.Label.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        item.What.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                // Each section is refreshed after its items change visibility.
                section.Refresh();
            }
        }

        void OnAppToggled(AppItemVM item) {
            // Only keyed apps have their choice saved, so a keyless app's toggle lasts until the
            // next `Build`.
            if (item.G.Key != null) {
                state.Choices[item.G.Key] = item.IsChecked;
                state.Save();
            }
            UpdatePlan();
        }

        void OnServiceToggled(ServiceVM svc) {
            state.ServiceChoices[svc.Name] = svc.IsChecked;
            state.Save();
            UpdatePlan();
        }

        void UpdatePlan() {
            // The plan is every selected, toggleable app, largest memory first. The preview takes
            // the top five.
            List<AppItemVM> apps = AllItems().Where(i => i.IsChecked && i.CanToggle).OrderByDescending(i => i.G.Ram).ToList();
            // Selected services count only when service pausing is enabled.
            List<ServiceVM> services = vm.Services.Where(s => state.PauseServicesWithBoost && s.IsChecked).ToList();
            long bytes = apps.Sum(i => i.G.Ram);
            bool boosted = state.BoostedAt.HasValue;
            vm.PlanItems = apps;
            vm.PlanPreview = apps.Take(5).ToList();
            // Before the first successful scan, placeholder text is shown and the early return
            // skips the Boost and confirm text. The plan lists are still assigned above.
            if (!firstScanDone) {
                vm.PlanTitle = "Checking your PC...";
                vm.PlanSub = "This takes a couple of seconds.";
                vm.PlanMore = "";
                vm.PlanSummary = "Checking what's running...";
                vm.BoostSubtitle = "Getting ready...";
                return;
            }
            vm.PlanTitle = apps.Count == 0 ? "Nothing to close" : "Boost will close " + Fmt.Count(apps.Count, "app");
            vm.PlanSub = apps.Count == 0 ? "Everything that's running is either needed or something you're using." :
                "They're using " + Fmt.Bytes(bytes) + " of memory" + (services.Count > 0 ? ", plus " + Fmt.Count(services.Count, "background service") + "." : ".");
            vm.PlanMore = apps.Count > 5 ? "See all " + apps.Count : "Choose what gets closed";
            vm.PlanSummary = scanning ? "Checking what's running..." :
                "Boost will close " + Fmt.Count(apps.Count, "app") + " (" + Fmt.Bytes(bytes) + ") and pause " + Fmt.Count(services.Count, "service");
            // While boosted, the subtitle reports the running totals kept in state, which grow
            // with each repeated Boost.
            if (boosted) {
                vm.BoostSubtitle = "Revv closed " + Fmt.Count(state.ClosedCount, "app") + " that were using " + Fmt.Bytes(state.ClosedBytes) + " of memory. Use Undo Boost to reopen tracked apps.";
                vm.HomeStatus = "Boost is on. Your PC is running lean.";
            } else {
                vm.BoostSubtitle = apps.Count == 0 ? "Nothing needs closing right now. Your PC is already running lean." :
                    "Closes " + Fmt.Count(apps.Count, "app") + " you don't need right now and frees up about " + Fmt.Bytes(bytes) + " of memory. Undo Boost can reopen tracked apps.";
                // The home status counts only the selected items in the "Safe to close" section.
                int background = vm.Sections.Count > 0 ? vm.Sections[0].Items.Count(i => i.IsChecked) : 0;
                vm.HomeStatus = background > 0 ? Fmt.Count(background, "thing") + " are running in the background that you don't need right now." :
                    "Your PC looks good. Nothing unnecessary is running in the background.";
                // Replaces the plural wording for exactly one background item.
                if (background == 1) vm.HomeStatus = "1 thing is running in the background that you don't need right now.";
            }
            // Offered only when Boost is already on and more apps are now selected.
            vm.CanBoostAgain = boosted && apps.Count > 0;
            vm.ConfirmText = "Revv will close " + Fmt.Count(apps.Count, "app") + (services.Count > 0 ? " and pause " + Fmt.Count(services.Count, "background service") : "") +
                ". Undo Boost can reopen tracked apps and restore paused services. Unsaved work cannot be restored." +
                (services.Count > 0 ? " Windows will ask for permission to pause the services." : "");
        }

        void UpdateBoostState() {
            bool boosted = state.BoostedAt.HasValue;
            vm.IsBoosted = boosted;
            // `BoostedAt` is stored in UTC and shown in local time on a 12-hour clock.
            vm.BoostedSince = boosted ? "since " + state.BoostedAt.Value.ToLocalTime().ToString("h:mm tt") : "";
            vm.SideStatus = boosted ? "Boost is on" : "Boost is off";
            vm.SideDot = boosted ? Palette.Green : Palette.Grey;
        }

        async void Boost_Click(object sender, RoutedEventArgs e) {
            // Boost is refused while Stream Mode is on, so the two modes don't record overlapping
            // closes.
            if (stream.Active) {
                ShowToast("Stream Mode is on. Use Clean up again on its page, or end it before Boost.");
                return;
            }
            if (scanning || !firstScanDone) {
                ShowToast("One sec, still checking what's running...");
                return;
            }
            // Rescans so the plan being confirmed reflects what is running now; `UpdatePlan` then
            // rebuilds the confirm text.
            await Rescan();
            UpdatePlan();
            if (!AllItems().Any(i => i.IsChecked && i.CanToggle) && !vm.Services.Any(s => state.PauseServicesWithBoost && s.IsChecked)) {
                ShowToast("Nothing to close. Your PC is already running lean.");
                return;
            }
            // Clears the stream flag so the shared confirm button runs Boost.
            streamConfirm = false;
            ConfirmTitle.Text = "Ready to boost?";
            ConfirmActionText.Text = "Boost now";
            ConfirmOverlay.Visibility = Visibility.Visible;
        }

        void ConfirmCancel_Click(object sender, RoutedEventArgs e) {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
        }

        async void ConfirmBoost_Click(object sender, RoutedEventArgs e) {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            // The shared overlay routes to Stream Mode when `StartStream_Click` opened it.
            if (streamConfirm) {
                streamConfirm = false;
                await ConfirmStream(null);
                return;
            }
            // Selections are captured on the UI thread before the worker starts.
            List<AppGroup> apps = AllItems().Where(i => i.IsChecked && i.CanToggle).Select(i => i.G).ToList();
            List<string> svcs = vm.Services.Where(s => state.PauseServicesWithBoost && s.IsChecked).Select(s => s.Name).ToList();
            ShowBusy("Boosting your PC...", "Closing " + Fmt.Count(apps.Count, "app") + (svcs.Count > 0 ? " and pausing " + Fmt.Count(svcs.Count, "service") : ""));
            bool svcOk = true;
            await Task.Run(() => {
                Booster.CloseApps(apps);
                // All selected services are stopped in one elevated command, and missing or
                // failing services do not stop it.
                if (svcs.Count > 0) svcOk = Elevation.Run("Stop-Service -Name " + Elevation.Quote(svcs) + " -ErrorAction SilentlyContinue");
                // The pause lets closed apps and stopped services settle before their states are
                // checked below.
                Thread.Sleep(1200);
            });
            // Apps of kind Bloat and apps without a path are not recorded for reopening.
            foreach (AppGroup app in apps.Where(a => a.Kind != Kind.Bloat && a.Path != null)) {
                if (!state.ClosedApps.Any(c => string.Equals(c.Path, app.Path, StringComparison.OrdinalIgnoreCase)))
                    state.ClosedApps.Add(new ClosedApp { Label = app.Label, Path = app.Path });
            }
            List<string> stopped = svcs.Where(s => ServiceHasStatus(s, ServiceControllerStatus.Stopped)).ToList();
            foreach (string name in stopped)
                if (!state.StoppedServices.Contains(name)) state.StoppedServices.Add(name);
            // The elevated call's result is replaced by a direct check; with 3 selected and 2
            // stopped, the result is false and the warning is added.
            svcOk = stopped.Count == svcs.Count;
            // The first Boost time is kept, while closed bytes and counts accumulate across
            // repeated Boosts.
            if (!state.BoostedAt.HasValue) state.BoostedAt = DateTime.UtcNow;
            state.ClosedBytes += apps.Sum(a => a.Ram);
            state.ClosedCount += apps.Count;
            state.Save();
            UpdateBoostState();
            BusySub.Text = "Taking another look...";
            await Rescan();
            HideBusy();
            ShowToast("Boosted! Closed " + Fmt.Count(apps.Count, "app") + " that were using " + Fmt.Bytes(apps.Sum(a => a.Ram)) + " of memory." +
                (svcOk ? "" : " Some selected services could not be paused."));
        }

        async void Restore_Click(object sender, RoutedEventArgs e) {
            ShowBusy("Undoing Boost...", "Reopening your apps and services");
            var notReopened = new List<string>();
            var remaining = new List<ClosedApp>();
            List<ClosedApp> closed = state.ClosedApps.ToList();
            List<string> services = state.StoppedServices.ToList();
            await Task.Run(() => {
                HashSet<string> running = Booster.RunningPaths();
                foreach (ClosedApp app in closed) {
                    // Apps already running again are counted as restored. Failed reopens are kept
                    // for a retry.
                    if (!running.Contains(app.Path) && !Booster.Reopen(app.Path)) {
                        notReopened.Add(app.Label);
                        remaining.Add(app);
                    }
                }
                if (services.Count > 0) Elevation.Run("Start-Service -Name " + Elevation.Quote(services) + " -ErrorAction SilentlyContinue");
                // The pause gives services time to start before their status is checked.
                Thread.Sleep(1500);
            });
            // Any service not confirmed Running, including a name that can no longer be queried,
            // stays in the restore list.
            List<string> remainingServices = services.Where(s => !ServiceHasStatus(s, ServiceControllerStatus.Running)).ToList();
            // Boost state is cleared only when everything came back. Otherwise only the leftovers
            // are kept and Boost stays on.
            if (remaining.Count == 0 && remainingServices.Count == 0) {
                state.ClearBoost();
            } else {
                state.ClosedApps = remaining;
                state.StoppedServices = remainingServices;
            }
            state.Save();
            UpdateBoostState();
            await Rescan();
            HideBusy();
            ShowToast(notReopened.Count == 0 && remainingServices.Count == 0 ? "Tracked apps and services have been restored." :
                "Some apps or services could not be restored. Undo Boost keeps their restore information so you can retry.");
        }

        /// <summary>
        /// Returns true only when the named service exists and currently has the given status. Any
        /// exception, such as an unknown service name, gives false.
        /// </summary>
        static bool ServiceHasStatus(string name, ServiceControllerStatus status) {
            try {
                using (var service = new ServiceController(name)) {
                    // Refreshes the status so it reflects the service's current state rather than
                    // any earlier cached value.
                    service.Refresh();
                    return service.Status == status;
                }
            } catch {
                return false;
            }
        }

        // Startup apps and checkup

        void LoadStartup() {
            vm.StartupItems.Clear();
            List<StartupEntry> entries;
            // If the entries can't be read, the page shows an empty list instead of failing.
            try {
                entries = StartupManager.GetAll();
            } catch {
                entries = new List<StartupEntry>();
            }
            // Enabled entries come first, then entries recommended off, then alphabetically.
            foreach (StartupEntry entry in entries.OrderByDescending(x => x.Enabled).ThenByDescending(x => x.RecommendOff).ThenBy(x => x.Label))
                vm.StartupItems.Add(new StartupVM(entry) { Toggle = OnStartupToggled });
            UpdateStartupSummary();
        }

        bool OnStartupToggled(StartupVM item, bool on) {
            // The result goes back to the calling `StartupVM`, and the summary is recounted either
            // way.
            bool ok = StartupManager.SetEnabled(item.E, on);
            ShowToast(!ok ? "Windows didn't allow that change." : on ? item.Label + " will open when your PC starts." : item.Label + " won't open when your PC starts anymore.");
            UpdateStartupSummary();
            return ok;
        }

        void UpdateStartupSummary() {
            int on = vm.StartupItems.Count(i => i.IsOn);
            vm.StartupSummary = on + " of " + vm.StartupItems.Count + " open when your PC starts";
        }

        async Task RunCheckup() {
            List<Tip> tips;
            try {
                // A failed checkup leaves an empty tip list and the "Everything looks good"
                // summary.
                tips = await Task.Run(() => Checkup.Run());
            } catch {
                tips = new List<Tip>();
            }
            vm.Tips.Clear();
            foreach (Tip tip in tips) vm.Tips.Add(new TipVM(tip));
            // Only tips with status `Fix` count toward the summary.
            int fixes = tips.Count(t => t.Status == TipStatus.Fix);
            vm.CheckupSummary = fixes == 0 ? "Everything looks good. Here's what Revv checked." : Fmt.Count(fixes, "thing") + " could make your PC faster. Most are one click to fix.";
        }

        async void TipAction_Click(object sender, RoutedEventArgs e) {
            var tip = (TipVM)((Button)sender).Tag;
            // The tip with id "startup" opens the Startup page instead of running an action.
            if (tip.T.Id == "startup") {
                NavStartup.IsChecked = true;
                return;
            }
            if (tip.T.Action == null) return;
            bool ok = false;
            // An action that throws is treated as a failure.
            try {
                ok = tip.T.Action();
            } catch {
            }
            // Failures always show a toast. Successes show one only when the tip has done-text.
            if (!string.IsNullOrEmpty(tip.T.DoneText) || !ok)
                ShowToast(ok ? tip.T.DoneText : "That didn't work. Windows may have blocked the change.");
            // Reruns the checkup so the tip list reflects the change.
            await RunCheckup();
        }

        async void Recheck_Click(object sender, RoutedEventArgs e) {
            await RunCheckup();
            ShowToast("Checkup is up to date.");
        }

        // Navigation and window chrome

        void Nav_Checked(object sender, RoutedEventArgs e) {
            // Checked can fire while the XAML is still loading, before the page fields are
            // assigned, so the handler waits until they exist.
            if (PageHome == null) return;
            var pages = new Dictionary<RadioButton, FrameworkElement> {
                { NavHome, PageHome }, { NavRunning, PageRunning }, { NavStartup, PageStartup },
                { NavCheckup, PageCheckup }, { NavStream, PageStream }, { NavAbout, PageAbout }
            };
            foreach (KeyValuePair<RadioButton, FrameworkElement> page in pages) {
                bool selected = page.Key.IsChecked == true;
                page.Value.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
                // The newly selected page starts transparent and fades in over 180 ms.
                if (selected) {
                    page.Value.Opacity = 0;
                    Fade(page.Value, 1, 180);
                }
            }
            // Startup entries are reloaded on each visit to that page.
            if (sender == NavStartup) LoadStartup();
            if (sender == NavStream) {
                if (lastScan != null) BuildStream(lastScan);
                // Stream readiness is sampled on arrival, subject to the 5 s throttle.
                UpdateStreamReadiness();
            }
        }

        void Review_Click(object sender, RoutedEventArgs e) {
            NavRunning.IsChecked = true;
        }

        async void Refresh_Click(object sender, RoutedEventArgs e) {
            await Rescan();
            ShowToast("List is up to date.");
        }

        void ToggleServices_Click(object sender, RoutedEventArgs e) {
            vm.ShowServices = !vm.ShowServices;
        }

        void Min_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState.Minimized;
        }

        void Max_Click(object sender, RoutedEventArgs e) {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        void Close_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        void ShowBusy(string title, string sub) {
            BusyText.Text = title;
            BusySub.Text = sub;
            BusyOverlay.Visibility = Visibility.Visible;
        }

        void HideBusy() {
            BusyOverlay.Visibility = Visibility.Collapsed;
        }

        void ShowToast(string message) {
            ToastText.Text = message;
            Fade(Toast, 1, 220);
            // Restarting the timer gives each new message its full display time.
            toastTimer.Stop();
            toastTimer.Start();
        }

        static void Fade(UIElement element, double to, int ms = 220) {
            // Starting a new opacity animation replaces any running one, so a fade-in can
            // interrupt a fade-out.
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = new QuadraticEase() });
        }

        // Renders the window to a PNG when started with --screenshot <file>.
        async Task MaybeScreenshot() {
            string[] args = Environment.GetCommandLineArgs();
            int shotArg = Array.IndexOf(args, "--screenshot");
            if (shotArg < 0 || shotArg + 1 >= args.Length) return;
            int pageArg = Array.IndexOf(args, "--page");
            string page = pageArg >= 0 && pageArg + 1 < args.Length ? args[pageArg + 1] : "home";
            // `--page` chooses the page or overlay to capture, and the default is home.
            if (page == "running") NavRunning.IsChecked = true;
            else if (page == "stream") NavStream.IsChecked = true;
            else if (page == "about") NavAbout.IsChecked = true;
            else if (page == "startup") NavStartup.IsChecked = true;
            else if (page == "checkup") NavCheckup.IsChecked = true;
            else if (page == "confirm") ConfirmOverlay.Visibility = Visibility.Visible;
            if (args.Contains("--update-preview")) ApplyUpdateRelease(UpdateService.Parse("{\"schema\":1,\"version\":\"1.1.2\"}"));
            if (page == "welcome") WelcomeOverlay.Visibility = Visibility.Visible;
            // The stream page gets a longer delay than the others before capture; 900 ms is used
            // for every other page.
            await Task.Delay(page == "stream" ? 6500 : 900);
            if (page == "stream" && args.Contains("--setup")) {
                StreamScroll.ScrollToBottom();
                await Task.Delay(250);
            }
            int menuArg = Array.IndexOf(args, "--menu-preview");
            if (page == "stream" && menuArg >= 0 && menuArg + 1 < args.Length) {
                // The template is applied so its `PART_Popup` can be found, then the popup content
                // is measured and arranged at the dropdown's width and rendered at 96 DPI without
                // opening it.
                BroadcasterSelect.ApplyTemplate();
                var menu = (FrameworkElement)((Popup)BroadcasterSelect.Template.FindName("PART_Popup", BroadcasterSelect)).Child;
                menu.Width = BroadcasterSelect.ActualWidth;
                menu.Measure(new Size(menu.Width, double.PositiveInfinity));
                menu.Arrange(new Rect(0, 0, menu.Width, menu.DesiredSize.Height));
                menu.UpdateLayout();
                var menuBitmap = new RenderTargetBitmap((int)Math.Ceiling(menu.ActualWidth), (int)Math.Ceiling(menu.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                menuBitmap.Render(menu);
                var menuEncoder = new PngBitmapEncoder();
                menuEncoder.Frames.Add(BitmapFrame.Create(menuBitmap));
                using (FileStream file = File.Create(args[menuArg + 1])) menuEncoder.Save(file);
            }
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap is sized in device pixels; a 1000×700 root at 1.5× scale gives a
            // 1500×1050 image.
            var bitmap = new RenderTargetBitmap((int)(Root.ActualWidth * dpi.DpiScaleX), (int)(Root.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            // The `Bg` brush is painted under `Root` first, so the PNG has the window background
            // behind the content.
            var background = new DrawingVisual();
            using (DrawingContext context = background.RenderOpen())
                context.DrawRectangle((Brush)FindResource("Bg"), null, new Rect(0, 0, Root.ActualWidth, Root.ActualHeight));
            bitmap.Render(background);
            bitmap.Render(Root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream file = File.Create(args[shotArg + 1])) encoder.Save(file);
            // The window closes once the image is written.
            Close();
        }
    }
}
