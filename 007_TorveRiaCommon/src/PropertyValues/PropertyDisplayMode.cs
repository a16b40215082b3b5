namespace TorveRia.Common.PropertyValues;

/// <summary>
/// How a property is shown in the timeline list.
/// </summary>
public enum PropertyDisplayMode
{
    KeysAndLine,
}

/// <summary>
/// Which axes of a vector value a graph shows.
/// </summary>
public enum GraphAxisMode
{
    X,
    Y,
    Both,
}
