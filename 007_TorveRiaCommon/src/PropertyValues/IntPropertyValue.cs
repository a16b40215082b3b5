/*
 * An integer property value with bounds and a step, holding an integer keyframe spline created at
 * construction.
 */
using TorveRia.Common.Utils;

namespace TorveRia.Common.PropertyValues;

public class IntPropertyValue : PropertyValue<int>
{
    /// <summary>
    /// The defaults leave the whole int range open.
    /// </summary>
    public int Minimum { get; set; } = int.MinValue;
    public int Maximum { get; set; } = int.MaxValue;
    public int Increment { get; set; } = 1;

    /// <summary>Создает новый экземпляр <see cref="IntPropertyValue" /></summary>
    public IntPropertyValue(string name = "", string key = "", IPropertyEntry? owner = null) : base(name, key, owner)
    {
        SplineValue = new KeyFrameIntSpline();
    }
}
