/*
 * Holds a two-component vector property that clamps each axis to its own Minimum and Maximum. In
 * Normal mode it stores one value; in spline mode it writes keyframes at the current time. Every
 * write and time change is pushed down to child vector properties. Component accessors such as X
 * or MinX rebuild the whole vector and go through the full setters, so clamping and notifications
 * still apply. XML stores the vectors as "x;y" strings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using TorveRia.Common;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Vector2d property value with per-component accessors.
/// </summary>
public class Vector2dPropertyValue : PropertyValue<Vector2d>
{
    #region Component accessors

    /// <summary>
    /// Writing one component assigns a new vector through Value, so clamping, keyframing and child
    /// propagation all run.
    /// </summary>
    public double X
    {
        get => Value.X;
        set => Value = new Vector2d(value, Value.Y);
    }

    public double Y
    {
        get => Value.Y;
        set => Value = new Vector2d(Value.X, value);
    }

    #endregion

    #region Minimum / Maximum (as Vector2d)

    /// <summary>
    /// The limits start at the full double range, so no clamping occurs until they are set.
    /// </summary>
    private Vector2d _minimum = new Vector2d(double.MinValue, double.MinValue);
    private Vector2d _maximum = new Vector2d(double.MaxValue, double.MaxValue);
    private Vector2d _increment = new Vector2d(0.01, 0.01);

    public double MinX
    {
        get => Minimum.X;
        set => Minimum = new Vector2d(value, Minimum.Y);
    }

    public double MinY
    {
        get => Minimum.Y;
        set => Minimum = new Vector2d(Minimum.X, value);
    }

    public double MaxX
    {
        get => Maximum.X;
        set => Maximum = new Vector2d(value, Maximum.Y);
    }

    public double MaxY
    {
        get => Maximum.Y;
        set => Maximum = new Vector2d(Maximum.X, value);
    }

    public double IncX
    {
        get => Increment.X;
        set => Increment = new Vector2d(value, Increment.Y);
    }

    public double IncY
    {
        get => Increment.Y;
        set => Increment = new Vector2d(Increment.X, value);
    }

    public Vector2d Minimum
    {
        get => _minimum;
        set
        {
            if (!_minimum.Equals(value))
            {
                _minimum = value;
                OnPropertyChanged(nameof(Minimum));
                // A maximum below the new minimum on either axis is raised to it, so the limits
                // stay ordered.
                var raised = new Vector2d(Math.Max(_maximum.X, value.X), Math.Max(_maximum.Y, value.Y));
                if (!_maximum.Equals(raised))
                {
                    _maximum = raised;
                    OnPropertyChanged(nameof(Maximum));
                }
                // Reassigning Value re-clamps the current value to the new limits. For example,
                // Minimum (0,0) turns (-1,2) into (0,2). In spline mode this can also add or
                // update a keyframe at the current time.
                Value = Value;
            }
        }
    }

    public Vector2d Maximum
    {
        get => _maximum;
        set
        {
            if (!_maximum.Equals(value))
            {
                _maximum = value;
                OnPropertyChanged(nameof(Maximum));
                // Re-clamps the current value against the new upper limit. Unlike Minimum, this
                // setter does not adjust the other limit.
                Value = Value;
            }
        }
    }

    public Vector2d Increment
    {
        get => _increment;
        set
        {
            if (!_increment.Equals(value))
            {
                _increment = value;
                OnPropertyChanged(nameof(Increment));
            }
        }
    }

    #endregion

    #region Graph display axis

    /// <summary>
    /// Which axis the graph display shows.
    /// </summary>
    private GraphAxisMode _graphAxis;

    public GraphAxisMode GraphAxis
    {
        get => _graphAxis;
        set
        {
            if (_graphAxis == value) return;
            _graphAxis = value;
            OnPropertyChanged(nameof(GraphAxis));
            OnPropertyChanged(nameof(GraphAxisLabel));
        }
    }

    public string GraphAxisLabel => _graphAxis switch
    {
        GraphAxisMode.X => "X",
        GraphAxisMode.Y => "Y",
        _ => "XY"
    };

    /// <summary>
    /// Each read builds a new command. Executing it cycles X → Y → Both → X.
    /// </summary>
    public RelayCommand ToggleGraphAxisCommand => new RelayCommand(
        _ =>
        {
            GraphAxis = _graphAxis switch
            {
                GraphAxisMode.X => GraphAxisMode.Y,
                GraphAxisMode.Y => GraphAxisMode.Both,
                _ => GraphAxisMode.X
            };
        }, _ => { }, _ => true);

    #endregion

    public override Vector2d Value
    {
        get => Evaluate(_currentTime);
        set
        {
            // Each axis is clamped on its own, so an out-of-range X does not affect Y.
            var clamped = new Vector2d(
                Math.Clamp(value.X, _minimum.X, _maximum.X),
                Math.Clamp(value.Y, _minimum.Y, _maximum.Y));

            switch (Mode)
            {
                case PropertyValueMode.Normal:
                    // An unchanged Normal value returns early. It raises no notifications and does
                    // not reach the children.
                    if (_normalValue == clamped) return;
                    NormalValue = clamped;
                    break;

                case PropertyValueMode.IsSpline:
                    // A spline of any other type, or none, is replaced by an empty
                    // KeyFrameVector2dSpline before keying.
                    var spline = SplineValue as KeyFrameVector2dSpline;
                    if (spline == null)
                    {
                        spline = new KeyFrameVector2dSpline();
                        SplineValue = spline;
                    }

                    var time = _currentTime;
                    // A keyframe is matched only at exactly the current time. If one exists it is
                    // overwritten; otherwise a new one is added only when the value differs from
                    // what the spline already yields by more than SplineAutoKey.Tolerance on some
                    // axis.
                    var existingKeyFrame = spline.KeyFrames.FirstOrDefault(k => k.Time == time);

                    if (existingKeyFrame != null)
                    {
                        existingKeyFrame.Value = clamped;
                    }
                    else if (!SplineAutoKey.NoChange(Evaluate(time), clamped))
                    {
                        spline.Add(new KeyFrameVector2d(spline) { Time = time, Value = clamped });
                    }
                    break;
            }

            // In spline mode these notifications fire even when no keyframe changed.
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(X));
            OnPropertyChanged(nameof(Y));

            // Children receive this parent's clamped value, and their own setters clamp it again
            // to their limits.
            foreach (var child in Children.OfType<Vector2dPropertyValue>())
            {
                child.Value = clamped;
            }
        }
    }

    public override Vector2d DefaultValue
    {
        get => base.DefaultValue;
        set
        {
            if (!base.DefaultValue.Equals(value))
            {
                base.DefaultValue = value;
                // Changing the default also overwrites the current Normal value.
                NormalValue = value;
                OnPropertyChanged(nameof(DefaultValue));
            }
        }
    }

    public override TimeSpan CurrentTime
    {
        get => _currentTime;
        set
        {
            if (_currentTime != value)
            {
                _currentTime = value;

                // In Normal mode a time change raises no notifications. Children always receive
                // the new time, whatever the mode.
                if (Mode != PropertyValueMode.Normal)
                {
                    OnPropertyChanged(nameof(CurrentTime));
                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(X));
                    OnPropertyChanged(nameof(Y));
                }

                foreach (var child in Children.OfType<Vector2dPropertyValue>())
                {
                    child.CurrentTime = value;
                }
            }
        }
    }

    public Vector2dPropertyValue(string name, string key, IPropertyEntry? owner)
        : base(name, key, owner)
    {
        SplineValue = new KeyFrameVector2dSpline();
        DefaultValue = Vector2d.Zero;
        // NormalValue is set explicitly because the DefaultValue setter does nothing when the new
        // default equals the current base default.
        NormalValue = DefaultValue;
    }

    #region XML

    public override void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions? options)
    {
        void WriteAttr(XmlDocument d, XmlNode n, string name, Vector2d v)
        {
            var attr = d.CreateAttribute(name);
            attr.Value = v.X.ToString(CultureInfo.InvariantCulture) + ";"
                       + v.Y.ToString(CultureInfo.InvariantCulture);
            n.Attributes!.Append(attr);
        }

        base.SaveToXml(doc, node, options);

        WriteAttr(doc, node, "min", _minimum);
        WriteAttr(doc, node, "max", _maximum);
        WriteAttr(doc, node, "inc", _increment);

        // The "value" attribute written by the base is rewritten as "x;y" only in Normal mode, and
        // only if the base wrote one.
        if (Mode == PropertyValueMode.Normal && node.Attributes?["value"] != null)
        {
            var v = Value;
            node.Attributes["value"]!.Value =
                v.X.ToString(CultureInfo.InvariantCulture) + ";" +
                v.Y.ToString(CultureInfo.InvariantCulture);
        }
    }

    public override void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        Vector2d ParseVec(string s)
        {
            // A string without exactly two ';'-separated numbers yields (0,0) rather than keeping
            // the previous limit.
            var parts = s.Split(';');
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return new Vector2d(x, y);
            }
            return Vector2d.Zero;
        }

        // The limits are written straight to the fields. This raises no notifications and does not
        // re-clamp the current value.
        if (node.Attributes?["min"]?.Value is string min) _minimum = ParseVec(min);
        if (node.Attributes?["max"]?.Value is string max) _maximum = ParseVec(max);
        if (node.Attributes?["inc"]?.Value is string inc) _increment = ParseVec(inc);

        string? originalValue = node.Attributes?["value"]?.Value;
        if (originalValue is not null)
        {
            // "value" is removed so that base.LoadFromXml does not see it. It is then parsed here
            // as a vector and put back afterwards.
            node.Attributes!.RemoveNamedItem("value");
        }

        base.LoadFromXml(doc, node);

        if (Mode == PropertyValueMode.Normal && originalValue is not null)
        {
            // A failed parse can leave one component partly written, so the whole value is reset
            // to zero. The loaded value is not clamped to the limits.
            if (!TryParseVector2d(originalValue, out _normalValue))
                _normalValue = Vector2d.Zero;
            OnPropertyChanged(nameof(Value));
        }

        // Restores the removed attribute with its original text. It is appended, so it now comes
        // last among the node's attributes.
        if (originalValue is not null)
        {
            var attr = doc.CreateAttribute("value");
            attr.Value = originalValue;
            node.Attributes!.Append(attr);
        }
    }

    private static bool TryParseVector2d(string s, out Vector2d v)
    {
        v = Vector2d.Zero;
        // Accepts either ',' or ';' as the separator. For example, "1.5,2" and "1.5;2" both give
        // (1.5, 2), while "1;2;3" fails.
        var parts = s.Split(new[] { ',', ';' });
        return parts.Length == 2
               && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out v.X)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v.Y);
    }

    #endregion
}
