/*
 * Turns an exe path into a WPF image of the icon associated with that file and keeps it in a
 * static map keyed by path, ignoring case. The map is filled on first request, and later calls
 * return the stored value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Revv
{
    // The program's own icon for each running app's exe, pulled out once and kept.
    internal static class IconCache
    {
        private static readonly Dictionary<string, ImageSource> cache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        public static ImageSource Get(string path)
        {
            // An empty path returns null and is never stored.
            if (string.IsNullOrEmpty(path)) return null;
            ImageSource src;
            if (cache.TryGetValue(path, out src)) return src;

            try
            {
                if (File.Exists(path))
                {
                    using (Icon ico = Icon.ExtractAssociatedIcon(path))
                    {
                        if (ico != null)
                        {
                            var bs = Imaging.CreateBitmapSourceFromHIcon(
                                ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                            // A frozen bitmap can't be changed, so the single cached instance can
                            // be handed to every caller.
                            bs.Freeze();
                            src = bs;
                        }
                    }
                }
            }
            catch { }

            // A null result is stored too, so a missing file or a failed extraction is not retried
            // on later calls.
            cache[path] = src;
            return src;
        }
    }
}
