// Stand-in for OpenTK.Mathematics' matrices (OpenTK.Mathematics is not served here): the members TorveRia's parts
// call. Row-vector convention: a point p maps to p * M, so A * B applies A first, translation sits in Row3
// (M41..M43), and this[row, column] reads Row<row>.
using System;

namespace OpenTK.Mathematics
{
    /// <summary>
    /// Matrix3, Matrix3d, Matrix4 and Matrix4d here override no ToString, so printing one gives
    /// only its type name, such as OpenTK.Mathematics.Matrix4; OpenTK prints the rows of the
    /// matrix.
    /// </summary>
    public struct Matrix3
    {
        public Vector3 Row0, Row1, Row2;

        public Matrix3(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
        {
            Row0 = new Vector3(m00, m01, m02);
            Row1 = new Vector3(m10, m11, m12);
            Row2 = new Vector3(m20, m21, m22);
        }

        public static readonly Matrix3 Identity = new(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);

        public float this[int row, int column]
        {
            readonly get => (row switch { 0 => Row0, 1 => Row1, 2 => Row2, _ => throw new IndexOutOfRangeException("Matrix3 row must be 0..2, was " + row) })[column];
            set
            {
                switch (row)
                {
                    case 0: Row0[column] = value; break;
                    case 1: Row1[column] = value; break;
                    case 2: Row2[column] = value; break;
                    default: throw new IndexOutOfRangeException("Matrix3 row must be 0..2, was " + row);
                }
            }
        }
    }

    public struct Matrix3d
    {
        public Vector3d Row0, Row1, Row2;

        public double M11 { readonly get => Row0.X; set => Row0.X = value; }
        public double M12 { readonly get => Row0.Y; set => Row0.Y = value; }
        public double M13 { readonly get => Row0.Z; set => Row0.Z = value; }
        public double M21 { readonly get => Row1.X; set => Row1.X = value; }
        public double M22 { readonly get => Row1.Y; set => Row1.Y = value; }
        public double M23 { readonly get => Row1.Z; set => Row1.Z = value; }
        public double M31 { readonly get => Row2.X; set => Row2.X = value; }
        public double M32 { readonly get => Row2.Y; set => Row2.Y = value; }
        public double M33 { readonly get => Row2.Z; set => Row2.Z = value; }
    }

    public struct Matrix4
    {
        public Vector4 Row0, Row1, Row2, Row3;

        public Matrix4(float m00, float m01, float m02, float m03, float m10, float m11, float m12, float m13,
                       float m20, float m21, float m22, float m23, float m30, float m31, float m32, float m33)
        {
            Row0 = new Vector4(m00, m01, m02, m03);
            Row1 = new Vector4(m10, m11, m12, m13);
            Row2 = new Vector4(m20, m21, m22, m23);
            Row3 = new Vector4(m30, m31, m32, m33);
        }

        public static readonly Matrix4 Identity = CreateScale(1f);

        public float M11 { readonly get => Row0.X; set => Row0.X = value; }
        public float M12 { readonly get => Row0.Y; set => Row0.Y = value; }
        public float M13 { readonly get => Row0.Z; set => Row0.Z = value; }
        public float M14 { readonly get => Row0.W; set => Row0.W = value; }
        public float M21 { readonly get => Row1.X; set => Row1.X = value; }
        public float M22 { readonly get => Row1.Y; set => Row1.Y = value; }
        public float M23 { readonly get => Row1.Z; set => Row1.Z = value; }
        public float M24 { readonly get => Row1.W; set => Row1.W = value; }
        public float M31 { readonly get => Row2.X; set => Row2.X = value; }
        public float M32 { readonly get => Row2.Y; set => Row2.Y = value; }
        public float M33 { readonly get => Row2.Z; set => Row2.Z = value; }
        public float M34 { readonly get => Row2.W; set => Row2.W = value; }
        public float M41 { readonly get => Row3.X; set => Row3.X = value; }
        public float M42 { readonly get => Row3.Y; set => Row3.Y = value; }
        public float M43 { readonly get => Row3.Z; set => Row3.Z = value; }
        public float M44 { readonly get => Row3.W; set => Row3.W = value; }

