/*
 * Evaluates a whole-number animation as steps: each key's value holds until the next key's time.
 * With no keys it gives zero.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Linq;

namespace TorveRia.Common.PropertyValues;
public sealed class KeyFrameIntSpline : KeyFrameSplineBase<KeyFrameInt, int>
{
    public override int Evaluate(TimeSpan time)
    {
        int count = KeyFrames.Count;
        if (count == 0) return 0;
        if (count == 1) return KeyFrames[0].Value;
        if (time <= KeyFrames[0].Time) return KeyFrames[0].Value;
        if (time >= KeyFrames[^1].Time) return KeyFrames[^1].Value;
        // Assumes KeyFrames is in time order. With keys 0s=5 and 3s=9, a time of 2s gives 5.
        var last = KeyFrames.LastOrDefault(k => k.Time <= time);
        return last?.Value ?? KeyFrames[0].Value;
    }
}
