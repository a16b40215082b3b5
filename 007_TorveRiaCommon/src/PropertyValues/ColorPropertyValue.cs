/*
 * Keeps a colour as an RGBA Vector4 held in 0..1, plus two extra channels W1 and W2 and an
 * optional shader alpha. Outside spline mode the extras live in _whiteVector; with keys they live
 * on each keyframe. The Color setter splits an LSColor into the vector and clamped extras, parks
 * the extras in _pendingExtra and then assigns Value. The Value setter writes the normal value or
 * a key at the current time, then copies the same vector and extras to colour children.
 * MediaRGBColor and SetRGB read Color, change part of it and write it back through that same path.
 */
using TorveRia.Common.Utils;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Цвет
/// </summary>
public partial class ColorPropertyValue : PropertyValue<Vector4>, IKeyFrameFactory
{
    /// <summary>
    /// Layout: X keeps the last alpha, Y and Z hold W1 and W2 for non-spline reads, and W is set to
    /// 1 by the Color setter.
    /// </summary>
    private Vector4 _whiteVector = Vector4.Zero;

    // Дополнительные компоненты, передаваемые из Color.set в Value.set.
    private Vector2? _pendingExtra;

    // Дополнительная прозрачность; null – не задана.
    private float? _shaderAlpha;

    /// <summary>
    /// Дополнительная прозрачность; null – не задана.
    /// Значение обрезается до 0..1, нечисловое заменяется на 1.
    /// </summary>
    public float? ShaderAlpha
    {
        get => _shaderAlpha;
        set
        {
            // Examples: 1.5 becomes 1, -0.2 becomes 0, NaN or infinity becomes 1, and null stays
            // null.
            float? clamped = value is { } v
                ? (float.IsFinite(v) ? Math.Clamp(v, 0f, 1f) : 1f)
                : null;

            // Compared after clamping, so setting 3 when the field already holds 1 raises no
            // notice.
            if (_shaderAlpha == clamped)
                return;

            _shaderAlpha = clamped;
            OnPropertyChanged(nameof(ShaderAlpha));
        }
    }

    /// <summary>
    /// Действующая дополнительная прозрачность: при отсутствии значения – 1.
    /// </summary>
    public float EffectiveShaderAlpha => _shaderAlpha ?? 1f;

    public LSColor Color
    {
        get
        {
            // Extras are read at the same time as Value, so a key's W1 and W2 come with its RGBA.
            var c = new LSColor(Value);
            var extra = EvaluateExtra(_currentTime);
            c.W1 = extra.X;
            c.W2 = extra.Y;
            return c;
        }
        set
        {
            var normalized = value.Vector;
            var extra = new Vector2(
                Math.Clamp(value.W1, 0f, 1f),
                Math.Clamp(value.W2, 0f, 1f));
            var incoming = new Vector4(value.W, extra.X, extra.Y, 1.0f);
            // The extras count as changed when they differ from the stored vector or from what is
            // evaluated now; in spline mode the second test catches keys whose W1/W2 differ even
            // when _whiteVector already matches.
            bool extraChanged = _whiteVector != incoming || EvaluateExtra(_currentTime) != extra;
            // Stored before Value is set, so outside spline mode EvaluateExtra already returns the
            // new extras.
            _whiteVector = incoming;

            // If neither the colour nor the extras changed, nothing is written and no notice is
            // raised.
            if (!Value.Equals(normalized) || extraChanged)
            {
                // The Value setter uses these extras for the key at the current time instead of
                // evaluating the old ones; clearing them in finally stops a later plain Value
                // assignment from reusing them, even if the setter throws.
                _pendingExtra = extra;
                try
                {
                    Value = normalized;
                }
                finally
                {
                    _pendingExtra = null;
                }
                OnPropertyChanged(nameof(Color));
                OnPropertyChanged(nameof(MediaRGBColor));
            }
        }
    }

    /// <summary>
    /// Дополнительные компоненты цвета (W1, W2) для момента <paramref name="time"/>:
    /// из сплайна при анимации с ключами, иначе из сохранённого вектора.
    /// </summary>
    private Vector2 EvaluateExtra(TimeSpan time)
    {
        // An empty or non-Vector4 spline falls back to the stored vector, so extras stay readable
        // before the first key exists.
        if (Mode == PropertyValueMode.IsSpline &&
            SplineValue is KeyFrameVector4Spline spline &&
            spline.KeyFrames.Count > 0)
        {
            return spline.EvaluateExtra(time);
        }

        return new Vector2(_whiteVector.Y, _whiteVector.Z);
    }

