namespace TorveRia.Common.PropertyValues;

/// <summary>
/// The shape of a PropertyValueFunction. Stored as a number ("type" attribute of the project XML).
/// </summary>
public enum PropertyFunctionType
{
    Sin = 0,
    Line = 1,
    Noise = 2,
    Pulse = 3,
}
