using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Отслеживает предметы, изменившиеся с прошлого прохода, и выдаёт экранные границы, в которых
/// историю нужно освежить.
/// <para>
/// Границей служит мировой AABB предмета в текущей проекции, а для ушедшего или изменившегося
/// предмета — ещё и в прошлой.
/// </para>
/// </summary>
public sealed class TemporalChangeTracker
{
    /// <summary>
    /// Поля вокруг проекции мирового AABB, в пикселях.
    /// </summary>
    public const double PaddingPx = 4.0;

    private readonly Rect _now = new Rect();
    private readonly Rect _prev = new Rect();
    /// <summary>
    /// Items are matched by reference, so an item with overridden Equals is still tracked as its
    /// own instance.
    /// </summary>
    private readonly Dictionary<object, int> _oldIndex = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

    /// <summary>Предметы прошлого прохода, по порядку источника.</summary>
    private object[] _items = Array.Empty<object>();
    /// <summary>
    /// These arrays run parallel to _items by index and always hold _count entries.
    /// </summary>
    private long[] _stamps = Array.Empty<long>();
    private bool[] _shown = Array.Empty<bool>();
    private bool[] _hasBox = Array.Empty<bool>();
    private Vector3d[] _min = Array.Empty<Vector3d>();
    private Vector3d[] _max = Array.Empty<Vector3d>();
    private int _count;
    private bool _primed;
    private Matrix4d _prevViewProjection;
    private bool _hasPrevViewProjection;

    /// <summary>Сколько предметов тронулось на последнем проходе.</summary>
    public int LastChanged { get; private set; }

    /// <summary>Сколько предметов запомнено с последнего прохода.</summary>
    public int Count => _count;

    /// <summary>
    /// Источник отслеживаемых предметов.
    /// </summary>
    public interface ISource
    {
        /// <summary>
        /// Сколько предметов перечислить.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Предмет по порядку.
        /// </summary>
        object? ItemAt(int index);

        /// <summary>
        /// Образ предмета: стамп и видимость. Ложь, если прочитать не удалось — тогда
        /// освежается весь кадр.
        /// </summary>
        bool TryRead(int index, object item, out long stamp, out bool shown);

        /// <summary>
        /// Мировой AABB предмета, если его геометрию можно измерить сейчас.
        /// </summary>
        bool TryWorldBox(int index, object item, out Vector3d min, out Vector3d max);
    }

    /// <summary>
    /// Сбросить состояние: следующий проход начнёт сравнение заново.
    /// </summary>
    public void Reset()
    {
        // Clearing releases the item references so the tracker does not keep dead scene objects
        // alive.
        Array.Clear(_items, 0, _count);
        _count = 0;
        _primed = false;
        _hasPrevViewProjection = false;
    }

    /// <summary>
    /// Запомнить матрицу кадра, для которого прохода по <see cref="Scan"/> не было.
    /// </summary>
    public void NoteFrame(in Matrix4d viewProjection)
    {
        _prevViewProjection = viewProjection;
        _hasPrevViewProjection = true;
        LastChanged = 0;
    }

