/*
 * Builds the Checkup page's findings from four separate probes: enabled startup entries flagged
 * for turning off, the active power scheme as powercfg prints it, time since boot, and free
 * memory. Run calls each probe once in that fixed order and returns their Tips in the same order.
 * Each Tip carries a status, and only the power finding carries an Action closure that a caller
 * can run later to apply the fix and learn whether it worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Revv
{
    public enum TipStatus { Good, Warn, Fix }

    /// <summary>One finding of the Checkup page, with the fix it offers if any.</summary>
    public sealed class Tip
    {
        /// <summary>
        /// Id is the same for a probe's Good and non-Good result. In this code only the power probe
        /// sets DoneText, and it is also the only one that sets an Action.
        /// </summary>
        public string Id, Title, Body, ActionText, DoneText;
        public TipStatus Status;
        /// <summary>
        /// Returns true when the fix succeeded. The power fix reports success when powercfg exits
        /// with code zero.
        /// </summary>
        public Func<bool> Action;   // null = nothing to run
    }

    /// <summary>A few quick looks at what slows a PC down.</summary>
    public static class Checkup
    {
        /// <summary>
        /// Scheme identifiers given to powercfg. PowerSaver is searched for in the query output,
        /// and Balanced is what the fix switches to.
        /// </summary>
        private const string PowerSaver = "a1841308-3541-4fab-bc81-f71556f20b4a";
        private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

        public static List<Tip> Run()
        {
            return new List<Tip> { Startup(), PowerPlan(), Uptime(), Memory() };
        }

        private static Tip Startup()
        {
            // An entry counts only when it is both enabled and flagged RecommendOff. A flagged
            // entry that is already off is not reported.
            List<StartupEntry> extra = StartupManager.GetAll().Where(e => e.Enabled && e.RecommendOff).ToList();
            if (extra.Count == 0)
                return new Tip { Id = "startup", Status = TipStatus.Good, Title = "Startup is lean", Body = "Nothing you can do without opens when your PC starts." };
            return new Tip
            {
                Id = "startup", Status = TipStatus.Fix, ActionText = "Review startup",
                Title = Fmt.Count(extra.Count, "app") + " open when your PC starts that you can do without",
                Body = string.Join(", ", extra.Select(e => e.Label)) + ". Turning them off gets your PC ready sooner."
            };
        }

        private static Tip PowerPlan()
        {
            int code;
            // The printed text alone decides the finding: it becomes Fix when the text contains
            // the PowerSaver identifier in any letter case, and Good otherwise.
            string active = Fmt.RunProcess("powercfg", "/getactivescheme", out code);
            if (active.IndexOf(PowerSaver, StringComparison.OrdinalIgnoreCase) < 0)
                return new Tip { Id = "power", Status = TipStatus.Good, Title = "Power plan is fine", Body = "Your PC isn't on Power saver, so it can run at full speed." };
            return new Tip
            {
                Id = "power", Status = TipStatus.Fix, ActionText = "Switch to Balanced", DoneText = "Your PC is on the Balanced power plan now.",
                Title = "Your PC is on Power saver",
                Body = "Power saver slows your processor down to save energy. Balanced runs at full speed when a game needs it.",
                Action = () =>
                {
                    int exit;
                    // This runs only when the Tip's Action is invoked, not when the Tip is built.
                    Fmt.RunProcess("powercfg", "/setactive " + Balanced, out exit);
                    return exit == 0;
                }
            };
        }

        private static Tip Uptime()
        {
            // The tick count is milliseconds since boot. For example, 7.9 days gives TotalDays
            // 7.9, which is not below 7, so the result is Warn. The cast then truncates it to 7
            // for the title.
            TimeSpan up = TimeSpan.FromMilliseconds(Native.GetTickCount64());
            if (up.TotalDays < 7)
                return new Tip { Id = "uptime", Status = TipStatus.Good, Title = "Restarted recently", Body = "Your PC was restarted in the last week." };
            return new Tip
            {
                Id = "uptime", Status = TipStatus.Warn, Title = "Your PC has been on for " + Fmt.Count((int)up.TotalDays, "day"),
                Body = "A restart clears out leftovers and finishes pending updates. Restart when it suits you."
            };
        }

        private static Tip Memory()
        {
            double free = SystemMonitor.FreeBytes();
            // 2.0 * 1073741824 is 2 GiB. For example, 1.5 GiB free falls below it and gives Warn
            // with the same byte figure in the title.
            if (free >= 2.0 * 1073741824)
                return new Tip { Id = "memory", Status = TipStatus.Good, Title = "Plenty of memory free", Body = Fmt.Bytes(free) + " of memory is free right now." };
            return new Tip
            {
                Id = "memory", Status = TipStatus.Warn, Title = "Only " + Fmt.Bytes(free) + " of memory is free",
                Body = "Games stutter when memory runs out. Boost closes the apps you don't need right now."
            };
        }
    }
}
