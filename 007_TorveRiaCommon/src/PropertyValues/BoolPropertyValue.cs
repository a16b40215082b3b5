/*
 * Holds a bool either as a plain stored value or as keyframes on a spline read at the current
 * time; Mode picks which store the setter writes. After writing, the setter raises a change notice
 * and hands the same value to each bool child, which repeats this down the tree.
 */
namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Булевое значение
/// </summary>
public sealed class BoolPropertyValue : PropertyValue<bool>
{
    public BoolPropertyValue(string name, string key, IPropertyEntry owner)
        : base(name, key, owner)
    {
        SplineValue = new KeyFrameBoolSpline();
    }

    public override bool Value
    {
        get => Evaluate(_currentTime);
        set
        {
            switch (Mode)
            {
                case PropertyValueMode.Normal:
                    // An equal value returns here, so no notice is raised and children are not
                    // updated; the spline branch has no such early exit.
                    if (NormalValue == value) return;
                    NormalValue = value;
                    break;

                case PropertyValueMode.IsSpline:
                    if (SplineValue is not KeyFrameBoolSpline spline)
                    {
                        // A spline of another type is replaced by an empty bool spline before the
                        // key is written.
                        spline = [];
                        SplineValue = spline;
                    }

                    var t = _currentTime;
                    var existingKey = spline.KeyFrames.FirstOrDefault(k => k.Time == t);
                    if (existingKey != null)
                    {
                        existingKey.Value = value;
                    }
                    else if (!SplineAutoKey.NoChangeExact(Evaluate(t), value))
                    {
                        var key = new KeyFrameBool(spline) { Time = t, Value = value };
                        spline.Add(key);
                    }

                    break;
            }
            OnPropertyChanged(nameof(Value));

            // Распространяем на дочерние элементы
            foreach (var child in Children.OfType<BoolPropertyValue>())
            {
                child.Value = value;
            }
        }
    }
}
