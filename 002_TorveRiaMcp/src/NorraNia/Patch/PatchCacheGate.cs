using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NorraNia.Properties;
using OpenTK.Mathematics;

namespace NorraNia.Patch
{
    /// <summary>
    /// Counts patch edits that move fixtures since the engine last rebuilt its patch cache; a big
    /// patch (over Settings.MappingPatchCacheThreshold fixtures) is rebuilt once the edits stop.
    /// The engine is a stand-in here, so a rebuild is only noted: Pending says whether one waits.
    /// </summary>
    public sealed class PatchCacheGate
    {
        public static PatchCacheGate Instance { get; } = new PatchCacheGate();

        private int _pendingEdits;

        public bool Pending => Volatile.Read(ref _pendingEdits) > 0;

        public void NoteMoveEdit() => Interlocked.Increment(ref _pendingEdits);

        /// <summary>The engine rebuilt its cache.</summary>
        public void Rebuilt() => Interlocked.Exchange(ref _pendingEdits, 0);
    }

    /// <summary>The positions of a spline's points, control points and pixels, to put them back.</summary>
    public sealed class PositionFixtureBackup
    {
        private readonly FixturePatchSpline _spline;
        private readonly List<Vector3d> _points;
        private readonly List<Vector3d> _controls;
        private readonly List<Vector3d> _pixels;

        public PositionFixtureBackup(FixturePatchSpline spline)
        {
            _spline = spline;
            _points = spline.Spline.SplinePointsList.Select(p => p.Transform.WorldPosition).ToList();
            _controls = spline.ControlPoints.Select(p => p.Transform.WorldPosition).ToList();
            _pixels = spline.FixturePatches.Select(p => p.Transform.WorldPosition).ToList();
        }

        public void Restore()
        {
            for (int i = 0; i < _points.Count && i < _spline.Spline.SplinePointsList.Count; i++)
                _spline.Spline.SplinePointsList[i].Transform.WorldPosition = _points[i];
            for (int i = 0; i < _controls.Count && i < _spline.ControlPoints.Count; i++)
                _spline.ControlPoints[i].Transform.WorldPosition = _controls[i];
            _spline.UpdateFixturePatchPositions(_spline.Spline);
            for (int i = 0; i < _pixels.Count && i < _spline.FixturePatches.Count; i++)
                _spline.FixturePatches[i].Transform.WorldPosition = _pixels[i];
            _spline.InvalidateWorldBoundsCache();
        }
    }
}
