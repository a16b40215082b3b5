/*
 * Rotates a 2-D vector by an angle given as its cosine and sine; for example, (1, 0) with cos 0
 * and sin 1 gives (0, 1).
 */
using OpenTK.Mathematics;

namespace NorraNia.Extension
{
    public static class Vector2dExtensions
    {
        public static Vector2d Rotate(this Vector2d v, double cos, double sin)
        {
            return new Vector2d(
                v.X * cos - v.Y * sin,
                v.X * sin + v.Y * cos);
        }
    }
}
