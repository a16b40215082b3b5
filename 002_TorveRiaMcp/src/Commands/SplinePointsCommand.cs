using TorveRia.Common;
using TorveRia.Mcp.Permissions;
using NorraNia.Events;
using NorraNia.Patch;
using NorraNia.Splines;
using OpenTK.Mathematics;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Mcp.Commands;

/// <summary>
/// Undoable replacement of a spline's control-point LIST: the ordered points
/// may be moved, added or removed, as one undo.
/// <see cref="SplineGeometryCommand"/> only moves the existing points (same
/// count, same identity). This command replaces the points themselves.
///
/// Every target position becomes a new point parented to the spline. Undo puts
/// the previous point objects back. Both directions swap the list in one step,
/// then recompute the curve, update the spline's mapping, invalidate its
/// cached bounds and publish the spline and light-mesh change events.
/// </summary>
public sealed class SplinePointsCommand : GlobalUndoRelayCommand
{
    private readonly FixturePatchSpline _spline;
    private readonly List<SPoint> _before;
    private readonly List<SPoint> _after;
    private readonly IEventAggregator _events;
    private bool _disposed;

    public override string CommandName { get; set; } = "mcp: replace spline points";

    /// <param name="target">
    /// The new control points, in order, as world-space positions. A new
    /// point is created for each of them.
    /// </param>
    public SplinePointsCommand(
        FixturePatchSpline spline,
        IReadOnlyList<Vector3d> target,
        IEventAggregator events)
    {
        _spline = spline ?? throw new ArgumentNullException(nameof(spline));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        if (target is null)
            throw new ArgumentNullException(nameof(target));

        var splinePoints = spline.Spline
            ?? throw new McpToolException("The spline has no curve to edit.");
        // A copy is taken so the saved list is not affected when the live list is replaced later.
        _before = splinePoints.SplinePointsList.ToList();
        // The new points are built once here, so redo after undo puts back the same objects, not
        // new ones.
        _after = new List<SPoint>(target.Count);
        foreach (var position in target)
        {
            var point = new SPoint(splinePoints);
            // The parent is set before the world position, so the position is stored relative to
            // the spline's transform.
            point.Transform.SetParent(splinePoints.Transform);
            point.Transform.WorldPosition = position;
            _after.Add(point);
        }
    }

    public int BeforeCount => _before.Count;
    public int AfterCount => _after.Count;

    public override bool CanExecute(object? parameter)
    {
        return !_disposed;
    }

    protected override void ExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        // Equal counts report Remove, because only a strictly larger list counts as Add.
        Apply(_after, _after.Count > _before.Count
            ? SplineChangeKind.Add
            : SplineChangeKind.Remove);
    }

    protected override void UnExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        Apply(_before, _before.Count > _after.Count
            ? SplineChangeKind.Add
            : SplineChangeKind.Remove);
    }

    private void Apply(List<SPoint> points, SplineChangeKind kind)
    {
        var splinePoints = _spline.Spline;
        // A spline that lost its curve after construction is left untouched, and no events are
        // published.
        if (splinePoints is null)
            return;

        lock (splinePoints.LockObject)
        {
            // One replacement under the lock, so readers never see a half-updated list.
            splinePoints.SplinePointsList.ReplaceRange(points);
        }

        // Curve recompute, mapping and bounds refresh, then repaint.
        splinePoints.OnSplinePointsChanged();
        // The mapping and cached bounds are refreshed after the recompute, so they are built from
        // the new curve.
        _spline.UpdateAll(splinePoints);
        _spline.InvalidateWorldBoundsCache();
        _events.GetEvent<SplineChangedEvent>().Publish(
            new SplineChangedEventArgs(kind, _spline, points));
        _events.GetEvent<LightMeshChangedEvent>().Publish();
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);
    }
}
