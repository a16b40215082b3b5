/*
 * Holds a double clamped to Minimum..Maximum both when written and when read, stored either as a
 * plain value or as keyframes at the current time. When the hard range is unlimited, each assigned
 * value widens a soft range that stays symmetric around zero. Every assignment is passed on to
 * double children. The remaining properties are display settings that raise a notice only when
 * they change.
 */
using System.Windows;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Значение с плавающей точкой (double)
/// </summary>
public class DoublePropertyValue : PropertyValue<double>
{
    /// <summary>
    /// Defaults to two digits after the point.
    /// </summary>
    private int _decimal = 2;
    private double _maximum = 100;
    private double _minimum;
    private double _increment = 1;
    private string _unitSuffix = string.Empty;
    private string _minimumText = string.Empty;
    private double? _softMinimum;
    private double? _softMaximum;
    private string _sideNote = string.Empty;
    private bool _sideNoteResetVisible;
    private double? _step;
    private bool _isDial;
    private double _mouseSlow = 1.0;
    /// <summary>
    /// Defaults to Visibility's zero value, Visible.
    /// </summary>
    private Visibility _linkVisibility;

    /// <summary>Подсказка к сбросу по пометке.</summary>
    public string SideNoteResetTip { get; set; } = string.Empty;

    public override double UnitsPerPixel { get; set; } = 1;

    public DoublePropertyValue(string name = "", string key = "", IPropertyEntry? owner = null)
        : base(name, key, owner)
    {
        // Owner may be null, so the parameterless form yields a standalone property with an empty
        // keyframe spline.
        SplineValue = new KeyFrameSpline();
    }

    public override double Value
    {
        get
        {
            var raw = Evaluate(_currentTime);
            // Keys outside the bounds read as the bound: with 0..100, a raw 130 gives 100.
            return Math.Max(Minimum, Math.Min(Maximum, raw));
        }
        set
        {
            // Clamped to Minimum..Maximum; an infinite bound leaves that side open. NaN passes through
            // Math.Max/Min as NaN.
            double clamped = Math.Max(Minimum, Math.Min(Maximum, value));

            switch (Mode)
            {
                case PropertyValueMode.Normal:
                    // The boxed comparison treats NaN as equal to NaN, so repeating NaN raises no
                    // notice.
                    if (!Equals(_normalValue, clamped))
                    {
                        NormalValue = clamped;
                        // Only normal mode notifies solely on change; the spline branch always
                        // notifies, and the soft-range and child steps below run in both cases.
                        OnPropertyChanged(nameof(Value));
                    }
                    break;

                case PropertyValueMode.IsSpline:
                    if (SplineValue is not KeyFrameSpline spline)
                    {
                        spline = [];
                        SplineValue = spline;
                    }

                    var t2 = _currentTime;
                    // A key at exactly this time is overwritten instead of gaining a twin.
                    var existingKey = spline.KeyFrames.FirstOrDefault(kf => kf.Time == t2);
                    if (existingKey != null)
                    {
                        existingKey.Value = clamped;
                    }
                    else if (!SplineAutoKey.NoChange(Evaluate(t2), clamped))
                    {
                        // Added only when SplineAutoKey.NoChange finds the spline's current
                        // reading differs from the new value.
                        var key = new KeyFrameDouble(spline) { Time = t2, Value = clamped };
                        spline.Add(key);
                    }
                    OnPropertyChanged(nameof(Value));
                    break;
            }

            // Без жёстких границ мягкий диапазон расширяется симметрично под значение.
            if (IsUnlimited && !double.IsNaN(clamped) && !double.IsInfinity(clamped))
            {
                bool changed = false;
                // Soft bounds fall back to the hard ones when unset, so an infinite hard bound
                // with no soft bound set never widens.
                if (clamped < SoftMinimum)
                {
                    _softMinimum = clamped;
                    changed = true;
                    OnPropertyChanged(nameof(SoftMinimum));
                }
                if (clamped > SoftMaximum)
                {
                    _softMaximum = clamped;
                    changed = true;
                    OnPropertyChanged(nameof(SoftMaximum));
                }
                if (changed)
                {
                    // Example: soft -10..10 and a new value 25 first give -10..25, then span 25
                    // makes the range -25..25.
                    double span = Math.Max(Math.Abs(SoftMinimum), Math.Abs(SoftMaximum));
                    if (SoftMinimum > -span) { _softMinimum = -span; OnPropertyChanged(nameof(SoftMinimum)); }
                    if (SoftMaximum < span) { _softMaximum = span; OnPropertyChanged(nameof(SoftMaximum)); }
                }
            }

            // Распространяем на дочерние элементы
            foreach (var child in Children.OfType<DoublePropertyValue>())
            {
                // Children get the parent's clamped value and clamp it again to their own bounds.
                child.Value = clamped;
            }
        }
    }

