/*
 * View models for the WPF interface. Observable supplies change notification and stores most
 * property values in a per-instance dictionary keyed by property name. The item view models wrap
 * AppGroup, SvcEntry, StartupEntry and Tip objects and compute display text, brushes and icons
 * from them. Palette provides shared frozen brushes, a stable badge colour per label, and ring
 * geometry for percentage gauges. Checkbox view models report user changes through callbacks,
 * while SetSilently updates them without invoking those callbacks. MainVM gathers page-level text,
 * gauge values and collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Revv {
    public abstract class Observable : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly Dictionary<string, object> bag = new Dictionary<string, object>();

        /// <summary>
        /// Returns default(T) until the property has been Put. Reading a name with a different type
        /// than was stored throws InvalidCastException.
        /// </summary>
        protected T Get<T>([CallerMemberName] string name = null) { object v; return bag.TryGetValue(name, out v) ? (T)v : default(T); }

        protected bool Put<T>(T value, [CallerMemberName] string name = null) {
            object current;
            // The first Put for a name always raises, even for a default value, because the key is
            // absent. Example: the first HasVisible = false raises, and a repeated false does not.
            // Returns whether the value changed.
            if (bag.TryGetValue(name, out current) && Equals(current, value)) return false;
            bag[name] = value;
            Raise(name);
            return true;
        }

        /// <summary>
        /// Public so that properties with their own backing fields, such as IsChecked, and outside
        /// code can raise notifications.
        /// </summary>
        public void Raise(string name) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
    }

    public static class Conv {
        public static readonly IValueConverter Bool = new BooleanToVisibilityConverter();
    }

    internal static class Palette {
        /// <summary>
        /// A frozen brush is read-only and can be used from any thread, which these shared static
        /// instances rely on.
        /// </summary>
        private static Brush Freeze(Brush b) { b.Freeze(); return b; }

        public static readonly Brush Green = Freeze(new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e)));
        public static readonly Brush Amber = Freeze(new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b)));
        public static readonly Brush Red = Freeze(new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71)));
        public static readonly Brush Blue = Freeze(new SolidColorBrush(Color.FromRgb(0x60, 0xa5, 0xfa)));
        public static readonly Brush Grey = Freeze(new SolidColorBrush(Color.FromRgb(0x6b, 0x73, 0x80)));

        /// <summary>
        /// Alpha 0x26 makes translucent backgrounds in the same hues as Green, Amber and Blue.
        /// </summary>
        public static readonly Brush GreenBg = Freeze(new SolidColorBrush(Color.FromArgb(0x26, 0x22, 0xc5, 0x5e)));
        public static readonly Brush AmberBg = Freeze(new SolidColorBrush(Color.FromArgb(0x26, 0xf5, 0x9e, 0x0b)));
        public static readonly Brush BlueBg = Freeze(new SolidColorBrush(Color.FromArgb(0x26, 0x60, 0xa5, 0xfa)));

        private static readonly Brush[] badges = new Brush[] {
            Freeze(new SolidColorBrush(Color.FromRgb(0x3b, 0x45, 0x5c))),
            Freeze(new SolidColorBrush(Color.FromRgb(0x45, 0x3a, 0x5c))),
            Freeze(new SolidColorBrush(Color.FromRgb(0x2f, 0x4f, 0x4a))),
            Freeze(new SolidColorBrush(Color.FromRgb(0x5c, 0x45, 0x34))),
            Freeze(new SolidColorBrush(Color.FromRgb(0x34, 0x4a, 0x5c))),
        };

        /// <summary>
        /// Multiply-by-31 string hash, so a label always maps to the same brush. The hash can wrap
        /// negative, and Math.Abs of the remainder (magnitude below 5) brings it back into range.
        /// Example: "A" hashes to 65, and 65 % 5 = 0 picks the first brush. Null or empty input
        /// also picks the first brush.
        /// </summary>
        public static Brush Badge(string label) {
            var hash = 0;
            foreach (var ch in label ?? "") hash = hash * 31 + ch;
            return badges[Math.Abs(hash % badges.Length)];
        }

        /// <summary>
        /// Below 60 is Green, 60 up to 85 is Amber, and 85 or more is Red. NaN fails both tests and
        /// gets Red.
        /// </summary>
        public static Brush Gauge(double pct) { return pct < 60 ? Green : pct < 85 ? Amber : Red; }

        /// <summary>
        /// Draws clockwise from the top of a circle of radius 32 centred at (38,38). The fraction
        /// is clamped so 0% still shows a sliver and 100% never puts the end point on the start
        /// point, where an arc would draw nothing. The large-arc flag is set past halfway. Example:
        /// 25% gives angle π/2 and end point (70,38).
        /// </summary>
        public static Geometry Arc(double pct) {
            var fraction = Math.Max(0.002, Math.Min(0.998, pct / 100.0));
            const double r = 32, cx = 38, cy = 38;
            var angle = fraction * 2 * Math.PI;
            var fig = new PathFigure { StartPoint = new Point(cx, cy - r), IsClosed = false };
            fig.Segments.Add(new ArcSegment(new Point(cx + r * Math.Sin(angle), cy - r * Math.Cos(angle)), new Size(r, r), 0, fraction > 0.5, SweepDirection.Clockwise, true));
            var geo = new PathGeometry { Figures = { fig } };
            geo.Freeze();
            return geo;
        }
    }

    public sealed class AppItemVM : Observable {
        public readonly AppGroup G;
        public Action<AppItemVM> Changed;
        public ImageSource Icon { get; }
        public bool HasIcon { get { return Icon != null; } }
        public string Initial { get { return string.IsNullOrEmpty(Label) ? "?" : Label.Substring(0, 1).ToUpperInvariant(); } }
        public Brush BadgeBrush { get { return Palette.Badge(Label); } }
        public string Label { get { return G.Label; } }
        public string What { get { return G.What; } }
        public string Tags { get; }
        public string Tooltip { get; }
        public string RamText { get { return Fmt.Bytes(G.Ram); } }
        /// <summary>
        /// The negated test also sends NaN to the dash. Example: 0.05 shows "–", and 12.34 shows
        /// "12.3%".
        /// </summary>
        public string CpuText { get { return !(G.Cpu >= 0.1) ? "–" : G.Cpu.ToString("0.0") + "%"; } }
        public bool CanToggle { get { return !G.Locked; } }
        private bool isChecked;
        /// <summary>
        /// Acts only on a real change. It notifies first, then invokes Changed, so the callback
        /// sees the new value.
        /// </summary>
        public bool IsChecked { get { return isChecked; } set { if (isChecked == value) return; isChecked = value; Raise("IsChecked"); if (Changed != null) Changed(this); } }
        /// <summary>
        /// Always raises but never invokes Changed; used when code, not the user, sets the state.
        /// </summary>
        public void SetSilently(bool value) { isChecked = value; Raise("IsChecked"); }
        /// <summary>
        /// Stored as bool?, so an item never assigned reads as visible.
        /// </summary>
        public bool Visible { get { return Get<bool?>("Visible") ?? true; } set { Put<bool?>(value, "Visible"); } }

        public AppItemVM(AppGroup g) {
            G = g;
            Icon = IconCache.Get(g.Path);
            var extras = new List<string> { g.Started, g.Window ? "Window open" : "In the background" };
            if (g.Copies > 1) extras.Add(g.Copies + " copies");
            // Insert(0) puts the Revv note first. Example: "Revv is running inside this  ·
            // <Started>  ·  Window open  ·  3 copies".
            if (g.Locked) extras.Insert(0, "Revv is running inside this");
            Tags = string.Join("  ·  ", extras);
            Tooltip = g.Label + "\n" + g.What + "\n\n" + g.Detail;
        }
    }

    public sealed class SectionVM : Observable {
        public string Title { get; }
        public string Subtitle { get; }
        public ObservableCollection<AppItemVM> Items { get; } = new ObservableCollection<AppItemVM>();
        /// <summary>
        /// Not computed automatically: Refresh must be called after items or their Visible values
        /// change.
        /// </summary>
        public bool HasVisible { get { return Get<bool>(); } set { Put(value); } }

        public SectionVM(string title, string subtitle) { Title = title; Subtitle = subtitle; }

        public void Refresh() {
            HasVisible = Items.Any(i => i.Visible);
        }
    }

    public sealed class ServiceVM : Observable {
        public readonly SvcEntry S;
        public Action<ServiceVM> Changed;
        private bool isChecked;
        public string Label { get { return S.Label; } }
        public string What { get { return S.What; } }
        public string Name { get { return S.Name; } }
        /// <summary>
        /// Same pattern as AppItemVM: callback only on real change, after notification.
        /// </summary>
        public bool IsChecked { get { return isChecked; } set { if (isChecked == value) return; isChecked = value; Raise("IsChecked"); if (Changed != null) Changed(this); } }
        public void SetSilently(bool value) { isChecked = value; Raise("IsChecked"); }
        public ServiceVM(SvcEntry s) { S = s; }
    }

    public sealed class StartupVM : Observable {
        public readonly StartupEntry E;
        /// <summary>
        /// Receives the view model and the requested state; its result is ignored here.
        /// </summary>
        public Func<StartupVM, bool, bool> Toggle;
        public ImageSource Icon { get; }
        public bool HasIcon { get { return Icon != null; } }
        public string Initial { get { return string.IsNullOrEmpty(Label) ? "?" : Label.Substring(0, 1).ToUpperInvariant(); } }
        public Brush BadgeBrush { get { return Palette.Badge(Label); } }
        public string Label { get { return E.Label; } }
        public string What { get { return E.What; } }
        public string Recommendation { get { return E.Recommendation; } }
        public bool HasRecommendation { get { return !string.IsNullOrEmpty(E.Recommendation); } }
        public Brush RecBrush { get { return E.RecommendOff ? Palette.Green : Palette.Blue; } }
        public Brush RecBg { get { return E.RecommendOff ? Palette.GreenBg : Palette.BlueBg; } }
        public bool NeedsAdmin { get { return E.NeedsAdmin; } }
        public string Tooltip { get { return E.Label + "\n" + E.ExePath + (E.NeedsAdmin ? "\n\nThis one is set for all users, so Windows will ask for permission to change it." : ""); } }

        public StartupVM(StartupEntry e) {
            E = e;
            // Broken entries skip the icon lookup, so they show the initial badge.
            Icon = e.Broken ? null : IconCache.Get(e.ExePath);
        }

        public bool IsOn {
            get { return E.Enabled; }
            // Toggle runs only when the requested state differs from E.Enabled. IsOn is always
            // raised, so a binding re-reads E.Enabled and snaps back if the toggle did not change
            // it.
            set { if (value != E.Enabled && Toggle != null) Toggle(this, value); Raise("IsOn"); }
        }
    }

    public sealed class TipVM {
        public readonly Tip T;
        public string Title { get { return T.Title; } }
        public string Body { get { return T.Body; } }
        public string ActionText { get { return T.ActionText; } }
        public bool HasAction { get { return !string.IsNullOrEmpty(T.ActionText); } }
        /// <summary>
        /// Good, Warn, and any other status map to three glyphs; the two brush properties below
        /// follow the same three-way split.
        /// </summary>
        public string Glyph { get { return T.Status == TipStatus.Good ? "\uE73E" : T.Status == TipStatus.Warn ? "\uE7BA" : "\uE946"; } }
        public Brush StatusBrush { get { return T.Status == TipStatus.Good ? Palette.Green : T.Status == TipStatus.Warn ? Palette.Amber : Palette.Blue; } }
        public Brush StatusBg { get { return T.Status == TipStatus.Good ? Palette.GreenBg : T.Status == TipStatus.Warn ? Palette.AmberBg : Palette.BlueBg; } }

        public TipVM(Tip t) { T = t; }
    }

    public sealed class MainVM : Observable {
        public Action SearchChanged;
        public string Greeting { get { return Get<string>(); } set { Put(value); } }
        public string HomeStatus { get { return Get<string>(); } set { Put(value); } }
        public string ProtectedText { get { return Get<string>(); } set { Put(value); } }
        public string PlanTitle { get { return Get<string>(); } set { Put(value); } }
        public string PlanSub { get { return Get<string>(); } set { Put(value); } }
        public string PlanMore { get { return Get<string>(); } set { Put(value); } }
        public string PlanSummary { get { return Get<string>(); } set { Put(value); } }
        public string BoostSubtitle { get { return Get<string>(); } set { Put(value); } }
        public string ConfirmText { get { return Get<string>(); } set { Put(value); } }
        public string SideStatus { get { return Get<string>(); } set { Put(value); } }
        public string MemPct { get { return Get<string>(); } set { Put(value); } }
        public string MemText { get { return Get<string>(); } set { Put(value); } }
        public string CpuPct { get { return Get<string>(); } set { Put(value); } }
        public string CpuText { get { return Get<string>(); } set { Put(value); } }
        public string BoostedSince { get { return Get<string>(); } set { Put(value); } }
        public string StartupSummary { get { return Get<string>(); } set { Put(value); } }
        public string CheckupSummary { get { return Get<string>(); } set { Put(value); } }
        /// <summary>
        /// SearchChanged fires only when Put reports a real change, not on every assignment.
        /// </summary>
        public string SearchText { get { return Get<string>(); } set { if (Put(value) && SearchChanged != null) SearchChanged(); } }
        public Brush SideDot { get { return Get<Brush>(); } set { Put(value); } }
        public Brush MemBrush { get { return Get<Brush>(); } set { Put(value); } }
        public Brush CpuBrush { get { return Get<Brush>(); } set { Put(value); } }
        public Geometry MemArc { get { return Get<Geometry>(); } set { Put(value); } }
        public Geometry CpuArc { get { return Get<Geometry>(); } set { Put(value); } }
        /// <summary>
        /// Lists are compared by reference, so adding to the same list raises nothing; assign a new
        /// list to notify.
        /// </summary>
        public List<AppItemVM> PlanItems { get { return Get<List<AppItemVM>>(); } set { Put(value); } }
        public List<AppItemVM> PlanPreview { get { return Get<List<AppItemVM>>(); } set { Put(value); } }
        /// <summary>
        /// Fixed collection instances: callers change their contents, and bindings follow through
        /// collection notifications.
        /// </summary>
        public ObservableCollection<SectionVM> Sections { get; } = new ObservableCollection<SectionVM>();
        public ObservableCollection<ServiceVM> Services { get; } = new ObservableCollection<ServiceVM>();
        public ObservableCollection<StartupVM> StartupItems { get; } = new ObservableCollection<StartupVM>();
        public ObservableCollection<TipVM> Tips { get; } = new ObservableCollection<TipVM>();
        public bool IsBoosted { get { return Get<bool>(); } set { Put(value); } }
        public bool CanBoostAgain { get { return Get<bool>(); } set { Put(value); } }
        public bool ShowServices { get { return Get<bool>(); } set { Put(value); } }
    }
}
