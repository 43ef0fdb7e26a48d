/*
 * View models for the Stream Mode screen. Each StreamItemVM wraps one app, takes its starting Keep
 * and Close from StreamPolicy and the saved state, and keeps the two flags consistent. Apps
 * protected by the built-in rules can change neither flag, and keeping an app clears Close.
 * Changes raise property notifications and the Changed callback, while StreamVM holds the list and
 * status text and raises SelectionChanged when the broadcaster changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace Revv
{
    public sealed class StreamItemVM : Observable
    {
        public readonly AppGroup App;
        public Action<StreamItemVM> Changed;
        private bool keep, close;

        public StreamItemVM(AppGroup app, AppState state)
        {
            App = app;
            AutoProtected = StreamPolicy.IsBuiltInProtected(app);
            // Keep starts true only for apps protected by the person's list rather than the
            // built-in rules; Close starts false for any protected app, since Selected rejects
            // them.
            keep = !AutoProtected && StreamPolicy.IsProtected(app, state);
            close = StreamPolicy.Selected(app, state);
        }

        public string Label { get { return App.Label; } }
        public ImageSource Icon { get { return IconCache.Get(App.Path); } }
        public bool HasIcon { get { return Icon != null; } }
        /// <summary>
        /// First character of the label in upper case, or ? when the label is empty.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Label) ? "?" : Label.Substring(0, 1).ToUpperInvariant(); } }
        public Brush BadgeBrush { get { return Palette.Badge(Label); } }
        public string Ram { get { return Fmt.Bytes(App.Ram); } }
        public string Description
        {
            get
            {
                if (AutoProtected) return "Protected: streaming, game, device, or Revv dependency";
                return Keep ? "Stays open in Stream Mode" : "Choose whether Stream Mode can close this app";
            }
        }
        public bool AutoProtected { get; private set; }
        public bool CanKeep { get { return !AutoProtected; } }
        public bool CanClose { get { return !AutoProtected && !Keep; } }
        public bool Keep
        {
            get { return keep; }
            // Ignored for built-in protected apps or when unchanged; turning Keep on forces Close
            // off, and turning it off leaves Close off until set again.
            set { if (AutoProtected || keep == value) return; keep = value; if (keep) close = false; RaiseAll(); if (Changed != null) Changed(this); }
        }
        public bool Close
        {
            get { return close; }
            // Takes effect only while CanClose holds, so a kept or built-in protected app can't be
            // marked for closing.
            set { if (!CanClose || close == value) return; close = value; RaiseAll(); if (Changed != null) Changed(this); }
        }
        /// <summary>
        /// A Keep change can alter Close, CanClose and Description, so all four are raised
        /// together.
        /// </summary>
        private void RaiseAll() { Raise("Keep"); Raise("Close"); Raise("CanClose"); Raise("Description"); }
    }

    public sealed class StreamVM : Observable
    {
        public ObservableCollection<StreamItemVM> Apps { get; private set; }
        public Action SelectionChanged;
        public string[] Broadcasters { get { return StreamPolicy.Broadcasters; } }
        /// <summary>
        /// SelectionChanged fires only when Put returns true.
        /// </summary>
        public string Broadcaster { get { return Get<string>(); } set { if (Put(value)) { if (SelectionChanged != null) SelectionChanged(); } } }
        public string Status { get { return Get<string>(); } set { Put(value); } }
        public string Detected { get { return Get<string>(); } set { Put(value); } }
        public string Network { get { return Get<string>(); } set { Put(value); } }
        public string Summary { get { return Get<string>(); } set { Put(value); } }
        public string Hint { get { return Get<string>(); } set { Put(value); } }
        public string Gpu { get { return Get<string>(); } set { Put(value); } }
        public string Obs { get { return Get<string>(); } set { Put(value); } }
        public bool Active { get { return Get<bool>(); } set { Put(value); } }
        public bool CanStart { get { return Get<bool>(); } set { Put(value); } }
        public StreamVM() { Apps = new ObservableCollection<StreamItemVM>(); }
    }
}