    /// <summary>
    /// Найти предметы, тронувшиеся с прошлого прохода, и вернуть границы для освежения истории.
    /// <para>
    /// <c>null</c>, если тронувшихся нет. Иначе восемь <c>float</c>: прямоугольники UV в текущей и
    /// прошлой проекции, зажатые в [-1..2]; пустой прямоугольник записан как
    /// (<c>min=2, max=-1</c>).
    /// </para>
    /// </summary>
    public float[]? Scan(ISource source, in Matrix4d viewProjection, int width, int height)
    {
        _now.Clear();
        _prev.Clear();
        LastChanged = 0;

        // Without a remembered previous matrix the current one stands in, so old bounds are
        // projected with the current view.
        Matrix4d previous = _hasPrevViewProjection ? _prevViewProjection : viewProjection;
        bool wasPrimed = _primed;
        int n = source?.Count ?? 0;
        // The fast path needs the same count and the same reference at every index; any difference
        // falls back to the keyed rebuild.
        bool sameOrder = wasPrimed && n == _count;
        if (sameOrder)
        {
            for (int i = 0; i < n; i++)
            {
                if (source!.ItemAt(i) != _items[i])
                {
                    sameOrder = false;
                    break;
                }
            }
        }

        if (sameOrder)
        {
            for (int i = 0; i < n; i++)
            {
                object? item = _items[i];
                if (item is null)
                {
                    continue;
                }

                // If an item cannot be read its change cannot be judged, so the whole frame is
                // refreshed in both projections.
                if (!source!.TryRead(i, item, out long stamp, out bool shown))
                {
                    _now.Full = true;
                    _prev.Full = true;
                    continue;
                }

                if (stamp == _stamps[i] && shown == _shown[i])
                {
                    continue;
                }

                LastChanged++;
                // Something that was visible leaves stale history where it used to be, so its old
                // box is added before the box is replaced.
                if (_shown[i])
                {
                    AddOld(i, viewProjection, previous);
                }

                _stamps[i] = stamp;
                _shown[i] = shown;
                // The box is read again only for changed items; unchanged ones keep the box from
                // the earlier pass.
                ReadBox(source!, i, item, i);
                if (shown)
                {
                    AddNew(i, viewProjection);
                }
            }
        }
        else
        {
            _oldIndex.Clear();
            if (wasPrimed)
            {
                for (int k = 0; k < _count; k++)
                {
                    if (_items[k] is not null)
                    {
                        _oldIndex[_items[k]!] = k;
                    }
                }
            }

            object?[] prevItems = _items;
            long[] prevStamps = _stamps;
            bool[] prevShown = _shown;
            bool[] prevHasBox = _hasBox;
            Vector3d[] prevMin = _min;
            Vector3d[] prevMax = _max;
            int prevCount = _count;

            bool[] kept = wasPrimed && prevCount > 0 ? new bool[prevCount] : Array.Empty<bool>();

            _items = new object[n];
            _stamps = new long[n];
            _shown = new bool[n];
            _hasBox = new bool[n];
            _min = new Vector3d[n];
            _max = new Vector3d[n];
            _count = n;

            for (int i = 0; i < n; i++)
            {
                object? item = source!.ItemAt(i);
                _items[i] = item!;
                if (item is null)
                {
                    continue;
                }

                if (!source.TryRead(i, item, out long stamp, out bool shown))
                {
                    _now.Full = true;
                    _prev.Full = true;
                    // With long.MinValue and shown = true, an unreadable item is likely to count
                    // as changed on the next pass.
                    stamp = long.MinValue;
                    shown = true;
                }

                _stamps[i] = stamp;
                _shown[i] = shown;

                if (wasPrimed && _oldIndex.TryGetValue(item, out int k))
                {
                    kept[k] = true;
                    if (prevStamps[k] == stamp && prevShown[k] == shown)
                    {
                        // Тот же стамп и та же видимость — прежняя граница в силе.
                        _hasBox[i] = prevHasBox[k];
                        _min[i] = prevMin[k];
                        _max[i] = prevMax[k];
                        continue;
                    }

                    LastChanged++;

                    if (prevShown[k])
                    {
                        AddBox(prevHasBox[k], prevMin[k], prevMax[k], in viewProjection, in previous, old: true);
                    }

                    ReadBox(source, i, item, i);
                    if (shown)
                    {
                        AddNew(i, viewProjection);
                    }
                }
                else
                {
                    ReadBox(source, i, item, i);
                    // On the first pass nothing is marked as changed; it only records the
                    // baseline.
                    if (wasPrimed && shown)
                    {
                        LastChanged++;
                        AddNew(i, viewProjection);
                    }
                }
            }

            // Исчезнувшие с прошлого прохода освежаются по своей прежней границе.
            for (int k = 0; k < kept.Length; k++)
            {
                if (!kept[k] && prevItems[k] is not null && prevShown[k])
                {
                    LastChanged++;
                    AddBox(prevHasBox[k], prevMin[k], prevMax[k], in viewProjection, in previous, old: true);
                }
            }

            _oldIndex.Clear();
            if (prevCount > 0)
            {
                // Clearing the old item array releases its references, since it is no longer used.
                Array.Clear(prevItems, 0, prevCount);
            }
        }

        _primed = true;
        _prevViewProjection = viewProjection;
        _hasPrevViewProjection = true;

        // Returning null means there is nothing to refresh, and the caller can skip the pass.
        if (_now.IsEmpty && _prev.IsEmpty)
        {
            return null;
        }

        var d = new float[8];
        // The padding is 4 px in UV. Example: width 1920 gives 4/1920 ≈ 0.0021. With no size, a
        // fallback of 0.01 is used.
        double padU = width > 0 ? PaddingPx / width : 0.01;
        double padV = height > 0 ? PaddingPx / height : 0.01;

        _now.Write(d, 0, padU, padV);
        _prev.Write(d, 4, padU, padV);
        return d;
    }

    /// <summary>Прочитать мировой AABB предмета в слот.</summary>
    private void ReadBox(TemporalChangeTracker.ISource source, int index, object item, int slot)
    {
        bool hasBox;
        Vector3d box_min;
        Vector3d box_max;
        try
        {
            // A box with a non-finite corner counts as missing, so AddBox refreshes the full frame
            // instead of projecting NaN.
            hasBox = source.TryWorldBox(index, item, out box_min, out box_max) && IsFinite(in box_min) && IsFinite(in box_max);
        }
        catch (Exception)
        {
            hasBox = false;
            box_max = Vector3d.Zero;
            box_min = box_max;
        }

        _hasBox[slot] = hasBox;
        _min[slot] = box_min;
        _max[slot] = box_max;
    }

    /// <summary>Добавить границу предмета в текущей и прошлой проекции.</summary>
    private void AddOld(int i, in Matrix4d vp, in Matrix4d prevVp)
    {
        AddBox(_hasBox[i], _min[i], _max[i], in vp, in prevVp, old: true);
    }

