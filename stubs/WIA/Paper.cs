/*
 * Stand-in for the paper in a scanner: the image files in the folder named by the setting
 * WIA_PAGES_DIR, taken in name order, one per transfer, and handed over as BMP bytes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WIA
{
    internal static class Paper
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif" };
        /// <summary>Files already fed, so each page is scanned once per run.</summary>
        private static readonly HashSet<string> _taken = new HashSet<string>();

        private static string NextPage()
        {
            string dir = Environment.GetEnvironmentVariable("WIA_PAGES_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            lock (_taken)
            {
                return Directory.GetFiles(dir)
                    .Where(f => ImageExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .FirstOrDefault(f => !_taken.Contains(f));
            }
        }

        public static bool HasPaper => NextPage() != null;

        /// <summary>Feeds the next page as BMP bytes, or null when the feeder is empty.</summary>
        public static byte[] Take()
        {
            string page = NextPage();
            if (page == null) return null;
            lock (_taken) _taken.Add(page);
            using (var image = Image.FromFile(page))
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Bmp);
                return ms.ToArray();
            }
        }
    }
}
