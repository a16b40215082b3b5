/*
 * Prepares a paste of copied keys onto an animated value. The first copied key lands at a base
 * time, and the relative spacing between keys is kept. It also records which existing keys share a
 * time with a pasted key. Apply swaps those existing keys for the pasted ones, and Revert undoes
 * that, so the plan can serve as a reversible edit. Building returns null instead of a plan when
 * the target or any key is unusable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common.PropertyValues;

public sealed class KeyFramePastePlan
{
    private readonly List<IKeyFrameBase> _keyFrames;
    private readonly List<IKeyFrameBase> _replaced;

    private KeyFramePastePlan(
        IAnimatableValueBase spline,
        List<IKeyFrameBase> keyFrames,
        List<IKeyFrameBase> replaced)
    {
        Spline = spline;
        _keyFrames = keyFrames;
        _replaced = replaced;
    }

    public IAnimatableValueBase Spline { get; }

    public IReadOnlyList<IKeyFrameBase> KeyFrames => _keyFrames;

    public IReadOnlyList<IKeyFrameBase> Replaced => _replaced;

    public static KeyFramePastePlan BuildFor(
        IPropertyValueBase? property,
        IReadOnlyList<IKeyFrameBase> keyFrames,
        TimeSpan baseTime)
    {
        // A property that forbids keys, or a key outside the property's value range, rejects the
        // whole paste.
        if (property == null || !property.AllowKeyFrames)
            return null;
        if (!KeyFramePasteRange.FitsAll(property, keyFrames))
            return null;

        return Build(property.SplineBase, keyFrames, baseTime);
    }

    public static KeyFramePastePlan Build(
        IAnimatableValueBase spline,
        IReadOnlyList<IKeyFrameBase> keyFrames,
        TimeSpan baseTime)
    {
        if (spline == null || keyFrames == null || keyFrames.Count == 0)
            return null;

        // The whole batch is checked before any key is changed. A rejected build therefore leaves
        // the caller's keys untouched.
        foreach (IKeyFrameBase kf in keyFrames)
        {
            if (kf == null || !spline.Accepts(kf))
                return null;
        }

        // With copied keys at 2s and 5s and a base time of 10s, delta is 8s, so the keys move to
        // 10s and 13s.
        TimeSpan first = keyFrames.Min(kf => kf.Time);
        TimeSpan delta = baseTime - first;

        var prepared = new List<IKeyFrameBase>(keyFrames.Count);
        foreach (IKeyFrameBase kf in keyFrames)
        {
            // The incoming key objects are moved and reparented in place. They are not copied, so
            // the caller's list now holds keys that belong to this spline.
            kf.Time += delta;
            kf.SetParent(spline);
            prepared.Add(kf);
        }

        // Only existing keys at exactly the same TimeSpan as a pasted key are replaced. Keys at
        // other times stay.
        var times = new HashSet<TimeSpan>(prepared.Select(kf => kf.Time));
        List<IKeyFrameBase> replaced = spline.KeyFrames?
            .Where(kf => times.Contains(kf.Time))
            .ToList() ?? new List<IKeyFrameBase>();

        return new KeyFramePastePlan(spline, prepared, replaced);
    }

    public void Apply()
    {
        // Deleting the replaced keys first keeps the spline from holding two keys at one time once
        // the pasted ones are added.
        foreach (IKeyFrameBase kf in _replaced)
            Spline.DeleteKeyFrame(kf);
        foreach (IKeyFrameBase kf in _keyFrames)
            Spline.AddKeyFrame(kf);

        KeyFrameOrder.Restore(Spline);
    }

    public void Revert()
    {
        // Revert takes the pasted keys out before it restores the replaced ones, in the reverse of
        // Apply's order.
        foreach (IKeyFrameBase kf in _keyFrames)
            Spline.DeleteKeyFrame(kf);
        foreach (IKeyFrameBase kf in _replaced)
            Spline.AddKeyFrame(kf);

        KeyFrameOrder.Restore(Spline);
    }
}
