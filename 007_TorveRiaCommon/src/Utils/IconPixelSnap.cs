using System;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Подгоняет масштаб и сдвиги иконок к пиксельной сетке устройства, чтобы
    /// видимый размер не дрожал.
    /// </summary>
    public static class IconPixelSnap
    {
        /// <summary>Доводить до целого, только если дробь мала относительно целого.</summary>
        public const double IntegerTolerance = 0.2;

        /// <summary>Наибольший выход за исходный размер при округлении вверх, в пикселях.</summary>
        public const double MaxOverflowPixels = 2.0;

        public static double SnapScale(double rawScale, double contentSize, double dpiScale)
        {
            if (!IsUsable(rawScale) || !IsUsable(contentSize) || !IsUsable(dpiScale))
            {
                return rawScale;
            }
            // Work in device pixels: rawScale 0.98 at dpiScale 1.25 gives 1.225, which rounds to
            // 1.
            double rawDevice = rawScale * dpiScale;
            double near = Math.Round(rawDevice);
            // Snap to the integer only when the distance is within 20 % of it and upscaling grows
            // the content by at most 2 device pixels.
            if (near >= 1.0 && Math.Abs(rawDevice - near) <= IntegerTolerance * near
                && contentSize * (near - rawDevice) <= MaxOverflowPixels)
            {
                return near / dpiScale;
            }
            // Otherwise the content's device size is floored; 1e-9 keeps values like 99.9999999
            // from dropping to 99. Example: size 100, rawDevice 0.755 gives 75, scale
            // 0.75/dpiScale.
            double floor = Math.Floor(contentSize * rawDevice + 1e-9);
            // Content smaller than one device pixel is left at its raw scale rather than collapsed
            // to zero.
            if (floor < 1.0)
            {
                return rawScale;
            }
            return floor / contentSize / dpiScale;
        }

        public static double SnapOffset(double offset, double dpiScale)
        {
            if (!IsUsable(dpiScale))
            {
                return offset;
            }
            // Example: offset 1.3 at dpiScale 1.5 is 1.95 device px, rounded to 2, returned as
            // 1.333 DIP.
            return Math.Round(offset * dpiScale, MidpointRounding.AwayFromZero) / dpiScale;
        }

        /// <summary>
        /// Поправка, переносящая позицию на ближайшую границу пикселя устройства;
        /// 0 при непригодных входных данных.
        /// </summary>
        public static double GridCorrection(double positionInDip, double dpiScale)
        {
            if (!IsUsable(dpiScale) || double.IsNaN(positionInDip) || double.IsInfinity(positionInDip))
            {
                return 0.0;
            }
            double device = positionInDip * dpiScale;
            // Signed shift to the nearest device pixel, in DIP; midpoints go away from zero, so
            // 0.5 device px becomes +0.5.
            return (Math.Round(device, MidpointRounding.AwayFromZero) - device) / dpiScale;
        }

        private static bool IsUsable(double value)
        {
            return value > 0.0 && !double.IsInfinity(value) && !double.IsNaN(value);
        }
    }
}
