using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Base for cubic splines over <typeparamref name="TFrame"/> keyframes.
/// </summary>
public abstract class KeyFrameSplineBase<TFrame, T> : IAnimatableValue<T>, IAnimatableValueBase, IKeyFrameSortable, ICloneable, ISaveLoadArchive
    where TFrame : class, IKeyFrame<T>
{
    public abstract T Evaluate(TimeSpan time);

    public FastObservableCollection<TFrame> KeyFrames { get; }
    IEnumerable<IKeyFrameBase> IAnimatableValueBase.KeyFrames => KeyFrames;

    /// <summary>
    /// Method <c>DeleteKeyFrame</c> removes a keyframe from <see cref="KeyFrames"/>.
    /// </summary>
    public void DeleteKeyFrame(TFrame kf)
    {
        // Null is ignored. A keyframe that is not in the collection leaves it unchanged.
        if (kf == null) return;
        KeyFrames.Remove(kf);
    }

    /// <summary>
    /// Method <c>Add</c> appends a keyframe, then re‑sorts <see cref="KeyFrames"/>.
    /// </summary>
    public void Add(TFrame kf)
    {
        if (kf == null) return;
        KeyFrames.Add(kf);
        // Every Add re-sorts, so bulk inserts cost one sort per keyframe.
        SortByTime();
    }
    void IAnimatableValueBase.AddKeyFrame(IKeyFrameBase kf)
    {
        // Keyframes of another type are dropped without an error; callers can check Accepts first.
        if (kf is TFrame f) Add(f);
    }

    bool IAnimatableValueBase.Accepts(IKeyFrameBase kf)
        => kf is TFrame;

    void IAnimatableValueBase.DeleteKeyFrame(IKeyFrameBase kf)
    {
        if (kf is TFrame f) DeleteKeyFrame(f);
    }

    object IAnimatableValueBase.Evaluate(TimeSpan t) => Evaluate(t);

    protected KeyFrameSplineBase()
    {
        KeyFrames = new FastObservableCollection<TFrame>();
    }

    /// <summary>
    /// Method <c>GetLeftKey</c> returns the last keyframe strictly before <c>time</c>.
    /// </summary>
    public IKeyFrameBase GetLeftKey(TimeSpan time)
        => KeyFrames.LastOrDefault(k => k.Time < time);

    /// <summary>
    /// Method <c>GetRightKey</c> returns the first keyframe strictly after <c>time</c>.
    /// </summary>
    public IKeyFrameBase GetRightKey(TimeSpan time)
        => KeyFrames.FirstOrDefault(k => k.Time > time);

    /// <summary>
    /// Method <c>SortByTime</c> reorders <see cref="KeyFrames"/> by ascending keyframe time.
    /// </summary>
    public void SortByTime()
    {
        // OrderBy is a stable sort, so keyframes at equal times keep their relative order.
        List<TFrame> sorted = KeyFrames.OrderBy(k => k.Time).ToList();
        // Clear and re-add raise collection-change events for every keyframe, not one move event.
        KeyFrames.Clear();
        foreach (TFrame kf in sorted)
        {
            KeyFrames.Add(kf);
        }
    }

    /// <summary>
    /// Serializes this spline to XML under the specified node.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Target XML node.</param>
    /// <param name="options">Save options.</param>
    public virtual void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
    {
        // remove any previous children
        node.RemoveAll();
        foreach (var kf in KeyFrames)
        {
            XmlElement elem = doc.CreateElement("keyframe");
            (kf as ISaveLoadArchive)?.SaveToXml(doc, elem, options);
            node.AppendChild(elem);
        }
    }

    /// <summary>
    /// Deserializes this spline from XML under the specified node.
    /// </summary>
    /// <param name="doc">Owning XML document.</param>
    /// <param name="node">Source XML node.</param>
    public virtual void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        // clear existing keyframes
        KeyFrames.Clear();

        // iterate child nodes for keyframes
        var frameNodes = node.SelectNodes("keyframe");
        foreach (XmlNode fn in frameNodes)
        {
            // Create new keyframe instance of TFrame
            var kf = (TFrame)Activator.CreateInstance(typeof(TFrame), this);
            // If keyframe supports XML serialization
            (kf as ISaveLoadArchive)?.LoadFromXml(doc, fn);
            KeyFrames.Add(kf);
        }

        // ensure chronological order
        SortByTime();
    }

    /// <summary>
    /// Method <c>Clone</c> creates a deep clone of this spline and its keyframes.
    /// </summary>
    /// <returns>A new KeyFrameSplineBase instance with cloned keyframes.</returns>
    public virtual object Clone()
    {
        // Needs a public parameterless constructor on the concrete spline type.
        var clone = (KeyFrameSplineBase<TFrame, T>)Activator.CreateInstance(GetType());
        foreach (var kf in KeyFrames)
        {
            var kfClone = (TFrame)kf.Clone();
            // Cloned keyframes still point at the old parent until they are re-parented here.
            kfClone.SetParent(clone);
            clone.KeyFrames.Add(kfClone);
        }
        return clone;
    }
}
