// Stand-in for OpenTK.Mathematics' vectors (OpenTK.Mathematics is not served here): the members TorveRia's parts call.
using System;

namespace OpenTK.Mathematics
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static readonly Vector2 Zero = new(0f, 0f);
        public static readonly Vector2 One = new(1f, 1f);

        public readonly float Length => MathF.Sqrt(LengthSquared);
        public readonly float LengthSquared => X * X + Y * Y;

        public static float Dot(Vector2 a, Vector2 b) => a.X * b.X + a.Y * b.Y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        /// <summary>
        /// Every ToString in this file joins the components with a fixed comma, as in (1, 2).
        /// OpenTK uses the current culture's list separator there, so under a culture whose
        /// separator is a semicolon it writes (1; 2).
        /// </summary>
        public override readonly string ToString() => $"({X}, {Y})";
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        public double X, Y;

        public Vector2d(double x, double y) { X = x; Y = y; }

        public static readonly Vector2d Zero = new(0d, 0d);

        public static Vector2d operator +(Vector2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator *(Vector2d v, double s) => new(v.X * s, v.Y * s);
        public static Vector2d operator *(double s, Vector2d v) => new(v.X * s, v.Y * s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);
        public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

        public readonly bool Equals(Vector2d other) => X == other.X && Y == other.Y;
        public override readonly bool Equals(object? obj) => obj is Vector2d v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y);
        public override readonly string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float value) { X = Y = Z = value; }
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static readonly Vector3 Zero = new(0f);
        public static readonly Vector3 One = new(1f);
        public static readonly Vector3 UnitX = new(1f, 0f, 0f);
        public static readonly Vector3 UnitZ = new(0f, 0f, 1f);

        public float this[int index]
        {
            readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException("Vector3 index must be 0, 1 or 2, was " + index) };
            set
            {
                switch (index)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new IndexOutOfRangeException("Vector3 index must be 0, 1 or 2, was " + index);
                }
            }
        }

        public readonly float Length => MathF.Sqrt(LengthSquared);
        public readonly float LengthSquared => X * X + Y * Y + Z * Z;

        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3 Normalize(Vector3 v) => v * (1f / v.Length);
        public static Vector3 ComponentMin(Vector3 a, Vector3 b) => new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Min(a.Z, b.Z));
        public static Vector3 ComponentMax(Vector3 a, Vector3 b) => new(MathF.Max(a.X, b.X), MathF.Max(a.Y, b.Y), MathF.Max(a.Z, b.Z));
        /// <summary>
        /// When a component of min is above the same component of max, this gives max. For example,
        /// v.X = 0, min.X = 2 and max.X = 1 yield 1 here, while OpenTK's Clamp tests min first and
        /// yields 2.
        /// </summary>
        public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max) => ComponentMin(ComponentMax(v, min), max);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override readonly bool Equals(object? obj) => obj is Vector3 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X, Y, Z;

        public Vector3d(double value) { X = Y = Z = value; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static readonly Vector3d Zero = new(0d);
        public static readonly Vector3d UnitX = new(1d, 0d, 0d);
        public static readonly Vector3d UnitY = new(0d, 1d, 0d);
        public static readonly Vector3d UnitZ = new(0d, 0d, 1d);

        public double this[int index]
        {
            readonly get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new IndexOutOfRangeException("Vector3d index must be 0, 1 or 2, was " + index) };
            set
            {
                switch (index)
                {
                    case 0: X = value; break;
                    case 1: Y = value; break;
                    case 2: Z = value; break;
                    default: throw new IndexOutOfRangeException("Vector3d index must be 0, 1 or 2, was " + index);
                }
            }
        }

        public readonly Vector2d Xy => new(X, Y);
        public readonly double Length => Math.Sqrt(LengthSquared);
        public readonly double LengthSquared => X * X + Y * Y + Z * Z;

        /// <summary>Scales this vector to length 1 (a zero vector becomes NaN).</summary>
        public void Normalize() => this = Normalized();
        public readonly Vector3d Normalized() => this * (1d / Length);

        public static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d Cross(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static Vector3d ComponentMin(Vector3d a, Vector3d b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static Vector3d ComponentMax(Vector3d a, Vector3d b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));

        /// <summary>The point times the matrix as a row vector (x, y, z, 1), without a division by w.</summary>
        public static Vector3d TransformPosition(Vector3d pos, Matrix4d mat) => new(
            pos.X * mat.Row0.X + pos.Y * mat.Row1.X + pos.Z * mat.Row2.X + mat.Row3.X,
            pos.X * mat.Row0.Y + pos.Y * mat.Row1.Y + pos.Z * mat.Row2.Y + mat.Row3.Y,
            pos.X * mat.Row0.Z + pos.Y * mat.Row1.Z + pos.Z * mat.Row2.Z + mat.Row3.Z);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator *(double s, Vector3d v) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator /(Vector3d v, double s) => new(v.X / s, v.Y / s, v.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        public readonly bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override readonly bool Equals(object? obj) => obj is Vector3d v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override readonly string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector4 : IEquatable<Vector4>
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Vector4(Vector3 v, float w) : this(v.X, v.Y, v.Z, w) { }

        public static readonly Vector4 Zero = new(0f, 0f, 0f, 0f);

        public readonly Vector3 Xyz => new(X, Y, Z);

        public static float Dot(Vector4 a, Vector4 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

        public static bool operator ==(Vector4 a, Vector4 b) => a.Equals(b);
        public static bool operator !=(Vector4 a, Vector4 b) => !a.Equals(b);

        public readonly bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
        public override readonly bool Equals(object? obj) => obj is Vector4 v && Equals(v);
        public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
    }

    public struct Vector4d
    {
        public double X, Y, Z, W;

        public Vector4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
        public Vector4d(Vector3d v, double w) : this(v.X, v.Y, v.Z, w) { }

        public readonly Vector3d Xyz => new(X, Y, Z);

        /// <summary>The row vector times the matrix: x·Row0 + y·Row1 + z·Row2 + w·Row3.</summary>
        public static Vector4d TransformRow(Vector4d v, Matrix4d m) => new(
            v.X * m.Row0.X + v.Y * m.Row1.X + v.Z * m.Row2.X + v.W * m.Row3.X,
            v.X * m.Row0.Y + v.Y * m.Row1.Y + v.Z * m.Row2.Y + v.W * m.Row3.Y,
            v.X * m.Row0.Z + v.Y * m.Row1.Z + v.Z * m.Row2.Z + v.W * m.Row3.Z,
            v.X * m.Row0.W + v.Y * m.Row1.W + v.Z * m.Row2.W + v.W * m.Row3.W);

        public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
    }
}
