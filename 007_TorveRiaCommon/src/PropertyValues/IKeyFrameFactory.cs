
namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Фабрика ключевых кадров.
/// </summary>
public interface IKeyFrameFactory
{
    /// <summary>Создаёт ключ в момент <paramref name="time"/>.</summary>
    IKeyFrameBase CreateKeyFrame(TimeSpan time);
    
    /// <summary>Создаёт ключ в момент <paramref name="time"/>; по умолчанию — то же, что
    /// <see cref="CreateKeyFrame" />.</summary>
    IKeyFrameBase CreateKeyFrameAt(TimeSpan time)
    {
        return CreateKeyFrame(time);
    }
    
    /// <summary>
    /// The spline that created keys belong to; the interface does not check that it is non-null.
    /// </summary>
    IAnimatableValueBase SplineBase { get; }
    
    PropertyValueMode Mode { get; set; }
}
