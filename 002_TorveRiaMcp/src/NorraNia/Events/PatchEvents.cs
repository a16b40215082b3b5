using System.Collections.Generic;
using Prism.Events;
using TorveRia.Common.Interfaces;
using NorraNia.Patch;
using NorraNia.Splines;

namespace NorraNia.Events
{
    /// <summary>DMX addresses of fixtures changed (ports whose occupancy must be redrawn, and the fixtures).</summary>
    public sealed class AddressChangedEvent : PubSubEvent<AddressChangedEventArgs>
    {
    }

    public sealed class AddressChangedEventArgs
    {
        public AddressChangedEventArgs(IReadOnlyList<IPhysicalPort> ports, IReadOnlyList<IBasePatchElement> elements)
        {
            Ports = ports;
            Elements = elements;
        }

        public IReadOnlyList<IPhysicalPort> Ports { get; }

        public IReadOnlyList<IBasePatchElement> Elements { get; }
    }

    public enum SplineChangeKind
    {
        Position,
        Add,
        Remove,
    }

    /// <summary>A spline's points moved, or points were added or removed.</summary>
    public sealed class SplineChangedEvent : PubSubEvent<SplineChangedEventArgs>
    {
    }

    public sealed class SplineChangedEventArgs
    {
        public SplineChangedEventArgs(SplineChangeKind kind, FixturePatchSpline spline, IReadOnlyList<SPoint> points)
        {
            Kind = kind;
            Spline = spline;
            Points = points;
        }

        public SplineChangeKind Kind { get; }

        public FixturePatchSpline Spline { get; }

        public IReadOnlyList<SPoint> Points { get; }
    }

    /// <summary>The light meshes of the 3D view must be rebuilt (pixels moved).</summary>
    public sealed class LightMeshChangedEvent : PubSubEvent
    {
    }
}