        public float this[int row, int column]
        {
            readonly get => (float)ToArray()[row, column];
            set
            {
                double[,] a = ToArray();
                a[row, column] = value;
                this = FromArray(a);
            }
        }

        public static Matrix4 CreateTranslation(float x, float y, float z)
        {
            Matrix4 m = Identity;
            m.Row3 = new Vector4(x, y, z, 1f);
            return m;
        }

        public static Matrix4 CreateScale(float scale) => CreateScale(scale, scale, scale);

        public static Matrix4 CreateScale(float x, float y, float z)
            => new(x, 0f, 0f, 0f, 0f, y, 0f, 0f, 0f, 0f, z, 0f, 0f, 0f, 0f, 1f);

        /// <summary>Orthographic projection onto OpenGL clip space: x in [left, right], y in [bottom, top],
        /// view z in [-depthNear, -depthFar] map to [-1, 1].</summary>
        public static Matrix4 CreateOrthographicOffCenter(float left, float right, float bottom, float top, float depthNear, float depthFar)
        {
            float rl = 1f / (right - left), tb = 1f / (top - bottom), fn = 1f / (depthFar - depthNear);
            return new Matrix4(
                2f * rl, 0f, 0f, 0f,
                0f, 2f * tb, 0f, 0f,
                0f, 0f, -2f * fn, 0f,
                -(right + left) * rl, -(top + bottom) * tb, -(depthFar + depthNear) * fn, 1f);
        }

        /// <summary>The inverse; throws InvalidOperationException when the matrix is singular.</summary>
        public readonly Matrix4 Inverted() => FromArray(MatrixMath.Invert(ToArray()));

        /// <summary>
        /// Each sum of products is formed in double and rounded to float once, so a result can
        /// differ in its last bits from OpenTK, which multiplies in float arithmetic.
        /// </summary>
        public static Matrix4 operator *(Matrix4 left, Matrix4 right) => FromArray(MatrixMath.Multiply(left.ToArray(), right.ToArray()));

        private readonly double[,] ToArray() => new double[,]
        {
            { Row0.X, Row0.Y, Row0.Z, Row0.W }, { Row1.X, Row1.Y, Row1.Z, Row1.W },
            { Row2.X, Row2.Y, Row2.Z, Row2.W }, { Row3.X, Row3.Y, Row3.Z, Row3.W },
        };

        private static Matrix4 FromArray(double[,] a) => new(
            (float)a[0, 0], (float)a[0, 1], (float)a[0, 2], (float)a[0, 3], (float)a[1, 0], (float)a[1, 1], (float)a[1, 2], (float)a[1, 3],
            (float)a[2, 0], (float)a[2, 1], (float)a[2, 2], (float)a[2, 3], (float)a[3, 0], (float)a[3, 1], (float)a[3, 2], (float)a[3, 3]);
    }

    public struct Matrix4d
    {
        public Vector4d Row0, Row1, Row2, Row3;

