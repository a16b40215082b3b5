using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using OpenTK.Mathematics;
using Prism.Mvvm;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using NorraNia.Fixtures;

namespace NorraNia.Patch
{
    /// <summary>Bounds of a patch element in the mapping field (min and max corner).</summary>
    public sealed class PatchBoundingBox : IBoundingBox
    {
        public Vector3d Min { get; set; }

        public Vector3d Max { get; set; }
    }

    /// <summary>Something placed on the mapping field and patched to an output port.</summary>
    public abstract partial class BasePatchElement : BindableBase, IBasePatchElement
    {
        private string _header = string.Empty;
        private IPhysicalPort _port;

        public Guid ElementGuid { get; set; } = Guid.NewGuid();

        public string Header
        {
            get => _header;
            set => SetProperty(ref _header, value ?? string.Empty);
        }

        public Transform Transform { get; protected set; } = new Transform();

        ITransform ITransformer.Transform => Transform;

        public bool Selected { get; set; }

        public bool Freeze { get; set; }

        public bool Enable { get; set; } = true;

        public bool Renderable { get; set; } = true;

        /// <summary>The output port; setting it does not add the element to the port's list (the patch commands do both).</summary>
        public IPhysicalPort Port
        {
            get => _port;
            set => SetProperty(ref _port, value);
        }

        public virtual Vector3d Size
        {
            get
            {
                GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);
                return new Vector3d(maxX - minX, maxY - minY, 0);
            }
        }

        public IBoundingBox BoundingBox
        {
            get
            {
                GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);
                return new PatchBoundingBox { Min = new Vector3d(minX, minY, 0), Max = new Vector3d(maxX, maxY, 0) };
            }
        }

        /// <summary>The element's extent on the mapping field in world coordinates.</summary>
        public abstract void GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);

        public abstract object Clone();

        public void RaiseAll() => RaisePropertyChanged(string.Empty);
    }

    /// <summary>
    /// A patched fixture: its type, and where its DMX footprint starts (StartUniverse, StartAddress
    /// 1..512). The footprint runs on over universe ends.
    /// </summary>
    public abstract partial class BaseFixturePatchElement : BasePatchElement, IBaseFixturePatchElement
    {
        private int _startUniverse = 1;
        private int _startAddress = 1;
        private readonly Dictionary<(string, int), WhiteChannelMode> _whiteModes = new();

        public Fixture Fixture { get; protected set; }

        IFixture IBaseFixturePatchElement.Fixture => Fixture;

        /// <summary>Set when the user picked the type by hand (auto-patching does not replace it).</summary>
        public bool PinnedFixture { get; set; }

        public BeamSettings BeamSettings { get; set; } = new BeamSettings();

        IBeamSettings IBaseFixturePatchElement.BeamSettings => BeamSettings;

        public double PointSize { get; set; } = 1;

        public int StartUniverse
        {
            get => _startUniverse;
            set => SetProperty(ref _startUniverse, value);
        }

        public int StartAddress
        {
            get => _startAddress;
            set => SetProperty(ref _startAddress, value);
        }

        /// <summary>DMX channels the element takes.</summary>
        public abstract int Footprint { get; }

        public virtual AddressUniverse LastAddress => new AddressUniverse(StartAddress, StartUniverse) + Math.Max(0, Footprint - 1);

        public string AddressInfo => Port == null ? "-" : $"U{StartUniverse}.{StartAddress}";

        IEnumerable<IBaseFixturePatchElement> IBaseFixturePatchElement.FixturePatches => ChildPatches;

        /// <summary>The pixels of a spline; empty for a single fixture.</summary>
        protected virtual IEnumerable<IBaseFixturePatchElement> ChildPatches => Enumerable.Empty<IBaseFixturePatchElement>();

        /// <summary>Gives the element a fixture type; pinManual marks it as picked by hand.</summary>
        public virtual void SetFixture(Fixture fixture, bool pinManual = false)
        {
            Fixture = fixture;
            PinnedFixture = pinManual;
            if (fixture?.BeamSettings != null) BeamSettings = fixture.BeamSettings.Clone();
            RaisePropertyChanged(nameof(Fixture));
        }

        public abstract IEnumerable<IPatchPoint> CreatePatchPointsList();

        public void SetWhiteChannelMode(string channelName, WhiteChannelMode mode, int index = 0) => _whiteModes[(channelName, index)] = mode;

        public WhiteChannelMode GetWhiteChannelMode(string channelName, int index = 0) =>
            _whiteModes.TryGetValue((channelName, index), out WhiteChannelMode mode) ? mode : WhiteChannelMode.Direct;
    }

    public sealed class PatchPoint : IPatchPoint
    {
        public Vector3d Position { get; set; }

        public float Size { get; set; } = 1;
    }

    /// <summary>A single fixture on the mapping field: one pixel grid of its type at its position.</summary>
    public partial class FixturePatch : BaseFixturePatchElement
    {
        public override int Footprint => Fixture?.ChannelCount ?? 3;

        public override void GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY)
        {
            Vector3d p = Transform.WorldPosition;
            double w = Math.Max(1, Fixture?.x ?? 1), h = Math.Max(1, Fixture?.y ?? 1);
            minX = p.X;
            minY = p.Y;
            maxX = p.X + w;
            maxY = p.Y + h;
        }

        public override IEnumerable<IPatchPoint> CreatePatchPointsList()
        {
            yield return new PatchPoint { Position = Transform.WorldPosition, Size = (float)PointSize };
        }

        public override object Clone()
        {
            FixturePatch copy = new FixturePatch
            {
                Header = Header,
                StartUniverse = StartUniverse,
                StartAddress = StartAddress,
                BeamSettings = BeamSettings.Clone(),
                PointSize = PointSize,
            };
            copy.Fixture = Fixture;
            copy.PinnedFixture = PinnedFixture;
            copy.Transform.Position = Transform.Position;
            return copy;
        }
    }

    public enum DistributionType
    {
        /// <summary>A set number of pixels spread evenly along the spline.</summary>
        Uniform = 0,

        /// <summary>The older name of <see cref="Uniform"/>: the pixel count is the spline's own.</summary>
        Pixels = Uniform,

        /// <summary>One pixel on each control point.</summary>
        FixedPixels = 1,
    }
}
