using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// A value that changes over time: a key-frame spline or a function. Enumerating it yields its key
/// frames, which also lets a spline be created with a collection expression (<c>spline = []</c>).
/// </summary>
public interface IAnimatableValueBase : IEnumerable
{
    IEnumerable<IKeyFrameBase> KeyFrames { get; }

    void AddKeyFrame(IKeyFrameBase kf);

    bool Accepts(IKeyFrameBase kf);

    void DeleteKeyFrame(IKeyFrameBase kf);

    object Evaluate(TimeSpan time);

    IEnumerator IEnumerable.GetEnumerator()
        => (KeyFrames ?? Enumerable.Empty<IKeyFrameBase>()).GetEnumerator();
}

/// <summary>
/// An animatable value of a known type.
/// </summary>
public interface IAnimatableValue<T> : IAnimatableValueBase
{
    new T Evaluate(TimeSpan time);
}
