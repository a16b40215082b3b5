using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Xml;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// A property value at one moment of time, allows to enter a constant or function 
/// of this value by mouse, do not contains a key frame
/// </summary>
public class PropertyValue<T> : IPropertyValue<T>, IPropertyValueBase, ITimelineLayerSubRow, ICompositionElement, ICloneable,
    INamedObject, IDisposable, ISelectable, INotifyPropertyChanged, IPropertyEntry, ISaveLoadArchive, IKeyFrameFactory,
    PropertyValueUiContext.IQueuedNotification
{
    /// <summary>
    /// Identity persisted as the "guid" attribute and restored by LoadFromXml; a new instance gets
    /// a fresh random GUID until one is assigned or loaded.
    /// </summary>
    public Guid GUID { get; private set; } = Guid.NewGuid();

    public void AssignGuid(Guid guid)
    {
        // An empty GUID is rejected here, though LoadFromXml accepts any GUID that parses,
        // including the empty one.
        if (guid == Guid.Empty)
            throw new ArgumentException("GUID must not be empty", nameof(guid));
        GUID = guid;
    }

    /// <summary>
    /// Multiplier for movement sensitivity.
    /// 1.0 = 1 pixel equals 1 scalar unit (approx 1 frame). Default for most properties.
    /// 0.01 = 1 pixel equals 0.01 scalar unit, allowing slower precision movement.
    /// </summary>
    public virtual double UnitsPerPixel { get; set; } = 1.0;
    bool _isMouseOver;

    protected T _defaultValue;
    protected T _normalValue;
    private IAnimatableValue<T> _functionValue;
    private IAnimatableValue<T> _splineValue;

    private string _name;
    private PropertyValueMode _mode;
    /// <summary>
    /// Shared by every closed generic type of PropertyValue&lt;T&gt; separately, since static
    /// fields are per constructed type; the first SynchronizationContext seen on a raising thread
    /// becomes the marshalling target.
    /// </summary>
    private static SynchronizationContext _staticUiContext;
    private static bool _uiContextCaptured;
    /// <summary>
    /// Стиль редактора property panel: кейфреймы (Standard) или кейфреймы + линия в клипе Atom (KeysAndLine).
    /// </summary>
    public PropertyDisplayMode DisplayMode { get; set; } = PropertyDisplayMode.KeysAndLine;

    /// <summary>
    /// Children is created before anything else can touch it, because CurrentTime, Value and Clone
    /// iterate it unconditionally.
    /// </summary>
    public PropertyValue(string name, string key, IPropertyEntry owner)
    {
        Header = name;
        Key = key;
        Owner = owner;
        Children = new CompositionElementCollection(this);
    }

    public string Header
    {
        get => _name;
        set
        {
            if (_name != value)
            {
                _name = value;
                OnPropertyChanged(nameof(Header));
            }
        }
    }

    /// <summary>
    /// Unique correlated ID, used to save/restore information
    /// </summary>
    public string Key { get; set; }

    /// <summary>
    /// True if this property is selected in the composition
    /// </summary>
    bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    /// <summary>
    /// True if mouse is over this property
    /// </summary>
    bool _isHovered;
    public bool IsHovered
    {
        get => _isHovered;
        set
        {
            if (_isHovered == value)
                return;
            _isHovered = value;
            OnPropertyChanged(nameof(IsHovered));
        }
    }

    /// <summary>
    /// Если True, то это значение заблокировано (окрашивается красным)
    /// </summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// True если это значение отображается с подстветкой (если несовместимо)
    /// </summary>
    public bool IsLockedFlash { get; set; }

    bool _isExpanded;
    /// <summary>
    /// True if the property is expanded in the list
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value)
            {
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }
    }

    double _absoluteY;
    /// <summary>
    /// Absolute Y coordinate on the property page
    /// </summary>
    public double AbsoluteY
    {
        get => _absoluteY;
        set
        {
            // Equals on doubles treats NaN as equal to NaN, so assigning NaN twice raises only one
            // notification.
            if (!Equals(AbsoluteY, value))
            {
                _absoluteY = value;
                OnPropertyChanged(nameof(AbsoluteY));
            }
        }
    }

    double _absoluteHeight;
    /// <summary>
    /// Absolute property height
    /// </summary>
    public double AbsoluteHeight
    {
        get => _absoluteHeight;
        set
        {
            if (!Equals(AbsoluteHeight, value))
            {
                _absoluteHeight = value;
                OnPropertyChanged(nameof(AbsoluteHeight));
            }
        }
    }

    /// <summary>
    /// True if mouse over this property
    /// </summary>
    public bool IsMouseOver
    {
        get => _isMouseOver;
        set
        {
            if (value != _isMouseOver)
            {
                _isMouseOver = value;
                OnPropertyChanged(nameof(IsMouseOver));
            }
        }
    }

    /// <summary>
    /// True, if the user can enter infinite value of this properyt
    /// </summary>
    public virtual bool IsUnlimited { get; set; }



    bool _allowKeyFrames = true;
    /// <summary>
    /// True of this property can accept key frames
    /// </summary>
    public virtual bool AllowKeyFrames
    {
        get => _allowKeyFrames;
        set
        {
            if (_allowKeyFrames == value)
                return;

            _allowKeyFrames = value;
            OnPropertyChanged(nameof(AllowKeyFrames));
        }
    }

    /// <summary>
    /// True if this property is hidden from the user (Key frame lists are possible)
    /// </summary>
    public virtual bool IsHiddenFromUi { get; set; }

    /// <summary>
    /// A text string that will be displayed if the mouse cursor is held on the "ring" slider over this property
    /// </summary>
    string _knobHint = string.Empty;
    public string KnobHint
    {
        get => _knobHint;
        set
        {
            // Null is normalised to an empty string so the getter never returns null and
            // null-to-empty does not raise a change.
            if (value == null)
                value = string.Empty;
            if (_knobHint == value)
                return;
            _knobHint = value;
            OnPropertyChanged(nameof(KnobHint));
        }
    }

    /// <summary>
    /// Если это значение, то эта коллекция будет отображаться как одна единица в редакторе свойств с возможностью Link/Unlink
    /// </summary>

    public CompositionElementCollection Children { get; }

    public ICompositionElement Parent { get; set; }

    bool _allowLink = true;
    /// <summary>
    /// Если true, то свойство может быть слинковано
    /// </summary>
    public bool AllowLink
    {
        get => _allowLink;
        set
        {
            if (_allowLink == value)
                return;
            _allowLink = value;
            OnPropertyChanged(nameof(AllowLink));
        }
    }

    /// <summary>
    /// True, если поток, откуда были загружены данные, по какой-либо причине недоступен
    /// </summary>
    public bool IsMediaMissing { get; set; }

    public static ITimelineEffectItem GetParent(PropertyValue<T> propertyValue)
    {
        // Walks up the Parent chain and returns the nearest ITimelineEffectItem ancestor, or null
        // when the chain ends without one.
        var visual = propertyValue.Parent;
        while (visual != null)
        {
            if (visual is ITimelineEffectItem result)
                return result;
            visual = visual.Parent;
        }
        return null;
    }

    public string Details { get; set; }

    bool _enable = true;
    /// <summary>
    /// False - value disabled and not included on scene composition video output
    /// </summary>
    public bool Enable
    {
        get => _enable;
        set
        {
            if (_enable != value)
            {
                _enable = value;
                OnPropertyChanged(nameof(Enable));
            }
        }
    }

    Guid IPropertyValueBase.GUID => GUID;

    bool IPropertyValueBase.Enable
    {
        get => Enable;
        set => Enable = value;
    }

    protected System.TimeSpan _currentTime;
    /// <summary>
    /// При установке этого поля автоматически выставляется Value, в итоге Value при анимации становится доступен на чтение
    /// </summary>
    public virtual System.TimeSpan CurrentTime
    {
        get => _currentTime;
        set
        {
            if (_currentTime != value)
            {
                _currentTime = value;

                // In Normal mode Value does not depend on time, so no notification is raised and
                // children are not advanced; their CurrentTime stays stale until the parent leaves
                // Normal mode and the time changes again.
                if (Mode != PropertyValueMode.Normal)
                {
                    OnPropertyChanged(nameof(CurrentTime));
                    OnPropertyChanged(nameof(Value));
                    foreach (var child in Children)
                    {
                        if (child is IPropertyValueBase childProperty)
                            childProperty.CurrentTime = value;
                    }
                }
            }
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public IPropertyEntry Owner { get; }

    IPropertyEntry IPropertyValueBase.OwnerEntry => Owner;

    // Один слот за вызов: десятки PropertyChanged на анимируемое свойство за кадр иначе
    // забивали бы очередь dispatcher, делая приложение отзывчивым только на частичные обновления.
    private const int PendingValue = 0b01;
    private const int PendingCurrentTime = 0b10;
    private int _pendingNotifications;

    /// <summary>
    /// Notifications are dropped entirely when nobody is subscribed, so no pending bit or queued
    /// item is created.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propName = null)
    {
        var handler = PropertyChanged;
        if (handler == null)
            return;

        // Once the UI thread context has been captured, notifications are raised inline on the UI thread
        // and queued for the UI thread from any other thread.
        if (PropertyValueUiContext.IsCaptured)
        {
            if (PropertyValueUiContext.OnUiThread)
            {
                handler(this, new PropertyChangedEventArgs(propName));
                return;
            }

            // Off the UI thread: Value and CurrentTime notifications are coalesced, so one that is
            // already queued is not queued again.
            int flag = propName switch
            {
                nameof(Value) => PendingValue,
                nameof(CurrentTime) => PendingCurrentTime,
                _ => 0
            };
            // Interlocked.Or returns the previous bits, so only the thread that sets the bit first
            // queues the notification; e.g. 50 Value changes off the UI thread before delivery
            // produce one queued Value notice.
            if (flag != 0)
            {
                int previous = Interlocked.Or(ref _pendingNotifications, flag);
                if ((previous & flag) != 0) // a notification for this value is already in flight
                    return;
            }

            PropertyValueUiContext.Enqueue(this, propName);
            return;
        }

        // No captured UI context: marshal through the first SynchronizationContext seen,
        // otherwise raise the notification synchronously.
        SynchronizationContext current = SynchronizationContext.Current;
        // Capture happens once per closed generic type; a later thread with a different context
        // will post to the first one, not its own.
        if (!_uiContextCaptured && current != null)
        {
            _staticUiContext = current;
            _uiContextCaptured = true;
        }
        // With no context captured yet, or when already on the captured context, the handler runs
        // synchronously on the calling thread.
        if (_staticUiContext != null && !ReferenceEquals(current, _staticUiContext))
        {
            // The handler captured now is invoked later, so subscribers added or removed between
            // Post and delivery are not reflected.
            _staticUiContext.Post(_ =>
                handler(this, new PropertyChangedEventArgs(propName)), null);
            return;
        }

        handler(this, new PropertyChangedEventArgs(propName));
    }

    void PropertyValueUiContext.IQueuedNotification.Deliver(string propertyName)
    {
        // Clear the pending bit BEFORE invoking, so a change observed during delivery can
        // re-queue rather than be dropped by stale coalescing state.
        int flag = propertyName switch
        {
            nameof(Value) => PendingValue,
            nameof(CurrentTime) => PendingCurrentTime,
            _ => 0
        };
        // Clearing before invoking means a change raised by a handler during delivery sets the bit
        // anew and gets its own queued notice.
        if (flag != 0)
            Interlocked.And(ref _pendingNotifications, ~flag);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    bool _isEditMode = false;
    /// <summary>
    /// True if the value is on the edit mode
    /// </summary>
    public bool IsEditMode
    {
        get => _isEditMode;
        set
        {
            if (_isEditMode == value)
                return;

            _isEditMode = value;
            OnPropertyChanged(nameof(IsEditMode));
        }
    }

    /// <summary>
    /// Мода обработка значения. 
    /// Normal - обычное значение. 
    /// IsFunction - анимация через функцию заданную пользователем. 
    /// IsSpline - анимация через список ключкадров.
    /// </summary>
    public virtual PropertyValueMode Mode
    {
        get => _mode;
        set
        {
            if (_mode != value)
            {
                // IsSpline is derived from Mode, so both notifications are raised on every mode
                // change.
                _mode = value;
                OnPropertyChanged(nameof(IsSpline));
                OnPropertyChanged(nameof(Mode));
            }
        }
    }

    /// <summary>
    /// True, если свойство работает в режиме анимации
    /// </summary>
    public bool IsSpline
    {
        get => Mode == PropertyValueMode.IsSpline;
        set
        {
            if (value)
            {
                if (Mode != PropertyValueMode.IsSpline)
                {
                    Mode = PropertyValueMode.IsSpline;
                    OnPropertyChanged(nameof(IsSpline));
                    OnPropertyChanged(nameof(Value));
                }
            }
            else
            {
                if (Mode != PropertyValueMode.Normal)
                {
                    // The animated value at the current time is read before switching to Normal,
                    // so the property keeps showing what it showed; reading after the switch would
                    // return the old NormalValue.
                    var value2 = Value;
                    Mode = PropertyValueMode.Normal;
                    NormalValue = value2;
                    OnPropertyChanged(nameof(IsSpline));
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
    }

    object IPropertyValueBase.Get() => Value;

    void IPropertyValueBase.Set(object value)
    {
        // Null only passes when T is a reference or nullable type; otherwise null throws
        // InvalidCastException.
        if (value is T || (value == null && default(T) == null))
        {
            Value = (T)value;
            return;
        }
        throw new InvalidCastException(
            $"Невозможно установить значение типа {value?.GetType().FullName} в PropertyValue<{typeof(T).FullName}>");
    }

    public T Get() => Value;

    public void Set(T value) => Value = value;

    /// <summary>
    /// Значение свойства от CurrentTime, если Mode равно Normal - возвращает NormalValue, иначе функцию/SplineValue
    /// Операция чтения чрезвычайно трудоемкая, так как каждый раз вычисляет функцию по текущему времени
    /// </summary>
    public virtual T Value
    {
        // Evaluates on every read; in spline mode with an empty key list, or function mode without
        // a function, it falls back to NormalValue.
        get => Evaluate(_currentTime);
        set
        {
            // Compares with NormalValue even in animated modes; there the assignment changes
            // nothing locally and only propagates to children.
            if (!Equals(_normalValue, value))
            {
                if (Mode == PropertyValueMode.Normal)
                {
                    NormalValue = value;
                    OnPropertyChanged(nameof(Value));
                }

                // Children of the same T receive the value regardless of this property's mode.
                foreach (var child in Children)
                {
                    if (child is PropertyValue<T> t)
                        t.Value = value;
                }
            }
        }
    }

    public T NormalValue
    {
        get => _normalValue;
        set
        {
            if (!Equals(_normalValue, value))
            {
                _normalValue = value;
                OnPropertyChanged(nameof(NormalValue));
            }
        }
    }

    public IAnimatableValue<T> FunctionValue
    {
        get => _functionValue;
        set
        {
            if (!ReferenceEquals(_functionValue, value))
            {
                _functionValue = value;
                OnPropertyChanged(nameof(FunctionValue));
            }
        }
    }

    public IAnimatableValue<T> SplineValue
    {
        get => _splineValue;
        set
        {
            if (!ReferenceEquals(_splineValue, value))
            {
                _splineValue = value;
                OnPropertyChanged(nameof(SplineValue));
            }
        }
    }
    IKeyFrameBase IKeyFrameFactory.CreateKeyFrame(System.TimeSpan t)
    {
        // Uses the value at CurrentTime, unlike CreateKeyFrameAt, which evaluates at the requested
        // time.
        return KeyFrameHelpers.CreateForType(typeof(T), SplineBase, t, Value);
    }

    /// <summary>
    /// Создает кейфрейм для заданного времени с текущим значением
    /// </summary>
    public virtual IKeyFrameBase CreateKeyFrameAt(System.TimeSpan t)
    {
        return KeyFrameHelpers.CreateForType(typeof(T), SplineBase, t, Evaluate(t));
    }

    public IAnimatableValueBase SplineBase => SplineValue;

    public IAnimatableValueBase FunctionBase => FunctionValue;

    public virtual T Evaluate(System.TimeSpan time)
    {
        switch (Mode)
        {
            case PropertyValueMode.Normal:
                return NormalValue;
            case PropertyValueMode.IsFunction:
                return FunctionValue != null ? FunctionValue.Evaluate(time) : NormalValue;
            case PropertyValueMode.IsSpline:
                // An empty key list counts as no spline, so removing the last key frame reverts
                // the output to NormalValue rather than to a default.
                return (SplineValue != null && SplineValue.KeyFrames.Any()) ? SplineValue.Evaluate(time) : NormalValue;
            default:
                return NormalValue;
        }
    }

    public object Clone()
    {
        // Mode is set before NormalValue and CurrentTime; CurrentTime only notifies when the
        // clone's Mode is not Normal. The GUID is not copied, so the clone gets a fresh identity.
        var pv = new PropertyValue<T>(Header, Key, Owner)
        {
            Enable = Enable,
            Mode = Mode,
            NormalValue = NormalValue,
            CurrentTime = CurrentTime,
            IsExpanded = IsExpanded,
            AbsoluteY = AbsoluteY,
            AbsoluteHeight = AbsoluteHeight,
            AllowKeyFrames = AllowKeyFrames,
            IsHiddenFromUi = IsHiddenFromUi,
        };

        // Animations that are not ICloneable are shared by reference between original and clone,
        // so edits to one affect the other.
        if (FunctionValue is ICloneable cloneable)
            pv.FunctionValue = (IAnimatableValue<T>)cloneable.Clone();
        else
            pv.FunctionValue = FunctionValue;

        if (SplineValue is ICloneable splineCloneable)
            pv.SplineValue = (IAnimatableValue<T>)splineCloneable.Clone();
        else
            pv.SplineValue = SplineValue;

        // A child that does not implement ICloneable makes the foreach cast throw
        // InvalidCastException.
        foreach (ICloneable child in Children)
        {
            if (child != null)
                pv.Children.Add((ICompositionElement)child.Clone());
        }
        return pv;
    }

    public virtual void CopyTo(IPropertyEntry target)
    {
        if (target is PropertyValue<T> t)
        {
            t.Header = this.Header;
            t.Enable = this.Enable;
            t.Mode = this.Mode;
            t.AllowKeyFrames = this.AllowKeyFrames;
            t.IsHiddenFromUi = this.IsHiddenFromUi;
            // Copies the value evaluated at this property's CurrentTime; in the target's animated
            // modes the Value setter only propagates it to the target's children.
            t.Value = this.Value;

            if (FunctionValue is ICloneable cloneableFunc)
                t.FunctionValue = (IAnimatableValue<T>)cloneableFunc.Clone();
            else
                t.FunctionValue = FunctionValue;

            if (SplineValue is ICloneable cloneableSpline)
                t.SplineValue = (IAnimatableValue<T>)cloneableSpline.Clone();
            else
                t.SplineValue = SplineValue;
        }
    }

    public virtual void SaveToXml(XmlDocument doc, XmlNode node, SaveOptions options)
    {
        void _attr(string n, string v) { var a = doc.CreateAttribute(n); a.Value = v; node.Attributes.Append(a); }

        _attr("guid", GUID.ToString());
        _attr("name", Header);
        _attr("key", Key);
        _attr("isValue", "1");
        _attr("valueType", PropertyTypeHelper.GetSafeTypeName(typeof(T)));
        // Mode is stored as its integer value in invariant culture; renumbering PropertyValueMode
        // breaks existing files.
        _attr("mode", ((int)Mode).ToString(CultureInfo.InvariantCulture));
        _attr("enable", Enable ? "1" : "0");

        // Only the data for the active mode is written; the inactive constant, function or spline
        // is lost on save/load.
        if (Mode == PropertyValueMode.Normal)
        {
            _attr("value", ConvertToString(_normalValue));
        }
        else if (Mode == PropertyValueMode.IsFunction)
        {
            if (FunctionValue is ISaveLoadArchive fv)
            {
                var fn = doc.CreateElement("function");
                fv.SaveToXml(doc, fn, options);
                node.AppendChild(fn);
            }
        }
        else if (Mode == PropertyValueMode.IsSpline)
        {
            if (SplineValue is ISaveLoadArchive sv)
            {
                var sp = doc.CreateElement("spline");
                sv.SaveToXml(doc, sp, options);
                node.AppendChild(sp);
            }
        }
    }

    public virtual void LoadFromXml(XmlDocument doc, XmlNode node)
    {
        if (node.Attributes != null)
        {
            if (node.Attributes["guid"] is { } guidAttr && Guid.TryParse(guidAttr.Value, out Guid loadedGuid))
            {
                GUID = loadedGuid;
            }

            if (node.Attributes["name"] != null)
            {
                string loadedHeader = node.Attributes["name"].Value;
                // The saved header is ignored when it is only a stale localisation of the current
                // header, so a language switch does not overwrite the current header.
                if (!HeaderLocalizationBridge.IsStaleLocalizationOf(Header, loadedHeader))
                    Header = loadedHeader;
            }
            if (node.Attributes["key"] != null)
                Key = node.Attributes["key"].Value;
            if (node.Attributes["mode"] != null && int.TryParse(node.Attributes["mode"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int loadedMode))
            {
                var loadedValueMode = (PropertyValueMode)loadedMode;
                // A file that stored spline mode for a property that no longer allows key frames
                // loads as Normal; the saved spline node is then skipped.
                if (loadedValueMode == PropertyValueMode.IsSpline && !AllowKeyFrames)
                    loadedValueMode = PropertyValueMode.Normal;
                Mode = loadedValueMode;
            }
            if (node.Attributes?["enable"] != null)
            {
                string v = node.Attributes["enable"].Value;
                Enable = v == "1" || v.ToLowerInvariant() == "true";
                // Raises Enable a second time even when the setter already did, and also when the
                // value did not change.
                OnPropertyChanged(nameof(Enable));
            }
        }

        if (Mode == PropertyValueMode.Normal)
        {
            if (node.Attributes?["value"] != null)
            {
                string s = node.Attributes["value"].Value;
                if (PropertyValueXmlConvert.TryConvertFromString<T>(s, out T loadedValue))
                {
                    // Writes the field directly, so NormalValue subscribers are not notified; only
                    // Value is.
                    _normalValue = loadedValue;
                    OnPropertyChanged(nameof(Value));
                }
                else
                    PropertyValueXmlConvert.ReportUnreadableValue(Key, Header, typeof(T), s);
            }
        }
        else if (Mode == PropertyValueMode.IsFunction)
        {
            XmlNode fn = node.SelectSingleNode("function");
            // A missing function is rebuilt only for double properties; for other T, function mode
            // loads without a function and evaluates to NormalValue.
            if (fn != null && FunctionValue == null && typeof(T) == typeof(double))
            {
                // FunctionValue was not assigned (created by default); try to restore by type saved in file
                if (fn.Attributes?["type"] != null)
                {
                    // int.Parse throws on a non-numeric type attribute; any unknown number falls
                    // back to a sine function.
                    var typeVal = (PropertyFunctionType)int.Parse(fn.Attributes["type"].Value, CultureInfo.InvariantCulture);
                    object newFn = typeVal switch
                    {
                        PropertyFunctionType.Line  => new PropertyValueFunctionLine(),
                        PropertyFunctionType.Pulse => new PropertyValueFunctionPulse(),
                        PropertyFunctionType.Noise => new PropertyValueFunctionNoise(),
                        _                          => new PropertyValueFunctionSin(),
                    };
                    FunctionValue = (IAnimatableValue<T>)newFn;
                }
            }
            if (fn != null && FunctionValue is ISaveLoadArchive f)
            {
                f.LoadFromXml(doc, fn);
            }
        }
        else if (Mode == PropertyValueMode.IsSpline)
        {
            var sp = node.SelectSingleNode("spline");
            if (sp != null && SplineValue is ISaveLoadArchive s)
            {
                s.LoadFromXml(doc, sp);
            }
        }
    }

    static string ConvertToString<TVal>(TVal value)
    {
        // Strings are produced with the invariant culture so files load the same under any locale.
        var converter = TypeDescriptor.GetConverter(typeof(TVal));
        if (converter != null && converter.CanConvertTo(typeof(string)))
            return converter.ConvertToInvariantString(value);
        if (value is IConvertible)
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        throw new InvalidOperationException("Не найден конвертер из " + typeof(TVal).FullName + " в строку");
    }

    void IPropertyValueBase.OnPropertyChanged(string propertyName) => OnPropertyChanged(propertyName);

    public void Dispose()
    {
    }

    public virtual T DefaultValue
    {
        get => _defaultValue;
        set
        {
            if (!Equals(_defaultValue, value))
            {
                _defaultValue = value;
                OnPropertyChanged(nameof(DefaultValue));
            }
        }
    }

    /// <summary>
    /// A new command instance is created on every read.
    /// </summary>
    public RelayCommand ResetCommand => new RelayCommand(
        x => Value = DefaultValue,
        x => { },
        x => true);

    public object GetDefault() => DefaultValue;

    /// <summary>
    /// Returns null when there is no spline or T has no key-frame support, so callers must check
    /// the result.
    /// </summary>
    public virtual IKeyFrameBase CreateDefaultKeyFrame(TimeSpan time)
    {
        IAnimatableValueBase sp = SplineBase;
        if (sp == null || !KeyFrameHelpers.IsSupported(typeof(T)))
            return null;

        return KeyFrameHelpers.CreateForType(typeof(T), sp, time, DefaultValue);
    }
}
