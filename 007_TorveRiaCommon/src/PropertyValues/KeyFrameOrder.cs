
namespace TorveRia.Common.PropertyValues;

/// <summary>Инвариант порядка хранимого списка кадров: кадры идут по времени. Нарушенный порядок приводит список
/// к порядку.</summary>
public static class KeyFrameOrder
{
    /// <summary>Кадры уже по времени. Отсутствующий сплайн или список кадров считается упорядоченным.</summary>
    public static bool IsSortedByTime(IAnimatableValueBase? spline)
    {
        if (spline?.KeyFrames is not { } keyFrames)
            return true;

        // MinValue lets the first frame pass. Equal times count as sorted, so duplicate times are
        // allowed.
        var previous = TimeSpan.MinValue;
        foreach (var keyFrame in keyFrames)
        {
            if (keyFrame.Time < previous)
                return false;
            previous = keyFrame.Time;
        }
        return true;
    }

    /// <summary>
    /// Sorts only when out of order, so an already sorted list is left untouched; a spline that is
    /// not IKeyFrameSortable is never changed.
    /// </summary>
    public static void Restore(IAnimatableValueBase? spline)
    {
        if (spline is IKeyFrameSortable sortable && !IsSortedByTime(spline))
            sortable.SortByTime();
    }
}
