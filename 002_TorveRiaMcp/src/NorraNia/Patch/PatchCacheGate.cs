// PatchCacheGate stands in for the engine's patch cache (the engine here keeps none); PositionFixtureBackup is real.
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;

namespace NorraNia.Patch
{
    /// <summary>
    /// The engine's patch cache: a big patch (over Settings.MappingPatchCacheThreshold fixtures) is
    /// precomputed again once move edits stop, and Pending says a rebuild still waits. The engine is
    /// a stand-in here that keeps no such cache, so nothing is ever pending.
    /// </summary>
    public sealed class PatchCacheGate
    {
        public static PatchCacheGate Instance { get; } = new PatchCacheGate();

        public bool Pending => false;

        /// <summary>A move edit happened (the engine would schedule a rebuild).</summary>
        public void NoteMoveEdit()
        {
        }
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