    /// <summary>
    /// Цвет в заданный момент времени: та же нормализация, что в Value,
    /// и те же дополнительные компоненты White1/White2, что в Color.
    /// </summary>
    public LSColor ColorAt(TimeSpan time)
    {
        // All six components are clamped, so W1/W2 read from keys stay in 0..1 just as RGBA does
        // in Value.
        var v = Evaluate(time);
        var extra = EvaluateExtra(time);
        return new LSColor(
            Math.Clamp(v.X, 0f, 1f),
            Math.Clamp(v.Y, 0f, 1f),
            Math.Clamp(v.Z, 0f, 1f),
            Math.Clamp(v.W, 0f, 1f),
            Math.Clamp(extra.X, 0f, 1f),
            Math.Clamp(extra.Y, 0f, 1f));
    }

    /// <summary>
    /// Имя белого канала в ключевом кадре.
    /// </summary>
    public string WhiteName
    {
        get => _whiteName;
        set
        {
            if (_whiteName != value)
            {
                _whiteName = value;
                OnPropertyChanged(nameof(WhiteName));
            }
        }
    }

    /// <summary>
    /// Имя канала W1 в ключевом кадре.
    /// </summary>
    public string White1Name
    {
        get => _white1Name;
        set
        {
            if (_white1Name != value)
            {
                _white1Name = value;
                OnPropertyChanged(nameof(White1Name));
            }
        }
    }

    /// <summary>
    /// Имя канала W2 в ключевом кадре.
    /// </summary>
    public string White2Name
    {
        get => _white2Name;
        set
        {
            if (_white2Name != value)
            {
                _white2Name = value;
                OnPropertyChanged(nameof(White2Name));
            }
        }
    }

