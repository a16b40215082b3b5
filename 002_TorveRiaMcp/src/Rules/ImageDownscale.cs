using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Turns a captured frame into a proportionally-downscaled PNG. Pure over a byte array.
    /// </summary>
    public static class ImageDownscale
    {
        /// <summary>The default longest side of a preview.</summary>
        public const int DefaultMaxSide = 1280;
        /// <summary>Floor so a caller cannot ask for a 1-pixel "preview".</summary>
        public const int MinMaxSide = 128;
        /// <summary>Ceiling so a caller cannot ask for an oversized frame either.</summary>
        public const int MaxMaxSide = 4096;

        public static byte[] ToPng(byte[] source, int maxSide) => ToPngWithSize(source, maxSide).png;

        public static (byte[] png, int width, int height) ToPngWithSize(byte[] source, int maxSide)
        {
            // Any requested size is forced into 128..4096 before fitting.
            maxSide = Math.Clamp(maxSide, MinMaxSide, MaxMaxSide);

            using var intake = new MemoryStream(source);
            using var image = Image.FromStream(intake);
            var (width, height) = Fit(image.Width, image.Height, maxSide);

            using var png = new MemoryStream();
            // A PNG that needs no resizing is re-saved directly, skipping the redraw.
            if (width == image.Width && height == image.Height && image.RawFormat.Equals(ImageFormat.Png))
            {
                image.Save(png, ImageFormat.Png);
                return (png.ToArray(), width, height);
            }

            // The canvas has no alpha, and the black clear shows through any transparent source
            // pixels.
            using var canvas = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(canvas))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.Clear(Color.Black);
                graphics.DrawImage(image, new Rectangle(0, 0, width, height));
            }
            canvas.Save(png, ImageFormat.Png);
            return (png.ToArray(), width, height);
        }

        /// <summary>The dimensions a frame is rescaled to: proportional, longest side <paramref name="maxSide"/>.</summary>
        public static (int width, int height) Fit(int width, int height, int maxSide)
        {
            // Non-positive sizes are raised to at least 1 instead of failing the division below.
            if (width <= 0 || height <= 0)
                return (Math.Max(1, width), Math.Max(1, height));

            int longest = Math.Max(width, height);
            if (longest <= maxSide)
                return (width, height);

            // For 3000x2000 with maxSide 1280, the ratio is 0.4267, giving 1280x853.
            double ratio = (double)maxSide / longest;
            return (Math.Max(1, (int)Math.Round(width * ratio)), Math.Max(1, (int)Math.Round(height * ratio)));
        }
    }
}
