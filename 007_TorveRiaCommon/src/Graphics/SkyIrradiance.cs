using System;

namespace TorveRia.Common.Graphics
{
    /// <summary>
    /// Low-frequency sky term: a 9-coefficient L2 spherical-harmonic projection of the
    /// environment color per channel, taken over a 64x32 equirectangular grid and evaluated
    /// as dim sky light.
    /// </summary>
    public static class SkyIrradiance
    {
        public const int GridWidth = 64;
        public const int GridHeight = 32;
        /// <summary>
        /// 9 SH coefficients times 3 channels.
        /// </summary>
        public const int CoefficientCount = 27;

        private const double Y00 = 0.282095;
        private const double Y1 = 0.488603;
        private const double Y2a = 1.092548;
        private const double Y20 = 0.315392;
        private const double Y22 = 0.546274;
        private const double A0 = 1.0;           // band l=0 irradiance factor
        private const double A1 = 2.0 / 3.0;     // band l=1
        private const double A2 = 0.25;          // band l=2

        /// <summary>Unit direction for the center of grid pixel (i, j) on a w x h equirectangular
        /// grid, with a quarter-turn azimuth phase.</summary>
        public static (double X, double Y, double Z) LocalDirection(int i, int j, int w, int h)
        {
            double x0 = (i + 0.5) / w;
            double y0 = (j + 0.5) / h;
            // Latitude runs from about +pi/2 at row 0 to -pi/2 at the last row, with Z up.
            // Example: j = 0, h = 32 gives theta = 0.484 pi.
            double theta = (0.5 - y0) * Math.PI;
            // The extra 0.25 rotates azimuth by a quarter turn: column 0 of 64 sits at phi = 0.258
            // * 2 pi.
            double phi = (x0 + 0.25) * 2.0 * Math.PI;
            double cos = Math.Cos(theta);
            return (cos * Math.Cos(phi), cos * Math.Sin(phi), Math.Sin(theta));
        }

        /// <summary>Evaluates the sky term from 27 coefficients laid out coefficient by
        /// coefficient, three channels each. Clamped at zero: the L2 model can undershoot.</summary>
        public static (double R, double G, double B) Evaluate(float[] c, double x, double y, double z)
        {
            // Coefficient n of channel k is read at c[3n + k], so c needs at least 27 entries. No
            // basis constants are applied here, so the stored coefficients must already carry
            // them.
            double Eval(int k) => Math.Max(0.0,
                c[k] +
                c[3 + k] * y + c[6 + k] * z + c[9 + k] * x +
                c[12 + k] * x * y +
                c[15 + k] * y * z +
                c[18 + k] * (3.0 * z * z - 1.0) +
                c[21 + k] * x * z + c[24 + k] * (x * x - y * y));
            return (Eval(0), Eval(1), Eval(2));
        }

        private static void Basis(double x, double y, double z, Span<double> o)
        {
            o[0] = Y00;
            o[1] = Y1 * y;
            o[2] = Y1 * z;
            o[3] = Y1 * x;
            o[4] = Y2a * x * y;
            o[5] = Y2a * y * z;
            o[6] = Y20 * (3.0 * z * z - 1.0);
            o[7] = Y2a * x * z;
            o[8] = Y22 * (x * x - y * y);
        }

        private static (double X, double Y, double Z) Normalize((double X, double Y, double Z) d)
        {
            double len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            return (len > 1e-12 ? (d.X / len, d.Y / len, d.Z / len) : (0.0, 0.0, 1.0));
        }

        private static double SrgbToLinear(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
}
