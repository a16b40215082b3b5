namespace TorveRia.Mcp.Commands
{
    using System;
    using System.Collections.Generic;
    using TorveRia.Common;
        using NorraNia;
    using NorraNia.Patch;

    /// <summary>
    /// Undo-able bundle of spline property updates (distribution type, pixel count, snap-to-pixels,
    /// reverse) made through the MCP <c>patch_set_spline</c> tool. Use <see cref="Add"/> to queue a
    /// spline edit; the command captures the current state at Add-time and the desired state to
    /// apply on Execute / revert on UnExecute.
    /// <para>
    /// Each spline edit mutates state in-place on the spline. After the batch applies,
    /// dependent fixtures are refreshed.
    /// </para>
    /// </summary>
    public sealed class SplineSettingsCommand : GlobalUndoRelayCommand
    {
        /// <summary>
        /// Entries are applied in queue order on Execute and UnExecute, and the list is cleared on
        /// dispose.
        /// </summary>
        readonly List<Entry> _entries = new List<Entry>();

        private bool _disposed;

        /// <summary>Human-readable name shown in the global undo stack.</summary>
        public override string CommandName { get; set; } = "mcp: spline settings";

        /// <summary>
        /// Queue a spline update for inclusion in the batch. The caller passes the spline + its
        /// view-model + the desired state. State snapshots are captured now (Before), the desired
        /// state (After) is applied at Execute time.
        /// </summary>
        /// <returns>True if a real change was queued; false if values already match.</returns>
        public bool Add(FixturePatchSpline spline, TorveRiaWPFControls.ViewModel.IBasePatchElementViewModel vm, State after)
        {
            if (spline == null) throw new ArgumentNullException(nameof(spline));
            var before = State.Of(spline);
            // Queuing a no-op is skipped, so a batch whose every requested state matches is left
            // empty and cannot execute.
            if (Same(before, after))
                return false;
            _entries.Add(new Entry(spline, vm, before, after));
            return true;
        }

        /// <summary>Number of splines queued in this batch.</summary>
        public int Count => _entries.Count;

        /// <summary>
        /// A disposed or empty batch never executes, which keeps a cleared command from reapplying
        /// nothing into the undo stack.
        /// </summary>
        public override bool CanExecute(object parameter) =>
            !_disposed && _entries.Count > 0;

        public override bool HasEffect => _entries.Count > 0;

        protected override void ExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            foreach (var e in _entries)
                Apply(e.Spline, e.After);
            Refresh();
        }

        protected override void UnExecuteOverride(object parameter)
        {
            ThrowIfDisposed();
            foreach (var e in _entries)
                Apply(e.Spline, e.Before);
            Refresh();
        }

        /// <summary>
        /// PixelCount only counts when distribution is Pixels; in other modes a differing count is
        /// treated as no change.
        /// </summary>
        private static bool Same(State a, State b) =>
            a.Distribution == b.Distribution &&
            a.SnapToPixels == b.SnapToPixels &&
            a.Reversed == b.Reversed &&
            (a.Distribution != DistributionType.Pixels || a.PixelCount == b.PixelCount);

        private static void Apply(FixturePatchSpline spline, State state)
        {
            // Distribution must be set first so the CountFixtures write under Pixels mode
            // is applied correctly.
            if (spline.DistributionType != state.Distribution)
                spline.DistributionType = state.Distribution;

            // The count is written only under Pixels mode, so undoing back to another mode leaves
            // CountFixtures as it was.
            if (state.Distribution == DistributionType.Pixels && spline.CountFixtures != state.PixelCount)
                spline.CountFixtures = state.PixelCount;

            if (spline.SnapToPixels != state.SnapToPixels)
                spline.SnapToPixels = state.SnapToPixels;

            // A spline with no underlying curve skips the reverse step; State.Of records such a
            // spline as not reversed.
            if (spline.Spline is not null && spline.Spline.Reverse != state.Reversed)
            {
                spline.Spline.Reverse = state.Reversed;
                // Flipping Reverse alone leaves the spline's derived data stale, so UpdateAll
                // recomputes it from the curve.
                spline.UpdateAll(spline.Spline);
            }
        }

        /// <summary>
        /// Refresh the bitmap and out-of-range state of each port that had a spline change, then
        /// push LSEngine.UpdatePatchAndScene.
        /// </summary>
        private void Refresh()
        {
            // Several splines can share one port; the set refreshes each port once per batch.
            var seen = new HashSet<TorveRiaWPFControls.ViewModel.ArtNet.IPortViewModel>();
            foreach (var e in _entries)
            {
                // An entry queued without a view-model still has its state applied but triggers no
                // port refresh.
                var port = e.Vm?.PortViewModel;
                if (port is not null) seen.Add(port);
            }
            foreach (var port in seen)
            {
                port.UpdateBitmap();
                port.DeviceViewModel?.UpdateIsOutOfRange();
            }
            // The engine-wide update runs once after all ports, even if no port was found.
            LSEngine.Instance?.UpdatePatchAndScene();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _entries.Clear();
            }
            // Set outside the disposing check so finalizer-path disposal also blocks further
            // Execute and UnExecute.
            _disposed = true;
            base.Dispose(disposing);
        }

        private sealed record Entry(FixturePatchSpline Spline, TorveRiaWPFControls.ViewModel.IBasePatchElementViewModel Vm, State Before, State After);

        /// <summary>
        /// Captured spline-mutable state.
        /// </summary>
        public readonly record struct State(
            DistributionType Distribution,
            int PixelCount,
            bool SnapToPixels,
            bool Reversed)
        {
            /// <summary>
            /// Reads the same four fields Apply writes, so Before can restore exactly what Apply
            /// changes.
            /// </summary>
            public static State Of(FixturePatchSpline spline) =>
                new(spline.DistributionType, spline.CountFixtures, spline.SnapToPixels,
                    spline.Spline?.Reverse ?? false);
        }
    }
}
