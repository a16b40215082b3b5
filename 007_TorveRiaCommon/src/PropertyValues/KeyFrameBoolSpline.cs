/*
 * Finds a true/false value at a given time by holding each key's value until the next key, with no
 * blending. Before the first key it gives the first value, and after the last key it gives the
 * last. With no keys it gives false.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Linq;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFrameBoolSpline : KeyFrameSplineBase<KeyFrameBool, bool>
{
    public override bool Evaluate(TimeSpan time)
    {
        int count = KeyFrames.Count;
        if (count == 0) return false;
        if (count == 1) return KeyFrames[0].Value;

        if (time <= KeyFrames[0].Time) return KeyFrames[0].Value;
        if (time >= KeyFrames[^1].Time) return KeyFrames[^1].Value;

        // Assumes KeyFrames is in time order. With keys 0s=false and 2s=true, a time of 1s gives
        // false.
        var lastValid = KeyFrames.LastOrDefault(kf => kf.Time <= time);
        return lastValid?.Value ?? KeyFrames[0].Value;
    }
}