        public Matrix4d(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13,
                        double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
        {
            Row0 = new Vector4d(m00, m01, m02, m03);
            Row1 = new Vector4d(m10, m11, m12, m13);
            Row2 = new Vector4d(m20, m21, m22, m23);
            Row3 = new Vector4d(m30, m31, m32, m33);
        }

        public static readonly Matrix4d Identity = CreateScale(1d);

        public double M11 { readonly get => Row0.X; set => Row0.X = value; }
        public double M12 { readonly get => Row0.Y; set => Row0.Y = value; }
        public double M13 { readonly get => Row0.Z; set => Row0.Z = value; }
        public double M14 { readonly get => Row0.W; set => Row0.W = value; }
        public double M21 { readonly get => Row1.X; set => Row1.X = value; }
        public double M22 { readonly get => Row1.Y; set => Row1.Y = value; }
        public double M23 { readonly get => Row1.Z; set => Row1.Z = value; }
        public double M24 { readonly get => Row1.W; set => Row1.W = value; }
        public double M31 { readonly get => Row2.X; set => Row2.X = value; }
        public double M32 { readonly get => Row2.Y; set => Row2.Y = value; }
        public double M33 { readonly get => Row2.Z; set => Row2.Z = value; }
        public double M34 { readonly get => Row2.W; set => Row2.W = value; }
        public double M41 { readonly get => Row3.X; set => Row3.X = value; }
        public double M42 { readonly get => Row3.Y; set => Row3.Y = value; }
        public double M43 { readonly get => Row3.Z; set => Row3.Z = value; }
        public double M44 { readonly get => Row3.W; set => Row3.W = value; }

        public double this[int row, int column]
        {
            readonly get => ToArray()[row, column];
            set
            {
                double[,] a = ToArray();
                a[row, column] = value;
                this = FromArray(a);
            }
        }

        public readonly double Determinant => MatrixMath.Determinant(ToArray());

        public static Matrix4d CreateTranslation(Vector3d vector) => CreateTranslation(vector.X, vector.Y, vector.Z);

        public static Matrix4d CreateTranslation(double x, double y, double z)
        {
            Matrix4d m = Identity;
            m.Row3 = new Vector4d(x, y, z, 1d);
            return m;
        }

        public static Matrix4d CreateScale(double scale)
            => new(scale, 0d, 0d, 0d, 0d, scale, 0d, 0d, 0d, 0d, scale, 0d, 0d, 0d, 0d, 1d);

        public static Matrix4d CreateScale(double x, double y, double z)
            => new(x, 0d, 0d, 0d, 0d, y, 0d, 0d, 0d, 0d, z, 0d, 0d, 0d, 0d, 1d);

        /// <summary>Turns counter-clockwise (seen from +Z) by angle radians: UnitX * M = (cos, sin, 0).</summary>
        public static Matrix4d CreateRotationZ(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix4d(c, s, 0d, 0d, -s, c, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d);
        }

        /// <summary>Turns right-handedly about the axis (normalised here) by angle radians, as a row-vector matrix.</summary>
        public static Matrix4d CreateFromAxisAngle(Vector3d axis, double angle)
        {
            axis.Normalize();
            double x = axis.X, y = axis.Y, z = axis.Z;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1d - c;
            // The transpose of the column-vector rotation c·I + s·[axis]× + t·axis·axisᵀ.
            return new Matrix4d(
                t * x * x + c, t * x * y + s * z, t * x * z - s * y, 0d,
                t * x * y - s * z, t * y * y + c, t * y * z + s * x, 0d,
                t * x * z + s * y, t * y * z - s * x, t * z * z + c, 0d,
                0d, 0d, 0d, 1d);
        }

        /// <summary>Right-handed perspective projection onto OpenGL clip space (view z = -near → -1, -far → +1,
        /// w = -view z). fovy is the full vertical angle in radians.</summary>
        public static Matrix4d CreatePerspectiveFieldOfView(double fovy, double aspect, double depthNear, double depthFar)
        {
            if (fovy <= 0 || fovy > Math.PI) throw new ArgumentOutOfRangeException(nameof(fovy));
            if (aspect <= 0) throw new ArgumentOutOfRangeException(nameof(aspect));
            if (depthNear <= 0) throw new ArgumentOutOfRangeException(nameof(depthNear));
            if (depthFar <= 0) throw new ArgumentOutOfRangeException(nameof(depthFar));
            if (depthNear >= depthFar) throw new ArgumentOutOfRangeException(nameof(depthNear));
            double f = 1d / Math.Tan(0.5 * fovy);
            double range = depthFar - depthNear;
            return new Matrix4d(
                f / aspect, 0d, 0d, 0d,
                0d, f, 0d, 0d,
                0d, 0d, -(depthFar + depthNear) / range, -1d,
                0d, 0d, -2d * depthFar * depthNear / range, 0d);
        }

        /// <summary>Right-handed view matrix: the eye goes to the origin, looking down -Z with up along +Y.</summary>
        public static Matrix4d LookAt(Vector3d eye, Vector3d target, Vector3d up)
        {
            Vector3d z = (eye - target).Normalized();
            Vector3d x = Vector3d.Cross(up, z).Normalized();
            Vector3d y = Vector3d.Cross(z, x).Normalized();
            return new Matrix4d(
                x.X, y.X, z.X, 0d,
                x.Y, y.Y, z.Y, 0d,
                x.Z, y.Z, z.Z, 0d,
                -Vector3d.Dot(x, eye), -Vector3d.Dot(y, eye), -Vector3d.Dot(z, eye), 1d);
        }

        /// <summary>The inverse; throws InvalidOperationException when the matrix is singular.</summary>
        public static Matrix4d Invert(Matrix4d mat) => FromArray(MatrixMath.Invert(mat.ToArray()));

        /// <summary>Each row of left times right, so (p * left) * right = p * (left * right).</summary>
        public static Matrix4d operator *(Matrix4d left, Matrix4d right) => new()
        {
            Row0 = Vector4d.TransformRow(left.Row0, right),
            Row1 = Vector4d.TransformRow(left.Row1, right),
            Row2 = Vector4d.TransformRow(left.Row2, right),
            Row3 = Vector4d.TransformRow(left.Row3, right),
        };

        private readonly double[,] ToArray() => new double[,]
        {
            { Row0.X, Row0.Y, Row0.Z, Row0.W }, { Row1.X, Row1.Y, Row1.Z, Row1.W },
            { Row2.X, Row2.Y, Row2.Z, Row2.W }, { Row3.X, Row3.Y, Row3.Z, Row3.W },
        };

        private static Matrix4d FromArray(double[,] a) => new(
            a[0, 0], a[0, 1], a[0, 2], a[0, 3], a[1, 0], a[1, 1], a[1, 2], a[1, 3],
            a[2, 0], a[2, 1], a[2, 2], a[2, 3], a[3, 0], a[3, 1], a[3, 2], a[3, 3]);
    }

