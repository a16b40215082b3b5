/*
 * Records, for a set of properties, each one's mode and current value, plus cloned key frames when
 * it is in spline mode. It can later compare that record with the live properties or restore it.
 * Capture builds one Entry per non-null property. DiffersFromCurrent reports the first mismatch in
 * mode, value or key frames. Apply writes the stored mode, then either rebuilds the key frames or
 * sets the value. Entries hold the live property objects, so both later calls act on them.
 */
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common
{
    /// <summary>
    /// Снимок настроек набора свойств (значение или сплайн: Value + Mode + ключи).
    /// Чистая структура значений: без ссылок на шейдер, таймлайн и т. п.
    /// </summary>
    public sealed class PropertyValuesState
    {
        /// <summary>
        /// One entry per captured property, in the order the input listed them; filled only by
        /// Capture.
        /// </summary>
        private readonly System.Collections.Generic.List<Entry> _entries;

        private PropertyValuesState(System.Collections.Generic.List<Entry> entries)
        {
            _entries = entries;
        }

        public static PropertyValuesState Capture(
            System.Collections.Generic.IEnumerable<TorveRia.Common.PropertyValues.IPropertyValueBase> properties)
        {
            var list = new System.Collections.Generic.List<Entry>();
            foreach (var p in properties ?? System.Linq.Enumerable.Empty<TorveRia.Common.PropertyValues.IPropertyValueBase>())
            {
                if (p == null) continue;
                // Key frames are taken only in IsSpline mode; otherwise the entry stores null and
                // Apply restores the value instead.
                var animatable = p.Mode == TorveRia.Common.PropertyValues.PropertyValueMode.IsSpline ? p.SplineBase : null;
                // Each key frame is cloned, so later edits to the live spline do not change the
                // snapshot.
                list.Add(new Entry(p, p.Mode, p.Get(),
                    animatable != null
                        ? System.Linq.Enumerable.ToList(
                            System.Linq.Enumerable.Select(animatable.KeyFrames, k => (TorveRia.Common.PropertyValues.IKeyFrameBase)k.Clone()))
                        : null));
            }
            return new PropertyValuesState(list);
        }

        public bool IsEmpty => _entries.Count == 0;

        /// <summary> Есть ли расхождение с текущими значениями свойств. </summary>
        public bool DiffersFromCurrent()
        {
            foreach (var e in _entries)
            {
                var p = e.Property;
                if (p.Mode != e.Mode) return true;
                // Values are compared with object.Equals through the default comparer, so boxed
                // values with equal content match.
                if (!System.Collections.Generic.EqualityComparer<object>.Default.Equals(p.Get(), e.Value)) return true;
                if (e.KeyFrames != null)
                {
                    var kfs = p.SplineBase?.KeyFrames.ToList();
                    // The count, the time and the value of each key frame are compared.
                    if (kfs == null || kfs.Count != e.KeyFrames.Count) return true;
                    // Frames are compared pairwise by position, so the same frames in a different
                    // order count as a difference.
                    for (int i = 0; i < kfs.Count; i++)
                        if (kfs[i].Time != e.KeyFrames[i].Time
                            || !System.Collections.Generic.EqualityComparer<object>.Default.Equals(KeyValue(kfs[i]), KeyValue(e.KeyFrames[i]))) return true;
                }
            }
            return false;
        }

        // Every key frame type implements IKeyFrame<T>, so its value is read by the name Value.
        private static object KeyValue(TorveRia.Common.PropertyValues.IKeyFrameBase kf) => kf.GetType().GetProperty("Value")?.GetValue(kf);

        /// <summary> Привести свойства к снимку (идемпотентно). </summary>
        public void Apply()
        {
            foreach (var e in _entries)
            {
                var p = e.Property;
                if (p.Mode != e.Mode)
                    p.Mode = e.Mode;
                if (e.KeyFrames != null)
                {
                    var animatable = p.SplineBase;
                    if (animatable != null)
                    {
                        // The live frames are copied to a list first so that deleting does not
                        // alter the collection being enumerated. All of them are removed before
                        // the snapshot's frames go in.
                        foreach (var kf in animatable.KeyFrames.ToList())
                            animatable.DeleteKeyFrame(kf);
                        // Clones are added rather than the stored frames, which keeps the snapshot
                        // untouched so Apply can run again for each undo or redo.
                        foreach (var kf in e.KeyFrames)
                            animatable.AddKeyFrame((TorveRia.Common.PropertyValues.IKeyFrameBase)kf.Clone());
                        p.OnPropertyChanged(string.Empty);
                        // Once the frames are restored, the stored value is not set.
                        continue;
                    }
                }
                // A null captured value is never written back. The value is set only when it
                // differs, so applying twice changes nothing more.
                if (e.Value != null && !System.Collections.Generic.EqualityComparer<object>.Default.Equals(p.Get(), e.Value))
                {
                    p.Set(e.Value);
                }
            }
        }

        private sealed record Entry(
            TorveRia.Common.PropertyValues.IPropertyValueBase Property,
            TorveRia.Common.PropertyValues.PropertyValueMode Mode,
            object Value,
            System.Collections.Generic.List<TorveRia.Common.PropertyValues.IKeyFrameBase> KeyFrames);
    }
}
