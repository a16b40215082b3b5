/*
 * Evaluates a gradient at a given time by blending the two surrounding keys. Outside the key range
 * it holds the first or last key's gradient. With no keys it returns the empty gradient.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Linq;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFrameGradientSpline : KeyFrameSplineBase<KeyFrameGradient, GradientKeyValue>
{
    public override GradientKeyValue Evaluate(TimeSpan time)
    {
        // Works on an array copy of the key list, so the search uses one fixed view of the keys.
        var frames = KeyFrames.ToArray();
        int count = frames.Length;
        if (count == 0)
            return GradientKeyValue.Empty;

        if (count == 1 || time <= frames[0].Time)
            return frames[0].Value;
        if (time >= frames[count - 1].Time)
            return frames[count - 1].Value;

        for (int i = 1; i < count; i++)
        {
            // Stops at the first key at or after the time. With keys at 0s and 4s, a time of 1s
            // gives t = 0.25. Two keys at the same time give t = 1, which selects the later key.
            if (frames[i].Time >= time)
            {
                var prev = frames[i - 1];
                var next = frames[i];
                long span = (next.Time - prev.Time).Ticks;
                double t = span <= 0 ? 1.0 : (double)(time - prev.Time).Ticks / span;
                return GradientKeyValue.Lerp(prev.Value, next.Value, t);
            }
        }

        return frames[count - 1].Value;
    }
}