    /// <summary>4×4 arithmetic shared by Matrix4 and Matrix4d.</summary>
    internal static class MatrixMath
    {
        public static double[,] Multiply(double[,] a, double[,] b)
        {
            var r = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[i, j] = a[i, 0] * b[0, j] + a[i, 1] * b[1, j] + a[i, 2] * b[2, j] + a[i, 3] * b[3, j];
            return r;
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public static double[,] Invert(double[,] m)
        {
            var a = (double[,])m.Clone();
            double[,] inv = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
                if (a[pivot, col] == 0d)
                    throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
                SwapRows(a, col, pivot);
                SwapRows(inv, col, pivot);
                double scale = 1d / a[col, col];
                for (int j = 0; j < 4; j++) { a[col, j] *= scale; inv[col, j] *= scale; }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col) continue;
                    double f = a[row, col];
                    if (f == 0d) continue;
                    for (int j = 0; j < 4; j++) { a[row, j] -= f * a[col, j]; inv[row, j] -= f * inv[col, j]; }
                }
            }
            return inv;
        }

        /// <summary>Laplace expansion along the first row.</summary>
        public static double Determinant(double[,] m)
        {
            double det = 0d;
            for (int c = 0; c < 4; c++)
            {
                double minor = Det3(m, c);
                det += (c % 2 == 0 ? 1d : -1d) * m[0, c] * minor;
            }
            return det;
        }

        private static double Det3(double[,] m, int skipColumn)
        {
            Span<int> cols = stackalloc int[3];
            for (int c = 0, k = 0; c < 4; c++) if (c != skipColumn) cols[k++] = c;
            double a = m[1, cols[0]], b = m[1, cols[1]], c3 = m[1, cols[2]];
            double d = m[2, cols[0]], e = m[2, cols[1]], f = m[2, cols[2]];
            double g = m[3, cols[0]], h = m[3, cols[1]], i = m[3, cols[2]];
            return a * (e * i - f * h) - b * (d * i - f * g) + c3 * (d * h - e * g);
        }

        private static void SwapRows(double[,] a, int r1, int r2)
        {
            if (r1 == r2) return;
            for (int j = 0; j < 4; j++) (a[r1, j], a[r2, j]) = (a[r2, j], a[r1, j]);
        }
    }
}
