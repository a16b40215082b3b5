using System;
using System.Linq;
using OpenTK.Mathematics;
using TorveRia.Common;

namespace NorraNia.Splines
{
    /// <summary>
    /// The points of a spline (a polyline through SPoint positions) with its own transform; the
    /// points hang under it.
    /// </summary>
    public partial class SplinePoints
    {
        public SplinePoints()
        {
        }

        public SplinePoints(System.Collections.Generic.IEnumerable<Vector3d> worldPoints)
        {
            foreach (Vector3d p in worldPoints)
            {
                SPoint point = new SPoint(this);
                point.Transform.SetParent(Transform);
                point.Transform.WorldPosition = p;
                SplinePointsList.Add(point);
            }
        }

        public object LockObject { get; } = new object();

        public Transform Transform { get; } = new Transform();

        public FastObservableCollection<SPoint> SplinePointsList { get; } = new FastObservableCollection<SPoint>();

        /// <summary>Raised after the points moved, were added or removed.</summary>
        public event EventHandler SplinePointsChanged;

        public void OnSplinePointsChanged() => SplinePointsChanged?.Invoke(this, EventArgs.Empty);

        public Vector3d[] WorldPoints()
        {
            lock (LockObject) return SplinePointsList.Select(p => p.Transform.WorldPosition).ToArray();
        }

        public Vector3d GetMin()
        {
            Vector3d[] pts = WorldPoints();
            return pts.Length == 0 ? Vector3d.Zero : pts.Aggregate(Vector3d.ComponentMin);
        }

        public Vector3d GetMax()
        {
            Vector3d[] pts = WorldPoints();
            return pts.Length == 0 ? Vector3d.Zero : pts.Aggregate(Vector3d.ComponentMax);
        }

        public double GetTotalLength()
        {
            Vector3d[] pts = WorldPoints();
            double length = 0;
            for (int i = 1; i < pts.Length; i++) length += (pts[i] - pts[i - 1]).Length;
            return length;
        }

        /// <summary>The point at the given fraction (0..1) of the total length along the polyline.</summary>
        public Vector3d PointAt(double t)
        {
            Vector3d[] pts = WorldPoints();
            if (pts.Length == 0) return Vector3d.Zero;
            if (pts.Length == 1) return pts[0];
            double total = GetTotalLength();
            if (total <= 0) return pts[0];
            double target = Math.Clamp(t, 0, 1) * total;
            for (int i = 1; i < pts.Length; i++)
            {
                double segment = (pts[i] - pts[i - 1]).Length;
                if (target <= segment || i == pts.Length - 1)
                    return segment <= 0 ? pts[i] : pts[i - 1] + (pts[i] - pts[i - 1]) * Math.Min(1, target / segment);
                target -= segment;
            }
            return pts[^1];
        }
    }

    /// <summary>A spline of the patch: its points and the direction its pixels run in.</summary>
    public partial class Spline : SplinePoints
    {
        public Spline()
        {
        }

        public Spline(System.Collections.Generic.IEnumerable<Vector3d> worldPoints) : base(worldPoints)
        {
        }

        /// <summary>When set, the pixels run from the last point to the first.</summary>
        public bool Reverse { get; set; }
    }

    /// <summary>One point of a spline.</summary>
    public partial class SPoint
    {
        public SPoint(SplinePoints owner)
        {
            Owner = owner;
        }

        public SplinePoints Owner { get; }

        public Transform Transform { get; } = new Transform();
    }

    /// <summary>
    /// A handle on a spline point that the editor moves; ControlObject is the point it drives. Its
    /// Transform is the scene item's (ControlPoint.Scene.cs).
    /// </summary>
    public partial class ControlPoint
    {
        public ControlPoint(SPoint point)
        {
            ControlObject = point;
            Transform.WorldPosition = point.Transform.WorldPosition;
        }

        public object ControlObject { get; }
    }
}
