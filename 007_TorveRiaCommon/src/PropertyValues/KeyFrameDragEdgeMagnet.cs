/*
 * Snaps a dragged key time to the start or end of its clip when the snap hotkey is held and the
 * time falls within the tolerance. Apply returns the original time when there is no snap.
 * TryGetEdge returns null in that case.
 */
using System;

namespace TorveRia.Common.PropertyValues;

public static class KeyFrameDragEdgeMagnet
{
    public static TimeSpan Apply(
        TimeSpan time,
        TimeSpan clipDuration,
        TimeSpan tolerance,
        bool snapHotkeyPressed) =>
        TryGetEdge(time, clipDuration, tolerance, snapHotkeyPressed) ?? time;

    public static TimeSpan? TryGetEdge(
        TimeSpan time,
        TimeSpan clipDuration,
        TimeSpan tolerance,
        bool snapHotkeyPressed)
    {
        if (!snapHotkeyPressed || tolerance <= TimeSpan.Zero)
            return null;

        // Duration() takes the absolute value, so the match works on both sides of an edge. With a
        // 100ms tolerance, 60ms snaps to zero and 9.95s snaps to a 10s clip end. The start is
        // checked first, so it wins when both edges are within reach.
        if (time.Duration() < tolerance)
            return TimeSpan.Zero;

        if ((clipDuration - time).Duration() < tolerance)
            return clipDuration;

        return null;
    }
}
