namespace TorveRia.Common.PropertyValues;

/// <summary>
/// How a property value is given. Stored as a number ("mode" attribute of the project XML).
/// </summary>
public enum PropertyValueMode
{
    Normal = 0,
    IsSpline = 1,
    IsFunction = 2,
}
