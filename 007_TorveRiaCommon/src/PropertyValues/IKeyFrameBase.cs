using System;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// One key frame of a spline: a time and the spline that owns it. A spline saves and loads its
/// key frames through <see cref="ISaveLoadArchive"/>.
/// </summary>
public interface IKeyFrameBase : ICloneable, ISaveLoadArchive
{
    TimeSpan Time { get; set; }

    void SetParent(IAnimatableValueBase parent);
}

/// <summary>
/// A key frame holding a value of a known type.
/// </summary>
public interface IKeyFrame<T> : IKeyFrameBase
{
    T Value { get; set; }
}

/// <summary>
/// A key frame with separate in and out interpolation (its InInterpolation/OutInterpolation).
/// </summary>
public interface IKeyFrameSideInterpolation
{
}

/// <summary>
/// A spline whose key frames can be put back into time order.
/// </summary>
public interface IKeyFrameSortable
{
    void SortByTime();
}

/// <summary>
/// A value with limits that tells whether a key frame's value fits them.
/// </summary>
public interface IKeyFrameValueLimits
{
    bool Fits(IKeyFrameBase keyFrame);
}
