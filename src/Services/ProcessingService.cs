/*
 * Cleans up scanned bitmaps in three independent steps: a contrast boost, skew
 * correction and a blank-page test. Each public method returns a new bitmap or a verdict and
 * leaves the input untouched, so the caller owns any bitmap returned. Deskew finds the angle by
 * rotating a quarter-size copy through candidate angles. It scores how strongly dark pixels bunch
 * into rows, then rotates the full image once. The blank test counts ink-coloured pixels on an
 * eighth-size copy.
 */
namespace DocumentScanner.Services
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Drawing2D;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Handles image post-processing: contrast enhancement, deskew, and blank page detection.
    /// </summary>
    public class ProcessingService
    {
        /// <summary>
        /// Enhances image contrast pixel by pixel.
        /// </summary>
        public System.Drawing.Bitmap EnhanceContrast(System.Drawing.Bitmap original)
        {
            // The output is always 32-bit ARGB at the input's pixel size, whatever the input's
            // pixel format. Drawing into a rectangle of the same size keeps pixels one-to-one.
            var enhanced = new System.Drawing.Bitmap(original.Width, original.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(enhanced))
            {
                g.DrawImage(original, new System.Drawing.Rectangle(0, 0, original.Width, original.Height),
                            0, 0, original.Width, original.Height, System.Drawing.GraphicsUnit.Pixel);
            }

            // Effect on a 0 to 1 scale: each RGB channel is multiplied by 1.5 and has 0.1
            // subtracted, alpha unchanged, with results clamped. For example, 0.5 becomes 0.65,
            // 0.2 stays 0.2 and 0.8 reaches 1.0. It is done here rather than by a ColorMatrix,
            // since Mono's GDI+ wraps a matrix's negative results round to light instead of
            // clamping them, which turns black text white.
            var rect = new System.Drawing.Rectangle(0, 0, enhanced.Width, enhanced.Height);
            var data = enhanced.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                int[] pixels = new int[enhanced.Width * enhanced.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                for (int i = 0; i < pixels.Length; i++)
                {
                    int argb = pixels[i];
                    pixels[i] = (argb & unchecked((int)0xFF000000)) | (Boost(argb >> 16) << 16) | (Boost(argb >> 8) << 8) | Boost(argb);
                }
                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            }
            finally
            {
                enhanced.UnlockBits(data);
            }
            return enhanced;
        }

        /// <summary>
        /// One channel byte through the contrast formula: 1.5 times, less 0.1 of full scale,
        /// clamped to 0 to 255.
        /// </summary>
        private static int Boost(int channel) => Math.Max(0, Math.Min(255, (int)((channel & 0xFF) * 1.5 - 25.5)));

        /// <summary>
        /// Auto-deskews an image by detecting the skew angle and rotating.
        /// </summary>
        public System.Drawing.Bitmap Deskew(System.Drawing.Bitmap original)
        {
            double angle = GetSkewAngle(original);
            // Angles under 0.1 degrees count as straight; with 0.5-degree search steps this
            // happens only when the best angle is exactly 0. A clone is returned so the caller
            // always gets a new bitmap.
            if (Math.Abs(angle) < 0.1) return (System.Drawing.Bitmap)original.Clone();

            // Rotate to correct skew
            return RotateImage(original, (float)-angle);
        }

        /// <summary>
        /// Scores 41 candidate angles from -10 to +10 degrees in 0.5 steps and keeps the first with
        /// the highest score. Ties keep the earlier angle, and if every score is 0 the result is 0.
        /// </summary>
        private double GetSkewAngle(System.Drawing.Bitmap original)
        {
            // Simple projection-based skew detection (Hough Transform would be better but more complex)
            // Check vertical variance of row sums for a small range of angles.
            int width = original.Width;
            int height = original.Height;
            double bestAngle = 0;
            double maxVariance = 0;

            // Resample for performance
            using (var small = new System.Drawing.Bitmap(original, new System.Drawing.Size(width / 4, height / 4)))
            {
                for (double angle = -10; angle <= 10; angle += 0.5)
                {
                    // Each candidate rotates the small copy by the negated angle, the same
                    // direction Deskew later applies to the full image.
                    double variance = GetAngleScore(small, angle);
                    if (variance > maxVariance)
                    {
                        maxVariance = variance;
                        bestAngle = angle;
                    }
                }
                DiagnosticLogger.Log($"Detected skew angle: {bestAngle} degrees", "INFO");
                return bestAngle;
            }
        }

        /// <summary>
        /// Counts dark pixels in each row after rotation and returns the population variance of
        /// those counts. Aligned text lines make rows alternate between full and empty, which
        /// scores high. Example: counts 10, 0, 10, 0 give mean 5 and variance 25, while 5, 5, 5, 5
        /// give 0.
        /// </summary>
        private double GetAngleScore(System.Drawing.Bitmap img, double angle)
        {
            using (var rotated = RotateImage(img, (float)-angle))
            {
                int w = rotated.Width;
                int h = rotated.Height;
                long[] rowSums = new long[h];

                // At 32 bits per pixel each locked row is exactly w ints wide, so the whole buffer
                // can be copied as one block of w*h ints.
                var data = rotated.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int[] pixels = new int[w * h];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                    for (int y = 0; y < h; y++)
                    {
                        long sum = 0;
                        for (int x = 0; x < w; x++)
                        {
                            int argb = pixels[y * w + x];
                            int r = (argb >> 16) & 0xFF;
                            int g = (argb >> 8) & 0xFF;
                            int b = argb & 0xFF;
                            // A pixel is dark when R+G+B is below 384, that is, when its average
                            // channel is under 128. Corners the rotation leaves outside the page
                            // are transparent with zero channels, so only opaque pixels count.
                            if ((argb >> 24) != 0 && r + g + b < 384) sum++; // Dark pixels
                        }
                        rowSums[y] = sum;
                    }
                }
                finally
                {
                    // Unlocking in finally releases the bitmap's pixel lock even if copying or
                    // counting throws.
                    rotated.UnlockBits(data);
                }

                // Variance of row sums implies text lines are aligned
                double mean = 0;
                foreach (long s in rowSums) mean += s;
                mean /= h;

                double variance = 0;
                foreach (long s in rowSums) variance += Math.Pow(s - mean, 2);
                return variance / h;
            }
        }

        /// <summary>
        /// Rotates about the image centre onto a canvas of the same size, so corners that swing
        /// outside the frame are cut off. The source resolution is copied so DPI metadata survives;
        /// a source with none (0 DPI under Mono) keeps the default, as SetResolution refuses 0.
        /// </summary>
        private System.Drawing.Bitmap RotateImage(System.Drawing.Bitmap bmp, float angle)
        {
            var rotatedBmp = new System.Drawing.Bitmap(bmp.Width, bmp.Height);
            if (bmp.HorizontalResolution > 0) rotatedBmp.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);

            using (var g = System.Drawing.Graphics.FromImage(rotatedBmp))
            {
                // Translating to the centre, rotating and translating back makes the rotation
                // pivot on the centre instead of the top-left corner.
                g.TranslateTransform(bmp.Width / 2, bmp.Height / 2);
                g.RotateTransform(angle);
                g.TranslateTransform(-bmp.Width / 2, -bmp.Height / 2);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, new System.Drawing.Point(0, 0));
            }

            return rotatedBmp;
        }

        /// <summary>
        /// Detects if a scanned page is blank by checking pixel density.
        /// </summary>
        public bool IsBlankPage(System.Drawing.Bitmap original, double threshold = 0.0005)
        {
            // Resize for fast analysis
            using (var small = new System.Drawing.Bitmap(original, new System.Drawing.Size(original.Width / 8, original.Height / 8)))
            {
                // The page is checked at one eighth of its size, so a 2480 by 3508 scan is
                // examined as 310 by 438 pixels.
                int w = small.Width;
                int h = small.Height;
                long darkPixels = 0;

                var data = small.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    int[] pixels = new int[w * h];
                    Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

                    foreach (int argb in pixels)
                    {
                        int r = (argb >> 16) & 0xFF;
                        int g = (argb >> 8) & 0xFF;
                        int b = argb & 0xFF;
                        // Only pixels with all three channels under 200 count as ink, so light
                        // greys and faint marks are ignored.
                        if (r < 200 && g < 200 && b < 200) darkPixels++;
                    }
                }
                finally
                {
                    small.UnlockBits(data);
                }

                // Example with the default threshold 0.0005: 310 by 438 gives 135780 pixels, so 67
                // or fewer dark pixels marks the page blank.
                double density = (double)darkPixels / (w * h);
                bool isBlank = density < threshold;
                DiagnosticLogger.Log($"Blank detection density: {density:P4} (Blank: {isBlank})", "INFO");
                return isBlank;
            }
        }
    }
}
