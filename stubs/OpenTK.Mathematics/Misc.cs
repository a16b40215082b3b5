// Stand-in for OpenTK.Mathematics' Quaterniond, Color4 and MathHelper (OpenTK.Mathematics is not served here):
// the members TorveRia's parts call.
using System;

namespace OpenTK.Mathematics
{
    public struct Quaterniond
    {
        public double X, Y, Z, W;

        /// <summary>Scales the quaternion to length 1.</summary>
        public void Normalize()
        {
            double scale = 1d / Math.Sqrt(X * X + Y * Y + Z * Z + W * W);
            X *= scale; Y *= scale; Z *= scale; W *= scale;
        }
    }

    public struct Color4
    {
        public float R, G, B, A;

        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    public static class MathHelper
    {
        public static float DegreesToRadians(float degrees) => degrees * (MathF.PI / 180f);
        public static double DegreesToRadians(double degrees) => degrees * (Math.PI / 180d);

        public static float RadiansToDegrees(float radians) => radians * (180f / MathF.PI);

        public static double RadiansToDegrees(double radians) => radians * (180d / Math.PI);
    }
}