    public double Minimum
    {
        get => _minimum;
        set
        {
            // Changing a bound does not re-clamp the stored value; reads clamp it through the
            // Value getter.
            if (_minimum != value)
            {
                _minimum = value;
                OnPropertyChanged(nameof(Minimum));
            }
        }
    }

    public double Maximum
    {
        get => _maximum;
        set
        {
            if (_maximum != value)
            {
                _maximum = value;
                OnPropertyChanged(nameof(Maximum));
            }
        }
    }

    public double SoftMinimum
    {
        // An unset soft bound reads as the hard bound.
        get => _softMinimum ?? Minimum;
        set { if (_softMinimum != value) { _softMinimum = value; OnPropertyChanged(nameof(SoftMinimum)); } }
    }

    public double SoftMaximum
    {
        get => _softMaximum ?? Maximum;
        set { if (_softMaximum != value) { _softMaximum = value; OnPropertyChanged(nameof(SoftMaximum)); } }
    }

    public double Increment
    {
        get => _increment;
        set
        {
            if (_increment != value)
            {
                _increment = value;
                OnPropertyChanged(nameof(Increment));
            }
        }
    }

    public int Decimal
    {
        get => _decimal;
        set
        {
            if (_decimal != value)
            {
                _decimal = value;
                OnPropertyChanged(nameof(Decimal));
            }
        }
    }

    /// <summary>Единица измерения после числа; пустая строка – без суффикса.
    /// null заменяется пустой строкой.</summary>
    public string UnitSuffix
    {
        get => _unitSuffix;
        set
        {
            if (value == null) value = string.Empty;
            if (_unitSuffix != value)
            {
                _unitSuffix = value;
                OnPropertyChanged(nameof(UnitSuffix));
            }
        }
    }

    /// <summary>Подпись вместо числа на нижней границе; пустая строка –
    /// выводится число.</summary>
    public string MinimumText
    {
        get => _minimumText;
        set
        {
            if (value == null) value = string.Empty;
            if (_minimumText != value)
            {
                _minimumText = value;
                OnPropertyChanged(nameof(MinimumText));
            }
        }
    }

    /// <summary>Задана подпись нижней границы, граница конечна и значение
    /// на ней – показывается подпись вместо числа.</summary>
    public bool ShowsMinimumText(double value) =>
        _minimumText.Length > 0
        && double.IsFinite(Minimum)
        && value <= Minimum + 1e-9;

    /// <summary>Короткий текст пометки рядом со значением; пустая строка –
    /// пометки нет.</summary>
    public string SideNote
    {
        get => _sideNote;
        set
        {
            if (value == null) value = string.Empty;
            if (_sideNote != value)
            {
                _sideNote = value;
                OnPropertyChanged(nameof(SideNote));
            }
        }
    }

    /// <summary>Видимость кнопки сброса у пометки.</summary>
    public bool SideNoteResetVisible
    {
        get => _sideNoteResetVisible;
        set
        {
            if (_sideNoteResetVisible != value)
            {
                _sideNoteResetVisible = value;
                OnPropertyChanged(nameof(SideNoteResetVisible));
            }
        }
    }

    /// <summary>Действие сброса по пометке.</summary>
    public Action? SideNoteReset { get; set; }

    /// <summary>Шаг изменения значения; не положительный или нечисловой
    /// шаг заменяется на null.</summary>
    public double? Step
    {
        get => _step;
        set
        {
            // The pattern is true for null, zero, negatives and NaN, and null is caught before
            // .Value is read; the finite test removes +infinity. For example, 0, -1 and NaN become
            // null, while 0.5 is kept.
            if (value is not > 0 || !double.IsFinite(value.Value)) value = null;
            if (_step != value)
            {
                _step = value;
                OnPropertyChanged(nameof(Step));
            }
        }
    }

    /// <summary>Не учитывать значение при расчёте ширины строки числа.</summary>
    public bool ExcludeFromNumberWidth { get; set; }

    public bool IsDial
    {
        get => _isDial;
        set { if (_isDial != value) { _isDial = value; OnPropertyChanged(nameof(IsDial)); } }
    }
    public double MouseSlow
    {
        get => _mouseSlow;
        set { if (_mouseSlow != value) { _mouseSlow = value; OnPropertyChanged(nameof(MouseSlow)); } }
    }

    /// <summary>Обе мягкие границы диапазона конечны.</summary>
    public bool HasSliderRange => double.IsFinite(SoftMinimum) && double.IsFinite(SoftMaximum);

    public override bool IsUnlimited
    {
        get
        {
            // Example: -5e307..5e307 spans 1e308, above the threshold, so it counts as unlimited;
            // a span that overflows to infinity also passes.
            return double.IsInfinity(Minimum) || double.IsInfinity(Maximum)
                || (Maximum - Minimum) > 8.9e307;
        }
    }

    public Visibility LinkVisibility
    {
        get => _linkVisibility;
        set { if (_linkVisibility != value) { _linkVisibility = value; OnPropertyChanged(nameof(LinkVisibility)); } }
    }
}