    public override Vector4 Value
    {
        get
        {
            // Example: a raw (1.2, -0.1, 0.5, 1) is read as (1, 0, 0.5, 1).
            var raw = Evaluate(_currentTime);

            // Для устойчивого цвета нужно выполнить нормировку.
            return new Vector4(
                Math.Clamp(raw.X, 0.0f, 1.0f),
                Math.Clamp(raw.Y, 0.0f, 1.0f),
                Math.Clamp(raw.Z, 0.0f, 1.0f),
                Math.Clamp(raw.W, 0.0f, 1.0f)
            );
        }
        set
        {
            // Для устойчивого цвета нужно выполнить нормировку.
            var clamped = new Vector4(
                Math.Clamp(value.X, 0.0f, 1.0f),
                Math.Clamp(value.Y, 0.0f, 1.0f),
                Math.Clamp(value.Z, 0.0f, 1.0f),
                Math.Clamp(value.W, 0.0f, 1.0f)
            );

            // Alpha is recorded on every assignment, in either mode.
            _whiteVector.X = clamped.W; // Сохраняем альфа-компонент

            switch (Mode)
            {
                case PropertyValueMode.Normal:
                    // Normal mode writes only on change, but the notices and the child updates
                    // below still run.
                    if (!_normalValue.Equals(clamped))
                    {
                        NormalValue = clamped;
                    }
                    break;

                case PropertyValueMode.IsSpline:
                    if (SplineValue is not KeyFrameVector4Spline spline)
                    {
                        spline = [];
                        SplineValue = spline;
                    }

                    var t = _currentTime;
                    // A direct Value assignment has no pending extras, so the current ones are
                    // evaluated and kept on the key.
                    var extra = _pendingExtra ?? EvaluateExtra(t);
                    // A key at exactly this time is overwritten in place, extras included, rather
                    // than duplicated.
                    var existingKey = spline.KeyFrames.FirstOrDefault(k => k.Time == t);
                    if (existingKey != null)
                    {
                        existingKey.Value = clamped;
                        existingKey.W1 = extra.X;
                        existingKey.W2 = extra.Y;
                    }
                    else if (!SplineAutoKey.NoChange(Evaluate(t), clamped) ||
                             !SplineAutoKey.NoChange(EvaluateExtra(t), extra))
                    {
                        // A new key is added only when the colour or the extras differ from what
                        // the spline already yields at this time.
                        var key = new KeyFrameVector4(spline)
                        {
                            Time = t,
                            Value = clamped,
                            W1 = extra.X,
                            W2 = extra.Y
                        };
                        spline.Add(key);
                    }
                    break;
            }
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(Color));
            OnPropertyChanged(nameof(MediaRGBColor));

            // Распространяем на дочерние элементы
            foreach (var child in Children.OfType<ColorPropertyValue>())
            {
                // The child receives the parent's pending extras so its key carries the same
                // W1/W2; the child's own field is cleared afterwards.
                child._pendingExtra = _pendingExtra;
                try
                {
                    child.Value = clamped;
                }
                finally
                {
                    child._pendingExtra = null;
                }
            }
        }
    }

    // При анимации смена CurrentTime меняет Value/Color/MediaRGBColor,
    // поэтому подписчики уведомляются, а время передаётся дочерним элементам.
    public override TimeSpan CurrentTime
    {
        get => _currentTime;
        set
        {
            if (_currentTime != value)
            {
                _currentTime = value;

                // In normal mode the new time is stored silently and is not forwarded to children.
                if (Mode != PropertyValueMode.Normal)
                {
                    OnPropertyChanged(nameof(CurrentTime));
                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(Color));
                    OnPropertyChanged(nameof(MediaRGBColor));
                    // Each child implementing IPropertyValueBase gets the time, not only colour
                    // children.
                    foreach (var child in Children)
                    {
                        if (child is IPropertyValueBase pv)
                        {
                            pv.CurrentTime = value;
                        }
                    }
                }
            }
        }
    }

    public LSColor DefaultColor
    {
        get => new(DefaultValue);
        set
        {
            DefaultValue = value.Vector;
            OnPropertyChanged(nameof(DefaultColor));
        }
    }

    public override Vector4 DefaultValue
    {
        get => base.DefaultValue;
        set
        {
            // Setting the default also overwrites the normal value, so the current colour follows
            // the new default; an equal default changes nothing.
            if (!base.DefaultValue.Equals(value))
            {
                NormalValue = value;
                base.DefaultValue = value;
                OnPropertyChanged(nameof(DefaultValue));
                OnPropertyChanged(nameof(DefaultColor));
            }
        }
    }

    public System.Windows.Media.Color MediaRGBColor
    {
        get => Color.MediaRGBColor;
        set
        {
            // Going through Color keeps the W1/W2 handling and its notices.
            var color = Color;
            color.MediaRGBColor = value;
            Color = color;
        }
    }

    private string _whiteName = "W"; // Имя белого канала в ключевом кадре.

    /// <summary>
    /// Name of the XML attribute under which ShaderAlpha is saved and read.
    /// </summary>
    private const string AlphaAttribute = "alpha";

    private string _white1Name = "W1"; // Имя второго белого канала в ключевом кадре.

    private string _white2Name = "W2"; // Имя третьего белого канала в ключевом кадре.

    public ColorPropertyValue(string name, string key, IPropertyEntry owner)
        : base(name, key, owner)
    {
        SplineValue = new KeyFrameVector4Spline();
    }

    IKeyFrameBase IKeyFrameFactory.CreateKeyFrame(TimeSpan t)
    {
        // The key starts from a zero vector and then takes the full colour, extras included, as
        // ColorAt gives it at t; CreateKeyFrameAt builds the same key.
        return new KeyFrameVector4(SplineBase, t, Vector4.Zero) { Color = ColorAt(t) };
    }

    public override IKeyFrameBase CreateKeyFrameAt(TimeSpan t)
    {
        return new KeyFrameVector4(SplineBase, t, Vector4.Zero) { Color = ColorAt(t) };
    }

    public void SetRGB(System.Drawing.Color c)
    {
        // The current colour is read first, so the extra channels survive replacing RGB.
        var currentColor = Color;
        currentColor.RGBColor = c;
        Color = currentColor;
    }
    public void SetRGB(System.Windows.Media.Color c)
    {
        var currentColor = Color;
        currentColor.MediaRGBColor = c;
        Color = currentColor;
    }
}
