namespace TorveRia.Common.Interfaces
{
    // Types the contracts of this library name without calling any member through them; the
    // engine's classes implement them.

    /// <summary>The beam settings of a fixture.</summary>
    public interface IBeamSettings { }

    /// <summary>The bounding box of a selected object.</summary>
    public interface IBoundingBox { }

    /// <summary>A composition: layers of effects played over time.</summary>
    public interface IComposition { }

    /// <summary>A group of fixtures.</summary>
    public interface IGroupFixture { }

    /// <summary>One member of a fixture group.</summary>
    public interface IGroupFixtureItem { }

    /// <summary>A light mesh of the 3D scene.</summary>
    public interface ILightMesh { }

    /// <summary>The data of a physical output port.</summary>
    public interface IPortData { }

    /// <summary>The data of a physical output port that drives fixtures.</summary>
    public interface IPortDataWithFixtures { }

    /// <summary>The arguments of one render call.</summary>
    public interface IRenderArgs { }

    /// <summary>A source shown on an output screen.</summary>
    public interface IScreenSource { }

    /// <summary>The time window of a media item.</summary>
    public interface ITimeWindowData { }

    /// <summary>A transform of a scene object.</summary>
    public interface ITransform { }

    /// <summary>An effect item of the timeline (the parent a property value belongs to).</summary>
    public interface ITimelineEffectItem { }

    /// <summary>A row of a timeline layer that can be selected.</summary>
    public interface ITimelineLayerSubRow : ISelectable { }
}
