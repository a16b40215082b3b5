using TorveRia.Common.Interfaces;

namespace TorveRia.Common.PropertyValues;

public interface IPropertyValueBase : ITimelineLayerSubRow, IPropertyEntry
{
    Guid GUID { get; }
    string Details { get; set; }
    
    bool Enable { get; set; }
    PropertyValueMode Mode { get; set; }
    
    RelayCommand ResetCommand { get; } 

    /// <summary>
    /// Признак того, что значение поддерживает ключевые кадры.
    /// </summary>
    bool AllowKeyFrames { get; set; }
    
    /// <summary>Скрыто из UI. По умолчанию выводится всё.</summary>
    bool IsHiddenFromUi { get; set; }
    
    /// <summary>Короткая подпись в маркере на таймлайне; пусто — маркер без подписи.</summary>
    string KnobHint { get; set; }

    /// <summary>Можно ли привязывать значение свойства к внешнему источнику.</summary>
    bool AllowLink { get; set; }

    void OnPropertyChanged(string? propertyName);
    TimeSpan CurrentTime { get; set; }

    IAnimatableValueBase? SplineBase { get; }

    IAnimatableValueBase? FunctionBase { get; }

    /// <summary>Режим правки ключей.
    /// Применимо только при <see cref="AllowKeyFrames" />.</summary>
    bool IsEditMode { get; set; }
    
    /// <summary>Как свойство отображается в списке таймлайна.</summary>
    PropertyDisplayMode DisplayMode { get; set; }
    
    /// <summary>Признак того, что диапазон значения не ограничен снизу/сверху.</summary>
    bool IsUnlimited { get; set; }

    double UnitsPerPixel { get; set; }

    /// <summary>
    /// Get, Set and GetDefault work on boxed values.
    /// </summary>
    object Get();
    void Set(object value);
    object GetDefault();
    IKeyFrameBase CreateDefaultKeyFrame(TimeSpan time);

    /// <summary>
    /// Defaults to null, meaning the entry has no owner entry.
    /// </summary>
    IPropertyEntry? OwnerEntry => null;
}
