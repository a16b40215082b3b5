using TorveRia.Common;
using TorveRia.Mcp.Permissions;
using NorraNia.Commands;
using NorraNia.Events;
using NorraNia.Patch;
using NorraNia.Splines;
using OpenTK.Mathematics;
using Prism.Events;
using System;
using System.Collections.Generic;

namespace TorveRia.Mcp.Commands;

/// <summary>
/// Undoable edit of a spline's control-point geometry. One execute, one undo.
/// A <see cref="PositionFixtureBackup"/> is taken when the command is built,
/// and undo restores it.
///
/// Execute and undo both end with the same refresh: the spline's points are
/// recomputed and the spline and light-mesh change events are published.
/// </summary>
public sealed class SplineGeometryCommand : GlobalUndoRelayCommand
{
    private readonly FixturePatchSpline _spline;

    private readonly PositionFixtureBackup _backup;
    private readonly IReadOnlyList<Vector3d> _target;
    private readonly IEventAggregator _events;
    private bool _disposed;
    public override string CommandName { get; set; } = "mcp: set spline points";

    /// <param name="target">One world-space point per control point, in control-point order.</param>
    public SplineGeometryCommand(
        FixturePatchSpline spline,
        IReadOnlyList<Vector3d> target,
        IEventAggregator events)
    {
        _spline = spline ?? throw new ArgumentNullException(nameof(spline));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _events = events ?? throw new ArgumentNullException(nameof(events));

        // Equal counts keep every index meaning the same control point.
        if (target.Count != spline.ControlPoints.Count)
            throw new McpToolException(
                $"point count must match the spline ({spline.ControlPoints.Count} points, got {target.Count})",
                nameof(target));

        // The backup is taken at construction, so undo returns to the state at that moment, not to
        // the state just before execute.
        _backup = new PositionFixtureBackup(spline);
    }

    public override bool CanExecute(object? parameter)
    {
        return !_disposed;
    }

    protected override void ExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        // Called on both execute and undo before the geometry changes.
        PatchCacheGate.Instance.NoteMoveEdit();
        // Move each control point and, where it controls an SPoint, that
        // point too.
        for (var i = 0; i < _target.Count; i++)
        {
            var cp = _spline.ControlPoints[i];
            cp.Transform.WorldPosition = _target[i];
            // A control point that drives an SPoint moves it too, so the curve follows the control
            // point.
            if (cp.ControlObject is SPoint mole)
                mole.Transform.WorldPosition = _target[i];
        }
        // Re-place the fixtures along the spline.
        _spline.UpdateFixturePatchPositions(_spline.Spline);
        Publish();
    }

    protected override void UnExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        PatchCacheGate.Instance.NoteMoveEdit();
        // Restoring the backup returns every position at once, so undo needs no per-point loop.
        _backup.Restore();
        Publish();
    }

    private void Publish()
    {
        // Curve recompute then repaint through the spline/mesh event paths.
        _spline.Spline?.OnSplinePointsChanged();
        _events.GetEvent<SplineChangedEvent>().Publish(
            new SplineChangedEventArgs(SplineChangeKind.Position, _spline, null));
        _events.GetEvent<LightMeshChangedEvent>().Publish();
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);
    }
}
