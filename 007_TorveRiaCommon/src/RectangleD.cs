using System;
using System.Drawing;
using OpenTK.Mathematics;

namespace TorveRia.Common
{
    /// <summary>
    /// Прямоугольник с double-координатами, не зависящий от WPF-типов.
    /// </summary>
    public struct RectangleD : IEquatable<RectangleD>
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public bool Equals(RectangleD other)
        {
            // Exact comparison, unlike Equals(object), which uses a tolerance; the two can
            // disagree.
            return X.Equals(other.X) && Y.Equals(other.Y) && Width.Equals(other.Width) && Height.Equals(other.Height);
        }

        public override int GetHashCode()
        {
            // The hash uses exact values, so rectangles that Equals(object) treats as equal within
            // tolerance may hash differently and land in different hash buckets.
            unchecked
            {
                var hashCode = X.GetHashCode();
                hashCode = (hashCode * 397) ^ Y.GetHashCode();
                hashCode = (hashCode * 397) ^ Width.GetHashCode();
                hashCode = (hashCode * 397) ^ Height.GetHashCode();
                return hashCode;
            }
        }
        
        public double Top => Y;
        public double Bottom => Y + Height;
        /// <summary>
        /// All fields are zero. The == operator uses the exact Equals overload, so a rectangle
        /// counts as Empty only when all four fields are exactly 0.
        /// </summary>
        public static RectangleD Empty => new RectangleD();
        public double Right => X + Width;
        public double Left => X;
        public Vector2d Location => new Vector2d(X, Y);
        public Vector2d Size => new Vector2d(Width, Height);
        /// <summary>
        /// Z is always 0. For example (0,0,4,2) gives (2,1,0).
        /// </summary>
        public Vector3d Center => new Vector3d(X + (Width / 2.0f), Y + (Height / 2.0f), 0);
        public Vector2d V1 => new Vector2d(X, Y);
        public Vector2d V2 => new Vector2d(X + Width, Y + Height);


        public RectangleD(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public RectangleD(Rectangle rectangle)
        {
            X = rectangle.X;
            Y = rectangle.Y;
            Width = rectangle.Width;
            Height = rectangle.Height;
        }


        //
        // Summary:
        //     Determines whether the specified System.Object is equal to this instance. Уравнение с допуском для чисел с плавающей точкой
        //
        // Parameters:
        //   obj:
        //     Определяет System.Object для сравнения с этим экземпляром.
        //
        // Returns:
        //     true если specified System.Object равно этому экземпляру; в противном случае
        //     false.
        public override bool Equals(object obj)
        {
            if (!(obj is RectangleD)) return false;
            RectangleD rect = (RectangleD)obj;
            // Fields that differ by less than 0.001 count as equal, so this equality is not
            // transitive.
            var eps = 0.001;
            return Math.Abs(rect.X - X) < eps 
                && Math.Abs(rect.Y - Y) < eps 
                && Math.Abs(rect.Width - Width) < eps 
                && Math.Abs(rect.Height - Height) < eps;
        }

        //
        // Summary:
        //     Определяет, содержит ли этот прямоугольник указанную точку.
        //
        // Parameters:
        //   v:
        //     Точка для проверки.
        //
        // Returns:
        //     true если точка лежит внутри прямоугольника или на его границе;
        //     в противном случае false.
        public bool Contains(Vector2d v)
        {
            // Edges are inclusive, and Top is taken as the smaller Y, which assumes the width and
            // height are not negative.
            return (v.X >= Left) && (v.X <= Right) && (v.Y >= Top) && (v.Y <= Bottom);
        }

        //
        // Summary:
        //     Определяет, равны ли два прямоугольника.
        //
        // Parameters:
        //   r1:
        //     Первый операнд.
        //
        //   r2:
        //     Второй операнд.
        //
        // Returns:
        //     true если r1  и r2  равны; в противном случае false.
        public static bool operator ==(RectangleD r1, RectangleD r2)
        {
            // The operator calls the exact IEquatable overload, not the tolerant Equals(object).
            return r1.Equals(r2);
        }
        public static bool operator !=(RectangleD r1, RectangleD r2)
        {
            return !r1.Equals(r2);
        }

        //
        // Summary:
        //     Возвращает объединение двух прямоугольников.
        //
        // Parameters:
        //   r1:
        //     Первый прямоугольник.
        //
        //   r2:
        //     Второй прямоугольник.
        //
        // Returns:
        //     Новый прямоугольник, охватывающий оба.
        public static RectangleD Union(RectangleD r1, RectangleD r2)
        {
            var left = Math.Min(r1.Left, r2.Left);
            var right = Math.Max(r1.Right, r2.Right);
            var top = Math.Min(r1.Top, r2.Top);
            var bottom = Math.Max(r1.Bottom, r2.Bottom);
            // For (0,0,1,1) and (2,3,1,1) the result is (0,0,3,4).
            return new RectangleD(left, top, right - left, bottom - top);
        }

        public  bool IntersectsWith(RectangleD rectangle)
        {
            // Edges are inclusive, so rectangles that only touch, such as (0,0,1,1) and (1,0,1,1),
            // count as intersecting.
            return Left <= rectangle.Right && Right >= rectangle.Left && Top <= rectangle.Bottom && Bottom >= rectangle.Top;
        }
    }
}
