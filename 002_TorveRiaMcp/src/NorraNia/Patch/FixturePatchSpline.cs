/*
 * Lays a row of FixturePatch pixels along a spline and keeps their positions and DMX addresses in
 * step with it. Changing DistributionType or CountFixtures calls InitializeFixtures. That method
 * trims or appends pixels and then calls UpdateFixturePatchPositions, which places the pixels and
 * calls UpdateAddresses. The element's own PropertyChanged handler also reruns UpdateAddresses
 * when StartAddress, StartUniverse or Port change. World bounds are cached in _bounds and cleared
 * by InvalidateWorldBoundsCache whenever points or pixels are repositioned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces;
using NorraNia.Fixtures;
using NorraNia.Splines;

namespace NorraNia.Patch
{
    /// <summary>
    /// A pixel line: a spline on the mapping field with fixtures (pixels) of one type along it. In
    /// the Uniform distribution CountFixtures pixels are spread evenly over the length; in
    /// FixedPixels there is one pixel on each control point. The pixels' DMX addresses follow one
    /// another from the spline's start address.
    /// </summary>
    public partial class FixturePatchSpline : BaseFixturePatchElement
    {
        private int _countFixtures;
        private DistributionType _distributionType = DistributionType.Uniform;
        /// <summary>
        /// Cached bounds as (minX, minY, maxX, maxY); null means they are recomputed on the next
        /// GetWorldBoundsXY.
        /// </summary>
        private (double, double, double, double)? _bounds;

        public FixturePatchSpline(Vector3d[] points, bool createFixtures = true, int numFixtures = 0)
        {
            // Subscribing first means that address values set later, including in an object
            // initializer after construction, renumber the pixels.
            PropertyChanged += OnOwnPropertyChanged;
            Spline = new Spline(points);
            // The count is numFixtures when positive, otherwise the point count, and at least 1.
            // For example, 4 points with numFixtures 0 give 4.
            _countFixtures = Math.Max(1, numFixtures > 0 ? numFixtures : points.Length);
            UpdateControlPoints(Spline);
            // Passing false leaves FixturePatches empty; Clone and ReadElement do this, then call
            // InitializeFixtures once everything else is set.
            if (createFixtures) InitializeFixtures();
        }

        public Spline Spline { get; private set; }

        public List<ControlPoint> ControlPoints { get; } = new List<ControlPoint>();

        public List<FixturePatch> FixturePatches { get; } = new List<FixturePatch>();

        protected override IEnumerable<IBaseFixturePatchElement> ChildPatches => FixturePatches;

        public bool SnapToPixels { get; set; }

        public DistributionType DistributionType
        {
            get => _distributionType;
            set
            {
                // A change rebuilds the pixels because the two distributions count pixels
                // differently.
                if (_distributionType == value) return;
                _distributionType = value;
                InitializeFixtures();
            }
        }

        /// <summary>Number of pixels; in FixedPixels it is the number of control points.</summary>
        public int CountFixtures
        {
            // In FixedPixels the count follows the spline's point count, while _countFixtures
            // keeps the Uniform count for switching back.
            get => DistributionType == DistributionType.FixedPixels ? Spline.SplinePointsList.Count : _countFixtures;
            set
            {
                // Values below 1 are ignored. The comparison is against _countFixtures, not the
                // getter, so setting the count in FixedPixels still updates the stored Uniform
                // count.
                if (value < 1 || value == _countFixtures) return;
                _countFixtures = value;
                InitializeFixtures();
            }
        }

        /// <summary>
        /// Uses the last pixel's end address, because pixels may jump to a new universe; with no
        /// pixels it falls back to the base calculation.
        /// </summary>
        public override TorveRia.Common.AddressUniverse LastAddress => FixturePatches.Count > 0 ? FixturePatches[^1].LastAddress : base.LastAddress;

        /// <summary>
        /// Example: 10 pixels of a 3-channel type take 30 channels; without a type each pixel
        /// counts as 3 channels.
        /// </summary>
        public override int Footprint => FixturePatches.Count * (Fixture?.ChannelCount ?? 3);

        public override void SetFixture(Fixture fixture, bool pinManual = false)
        {
            base.SetFixture(fixture, pinManual);
            // Each pixel gets the same type and pin flag as the spline.
            foreach (FixturePatch p in FixturePatches) p.SetFixture(fixture, pinManual);
        }

        /// <summary>Creates the pixels for the current count and places them along the spline.</summary>
        public void InitializeFixtures()
        {
            int count = CountFixtures;
            while (FixturePatches.Count > count) FixturePatches.RemoveAt(FixturePatches.Count - 1);
            // Pixels are removed from the end first, so the earlier ones keep their headers.
            while (FixturePatches.Count < count)
            {
                // New pixels are named by position, for example the spline's header followed by "
                // 3".
                FixturePatch pixel = new FixturePatch { Header = $"{Header} {FixturePatches.Count + 1}" };
                if (Fixture != null) pixel.SetFixture(Fixture, PinnedFixture);
                FixturePatches.Add(pixel);
            }
            // Runs even when the count is unchanged, so every call re-places and renumbers all the
            // pixels.
            UpdateFixturePatchPositions(Spline);
        }

        /// <summary>Rebuilds the control-point handles from the spline's points.</summary>
        public void UpdateControlPoints(Spline spline)
        {
            ControlPoints.Clear();
            foreach (SPoint p in spline.SplinePointsList) ControlPoints.Add(new ControlPoint(p));
            InvalidateWorldBoundsCache();
        }

        /// <summary>Places the pixels along the spline (in its direction) and numbers their addresses.</summary>
        public void UpdateFixturePatchPositions(Spline spline)
        {
            int n = FixturePatches.Count;
            Vector3d[] points = spline.WorldPoints();
            for (int i = 0; i < n; i++)
            {
                // With Reverse set, pixel i takes slot n-1-i, so pixel 0 (the first address) sits
                // at the far end of the line.
                int k = spline.Reverse ? n - 1 - i : i;
                Vector3d pos;
                // FixedPixels puts the pixel on point k. Any pixel without a matching point falls
                // back to the even spacing below: t = k/(n-1), so 5 pixels get t = 0, .25, .5,
                // .75, 1, and a single pixel gets t = 0.
                if (DistributionType == DistributionType.FixedPixels && k < points.Length)
                    pos = points[k];
                else
                    pos = spline.PointAt(n == 1 ? 0 : (double)k / (n - 1));
                // Snapping rounds only X and Y to whole units; Z is kept.
                if (SnapToPixels) pos = new Vector3d(Math.Round(pos.X), Math.Round(pos.Y), pos.Z);
                FixturePatches[i].Transform.WorldPosition = pos;
            }
            // Addresses follow the order of FixturePatches, not the position along the line.
            UpdateAddresses();
            InvalidateWorldBoundsCache();
        }

        /// <summary>Points, control points and pixels all follow the spline again.</summary>
        public void UpdateAll(Spline spline)
        {
            UpdateControlPoints(spline);
            InitializeFixtures();
        }

        public void InvalidateWorldBoundsCache() => _bounds = null;

        private void UpdateAddresses()
        {
            TorveRia.Common.AddressUniverse next = new TorveRia.Common.AddressUniverse(StartAddress, StartUniverse);
            int channels = Fixture?.ChannelCount ?? 3;
            foreach (FixturePatch pixel in FixturePatches)
            {
                // Worked example, 3 channels starting at U1.505: the first pixel gets 505 and the
                // next 508; the next start would be 511, and 511+2 exceeds 512, so the following
                // pixel starts at U2.1.
                pixel.StartUniverse = next.Universe;
                pixel.StartAddress = next.Address;
                // Pixels share the spline's port; this setter does not add them to the port's
                // FixturesList.
                pixel.Port = Port;
                next += channels;
                // A pixel does not straddle two universes.
                if (channels <= 512 && next.Address + channels - 1 > 512) next = new TorveRia.Common.AddressUniverse(1, next.Universe + 1);
            }
        }

        private void OnOwnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only these three properties change addresses; all other property changes are ignored
            // here.
            if (args.PropertyName is nameof(StartAddress) or nameof(StartUniverse) or nameof(Port)) UpdateAddresses();
        }

        public override void GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY)
        {
            // Bounds are computed lazily, once per invalidation.
            _bounds ??= ComputeBounds();
            (minX, minY, maxX, maxY) = _bounds.Value;
        }

        /// <summary>The pixels' cells, or the points' box while the spline has no pixels.</summary>
        private (double, double, double, double) ComputeBounds()
        {
            if (FixturePatches.Count == 0)
            {
                Vector3d[] pts = Spline.WorldPoints();
                // A spline with no points reports a zero box.
                if (pts.Length == 0) return (0, 0, 0, 0);
                return (pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
            }
            // Starting from the extremes lets the first pixel set all four values.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (FixturePatch pixel in FixturePatches)
            {
                // Each pixel contributes its own cell, which FixturePatch makes at least 1 by 1.
                pixel.GetWorldBoundsXY(out double x0, out double y0, out double x1, out double y1);
                minX = Math.Min(minX, x0);
                minY = Math.Min(minY, y0);
                maxX = Math.Max(maxX, x1);
                maxY = Math.Max(maxY, y1);
            }
            return (minX, minY, maxX, maxY);
        }

        /// <summary>
        /// One point per pixel, in FixturePatches order.
        /// </summary>
        public override IEnumerable<IPatchPoint> CreatePatchPointsList() => FixturePatches.SelectMany(p => p.CreatePatchPointsList());

        public override object Clone()
        {
            // The copy starts from the same world points and the stored Uniform count, with no
            // pixels yet.
            FixturePatchSpline copy = new FixturePatchSpline(Spline.WorldPoints(), false, _countFixtures)
            {
                Header = Header,
                SnapToPixels = SnapToPixels,
                StartUniverse = StartUniverse,
                StartAddress = StartAddress,
            };
            // Writing the field directly skips the setter's rebuild, which would otherwise run
            // before the fixture is assigned.
            copy._distributionType = _distributionType;
            // Reverse is copied before the pixels are placed, so the address order matches the
            // source.
            copy.Spline.Reverse = Spline.Reverse;
            if (Fixture != null) copy.SetFixture(Fixture, PinnedFixture);
            // A single rebuild places the pixels and numbers them from the copied start address;
            // the handler's earlier renumbering ran over an empty list.
            copy.InitializeFixtures();
            return copy;
        }
    }
}