    /// <summary>Добавить границу предмета в текущей проекции.</summary>
    private void AddNew(int i, in Matrix4d vp)
    {
        AddBox(_hasBox[i], _min[i], _max[i], in vp, in vp, old: false);
    }

    /// <summary>Добавить проекцию AABB, если <paramref name="hasBox"/>, или весь кадр, если нет.</summary>
    private void AddBox(bool hasBox, Vector3d min, Vector3d max, in Matrix4d vp, in Matrix4d prevVp, bool old)
    {
        // An item with no measurable box could be anywhere on screen, so the whole frame is
        // refreshed.
        if (!hasBox)
        {
            _now.Full = true;
            if (old)
            {
                _prev.Full = true;
            }

            return;
        }

        AddProjected(_now, min, max, vp);
        if (old)
        {
            AddProjected(_prev, min, max, prevVp);
        }
    }

    /// <summary>Добавить AABB, спроецированный матрицей из мирового пространства в UV.</summary>
    internal static void AddProjected(Rect rect, in Vector3d min, in Vector3d max, in Matrix4d vp)
    {
        if (rect.Full)
        {
            return;
        }

        double u0 = double.MaxValue, v0 = double.MaxValue;
        double u1 = double.MinValue, v1 = double.MinValue;
        int behind = 0;
        for (int c = 0; c < 8; c++)
        {
            var corner = new Vector4d(
                (c & 1) != 0 ? max.X : min.X,
                (c & 2) != 0 ? max.Y : min.Y,
                (c & 4) != 0 ? max.Z : min.Z, 1.0);
            Vector4d clip = Vector4d.TransformRow(corner, vp);
            // The negated comparison also counts NaN w as behind the camera.
            if (!(clip.W > 1e-9))
            {
                behind++;
                continue;
            }

            double u = clip.X / clip.W * 0.5 + 0.5;
            double v = 0.5 - (clip.Y / clip.W * 0.5);
            if (u < u0)
            {
                u0 = u;
            }

            if (u > u1)
            {
                u1 = u;
            }

            if (v < v0)
            {
                v0 = v;
            }

            if (v > v1)
            {
                v1 = v;
            }
        }

        if (behind == 8)
        {
            // Все углы за камерой — на экран не попадает.
            return;
        }

        // A box that crosses the camera plane projects unboundedly, so the whole frame is taken
        // instead.
        if (behind > 0 || double.IsNaN(u0) || double.IsNaN(v0))
        {
            rect.Full = true;
            return;
        }

        // A box that lies entirely off screen adds nothing.
        if (u1 < 0.0 || v1 < 0.0 || u0 > 1.0 || v0 > 1.0)
        {
            return;
        }

        rect.Add(u0, v0, u1, v1);
    }

    /// <summary>Все компоненты конечны.</summary>
    private static bool IsFinite(in Vector3d v)
    {
        return double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
    }

    /// <summary>
    /// Накопленный прямоугольник в UV; <see cref="Full"/> — весь кадр.
    /// </summary>
    internal sealed class Rect
    {
        public double MinU, MinV, MaxU, MaxV;
        public bool Any, Full;

        public bool IsEmpty => !Any && !Full;

        /// <summary>Очистить.</summary>
        public void Clear()
        {
            Any = false;
            Full = false;
        }

        /// <summary>Расширить прямоугольник.</summary>
        public void Add(double u0, double v0, double u1, double v1)
        {
            if (!Any)
            {
                MinU = u0;
                MinV = v0;
                MaxU = u1;
                MaxV = v1;
                Any = true;
                return;
            }

            MinU = Math.Min(MinU, u0);
            MinV = Math.Min(MinV, v0);
            MaxU = Math.Max(MaxU, u1);
            MaxV = Math.Max(MaxV, v1);
        }

        /// <summary>Записать четыре float с полями, зажатые в [-1..2].</summary>
        public void Write(float[] dst, int at, double padU, double padV)
        {
            if (Full)
            {
                dst[at + 0] = -1f;
                dst[at + 1] = -1f;
                dst[at + 2] = 2f;
                dst[at + 3] = 2f;
                return;
            }

            if (Any)
            {
                // The clamp to [-1..2] keeps the values finite and small while still covering the
                // whole 0..1 screen with margin.
                dst[at + 0] = (float)Math.Max(MinU - padU, -1.0);
                dst[at + 1] = (float)Math.Max(MinV - padV, -1.0);
                dst[at + 2] = (float)Math.Min(MaxU + padU, 2.0);
                dst[at + 3] = (float)Math.Min(MaxV + padV, 2.0);
                return;
            }

            // Пустой прямоугольник: минимум больше максимума.
            dst[at + 0] = 2f;
            dst[at + 1] = 2f;
            dst[at + 2] = -1f;
            dst[at + 3] = -1f;
        }
    }
}
