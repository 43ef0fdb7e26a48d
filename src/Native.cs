/*
 * Declares kernel32 and dwmapi entry points and wraps them. SystemMonitor turns memory status and
 * cumulative CPU times into GB and percentage figures. It keeps the previous CPU times between
 * calls, so one instance must be sampled repeatedly.
 */
using System;
using System.Runtime.InteropServices;

namespace Revv
{
    // All Win32 calls Revv makes, in one place.
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// GlobalMemoryStatusEx needs this set to the structure's size before the call; both
            /// callers set it from Marshal.SizeOf.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;       // % of RAM in use, as Windows counts it
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;  // memory + page file
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

        /// <summary>
        /// All three outputs are cumulative since boot, and the kernel figure includes idle time,
        /// which is why Sample subtracts idle from kernel plus user.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        [DllImport("kernel32.dll")]
        public static extern ulong GetTickCount64(); // up since boot, ms

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Rounded corners + drop shadow on the window. Silently ignored on Windows 10.
        public static void StyleWindow(IntPtr hwnd)
        {
            int pref = 2; // DWMWCP_ROUND
            int yes = 1;
            // Each attribute has its own try, so one failing call doesn't skip the other; the
            // returned HRESULT is discarded.
            try { DwmSetWindowAttribute(hwnd, 33, ref pref, 4); } catch { }
            try { DwmSetWindowAttribute(hwnd, 20, ref yes, 4); } catch { }
        }
    }

    // Live CPU and memory readout.
    internal sealed class SystemMonitor
    {
        private long lastIdle, lastKernel, lastUser;
        /// <summary>
        /// Stays false until the first Sample has stored a reading to diff against.
        /// </summary>
        private bool primed;

        public void Sample(out double usedGb, out double totalGb, out double memPct, out double cpuPct)
        {
            var m = new Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX)) };
            Native.GlobalMemoryStatusEx(ref m);
            // With 16 GB total and 4 GB available, used is 12 and memPct is 75.
            totalGb = m.ullTotalPhys / 1073741824.0;
            usedGb = (m.ullTotalPhys - m.ullAvailPhys) / 1073741824.0;
            memPct = totalGb > 0 ? (100.0 * usedGb) / totalGb : 0;

            long idle, kernel, user;
            Native.GetSystemTimes(out idle, out kernel, out user);
            cpuPct = 0;
            // The first call has no earlier reading, so CPU shows 0. Later, kernel +600, user +400
            // and idle +700 give total 1000 and busy 300, so 30%, clamped to 0..100.
            if (primed)
            {
                long total = (kernel - lastKernel) + (user - lastUser);
                if (total > 0)
                    cpuPct = Math.Max(0, Math.Min(100, 100.0 * (total - (idle - lastIdle)) / total));
            }
            lastIdle = idle; lastKernel = kernel; lastUser = user;
            primed = true;
        }

        // Free RAM in bytes.
        public static double FreeBytes()
        {
            var m = new Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.MEMORYSTATUSEX)) };
            Native.GlobalMemoryStatusEx(ref m);
            return (double)m.ullAvailPhys;
        }
    }
}
