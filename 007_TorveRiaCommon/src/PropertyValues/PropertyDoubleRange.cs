/*
 * Wraps a DoubleRange property whose value is clamped to [Minimum, Maximum]. The Value setter
 * clamps the range, stores it in NormalValue only when it differs, and raises change events for
 * Value, Start and End. It then pushes the clamped range to every child PropertyDoubleRange,
 * changed or not. Changing either bound reassigns Value to itself to re-clamp it against the new
 * bound. The getter evaluates at the current time and clamps again, so evaluated values also stay
 * within the bounds.
 */
using System;
using System.Linq;
using System.Windows;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Double property value supporting range values (Start-End)
/// </summary>
public class PropertyDoubleRange : PropertyValue<DoubleRange>
{
    #region Atributos privados
    double _minimum;
    Visibility _linkVisibility;
    /// <summary>
    /// Defaults give a range of 0 to 1, stepped by 0.01 and shown with 2 decimals.
    /// </summary>
    double _maximum = 1;
    double _increment = 0.01;
    int _decimal = 2;
    string _unitSuffix = string.Empty;
    #endregion

    #region Constructors

    public PropertyDoubleRange (string name = "", string key = "", IPropertyEntry owner = null)
        : base(name, key, owner)
    {
    }
    #endregion

    #region Propriedades públicas 

    public double Minimum
    {
        get => _minimum;
        set
        {
            // double.Epsilon is the smallest positive double, so nearly any difference counts as a
            // change.
            if (Math.Abs(_minimum - value) > double.Epsilon)
            {
                _minimum = value;
                OnPropertyChanged(nameof(Minimum));
                // Self-assignment sends the current value back through the clamping setter, which
                // applies the new bound and updates children.
                Value = Value; // Force value revalidation
            }
        }
    }

    public double Maximum
    {
        get => _maximum;
        set
        {
            if (Math.Abs(_maximum - value) > double.Epsilon)
            {
                _maximum = value;
                OnPropertyChanged(nameof(Maximum));
                Value = Value; // Force value revalidation
            }
        }
    }

    public double Increment
    {
        get => _increment;
        set
        {
            if (Math.Abs(_increment - value) > double.Epsilon)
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

    public Visibility LinkVisibility
    {
        get => _linkVisibility;
        set
        {
            if (_linkVisibility != value)
            {
                _linkVisibility = value;
                OnPropertyChanged(nameof(LinkVisibility));
            }
        }
    }

    public string UnitSuffix
    {
        get => _unitSuffix;
        set
        {
            // Null is stored as empty, so the getter never returns null.
            if (value is null) value = string.Empty;

            if (_unitSuffix != value)
            {
                _unitSuffix = value;
                OnPropertyChanged(nameof(UnitSuffix));
            }
        }
    }

    public double Start
    {
        get => Value.Start;
        // Keeps the current End and routes the new Start through the Value setter, so it is
        // clamped and the change is raised.
        set => Value = new DoubleRange(value, Value.End);
    }

    public double End
    {
        get => Value.End;
        set => Value = new DoubleRange(Value.Start, value);
    }

    public override DoubleRange Value
    {
        get => Evaluate(_currentTime).Clamp(_minimum, _maximum);
        set
        {
            var normalized = value.Clamp(_minimum, _maximum);
            // Compares with the stored normal value, not with the evaluated getter result.
            if (!_normalValue.Equals(normalized))
            {
                NormalValue = normalized;
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(Start));
                OnPropertyChanged(nameof(End));
            }

            // Runs outside the change check, so children are overwritten even when this property's
            // value did not change.
            foreach (var c in Children.OfType<PropertyDoubleRange>())
            {
                c.Value = normalized;
            }
        }
    }

    public override DoubleRange DefaultValue
    {
        get => base.DefaultValue;
        set
        {
            // A new default is clamped and also becomes the current normal value, so setting a
            // default resets Value too.
            var normalized = value.Clamp(_minimum, _maximum);
            if (!DefaultValue.Equals(normalized))
            {
                base.DefaultValue = normalized;
                NormalValue = normalized;
                OnPropertyChanged(nameof(DefaultValue));
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(Start));
                OnPropertyChanged(nameof(End));
            }
        }
    }

    /// <summary>
    /// Either bound being positive or negative infinity counts as unlimited.
    /// </summary>
    public override bool IsUnlimited => double.IsInfinity(Minimum) || double.IsInfinity(Maximum);
    #endregion
}
