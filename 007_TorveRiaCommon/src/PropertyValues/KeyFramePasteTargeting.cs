/*
 * Works out where copied keys should be pasted. It walks the composition element tree to gather
 * every property and picks the selected one as the target. It then turns the cursor time into a
 * time within that property's clip and builds a paste plan for it. The out parameter is set only
 * when a plan is returned, and every failure returns null.
 */
using TorveRia.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorveRia.Common.PropertyValues;

public static class KeyFramePasteTargeting
{
    public static KeyFramePastePlan Plan(
        IEnumerable<ICompositionElement>? roots,
        IReadOnlyList<IKeyFrameBase>? keyFrames,
        TimeSpan cursorTime,
        Func<IPropertyValueBase, TimeSpan> clipStart,
        out IPropertyValueBase? property)
    {
        property = null;
        if (keyFrames == null || keyFrames.Count == 0)
            return null;

        IPropertyValueBase chosen = KeyFramePasteTargetRule.Choose(CollectProperties(roots));
        if (chosen == null)
            return null;

        // With a cursor at 12s and a clip starting at 10s, the keys paste from 2s in clip time.
        // With no clipStart callback, the cursor time is used as is.
        TimeSpan start = clipStart == null ? TimeSpan.Zero : clipStart(chosen);
        TimeSpan baseTime = cursorTime - start;
        KeyFramePastePlan plan = KeyFramePastePlan.BuildFor(chosen, keyFrames, baseTime);
        if (plan == null)
            return null;

        // property stays null on every failed path, so callers can trust it only together with a
        // non-null plan.
        property = chosen;
        return plan;
    }

    public static List<IPropertyValueBase> CollectProperties(
        IEnumerable<ICompositionElement>? roots)
    {
        var result = new List<IPropertyValueBase>();
        if (roots == null)
            return result;

        foreach (ICompositionElement root in roots)
            Collect(root, result);
        return result;
    }

    private static void Collect(
        ICompositionElement? element,
        List<IPropertyValueBase> result)
    {
        if (element == null)
            return;

        // An element that is itself a property is collected, and its children are still searched.
        // Properties are listed parent first, in tree order.
        if (element is IPropertyValueBase property)
            result.Add(property);

        CompositionElementCollection children = element.Children;
        if (children == null)
            return;

        // The children are copied under their lock and walked after it is released, so recursion
        // into deeper levels never holds a parent's lock.
        List<ICompositionElement> snapshot;
        lock (children.Lock)
            snapshot = children.ToList();

        foreach (ICompositionElement child in snapshot)
            Collect(child, result);
    }
}
